/*
 * Hosts a BepInEx plugin that installs Harmony hooks and registers an EngineBridge that answers
 * hello, read and toggle requests for two effects: unlimited resources and fast building research.
 * Awake runs the startup phases in order. Pump, called with the current Frame, takes a World
 * snapshot, publishes it as Current and marks the bridge ready. Execute routes requests and arms
 * effects inside TryCommitGuarded. Arming captures the bridge epoch and session so later checks
 * can reject a changed source. Raw reads game fields by reflection through a cache, and
 * ReadinessDiagnostics logs a bounded, deduplicated set of readiness samples.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using GarvaRel.Access;

namespace GarvaRel.Modules.Airborne {
    /// <summary>
    /// Shared state: Current, the resource lease with its epoch and session, and the
    /// pendingRetirement flag. That flag may be set from other threads but is only drained on the
    /// thread that ran Awake.
    /// </summary>
    [BepInPlugin(Id, "Lanrenix Airborne Kingdom Singleplayer", "0.5.4")]
    [BepInProcess("AirborneKingdom.exe")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Records named startup phases. Fault asks it for a report of an exception and logs that
        /// report only when CaptureFirst returns true.
        /// </summary>
        internal readonly StartupDiagnostics Diagnostics =
            new StartupDiagnostics("0.5.4");

        /// <summary>
        /// Instance and mainThread are set before anything can throw, because the thread checks in
        /// Pump, Mode and the effect guards compare against mainThread. Any exception in a later
        /// phase goes to Fault and then Cleanup, which leaves running false and the hooks removed.
        /// </summary>
        void Awake() {
            Instance = this;
            mainThread = Thread.CurrentThread.ManagedThreadId;
            readiness = new ReadinessDiagnostics(
                delegate(string text) {
                    StartupDiagnostics.Log(
                        delegate(string line) { Logger.LogInfo(line); }, text);
                });
            try {
                Diagnostics.Phase("Bootstrap.Verify");
                Bootstrap.Verify(Diagnostics.Phase);
                Diagnostics.Phase("ForeignPluginCheck");
                // Startup aborts if any loaded plugin key differs from Id, so the plugin runs only
                // when it is the sole entry in the chainloader.
                foreach (string key in
                    Chainloader.PluginInfos.Keys) {
                    if (key != Id) throw new InvalidOperationException(
                        "Ein fremdes Spielmodul ist aktiv.");
                }
                Diagnostics.Phase("HarmonyConstruct");
                harmony = new Harmony(Id);
                Diagnostics.Phase("NativeHooks.Install");
                NativeHooks.Install(harmony);
                Diagnostics.Phase("NativeHooks.Intact");
                // Install is followed by an Intact check; an incomplete hook surface aborts
                // startup before the bridge exists.
                if (!NativeHooks.Intact()) throw new InvalidOperationException(
                    "Eigene Hookoberfläche ist nicht vollständig.");
                Diagnostics.Phase("BridgeConstruct");
                // The bridge receives Execute, Stop and Mode as callbacks, and readiness.Transport
                // as its stage logger.
                Bridge = new EngineBridge(
                    "airbornekingdom", Execute, Stop, Mode,
                    readiness.Transport, true, null, null, null);
                // This epoch is later passed to TryMarkReady in Pump. RetireSource replaces it
                // with the value returned by SuspendUntilReady.
                initialAdmission = Bridge.AdmissionEpoch;
                running = true;
                Diagnostics.Phase("ReadyWaitingSource");
                StartupDiagnostics.Log(
                    delegate(string text) { Logger.LogInfo(text); },
                    "Airborne 0.5.4: frühe Registrierung; wartet auf vollständige eigene New-/Filequelle.");
            } catch (Exception exception) {
                Fault(exception);
                Cleanup();
            }
        }
        /// <summary>
        /// Stops both effects, clears Current and suspends the bridge. The RuntimeFault phase is
        /// recorded only on the first fault while running, because running is cleared right after.
        /// </summary>
        internal void Fault(Exception exception) {
            if (running) Diagnostics.Phase("RuntimeFault");
            running = false;
            Current = null;
            Stop();
            Bridge?.SuspendUntilReady();
            string report;
            if (Diagnostics.CaptureFirst(exception, out report)) {
                StartupDiagnostics.Log(
                    delegate(string line) { Logger.LogWarning(line); }, report);
            }
        }
        internal void ObserveRuntime(Frame frame, bool canPump) {
            if (readiness != null) readiness.Frame(frame, canPump);
        }
        /// <summary>
        /// Drops the published world and the effects, then stores the epoch returned by
        /// SuspendUntilReady so the next TryMarkReady in Pump uses it.
        /// </summary>
        internal void RetireSource() {
            Stop(); Current = null;
            if (Bridge != null) initialAdmission = Bridge.SuspendUntilReady();
        }
        /// <summary>
        /// Off the main thread the bridge is not touched: the flag is set to 1 and the next Pump
        /// drains it. Stop runs on whatever thread calls this.
        /// </summary>
        internal void RetireActions() {
            Stop();
            if (Thread.CurrentThread.ManagedThreadId != mainThread) {
                Interlocked.Exchange(ref pendingRetirement, 1); return;
            }
            Bridge?.RetireActions();
        }
        /// <summary>
        /// The guards are checked in order: plugin running, main thread, then Source.CanPump. A
        /// queued retirement is handled before any snapshot, so actions retired from another thread
        /// are gone before this frame publishes a world.
        /// </summary>
        internal void Pump(Frame f) {
            if (!running || Thread.CurrentThread.ManagedThreadId != mainThread ||
                !Source.CanPump(f)) return;
            if (Interlocked.Exchange(ref pendingRetirement, 0) != 0)
                Bridge.RetireActions();
            // A null snapshot is reported to readiness as waiting, and nothing further happens on
            // this frame.
            World snapshot = World.Take(f.Wave);
            readiness.World(snapshot != null);
            if (snapshot == null) return;
            // Readiness is read before the purity check. CanPump is checked again because taking
            // the snapshot may change the source.
            bool ready = Source.ReadyAtPump(f.Wave);
            if (!snapshot.Pure() || !Source.CanPump(f)) return;
            Current = snapshot;
            // When ready is false, or admission is already ready, no marking is attempted and the
            // pump proceeds. A failed TryMarkReady skips the pump for this frame but leaves
            // Current set.
            if (ready && !Bridge.AdmissionReady &&
                !Bridge.TryMarkReady(initialAdmission)) return;
            if (snapshot.Pure() && Source.CanPump(f)) Bridge.Pump();
        }
        /// <summary>
        /// Reports SinglePlayer only on the main thread, while running, with an admitted and pure
        /// Current. Any call from another thread gets Loading.
        /// </summary>
        PlayMode Mode() {
            World w = Current;
            return running && Thread.CurrentThread.ManagedThreadId == mainThread &&
                w != null && w.Wave.Admitted && w.Pure()
                ? PlayMode.SinglePlayer : PlayMode.Loading;
        }
        /// <summary>
        /// The lease counts as valid only while nothing changed since arming. A queued retirement,
        /// a different active wave, a failed save, a new admission epoch or a new session
        /// generation each makes it false, without clearing the lease. CompareExchange with 0,0
        /// serves as an atomic read of the flag.
        /// </summary>
        internal bool LeasePure() {
            return Interlocked.CompareExchange(ref pendingRetirement, 0, 0) == 0 &&
                running && resourceActive && lease != null &&
                ReferenceEquals(lease.Wave, Source.Active) &&
                lease.Pure() && lease.Wave.WriteReady &&
                lease.Wave.Saving?.Failed != true && Bridge != null &&
                Bridge.AdmissionReady && Bridge.AdmissionEpoch == leaseEpoch &&
                Bridge.SessionGeneration == leaseSession;
        }
        /// <summary>
        /// Returns true only on the main thread, under a valid lease, when the head frame carries
        /// the refund token, its parent carries one of the five resource tokens, and that parent's
        /// owner is the given resource.
        /// </summary>
        internal bool ResourceGod(object resource) {
            if (Thread.CurrentThread.ManagedThreadId != mainThread) return false;
            Frame head = Source.Head, parent = head == null ? null : head.Parent;
            if (head == null || head.Token != ResourceRefundToken ||
                parent == null || !ReferenceEquals(head.Wave, lease?.Wave) ||
                !ReferenceEquals(parent.Owner, resource) || !LeasePure()) return false;
            int owner = parent.Token;
            if (owner != ResourceTransferToken &&
                owner != ResourceReimbursementToken &&
                owner != ResourceTimedGrantToken &&
                owner != ResourceTimedGrantImplementationToken &&
                owner != ResourceTimedGrantExecutionToken) return false;
            // Walks the parent and all of its ancestors. Every frame with a resource token must
            // belong to the lease wave, and every float argument must be finite and non-negative.
            // For example, an argument of -1f or NaN rejects the call.
            for (Frame f = parent; f != null; f = f.Parent) {
                if (f.Token == ResourceTransferToken ||
                    f.Token == ResourceReimbursementToken ||
                    f.Token == ResourceTimedGrantToken ||
                    f.Token == ResourceTimedGrantImplementationToken ||
                    f.Token == ResourceTimedGrantExecutionToken) {
                    if (!ReferenceEquals(f.Wave, lease.Wave)) return false;
                    foreach (object argument in f.Args) {
                        if (argument is float && (!AirborneRules.Finite((float)argument) ||
                            (float)argument < 0f)) return false;
                    }
                }
            }
            // A fresh snapshot of the lease wave is taken so membership is tested against current
            // resources, not the snapshot stored at arming time.
            World snapshot = World.Take(lease.Wave);
            if (snapshot == null || !snapshot.ResourcesCurrent() ||
                !snapshot.Member(resource)) return false;
            // Each reimbursement frame in the chain must have exactly three arguments. Its owner
            // and its second argument must both be members of the snapshot.
            for (Frame original = parent; original != null; original = original.Parent) {
                if (original.Token == ResourceReimbursementToken) {
                    if (original.Args.Length != 3 ||
                        !snapshot.Member(original.Owner) ||
                        !snapshot.Member(original.Args[1])) return false;
                }
            }
            // The lease and the frame identities are checked again after the walk, so a source or
            // stack change during the checks returns false.
            return snapshot.ResourcesPure() && LeasePure() &&
                ReferenceEquals(Source.Head, head) &&
                ReferenceEquals(head.Parent, parent) &&
                ReferenceEquals(head.Wave, Source.Active) &&
                ReferenceEquals(resource, parent.Owner);
        }
        internal bool ResearchMain { get {
            return Thread.CurrentThread.ManagedThreadId == mainThread;
        } }
        /// <summary>
        /// The first clause is false only while a preparation is running and has been invalidated
        /// by a nested request. The epoch and session must equal the values captured before the
        /// research commit.
        /// </summary>
        internal bool ResearchAuthority(World w, long epoch, int session) {
            return (!preparing || !preparingInvalid) &&
                ResearchMain &&
                Interlocked.CompareExchange(ref pendingRetirement, 0, 0) == 0 &&
                running && w != null && Current != null &&
                ReferenceEquals(Current.Wave, w.Wave) &&
                w.Pure() && w.Wave.Admitted && w.Wave.WriteReady &&
                w.Wave.Saving?.Failed != true && Bridge != null &&
                Bridge.AdmissionReady && Bridge.AdmissionEpoch == epoch &&
                Bridge.SessionGeneration == session;
        }
        /// <summary>
        /// Unlimited resources is offered unconditionally, while fast research is offered only when
        /// Research.Available accepts Current. Values mirror Active as 1 or 0.
        /// </summary>
        Reply Snapshot() {
            List<string> available = new List<string> { "unlimited-resources" },
                active = new List<string>();
            if (Research.Available(Current)) available.Add("fast-building-research");
            if (LeasePure()) active.Add("unlimited-resources");
            if (Research.Active) active.Add("fast-building-research");
            return new Reply {
                Version = "0.5.4 · Steam22787173 · experimentell", Capabilities = available.ToArray(), Active = active.ToArray(), Values = new Dictionary<string, double> {
                    { "unlimited-resources", LeasePure() ? 1 : 0 },
                    { "fast-building-research", Research.Active ? 1 : 0 } } };
        }
        /// <summary>
        /// Hello and read skip the reentry guard. Any other request that arrives during a
        /// preparation or a research tick marks the outer preparation invalid and throws. The outer
        /// request then stops all effects and throws too, and preparing is reset in finally.
        /// </summary>
        Reply Execute(Request r) {
            if (r.Type == "hello" || r.Type == "read") return ExecuteCore(r);
            if (preparing || Research.InTick) {
                if (preparing) preparingInvalid = true;
                Research.Reentry();
                throw new InvalidOperationException(
                    "Eine eigene Wirkung wird gerade abgeschlossen.");
            }
            preparing = true;
            preparingInvalid = false;
            try {
                Reply reply = ExecuteCore(r);
                if (preparingInvalid) {
                    Stop();
                    throw new InvalidOperationException(
                        "Die Wirkung wurde durch einen verschachtelten Auftrag verworfen.");
                }
                return reply;
            } finally { preparing = false; }
        }
        Reply ExecuteCore(Request r) {
            // The snapshot is built first and thrown away if Current is missing or impure, or the
            // ticket is no longer current.
            if (r.Type == "hello" || r.Type == "read") {
                Reply state = Snapshot();
                if (Current == null || !Current.Pure() ||
                    !Bridge.IsAdmissionCurrent(r.AcceptedTicket))
                    throw new InvalidOperationException("Die eigene Spielquelle ist nicht mehr aktuell.");
                return state;
            }
            // Fast research is refused as unknown while Snapshot does not offer it.
            if (r.Type == "toggle" && r.Id == "fast-building-research" && Research.Available(Current)) {
                // Epoch and session are captured before the commit so ResearchAuthority, both
                // inside the commit action and afterwards, compares against the pre-commit values.
                World captured = Current;
                long epoch = Bridge.AdmissionEpoch;
                int session = Bridge.SessionGeneration;
                if (captured == null || !Bridge.IsAdmissionCurrent(r.AcceptedTicket))
                    throw new InvalidOperationException("Quelle gewechselt.");
                // Research is stopped before validation, so a request that throws here still
                // leaves the effect off.
                if (!r.Enabled) {
                    Research.Stop(); Reply off = Snapshot();
                    if (!ResearchAuthority(captured, epoch, session) ||
                        !Bridge.IsAdmissionCurrent(r.AcceptedTicket))
                        throw new InvalidOperationException("Quelle gewechselt.");
                    return off;
                }
                if (!NativeHooks.Intact())
                    throw new InvalidOperationException("Research hooks changed.");
                // The commit runs the action only when the ticket is accepted. The action
                // re-checks authority itself, because the state may change between the outer
                // checks and the commit.
                if (!Bridge.TryCommitGuarded(
                    r.AcceptedTicket, () => {
                        if (!ResearchAuthority(captured, epoch, session))
                            throw new InvalidOperationException("Quelle gewechselt.");
                        Research.Arm(captured, epoch, session);
                    }))
                    throw new InvalidOperationException("Die Anfrage ist nicht mehr gültig.");
                Reply on = Snapshot();
                // After arming, all three conditions are checked again. If any fails, research is
                // stopped so no effect outlives a failed request.
                if (!ResearchAuthority(captured, epoch, session) || !Research.Active ||
                    !Bridge.IsAdmissionCurrent(r.AcceptedTicket)) {
                    Research.Stop();
                    throw new InvalidOperationException("Forschungsaktivierung beendet.");
                }
                return on;
            }
            // Any type or id not handled above is refused, including fast research when it is not
            // offered.
            if (r.Type != "toggle" || r.Id != "unlimited-resources")
                throw new InvalidOperationException("Diese Wirkung ist für den aktuellen Stand nicht freigegeben.");
            if (!r.Enabled) {
                StopResources(); Reply off = Snapshot();
                if (Current == null || !Current.Pure() || !Bridge.IsAdmissionCurrent(r.AcceptedTicket))
                    throw new InvalidOperationException("Quelle gewechselt.");
                return off;
            }
            // Arming uses a fresh snapshot of the current wave. It must be write-ready, have no
            // failed save, have current resources and at least one resource member.
            World arm = Current == null ? null : World.Take(Current.Wave);
            if (arm == null || !arm.Wave.WriteReady ||
                arm.Wave.Saving?.Failed == true || !arm.ResourcesCurrent() ||
                arm.Wave.Resources == null ||
                arm.Wave.Resources.Members.Count == 0)
                throw new InvalidOperationException("Die aktuelle eigene Ressourcenbibliothek ist noch nicht vollständig bereit.");
            // This is checked again just before the commit, because the preparation may have been
            // invalidated or the source changed while the snapshot was being checked.
            if (preparingInvalid || !NativeHooks.Intact() ||
                !arm.ResourcesPure() || !Bridge.IsAdmissionCurrent(r.AcceptedTicket))
                throw new InvalidOperationException("Die Spielquelle hat sich während der Prüfung geändert."); if (!Bridge.TryCommitGuarded(
                r.AcceptedTicket, () => {
                    if (preparingInvalid || !arm.Pure())
                        throw new InvalidOperationException("Quelle gewechselt.");
                    // The lease epoch and session are read inside the guarded commit, so LeasePure
                    // compares against the values that were current when the lease was set.
                    lease = arm; leaseEpoch = Bridge.AdmissionEpoch;
                    leaseSession = Bridge.SessionGeneration; resourceActive = true;
                }))
                throw new InvalidOperationException("Die Anfrage ist nicht mehr gültig.");
            Reply reply = Snapshot();
            // If the lease is no longer valid after the commit, both effects are stopped, not just
            // resources.
            if (!arm.Pure() || !LeasePure() || !Bridge.IsAdmissionCurrent(r.AcceptedTicket)) {
                Stop();
                throw new InvalidOperationException("Die Aktivierung wurde beendet; bitte erneut ausdrücklich anfordern.");
            }
            return reply;
        }
        void StopResources() {
            resourceActive = false; lease = null;
        }
        /// <summary>
        /// Stop ends both effects and does not touch the bridge or running.
        /// </summary>
        internal void Stop() { StopResources(); Research.Stop(); }
        bool cleanupAttempted;
        /// <summary>
        /// Runs at most once, because cleanupAttempted is set before any work. A failing
        /// UnpatchSelf is logged, and the leftover check still runs.
        /// </summary>
        void Cleanup() {
            if (cleanupAttempted) return;
            cleanupAttempted = true;
            Stop(); Bridge?.Dispose(); running = false; Current = null;
            if (harmony != null) {
                Diagnostics.Phase("Cleanup.UnpatchSelf");
                try { harmony.UnpatchSelf(); } catch (Exception exception) {
                    StartupDiagnostics.Log(
                        delegate(string line) { Logger.LogWarning(line); },
                        Diagnostics.Separate(exception));
                }
                // Every planned hook is checked with own false. Leftovers are logged with
                // their token, and an exception on one hook does not stop the loop.
                foreach (KeyValuePair<MethodBase, MethodBase[]> row
                    in NativeHooks.Plan) {
                    // IndexOf yields -1 when the token is not among NativeHooks.Targets. The value
                    // is passed to diagnostics as it is.
                    int token = NativeIdentity.Token(row.Key);
                    Diagnostics.Target("Cleanup.RestCheck",
                        Array.IndexOf(NativeHooks.Targets, token),
                        token, row.Key);
                    try {
                        if (!NativeHooks.Clean(row.Key, row.Value, own: false))
                            StartupDiagnostics.Log(
                                delegate(string line) { Logger.LogWarning(line); },
                                "Eigene Hookreste: " +
                                StartupDiagnostics.Describe(row.Key) +
                                " logicalToken=" + token.ToString("X8"));
                    } catch (Exception exception) {
                        StartupDiagnostics.Log(
                            delegate(string line) { Logger.LogWarning(line); },
                            Diagnostics.Separate(exception));
                    }
                }
            }
        }
        /// <summary>
        /// Disabling suspends the bridge but keeps hooks and the bridge in place. Only destruction
        /// runs Cleanup.
        /// </summary>
        void OnDisable() { running = false; Stop(); Bridge?.SuspendUntilReady(); }
        /// <summary>
        /// Instance is cleared only if it still refers to this object.
        /// </summary>
        void OnDestroy() { Cleanup(); if (ReferenceEquals(Instance, this)) Instance = null; }
        public const string Id = "lanrenix.airbornekingdom.singleplayer";
        /// <summary>
        /// These are compared with Frame.Token in ResourceGod. The refund token must be the head
        /// frame's token, and the other five are accepted as parent or ancestor tokens.
        /// </summary>
        const int ResourceRefundToken = 100669409;
        const int ResourceTransferToken = 100669423;
        const int ResourceReimbursementToken = 100669426;
        const int ResourceTimedGrantToken = 100669428;
        const int ResourceTimedGrantImplementationToken = 100669429;
        const int ResourceTimedGrantExecutionToken = 100669430;
        internal static Plugin Instance;
        internal EngineBridge Bridge;
        internal World Current;
        Harmony harmony; ReadinessDiagnostics readiness; int mainThread;
        /// <summary>
        /// lease is the snapshot captured at arming. leaseEpoch and leaseSession hold the bridge
        /// values captured in the same commit.
        /// </summary>
        bool running, resourceActive; World lease; long leaseEpoch, initialAdmission;
        /// <summary>
        /// pendingRetirement holds 0 or 1 and is accessed through Interlocked operations.
        /// </summary>
        int leaseSession, pendingRetirement;
        bool preparing, preparingInvalid;
    }
    /// <summary>
    /// Reflection helpers that read instance or static fields by name, including non-public fields.
    /// </summary>
    internal static class Raw {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic;
        internal static object Get(object o, string name) {
            if (o == null) return null;
            return Field(o.GetType(), name).GetValue(o);
        }
        /// <summary>
        /// Lookups are cached under the assembly-qualified type name plus the field name. The walk
        /// up base types with DeclaredOnly also finds private fields declared in a base class. A
        /// missing field throws, and misses are not cached.
        /// </summary>
        internal static FieldInfo Field(Type t, string name) {
            string key = t.AssemblyQualifiedName + "|" + name;
            lock (Fields) {
                FieldInfo value;
                if (Fields.TryGetValue(key, out value)) return value;
                for (Type x = t; x != null; x = x.BaseType) {
                    value = x.GetField(name, Flags | BindingFlags.DeclaredOnly);
                    if (value != null) { Fields.Add(key, value); return value; }
                }
            }
            throw new InvalidOperationException("Required native field absent: " +
                t.FullName + "." + name);
        }
        internal static object Static(Type t, string name) {
            return Field(t, name).GetValue(null);
        }
        /// <summary>
        /// The wrapper's _isPersistent flag selects which field holds the live value: _value when
        /// it is true, _currentValue otherwise.
        /// </summary>
        internal static object Value(object variable) {
            return variable == null ? null :
                Get(variable, (bool)Get(variable, "_isPersistent") ? "_value" : "_currentValue");
        }
        /// <summary>
        /// Returns fallback when the wrapped value is absent or not a bool.
        /// </summary>
        internal static bool Bool(object o, string field, bool fallback) {
            object value = Value(Get(o, field));
            return value is bool ? (bool)value : fallback;
        }
        internal static object Carrier(object manager) {
            return Value(Get(manager, "carrierVariable"));
        }
        internal static IList List(object collection) {
            return Get(collection, "_list") as IList;
        }
        /// <summary>
        /// Matches by reference identity rather than Equals, so an equal but distinct object does
        /// not count.
        /// </summary>
        internal static bool Contains(IList list, object value) {
            if (list == null || value == null) return false;
            foreach (object item in list) if (ReferenceEquals(item, value)) return true;
            return false;
        }
        static readonly Dictionary<string, FieldInfo> Fields =
            new Dictionary<string, FieldInfo>();
    }
    /// <summary>
    /// Logging is capped: at most 16 transport lines, and 32 samples shared by Frame and World.
    /// </summary>
    internal sealed class ReadinessDiagnostics {
        const int UpdateToken = 100672003;
        readonly Action<string> log;
        /// <summary>
        /// Per-thread flag that drops any log call made while this thread is already writing, which
        /// keeps logging from re-entering itself.
        /// </summary>
        [ThreadStatic] static bool writing;
        readonly object gate = new object();
        readonly HashSet<string> transport = new HashSet<string>(StringComparer.Ordinal);
        long lastEpoch = -1;
        int lastMask = -1, samples;
        bool? lastWorld;
        internal ReadinessDiagnostics(Action<string> log) { this.log = log; }
        /// <summary>
        /// Exceptions from the log delegate are swallowed, so diagnostics cannot break the caller.
        /// </summary>
        void Write(string text) {
            if (writing) return;
            writing = true;
            try {
                if (log != null) log("Airborne readiness: " + text);
            } catch {} finally { writing = false; }
        }
        /// <summary>
        /// Null stages become unknown, text is cut to 300 characters, and duplicates are dropped.
        /// The line is built under the lock and written outside it.
        /// </summary>
        internal void Transport(string stage) {
            if (writing) return;
            string line;
            lock (gate) {
                if (transport.Count >= 16) return;
                string text = stage ?? "unknown";
                if (text.Length > 300) text = text.Substring(0, 300);
                if (!transport.Add(text)) return;
                line = "transport=" + text;
            }
            Write(line);
        }
        /// <summary>
        /// Only frames with UpdateToken are sampled. For example, a pumpable normal frame with an
        /// admitted active wave gives 1 + 2 + 16 + 8192 = 8211.
        /// </summary>
        internal void Frame(Frame f, bool canPump) {
            if (writing || f == null || f.Token != UpdateToken) return;
            string line;
            lock (gate) {
                if (samples >= 32) return;
                Wave w = Source.Active;
                int mask = (canPump ? 1 : 0) | (f.Normal ? 2 : 0) |
                    (f.PumpOwner ? 4 : 0) | (Source.Head == null ? 8 : 0) |
                    (w != null ? 16 : 0) | (w != null && w.Bad ? 32 : 0) |
                    (w != null && w.File ? 64 : 0) |
                    (w != null && w.EntryNormal ? 128 : 0) |
                    (w != null && w.GeneratorNormal ? 256 : 0) |
                    (w != null && w.FinishNormal ? 512 : 0) |
                    (w != null && w.FileNormal ? 1024 : 0) |
                    (w != null && w.ResolutionNormal ? 2048 : 0) |
                    (w != null && w.ReadNormal ? 4096 : 0) |
                    (w != null && w.Admitted ? 8192 : 0) |
                    (w != null && w.WriteReady ? 16384 : 0) |
                    (w != null && ReferenceEquals(f.Wave, w) ? 32768 : 0);
                // With no active wave the epoch is 0. Because lastEpoch starts at -1, the first
                // sample is logged.
                long epoch = w == null ? 0 : w.Epoch;
                // A sample is logged only when the epoch or the flag mask changes.
                if (epoch == lastEpoch && mask == lastMask) return;
                lastEpoch = epoch; lastMask = mask; samples++;
                line = "source epoch=" + epoch + " flags=" + mask +
                    " sample=" + samples;
            }
            Write(line);
        }
        /// <summary>
        /// A line is logged on the first call and on each change between ready and waiting, within
        /// the shared cap.
        /// </summary>
        internal void World(bool ready) {
            if (writing) return;
            string line;
            lock (gate) {
                if (samples >= 32 || (lastWorld.HasValue && lastWorld.Value == ready))
                    return;
                lastWorld = ready; samples++;
                line = "current-world=" + (ready ? "ready" : "waiting");
            }
            Write(line);
        }
    }
}
