/*
 * Runs the Train Valley side of the bridge from Unity's plugin lifecycle. Awake records the game
 * thread, patches the lifecycle hooks and builds the bridge around Execute, Stop and Mode.
 * NativeUpdate then does work only on that thread: it readies the lifecycle when needed and pumps
 * only while exactly one Game exists and Lifecycle accepts it. Execute answers hello and read with
 * a snapshot and turns the train-speed toggle into TrainSpeed arm or disarm calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using HarmonyLib;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace GarvaRel.TrainValley
{
    /// <summary>
    /// Verifies the identity contract, installs the lifecycle hooks, creates the guarded bridge and
    /// then, at the end of each Game.Update, readies the lifecycle and pumps the bridge while the
    /// game is current.
    /// </summary>
    [BepInPlugin(NativeContract.Id, "Lanrenix Train Valley", "0.1.0")]
    [BepInProcess("train-valley.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static readonly string[] Keys = { "train-speed" };
        internal static readonly object EffectGate = new object();
        internal static EngineBridge Bridge;
        private static int gameThread;
        private Harmony harmony;
        /// <summary>
        /// Before Awake sets gameThread it is still 0, so OnThread is false and any hook that fires
        /// early does nothing.
        /// </summary>
        internal static bool OnThread { get { return gameThread != 0 && Thread.CurrentThread.ManagedThreadId == gameThread; } }

        private void Awake()
        {
            gameThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                NativeContract.Verify();
                harmony = new Harmony(NativeContract.Id);
                LifecycleHooks.Install(harmony);
                Bridge = new EngineBridge("trainvalley", Execute, Stop, Mode, null, true, EffectGate);
                Logger.LogInfo("Hooks installed; waiting for a started game.");
            }
            catch (Exception error)
            {
                // Stop disarms the effect, and clearing Bridge makes NativeUpdate return early; a
                // failing unpatch is logged, not rethrown.
                Stop(); if (Bridge != null) Bridge.Dispose(); Bridge = null;
                try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception cleanup) { Logger.LogError(cleanup); }
                Logger.LogError(error);
            }
        }

        internal static void NativeUpdate(Game game)
        {
            if (Bridge == null || !OnThread) return;
            if (Lifecycle.NeedsReady) Lifecycle.Ready(game);
            if (Lifecycle.Current(World.Take(false))) Bridge.Pump();
        }

        internal static PlayMode Mode() { return Lifecycle.Current(World.Take(false)) ? PlayMode.SinglePlayer : PlayMode.Unknown; }

        internal static Reply Execute(Request q)
        {
            World world = World.Take(false);
            // Every request, hello and read included, needs a current game and a current ticket.
            if (!Lifecycle.Current(world) || Bridge == null || !Bridge.IsActionCurrent(q.AcceptedTicket)) throw new InvalidOperationException("Current started game required.");
            if (q.Type == "hello" || q.Type == "read") return Snapshot();
            if (q.Type != "toggle" || q.Id != Keys[0]) throw new InvalidOperationException("Unknown request.");
            // Disabling needs no commit, but enabling arms only through TryCommitGuarded, so an
            // expired ticket leaves the effect off and throws.
            if (!q.Enabled) { TrainSpeed.Disarm(); return Snapshot(); }
            if (!Bridge.TryCommitGuarded(q.AcceptedTicket, delegate { TrainSpeed.Arm(TrainSpeed.Factor); })) throw new InvalidOperationException("Ticket expired.");
            return Snapshot();
        }

        /// <summary>
        /// Armed also checks the generation, so Active is empty after InvalidateLifetimes even if
        /// Disarm was never called.
        /// </summary>
        internal static Reply Snapshot() { return new Reply { Game = "trainvalley", Mode = "singleplayer", Version = "0.1.0", Capabilities = Keys, Active = TrainSpeed.Armed ? Keys : new string[0] }; }

        internal static void Stop() { TrainSpeed.Disarm(); }

        private void OnDestroy() { Stop(); if (Bridge != null) Bridge.Dispose(); Bridge = null; try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception e) { Logger.LogError(e); } }
    }
}
