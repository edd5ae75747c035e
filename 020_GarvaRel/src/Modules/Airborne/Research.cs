using System;
using System.Reflection;
namespace GarvaRel.Modules.Airborne {
    /// <summary>
    /// The fast building research: while armed, a research task's progress value is raised by
    /// AirborneRules.Efficiency inside the game's own research tick (the targets below, hooked by
    /// NativeHooks.Transform). Every hook point in a tick rechecks the plugin's research authority;
    /// a lapse, a failed target or a request during a tick stops the effect.
    /// </summary>
    internal static class Research {
        /// <summary>
        /// The research tick's methods whose IL NativeHooks.Transform instruments.
        /// </summary>
        internal static readonly int[] Targets = { 100670557, 100670538, 100670551, 100670533, 100670535, 100670494, 100670552, 100667712 };
        /// <summary>
        /// Rows "slot|field" for the rule's inputs: progress and duration (fields of the research
        /// task), secondsPerHour and delta ("Type:field", static fields of the game). Where the game
        /// keeps them is not known here, so the table has no rows and the feature is never available.
        /// </summary>
        internal static readonly string[] Fields = new string[0];
        static World world;
        static long epoch;
        static int session, depth;
        static bool armed;
        internal static bool Active { get { return armed; } }
        internal static bool InTick { get { return depth > 0; } }
        internal static bool IsTarget(int token) { return Array.IndexOf(Targets, token) >= 0; }
        internal static bool Available(World w) {
            if (w == null || !w.Pure() || !w.Wave.Admitted) return false;
            foreach (string slot in new[] { "progress", "duration", "secondsPerHour", "delta" }) if (Row(slot) == null) return false;
            foreach (int token in Targets) if (!NativeIdentity.Methods.ContainsKey(token)) return false;
            return true;
        }
        internal static void Arm(World w, long admission, int generation) { world = w; epoch = admission; session = generation; armed = true; }
        internal static void Stop() { armed = false; world = null; }
        internal static void Reentry() { Stop(); }
        /// <summary>
        /// Only a frame with a wave is counted: Source.Leave hands back only those.
        /// </summary>
        internal static void Enter(Frame f) { if (f != null && f.Wave != null && IsTarget(f.Token)) depth++; }
        internal static void Leave(Frame f) { if (f != null && IsTarget(f.Token) && depth > 0) depth--; }
        internal static void Failed(Frame f) { Stop(); }
        /// <summary>
        /// Armed, inside a tick and still under the plugin's authority; a lapse stops the effect.
        /// </summary>
        static bool Current() {
            if (!armed) return false;
            Plugin p = Plugin.Instance;
            if (depth > 0 && p != null && p.ResearchAuthority(world, epoch, session)) return true;
            Stop(); return false;
        }
        static string Row(string slot) { foreach (string row in Fields) { string[] f = row.Split('|'); if (f[0] == slot) return f[1]; } return null; }
        static bool Read(object task, string slot, out float value) {
            value = 0; string path = Row(slot); if (path == null) return false;
            int split = path.IndexOf(':');
            object raw = split < 0 ? Raw.Get(task, path) : Raw.Static(typeof(Tangier.Game.Data.GameManager).Assembly.GetType(path.Substring(0, split), true), path.Substring(split + 1));
            if (raw == null) return false;
            value = Convert.ToSingle(raw); return true;
        }
        /// <summary>
        /// The efficiency the game computed for the task, raised by the rule while the effect holds;
        /// values the rule refuses stop the effect and leave the game's value.
        /// </summary>
        internal static float Project(object task, float value) {
            if (!Current()) return value;
            float progress, duration, hour, delta;
            if (!Read(task, "progress", out progress) || !Read(task, "duration", out duration) || !Read(task, "secondsPerHour", out hour) || !Read(task, "delta", out delta)) return value;
            try { return AirborneRules.Efficiency(value, progress, duration, hour, delta); }
            catch (ArgumentException) { Stop(); return value; }
        }
        internal static void BeforeStore(int token, object owner, object value) { Current(); }
        internal static void AfterStore(int token, object owner) { Current(); }
        internal static void BeforeClear(object variable, object value) { Current(); }
        internal static void AfterClear() { Current(); }
        internal static void BeforeReward(object list, object building, object manager) { Current(); }
        internal static void AfterReward() { Current(); }
        internal static void Boundary() { Current(); }
    }
}
