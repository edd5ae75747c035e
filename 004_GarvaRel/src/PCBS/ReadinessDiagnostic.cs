using System;

namespace GarvaRel.PCBS
{
    /// <summary>
    /// Collects what startup and the career lifecycle have reached and writes one line each time
    /// the picture changes, so a log shows where readiness stopped without a line per frame.
    /// </summary>
    internal static class ReadinessDiagnostic
    {
        internal static Action<string> Write;
        /// <summary>
        /// How far the last CareerLifecycle.UpdateReady got (1 to 4).
        /// </summary>
        internal static int CareerStage;
        private static int failures, sources, token, mark;
        private static string last;

        internal static void Failure() { failures++; }
        internal static void Enter(int nativeToken) { token = nativeToken; mark = 0; }
        internal static void BeginSource() { sources++; }
        internal static void Mark(int nativeToken, int n) { token = nativeToken; mark = n; }

        /// <summary>
        /// state is DeferredInitialization's state (-1 without one), stage StartupReadiness'
        /// stage and flags CareerLifecycle.DiagnosticFlags. A failing writer is ignored.
        /// </summary>
        internal static void Observe(int state, int stage, int flags)
        {
            string line = "PCBS readiness: startup=" + state + " stage=" + stage + " career=" + CareerStage + " flags=" + flags
                + " loads=" + sources + " retired=" + failures + " native=0x" + token.ToString("X8") + " mark=" + mark;
            if (line == last) return;
            last = line;
            try { Action<string> write = Write; if (write != null) write(line); } catch { }
        }
    }
}
