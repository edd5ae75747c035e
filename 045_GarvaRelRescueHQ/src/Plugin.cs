using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using EMT.Application;
using EMT.Core;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.RescueHQ
{
    /// <summary>
    /// The start: verifies the game, loader, scripts and IL, installs the lifecycle and effect hooks,
    /// seals them and opens the guarded bridge. The ticker hook (OnTicker) binds a completed load to
    /// its ticker and admits its world; Update pumps the bridge every frame.
    /// </summary>
    [BepInPlugin(NativeContract.PatchId, "Lanrenix Rescue HQ", Version), BepInProcess("RHQ.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Version = "0.1.0";
        internal static readonly string[] Ids = { "time-freeze", "emergency-instant", "emergency-success" };
        internal static Plugin Current;
        internal readonly object EffectGate = new object();
        /// <summary>
        /// The selected effects, each with the ticket that admitted it.
        /// </summary>
        internal readonly Dictionary<string, AdmissionTicket> Leases = new Dictionary<string, AdmissionTicket>();
        internal Owner.World World;
        internal EngineBridge Bridge;
        private Harmony harmony;
        private int gameThread;
        private long epoch;
        private bool scripts;

        private bool OnThread { get { return Thread.CurrentThread.ManagedThreadId == gameThread; } }

        private void Awake()
        {
            Current = this; gameThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                NativeContract.Verify();
                harmony = new Harmony(NativeContract.PatchId);
                Lifecycle.Install(harmony); Effects.Install(harmony);
                NativeContract.Seal();
                if (!NativeContract.Intact()) throw new InvalidOperationException("Hook install incomplete: " + NativeContract.Mismatch);
                Bridge = new EngineBridge("rescuehq", Execute, Stop, Mode, Log, true, EffectGate);
                epoch = Bridge.AdmissionEpoch;
                Log("Hooks installed; admission waits for a loaded game.");
            }
            catch (Exception e) { Close(); Logger.LogError("Rescue HQ disabled: " + e.Message); }
        }

        /// <summary>
        /// A world that no longer holds, or a changed patch state, retires the effects.
        /// </summary>
        private void Update()
        {
            if (Bridge == null || !OnThread) return;
            lock (EffectGate) if (World != null && (!World.Current() || !NativeContract.Intact())) Retire();
            Bridge.Pump();
        }

        /// <summary>
        /// Runs as the ticker begins its update. The MainMod compilation is identified once, on the
        /// first ticker seen; the ticker of a completed load's candidate is recorded on the intent,
        /// and its world is admitted.
        /// </summary>
        internal void OnTicker(SimulationTicker ticker)
        {
            if (Bridge == null || !OnThread || ticker == null) return;
            Game game = Raw.Get(ticker, "game") as Game;
            if (!scripts && game != null)
            {
                try { Owner.CaptureScripts(game); scripts = true; }
                catch (Exception e) { Close(); Log("Rescue HQ disabled: " + e.Message); return; }
            }
            lock (EffectGate)
            {
                var n = Lifecycle.Current;
                if (n == null || !n.Valid || !n.Completed || !ReferenceEquals(n.Game, game) || !ReferenceEquals(Raw.Get(ticker, "simulation"), n.Candidate)) return;
                if (n.Ticker == null) n.Ticker = ticker;
                if (World != null || !scripts || !NativeContract.Intact()) return;
                World = Owner.Take(game, ticker, n);
                if (World != null && !Bridge.AdmissionReady) Bridge.TryMarkReady(epoch);
            }
        }

        /// <summary>
        /// Drops the world and every selection and suspends admission; the returned epoch is the one
        /// the next ready world marks.
        /// </summary>
        internal void Retire()
        {
            lock (EffectGate)
            {
                World = null; Leases.Clear();
                if (Bridge != null) epoch = Bridge.SuspendUntilReady(Stop);
            }
        }

        internal void Stop() { lock (EffectGate) Leases.Clear(); }

        /// <summary>
        /// The effect is selected for this simulation's current world, with a ticket of the
        /// current admission.
        /// </summary>
        internal bool Selected(string id, Simulation s)
        {
            AdmissionTicket ticket;
            return OnThread && World != null && s != null && ReferenceEquals(World.Simulation, s) && Leases.TryGetValue(id, out ticket)
                && Bridge != null && Bridge.IsAdmissionCurrent(ticket) && World.Current() && NativeContract.Intact();
        }

        internal PlayMode Mode()
        {
            if (!OnThread) return PlayMode.Unknown;
            return World != null && World.Current() && NativeContract.Intact() ? PlayMode.SinglePlayer : PlayMode.Loading;
        }

        internal Reply Snapshot()
        {
            var active = new List<string>();
            foreach (string id in Ids) if (Leases.ContainsKey(id)) active.Add(id);
            return new Reply { Version = Version, Capabilities = World != null ? Ids : new string[0], Active = active.ToArray() };
        }

        /// <summary>
        /// hello and read report the three toggles; a toggle selects its effect only through the
        /// committed ticket, and is cleared without one.
        /// </summary>
        internal Reply Execute(Request request)
        {
            if (request.Type == "hello" || request.Type == "read") return Snapshot();
            if (request.Type == "stop") { Stop(); return Snapshot(); }
            if (request.Type != "toggle" || Array.IndexOf(Ids, request.Id) < 0) throw new ArgumentException("Unknown Rescue HQ request.");
            lock (EffectGate)
            {
                if (!request.Enabled) { Leases.Remove(request.Id); return Snapshot(); }
                if (!OnThread || World == null || !World.Current() || !NativeContract.Intact()) throw new InvalidOperationException("No admitted game.");
                AdmissionTicket ticket = request.AcceptedTicket;
                if (!Bridge.TryCommitGuarded(ticket, delegate { Leases[request.Id] = ticket; })) throw new InvalidOperationException("Retired or consumed request.");
                return Snapshot();
            }
        }

        private void Log(string line) { try { Logger.LogInfo(line); } catch { } }

        private void Close()
        {
            lock (EffectGate) { World = null; Leases.Clear(); }
            EngineBridge b = Bridge; Bridge = null; if (b != null) b.Dispose();
            try { if (harmony != null) harmony.UnpatchSelf(); } catch { }
            harmony = null;
        }

        private void OnDestroy() { Close(); if (Current == this) Current = null; }
    }
}
