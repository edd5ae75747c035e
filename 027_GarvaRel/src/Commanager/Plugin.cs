using System;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace GarvaRel.Commanager
{
    // The start: verifies the prepared entrypoint, hooks the lifecycle and opens the guarded bridge,
    // whose admission stays closed until Lifecycle proves a ready game. A confirmed HELLO also takes
    // the background lease (the game keeps running while unfocused).
    [BepInPlugin(Id, "Lanrenix Commanager Singleplayer", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "lanrenix.commanager.singleplayer", Version = "0.1.0", Game = "commanager";
        internal static readonly string[] Actions = { "cash-add-1000", "restock-instant", "research-instant" };
        internal static readonly object EffectGate = new object();
        internal static readonly StateTrace Diagnostics = new StateTrace();
        internal static EngineBridge Bridge;
        internal static BackgroundLease Lease;
        internal static World View;
        static int gameThread = -1;
        static long readyEpoch, workSerial;
        static Plugin instance;
        static Harmony harmony;

        internal static bool OnThread { get { return Thread.CurrentThread.ManagedThreadId == gameThread; } }
        // The newest work serial the bridge admitted.
        internal static long WorkSerial { get { return Interlocked.Read(ref workSerial); } }

        void Awake()
        {
            instance = this; gameThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                Bootstrap.Verify(Paths.GameRootPath);
                harmony = new Harmony(Id); LifecycleHooks.Log = Log; LifecycleHooks.Install(harmony);
                var bridge = new EngineBridge(Game, Execute, Stop, Mode, Log, true, EffectGate, workObservation: Observe);
                var lease = new BackgroundLease(EffectGate, () => OnThread, () => ReferenceEquals(Bridge, bridge), () => Application.runInBackground,
                    value => Application.runInBackground = value, Stopwatch.GetTimestamp, Stopwatch.Frequency);
                bridge.BackgroundHello = ticket => lease.Acquire(bridge, ticket, ValidateWorld);
                bridge.BackgroundHelloFailed = lease.RejectHello;
                bridge.BackgroundRetired = () => lease.Revoke(bridge);
                bridge.BackgroundHelloConfirmed = lease.IsHelloConfirmed;
                Bridge = bridge; Lease = lease;
                readyEpoch = bridge.SuspendUntilReady(Stop);
                Log("Hooks installed; admission waits for a ready game.");
            }
            catch (Exception e) { Close(); Logger.LogError("Commanager disabled: " + e.Message); }
        }

        void Update()
        {
            if (Bridge == null) return;
            Lifecycle.Pump();
            if (!Lease.Tick()) Log(Lease.Failure);
            Bridge.Pump();
        }

        void OnDestroy() { Close(); }

        // Closes admission until MarkReady; the view of the old world is dropped.
        internal static void Suspend()
        {
            View = null;
            EngineBridge bridge = Bridge;
            if (bridge != null) readyEpoch = bridge.SuspendUntilReady(Stop);
        }

        internal static void MarkReady()
        {
            EngineBridge bridge = Bridge;
            if (bridge != null && !bridge.TryMarkReady(readyEpoch)) Log("Ready refused: admission changed since the suspend.");
        }

        // SinglePlayer only for a ready, pure world on the game thread; Loading while a wave is under way.
        internal static PlayMode Mode()
        {
            if (!OnThread) return PlayMode.Unknown;
            World view = View;
            if (Lifecycle.Identity && view != null && view.Probe() && view.Pure()) return PlayMode.SinglePlayer;
            return Lifecycle.Current != null && !Lifecycle.Current.Poison ? PlayMode.Loading : PlayMode.Unknown;
        }

        static void ValidateWorld()
        {
            World view = View;
            if (!Lifecycle.Identity || view == null || !view.Probe() || !view.Pure()) throw new InvalidOperationException("World changed.");
        }

        // hello and read offer no action, since none has its effect; an action the bridge names needs
        // a ready world, writes allowed and a serial past the last cancel.
        internal static Reply Execute(Request request)
        {
            if (request.Type == "hello" || request.Type == "read")
                return new Reply { Version = Version };
            if (request.Type != "action") throw new ArgumentException("Unknown Commanager request: " + request.Type);
            if (Array.IndexOf(Actions, request.Id) < 0) throw new ArgumentException("Unknown Commanager action: " + request.Id);
            AdmissionTicket ticket = request.AcceptedTicket;
            World view = View;
            if (view == null || !view.Probe() || !view.Pure()) throw new InvalidOperationException("No ready Commanager world.");
            if (!Lifecycle.Writes) throw new SaveBusyException();
            if (ticket == null || ticket.WorkSerial <= Lifecycle.SerialFloor) throw new InvalidOperationException("Action was cancelled by a save or load.");
            // No line names the game members these actions would change, so none is committed.
            throw new NotSupportedException("No game member is known for " + request.Id + ".");
        }

        internal static void Stop() { Projects.Clear(); }

        static void Observe(int stage, long birth, long serial, long deadline, int kind, int action, int outcome)
        {
            if (stage != 1) return;
            long seen;
            while (serial > (seen = Interlocked.Read(ref workSerial)) && Interlocked.CompareExchange(ref workSerial, serial, seen) != seen) { }
        }

        internal static void Log(string line)
        {
            try { Plugin p = instance; if (p != null) p.Logger.LogInfo(line); } catch { }
        }

        // The lease is revoked and released (its setting restored) before the bridge goes.
        static void Close()
        {
            EngineBridge bridge = Bridge;
            try { if (Lease != null && bridge != null) { Lease.Revoke(bridge); if (!Lease.Tick()) Log(Lease.Failure); } } catch { }
            Bridge = null; Lease = null; View = null;
            if (bridge != null) bridge.Dispose();
            try { if (harmony != null) harmony.UnpatchSelf(); } catch { }
            harmony = null; Projects.Clear();
        }
    }

    // Logs Lifecycle's state when it differs from the last one logged.
    internal sealed class StateTrace
    {
        string last;
        internal void State(string stage, long nonce, int flags, int active, bool headOpen, int generator)
        {
            string line = "lifecycle " + stage + " wave=" + nonce + " flags=" + flags + " active=" + active + " head=" + headOpen + " generator=" + generator;
            if (line == last) return;
            last = line; Plugin.Log(line);
        }
    }
}
