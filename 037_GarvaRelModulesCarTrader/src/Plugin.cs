/*
 * Serves the Car Trader bridge. Awake records the main thread, verifies the install, creates the
 * bridge and patches the game; any failure unpatches and disposes. Lifecycle calls Suspend, Ready
 * and Dispatch, which update the epoch and the timestamps that Mode reports. Execute runs only on
 * the main thread against a confirmed world. It answers hello/read with a snapshot, or zeroes one
 * stat inside a guarded commit and checks the result against the values read beforehand.
 */
using System;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using HarmonyLib;
using UnityEngine;

namespace GarvaRel.Modules.CarTrader
{
    /// <summary>
    /// The start: verifies the install (NativeContract), makes the guarded bridge, patches the game
    /// (NativeHooks) and serves hello/read and the three zero actions. Lifecycle drives it: Suspend
    /// on a new or retired source, AuthorityRetire when a save begins, Ready and Dispatch from the
    /// game's frame once the world is captured.
    /// </summary>
    [BepInPlugin(NativeContract.Id, "Lanrenix Car Trader Simulator", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static EngineBridge Bridge;
        static int mainThread;
        /// <summary>
        /// readyEpoch comes from the bridge at creation and from each SuspendUntilReady. proofAt is
        /// set on every Dispatch, and stableAt when Ready succeeds. Zero means no timestamp has
        /// been recorded yet.
        /// </summary>
        static long readyEpoch, proofAt, stableAt;
        internal static bool OnThread { get { return Thread.CurrentThread.ManagedThreadId == mainThread; } }
        void Awake()
        {
            mainThread = Thread.CurrentThread.ManagedThreadId;
            ActionFault.Sink = message => Logger.LogError(message);
            try
            {
                NativeContract.Verify();
                Bridge = new EngineBridge("cartrader", Execute, Stop, Mode, null, true, null);
                readyEpoch = Bridge.AdmissionEpoch;
                NativeHooks.Install();
            }
            catch (Exception error) { Shutdown(); Logger.LogError(error.Message); }
        }
        void OnDestroy() { Shutdown(); }
        static void Shutdown()
        {
            // The if covers only Dispose. Bridge is set to null either way.
            if (Bridge != null) Bridge.Dispose(); Bridge = null;
            // Removes every patch under the plugin id. This also covers a partial Install when
            // Awake failed.
            new Harmony(NativeContract.Id).UnpatchSelf();
        }
        /// <summary>
        /// Nothing stays armed between requests, so there is nothing to stop.
        /// </summary>
        static void Stop() { }
        /// <summary>
        /// Clearing stableAt makes Mode report age -1 until a later Ready succeeds under the new
        /// epoch.
        /// </summary>
        internal static void Suspend() { stableAt = 0; if (Bridge != null) readyEpoch = Bridge.SuspendUntilReady(Stop); }
        internal static void AuthorityRetire() { if (Bridge != null) Bridge.RetireActions(); }
        /// <summary>
        /// Ready succeeds only for the epoch from the last suspend or creation, so a Ready for an
        /// older epoch leaves stableAt at 0.
        /// </summary>
        internal static void Ready() { if (Bridge != null && Bridge.TryMarkReady(readyEpoch)) stableAt = Stopwatch.GetTimestamp(); }
        internal static void Dispatch() { proofAt = Stopwatch.GetTimestamp(); if (Bridge != null) Bridge.Pump(); }
        /// <summary>
        /// Milliseconds since a timestamp; -1 when there is none yet.
        /// </summary>
        static long Age(long at) { return at == 0 ? -1 : (Stopwatch.GetTimestamp() - at) * 1000 / Stopwatch.Frequency; }
        /// <summary>
        /// No modal or game-mode reading is known for this game: modal is false and the game mode 0.
        /// </summary>
        internal static PlayMode Mode()
        {
            var source = Lifecycle.Active;
            // Before the first Dispatch, Age(proofAt) is -1. At 500 ms after it, the value is 500.
            return CarTraderRules.Mode(NativeContract.Verified, !NativeContract.Intact(), Lifecycle.Identity(), source != null && source.Started, false, 0, Age(proofAt), Age(stableAt));
        }
        static Reply Snapshot(World world)
        {
            var reply = new Reply { Game = "cartrader", Mode = "singleplayer", Version = "0.1.0", Capabilities = new[] { "scrap-zero", "lawfulness-zero", "reputation-zero" } };
            reply.Values["money"] = Raw.Int(world.Player, World.Money); reply.Values["scrap"] = Raw.Int(world.Player, World.Scrap);
            reply.Values["lawfulness"] = Raw.Int(world.Player, World.Lawfulness); reply.Values["reputation"] = Raw.Int(world.Player, World.Reputation);
            return reply;
        }
        internal static Reply Execute(Request request)
        {
            if (!OnThread) throw new InvalidOperationException("Spielhauptthread erforderlich.");
            var source = Lifecycle.Active; long epoch = Lifecycle.Epoch; var world = source == null ? null : source.World;
            if (world == null || !NativeContract.Intact() || !Lifecycle.Pure(source, epoch, world)) throw new InvalidOperationException("Car-Trader-Spielstand ist nicht bestätigt.");
            if (request.Type == "hello" || request.Type == "read") return Snapshot(world);
            string field = World.Stat(request.Id);
            if (request.Type != "action" || field == null) throw new ArgumentException("Unbekannte Aktion.");
            // The fault record opens before the try, and the finally always closes it, whether the
            // action succeeds or throws.
            ActionFault owner = ActionFault.Begin(request.Id); var progress = new Effects(); ActionFault.Progress(progress);
            try
            {
                object player = world.Player;
                // All five values are read before the write so the confirm step can compare each
                // one before and after.
                int money = Raw.Int(player, World.Money), reserved = Raw.Int(player, World.Reserved), scrap = Raw.Int(player, World.Scrap), lawfulness = Raw.Int(player, World.Lawfulness), reputation = Raw.Int(player, World.Reputation);
                // CarTraderRules.TargetZero receives the stat's current value and whether Unity
                // time is stopped (timeScale 0). It picks the value to write.
                int target = CarTraderRules.TargetZero(request.Id, Raw.Int(player, field), Time.timeScale == 0f);
                ActionFault.Phase("commit");
                // The write runs only if the bridge still accepts the request's ticket. Otherwise
                // nothing is written and the request fails.
                if (!Bridge.TryCommitGuarded(request.AcceptedTicket, delegate
                {
                    ActionFault.Consumed(); Effects.Running = progress; progress.personPermit = 1;
                    // The finally clears Effects.Running and sets personPermit to 2 even when Set
                    // throws.
                    try { Raw.Set(player, field, target); } finally { Effects.Running = null; progress.personPermit = 2; }
                })) throw new InvalidOperationException("Freigabe ist abgelaufen.");
                ActionFault.Phase("confirm");
                // MoneyAfter records whether money moved during the write.
                int moneyAfter = Raw.Int(player, World.Money); progress.MoneyAfter = moneyAfter != money;
                // The new values and the pre-write values go to CarTraderRules.Confirmed, and the
                // world is checked again. A failure is logged as a guard failure and thrown with a
                // do-not-retry message, because the write may already have happened.
                if (!CarTraderRules.Confirmed(Raw.Int(player, field), money, moneyAfter, reserved, Raw.Int(player, World.Reserved), scrap, Raw.Int(player, World.Scrap), lawfulness, Raw.Int(player, World.Lawfulness), reputation, Raw.Int(player, World.Reputation), request.Id) || !Lifecycle.Pure(source, epoch, world))
                { ActionFault.GuardFailed("confirmed", progress); throw new InvalidOperationException("Nullsetzung nicht bestätigt; nicht wiederholen."); }
                var reply = Snapshot(world); reply.Result = target; return reply;
            }
            catch (Exception error) { ActionFault.Capture(error); throw; }
            finally { ActionFault.Finish(owner); }
        }
    }
}
