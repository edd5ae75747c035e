/*
 * Tracks the game's load, save and scribe lifecycle through hooked methods and wrapped actions,
 * and decides when normal operation may resume. Each Begin call pushes a per-thread Scope and ties
 * it to an Intent, which counts the methods, actions and scribe operations still open for it;
 * EndMethod pops the scope and an intent completes once every counter is zero and its milestones
 * are met. Any out-of-order or mismatched event calls FaultLocked, which sets a permanent sticky
 * flag and invokes the disarm callback, while ordinary changes only disarm through the bridge.
 * TryReady later inspects the world and, if nothing moved during the inspection, marks the bridge
 * ready, aborts leftover intents and prunes finished ones. The static prefixes at the end route
 * hook calls into the shared Live instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Verse;

namespace GarvaRel.Modules.Rim
{
    public sealed class RimLifecycle
    {
        /// <summary>
        /// Filled by the caller of TryReady; readiness needs Playable and LongEventsIdle true and
        /// both Game and Map non-null.
        /// </summary>
        public sealed class WorldSnapshot
        {
            public object Game, Map;
            public bool Playable, LongEventsIdle;
        }

        internal enum Kind { Outer, Inner, Save, Scribe, Header }
        /// <summary>
        /// One lifecycle attempt. Besides zero counters and no pending action, a non-aborted Outer
        /// intent completes only after its outer method returned, its preload action finished with
        /// a game, and its inner action was bound and returned.
        /// </summary>
        internal sealed class Intent
        {
            public long Id;
            public RimLifecycle.Kind Kind;
            public string Name;
            public object PreloadGame, PreloadInit;
            public object BoundGame, BoundInit;
            public bool Aborted, Complete, OuterReturned, PreloadBound, PreloadDone;
            public bool InnerBound, InnerEntered, InnerReturned, HadScribe;
            public int OpenMethods, OpenActions, OpenOperations;
            /// <summary>
            /// Set when an action wrapper is issued and cleared when that action starts, so the
            /// intent cannot complete in the gap between wrapping and running.
            /// </summary>
            public bool PendingPreload, PendingInner;
        }
        /// <summary>
        /// One open scribe session keyed by the saver or loader instance; an instance with an
        /// unclosed operation that is begun again causes a fault.
        /// </summary>
        internal sealed class Operation
        {
            public Intent Intent;
            public object Instance;
            public bool Loading, Header, Aborted, Closed;
        }
        /// <summary>
        /// Token returned by each Begin call and handed back to EndMethod; scopes form a per-thread
        /// stack through Previous.
        /// </summary>
        public sealed class Scope
        {
            internal Intent Intent;
            internal Scope Previous;
            internal Operation Operation;
            internal string Phase;
            internal bool Open;
        }
        internal enum ActionKind { Preload, Inner }
        /// <summary>
        /// Per-thread stack entry for a running wrapped action; Valid records whether the action
        /// passed the checks in RunAction.
        /// </summary>
        private sealed class ActionFrame
        {
            public Intent Intent;
            public ActionKind Kind;
            public ActionFrame Previous;
            public bool Valid, Tracked;
        }

        /// <summary>
        /// Thread-static, so each thread nests its own scopes; a scope ended on another thread, or
        /// out of order, no longer matches the top and faults.
        /// </summary>
        [ThreadStatic] private static Scope methodScope;
        [ThreadStatic] private static ActionFrame actionScope;

        /// <summary>
        /// Caller-supplied lock object; every field below is read and written only while holding
        /// it.
        /// </summary>
        private readonly object gate;
        private readonly Action disarm;
        /// <summary>
        /// Checked before each wrapped action runs; a throw counts the same as false.
        /// </summary>
        private readonly Func<bool> provenance;
        private EngineBridge bridge;
        private readonly List<Operation> operations = new List<Operation>();
        private readonly List<Intent> intents = new List<Intent>();
        private Intent active;
        /// <summary>
        /// Bumped on every state change; TryReady uses it as a watermark to detect changes made
        /// while it was inspecting the world without the lock.
        /// </summary>
        private long nextIntent, revision;
        private int openMethods, openActions;
        /// <summary>
        /// Only FaultLocked writes sticky, always to true, so after one fault RestReady stays false
        /// for this instance; needNewLoad is set when an Outer or Inner intent ends aborted and
        /// cleared only by a clean arrival in TryReady.
        /// </summary>
        private bool sticky, restReady, needNewLoad;
        private object lastReadyGame;
        /// <summary>
        /// Instance the static prefixes route into; while it is null they do nothing and store a
        /// null scope.
        /// </summary>
        public static RimLifecycle Live;

        public RimLifecycle(object effectGate, Action managedDisarm, Func<bool> hookIntact = null)
        {
            gate = effectGate ?? throw new ArgumentNullException(nameof(effectGate));
            disarm = managedDisarm ?? throw new ArgumentNullException(nameof(managedDisarm));
            // Without an explicit check the hook integrity test from RimLifecycleHooks is used.
            provenance = hookIntact ?? RimLifecycleHooks.Intact;
        }
        public void Attach(EngineBridge value) { lock (gate) bridge = value; }
        /// <summary>
        /// True only after a clean TryReady, with no fault since, and while the attached bridge
        /// still reports admission.
        /// </summary>
        public bool RestReady { get { lock (gate) return restReady && !sticky && bridge != null && bridge.AdmissionReady; } }
        public bool Sticky { get { lock (gate) return sticky; } }
        /// <summary>
        /// True while anything is open or any intent has not completed, including intents that
        /// TryReady has not yet pruned.
        /// </summary>
        public bool Pending { get { lock (gate) return openMethods > 0 || openActions > 0 || operations.Exists(op => !op.Closed) || intents.Exists(i => !i.Complete); } }
        public long Revision { get { lock (gate) return revision; } }

        private void DisarmLocked()
        {
            restReady = false;
            // With a bridge attached the disarm callback goes through its SuspendUntilReady;
            // otherwise it runs directly.
            if (bridge != null) bridge.SuspendUntilReady(disarm); else disarm();
            revision++;
        }
        public void ObserveWorldChange() { lock (gate) DisarmLocked(); }
        private void FaultLocked()
        {
            // Unlike DisarmLocked this calls disarm directly and makes the state permanently
            // sticky.
            sticky = true;
            restReady = false;
            disarm();
            revision++;
        }
        public void Fault() { lock (gate) FaultLocked(); }

        private Intent NewIntentLocked(Kind kind, string name)
        {
            // Ids never wrap: at long.MaxValue this faults and returns no intent.
            if (nextIntent == long.MaxValue) { FaultLocked(); return null; }
            // Starting a new intent while another is unfinished is a fault; the old one stays
            // listed until TryReady aborts it.
            if (active != null && !active.Complete) FaultLocked();
            Intent value = new Intent { Id = ++nextIntent, Kind = kind, Name = name };
            intents.Add(value);
            active = value;
            // Every new intent disarms, so readiness must be re-established afterwards.
            DisarmLocked();
            return value;
        }
        private Scope BeginMethodLocked(Intent intent, string phase)
        {
            Scope scope = new Scope { Intent = intent, Phase = phase, Previous = methodScope, Open = true };
            methodScope = scope;
            openMethods++;
            if (intent != null) intent.OpenMethods++;
            revision++;
            return scope;
        }
        private void CloseMethodLocked(Scope scope, Exception error, bool headerInactive)
        {
            // Scopes must close in LIFO order on the thread that opened them; anything else faults
            // without popping.
            if (scope == null || !scope.Open || !ReferenceEquals(methodScope, scope)) { FaultLocked(); return; }
            scope.Open = false;
            methodScope = scope.Previous;
            openMethods--;
            Intent intent = scope.Intent;
            if (intent != null)
            {
                intent.OpenMethods--;
                if (error != null) intent.Aborted = true;
            }
            revision++;
            if (scope.Phase == "outer" && intent != null)
            {
                intent.OuterReturned = true;
                // An outer method that returns without having wrapped a preload action aborts its
                // intent and faults.
                if (!intent.PreloadBound) { intent.Aborted = true; FaultLocked(); }
            }
            if (scope.Phase == "inner" && intent != null)
            {
                intent.InnerReturned = true;
                // An inner method that never began a scribe operation leaves its intent aborted.
                if (!intent.HadScribe) intent.Aborted = true;
            }
            if (scope.Phase == "save" && intent != null && intent.OpenOperations == 0) intent.Complete = true;
            // A header-load init closes its operation here when Scribe.mode was already Inactive
            // on return.
            if (scope.Phase == "scribe-init" && scope.Operation != null && scope.Operation.Header && !scope.Operation.Closed && headerInactive)
                CloseOperationLocked(scope.Operation, false);
            CompleteIfEndedLocked(intent);
        }
        private void CompleteIfEndedLocked(Intent intent)
        {
            // Completion waits for every counter to reach zero and for both issued actions to have
            // started.
            if (intent == null || intent.Complete || intent.OpenMethods != 0 || intent.OpenActions != 0 || intent.OpenOperations != 0
                || intent.PendingPreload || intent.PendingInner) return;
            // Aborted intents complete at once; an aborted Outer or Inner intent additionally
            // requires a new load before rest can be ready.
            if (intent.Aborted)
            {
                intent.Complete = true;
                if (intent.Kind == Kind.Outer || intent.Kind == Kind.Inner) needNewLoad = true;
                revision++;
                return;
            }
            // Example: outer returned and preload done but inner not yet bound leaves the intent
            // open; it completes on the later EndMethod of the inner scope, when InnerReturned
            // turns true.
            if (intent.Kind == Kind.Outer && (!intent.OuterReturned || !intent.PreloadDone || !intent.InnerBound || !intent.InnerReturned)) return;
            if (intent.Kind == Kind.Inner && !intent.InnerReturned) return;
            intent.Complete = true;
            if (intent.Aborted && intent.Kind != Kind.Save) needNewLoad = true;
            revision++;
        }

        public Scope BeginOuter(string name) { lock (gate) return BeginMethodLocked(NewIntentLocked(Kind.Outer, name), "outer"); }
        public Scope BeginSave(string name) { lock (gate) return BeginMethodLocked(NewIntentLocked(Kind.Save, name), "save"); }
        /// <summary>
        /// Joins the active intent when running inside its valid wrapped inner action with the same
        /// name and bound game; otherwise it starts a standalone Inner intent.
        /// </summary>
        public Scope BeginInner(string name)
        {
            lock (gate)
            {
                Intent intent = null;
                ActionFrame action = actionScope;
                if (action != null && action.Valid && action.Kind == ActionKind.Inner && action.Intent != null
                    && ReferenceEquals(action.Intent, active) && action.Intent.InnerBound && action.Intent.BoundGame != null
                    && action.Intent.BoundInit != null && !action.Intent.InnerEntered && string.Equals(action.Intent.Name, name, StringComparison.Ordinal))
                {
                    intent = action.Intent;
                    intent.InnerEntered = true;
                }
                else
                {
                    if (active != null && !active.Complete) FaultLocked();
                    intent = NewIntentLocked(Kind.Inner, name);
                    intent.InnerEntered = true;
                }
                // Entering from a valid wrapped action still disarms.
                if (action != null && action.Valid) DisarmLocked();
                return BeginMethodLocked(intent, "inner");
            }
        }

        /// <summary>
        /// Returns the single open operation for the instance; two open ones fault and yield null.
        /// </summary>
        private Operation FindOperationLocked(object instance)
        {
            Operation found = null;
            foreach (Operation op in operations)
            {
                if (op.Closed || !ReferenceEquals(op.Instance, instance)) continue;
                if (found != null) { FaultLocked(); return null; }
                found = op;
            }
            return found;
        }
        public Scope BeginScribe(object instance, bool loading, bool header)
        {
            lock (gate)
            {
                // A scribe inside a tracked method joins that method's intent; otherwise it starts
                // its own Header or Scribe intent.
                Intent intent = methodScope?.Intent;
                if (intent == null) intent = NewIntentLocked(header ? Kind.Header : Kind.Scribe, null);
                else DisarmLocked();
                // An instance that already has an open operation faults, yet a second operation is
                // still recorded.
                if (FindOperationLocked(instance) != null) FaultLocked();
                Operation op = new Operation { Intent = intent, Instance = instance, Loading = loading, Header = header };
                operations.Add(op);
                intent.OpenOperations++;
                intent.HadScribe = true;
                Scope scope = BeginMethodLocked(intent, "scribe-init");
                scope.Operation = op;
                return scope;
            }
        }
        public Scope BeginScribeTerminal(object instance, bool loading, bool forceStop)
        {
            lock (gate)
            {
                Operation op = FindOperationLocked(instance);
                // Finalizing an instance with no open operation gets a companion scope with no
                // intent, which only keeps the stack balanced.
                if (op == null) return BeginMethodLocked(null, "scribe-companion");
                // The finalize direction must match the init direction.
                if (op.Loading != loading) FaultLocked();
                Scope scope = BeginMethodLocked(op.Intent, forceStop ? "scribe-force" : "scribe-finalize");
                scope.Operation = op;
                return scope;
            }
        }
        private void CloseOperationLocked(Operation op, bool aborted)
        {
            // Closing twice is a no-op, so the header path and a later finalize cannot
            // double-decrement.
            if (op == null || op.Closed) return;
            op.Closed = true;
            op.Aborted |= aborted;
            op.Intent.Aborted |= aborted;
            op.Intent.OpenOperations--;
            revision++;
            CompleteIfEndedLocked(op.Intent);
        }
        public void EndMethod(Scope scope, Exception error)
        {
            // Scribe.mode is read before taking the lock.
            bool headerInactive = scope?.Operation?.Header == true && Scribe.mode == LoadSaveMode.Inactive;
            lock (gate)
            {
                // Operations are closed before the method scope so CompleteIfEndedLocked sees the
                // final counters; force-stop always counts as aborted, as does any error.
                if (scope?.Operation != null && (scope.Phase == "scribe-finalize" || scope.Phase == "scribe-force"))
                    CloseOperationLocked(scope.Operation, error != null || scope.Phase == "scribe-force");
                // An init that threw never gets a finalize, so its operation is closed here as
                // aborted.
                if (scope?.Operation != null && scope.Phase == "scribe-init" && error != null)
                    CloseOperationLocked(scope.Operation, true);
                CloseMethodLocked(scope, error, headerInactive);
            }
        }

        /// <summary>
        /// Accepts only an instance-bound delegate whose method has one fixed metadata token and a
        /// declaring type name containing GameDataSaveLoader.
        /// </summary>
        private static bool PreloadMethod(Action original)
        {
            return original != null && original.Method.MetadataToken == 0x060035DE
                && (original.Method.DeclaringType?.FullName?.Contains("GameDataSaveLoader") ?? false)
                && original.Target != null;
        }
        private static bool InnerMethod(Action original)
        {
            return original != null && original.Method.MetadataToken == 0x06001607
                && (original.Method.DeclaringType?.FullName?.Contains("Root_Play") ?? false)
                && original.Target != null;
        }
        /// <summary>
        /// Binds the preload to the open outer scope, once per intent; otherwise it faults and the
        /// returned wrapper carries no owner, so its checks in RunAction fail.
        /// </summary>
        public Action WrapPreload(Action original)
        {
            Intent owner = null;
            lock (gate)
            {
                if (PreloadMethod(original) && methodScope?.Open == true && methodScope.Phase == "outer"
                    && methodScope.Intent != null && !methodScope.Intent.PreloadBound)
                {
                    owner = methodScope.Intent;
                    owner.PreloadBound = true;
                    owner.PendingPreload = true;
                    revision++;
                }
                else FaultLocked();
            }
            return () => RunAction(original, owner, ActionKind.Preload);
        }
        /// <summary>
        /// Either continues the active Outer intent, which must have returned, finished its preload
        /// on these same game and init objects and carry the same name, or, with no unfinished
        /// intent, starts a new Inner intent.
        /// </summary>
        public Action WrapInner(Action original, object game, object initData, string name)
        {
            Intent owner = null;
            lock (gate)
            {
                if (InnerMethod(original) && game != null && initData != null && !string.IsNullOrEmpty(name))
                {
                    if (active != null && !active.Complete)
                    {
                        if (active.Kind == Kind.Outer && active.OuterReturned && active.PreloadDone && ReferenceEquals(active.PreloadGame, game)
                            && ReferenceEquals(active.PreloadInit, initData) && !active.InnerBound
                            && string.Equals(active.Name, name, StringComparison.Ordinal)) owner = active;
                        else FaultLocked();
                    }
                    else owner = NewIntentLocked(Kind.Inner, name);
                    if (owner != null)
                    {
                        owner.InnerBound = true;
                        owner.PendingInner = true;
                        owner.BoundGame = game;
                        owner.BoundInit = initData;
                        revision++;
                    }
                }
                else FaultLocked();
            }
            return () => RunAction(original, owner, ActionKind.Inner);
        }
        private void RunAction(Action original, Intent intent, ActionKind kind)
        {
            bool provenanceOk;
            // The integrity check runs outside the lock.
            try { provenanceOk = provenance(); } catch { provenanceOk = false; }
            object game = null, init = null;
            string name = null;
            if (kind == ActionKind.Inner)
            {
                try
                {
                    // The inner action is matched against the game present before it runs.
                    Game current = Verse.Current.Game;
                    game = current;
                    init = current?.InitData;
                    name = current?.InitData?.gameToLoad;
                }
                catch { }
            }
            ActionFrame frame = null;
            Exception pending = null;
            try
            {
                lock (gate)
                {
                    // The action passes only if it belongs to the active intent and its pending
                    // flag is still set, so a wrapper can run successfully once.
                    bool keyOk = provenanceOk && intent != null && ReferenceEquals(intent, active)
                        && (kind == ActionKind.Preload
                            ? intent.PendingPreload && !intent.PreloadDone
                            : intent.PendingInner && !intent.InnerEntered && ReferenceEquals(intent.BoundGame, game)
                              && ReferenceEquals(intent.BoundInit, init) && string.Equals(intent.Name, name, StringComparison.Ordinal));
                    // A failed check faults and aborts the intent but the original action still
                    // runs below.
                    if (!keyOk)
                    {
                        FaultLocked();
                        DisarmLocked();
                        if (intent != null)
                        {
                            intent.Aborted = true;
                            if (kind == ActionKind.Preload) intent.PendingPreload = false;
                            else intent.PendingInner = false;
                        }
                    }
                    else if (kind == ActionKind.Preload) intent.PendingPreload = false;
                    else intent.PendingInner = false;
                    // Counters are raised whether or not the check passed, so the finally block
                    // can always lower them.
                    openActions++;
                    if (intent != null) intent.OpenActions++;
                    revision++;
                    frame = new ActionFrame { Intent = intent, Kind = kind, Previous = actionScope, Valid = keyOk, Tracked = true };
                    actionScope = frame;
                }
            }
            catch { try { Fault(); } catch { } }
            try
            {
                original();
            }
            catch (Exception error)
            {
                pending = error;
                // Rethrown with the original stack after recording it for the finally block.
                throw;
            }
            finally
            {
                // For preload the game is read after the action, because success is judged by the
                // game it left behind.
                if (kind == ActionKind.Preload && pending == null)
                    try { Game current = Verse.Current.Game; game = current; init = current?.InitData; name = current?.InitData?.gameToLoad; } catch { }
                try
                {
                    if (frame != null) lock (gate)
                    {
                        // The frame must be the top of the action stack; a mismatch faults but the
                        // stack is still popped.
                        if (!ReferenceEquals(actionScope, frame)) FaultLocked();
                        actionScope = frame.Previous;
                        if (frame.Tracked)
                        {
                            openActions--;
                            if (intent != null)
                            {
                                intent.OpenActions--;
                                if (pending != null) intent.Aborted = true;
                                if (kind == ActionKind.Preload && frame.Valid)
                                {
                                    // Example: preload finishes without error and Current.Game has
                                    // InitData whose gameToLoad equals the intent name, so the
                                    // game and init are stored for WrapInner to compare by
                                    // reference.
                                    bool complete = pending == null && game != null && init != null
                                        && string.Equals(intent.Name, name, StringComparison.Ordinal);
                                    intent.PreloadDone = complete;
                                    if (complete) { intent.PreloadGame = game; intent.PreloadInit = init; }
                                    else { intent.Aborted = true; if (pending == null) FaultLocked(); }
                                }
                                // An inner action whose body never reached BeginInner leaves its
                                // intent aborted.
                                if (kind == ActionKind.Inner && !intent.InnerEntered) intent.Aborted = true;
                                CompleteIfEndedLocked(intent);
                            }
                            revision++;
                        }
                    }
                }
                catch { try { Fault(); } catch { } }
            }
        }
        /// <summary>
        /// Optimistic two-phase check: capture state under the lock, inspect the world without it,
        /// then proceed only if the revision, epoch, bridge and active intent are unchanged.
        /// </summary>
        public void TryReady(Func<WorldSnapshot> inspect)
        {
            EngineBridge current;
            long epoch, watermark;
            Intent observedActive;
            lock (gate)
            {
                current = bridge;
                // Nothing to do if admission is already granted or anything is still open.
                if (current == null || current.AdmissionReady || openMethods != 0 || openActions != 0
                    || operations.Exists(op => !op.Closed)) return;
                epoch = current.AdmissionEpoch;
                watermark = revision;
                observedActive = active;
            }
            // Runs without the lock so it may call into the game freely.
            WorldSnapshot observed = inspect();
            if (observed == null || !observed.Playable || !observed.LongEventsIdle || observed.Game == null || observed.Map == null) return;
            lock (gate)
            {
                if (!ReferenceEquals(bridge, current) || revision != watermark || current.AdmissionEpoch != epoch
                    || openMethods != 0 || openActions != 0 || operations.Exists(op => !op.Closed) || !ReferenceEquals(active, observedActive)) return;
                bool hadActivity = intents.Exists(i => !i.Complete);
                bool arrived = observedActive != null && (observedActive.Kind == Kind.Outer || observedActive.Kind == Kind.Inner);
                bool newObjectIdentity = lastReadyGame == null || !ReferenceEquals(lastReadyGame, observed.Game);
                // The bridge rejects the mark if its epoch moved since the capture.
                if (!current.TryMarkReady(epoch)) return;
                // Intents still unfinished at readiness are force-completed as aborted.
                if (hadActivity)
                {
                    foreach (Intent value in intents)
                        if (!value.Complete)
                        {
                            value.Aborted = true;
                            value.PendingPreload = value.PendingInner = false;
                            value.Complete = true;
                            if (value.Kind == Kind.Outer || value.Kind == Kind.Inner) needNewLoad = true;
                        }
                }
                // Example: an Outer intent that completed cleanly and a game object different from
                // the last ready one give true; the same game object as last time gives false.
                restReady = !sticky && !hadActivity && !needNewLoad && (!arrived || (!observedActive.Aborted && newObjectIdentity));
                // A clean arrival on a new game object clears the need for a new load, overriding
                // an earlier abort.
                if (arrived && !hadActivity && !observedActive.Aborted && newObjectIdentity && !sticky)
                {
                    needNewLoad = false;
                    restReady = true;
                }
                lastReadyGame = observed.Game;
                // The next lifecycle starts with no active intent and only unfinished records
                // kept.
                active = null;
                intents.RemoveAll(i => i.Complete);
                operations.RemoveAll(op => op.Closed);
                revision++;
            }
        }

        /// <summary>
        /// Any exception while beginning faults the live instance and yields a null scope, which
        /// EndPrefix then ignores.
        /// </summary>
        private static Scope SafeBegin(Func<Scope> start)
        {
            try { return start(); }
            catch { try { Live?.Fault(); } catch { } return null; }
        }
        /// <summary>
        /// Each prefix stores its scope in __state for EndPrefix; the string argument becomes the
        /// intent name.
        /// </summary>
        private static void OuterPrefix(string __0, ref Scope __state) { __state = SafeBegin(() => Live?.BeginOuter(__0)); }
        private static void SavePrefix(string __0, ref Scope __state) { __state = SafeBegin(() => Live?.BeginSave(__0)); }
        private static void InnerPrefix(string __0, ref Scope __state) { __state = SafeBegin(() => Live?.BeginInner(__0)); }
        /// <summary>
        /// Saver init opens a saving operation, loader init a loading one, and header init a
        /// loading header one.
        /// </summary>
        private static void SaverInitPrefix(ScribeSaver __instance, ref Scope __state) { __state = SafeBegin(() => Live?.BeginScribe(__instance, false, false)); }
        private static void LoaderInitPrefix(ScribeLoader __instance, ref Scope __state) { __state = SafeBegin(() => Live?.BeginScribe(__instance, true, false)); }
        private static void HeaderInitPrefix(ScribeLoader __instance, ref Scope __state) { __state = SafeBegin(() => Live?.BeginScribe(__instance, true, true)); }
        private static void SaverFinalizePrefix(ScribeSaver __instance, ref Scope __state) { __state = SafeBegin(() => Live?.BeginScribeTerminal(__instance, false, false)); }
        private static void LoaderFinalizePrefix(ScribeLoader __instance, ref Scope __state) { __state = SafeBegin(() => Live?.BeginScribeTerminal(__instance, true, false)); }
        private static void SaverForcePrefix(ScribeSaver __instance, ref Scope __state) { __state = SafeBegin(() => Live?.BeginScribeTerminal(__instance, false, true)); }
        private static void LoaderForcePrefix(ScribeLoader __instance, ref Scope __state) { __state = SafeBegin(() => Live?.BeginScribeTerminal(__instance, true, true)); }
        /// <summary>
        /// Returns __exception unchanged, so in Harmony's finalizer form the hooked method's own
        /// error is neither swallowed nor replaced.
        /// </summary>
        private static Exception EndPrefix(Scope __state, Exception __exception)
        {
            try { if (__state != null) Live?.EndMethod(__state, __exception); }
            catch { try { Live?.Fault(); } catch { } }
            return __exception;
        }
    }
}
