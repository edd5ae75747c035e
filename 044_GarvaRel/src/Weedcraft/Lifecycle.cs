/*
 * Tracks a per-thread stack of Scope records pushed and popped around numbered tokens, and uses it
 * to decide when one Source generation (kinds 1 to 4, started in EnterNative) has reached every
 * checkpoint its kind needs. EnterNative pushes a Scope onto Head and Leave pops it. Mark,
 * MenuCall, RootRead, Born and Observe record progress on the top scope, its Birth or its Source.
 * Frame runs with an empty stack and either admits a World snapshot through Plugin.Bridge or
 * re-checks one already admitted. Any mismatch calls Retire(true), which poisons the generation.
 */
using System;
using System.Collections.Generic;

namespace GarvaRel.Weedcraft
{
    internal static class Lifecycle
    {
        /// <summary>
        /// Top of this thread's scope chain, linked through Scope.Parent. Null means no scope is
        /// open. Leave pops only the scope that is currently on top.
        /// </summary>
        [ThreadStatic] internal static Scope Head;
        /// <summary>
        /// The generation under construction or admitted. Unlike Head it is shared across threads,
        /// so game-thread checks go through Plugin.OnThread.
        /// </summary>
        internal static Source Active;
        /// <summary>
        /// Snapshot accepted by Frame. Retire clears Admitted but leaves this reference in place,
        /// so the 0x6003090 branch of EnterNative can still read it after NewSource has run.
        /// </summary>
        internal static World AdmittedWorld;
        /// <summary>
        /// Keyed by the created object itself. NewSource clears it, so births from replaced
        /// generations never match. Born keeps the first registration of a value and ignores later
        /// ones.
        /// </summary>
        private static readonly Dictionary<object, Birth> births = new Dictionary<object, Birth>();
        /// <summary>
        /// Set by Leave when a top-level 0x6003843 scope returns normally with mark 0x62, after a
        /// 0x6003AB6 child set its First flag.
        /// </summary>
        internal static bool BootstrapReturned;
        internal static bool Admitted;
        /// <summary>
        /// Incremented once per NewSource to give each generation its Id.
        /// </summary>
        internal static long Serial;
        /// <summary>
        /// Refreshed from SuspendUntilReady on every Retire while a bridge exists. Pure compares
        /// against it and Frame hands it to TryMarkReady, so any retire invalidates epochs captured
        /// earlier.
        /// </summary>
        internal static long Epoch;

        /// <summary>
        /// Always drops admission. With poison set, the active Source is marked Bad, so
        /// GenerationCurrent fails for it from then on and only a new NewSource can produce an
        /// admissible generation.
        /// </summary>
        internal static void Retire(bool poison)
        {
            Admitted = false;
            if (poison && Active != null)
            {
                Active.Bad = true;
            }
            if (Plugin.Bridge != null)
            {
                Epoch = Plugin.Bridge.SuspendUntilReady(null);
            }
        }

        /// <summary>
        /// Retires without poisoning, but the old Source stops being Active, so GenerationCurrent
        /// already rejects its scopes and births. Kinds used by callers: 1 and 2 from TopSource
        /// tokens, 3 from 0x6003090, 4 from intent transitions.
        /// </summary>
        private static Source NewSource(int kind)
        {
            Retire(false);
            births.Clear();
            Active = new Source { Id = ++Serial, Kind = kind };
            return Active;
        }

        /// <summary>
        /// True only while admitted on the game thread with no scope open and a live, unpoisoned
        /// Source whose admitted world is Same as w.
        /// </summary>
        internal static bool Current(World w)
        {
            return Admitted && Plugin.OnThread && Head == null && Active != null && !Active.Bad &&
                AdmittedWorld != null && AdmittedWorld.Same(w);
        }

        /// <summary>
        /// Stricter than Current. The caller must pass the Source and Epoch it captured earlier, so
        /// any NewSource or Retire since then makes this false, and the world itself must also
        /// report Pure.
        /// </summary>
        internal static bool Pure(Source source, long epoch, World world)
        {
            return Plugin.OnThread && Head == null && Active == source && source != null && !source.Bad &&
                Admitted && Epoch == epoch && AdmittedWorld != null && AdmittedWorld.Same(world) && world.Pure();
        }

        /// <summary>
        /// Works on a Source captured by an Observe wrapper. It is marked Bad even if it is no
        /// longer Active, but global admission is retired only while it is still the active
        /// generation.
        /// </summary>
        private static void RetireCaptured(Source source)
        {
            if (source == null)
            {
                return;
            }
            source.Bad = true;
            if (Active == source)
            {
                Retire(true);
            }
        }

        /// <summary>
        /// Poisons when there is no active source, when the active source has no manager and is
        /// neither kind 1 nor kind 2, or when its manager is root. Example: a kind 1 source with
        /// Manager null and any root gives poison false, so admission ends but the generation
        /// survives.
        /// </summary>
        internal static void RootRetire(object root)
        {
            Retire(Active == null || (Active.Manager == null && Active.Kind != 1 && Active.Kind != 2) ||
                Active.Manager == root);
        }

        /// <summary>
        /// Tokens that can open a new kind 1 or kind 2 generation in EnterNative; 0x6003A7C gives
        /// kind 1 and the other two give kind 2.
        /// </summary>
        private static bool TopSource(int token)
        {
            return token == 0x6003A7C || token == 0x6003084 || token == 0x6003818;
        }

        /// <summary>
        /// The gate used almost everywhere: a Source counts only while it is still Active and not
        /// poisoned, so stale scopes and births from replaced generations are ignored.
        /// </summary>
        private static bool GenerationCurrent(Source s)
        {
            return s != null && s == Active && !s.Bad;
        }

        private static bool Intent(int t)
        {
            return t == 0x6003803 || t == 0x6003809 || t == 0x600380C || t == 0x600380D;
        }

        /// <summary>
        /// Lets an intent nested in a kind 2 generation join that generation instead of starting a
        /// transition. It applies only when the direct parent is one of two tokens and has already
        /// marked the offset paired with this intent.
        /// </summary>
        private static bool FirstLoadIntent(Scope parent, int t)
        {
            if (parent == null || !parent.Valid || !GenerationCurrent(parent.Source) || parent.Source.Kind != 2)
            {
                return false;
            }
            return (parent.Token == 0x6003817 && t == 0x6003803 && parent.Marks.Contains(0x67)) ||
                (parent.Token == 0x600438C && (t == 0x6003803 && parent.Marks.Contains(0xAF) ||
                t == 0x600380C && parent.Marks.Contains(0x53) || t == 0x600380D && parent.Marks.Contains(0x22)));
        }

        /// <summary>
        /// Exit tokens are accepted only directly under a valid intent scope of the current
        /// generation that has reached a matching offset. Example: parent 0x600380C with mark 0xE6
        /// accepts 0x600380E, while 0x600380F there needs 0xA6, 0xF1 or 0xFC.
        /// </summary>
        private static bool PairedExit(Scope parent, int token)
        {
            if (parent == null || !parent.Valid || !GenerationCurrent(parent.Source))
            {
                return false;
            }
            int p = parent.Token;
            return (p == 0x6003803 && token == 0x600380F && parent.Marks.Contains(0x79)) ||
                (p == 0x6003809 && token == 0x600380F && parent.Marks.Contains(0x15C)) ||
                (p == 0x600380C && ((token == 0x600380E && parent.Marks.Contains(0xE6)) ||
                    (token == 0x600380F && (parent.Marks.Contains(0xA6) || parent.Marks.Contains(0xF1) || parent.Marks.Contains(0xFC))))) ||
                (p == 0x600380D && ((token == 0x600380E && parent.Marks.Contains(0x93)) ||
                    (token == 0x600380F && parent.Marks.Contains(0x77))));
        }

        /// <summary>
        /// A kind 4 generation is complete when intent, exit (or the no-exit branch), layer and
        /// delayed callback have all ended. It also needs either the no-hide branch or a completed
        /// hide birth whose outer scope ended, and the previous world must still be on the current
        /// campaign.
        /// </summary>
        private static bool TransitionComplete(Source s)
        {
            return s.Kind == 4 && s.IntentEnd && (s.ExitEnd || s.NoExitBranch) && s.LayerEnd && s.DelayedEnd &&
                (s.NoHideBranch || (s.ScreenEnd && s.HideBirth != null && s.HideBirth.Completed && s.HideBirth.OuterEnd)) &&
                s.Previous != null && s.Previous.CampaignCurrent();
        }

        /// <summary>
        /// The snapshot is taken once, only with the stack empty. Frame later requires the live
        /// world to be Same as this snapshot before admitting a transition.
        /// </summary>
        private static void CaptureTransition(Source s)
        {
            if (Head == null && GenerationCurrent(s) && TransitionComplete(s) && s.TransitionWorld == null)
            {
                s.TransitionWorld = World.Take();
            }
        }

        internal static Scope Enter(int token, object instance)
        {
            return EnterNative(token, instance, null);
        }

        internal static Scope EnterCity(int token, object instance, object argument)
        {
            return EnterNative(token, instance, argument);
        }

        /// <summary>
        /// Re-reads the argument and its definition and compares every field with the copy taken at
        /// entry. A changed type, definition, id, name, scene or campaign, or a bridge admission
        /// epoch that moved since entry, makes the city scope stale.
        /// </summary>
        private static bool CityCurrent(Scope s)
        {
            if (s == null || !Plugin.OnThread || !GenerationCurrent(s.Source) || Plugin.Bridge == null ||
                s.Epoch != Plugin.Bridge.AdmissionEpoch || !Raw.Alive(s.Argument) || !Raw.Alive(s.Definition))
            {
                return false;
            }
            object type = Raw.Get(s.Argument, "MapPointType");
            return s.PointType is WOW.Map.MapPoint.EMapPointType && type is WOW.Map.MapPoint.EMapPointType &&
                Equals(type, s.PointType) && Raw.Get(s.Argument, "Definition") == s.Definition &&
                s.PointId == (string)Raw.Get(s.Argument, "PointID") &&
                s.PointName == (string)Raw.Get(s.Argument, "PointName") &&
                s.PointScene == (string)Raw.Get(s.Definition, "SceneName") &&
                s.Campaign != null && s.Campaign.CampaignCurrent(false);
        }

        private static Scope EnterNative(int token, object instance, object argument)
        {
            // The scope inherits Active as its source. Off the game thread it is returned without
            // being pushed, so Head is unchanged.
            Scope s = new Scope { Parent = Head, Token = token, Instance = instance, Argument = argument,
                Source = Active, Valid = Plugin.OnThread };
            if (!s.Valid)
            {
                return s;
            }
            // The city token is accepted only as the first city of a kind 1 or kind 2 generation,
            // directly under its map scope at a specific offset. Any other placement poisons the
            // generation.
            if (token == 0x6003807)
            {
                Scope p = Head;
                bool previousMap = p != null && p.Valid && GenerationCurrent(p.Source) &&
                    p.Source.FirstCity == null &&
                    ((p.Source.Kind == 1 && p.Token == 0x6003817 && p.Offset == 0xE2 && p.Marks.Contains(0xBC)) ||
                     (p.Source.Kind == 2 && p.Token == 0x600438C && p.Offset == 0x9E && p.Birth != null));
                s.Campaign = previousMap ? World.SourceCampaign(instance) : null;
                s.Valid = previousMap && s.Campaign != null && Raw.Alive(argument);
                if (s.Valid)
                {
                    s.Source = p.Source;
                    // Setting FirstCity makes previousMap false for any later city entry in this
                    // generation, so a second one is rejected.
                    s.Source.FirstCity = s;
                    // Captured so that CityCurrent fails after the bridge's admission epoch
                    // changes.
                    s.Epoch = Plugin.Bridge.AdmissionEpoch;
                    s.Definition = Raw.Get(argument, "Definition");
                    s.PointType = Raw.Get(argument, "MapPointType");
                    s.PointId = (string)Raw.Get(argument, "PointID");
                    s.PointName = (string)Raw.Get(argument, "PointName");
                    s.PointScene = Raw.Alive(s.Definition) ? (string)Raw.Get(s.Definition, "SceneName") : null;
                    s.Valid = CityCurrent(s);
                }
                if (!s.Valid)
                {
                    Retire(true);
                }
            }
            // Three ways to be valid: a scene load (0x6003809) nested in the current first city at
            // offset 0xFA or 0x120 with the same instance and argument; an intent allowed by
            // FirstLoadIntent; or a top-level entry that starts a kind 4 transition. 0x6003804 and
            // 0x6003805 are not intents, so only the top-level path can accept them.
            if (token == 0x6003804 || token == 0x6003805 || Intent(token))
            {
                if (token == 0x6003809 && Head != null && Head.Valid && Head.Token == 0x6003807 &&
                    Head.Source.FirstCity == Head && !Head.CitySceneEnd &&
                    (Head.Offset == 0xFA || Head.Offset == 0x120) && instance == Head.Instance &&
                    argument == Head.Argument && CityCurrent(Head))
                {
                    s.Source = Head.Source;
                    s.Campaign = Head.Campaign;
                }
                else
                {
                    if (Intent(token) && FirstLoadIntent(Head, token))
                    {
                        s.Source = Head.Source;
                    }
                    else if (Head == null && token != 0x6003809)
                    {
                        // Uses the admitted world, or else the Previous of a still-current kind 4
                        // source, so a repeated transition before admission chains from the same
                        // world rather than failing.
                        World previous = Admitted ? AdmittedWorld :
                            (GenerationCurrent(Active) && Active.Kind == 4 && Active.Previous != null) ? Active.Previous : null;
                        if (previous != null && previous.Manager == instance && previous.CampaignCurrent())
                        {
                            s.Source = NewSource(4);
                            s.Source.Previous = previous;
                            s.Source.Manager = instance;
                            // Copied so the manager, state and serialization identity checks later
                            // in EnterNative and Leave compare against the objects of the world
                            // being left.
                            s.Source.State = previous.State;
                            s.Source.Serialization = previous.Serialization;
                        }
                        else
                        {
                            Retire(true);
                            s.Valid = false;
                        }
                    }
                    else
                    {
                        Retire(true);
                        s.Valid = false;
                    }
                }
            }
            if (token == 0x600380E || token == 0x600380F)
            {
                if (!PairedExit(Head, token))
                {
                    Retire(true);
                    s.Valid = false;
                }
                else
                {
                    // The exit joins its intent parent's generation instead of inheriting Active.
                    s.Source = Head.Source;
                }
            }
            // Starts a new generation only at top level or under a kind 3 (save) scope. Nested
            // anywhere else, the token keeps its inherited source and is validated by the generic
            // check below.
            if (TopSource(token) && (Head == null || Head.Source == null || Head.Source.Kind == 3))
            {
                s.Source = NewSource(token == 0x6003A7C ? 1 : 2);
            }
            // A save may start only at top level while admitted. NewSource clears Admitted, but
            // AdmittedWorld still holds the snapshot that becomes Previous.
            if (token == 0x6003090)
            {
                if (Head != null || !Admitted || AdmittedWorld == null)
                {
                    Retire(true);
                    s.Valid = false;
                }
                else
                {
                    s.Source = NewSource(3);
                    s.Source.Previous = AdmittedWorld;
                }
            }
            // These two tokens carry no source. The outer one is valid only at top level before
            // Plugin.Attempted. The inner one is valid only directly inside it and only when its
            // instance is the menu recorded by MenuCall; First means the instance was not yet
            // flagged Initialized.
            if (token == 0x6003843)
            {
                s.Source = null;
                s.Valid = !Plugin.Attempted && Head == null;
            }
            else if (token == 0x6003AB6)
            {
                s.Source = null;
                s.Valid = Head != null && Head.Token == 0x6003843 && Head.Valid && Head.Menu == instance;
                s.First = s.Valid && !Raw.Flag(instance, "Initialized");
            }
            else if (token == 0x60042CA)
            {
                // Valid only directly inside a 0x60042C3 scope that has a birth and has marked
                // 0x2C3.
                s.Valid = Head != null && Head.Valid && Head.Token == 0x60042C3 && Head.Birth != null && Head.Marks.Contains(0x2C3);
                s.Source = Head == null ? null : Head.Source;
            }
            else if (Hooks.Iterator(token) || Hooks.Closure(token))
            {
                Birth b;
                if (!births.TryGetValue(instance, out b) || !GenerationCurrent(b.Source) || b.Thread != Plugin.GameThread)
                {
                    s.Valid = false;
                }
                else
                {
                    s.Birth = b;
                    s.Source = b.Source;
                    if (b.Failed || b.Completed)
                    {
                        s.Valid = false;
                    }
                    if (Hooks.Iterator(token))
                    {
                        int pc = (int)Raw.Get(instance, "$PC");
                        // The iterator must still belong to its root. The root's Data must be
                        // unchanged, except before the first step of a 0x600308E birth. The first
                        // step needs $PC 0, and later steps must resume at the LastPC that Leave
                        // recorded. A disposing instance is rejected.
                        if (Raw.Get(instance, "$this") != b.Root ||
                            (Raw.Get(b.Root, "Data") != b.Data && (b.Factory != 0x600308E || b.Started)) ||
                            (!b.Started && pc != 0) || (b.Started && pc != b.LastPC) || Raw.Flag(instance, "$disposing"))
                        {
                            s.Valid = false;
                        }
                        else
                        {
                            b.Started = true;
                        }
                    }
                }
            }
            else if (token != 0x6003843 && token != 0x6003AB6)
            {
                // Every other token is valid only while its inherited source is still current.
                s.Valid &= GenerationCurrent(s.Source);
            }
            // The first WOWManager seen in a generation is bound to it; a different instance later
            // makes the scope invalid. 0x6003818 is exempt.
            if (s.Valid && s.Source != null && instance != null && instance.GetType().FullName == "WOW.WOWManager" && token != 0x6003818)
            {
                if (s.Source.Manager == null)
                {
                    s.Source.Manager = instance;
                }
                else if (s.Source.Manager != instance)
                {
                    s.Valid = false;
                }
            }
            // Same binding rule for the serialization manager.
            if (s.Valid && s.Source != null && instance != null && instance.GetType().FullName == "VM.VMSerializationManager")
            {
                if (s.Source.Serialization == null)
                {
                    s.Source.Serialization = instance;
                }
                else if (s.Source.Serialization != instance)
                {
                    s.Valid = false;
                }
            }
            if (s.Valid && s.Source != null && (token == 0x600380C || token == 0x600380D))
            {
                // Read at entry because Leave's no-exit rule for 0x600380D requires this value to
                // be null.
                s.EntryLayer = Raw.Get(instance, "ActiveManager");
            }
            // Invalid scopes are pushed too, so every Leave can pop by identity and keep Head
            // balanced.
            Head = s;
            return s;
        }

        /// <summary>
        /// Acts only on a valid top scope with the same token, adding the offset to Marks and
        /// keeping the latest in Offset. Some offsets have side effects: clearing or settling the
        /// own-root candidate, or failing and poisoning.
        /// </summary>
        internal static void Mark(int token, int offset)
        {
            Scope s = Head;
            if (s == null || s.Token != token || !s.Valid || !Plugin.OnThread)
            {
                return;
            }
            s.Marks.Add(offset);
            s.Offset = offset;
            if (token == 0x60042BD && s.Birth != null)
            {
                // Order matters: offset 0x72 resets the candidate, RootRead may then set it, and
                // 0x104 turns a set candidate into OwnRootEnd.
                if (offset == 0x72)
                {
                    s.Birth.OwnRootCandidate = false;
                }
                if (offset == 0x104 && s.Birth.OwnRootCandidate)
                {
                    s.Birth.OwnRootEnd = true;
                }
            }
            if (token == 0x60042C3 && offset == 0x1E2)
            {
                s.Valid = false;
                if (s.Birth != null)
                {
                    s.Birth.Failed = true;
                }
                Retire(true);
            }
            if ((token == 0x60042B7 && offset == 0x383) || (token == 0x6003090 && offset == 0x44))
            {
                s.Valid = false;
                Retire(true);
            }
        }

        /// <summary>
        /// Records the menu object on a valid top 0x6003843 scope, for the instance check when
        /// 0x6003AB6 is entered.
        /// </summary>
        internal static void MenuCall(object value)
        {
            if (Head != null && Head.Token == 0x6003843 && Head.Valid)
            {
                Head.Menu = value;
            }
        }

        /// <summary>
        /// Inside a valid 0x60042BD scope with a birth, reading the generation's own live state
        /// object marks the birth as an own-root candidate for Mark.
        /// </summary>
        internal static void RootRead(object value)
        {
            Scope s = Head;
            if (s != null && s.Valid && s.Token == 0x60042BD && s.Birth != null && value == s.Source.State && Raw.Alive(value))
            {
                s.Birth.OwnRootCandidate = true;
            }
        }

        /// <summary>
        /// Registers an object created under a valid top scope of the current generation; a value
        /// already registered is ignored. Three factory tokens get extra checks that set Failed.
        /// Successful ones are appended to Children, while a dead root or a wrong parent returns
        /// early without being listed.
        /// </summary>
        internal static void Born(object value, int factory)
        {
            Scope owner = Head;
            if (value == null || owner == null || !owner.Valid || !GenerationCurrent(owner.Source) || births.ContainsKey(value))
            {
                return;
            }
            Birth b = new Birth { Value = value, Factory = factory, Source = owner.Source, Thread = Plugin.GameThread, Root = owner.Instance };
            births.Add(value, b);
            if (factory == 0x600308E || factory == 0x6003092 || factory == 0x6003096)
            {
                // When called from Leave, Head is temporarily the factory's own scope, so its
                // Parent is the enclosing one; otherwise the current scope already is the
                // enclosing one.
                Scope parent = owner.Token == factory ? owner.Parent : owner;
                b.Root = Raw.Get(value, "$this");
                if (!Raw.Alive(b.Root))
                {
                    b.Failed = true;
                    return;
                }
                b.Data = Raw.Get(b.Root, "Data");
                if (factory == 0x600308E)
                {
                    // A save birth needs a 0x6003090 parent in a kind 3 generation.
                    if (parent == null || parent.Token != 0x6003090 || owner.Source.Kind != 3)
                    {
                        b.Failed = true;
                        return;
                    }
                    b.Roots = Raw.Get(value, "roots");
                    b.Callback = Raw.Get(value, "onSaved");
                    Array roots = b.Roots as Array;
                    int own = 0;
                    if (roots != null && owner.Source.Previous != null)
                    {
                        foreach (object current in roots)
                        {
                            if (current == owner.Source.Previous.State)
                            {
                                own++;
                            }
                        }
                    }
                    // The roots must contain the previous world's state exactly once, and a
                    // non-empty save name is required. Example: roots [A, A] with state A gives
                    // own 2, so the birth fails.
                    if (own != 1 || string.IsNullOrEmpty((string)Raw.Get(value, "saveName")))
                    {
                        b.Failed = true;
                    }
                }
                if (factory == 0x6003092)
                {
                    b.Roots = Raw.Get(value, "rootsProvider");
                    b.Callback = Raw.Get(value, "callback");
                    // At most one load birth per kind 2 generation. Its provider must be a live
                    // WOWGameState, and it either fixes the generation's state or must equal the
                    // state already bound.
                    if (owner.Source.Kind != 2 || owner.Source.LoadBirth != null || b.Roots == null || b.Callback == null ||
                        b.Roots.GetType().FullName != "WOW.WOWGameState" || !Raw.Alive(b.Roots))
                    {
                        b.Failed = true;
                    }
                    else
                    {
                        owner.Source.LoadBirth = b;
                        if (owner.Source.State == null)
                        {
                            owner.Source.State = b.Roots;
                        }
                        else if (owner.Source.State != b.Roots)
                        {
                            b.Failed = true;
                        }
                    }
                }
                if (factory == 0x6003096)
                {
                    // A child birth links to the single birth of its 0x60042BD parent scope, which
                    // must share its root and have no child yet.
                    if (parent == null || parent.Token != 0x60042BD || parent.Birth == null || parent.Birth.Child != null ||
                        parent.Birth.Root != b.Root)
                    {
                        b.Failed = true;
                        return;
                    }
                    b.Parent = parent.Birth;
                    parent.Birth.Child = b;
                }
                owner.Source.Children.Add(b);
            }
            if (factory == 0x60039C4)
            {
                // Replaces the hide birth and clears ScreenEnd, so Frame waits until the new one
                // completes.
                owner.Source.HideBirth = b;
                owner.Source.ScreenEnd = false;
            }
        }

        /// <summary>
        /// Wraps a delegate created under a valid scope; otherwise it is returned untouched. Only
        /// the first invocation on the game thread while the source is current counts; later
        /// invocations run inside an invalid scope. The Birth made here is not added to births.
        /// </summary>
        internal static Action Observe(Action action, int kind)
        {
            Scope owner = Head;
            if (action == null || owner == null || !owner.Valid || !GenerationCurrent(owner.Source))
            {
                return action;
            }
            Source source = owner.Source;
            Birth b = new Birth { Value = action, Root = action.Target, Source = source, Factory = kind, Thread = Plugin.GameThread };
            return delegate
            {
                bool first = Plugin.OnThread && GenerationCurrent(source) && !b.Started;
                b.Started = true;
                Scope previous = Head;
                // The scope token is the kind itself, so kind 1 and kind 2 scopes are
                // distinguished in Head.
                Scope s = new Scope { Parent = previous, Source = source, Token = kind, Instance = b.Root, Valid = first };
                Head = s;
                try
                {
                    action();
                    if (first && GenerationCurrent(source))
                    {
                        // A normal first run sets NewEnd for kind 1 and DelayedEnd for kind 2.
                        if (kind == 1)
                        {
                            source.NewEnd = true;
                        }
                        else if (kind == 2)
                        {
                            source.DelayedEnd = true;
                        }
                    }
                }
                catch
                {
                    // An exception from the first run poisons the captured generation and is
                    // rethrown unchanged.
                    if (first)
                    {
                        RetireCaptured(source);
                    }
                    throw;
                }
                finally
                {
                    // If the delegate left Head unbalanced, Head is not restored, and a counted
                    // run poisons its generation.
                    if (Head == s)
                    {
                        Head = previous;
                    }
                    else if (first)
                    {
                        RetireCaptured(source);
                    }
                    if (first && GenerationCurrent(source))
                    {
                        CaptureTransition(source);
                    }
                }
            };
        }

        /// <summary>
        /// Must receive the scope Enter returned while it is still on top. Otherwise Head is left
        /// alone and a still-current generation is poisoned. For iterator tokens, result true
        /// records the step's $PC and false is handled as the end of the iteration.
        /// </summary>
        internal static void Leave(Scope s, bool normal, bool result, object returned)
        {
            if (s == null || Head != s)
            {
                if (s != null && GenerationCurrent(s.Source))
                {
                    Retire(true);
                }
                return;
            }
            Head = s.Parent;
            s.Returned = normal;
            bool good = normal && s.Valid && Plugin.OnThread;
            // These two source-less tokens only pass First upward or set BootstrapReturned, then
            // stop before any generation checks.
            if (s.Token == 0x6003AB6)
            {
                if (good && s.First && s.Marks.Contains(0x0B) && s.Marks.Contains(0xE3) && s.Parent != null)
                {
                    s.Parent.First = true;
                }
                return;
            }
            if (s.Token == 0x6003843)
            {
                if (good && s.First && s.Marks.Contains(0x62) && Head == null)
                {
                    BootstrapReturned = true;
                }
                return;
            }
            // Scopes of replaced or poisoned generations are dropped silently.
            if (!GenerationCurrent(s.Source))
            {
                return;
            }
            if (!good)
            {
                // Invalid scopes without a birth never took part, so their failure does not retire
                // anything.
                if (s.Valid || s.Birth != null)
                {
                    if (s.Birth != null)
                    {
                        s.Birth.Failed = true;
                    }
                    Retire(true);
                }
                return;
            }
            if (s.Source.Manager != null)
            {
                // The manager's _GameState must stay the same object for the whole generation; a
                // swap poisons it.
                object state = Raw.Get(s.Source.Manager, "_GameState");
                if (s.Source.State == null)
                {
                    s.Source.State = state;
                }
                else if (s.Source.State != state)
                {
                    Retire(true);
                    return;
                }
            }
            if (returned != null)
            {
                Scope previous = Head;
                // Head was already popped, so it is pushed back briefly so Born treats this scope
                // as the factory scope and uses the token as the factory.
                Head = s;
                try
                {
                    Born(returned, s.Token);
                }
                finally
                {
                    Head = previous;
                }
            }
            switch (s.Token)
            {
                case 0x6003807:
                    // The city ends only with mark 0x125, a finished scene load and an unchanged
                    // city; otherwise the generation is poisoned.
                    s.Source.CityEnd = s.Marks.Contains(0x125) && s.CitySceneEnd && CityCurrent(s);
                    if (!s.Source.CityEnd)
                    {
                        Retire(true);
                    }
                    break;
                case 0x6003803:
                case 0x6003809:
                case 0x600380C:
                case 0x600380D:
                    if (s.Token == 0x6003809 && s.Parent != null && s.Parent.Token == 0x6003807)
                    {
                        s.Parent.CitySceneEnd = s.Marks.Contains(0x1A8) && CityCurrent(s.Parent);
                        if (!s.Parent.CitySceneEnd)
                        {
                            Retire(true);
                        }
                    }
                    // Only top-level intents of a transition count. Two mark patterns select
                    // branches that skip the hide or exit stage, and IntentEnd needs the token's
                    // own final mark, e.g. 0x1C5 for 0x600380C.
                    if (s.Source.Kind == 4 && s.Parent == null)
                    {
                        if (s.Token == 0x600380C && s.Marks.Contains(0x178) && s.Marks.Contains(0x1AA) &&
                            s.Marks.Contains(0x1B5) && s.Marks.Contains(0x1C0) && !s.Marks.Contains(0x14F) &&
                            Raw.Static("WOW.WOWStaticLoadingScreen", "Instance") == null &&
                            Raw.Get(s.Source.State, "ActiveCityPointCultivation") == s.Argument)
                        {
                            s.Source.NoHideBranch = true;
                            s.Source.NoExitBranch = true;
                        }
                        if (s.Token == 0x600380D && s.EntryLayer == null && s.Marks.Contains(0x98) &&
                            s.Marks.Contains(0xA5) && s.Marks.Contains(0xB0) && !s.Marks.Contains(0x77) &&
                            !s.Marks.Contains(0x93))
                        {
                            s.Source.NoExitBranch = true;
                        }
                        s.Source.IntentEnd = s.Marks.Contains(s.Token == 0x6003803 ? 0xEF : s.Token == 0x6003809 ? 0x1A8 : s.Token == 0x600380C ? 0x1C5 : 0xB5);
                    }
                    break;
                case 0x600380E:
                case 0x600380F:
                    if (s.Source.Kind == 4)
                    {
                        // The exit also requires the instance to be in its loading layer and not
                        // already past the loading-screen finished callback.
                        s.Source.ExitEnd = s.Marks.Contains(s.Token == 0x600380E ? 0xED : 0xE2) &&
                            Raw.Flag(s.Instance, "DuringLoadingLayer") && !Raw.Flag(s.Instance, "WasOnLoadingScreenFinishedCallback");
                    }
                    break;
                case 0x6003A7C:
                    s.Source.ParentEnd = s.Marks.Contains(0x2B);
                    break;
                case 0x6003084:
                    // 0x6003084 and 0x6003085 may end in either order; ParentEnd is recomputed by
                    // whichever leaves last and is true only once both parts are set.
                    s.Source.ReadEnd = s.Marks.Contains(0x1C0) && s.Marks.Contains(0x1FF);
                    s.Source.ParentEnd = s.Source.ReadEnd && s.Source.DispatchEnd;
                    break;
                case 0x6003085:
                    s.Source.DispatchEnd = s.Marks.Contains(0x34);
                    s.Source.ParentEnd = s.Source.ReadEnd && s.Source.DispatchEnd;
                    break;
                case 0x6003818:
                    if (s.Parent == null && s.Marks.Contains(0x9C) && s.Marks.Contains(0xA2))
                    {
                        s.Source.ParentEnd = true;
                    }
                    break;
                case 0x6003090:
                    s.Source.ParentEnd = s.Marks.Contains(0xC0);
                    break;
                case 0x6003817:
                    if (result && s.Marks.Contains(0xBC) && s.Marks.Contains(0xF3) && s.Source.Kind == 1)
                    {
                        s.Source.ViewEnd = true;
                    }
                    break;
                case 0x600438C:
                    if (s.Marks.Contains(0xBF))
                    {
                        s.Source.ViewEnd = true;
                    }
                    break;
                case 0x6003815:
                    if (s.Marks.Contains(0xEE))
                    {
                        s.Source.LayerEnd = true;
                    }
                    break;
                case 0x60039C4:
                    if (s.Source.HideBirth != null && s.Source.HideBirth.Root == s.Instance && s.Marks.Contains(0x5F4))
                    {
                        s.Source.HideBirth.OuterEnd = true;
                    }
                    break;
                case 0x60043F2:
                    if (s.Source.HideBirth == s.Birth && s.Marks.Contains(0x68))
                    {
                        s.Birth.Completed = true;
                        s.Source.ScreenEnd = true;
                    }
                    break;
                // Sets File on the birth of the nearest enclosing 0x60042B7 scope, which that
                // scope's Leave needs before Success.
                case 0x600307C:
                    if (s.Marks.Contains(0xA7))
                    {
                        for (Scope p = s.Parent; p != null; p = p.Parent)
                        {
                            if (p.Token == 0x60042B7 && p.Birth != null)
                            {
                                p.Birth.File = true;
                                break;
                            }
                        }
                    }
                    break;
                case 0x60042B7:
                    if (s.Birth != null)
                    {
                        // Success is set before the completion check, so a single final step can
                        // both succeed and complete.
                        if (s.Marks.Contains(0x37E) && s.Birth.File)
                        {
                            s.Birth.Success = true;
                        }
                        if (!result && s.Marks.Contains(0x43A) && s.Birth.LastPC == 3 && s.Birth.Success)
                        {
                            s.Birth.Completed = true;
                        }
                        // A step must leave $PC between 1 and 3. The first step (LastPC 0) also
                        // records the root's Data for the iterator check in EnterNative.
                        if (result)
                        {
                            if (s.Birth.LastPC == 0)
                            {
                                s.Birth.Data = Raw.Get(s.Birth.Root, "Data");
                            }
                            s.Birth.LastPC = (int)Raw.Get(s.Instance, "$PC");
                            if (s.Birth.LastPC < 1 || s.Birth.LastPC > 3)
                            {
                                s.Birth.Failed = true;
                            }
                        }
                        else if (!s.Birth.Completed)
                        {
                            s.Birth.Failed = true;
                            Retire(true);
                        }
                    }
                    break;
                case 0x60042C3:
                    if (s.Birth != null)
                    {
                        // Finishes only with mark 0x2C8 and a safety count below 10. InnerEnd is
                        // set only when the parent birth is the generation's load birth.
                        if (!result && s.Marks.Contains(0x2C8) && (int)Raw.Get(s.Instance, "<safetyCount>__0") < 10)
                        {
                            s.Birth.Completed = true;
                            s.Source.InnerEnd = s.Birth.Parent == s.Source.LoadBirth;
                        }
                        else if (result)
                        {
                            s.Birth.LastPC = (int)Raw.Get(s.Instance, "$PC");
                        }
                        else
                        {
                            s.Birth.Failed = true;
                            Retire(true);
                        }
                    }
                    break;
                case 0x60042BD:
                    if (s.Birth != null)
                    {
                        // Completes the load only for the generation's own load birth, after
                        // OwnRootEnd and a child birth that completed without failing.
                        if (!result && s.Marks.Contains(0x1DD) && s.Source.LoadBirth == s.Birth && s.Birth.OwnRootEnd &&
                            s.Birth.Child != null && s.Birth.Child.Completed && !s.Birth.Child.Failed)
                        {
                            s.Birth.Completed = true;
                            s.Source.LoadEnd = true;
                        }
                        else if (result)
                        {
                            s.Birth.LastPC = (int)Raw.Get(s.Instance, "$PC");
                        }
                        else
                        {
                            s.Birth.Failed = true;
                            Retire(true);
                        }
                    }
                    break;
            }
            // Runs after every successful leave so a completed transition is snapshotted as soon
            // as the stack empties.
            CaptureTransition(s.Source);
        }

        internal static void Disposed(object value)
        {
            Birth b;
            // Disposing any tracked object of the current generation before it completes fails it
            // and poisons the generation.
            if (births.TryGetValue(value, out b) && GenerationCurrent(b.Source) && !b.Completed)
            {
                b.Failed = true;
                Retire(true);
            }
        }

        /// <summary>
        /// Runs only on the game thread with no scope open once Plugin.Installed is set. It decides
        /// completion per kind, then checks or grants admission and pumps the bridge.
        /// </summary>
        internal static void Frame()
        {
            if (!Plugin.OnThread || Head != null || !Plugin.Installed)
            {
                return;
            }
            Source s = Active;
            if (!GenerationCurrent(s))
            {
                return;
            }
            bool loadComplete = s.ScreenEnd && s.HideBirth != null && s.HideBirth.Completed && s.HideBirth.OuterEnd;
            // Kind 1 needs every stage including the city. Kind 2 needs the city only if one was
            // entered, plus inner and load ends. Both need the hide birth finished.
            bool complete = s.Kind == 1 ? s.ParentEnd && s.NewEnd && s.ViewEnd && s.CityEnd && s.LayerEnd && s.DelayedEnd && loadComplete :
                s.Kind == 2 ? s.ParentEnd && s.InnerEnd && s.LoadEnd && s.ViewEnd && (s.FirstCity == null || s.CityEnd) && s.LayerEnd && s.DelayedEnd && loadComplete : false;
            // The first city is re-validated every frame, so a change after its scope ended still
            // blocks admission.
            if (s.FirstCity != null && !CityCurrent(s.FirstCity))
            {
                complete = false;
            }
            if (s.Kind == 3)
            {
                // Kind 3 replaces the result above: it needs ParentEnd, at least one child, and
                // every save birth completed without failure.
                complete = s.ParentEnd && s.Children.Count > 0;
                foreach (Birth b in s.Children)
                {
                    if (b.Factory == 0x600308E && (!b.Completed || b.Failed))
                    {
                        complete = false;
                    }
                }
            }
            if (s.Kind == 4)
            {
                complete = TransitionComplete(s) && s.TransitionWorld != null;
            }
            World w = World.Take();
            // While admitted, a different world poisons the generation. The same world with a new
            // GameTime invalidates the bridge session and replaces the snapshot.
            if (Admitted)
            {
                if (!AdmittedWorld.Same(w))
                {
                    Retire(true);
                }
                else if (AdmittedWorld.GameTime != w.GameTime)
                {
                    Plugin.Bridge.InvalidateSession();
                    AdmittedWorld = w;
                }
            }
            else if (!s.AdmissionAttempted && complete && w != null && (s.Manager == null || s.Manager == w.Manager) &&
                (s.State == null || s.State == w.State) && (s.Serialization == null || s.Serialization == w.Serialization) &&
                (s.Kind != 3 || (s.Previous != null && s.Previous.Same(w))) && (s.Kind != 4 || s.TransitionWorld.Same(w)))
            {
                s.AdmissionAttempted = true;
                // A failed contract check or a refused TryMarkReady for the current Epoch poisons
                // the generation instead of admitting it.
                if (!NativeContract.Intact() || !Plugin.Bridge.TryMarkReady(Epoch))
                {
                    Retire(true);
                }
                else
                {
                    AdmittedWorld = w;
                    Admitted = true;
                }
            }
            // Pumping happens whether or not anything was admitted this frame.
            if (Plugin.Bridge.NeedsPump)
            {
                Plugin.Bridge.Pump();
            }
        }
    }
}
