/*
 * Single-player BepInEx plugin that exposes one gold change and four toggleable resident effects
 * to an external engine bridge. Awake checks the platform, config and native files, binds the
 * game's types and fields through Raw, installs Harmony patches, and builds the bridge last.
 * Native hooks call Pump on game frames to adopt a wave as World, cache a snapshot and drive the
 * bridge. The bridge calls Execute for requests. Every path re-checks that the wave is still pure
 * for the captured epoch and that the admission ticket is current, before and after touching game
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Access = GarvaRel.Access;
using Wire = GarvaRel.Modules;

namespace GarvaRel.Villagers
{
    [BepInPlugin("lanrenix.villagers.singleplayer", "Lanrenix Villagers", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Index 0 is the only key handled as a "change" action. Toggles accept only indexes above
        /// 0, so the four resident effects can be leased but "gold-add-1000" cannot.
        /// </summary>
        internal static readonly string[] Keys = new string[] {
            "gold-add-1000", "resident-movement", "sleep-pregnancy-chance",
            "resident-combat-protection", "resident-needs-accumulation" };
        internal Ledger Source;
        internal Wire.EngineBridge Bridge;
        /// <summary>
        /// Set only by Pump once a wave is ready, and cleared by the ledger's retirement handler.
        /// Execute and Mode refuse to act while it is null.
        /// </summary>
        internal Wave World;
        /// <summary>
        /// Last reply built by Pump or by a successful toggle or gold change. "hello" and "read"
        /// answer from it without touching the game.
        /// </summary>
        internal Wire.Reply Cached;
        /// <summary>
        /// Once set, Mode reports Unknown and Pump and Execute stop accepting work.
        /// </summary>
        internal bool Terminal;
        private Harmony harmony;

        private void Awake()
        {
            // The bridge is constructed last, so a failure at any earlier step leaves Bridge null
            // and no requests can arrive.
            try
            {
                if (IntPtr.Size != 8) throw new InvalidOperationException("x64 required");
                var game = Directory.GetParent(UnityEngine.Application.dataPath).FullName;
                if (!Bootstrap.Verify(Path.Combine(game, "BepInEx/config/BepInEx.cfg")))
                    throw new InvalidOperationException("Selected CFG required");
                NativeFiles.Verify(game);
                Bindings.Initialize();
                Raw.Initialize();
                Source = new Ledger(Thread.CurrentThread.ManagedThreadId);
                Ledger.GameType = Bindings.Type("Assembly-CSharp.dll", "Bumblebee.Game");
                Ledger.DataType = Bindings.Type("Assembly-CSharp.dll", "Bumblebee.DataControler");
                Ledger.AiType = Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.AIControler");
                Ledger.ResidentType = Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.AIVillager");
                NativeHooks.Source = Source;
                NativeHooks.Pump = Pump;
                ResidentEffects.Host = this;
                // The ledger's retirement handler: it drops effects and the adopted world, and
                // holds the bridge until a later Pump marks it ready again.
                Source.Retired = delegate { Stop(); World = null; Cached = null; if (Bridge != null) Bridge.SuspendUntilReady(null); };
                Source.SaveStarted = delegate { Stop(); if (Bridge != null) Bridge.BeginOrdinarySave(); };
                harmony = new Harmony("lanrenix.villagers.singleplayer");
                Effects.Install(harmony);
                ResidentEffects.Install(harmony);
                NativeHooks.Install(harmony);
                // Checked after all three installers have run, so a partly applied patch set is
                // treated as a startup failure.
                if (!Bindings.Intact()) throw new InvalidOperationException("Hook installation incomplete");
                Bridge = new Wire.EngineBridge("villagers", Execute, Stop, Mode, null, true, null);
            }
            catch (Exception error)
            {
                // Terminal is set before cleanup so that any hook firing during unpatching is
                // already rejected by Pump.
                Terminal = true; Stop();
                if (Bridge != null) Bridge.Dispose();
                try { if (harmony != null) harmony.UnpatchSelf(); }
                catch (Exception cleanup) { Logger.LogError(cleanup); }
                Logger.LogError(error);
            }
        }

        internal Access.PlayMode Mode()
        {
            // SinglePlayer is reported only while a world is adopted and still pure for the
            // current epoch; every other case reports Unknown.
            return !Terminal && Source != null && World != null && Source.Pure(World, Source.Epoch)
                ? Access.PlayMode.SinglePlayer : Access.PlayMode.Unknown;
        }

        internal void Pump(Scope frame, bool ready)
        {
            // Proceeds only on the ledger's thread with an empty scope stack, and only for a
            // normal, uncaught frame whose wave is the active one and whose owner is that wave's
            // game object.
            if (Terminal || Bridge == null || frame == null || !Source.OnThread || Source.Stack.Count != 0
                || frame.Wave == null || !Raw.Same(frame.Wave, Source.Active) || frame.Caught || !frame.Normal
                || !Raw.Same(frame.Owner, frame.Wave.Game)) return;
            // The epoch is captured once so that every later Pure check compares against the same
            // value.
            var wave = frame.Wave; var epoch = Source.Epoch;
            if (!Source.Pure(wave, epoch)) return;
            if (ready)
            {
                // Residents are captured only on the first ready frame for a wave; Live then
                // prevents a second capture.
                if (!wave.Live) { Source.CaptureResidents(wave); wave.Live = true; }
                World = wave; Cached = Snapshot(wave, epoch); Bridge.EndOrdinarySave();
                // TryMarkReady is attempted only while admission is not yet ready.
                if (!Bridge.AdmissionReady) Bridge.TryMarkReady(Bridge.AdmissionEpoch);
            }
            // A native pause clears the gold request and all leases, but the bridge may still pump
            // below.
            if (Raw.Bool(wave.Game, "paused")) Stop();
            // Bridge.Pump runs only for the adopted world after it is live and still pure.
            if (Raw.Same(World, wave) && wave.Live && Source.Pure(wave, epoch)) Bridge.Pump();
        }

        internal Wire.Reply Snapshot(Wave w, long epoch)
        {
            // The value read here is later compared with the amount passed to entry 4249, so both
            // must refer to the same integer.
            var gold = (int)Bindings.Invoke("Assembly-CSharp.dll", 4248, w.Game);
            // The native read can run game code, so purity is re-checked before the value is
            // reported.
            if (!Source.Pure(w, epoch)) throw new InvalidOperationException("Snapshot source changed");
            return new Wire.Reply { Game = "villagers", Mode = "singleplayer", Version = "0.1.0",
                Capabilities = Keys, Active = new List<string>(ResidentEffects.Leases.Keys).ToArray(),
                Values = new Dictionary<string, double> { { "gold-add-1000", gold } } };
        }

        /// <summary>
        /// Answers bridge requests. Reads, stop and toggle-off only drop state, so they run before
        /// the save, live, pause and patch checks that guard state-changing actions.
        /// </summary>
        internal Wire.Reply Execute(Wire.Request q)
        {
            var w = World; var epoch = Source.Epoch;
            if (Terminal || w == null || !Source.Pure(w, epoch) || !Bridge.IsActionCurrent(q.AcceptedTicket))
                throw new InvalidOperationException("Current source required");
            if (q.Type == "hello" || q.Type == "read")
            {
                if (Cached == null) throw new InvalidOperationException("Cached read unavailable");
                var reply = new Wire.Reply { Game = "villagers", Mode = "singleplayer", Version = "0.1.0",
                    Capabilities = Keys, Active = new List<string>(ResidentEffects.Leases.Keys).ToArray(),
                    Values = new Dictionary<string, double>(Cached.Values) };
                if (!Source.Pure(w, epoch) || !Bridge.IsActionCurrent(q.AcceptedTicket))
                    throw new InvalidOperationException("Read source changed");
                return reply;
            }
            // Stop returns a fresh snapshot but leaves Cached unchanged.
            if (q.Type == "stop") { Stop(); var r = Snapshot(w, epoch); if (!Source.Pure(w, epoch) || !Bridge.IsActionCurrent(q.AcceptedTicket)) throw new InvalidOperationException("Stop reply changed"); return r; }
            // Turning a toggle off removes its lease, then caches the resulting snapshot.
            if (q.Type == "toggle" && Array.IndexOf(Keys, q.Id) > 0 && !q.Enabled)
            { ResidentEffects.Leases.Remove(q.Id); var r = Snapshot(w, epoch); if (!Bridge.IsActionCurrent(q.AcceptedTicket) || !Source.Pure(w, epoch)) throw new InvalidOperationException("Off reply changed"); Cached = r; return r; }
            // State-changing actions wait until saves are ready and the wave has had its residents
            // captured.
            if (!Source.SavesReady(w) || !w.Live) throw new Wire.SaveBusyException();
            if (Raw.Bool(w.Game, "paused")) throw new InvalidOperationException("Native pause blocks action");
            if (!Bindings.Intact()) throw new InvalidOperationException("Native patches changed");
            // Example: "resident-movement" has index 1 and is accepted; "gold-add-1000" (index 0)
            // or an unknown id (-1) falls through to the gold check below.
            if (q.Type == "toggle" && Array.IndexOf(Keys, q.Id) > 0 && q.Enabled)
            {
                var lease = new Lease { Wave = w, Epoch = epoch, Ticket = q.AcceptedTicket };
                // The lease is stored only inside TryCommitGuarded, so it is recorded only if the
                // ticket is still admitted at commit time.
                if (!Source.Pure(w, epoch) || !Bridge.TryCommitGuarded(q.AcceptedTicket, delegate { ResidentEffects.Leases[q.Id] = lease; }))
                    throw new InvalidOperationException("Lease admission changed");
                var r = Snapshot(w, epoch);
                if (!Source.Pure(w, epoch) || !Bridge.IsActionCurrent(q.AcceptedTicket))
                { ResidentEffects.Leases.Remove(q.Id); throw new InvalidOperationException("Lease reply changed"); }
                r.Active = new List<string>(ResidentEffects.Leases.Keys).ToArray();
                Cached = r; return r;
            }
            // Only an Add of exactly 1000 to "gold-add-1000" is accepted; any other amount,
            // operation or id is rejected.
            if (q.Type != "change" || q.Id != "gold-add-1000" || q.Operation != "Add" || q.Amount != 1000)
                throw new InvalidOperationException("Unsupported action");
            var before = (int)Bindings.Invoke("Assembly-CSharp.dll", 4248, w.Game);
            // Example: before = 2500 gives offered = 3500. A value within 1000 of int.MaxValue
            // throws OverflowException here, before anything is committed.
            var offered = checked(before + 1000);
            var request = new GoldAction { Wave = w, Epoch = epoch, Owner = w.Game, Expected = before, Offered = offered };
            // The guard bundles every precondition so the same test can run again after the native
            // store.
            request.Guard = delegate { return !Terminal && Source.Pure(w, epoch) && Source.SavesReady(w) && !Raw.Bool(w.Game, "paused") && Bridge.IsActionCurrent(q.AcceptedTicket); };
            if (!request.Guard()) throw new InvalidOperationException("Action changed after getter");
            if (!Bridge.TryCommitGuarded(q.AcceptedTicket, delegate { Effects.Gold = request; }))
                throw new InvalidOperationException("Action admission expired");
            try
            {
                Bindings.Invoke("Assembly-CSharp.dll", 4249, w.Game, offered);
                // The invocation must leave both Stored and Completed set on the request;
                // otherwise the action counts as failed.
                if (!request.Stored || !request.Completed) throw new InvalidOperationException("No native store");
                var reply = Snapshot(w, epoch);
                if (reply.Values["gold-add-1000"] != offered || !request.Guard()) throw new InvalidOperationException("Reply changed after final snapshot");
                Cached = reply; reply.Result = offered; return reply;
            }
            catch { Source.Retire(w); throw; }
            finally { Effects.Gold = null; }
        }

        /// <summary>
        /// Clears the pending gold request and every resident lease.
        /// </summary>
        internal void Stop() { Effects.Gold = null; ResidentEffects.Leases.Clear(); }
        private void OnDestroy() { Terminal = true; Stop(); if (Bridge != null) Bridge.Dispose(); try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception e) { Logger.LogError(e); } }
    }

    internal static class Raw
    {
        /// <summary>
        /// Per-type cache of compiled field readers, keyed by field name as it was passed to Bind.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, Func<object, object>>> fields =
            new Dictionary<Type, Dictionary<string, Func<object, object>>>();

        /// <summary>
        /// Compiles a reader for each named field. Names already bound for the type are skipped,
        /// and a name with no match on the type or its base types throws MissingFieldException,
        /// which aborts Awake.
        /// </summary>
        internal static void Bind(Type type, params string[] names)
        {
            Dictionary<string, Func<object, object>> map;
            if (!fields.TryGetValue(type, out map)) { map = new Dictionary<string, Func<object, object>>(); fields.Add(type, map); }
            foreach (var name in names)
            {
                if (map.ContainsKey(name)) continue;
                FieldInfo field = null;
                for (var t = type; t != null && field == null; t = t.BaseType)
                    field = t.GetField(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (field == null) throw new MissingFieldException(type.FullName, name);
                // The dynamic method is attached to the owning type and skips visibility checks,
                // which lets it read private fields.
                var method = new DynamicMethod("Lanrenix_read_" + name, typeof(object), new Type[] { typeof(object) }, type, true);
                var il = method.GetILGenerator();
                if (field.IsStatic) il.Emit(OpCodes.Ldsfld, field);
                else
                {
                    il.Emit(OpCodes.Ldarg_0);
                    // The reader takes object, so a reference owner is cast and a value-type owner
                    // is unboxed before the load.
                    if (type.IsValueType) il.Emit(OpCodes.Unbox, type); else il.Emit(OpCodes.Castclass, type);
                    il.Emit(OpCodes.Ldfld, field);
                }
                // Value-type results are boxed to fit the object return type. Int and Bool unbox
                // them again, so those calls throw if the field is null or of another type.
                if (field.FieldType.IsValueType) il.Emit(OpCodes.Box, field.FieldType);
                il.Emit(OpCodes.Ret);
                map.Add(name, (Func<object, object>)method.CreateDelegate(typeof(Func<object, object>)));
            }
        }
        /// <summary>
        /// The lookup uses the owner's exact runtime type, so an instance of a type that was not
        /// itself bound throws KeyNotFoundException. A null owner yields null.
        /// </summary>
        internal static object Field(object owner, string name) { return owner == null ? null : fields[owner.GetType()][name](owner); }
        /// <summary>
        /// Passes a null owner, which suits static fields. An instance field read this way throws
        /// at the field load.
        /// </summary>
        internal static object Static(Type t, string n) { return fields[t][n](null); }
        internal static bool Same(object a, object b) { return object.ReferenceEquals(a, b); }
        internal static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        internal static int Int(object o, string n) { return (int)Field(o, n); }
        internal static bool Bool(object o, string n) { return (bool)Field(o, n); }
        /// <summary>
        /// Binds every field read elsewhere through Raw. Any missing type or field throws, so Awake
        /// fails before Harmony patches are installed.
        /// </summary>
        internal static void Initialize()
        {
            string[] names = new string[] { "instance", "goldCount", "ingame", "paused", "CurrentConfig", "loadLevelId" };
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.Game"), names);
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.DataControler"), new string[] { "instance" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.AIControler"), new string[] { "instance", "Villagers", "unusableVillagers" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.LoadLevelHandler"), new string[] { "Type", "LoaderInfo" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.Game/<Start>c__Iterator41"), new string[] { "<>f__this" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.AIVillager/<SpawnAfterLoad>c__Iterator1B"), new string[] { "<>f__this" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.DataControler/SavegameHeader"), new string[] { "GameData", "Map" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.LoadLevelHeader"), new string[] { "Prefab" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.AIVillager"),
                new string[] { "alive", "health", "myAgent", "currWork", "Female", "Pregnant", "Partner", "Home",
                    "starvation", "thirst", "pregnantDaysCount", "Childs", "ageDays", "FemalePregnancyBone" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.Tasks.Sleep"),
                new string[] { "root", "paused", "failed", "awaitingPathCalc", "sexTest", "currState" });
            Bind(Bindings.Type("Assembly-CSharp.dll", "Bumblebee.AI.PathfinderAgent"),
                new string[] { "dir", "path", "currentWaypoint", "speed", "speedMod" });
            // The clock type is stored on ResidentEffects before its fields are bound.
            ResidentEffects.ClockType = Bindings.Type("Assembly-CSharp.dll", "Bumblebee.Simulation.TimeControler");
            Bind(ResidentEffects.ClockType, new string[] { "instance", "Phase" });
        }
    }

        /// <summary>
        /// Ties a resident-effect lease to the wave, epoch and admission ticket current when it was
        /// granted.
        /// </summary>
        internal sealed class Lease { internal Wave Wave; internal long Epoch; internal Wire.AdmissionTicket Ticket; }
    /// <summary>
    /// Holds the game objects and values one resident-effect step works on, such as resident, path,
    /// task and clock references, saved speeds and child data, along with the wave, epoch and lease
    /// it belongs to. Frames can be chained through Parent.
    /// </summary>
    internal sealed class EffectFrame
    {
        internal int Route, ExtraPhase, Waypoint; internal object Owner; internal Wave Wave; internal long Epoch;
        internal EffectFrame Parent; internal bool Added;
        internal object Resident, Path, Task, Partner, Home, Bone, Clock, Children;
        internal object[] ChildEntries; internal int[] ChildAges;
        internal bool DrawCaptured;
        internal int State;
        internal float Speed, SpeedMod; internal Lease Lease;
    }
}
