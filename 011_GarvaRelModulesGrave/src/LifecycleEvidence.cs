/*
 * Classifies play mode, checks energy, money and durability values against fixed bounds, and
 * tracks a stack of hooked calls to decide when a session has reached play. GraveRules holds
 * stateless checks that either return a value or throw ArgumentException. Lifecycle keeps a linked
 * stack of Frame records through Enter and Leave. Each Frame belongs to a Wave, which is one
 * session start, and may also belong to a SaveRun. Objects registered with Born later rejoin the
 * wave that created them, and Ready combines the flags that clean exits from Leave have set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GarvaRel.Modules.Grave
{
    public static class GraveRules
    {
        /// <summary>
        /// The Unknown test runs first, so a foreign schema with network flags set still yields
        /// Unknown. SinglePlayer needs exactly one player and a proof age from 0 to 1000 inclusive:
        /// one player with proofAge 1001 gives Unknown, and two players give Online.
        /// </summary>
        public static Access.PlayMode Mode(bool schema, bool foreign, bool network, bool server, bool client,
            bool debugMultiplayer, bool started, bool loading, bool ownPlayer, int players, long proofAge)
        {
            if (!schema || foreign) return Access.PlayMode.Unknown;
            if (network || server || client || debugMultiplayer || players > 1) return Access.PlayMode.Online;
            return started && !loading && ownPlayer && players == 1 && proofAge >= 0 && proofAge <= 1000
                ? Access.PlayMode.SinglePlayer : Access.PlayMode.Unknown;
        }
        /// <summary>
        /// Current may exceed maximum by up to 0.01, so 100.005 against 100 passes. On success it
        /// returns maximum unchanged.
        /// </summary>
        public static float Full(float current, float maximum)
        {
            if (!Finite(current) || !Finite(maximum) || maximum <= 0 || maximum > 10000
                || current < 0 || current > maximum + 0.01f)
                throw new ArgumentException("Energie oder Maximalwert noch nicht bestätigt.");
            return maximum;
        }
        /// <summary>
        /// Full is called only for its validation. The result never falls below current: current 40
        /// with requested 30 returns 40, and requested 55 returns 55. Requested is only bounded to
        /// ±10000 here.
        /// </summary>
        public static float Filter(float current, float maximum, float requested)
        {
            Full(current, maximum);
            if (!Finite(requested) || requested < -10000 || requested > 10000)
                throw new ArgumentException("Unplausible Energieänderung.");
            return requested < current ? current : requested;
        }
        /// <summary>
        /// Both age bounds are inclusive, so 3000 passes and 3001 fails.
        /// </summary>
        public static bool Lease(bool active, long age) { return active && age >= 0 && age <= 3000; }
        /// <summary>
        /// Own player and durable are both required. Either the toolbelt pair or the inventory pair
        /// must also hold.
        /// </summary>
        public static bool OwnEquipped(bool ownPlayer, bool directlyInToolbelt, bool toolbeltEquipment,
            bool directlyInInventory, bool equippedFlag, bool durable)
        {
            return ownPlayer && durable && ((directlyInToolbelt && toolbeltEquipment) || (directlyInInventory && equippedFlag));
        }
        /// <summary>
        /// After the bounds check, a positive delta with a positive modifier becomes 0, and every
        /// other combination returns deltaTime unchanged. Examples: (0.5, 1) gives 0, (0.5, -1)
        /// gives 0.5 and (-2, 1) gives -2.
        /// </summary>
        public static float DurabilityDelta(float deltaTime, float parentModifier)
        {
            if (!Finite(deltaTime) || !Finite(parentModifier) || Math.Abs(deltaTime) > 10000000
                || Math.Abs(parentModifier) > 10000)
                throw new ArgumentException("Haltbarkeitsaufruf nicht plausibel.");
            return deltaTime > 0 && parentModifier > 0 ? 0f : deltaTime;
        }
        /// <summary>
        /// Tolerance 0.01 in either direction.
        /// </summary>
        public static bool Confirmed(float actual, float target) { return Finite(actual) && Finite(target) && Math.Abs(actual - target) <= 0.01f; }
        /// <summary>
        /// The amount must be a whole number from 0 to 1000, and the operation name is matched
        /// exactly and case-sensitively. The sum is computed in double and cast only after the
        /// range check. Current 9500 with Add 600 gives 10100 and throws, and Subtract 600 from 500
        /// gives -100 and throws.
        /// </summary>
        public static float MoneyTarget(float current, string operation, double amount)
        {
            if (!Finite(current) || current < 0 || current > 10000) throw new ArgumentException("Geldstand nicht plausibel.");
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0 || amount > 1000 || amount != Math.Truncate(amount))
                throw new ArgumentException("Ganze Geldbeträge von 0 bis 1.000 verwenden.");
            double value;
            switch (operation)
            {
                case "Add": value = current + amount; break;
                case "Subtract": value = current - amount; break;
                case "Set": value = amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (value < 0 || value > 10000) throw new ArgumentException("Ergebnis muss zwischen 0 und 10.000 liegen.");
            return (float)value;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Exact ordinal comparison against one assembly name and three full type names.
        /// </summary>
        public static bool KnownLoaderPatch(string assembly, string type)
        {
            return assembly == "BepInEx.Preloader" && (type == "BepInEx.Preloader.RuntimeFixes.UnityPatches"
                || type == "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix"
                || type == "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix");
        }
    }

    /// <summary>
    /// Epoch is copied from Lifecycle.Epoch when the wave is created, and Pure compares the two.
    /// Parents collects the frames attached while the wave is not Complete. Saves holds only the
    /// SaveRuns whose arguments matched.
    /// </summary>
    internal sealed class Wave
    {
        internal long Epoch;
        internal bool Bad, New, File, Loaded, Restored, Playing, Spawned, Local, Writer, Info, Complete;
        internal object Game, Menu, Save, Slot, Player, LocalPlayer;
        internal readonly List<Frame> Parents = new List<Frame>();
        internal readonly List<SaveRun> Saves = new List<SaveRun>();
        internal int Pending;
    }
    /// <summary>
    /// Mark sets Info and Data, Leave sets End, and an error, bad arguments or a failed frame in
    /// Parents set Failed.
    /// </summary>
    internal sealed class SaveRun
    {
        internal Wave Wave;
        internal object Save, Slot;
        internal bool Failed, Info, Data, End;
        internal readonly List<Frame> Parents = new List<Frame>();
        internal int Pending;
    }
    /// <summary>
    /// Parent is the previous Head. Leave treats a frame as failed when Normal is false, so the
    /// caller must set Normal before leaving.
    /// </summary>
    internal sealed class Frame
    {
        internal Wave Wave; internal SaveRun Save; internal Frame Parent;
        internal int Token; internal object Owner;
        internal bool Normal, Closed, Detached, LocalSpawn;
        internal int Mark;
    }
    /// <summary>
    /// Snapshot of the head frame's context, replayed by Enter or Callback.
    /// </summary>
    internal sealed class Birth { internal Wave Wave; internal SaveRun Save; internal Frame Parent; internal int Token; }
    internal sealed class Lifecycle
    {
        /// <summary>
        /// Active is the newest wave. Head is the top of the frame stack, or null when nothing is
        /// open.
        /// </summary>
        internal Wave Active;
        internal Frame Head;
        /// <summary>
        /// Epoch rises once per new wave. ActionEpoch rises on each wave start, save start or
        /// failure of the active wave, and Retired is invoked at each of those points.
        /// </summary>
        internal long Epoch, ActionEpoch;
        internal bool Boot;
        internal Action Retired;
        internal bool DispatchClear { get { return Head == null; } }
        /// <summary>
        /// Walks from Head to the root and requires every open frame to belong to w without being
        /// detached. An empty stack yields true.
        /// </summary>
        internal bool CurrentSubtree(Wave w)
        {
            for (Frame f = Head; f != null; f = f.Parent)
                if (!ReferenceEquals(f.Wave, w) || f.Detached) return false;
            return true;
        }
        /// <summary>
        /// A wave stops being pure once it fails or a newer wave replaces Active.
        /// </summary>
        internal bool Pure(Wave w) { return w != null && ReferenceEquals(w, Active) && !w.Bad && w.Epoch == Epoch; }
        internal void Fail(Wave w)
        {
            if (w == null) return;
            w.Bad = true;
            if (ReferenceEquals(Active, w)) { ActionEpoch++; if (Retired != null) Retired(); }
        }
        /// <summary>
        /// A frame inherits wave and save from Head by default. Two tokens start a new wave, which
        /// replaces Active and drops the inherited save. Otherwise an owner with a recorded birth
        /// takes that birth's context. Two tokens opened on an empty stack may reattach to Active,
        /// but only when the owner or arguments match the current game instance.
        /// </summary>
        internal Frame Enter(int token, object owner, object[] args)
        {
            Wave wave = Head == null ? null : Head.Wave;
            SaveRun save = Head == null ? null : Head.Save;
            if (token == 100667763 || token == 100667764)
            {
                Wave next = new Wave { Epoch = ++Epoch, New = token == 100667763,
                    File = token == 100667764, Menu = owner, Game = MainGame.me };
                wave = next; Active = wave; ActionEpoch++; save = null;
                if (Retired != null) Retired();
            }
            else
            {
                Birth birth;
                if (owner != null && births.TryGetValue(owner, out birth)) { wave = birth.Wave; save = birth.Save; }
                else if (token == 100670422 && Head == null)
                    wave = Active != null && owner == Active.Game && owner == (object)MainGame.me ? Active : null;
                else if (token == 100670584 && Head == null && Active != null && Active.Game == (object)MainGame.me
                    && args.Length == 3 && args[1] == Active.Save)
                    wave = Active;
            }
            // A root frame is never detached. A nested frame is detached whenever its wave differs
            // from its parent's.
            Frame frame = new Frame { Token = token, Owner = owner, Wave = wave, Save = save, Parent = Head,
                Detached = Head != null && !ReferenceEquals(wave, Head.Wave) };
            Head = frame;
            // This flag is set only when the first argument is boolean true and the parent carries
            // one specific token. Leave later reads it from a child frame's Parent.
            if (token == 100669421) frame.LocalSpawn = args.Length > 0 && args[0] is bool
                && (bool)args[0] && Head.Parent != null && Head.Parent.Token == 100667772;
            // This token never joins Parents, so ParentsNormal ignores it.
            if (wave != null && !wave.Complete && token != 100670422) wave.Parents.Add(frame);
            if (token == 100670584 && Pure(wave))
            {
                bool newGame = wave.New && !wave.Complete;
                // A new, incomplete wave accepts a null slot or its own slot. Any other wave needs
                // a slot matching both wave.Slot and the game's save_slot field. A mismatched run
                // is still attached to the frame but is marked Failed and kept out of wave.Saves.
                bool good = args.Length == 3 && args[1] == wave.Save
                    && (newGame ? (args[0] == null || args[0] == wave.Slot)
                    : args[0] == wave.Slot
                    && args[0] == Raw.Field(MainGame.me, "save_slot"));
                save = new SaveRun { Wave = wave, Save = args[1],
                    Slot = args[0], Failed = !good };
                frame.Save = save;
                if (good) wave.Saves.Add(save);
                // Every ancestor in the same wave becomes a save parent, so a failure anywhere up
                // that chain fails the save.
                for (Frame p = frame; p != null && ReferenceEquals(p.Wave, wave); p = p.Parent) save.Parents.Add(p);
                ActionEpoch++; if (Retired != null) Retired();
            }
            // Frames opened beneath an existing save join it here. Contains prevents a second
            // entry for a frame the loop above already added.
            if (frame.Save != null && !frame.Save.Parents.Contains(frame)) frame.Save.Parents.Add(frame);
            return frame;
        }
        /// <summary>
        /// Remove precedes Add because ConditionalWeakTable.Add throws on an existing key. The weak
        /// key lets an entry disappear once its owner is collected.
        /// </summary>
        internal void Born(object owner, int token)
        {
            if (owner == null || Head == null) return;
            births.Remove(owner);
            births.Add(owner, new Birth { Wave = Head.Wave, Save = Head.Save, Parent = Head, Token = token });
        }
        internal Birth Capture()
        {
            return Head == null ? null : new Birth { Wave = Head.Wave, Save = Head.Save, Parent = Head, Token = Head.Token };
        }
        /// <summary>
        /// A callback frame always has token -1 and is always detached, so CurrentSubtree is false
        /// while it is open. A null birth gives a frame with no wave or save.
        /// </summary>
        internal Frame Callback(Birth b)
        {
            Frame frame = new Frame { Token = -1, Wave = b == null ? null : b.Wave,
                Save = b == null ? null : b.Save, Parent = Head, Detached = true };
            Head = frame;
            if (frame.Wave != null) frame.Wave.Parents.Add(frame);
            if (frame.Save != null) frame.Save.Parents.Add(frame);
            return frame;
        }
        /// <summary>
        /// Head.Mark is also read on exit: Leave requires marks 3, 4, 5 or 6 for certain tokens.
        /// Marks 1, 2 and -1 set save flags immediately.
        /// </summary>
        internal void Mark(int mark)
        {
            if (Head == null) return;
            Head.Mark = mark;
            Wave wave = Head.Wave;
            if (wave == null) return;
            if (mark == 1 && Head.Save != null) Head.Save.Info = true;
            if (mark == 2 && Head.Save != null) Head.Save.Data = true;
            if (mark == -1 && Head.Save != null) Head.Save.Failed = true;
            if (mark == 7 && Head.Token == 100670766 && wave.New && wave.Save == null)
                wave.Save = Raw.Field(MainGame.me, "save");
        }
        /// <summary>
        /// An error, a frame that is not Normal, or a frame that is not Head counts as failure.
        /// Every SaveRun containing the frame fails, and the whole wave fails only when no save was
        /// involved. Head pops only when f is the head.
        /// </summary>
        internal void Leave(Frame f, Exception error)
        {
            if (f == null) return;
            bool current = ReferenceEquals(Head, f);
            if (error != null || !f.Normal || !current)
            {
                bool used = f.Save != null;
                if (f.Wave != null) foreach (SaveRun r in f.Wave.Saves)
                    if (r.Parents.Contains(f)) { r.Failed = true; used = true; }
                if (!used) Fail(f.Wave);
                if (f.Save != null) f.Save.Failed = true;
            }
            f.Closed = true; if (current) Head = f.Parent;
            // Boot is set here before the Pure check, so it holds even when the wave has been
            // replaced.
            if (error == null && f.Normal && current && f.Token == 100670417) Boot = true;
            // The wave flags below change only on a clean exit from the top frame of a pure wave.
            if (error != null || !f.Normal || !current || !Pure(f.Wave)) return;
            Wave wave = f.Wave;
            switch (f.Token)
            {
                case 100670417: Boot = true; break;
                case 100670766: break;
                // Some tokens need the matching Mark recorded during the call. Slot and save are
                // then read through Raw from the owner or the game instance.
                case 100670625: if (f.Mark == 3) { wave.Loaded = true;
                        wave.Slot = Raw.Field(f.Owner, "slot"); wave.Save = Raw.Field(wave.Slot, "linked_save"); }
                    break;
                case 100667795: wave.Slot = Raw.Field(MainGame.me, "save_slot"); break;
                case 100667797: if (f.Mark == 4) wave.Save = Raw.Field(MainGame.me, "save"); break;
                case 100670860: if (f.Mark == 5) wave.Restored = true; break;
                // The local player comes from a frame whose parent was entered with LocalSpawn
                // set.
                case 100669420: if (f.Parent != null && f.Parent.LocalSpawn) { wave.Local = true;
                        wave.LocalPlayer = f.Owner; wave.Player = Raw.Field(f.Owner, "_wgo"); }
                    break;
                case 100669421: if (f.Mark == 6 && f.LocalSpawn) wave.Spawned = true; break;
                case 100667782: wave.Playing = true; break;
                case 100670631: if (f.Save != null) f.Save.End = true; break;
            }
        }
        /// <summary>
        /// A single frame that is still open or not normal blocks readiness.
        /// </summary>
        internal bool ParentsNormal(Wave w)
        {
            foreach (Frame f in w.Parents) if (!f.Closed || !f.Normal) return false;
            return true;
        }
        internal bool SaveNormal(SaveRun s)
        {
            // The save object must be the same reference as the wave's save, and the checks on
            // Info, Data and End require all three save steps to have been marked.
            if (s.Failed || !s.Info || !s.Data || !s.End || !ReferenceEquals(s.Save, s.Wave.Save)) return false;
            foreach (Frame f in s.Parents) if (!f.Closed || !f.Normal) return false;
            return true;
        }
        /// <summary>
        /// Pure, Boot, Restored, Spawned, Local, Playing and a known save are all required. A new
        /// wave then needs a normal SaveRun for wave.Save, and any other wave needs both File and
        /// Loaded. Finally the latest SaveRun, if there is one, must itself be normal.
        /// </summary>
        internal bool Ready(Wave w)
        {
            if (!Pure(w) || !Boot || (!w.Complete && !ParentsNormal(w)) || !w.Restored || !w.Spawned
                || !w.Local || !w.Playing || w.Save == null) return false;
            if (w.New && !w.Complete)
            {
                bool found = false;
                foreach (SaveRun s in w.Saves) if (ReferenceEquals(s.Save, w.Save) && SaveNormal(s)) found = true;
                if (!found) return false;
            }
            else if (!w.New && (!w.File || !w.Loaded)) return false;
            return w.Saves.Count == 0 || SaveNormal(w.Saves[w.Saves.Count - 1]);
        }
        private readonly ConditionalWeakTable<object, Birth> births = new ConditionalWeakTable<object, Birth>();
    }
}
