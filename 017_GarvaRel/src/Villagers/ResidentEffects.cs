using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GarvaRel.Villagers {
    /// <summary>
    /// The four resident toggles (resident-movement, sleep-pregnancy-chance, resident-combat-protection,
    /// resident-needs-accumulation). Execute stores a Lease per toggle turned on; while it is live, the
    /// native step hooked for that toggle does not run for a resident the world owns.
    /// </summary>
    internal static class ResidentEffects {
        internal static Plugin Host;
        internal static Type ClockType;
        internal static readonly Dictionary<string, Lease> Leases = new Dictionary<string, Lease>();
        /// <summary>
        /// Assembly-CSharp method id of each hooked native step, to the toggle it serves; bound through
        /// Declarations like every other hooked method. The rows belong to one build of the game and
        /// none are known here, so Install patches nothing.
        /// </summary>
        internal static readonly Dictionary<int, string> Hooks = new Dictionary<int, string>();
        static readonly Dictionary<MethodBase, string> toggles = new Dictionary<MethodBase, string>();

        internal static void Install(Harmony h) {
            HarmonyMethod prefix = new HarmonyMethod(typeof(ResidentEffects).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic));
            foreach (KeyValuePair<int, string> hook in Hooks) {
                MethodBase target = Bindings.Get("Assembly-CSharp.dll", hook.Key);
                toggles.Add(target, hook.Value);
                Bindings.Allowed.Add(target, new MethodInfo[] { prefix.method, null, null, null });
                h.Patch(target, prefix);
            }
        }

        /// <summary>
        /// A lease is live while the plugin runs, its wave is the plugin's live world at the lease's
        /// epoch with no save running and no native pause, and its ticket still belongs to the bridge's
        /// current session. A resident must also be one the world owns.
        /// </summary>
        internal static bool Live(string id, object resident) {
            Plugin p = Host; Lease lease;
            if (p == null || p.Terminal || p.Source == null || p.Bridge == null || !Leases.TryGetValue(id, out lease)) return false;
            Wave w = lease.Wave;
            return Raw.Same(w, p.World) && w.Live && p.Source.Pure(w, lease.Epoch) && p.Source.SavesReady(w) && !Raw.Bool(w.Game, "paused")
                && p.Bridge.IsAdmissionCurrent(lease.Ticket) && (resident == null || p.Source.Own(w, resident));
        }

        /// <summary>
        /// The resident a native step belongs to: the resident itself, the one the world maps its path
        /// agent to (none for a shared agent), or the root of its sleep task.
        /// </summary>
        internal static object Resident(Wave w, object owner) {
            object r;
            if (owner == null) return null;
            if (owner.GetType() == Ledger.ResidentType) return owner;
            if (w.Paths.TryGetValue(owner, out r)) return r;
            return owner.GetType() == Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.Tasks.Sleep") ? Raw.Field(owner, "root") : null;
        }

        /// <summary>
        /// Returning false skips the native step.
        /// </summary>
        static bool Prefix(MethodBase __originalMethod, object __instance) {
            Plugin p = Host; string id;
            if (p == null || p.World == null || !toggles.TryGetValue(__originalMethod, out id)) return true;
            object resident = Resident(p.World, __instance);
            return resident == null || !Live(id, resident);
        }
    }
}
