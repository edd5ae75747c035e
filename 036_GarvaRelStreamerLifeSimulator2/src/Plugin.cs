/*
 * Exposes a fixed set of game-value changes and toggles to an EngineBridge, but only while the
 * observed SourceGraph wave is pure. Awake checks for a 64-bit process and a verified config,
 * binds the game assemblies, installs hooks and wires the SourceGraph and bridge callbacks.
 * Execute handles every request under the Fence lock. Reads return copies of a cached Reply,
 * toggles become leases recorded in wishes, and changes run Effects.Execute after a guarded ticket
 * commit. Busy pauses toggle leases while an ordinary save is pending and renews them afterwards,
 * while Changed and Shutdown clear all of this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace GarvaRel.StreamerLifeSimulator2
{
    [BepInPlugin("lanrenix.streamerlifesimulator2", "Lanrenix Streamer Life Simulator 2", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lock shared with the EngineBridge through its constructor and taken by every
        /// state-changing method below.
        /// </summary>
        internal static readonly object Fence = new object();
        internal static EngineBridge Bridge;
        /// <summary>
        /// Advertised as Capabilities, and its order fixes the order of the ids Selected returns.
        /// </summary>
        internal static readonly string[] Features = {"money-add","energy-fill","stress-reduce","mood-add","viewer-add","energy-loss-protect","clock-flow-hold","movement-speed-factor","mining-earned-bonus"};
        /// <summary>
        /// observed is the wave last adopted by Pump, and cached is the Reply snapshot built from
        /// it.
        /// </summary>
        static SourceGraph.Wave observed; static Reply cached;
        /// <summary>
        /// Maps each numeric toggle id to the ticket that enabled it.
        /// </summary>
        static readonly Dictionary<int, AdmissionTicket> wishes = new Dictionary<int, AdmissionTicket>();
        /// <summary>
        /// pausedWave and pauseOriginEpoch record the wave and action epoch kept at the start of a
        /// save, and -1 means no pause.
        /// </summary>
        static bool installed, busy; static SourceGraph.Wave pausedWave;
        static long pauseOriginEpoch = -1;
        void Awake()
        {
            try {
                // Any throw here reaches the catch, which runs Shutdown and unpatches Harmony so a
                // half-finished install is undone.
                if (IntPtr.Size != 8 || !Bootstrap.Verify(Path.Combine(BepInEx.Paths.ConfigPath, "BepInEx.cfg"))) throw new InvalidOperationException("selected_configuration_required");
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Single throws if either assembly is missing or loaded twice, which also aborts
                // setup.
                Bindings.Initialize(assemblies.Single(a => a.GetName().Name == "Assembly-CSharp"), assemblies.Single(a => a.GetName().Name == "Assembly-CSharp-firstpass"));
                NativeHooks.Install();
                InitializeBridge();
            } catch (Exception e) { Shutdown(); if (NativeHooks.Harmony != null) NativeHooks.Harmony.UnpatchSelf(); Logger.LogError(e); }
        }
        internal static void InitializeBridge(Action<string> diagnostic = null)
        {
            // Mode reports SinglePlayer only once this is set.
            installed = true;
            SourceGraph.Changed = Changed; SourceGraph.BusyChanged = Busy; SourceGraph.Frame = Pump;
            Bridge = new EngineBridge("streamerlifesimulator2", Execute, StopEffects, Mode, diagnostic, true, Fence);
            Bridge.BusyRead = WorkerBusyRead;
            Bridge.BusyToggleOff = BusyOff;
            Bridge.KnownToggleOff = IsKnownToggleOff;
        }
        static void StopEffects()
        {
            // Clears the cached Active and Selected lists but keeps cached Values, so reads still
            // return the last numbers.
            lock (Fence) { Effects.Off(); wishes.Clear(); pausedWave = null; pauseOriginEpoch = -1; if (cached != null) { cached.Active = new string[0]; cached.Selected = new string[0]; cached.SaveWaiting = false; } }
        }
        static void Changed()
        {
            // Drops the snapshot and suspends the bridge until Pump adopts a wave and TryMarkReady
            // succeeds.
            lock (Fence) { StopEffects(); observed = null; cached = null; busy = false; if (Bridge != null) Bridge.SuspendUntilReady(); }
        }
        /// <summary>
        /// Returns the numeric id for a toggle feature and 0 for anything else, e.g.
        /// "clock-flow-hold" gives 1974 and "money-add" gives 0.
        /// </summary>
        static int ToggleRid(string id) { return id == "energy-loss-protect" ? 2356 : id == "clock-flow-hold" ? 1974 : id == "mining-earned-bonus" ? 586 : id == "movement-speed-factor" ? 7674 : 0; }
        /// <summary>
        /// Lets a disable of a known toggle through even while a save is pending.
        /// </summary>
        internal static bool IsKnownToggleOff(Request q) { return q != null && q.Type == "toggle" && !q.Enabled && ToggleRid(q.Id) != 0; }
        static void BusyOff(Request q)
        {
            // Rejects anything but a disable of a known toggle with feature_type, then removes the
            // wish and clears the lease with a null wave.
            lock (Fence) { int rid = ToggleRid(q.Id); if (q.Type != "toggle" || q.Enabled || rid == 0) throw new AdmissionDenied("feature_type"); wishes.Remove(rid); Effects.SetLease(rid,false,null,null); if (cached!=null){ cached.Active=cached.Active.Where(id=>id!=q.Id).ToArray(); cached.Selected=cached.Selected.Where(id=>id!=q.Id).ToArray(); } }
        }
        static void Busy()
        {
            lock (Fence) {
                // pending is true when the active wave fails the stricter purity check, and that
                // state is handled below as an ordinary save.
                var w = SourceGraph.Active; bool pending = w != null && !SourceGraph.Pure(w, true);
                if (w == null || w != observed || w.Failure != 0 || (!SourceGraph.Pure(w, false))) StopEffects();
                if (pending && !busy) {
                    // On entering a save, leases are kept only for the observed, live, unfailed
                    // wave with saves pending; otherwise they are stopped. Effects.Off runs either
                    // way.
                    if (w == observed && w.Live && w.Failure == 0 && w.PendingSaves > 0 && SourceGraph.Pure(w, false) && Bridge != null) { pausedWave = w; pauseOriginEpoch = Bridge.CurrentActionEpoch; } else StopEffects();
                    Effects.Off(); if (Bridge != null) Bridge.BeginOrdinarySave();
                } else if (!pending && busy && Bridge != null) { Bridge.EndOrdinarySave(); if (pausedWave == w && w == observed && SourceGraph.Pure(w,true)) { foreach (var id in wishes.Keys.ToArray()) { var t = Bridge.RenewOrdinarySaveLease(wishes[id], pauseOriginEpoch); if (t == null) wishes.Remove(id); else { Effects.SetLease(id, true, w, t); wishes[id] = t; } } } else wishes.Clear(); pausedWave = null; pauseOriginEpoch = -1; }
                // Storing the last pending state makes each branch above run once per transition.
                busy = pending;
            }
        }
        static string[] Selected()
        {
            // Prunes stale wishes. While paused they are checked as save leases bound to the
            // origin epoch, otherwise as current admissions.
            if (Bridge == null) return new string[0]; foreach (var id in wishes.Keys.ToArray()) if (!(pausedWave==observed?Bridge.IsSaveLeaseBound(wishes[id],pauseOriginEpoch):Bridge.IsAdmissionCurrent(wishes[id]))) wishes.Remove(id); return Features.Where(id => ToggleRid(id) != 0 && wishes.ContainsKey(ToggleRid(id))).ToArray();
        }
        static PlayMode Mode()
        {
            // Anything short of an installed plugin watching the active, loosely pure wave is
            // reported as Loading.
            return installed && observed != null && observed == SourceGraph.Active && SourceGraph.Pure(observed, false) ? PlayMode.SinglePlayer : PlayMode.Loading;
        }
        internal static void Pump(SourceGraph.Wave w)
        {
            lock (Fence) {
                if (!(installed && Bridge != null) || !SourceGraph.Pure(w, false)) return;
                // A new wave is adopted and snapshotted, and if the bridge refuses readiness at
                // its admission epoch, this frame stops here.
                if (!(observed == w)) { observed = w; cached = Snapshot(w); if (!Bridge.TryMarkReady(Bridge.AdmissionEpoch)) return; }
                Busy();
                // Refreshes only outside a save, so during one the cache keeps pre-save values.
                if (SourceGraph.Pure(w, true)) cached = Snapshot(w);
                Bridge.Pump();
            }
        }
        static Reply Snapshot(SourceGraph.Wave w)
        {
            // Purity is checked both before and after the fields are read, so a snapshot taken
            // across a change is rejected.
            if (!SourceGraph.Pure(w,false)) throw new AdmissionDenied("source_drift");
            var r = new Reply { Game = "streamerlifesimulator2", Mode = "singleplayer", Version = "0.1.0", Capabilities = (string[])Features.Clone() };
            Add(r, "money-add", Raw.Field(w.Game, "money")); Add(r, "energy-fill", Raw.Field(w.Player, "energy")); Add(r, "stress-reduce", Raw.Field(w.Player, "stress"));
            var mood = Raw.Field(w.Save, "moodController"); if (mood != null) Add(r, "mood-add", Raw.Field(mood, "mood"));
            // "bitcoin" is reported as a value even though it is not in Features.
            Add(r, "viewer-add", Raw.Field(w.Game, "currentViewer")); Add(r, "bitcoin", Raw.Field(w.Game, "ownedBitcoin"));
            var active = new List<string>(); if (Effects.Enabled(2356, w)) active.Add("energy-loss-protect"); if (Effects.Enabled(1974, w)) active.Add("clock-flow-hold"); if (Effects.Enabled(7674, w)) active.Add("movement-speed-factor"); if (Effects.Enabled(586, w)) active.Add("mining-earned-bonus");
            r.Active = active.ToArray(); r.Selected = Selected(); r.SaveWaiting = pausedWave == w && busy;
            if (!SourceGraph.Pure(w,false)) throw new AdmissionDenied("snapshot_drift"); return r;
        }
        static void Add(Reply r, string key, object value) { double d = Convert.ToDouble(value); if (Raw.Finite(d)) r.Values[key] = d; }
        static Reply SafeRead()
        {
            var w = observed;
            if (w == null || !SourceGraph.Pure(w, false) || cached == null) throw new AdmissionDenied("loading");
            // Copies arrays and the dictionary so callers cannot change the cache, and Active is
            // empty while a save is pending.
            return new Reply { Game = cached.Game, Mode = cached.Mode, Version = cached.Version, Capabilities = (string[])cached.Capabilities.Clone(), Values = new Dictionary<string,double>(cached.Values), Selected = Selected(), SaveWaiting = pausedWave == w && busy, Active = SourceGraph.Pure(w, true) ? (string[])cached.Active.Clone() : new string[0] };
        }
        static Reply WorkerBusyRead()
        {
            // Used by the bridge during a save, so it only requires the observed wave to still be
            // active, not pure.
            if (observed == null || observed != SourceGraph.Active || cached == null) throw new AdmissionDenied("loading");
            return new Reply { Game = cached.Game, Mode = "singleplayer", Version = cached.Version, Capabilities = (string[])cached.Capabilities.Clone(), Values = new Dictionary<string,double>(cached.Values), Selected = Selected(), SaveWaiting = pausedWave == observed && busy, Active = new string[0] };
        }
        internal static Reply Execute(Request request)
        {
            lock (Fence) {
                if (request.Type == "hello" || request.Type == "read") return SafeRead();
                if (request.Type == "stop") { StopEffects(); return SafeRead(); }
                var w = observed;
                if (IsKnownToggleOff(request)) { if (w == null || !SourceGraph.Pure(w,false)) throw new AdmissionDenied("source_drift"); BusyOff(request); return SafeRead(); }
                // Every remaining request needs a strictly pure wave, otherwise SaveBusyException
                // is thrown.
                if (w == null || !SourceGraph.Pure(w, true)) throw new SaveBusyException();
                int rid = ToggleRid(request.Id);
                if (request.Type == "toggle" && rid != 0) {
                    if (!request.Enabled) { wishes.Remove(rid); Effects.SetLease(rid,false,w,null); cached = Snapshot(w); return SafeRead(); }
                    // The lease and the wish are set inside the commit delegate, so they happen
                    // only if the ticket commits.
                    if (!Bridge.TryCommitGuarded(request.AcceptedTicket, delegate { Effects.SetLease(rid,true,w,request.AcceptedTicket); wishes[rid] = request.AcceptedTicket; })) throw new AdmissionDenied("ticket_expired");
                    cached = Snapshot(w); return SafeRead();
                }
                // Gives each one-shot feature its numeric id, with 0 for an unknown feature.
                rid = request.Id == "money-add" ? 1990 : request.Id == "energy-fill" ? 2357 : request.Id == "stress-reduce" ? 2363 : request.Id == "mood-add" ? 1219 : request.Id == "viewer-add" ? 2476 : 0;
                // energy-fill must be an "action", and every other feature must be a "change" with
                // Operation "Add".
                if (rid == 0 || (rid == 2357 ? request.Type != "action" : request.Type != "change" || request.Operation != "Add")) throw new AdmissionDenied("feature_type");
                // An amount of 0, a negative amount or NaN is rejected. energy-fill skips this
                // check and always passes 1.
                if (rid != 2357 && ((!Raw.Finite(request.Amount)) || request.Amount <= 0)) throw new AdmissionDenied("positive_amount");
                // The delegate rechecks purity within the commit, so a drift cancels it before any
                // effect runs.
                if (!Bridge.TryCommitGuarded(request.AcceptedTicket, delegate { if (!SourceGraph.Pure(w,true)) throw new AdmissionDenied("source_drift"); })) throw new AdmissionDenied("ticket_expired");
                object target = rid == 1990 ? w.Game : (rid == 2357 || rid == 2363) ? w.Player : rid == 1219 ? Raw.Field(w.Save, "moodController") : Raw.Field(w.Game, "streamEventManager");
                double result = Effects.Execute(rid, target, rid == 2357 ? 1 : request.Amount, w, request.AcceptedTicket);
                // The new snapshot replaces the cache only if the wave is still clean and the
                // ticket is still current after the effect ran. The effect has run, so a read-back
                // that is not confirmed fails the wave and is answered terminal_partial.
                Reply snap;
                try { snap = Snapshot(w); snap.Result = result; if (!SourceGraph.Pure(w,true) || !Bridge.IsActionCurrent(request.AcceptedTicket)) throw new AdmissionDenied("reply_drift"); }
                catch (AdmissionDenied e) { SourceGraph.Partial(w); throw new TerminalPartial(e.Code); }
                cached = snap; return snap;
            }
        }
        internal static void Shutdown()
        {
            // installed is cleared first so Mode reports Loading, and the disposed Bridge is
            // nulled so later callbacks skip it.
            lock (Fence) { installed = false; StopEffects(); SourceGraph.Retire(); if (Bridge != null) Bridge.Dispose(); Bridge = null; }
        }
        void OnDestroy()
        {
            Shutdown();
        }
    }
}
