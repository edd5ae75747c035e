/*
 * Installs a BepInEx plugin that exposes game values through an EngineBridge and changes them on
 * request. Awake checks the process, finds exactly one game assembly and initializes bindings, raw
 * field access and hooks, then attaches SourceGraph callbacks. Pump re-probes CurrentWorld each
 * frame for the active wave, marks the bridge ready once per wave birth and pumps queued requests
 * into Execute. Execute answers reads with Snapshot, toggles an endurance lease, or adds chips or
 * queued armor healing. A change is committed under the accepted ticket, applied through a native
 * binding and then read back to confirm it equals the offered value.
 */
using BepInEx;
using System;
using System.Reflection;
using System.IO;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.SkyBreak
{
    [BepInPlugin("lanrenix.skybreak", "Lanrenix Sky Break", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pump sets this and Changed clears it; Mode, Snapshot and Execute each require it to pass
        /// Pure before reading or writing.
        /// </summary>
        internal static World CurrentWorld;
        internal static EngineBridge Bridge;
        /// <summary>
        /// busyFlag keeps the previous blocked state so Busy calls BeginOrdinarySave and
        /// EndOrdinarySave only on transitions, not on every frame.
        /// </summary>
        static bool installed, busyFlag;
        /// <summary>
        /// Holds the Birth of the last wave for which readiness was attempted; Changed resets it to
        /// zero so the next matching frame attempts again.
        /// </summary>
        static long observedWave;

        void Awake()
        {
            try
            {
                // IntPtr.Size is 8 only in a 64-bit process; either failure throws into the catch
                // below, which undoes any partial setup.
                if (IntPtr.Size != 8 || !Bootstrap.Verify(Path.Combine(Paths.ConfigPath, "BepInEx.cfg")))
                    throw new InvalidOperationException("Unsupported architecture or entrypoint");
                Assembly found = null;
                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                    if (loaded.GetName().Name == "Assembly-CSharp")
                    {
                        // A second assembly with the same name is an error rather than a silent
                        // choice between them.
                        if (found != null) throw new InvalidOperationException("Duplicate game assembly");
                        found = loaded;
                    }
                if (found == null) throw new InvalidOperationException("Game absent");
                // Raw.Initialize resolves its types through Bindings.Type, so Bindings must be
                // initialized first.
                Bindings.Initialize(found);
                Raw.Initialize();
                NativeHooks.Install();
                installed = true;
                Bridge = new EngineBridge("skybreak", Execute, Effects.Clear, Mode,
                    item => Logger.LogInfo(item), true, null);
                Effects.Bridge = Bridge;
                // These callbacks are assigned only after Bridge exists, so Changed, Busy and Pump
                // never run against a missing bridge because of setup order.
                SourceGraph.Changed = Changed;
                SourceGraph.BusyChanged = Busy;
                SourceGraph.Frame = Pump;
            }
            catch (Exception exception)
            {
                // The rollback runs even if only some of the steps above succeeded, so each
                // disposal is guarded by its own null check.
                installed = false;
                Effects.Clear();
                if (Bridge != null) Bridge.Dispose();
                if (NativeHooks.Harmony != null) NativeHooks.Harmony.UnpatchSelf();
                Logger.LogError(exception);
            }
        }

        static void Changed()
        {
            // Dropping effects, the cached world and the wave marker forces the next Pump to
            // re-probe and re-attempt readiness.
            Effects.Clear();
            CurrentWorld = null;
            observedWave = 0;
            if (Bridge != null) Bridge.SuspendUntilReady(null);
        }

        static void Busy()
        {
            // A nonzero Failure on the active wave blocks exactly like a busy graph, so a wave
            // marked failed by Execute stays blocked.
            var blocked = SourceGraph.Busy || (SourceGraph.Active != null && SourceGraph.Active.Failure != 0);
            if (blocked && !busyFlag)
            {
                Effects.Clear();
                if (Bridge != null) Bridge.BeginOrdinarySave();
            }
            else if (!blocked && busyFlag && Bridge != null) Bridge.EndOrdinarySave();
            busyFlag = blocked;
        }

        static PlayMode Mode()
        {
            // Any state short of an installed plugin with a world passing Pure(false) is reported
            // as Loading.
            return installed && CurrentWorld != null && CurrentWorld.Pure(false) ? PlayMode.SinglePlayer : PlayMode.Loading;
        }

        internal static void Pump(SourceGraph.Scope frame)
        {
            if (!installed || Bridge == null) return;
            var active = SourceGraph.Active;
            // Frames from another wave, or from another owner of the active wave, are ignored.
            if (active == null || frame.Wave != active || frame.Owner != active.Game) return;
            // Any exception while probing, marking or pumping is handled the same way as a source
            // change.
            try
            {
                var probed = World.Probe(active);
                if (probed == null) { Changed(); return; }
                CurrentWorld = probed;
                if (observedWave != active.Birth)
                {
                    observedWave = active.Birth;
                    // Readiness is attempted only once per Birth because observedWave is already
                    // updated; a false result only skips pumping on this frame.
                    if (!Bridge.TryMarkReady(Bridge.AdmissionEpoch)) return;
                }
                Busy();
                Bridge.Pump();
            }
            catch { Changed(); }
        }

        static Reply Snapshot()
        {
            // Pure is checked before and after the reads, so a reply never mixes values taken from
            // a world that drifted in between.
            var w = CurrentWorld;
            if (w == null || !w.Pure(false)) throw new InvalidOperationException("Current own source absent");
            var r = new Reply { Game = "skybreak", Mode = "singleplayer", Version = "0.1.0",
                Capabilities = new[] { "chips-add", "heal-queue-add", "endurance-consumption-protect" } };
            r.Values["chips-add"] = Raw.Int(w.Skills, "nbOfChips");
            r.Values["heal-queue-add"] = Raw.Float(w.State, "armorHealOffset");
            r.Values["endurance"] = Raw.Float(w.State, "endurance");
            // Protection is reported active only while the lease belongs to this world's wave.
            if (Effects.Lease == w.Wave) r.Active = new[] { "endurance-consumption-protect" };
            r.Resources = new ResourceChoice[0];
            r.ResourceSource = "";
            if (!w.Pure(false)) throw new InvalidOperationException("Snapshot source drift");
            return r;
        }

        internal static Reply Execute(Request request)
        {
            // hello and read skip the check below because Snapshot performs its own.
            if (request.Type == "hello" || request.Type == "read") return Snapshot();
            var w = CurrentWorld;
            if (w == null || !w.Pure(false)) throw new InvalidOperationException("Own source absent");
            if (request.Type == "stop") { Effects.Clear(); return Snapshot(); }
            if (request.Type == "toggle" && request.Id == "endurance-consumption-protect")
            {
                // Disabling only clears effects. Enabling sets the lease inside TryCommitGuarded,
                // so it is tied to the accepted ticket; a false result means that ticket has
                // expired.
                if (!request.Enabled) { Effects.Clear(); return Snapshot(); }
                if (!w.Pure(true)) throw new SaveBusyException();
                if (!Bridge.TryCommitGuarded(request.AcceptedTicket, () =>
                { if (!w.Pure(true)) throw new InvalidOperationException("Source drift"); Effects.Lease = w.Wave; Effects.LeaseTicket = request.AcceptedTicket; }))
                    throw new InvalidOperationException("Expired action");
                return Snapshot();
            }
            // Only finite, positive "Add" changes pass: an Amount of 0, a negative value or NaN is
            // rejected here.
            if (request.Type != "change" || request.Operation != "Add" || !Raw.Finite(request.Amount) || request.Amount <= 0)
                throw new ArgumentException("Positive addition required");
            if (!w.Pure(true)) throw new SaveBusyException();
            if (request.Id == "raw-resource-add") throw new ArgumentException("Resource effect not admitted in this build");
            var action = new Effects.Action { World = w, Request = request };
            if (request.Id == "chips-add")
            {
                // The amount must be whole and must fit an int. The checked addition throws on
                // overflow, for example with Before at 2147483000 and an Amount of 1000.
                if (request.Amount != Math.Truncate(request.Amount) || request.Amount > int.MaxValue) throw new ArgumentException("Integral chip delta required");
                action.Owner = w.Skills; action.Rid = 3034; action.Before = Raw.Int(w.Skills, "nbOfChips");
                action.Offered = checked((int)action.Before + (int)request.Amount);
            }
            else if (request.Id == "heal-queue-add")
            {
                action.Owner = w.Rpg; action.Target = w.State; action.Rid = 3097; action.Before = Raw.Float(w.State, "armorHealOffset");
                float armor = Raw.Float(w.State, "armor"), max = Raw.Float(w.State, "armorMax");
                // The delta is clamped to the remaining room, never below zero. Example: armorMax
                // 100, armor 60, offset 10 and request 50 give room 30, delta 30 and Offered 40.
                float delta = (float)Math.Min(request.Amount, Math.Max(0d, (double)max - armor - action.Before));
                action.Offered = (float)action.Before + delta;
                // This rejects a zero delta, armor at or below zero, non-finite values, and float
                // rounding that would leave Offered not above Before.
                if (!(Raw.Finite(delta) && delta > 0f && Raw.Finite(action.Before) && !(armor <= 0f) && Raw.Finite(action.Offered)) || action.Offered <= action.Before)
                    throw new ArgumentException("No representable healing capacity");
            }
            else throw new ArgumentException("Feature unavailable");
            // Pending is published only inside the guarded commit, so it is set only while the
            // accepted ticket is still valid.
            if (!Bridge.TryCommitGuarded(request.AcceptedTicket, () =>
            { if (!w.Pure(true)) throw new InvalidOperationException("Source drift"); Effects.Pending = action; }))
                throw new InvalidOperationException("Expired action");
            // If anything fails after the action became Potential, the wave is marked failed.
            // Pending is cleared on every exit path.
            try
            {
                // Chips receive the integral request amount, while healing receives the clamped
                // float difference.
                if (action.Rid == 3034) Bindings.Call(action.Rid, action.Owner, (int)request.Amount);
                else Bindings.Call(action.Rid, action.Owner, (float)(action.Offered - action.Before));
                // After the native call, action.Stored must be true, the world must still pass
                // Pure(true) and the ticket must still be current.
                if (!action.Stored || !w.Pure(true) || !Bridge.IsActionCurrent(request.AcceptedTicket))
                    throw new InvalidOperationException("Effect reply admission lost");
                double actual = action.Rid == 3034 ? Raw.Int(w.Skills, "nbOfChips") : Raw.Float(w.State, "armorHealOffset");
                // The readback must be finite, must be above Before and must equal Offered
                // exactly.
                if (!(Raw.Finite(actual) && actual > action.Before) || actual != action.Offered)
                    throw new InvalidOperationException("Native readback changed");
                var reply = Snapshot(); reply.Result = actual;
                if (!w.Pure(true) || !Bridge.IsActionCurrent(request.AcceptedTicket)) throw new InvalidOperationException("Final reply admission lost");
                return reply;
            }
            catch { if (action.Potential) SourceGraph.Fail(w.Wave); throw; }
            finally { Effects.Pending = null; }
        }
        /// <summary>
        /// This repeats the rollback that Awake performs after a failure.
        /// </summary>
        void OnDestroy()
        {
            installed = false; Effects.Clear(); if (Bridge != null) Bridge.Dispose(); if (NativeHooks.Harmony != null) NativeHooks.Harmony.UnpatchSelf();
        }
    }
}
