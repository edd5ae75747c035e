/*
 * Tracks the game's nested lifecycle hooks as a stack of Boundary records, so that game-world work
 * runs only after a level has fully loaded and while no hook is in progress. Each hook calls
 * Enter, which checks the call against Head and the per-generation flags and pushes a record. The
 * matching Leave pops that record and, on a normal exit, sets the completion flag for its kind.
 * Any call that arrives out of order or with state that does not match calls Retire(true), which
 * suspends the bridge and poisons the generation. A Source or Reset hook starts a new Generation
 * and clears this state. Update then marks the bridge ready with the stored Epoch and drains its
 * queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace GarvaRel.Turmoil
{
    internal static class Lifecycle
    {
        /// <summary>
        /// The level being tracked. It is set by a Reset hook or by Awake, and every later hook
        /// that has an owner is checked against it.
        /// </summary>
        internal static LevelScript Root;
        /// <summary>
        /// The most recent finance owner seen leaving normally in this generation.
        /// </summary>
        internal static object Finance;
        /// <summary>
        /// Incremented by each Source or Reset. Boundaries and delayed runs stamped with an older
        /// value are treated as stale.
        /// </summary>
        internal static long Generation;
        /// <summary>
        /// The value returned by the bridge's latest SuspendUntilReady. Update passes it back to
        /// TryMarkReady.
        /// </summary>
        internal static long Epoch;
        internal static bool BootstrapReturned;
        internal static bool SourceEnded;
        internal static bool AwakeEnded;
        internal static bool SetupEnded;
        internal static bool ResumeEnded;
        internal static bool ResumeNeeded;
        internal static bool ResetSource;
        internal static bool DelayedEnded;
        /// <summary>
        /// Once set, Leave skips all completion bookkeeping and Current and Admitted stay false
        /// until the next Source or Reset clears it.
        /// </summary>
        internal static bool Poison;
        /// <summary>
        /// The innermost open hook. Parent links lead back to the outermost one.
        /// </summary>
        internal static Boundary Head;

        /// <summary>
        /// The world snapshot that was accepted when the bridge was marked ready. Suspend sets it
        /// back to null.
        /// </summary>
        private static World ready;
        /// <summary>
        /// These three maps record owner to generation. Source clears them, so each owner can be
        /// recorded only once per generation.
        /// </summary>
        private static readonly Dictionary<object, long> hudAwake = new Dictionary<object, long>();
        private static readonly Dictionary<object, long> hudStart = new Dictionary<object, long>();
        private static readonly Dictionary<object, long> finances = new Dictionary<object, long>();
        /// <summary>
        /// The DelayedSpawnUI iterator captured under a Reset. Its Phase moves from 0 to 1 to 2 as
        /// the iterator steps.
        /// </summary>
        private static DelayedRun delayed;

        private sealed class DelayedRun
        {
            internal object Iterator;
            internal LevelScript Root;
            internal long Generation;
            internal int Phase;
        }

        internal static void Suspend()
        {
            TimeFreeze.Disarm();
            ready = null;
            // With no bridge, Epoch keeps its previous value.
            if (Plugin.Bridge != null) Epoch = Plugin.Bridge.SuspendUntilReady(null);
        }
        /// <summary>
        /// Retire suspends first, then ORs in poison, so a call with false never clears an existing
        /// poison.
        /// </summary>
        internal static void Retire(bool poison)
        {
            Suspend();
            Poison |= poison;
        }
        private static void Source(object owner, bool reset)
        {
            // A new source is accepted only at top level or directly inside an Update hook.
            // Anywhere else, the generation is poisoned and left as it is.
            if (Head != null && Head.Kind != Kind.Update) { Retire(true); return; }
            Suspend();
            Generation++; Poison = false;
            // Only a Reset adopts its owner as Root. A plain Source waits for Awake to supply
            // Root.
            Root = reset ? owner as LevelScript : null; Finance = null;
            DelayedEnded = ResumeNeeded = ResumeEnded = SetupEnded = AwakeEnded = SourceEnded = false;
            ResetSource = reset; delayed = null; hudAwake.Clear(); hudStart.Clear(); finances.Clear();
        }
        /// <summary>
        /// Returns an Ignored boundary for calls that are not tracked, and null when called off the
        /// plugin thread. Every other call pushes a boundary, even after Retire, so the matching
        /// Leave still finds it on top.
        /// </summary>
        internal static Boundary Enter(Kind kind, object owner)
        {
            TownLifecycle.External(kind);
            if (kind == Kind.Delayed || kind == Kind.DelayedDispose)
            {
                // A delayed step is tracked only for the captured iterator of the current
                // generation, and only before it reaches phase 2.
                if (delayed == null || delayed.Generation != Generation || delayed.Iterator != owner ||
                    delayed.Phase == 2)
                    return new Boundary { Kind = kind, Owner = owner, Generation = Generation, Ignored = true };
                // Disposing the tracked iterator before it finishes ends the generation. The
                // returned boundary has only Ignored set.
                if (kind == Kind.DelayedDispose) { Retire(true); return new Boundary { Ignored = true }; }
            }
            // A Generator is tracked only under a reset source, directly inside the Reset hook and
            // for Root itself.
            if (kind == Kind.Generator && (!ResetSource || Head == null || Head.Kind != Kind.Reset || owner != (object)Root))
                return new Boundary { Kind = kind, Owner = owner, Generation = Generation, Ignored = true };

            if (!Plugin.OnThread) { Retire(true); return null; }
            // The bootstrap is accepted once, for the game assembly's MainMenu, at top level, and
            // only before any attempt was made.
            if (kind == Kind.Bootstrap)
            {
                if (owner == null || owner.GetType().Assembly != NativeContract.Game ||
                    owner.GetType().FullName != "MainMenu" || Head != null || BootstrapReturned ||
                    Plugin.Attempted) { Retire(true); return null; }
            }
            else if (kind == Kind.Source || kind == Kind.Reset) Source(owner, kind == Kind.Reset);
            else if (kind == Kind.Scene) { if (Head == null || Head.Kind != Kind.Source) Retire(true); }
            else if (kind == Kind.Profile || kind == Kind.Destroy || kind == Kind.Exit) Retire(true);

            Boundary state = new Boundary { Kind = kind, Owner = owner, Parent = Head, Generation = Generation };
            // A second generator while a delayed run already exists is rejected.
            if (kind == Kind.Generator && delayed != null) Retire(true);
            if (kind == Kind.Delayed)
            {
                state.Phase = delayed.Phase;
                // The iterator's own this and state fields must agree with Root and with the
                // recorded phase. Any enclosing hook must be a Reset or Update that belongs to
                // Root.
                if ((object)delayed.Root != (object)Root || Raw.Get(owner, "<>4__this") != (object)Root ||
                    (int)Raw.Get(owner, "<>1__state") != state.Phase ||
                    Head != null && (Head.Kind != Kind.Reset && Head.Kind != Kind.Update ||
                        Head.Owner != (object)Root)) Retire(true);
            }
            if (kind == Kind.Awake)
            {
                // Awake must follow a completed plain source, must not repeat, and must belong to
                // Root if one is already set.
                if (Root != null && (object)Root != owner || !SourceEnded || ResetSource || AwakeEnded) Retire(true);
                Root = owner as LevelScript;
                // Reads whether a resume is pending, so that Leave can require a Resume hook
                // inside this Awake.
                state.ResumeNeeded = (bool)Raw.Static(
                    NativeContract.Game.GetType("SceneSwitcher", true), "resumeLevelProgress");
                ResumeNeeded = state.ResumeNeeded;
            }
            if (kind == Kind.Save)
            {
                // The world is snapshotted before the save, and the bridge is suspended for the
                // duration. Leave compares the snapshot with a fresh World.Take().
                state.World = World.Take();
                Suspend();
                if (state.World == null || Head != null && Head.Kind != Kind.Update) Poison = true;
            }
            // Pause is tracked only while the bridge is ready. Otherwise the boundary carries no
            // world and Leave accepts it.
            if (kind == Kind.Pause && ready != null)
            {
                state.World = World.Take();
                Suspend();
                if (state.World == null || Head != null && Head.Kind != Kind.Update) Poison = true;
            }
            if (kind == Kind.SaveFile)
            {
                if (Head == null || Head.Kind != Kind.Save || Head.World == null ||
                    !(owner is SingleGameSave))
                    Retire(true);
                else
                {
                    SingleGameSave save = (SingleGameSave)owner;
                    World head = Head.World;
                    // The file being written must carry the snapshot's own Commands object and the
                    // same LastTick as its replay.
                    if (save.Type != SingleGameSaveType.singleSaveGame ||
                        (object)save.LevelProgressData == null ||
                        (object)save.LevelProgressData.Commands != (object)head.Commands ||
                        save.LevelProgressData.LastTick != head.Replay.LastTick) Retire(true);
                    state.World = head;
                }
            }
            Head = state;
            return state;
        }
        /// <summary>
        /// Marks the enclosing SaveFile as written. Leave then carries this success up to the Save.
        /// </summary>
        internal static void SaveSuccess()
        {
            if (!Plugin.OnThread || Head == null || Head.Kind != Kind.SaveFile ||
                Head.Generation != Generation || Head.World == null) { Retire(true); return; }
            Head.Success = true;
        }
        internal static void BirthTerminal(object iterator, LevelScript root)
        {
            if (Head == null || Head.Kind != Kind.Generator) return;
            // Captures the DelayedSpawnUI iterator exactly once, while it is still in state 0 and
            // owned by Root, inside Generator, inside Reset.
            if (!Plugin.OnThread || Poison || Head.Generation != Generation || Head.Parent == null ||
                Head.Parent.Kind != Kind.Reset || (object)root != (object)Root || Head.Owner != (object)root ||
                iterator == null ||
                iterator.GetType() != NativeContract.Game.GetType(
                    "LevelScript+<DelayedSpawnUI>d__176", true) ||
                Raw.Get(iterator, "<>4__this") != (object)root || (int)Raw.Get(iterator, "<>1__state") != 0
                || Head.Iterator != null) { Retire(true); return; }
            Head.Iterator = iterator;
        }
        /// <summary>
        /// Confirms each step of the delayed iterator while its boundary is open. For example,
        /// phase 1 expects state 1 and a WaitForEndOfFrame as the current value, and sets Yielded.
        /// </summary>
        internal static void DelayedWitness(object iterator, int phase)
        {
            if (Head == null || Head.Kind != Kind.Delayed || Head.Owner != iterator) return;
            if (!Plugin.OnThread || Poison || delayed == null || Head.Generation != Generation ||
                delayed.Generation != Generation || delayed.Iterator != iterator ||
                (object)delayed.Root != (object)Root ||
                Raw.Get(iterator, "<>4__this") != (object)Root) { Retire(true); return; }
            if (phase == 1 && Head.Phase == 0 && delayed.Phase == 0 && !Head.Yielded &&
                (int)Raw.Get(iterator, "<>1__state") == 1 &&
                Raw.Get(iterator, "<>2__current") is WaitForEndOfFrame) Head.Yielded = true;
            else if (phase == 2 && Head.Phase == 1 && delayed.Phase == 1 && !Head.Rebuilt &&
                (int)Raw.Get(iterator, "<>1__state") == -1) Head.Rebuilt = true;
            else Retire(true);
        }
        internal static void Leave(Boundary state, Exception error, bool normal, bool result = true)
        {
            // Stale boundaries are popped silently, without poisoning the current generation.
            if (state != null && state.Ignored) return;
            if (state != null && state.Generation != Generation)
            { if (Head == state) Head = state.Parent; return; }
            if (state == null || !Plugin.OnThread || Head != state) { Retire(true); return; }
            // The stack is popped before the error check, so a failed hook still unwinds.
            Head = state.Parent;
            if (error != null || !normal) { Retire(true); return; }
            if (state.Kind == Kind.Bootstrap)
            { if (Poison || Head != null) Plugin.Terminal = true; else BootstrapReturned = true; return; }
            if (state.Generation != Generation || Poison) return;
            switch (state.Kind)
            {
                case Kind.Source: SourceEnded = true; break;
                // A reset completes source and awake together, but requires a new delayed run.
                case Kind.Reset: SourceEnded = AwakeEnded = true; DelayedEnded = false; break;
                case Kind.Setup:
                    if (state.Owner != (object)Root || !Root.Initialised || (object)Root.level == null) Retire(true);
                    else SetupEnded = true; break;
                case Kind.Resume:
                    if (Head == null || Head.Kind != Kind.Awake || Raw.Get(Root, "replay") != state.Owner)
                        Retire(true);
                    else ResumeEnded = true; break;
                case Kind.Awake:
                    if (!SetupEnded || (bool)Raw.Get(Root, "loadingError") || (ResumeNeeded && !ResumeEnded))
                        Retire(true);
                    else AwakeEnded = true; break;
                case Kind.Generator:
                    if (state.Iterator == null || state.Parent == null ||
                        state.Parent.Kind != Kind.Reset || delayed != null) { Retire(true); break; }
                    delayed = new DelayedRun { Iterator = state.Iterator, Root = Root, Generation = Generation };
                    break;
                case Kind.Delayed:
                    if (!ResetSource || delayed == null || delayed.Iterator != state.Owner) { Retire(true); break; }
                    // The expected trace is: the first step returns true at state 1 and moves the
                    // run to phase 1. The second step returns false at state -1 and moves it to
                    // phase 2, which ends the delayed work.
                    if (state.Phase == 0 && result && state.Yielded && !state.Rebuilt &&
                        (int)Raw.Get(state.Owner, "<>1__state") == 1) delayed.Phase = 1;
                    else if (state.Phase == 1 && !result && state.Rebuilt && !state.Yielded &&
                        (int)Raw.Get(state.Owner, "<>1__state") == -1)
                    { delayed.Phase = 2; DelayedEnded = true; }
                    else Retire(true);
                    break;
                case Kind.HudAwake:
                    if (hudAwake.ContainsKey(state.Owner)) Retire(true);
                    else hudAwake[state.Owner] = Generation; break;
                case Kind.HudStart:
                    if (!hudAwake.ContainsKey(state.Owner) || hudStart.ContainsKey(state.Owner)) Retire(true);
                    else hudStart[state.Owner] = Generation; break;
                case Kind.Finance:
                    if (finances.ContainsKey(state.Owner)) Retire(true);
                    else { finances[state.Owner] = Generation; Finance = state.Owner; } break;
                case Kind.SaveFile:
                    // The save's world must still match a fresh snapshot when the file write ends.
                    if (!state.Success || state.Parent == null || state.Parent.Kind != Kind.Save ||
                        !state.World.Same(World.Take())) Retire(true);
                    else state.Parent.Success = true; break;
                case Kind.Save:
                    if (!state.Success || state.World == null || !state.World.Same(World.Take()))
                        Retire(true); break;
                case Kind.Pause:
                    if (state.World != null && !state.World.Same(World.Take())) Retire(true); break;
                case Kind.Update:
                    if (state.Owner != (object)Root) { Retire(true); break; }
                    Update(); break;
            }
        }
        /// <summary>
        /// True only when exactly one finance object from this generation is still alive and both
        /// arguments were recorded. For example, with two live finance objects, the count is 2 and
        /// the result is false.
        /// </summary>
        internal static bool UICompleted(object hud, object finance)
        {
            long value;
            int live = 0;
            foreach (KeyValuePair<object, long> pair in finances)
                if (pair.Value == Generation && Raw.Alive(pair.Key)) live++;
            return live == 1 && hudAwake.TryGetValue(hud, out value) && value == Generation &&
                hudStart.TryGetValue(hud, out value) && value == Generation &&
                finances.TryGetValue(finance, out value) && value == Generation;
        }
        /// <summary>
        /// Requires readiness for this exact world and every completion flag that this generation's
        /// path needs.
        /// </summary>
        internal static bool Current(World world)
        {
            return !Poison && Head == null && ready != null && ready.Same(world) && SourceEnded &&
                AwakeEnded && SetupEnded && (!ResumeNeeded || ResumeEnded) && (!ResetSource || DelayedEnded);
        }
        /// <summary>
        /// A weaker gate than Current: it ignores phase flags and world identity.
        /// </summary>
        internal static bool Admitted { get { return !Poison && Head == null && ready != null; } }

        internal static void DrainPending()
        {
            if (!Plugin.OnThread || Head != null || Plugin.Bridge == null) return;
            ICollection queue = (ICollection)Raw.Get(Plugin.Bridge, "queue");
            // The full fence comes before reading the queue count and the cleanup field.
            Thread.MemoryBarrier();
            if (queue.Count != 0 ||
                (int)Raw.Get(Plugin.Bridge, "cleanup") != 0) Plugin.Bridge.Pump();
        }

        /// <summary>
        /// Runs only at top level, once every phase of the generation has completed.
        /// </summary>
        internal static void Update()
        {
            if (Head != null || Poison || !Plugin.Installed || !SourceEnded || !AwakeEnded || !SetupEnded ||
                ResumeNeeded && !ResumeEnded || ResetSource && !DelayedEnded) return;
            World world = World.Take();
            // A world that disappears or changes after readiness ends the generation.
            if (world == null) { if (ready != null) Retire(true); return; }
            if (ready != null && !ready.Same(world)) { Retire(true); return; }
            if (ready == null)
            {
                // The first acceptance checks NativeContract.Intact() and hands the bridge the
                // epoch from the latest Suspend.
                if (!NativeContract.Intact() || Plugin.Bridge == null || !Plugin.Bridge.TryMarkReady(Epoch))
                { Retire(true); return; }
                ready = world;
            }
            DrainPending();
        }
    }
}
