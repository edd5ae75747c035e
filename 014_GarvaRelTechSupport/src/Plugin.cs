/*
 * Awake records the game thread, checks the contract, patches the lifecycle hooks and builds the
 * bridge around three callbacks. Mode reports single player only while Lifecycle accepts the
 * current world, and Stop does nothing. Execute answers hello and read with a money snapshot; for
 * a money change it runs ActionOwner.Money inside the bridge's guarded commit and returns a fresh
 * snapshot carrying the new value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using HarmonyLib;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace GarvaRel.TechSupport {
    /// <summary>
    /// Verifies the identity contract, installs the lifecycle hooks, then serves the client through
    /// the guarded bridge, which Lifecycle opens (TryMarkReady) and pumps at the end of the game's
    /// Update once an attempt has completed.
    /// </summary>
    [BepInPlugin(NativeContract.Id, "Lanrenix Tech Support", "0.1.0")]
    [BepInProcess("techsupport.exe")]
    public sealed class Plugin : BaseUnityPlugin {
        internal static readonly string[] Keys = { "money" };
        static int mainThread;
        internal static EngineBridge Bridge;
        /// <summary>
        /// mainThread stays 0 until Awake stores the id, so OnThread is false before then.
        /// </summary>
        internal static bool OnThread => mainThread != 0 && Thread.CurrentThread.ManagedThreadId == mainThread;
        Harmony harmony;

        void Awake() {
            try {
                mainThread = Thread.CurrentThread.ManagedThreadId;
                NativeContract.Verify();
                harmony = new Harmony(NativeContract.Id);
                LifecycleHooks.Install(harmony);
                Bridge = new EngineBridge("techsupport", Execute, Stop, Mode, null, true, null);
                Logger.LogInfo("Hooks installed; waiting for a completed new game or load.");
            } catch (Exception error) {
                // A failed start disposes any bridge and removes the patches, so nothing
                // half-installed keeps running; cleanup errors are logged without hiding the
                // original error.
                if (Bridge != null) Bridge.Dispose(); Bridge = null;
                try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
                Logger.LogError(error);
            }
        }

        internal static PlayMode Mode() => Lifecycle.Current(World.Take()) ? PlayMode.SinglePlayer : PlayMode.Unknown;

        internal static Reply Execute(Request q) {
            World w = World.Take();
            // Both the world and the request's ticket must still be current, for reads and changes
            // alike.
            if (!Lifecycle.Current(w) || !Bridge.IsActionCurrent(q.AcceptedTicket)) throw new InvalidOperationException("Current ready world required.");
            if (q.Type == "hello" || q.Type == "read") return Snapshot(w);
            if (q.Type != "change" || q.Id != Keys[0]) throw new InvalidOperationException("Unknown request.");
            double result = 0;
            // result carries the delegate's value out; a false return from the bridge is reported
            // as an expired ticket.
            if (!Bridge.TryCommitGuarded(q.AcceptedTicket, delegate { result = ActionOwner.Money(w.Player, q); })) throw new InvalidOperationException("Ticket expired.");
            Reply reply = Snapshot(w); reply.Result = result; return reply;
        }

        /// <summary>
        /// fMoney is unboxed as float, so the field must hold a float; the value is then widened to
        /// double.
        /// </summary>
        internal static Reply Snapshot(World w) => new Reply { Game = "techsupport", Mode = "singleplayer", Version = "0.1.0", Capabilities = Keys,
            Values = new Dictionary<string, double> { { Keys[0], (float)Raw.Get(w.Player, "fMoney") } } };

        /// <summary>The money action is a single change; no effect lasts to be stopped.</summary>
        internal static void Stop() { }

        void OnDestroy() { if (Bridge != null) Bridge.Dispose(); Bridge = null; try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception e) { Logger.LogError(e); } }
    }
}
