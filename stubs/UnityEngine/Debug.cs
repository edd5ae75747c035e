// Stand-in for Unity's UnityEngine.Debug: plain, for running the parts outside the game.
// Lines go to the console in the form BepInEx's console shows Unity's log.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message) { Write("Warning", message); }

        public static void LogError(object message) { Write("Error  ", message); }

        /// <summary>
        /// How the stand-in reports an exception thrown by a message (Awake, Update, ...), as Unity logs
        /// it. The last frames, those of the stand-in's own reflective call, are left out.
        /// </summary>
        internal static void LogException(Exception exception)
        {
            var lines = new System.Collections.Generic.List<string>(exception.ToString().Replace("\r", "").Split('\n'));
            while (lines.Count > 1 && lines[lines.Count - 1].TrimStart().StartsWith("at ", StringComparison.Ordinal)
                && (lines[lines.Count - 1].Contains(" System.Reflection.") || lines[lines.Count - 1].Contains(" InvokeStub_") || lines[lines.Count - 1].Contains(" UnityEngine.StandInPlayerLoop.")))
                lines.RemoveAt(lines.Count - 1);
            Write("Error  ", string.Join(Environment.NewLine, lines));
        }

        static void Write(string level, object message) { Console.Out.WriteLine("[" + level + ": Unity Log] " + (message == null ? "Null" : message.ToString())); }
    }
}
