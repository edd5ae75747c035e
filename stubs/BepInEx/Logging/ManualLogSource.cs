// Stand-in for BepInEx 5's BepInEx.Logging.ManualLogSource: plain, for running the parts outside the game.
// Each line goes to the console as BepInEx's console shows it: "[Level  :Source] message".
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_SourceName;

        public ManualLogSource(string sourceName) { m_SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info   ", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        public void LogError(object data) { Write("Error  ", data); }

        void Write(string level, object data) { Console.Out.WriteLine("[" + level + ":" + m_SourceName + "] " + (data == null ? "" : data.ToString())); }
    }
}
