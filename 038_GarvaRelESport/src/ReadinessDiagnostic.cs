using System;

namespace GarvaRel.ESport
{
    /// <summary>
    /// Why a session is not ready: the last hooked token entered and marked since the source began,
    /// and the failures. Observe writes a line to Sink when that picture changes, at most 32 lines.
    /// </summary>
    internal static class ReadinessDiagnostic
    {
        internal static Action<string> Sink;
        private static int sources, failures, lastToken, lastOffset, lines;
        private static string written;

        internal static void BeginSource() { sources++; lastToken = 0; lastOffset = -1; }
        internal static void Enter(int token) { lastToken = token; lastOffset = -1; }
        internal static void Mark(int token, int offset) { lastToken = token; lastOffset = offset; }
        internal static void Failure() { failures++; }

        internal static void Observe()
        {
            Source s = Lifecycle.Source;
            string state = "sources=" + sources + "; failures=" + failures + "; token=" + lastToken.ToString("X8") + "; offset=" + lastOffset +
                "; boot=" + Lifecycle.Boot + "; source=" + (s != null) + (s == null ? "" : "; bad=" + s.Bad + "; completed=" + s.Completed + "; saving=" + s.Saving + "; world=" + (s.World != null));
            if (state == written || lines >= 32) return;
            written = state; lines++;
            try { if (Sink != null) Sink("ESport readiness: " + state); } catch { }
        }
    }
}
