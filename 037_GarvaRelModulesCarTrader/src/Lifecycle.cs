/*
 * Follows one active session at a time through numbered enter, mark and leave notifications,
 * keeping the open scopes as a stack rooted at Head. Enter pushes a scope and may start a session,
 * retire it or begin a save; Mark flags the top scope and records its return offset; Leave pops it
 * and sets the session's progress flags by scope id, retiring the session when a step comes out of
 * order. Scopes and save attempts keep a copy of the session epoch, so work begun before a change
 * is ignored. Once every flag is set and no scope is open, Pump captures the world and notifies
 * Plugin.
 */
using System;
using System.Collections.Generic;

namespace GarvaRel.Modules.CarTrader
{
    internal static class Lifecycle
    {
        /// <summary>
        /// Per-session state; Leave and Mark set the progress flags in order, Pump needs IntentDone
        /// through Started all true, and Bad is only ever set, never cleared.
        /// </summary>
        internal sealed class Source
        {
            internal long Epoch;
            internal bool Bad, IntentDone, RequestDone, LoaderStart, LoaderDone, Awake, Started;
            internal bool PendingSave, SaveDone, IteratorStarted, Loaded;
            internal int Kind, IteratorPhase;
            internal object Save, Loader, Iterator, Root;
            internal World World;
            internal SaveAttempt Saving;
        }

        /// <summary>
        /// One save begun by entering id 687; Parents holds the open scopes of the same session
        /// plus the save scope, and Pump accepts the save only once all of them have left.
        /// </summary>
        internal sealed class SaveAttempt
        {
            internal Source Source;
            internal long Epoch;
            internal bool Failed, Writer;
            internal readonly HashSet<Scope> Parents = new HashSet<Scope>();
        }

        /// <summary>
        /// One open notification frame; Parent links form the stack Head points at, and Ended makes
        /// a second Leave of the same scope do nothing.
        /// </summary>
        internal sealed class Scope
        {
            internal Scope Parent;
            internal Source Source;
            internal int Id, EntryPhase, ReturnOffset;
            internal long Epoch;
            internal object Owner, Snapshot;
            internal bool Mark, Writer, Ended;
        }

        internal static Source Active;
        internal static Scope Head;
        internal static long Epoch;
        private static long pump;
        internal static bool Boot;

        /// <summary>
        /// Bad is or-ed in, so a false argument never heals a session; only retiring the active
        /// session advances the global epoch and suspends the plugin.
        /// </summary>
        internal static void Retire(Source source, bool bad)
        {
            if (source == null) return;
            ActionFault.Retiring(source, bad);
            source.Bad |= bad;
            if (source == Active)
            {
                Epoch++;
                Plugin.Suspend();
            }
        }

        /// <summary>
        /// Starting a session marks any previous active one bad before the new one takes its place.
        /// </summary>
        private static Source New(int kind)
        {
            if (Active != null) Active.Bad = true;
            Epoch++;
            Plugin.Suspend();
            var source = new Source { Epoch = Epoch, Kind = kind };
            Active = source;
            return source;
        }

        internal static Scope Enter(int id, object owner)
        {
            var parent = Head;
            var source = Active;
            // Ids 5755 and 5736 open a new session of kind 1 or 2 before the scope is built, so
            // the scope belongs to it.
            if (id == 5755 || id == 5736) source = New(id == 5755 ? 1 : 2);
            // Id 5615 clears Boot; Leave sets it again only when that scope exits marked with no
            // parent.
            if (id == 5615) { Boot = false; if (source != null) Retire(source, true); }
            if (id == 678 && source != null) Retire(source, true);
            var scope = new Scope { Parent = parent, Source = source, Id = id, Owner = owner };
            Head = scope;
            // Entering 687 on a healthy session with a world starts a save under a fresh epoch;
            // the attempt is failed at once if a 687 scope of the same session is already open.
            if (id == 687 && source != null && !source.Bad && source.World != null)
            {
                source.PendingSave = true;
                source.SaveDone = false;
                Epoch++;
                source.Epoch = Epoch;
                var attempt = new SaveAttempt { Source = source, Epoch = source.Epoch };
                for (var h = parent; h != null; h = h.Parent)
                    if (h.Source == source)
                    {
                        attempt.Parents.Add(h);
                        if (h.Id == 687) attempt.Failed = true;
                    }
                attempt.Parents.Add(scope);
                source.Saving = attempt;
                Plugin.AuthorityRetire();
            }
            // Read after a possible save restart, so the save scope matches the new session epoch.
            scope.Epoch = source == null ? 0 : source.Epoch;
            if (id == 8491)
            {
                var phase = owner == null ? -1 : Raw.Int(owner, "<>1__state");
                scope.EntryPhase = phase;
                // The scope keeps its session only if the owner is the session iterator and its
                // state is 0 on first entry or equals the last recorded phase; after Leave
                // recorded phase 2, an entry reading phase 3 gets no session.
                if (source == null || owner != source.Iterator || phase < 0 || phase > 3 || (!source.IteratorStarted && phase != 0) || (source.IteratorStarted && phase != source.IteratorPhase))
                    scope.Source = null;
                else source.IteratorStarted = true;
            }
            // Id 3524 records its owner as root once the loader has started; id 3525 is detached
            // unless it runs on that root after it woke.
            if (id == 3524 && source != null && !source.Bad && source.LoaderStart) source.Root = owner;
            if (id == 3525 && (source == null || !source.Awake || source.Root != owner)) scope.Source = null;
            return scope;
        }

        internal static void Iterator(Scope scope, object result)
        {
            var source = scope == null ? null : scope.Source;
            // Adopts a 321 result as the iterator only if none is recorded, its state is 0 and
            // both the scope owner and the result's own field refer to the session loader.
            if (scope != null && scope.Id == 321 && source != null && !source.Bad && scope.Owner == source.Loader && result != null && source.Iterator == null && Raw.Int(result, "<>1__state") == 0 && Raw.Get(result, "<>4__this") == source.Loader)
            { source.Iterator = result; source.IteratorPhase = 0; }
        }

        internal static void Mark(int id, int offset)
        {
            var scope = Head;
            // Marks are ignored unless the top scope has this id; session effects also need the
            // scope to be in the session epoch.
            if (scope == null || scope.Id != id) return;
            scope.Mark = true;
            var source = scope.Source;
            if (source == null || source.Bad || source != Active) return;
            scope.ReturnOffset = offset;
            if (scope.Epoch != source.Epoch) return;
            // A save scope becomes a writer only if it reaches offset 77 with a snapshot already
            // stored by Snapshot.
            if (id == 687 && offset == 77 && scope.Snapshot != null) scope.Writer = true;
            if (id == 681 && offset == 184 && source.Kind == 2) source.Save = Raw.Get(NativeContract.Type("GameController"), "loadedSave");
            if (id == 319)
            {
                // Request completion needs sceneToLoad equal to 2 and the matching 5637 or 5638
                // scope of this session still open.
                if (Convert.ToInt32(Raw.Get(NativeContract.Type("Loader"), "sceneToLoad")) != 2) return;
                if ((source.Kind == 1 && Find(5637, source) != null) || (source.Kind == 2 && source.Save != null && Find(5638, source) != null))
                    source.RequestDone = true;
            }
            // Reaching offset 623 in 3528 retires the session unless it is kind 2 with a save
            // loaded.
            if (id == 3528 && offset == 623 && (source.Kind != 2 || source.Save == null))
                Retire(source, true);
        }

        private static Scope Find(int id, Source source)
        {
            // Walks outward from Head and returns the innermost open scope with this id and
            // session, or null.
            for (var h = Head; h != null; h = h.Parent)
                if (h.Id == id && h.Source == source) return h;
            return null;
        }

        internal static void Snapshot(Scope scope, object result)
        {
            // Stores a 675 result on the enclosing 687 scope only if its Money and Scrap equal the
            // player's current values; that snapshot is what lets Mark set Writer.
            if (scope == null || scope.Id != 675 || !scope.Mark || result == null) return;
            var source = scope.Source; var save = Find(687, source);
            if (save == null || source == null || save.Epoch != source.Epoch || scope.Epoch != source.Epoch || source != Active || source.Bad || source.World == null || !source.World.Pure()) return;
            if (Raw.Int(result, "Money") != Raw.Int(source.World.Player, "<Money>k__BackingField") || Raw.Int(result, "Scrap") != Raw.Int(source.World.Player, "scrap")) return;
            save.Snapshot = result;
        }

        internal static void Leave(Scope scope, object result, Exception error)
        {
            if (scope == null || scope.Ended) return;
            scope.Ended = true;
            var source = scope.Source;
            var top = Head == scope;
            if (top) Head = scope.Parent;
            var save = source == null ? null : source.Saving;
            // A scope belonging to the current save leaves Parents; the attempt fails if it leaves
            // with an error, out of order or unmarked.
            var saveScope = save != null && save.Source == source && save.Epoch == source.Epoch && save.Parents.Contains(scope);
            if (saveScope)
            {
                save.Parents.Remove(scope);
                if (error != null || !top || !scope.Mark)
                {
                    save.Failed = true; source.SaveDone = false;
                    if (source == Active) Plugin.AuthorityRetire();
                }
            }
            if (error != null || !top)
            {
                ActionFault.Capture(error, scope.Id, error == null ? "unpaired" : "lifecycle-error", scope.ReturnOffset);
                // While a save is pending, an error only undoes the save instead of retiring the
                // session.
                if (source != null && source == Active && (saveScope || scope.Epoch == source.Epoch))
                {
                    if (source.PendingSave) { source.SaveDone = false; Plugin.AuthorityRetire(); }
                    else Retire(source, true);
                }
                return;
            }
            // Checked before the session tests because Boot is global and a 5615 scope may have no
            // live session.
            if (scope.Id == 5615 && scope.Mark && scope.Parent == null) Boot = true;
            if (source == null || source.Bad || source != Active) return;
            // Each case sets one flag only if its prerequisites hold; cases with an else retire
            // the session when they do not.
            switch (scope.Id)
            {
                case 318:
                    if (scope.Mark && source.IntentDone && source.Iterator != null) { source.LoaderStart = true; source.Loader = scope.Owner; }
                    else Retire(source, true);
                    break;
                case 323:
                    if (scope.Mark && scope.Owner == source.Loader && Find(8491, source) != null) source.LoaderDone = true;
                    break;
                case 3524:
                    if (scope.Mark && scope.Owner == source.Root) source.Awake = true;
                    break;
                case 3525:
                    if (scope.Mark && source.Awake && scope.Owner == source.Root && source.LoaderDone && (source.Kind == 1 || source.Loaded)) source.Started = true;
                    else Retire(source, true);
                    break;
                case 3528:
                    if (scope.ReturnOffset == 623 && scope.Owner == source.Root) source.Loaded = true;
                    break;
                case 5736:
                case 5755:
                    if (scope.Mark && source.RequestDone && (source.Kind == 1 || source.Save != null)) source.IntentDone = true;
                    else Retire(source, true);
                    break;
                case 8491:
                    // A true result with phase 1 to 3 records the phase the next 8491 entry must
                    // match; any other result passes only at offset 882 after the loader finished.
                    if (scope.Mark && result is bool && (bool)result)
                    {
                        var phase = Raw.Int(scope.Owner, "<>1__state");
                        if (phase < 1 || phase > 3) Retire(source, true);
                        else source.IteratorPhase = phase;
                        break;
                    }
                    if (scope.ReturnOffset != 882 || !source.LoaderDone) Retire(source, true);
                    break;
                case 687:
                    // The save succeeds only if this scope became a writer in the save epoch and
                    // nothing failed the attempt.
                    if (saveScope && scope.Epoch == save.Epoch && scope.Writer && source.PendingSave && !save.Failed)
                    { save.Writer = true; source.SaveDone = true; }
                    else if (saveScope) { save.Failed = true; source.SaveDone = false; }
                    break;
                case 3531:
                    // Only an outermost 3531 scope on the root tries Pump, so no scope is open
                    // when it runs.
                    if (scope.Parent == null && scope.Mark && scope.Epoch == source.Epoch && scope.Owner == source.Root) Pump(source);
                    break;
            }
        }

        internal static void LoaderEnter(object loader)
        {
            var source = Active;
            // Fills Loader early once the intent is done; case 318 in Leave replaces it with that
            // scope's owner.
            if (source != null && !source.Bad && source.IntentDone && source.Loader == null) source.Loader = loader;
        }

        internal static void SaveFailure(Scope scope)
        {
            var source = scope.Source;
            // Leaves the session waiting on an unfinished save, so Pump keeps dispatching without
            // adopting a world.
            if (source != null && source == Active) { source.PendingSave = true; source.SaveDone = false; Plugin.AuthorityRetire(); }
        }

        private static void Pump(Source s)
        {
            if (!Boot || Head != null || s.Bad || !s.IntentDone || !s.RequestDone || !s.LoaderStart || !s.LoaderDone || !s.Awake || !s.Started) return;
            // With a world already accepted and no save pending, Pump only checks the world is
            // still pure and dispatches.
            if (s.World != null && !s.PendingSave)
            {
                if (!s.World.Pure()) { Retire(s, true); return; }
                Plugin.Dispatch(); return;
            }
            var epoch = Epoch; var captured = World.Take();
            // Session, epoch and empty stack are checked again after the capture, which must share
            // the session root.
            if (s != Active || s.Bad || s.Epoch != epoch || Epoch != epoch || Head != null || captured == null || captured.Root != s.Root) return;
            if (s.World != null && !s.World.Same(captured)) { Retire(s, true); return; }
            var save = s.Saving;
            // A pending save must have finished with a writer, in the session epoch, with every
            // parent scope left; otherwise the captured world is dropped.
            if (s.PendingSave && (!s.SaveDone || save == null || save.Failed || !save.Writer || save.Epoch != s.Epoch || save.Parents.Count != 0)) { Plugin.Dispatch(); return; }
            s.World = captured;
            if (s.PendingSave) { s.PendingSave = false; s.SaveDone = false; s.Saving = null; }
            pump++;
            Plugin.Ready(); Plugin.Dispatch();
        }

        internal static bool Pure(Source source, long epoch, World world)
        { return source != null && source == Active && !source.Bad && !source.PendingSave && Epoch == epoch && source.Epoch == epoch && source.World == world && world.Pure(); }

        internal static bool Identity()
        { return Active != null && !Active.Bad && Active.World != null && Active.World.Pure(); }
    }
}
