using System;
using System.Reflection;
namespace GarvaRel.Modules.Airborne {
    /// <summary>
    /// Records where startup is (phase, hook target, last hook installed) so that the first fault
    /// can be reported with that place; later faults are reported on their own.
    /// </summary>
    internal sealed class StartupDiagnostics {
        readonly string version;
        readonly object gate = new object();
        string phase = "none", target = "";
        int succeeded = -1;
        bool captured;
        internal StartupDiagnostics(string version) { this.version = version; }
        /// <summary>
        /// A failing sink is ignored, so diagnostics never break startup or cleanup.
        /// </summary>
        internal static void Log(Action<string> sink, string text) {
            try { if (sink != null) sink(text); } catch { }
        }
        internal static string Describe(MethodBase method) {
            if (method == null) return "null";
            return (method.DeclaringType == null ? "" : method.DeclaringType.FullName + "::") + method.Name;
        }
        internal void Phase(string name) { lock (gate) { phase = name ?? "none"; target = ""; } }
        internal void Target(string stage, int index, int token, MethodBase method) {
            lock (gate) { phase = stage; target = " #" + index + " token=" + token.ToString("X8") + " " + Describe(method); }
        }
        internal void Succeeded(int index) { lock (gate) succeeded = index; }
        /// <summary>
        /// True only for the first exception ever captured; its report names the phase, the target
        /// and the last hook installed.
        /// </summary>
        internal bool CaptureFirst(Exception exception, out string report) {
            lock (gate) {
                report = null;
                if (captured) return false;
                captured = true;
                report = "Airborne " + version + ": Start abgebrochen in " + phase + target + " (zuletzt installiert #" + succeeded + "): " + Separate(exception);
                return true;
            }
        }
        internal string Separate(Exception exception) {
            if (exception == null) return "null";
            Exception inner = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
            return inner.GetType().Name + ": " + inner.Message;
        }
    }
}
