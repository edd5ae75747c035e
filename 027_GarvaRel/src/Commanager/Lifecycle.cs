/*
 * Tracks one game load at a time as a wave by watching hooked methods enter, mark offsets and
 * leave, each named by a numeric id. Enter pushes a Scope onto a stack linked through Parent, and
 * Leave pops it. Register records iterators returned by certain methods, so later calls on those
 * iterators join the wave that made them. Stage flags on the Wave and on any SaveClaim change only
 * while the wave stays pure, and any surprise calls Retire, which poisons it. Once the stack is
 * empty, Pump publishes a World when every load flag holds, and closes a save claim once its flags
 * are complete.
 */
using System;

namespace GarvaRel.Commanager
{
    internal static class Lifecycle
    {
        /// <summary>
        /// One load attempt. Its boolean fields start false and are raised by Enter, Mark, Writer
        /// and Leave as stages finish; Poison is only ever set, never cleared.
        /// </summary>
        internal sealed class Wave
        {
            /// <summary>
            /// Nonce comes from the static counter, so each wave has its own number in diagnostics.
            /// New is true only for waves begun by id 720.
            /// </summary>
            internal readonly long Nonce; internal readonly object Menu; internal readonly bool New;
            internal bool Poison, Outer, SceneOffered, LoadNormal, DataFresh, AwakeNormal,
                         ResearchNormal, IndexWrite, IndexNormal, Ready;
            internal string Scene; internal GameManager Manager; internal ResearchManager Research;
            internal object Save; internal int Active;
            internal Wave(long n, object menu, bool fresh) { Nonce=n; Menu=menu; New=fresh; }
        }
        /// <summary>
        /// An iterator returned by one of the factory ids accepted in Register, stored in births
        /// under that iterator object.
        /// </summary>
        internal sealed class Birth
        {
            internal readonly int Factory; internal readonly object Inner, Owner; internal readonly Wave Wave;
            internal bool Ended; internal SaveClaim Saving;
            internal Birth(int f, object inner, object owner, Wave w) { Factory=f; Inner=inner; Owner=owner; Wave=w; }
        }
        /// <summary>
        /// A save in progress, opened when a 1128 iterator is entered at state 0. Version keeps the
        /// static Version from opening time, so Pump can tell whether anything bumped it since.
        /// </summary>
        internal sealed class SaveClaim
        {
            internal readonly Wave Wave; internal readonly object Iterator, Owner; internal readonly long Version;
            internal bool Failed, Snapshot, Write, Normal, IndexWrite, IndexNormal;
            internal SaveClaim(Wave w, object iterator, object owner, long v)
                { Wave=w; Iterator=iterator; Owner=owner; Version=v; }
        }
        internal sealed class Scope
        {
            internal readonly int Id; internal readonly object[] Args; internal readonly object Instance;
            internal readonly Scope Parent; internal readonly Wave Wave; internal readonly Birth Birth;
            /// <summary>
            /// State is -99 when the scope has no Birth, otherwise the Raw.PC value of the instance
            /// at entry; later checks compare it with 0 and 1.
            /// </summary>
            internal readonly int State; internal SaveClaim Save;
            internal readonly System.Collections.Generic.HashSet<int> Marks = new System.Collections.Generic.HashSet<int>();
            internal bool Ended, RewardStore;
            internal Scope(int id, object i, object[] args, Scope parent, Wave wave, Birth birth)
            { Id=id; Args=args; Instance=i; Parent=parent; Wave=wave; Birth=birth; State=birth==null?-99:Raw.PC(i); }
        }
        internal static Wave Current; internal static Scope Head;
        /// <summary>
        /// Version rises on each Retire and CancelActions, so a claim whose Version differs has
        /// been overtaken.
        /// </summary>
        internal static SaveClaim Saving; internal static long Version, SerialFloor;
        static readonly System.Collections.Generic.Dictionary<object, Birth> births =
            new System.Collections.Generic.Dictionary<object, Birth>();
        static long nonce;

        /// <summary>
        /// A wave counts only on the plugin thread, while it is still Current and not poisoned; a
        /// replaced wave fails even if it was never poisoned.
        /// </summary>
        internal static bool Pure(Wave w) { return Plugin.OnThread && w != null && ReferenceEquals(w, Current) && !w.Poison; }
        /// <summary>
        /// Writes also needs no open save claim, whereas Identity still holds during a save.
        /// </summary>
        internal static bool Writes { get { return Current != null && Current.Ready && !Current.Poison && Saving == null; } }
        internal static bool Identity { get { return Current != null && Current.Ready && !Current.Poison; } }

        /// <summary>
        /// Current and births are left in place. The poisoned wave stays until the next 717 or 720
        /// replaces it, and Pure rejects it until then.
        /// </summary>
        internal static void Retire()
        {
            if (Current != null) Current.Poison = true;
            Version++; Saving = null; Plugin.Suspend(); Projects.Clear();
        }
        internal static void Retire(string reason) { Retire(); Observe(reason, Current, -1); }
        /// <summary>
        /// Bumping Version stops any open claim from passing Pump's Version check; WorkSerial at
        /// this moment becomes the floor.
        /// </summary>
        internal static void CancelActions() { Version++; SerialFloor = Plugin.WorkSerial; }

        internal static bool Inside(int id)
        {
            // Searches the whole stack from Head down, so a match can lie several frames below the
            // top.
            for (var s = Head; s != null; s = s.Parent) if (s.Id == id && Pure(s.Wave)) return true;
            return false;
        }
        internal static Scope Parent(int id)
        {
            for (var s = Head; s != null; s = s.Parent)
                if (s.Id == id && Pure(s.Wave)) return s;
            return null;
        }

        internal static Scope Enter(int id, object instance, object[] args)
        {
            // Ids 717 and 720 start a fresh wave: the old one is poisoned, all births are dropped
            // and the nonce advances, so iterators from earlier waves no longer match.
            if (id == 717 || id == 720) { Retire("retired:begin"); births.Clear();
                Current = new Wave(nonce += 1, instance, id == 720); Observe("wave-begin", Current, -1); }
            bool iterator = id == 1128 || id == 1154 || id == 1160 || id == 1116 || id == 968 ||
                id == 1106 || id == 971 || id == 1109 || id == 1131;
            Birth b = null;
            // A birth from a wave that is no longer pure is treated as unknown, so its iterator's
            // scope gets a null wave.
            if (iterator && instance != null && births.TryGetValue(instance, out b) && !Pure(b.Wave)) b = null;
            // A wave-begin id takes the new Current, an iterator takes its birth's wave or null,
            // and anything else inherits from the scope below or, on an empty stack, from Current.
            Wave wave = id == 717 || id == 720 ? Current :
                (iterator ? (b == null ? null : b.Wave) : (Head != null ? Head.Wave : Current));
            var s = new Scope(id, instance, args, Head, wave, b);
            s.Save = Head == null ? null : Head.Save; Head = s;
            if (wave != null) wave.Active++;
            if (id == 579)
            {
                // Id 579 is accepted only after Scene offered a scene to a pure wave. Otherwise
                // the push is undone and null is returned, which Register, Writer and Leave
                // ignore.
                if (!Pure(wave) || !wave.SceneOffered)
                {
                    if (wave != null) wave.Active--;
                    Head = s.Parent;
                    if (Pure(wave)) Retire("retired:enter-243-scene");
                    return null;
                }
                // The first 579 instance becomes the wave's Manager; a different instance later
                // poisons the wave.
                if (wave.Manager != null && !ReferenceEquals(wave.Manager, instance))
                    Retire("retired:enter-243-manager");
                else wave.Manager = (GameManager)instance;
            }
            if (id == 704 && Current != null) Retire("retired:menu");
            if (id == 1136) Retire("retired:load");
            if (id == 1128 && b != null) {
                // Only an entry at state 0 opens a claim, after CancelActions, so the claim
                // records the bumped Version. Later entries reuse the claim stored on the birth.
                if (s.State == 0) { CancelActions(); Saving = new SaveClaim(wave, instance, b.Owner, Version); b.Saving = Saving; }
                s.Save = b.Saving;
            }
            if (id == 1116 && b != null) s.Save = b.Saving;
            return s;
        }

        internal static void Register(Scope s, object result)
        {
            if (s == null || !Pure(s.Wave) || result == null) return;
            int f = s.Id;
            if (f != 718 && f != 721 && f != 628 && f != 632 && f != 406 && f != 611) return;
            // The result must be an IEnumerator whose Raw.Owner is the calling instance and whose
            // Raw.PC is 0; anything else poisons the wave.
            if (!(result is System.Collections.IEnumerator) || Raw.Owner(result) != s.Instance || Raw.PC(result) != 0)
                { Retire("retired:register-result"); return; }
            // For example, a 718 result must come from the wave's Menu object while a 717 scope is
            // still on the stack.
            if ((f == 718 || f == 721) && (!ReferenceEquals(s.Instance, s.Wave.Menu) ||
                !Inside(f == 718 ? 717 : 720))) { Retire("retired:register-parent"); return; }
            var b = new Birth(f, result, s.Instance, s.Wave);
            if (f == 628) b.Saving = s.Save;
            // A repeated iterator object poisons the wave and keeps the existing entry.
            if (births.ContainsKey(result)) { Retire("retired:register-duplicate"); return; }
            births.Add(result, b);
        }
        internal static void Forget(object inner) { births.Remove(inner); }
        internal static Birth Born(object inner) { Birth b; return births.TryGetValue(inner, out b) ? b : null; }

        internal static void Scene(string scene)
        {
            var s = Head;
            // Only a 1154 or 1160 iterator on top of the stack, entered at state 1, may offer a
            // scene; any other source, or an empty name, poisons the wave.
            if (s == null || !Pure(s.Wave) || s.Birth == null ||
                (s.Id != 1154 && s.Id != 1160) || s.State != 1 || String.IsNullOrEmpty(scene))
                { Retire("retired:scene-source"); return; }
            s.Wave.SceneOffered = true; s.Wave.Scene = scene;
        }
        internal static void Mark(int id, int offset)
        {
            // Offsets are recorded even for an impure wave, but flags change only for a pure one.
            var s = Head; if (s == null || s.Id != id) return; s.Marks.Add(offset);
            if (!Pure(s.Wave)) return;
            if ((id == 622 && offset == 2429) || (id == 625 && offset == 67))
                { Retire("retired:load-marker"); return; }
            // DataFresh is judged at offset 62, and only if offset 57 was seen earlier in the same
            // scope.
            if (id == 625 && offset == 62 && s.Marks.Contains(57))
                s.Wave.DataFresh = Raw.Get(s.Instance, "saveData") != null;
            if (id == 1128 && s.Save != null) {
                // A failure at 3346 or 3523 also blocks a later snapshot at 3365.
                if (offset == 3346 || offset == 3523) s.Save.Failed = true;
                if (offset == 3365 && !s.Save.Failed) s.Save.Snapshot = true;
            }
            if (id == 768) { var p = s.Parent; if (p != null && p.Id == 1128) s.Save = p.Save; }
        }
        internal static void Writer(Scope s, object[] args, bool success)
        {
            var owner = s == null ? null : s.Parent;
            // The first argument is compared with a path field; the second must be a non-empty
            // string, or the call is ignored.
            if (owner == null || !Pure(s.Wave) || args.Length != 2 || !(args[0] is string) ||
                !(args[1] is string) || String.IsNullOrEmpty((string)args[1])) return;
            if (owner.Id == 1128)
            {
                var c = owner.Save;
                // A save-file write counts only for the open claim after a snapshot. A later false
                // result overwrites an earlier true one.
                if (c != null && ReferenceEquals(c, Saving) && c.Snapshot && !c.Failed &&
                    (string)args[0] == (string)Raw.Get(c.Owner, "filepath")) c.Write = success;
            }
            else if (owner.Id == 1116 && owner.Birth != null &&
                     (string)args[0] == (string)Raw.Get(owner.Birth.Owner, "savepath"))
            {
                owner.Wave.IndexWrite = success;
                if (owner.Birth.Saving != null && ReferenceEquals(owner.Birth.Saving, Saving))
                    owner.Birth.Saving.IndexWrite = success;
            }
        }

        internal static void Leave(Scope s, object result, Exception error)
        {
            // A second Leave for the same scope does nothing.
            if (s == null || s.Ended) return; s.Ended = true;
            // Leaving any scope but the top one poisons a pure wave and leaves the stack
            // unchanged.
            if (!ReferenceEquals(Head, s)) { if (Pure(s.Wave)) Retire("retired:leave-order"); return; }
            Head = s.Parent; if (s.Wave != null) s.Wave.Active--;
            if (!Pure(s.Wave)) return;
            // An error inside a save fails the claim and cancels actions without poisoning the
            // wave; any other error retires it.
            if (error != null) { if (s.Save != null) { s.Save.Failed = true; CancelActions(); } else Retire("retired:original-error"); return; }
            if (s.Id == 717 || s.Id == 720) s.Wave.Outer = true;
            // The birth counts as ended only if the call started at state 1 after a scene was
            // offered and returned false.
            if (s.Id == 1154 || s.Id == 1160) { if (s.State == 1 && s.Wave.SceneOffered && result is bool && !(bool)result) s.Birth.Ended = true; }
            if (s.Id == 579) s.Wave.AwakeNormal = true;
            if (s.Id == 599)
            {
                if (s.Wave.Research != null && !ReferenceEquals(s.Wave.Research, s.Instance))
                    Retire("retired:research-owner");
                else { s.Wave.Research = (ResearchManager)s.Instance; s.Wave.ResearchNormal = true; }
            }
            if (s.Id == 622)
            {
                // The loader must run inside 579 and be the manager's _saveManager. Load is normal
                // for a new wave with no saveData, or after fresh data with offset 2424 marked.
                if (!Inside(579) || s.Wave.Manager == null ||
                    !ReferenceEquals(s.Instance, Raw.Get(s.Wave.Manager, "_saveManager")))
                    Retire("retired:load-owner");
                else { s.Wave.Save = s.Instance; if ((s.Wave.New && Raw.Get(s.Instance, "saveData") == null) ||
                        (s.Wave.DataFresh && s.Marks.Contains(2424))) s.Wave.LoadNormal = true; }
            }
            // Index completion needs entry at state 1, Raw.PC of 2 on exit, and offset 180 passed
            // without 185.
            if (s.Id == 1116 && s.State == 1 && s.Birth != null && Raw.PC(s.Instance) == 2 &&
                s.Marks.Contains(180) && !s.Marks.Contains(185)) {
                s.Wave.IndexNormal = true; if (s.Birth.Saving != null && ReferenceEquals(s.Birth.Saving, Saving)) s.Birth.Saving.IndexNormal = true;
            }
            if (s.Id == 1128 && s.Save != null && s.State == 1 && Raw.PC(s.Instance) == 2 &&
                s.Marks.Contains(3518) && s.Save.Snapshot && s.Save.Write && !s.Save.Failed)
                s.Save.Normal = true;
            if (s.Id == 968 || s.Id == 1106 || s.Id == 971 || s.Id == 1109)
                { if (s.Birth != null && Raw.PC(s.Instance) == -1) births.Remove(s.Instance); }
            // Leaving 1131 before the claim is Normal fails it, so Pump never closes it; it stays
            // in Saving until Retire or a new claim.
            if (s.Id == 1131 && s.Birth != null && s.Birth.Saving != null && !s.Birth.Saving.Normal)
                s.Birth.Saving.Failed = true;
        }

        internal static void ObserveBlocked() { Observe("blocked-head", Current, -1); }

        static void Observe(string stage, Wave w, int generator)
        {
            var d = Plugin.Diagnostics;
            // Flags pack into bits in declaration order, from New at 1 to Ready at 1024; a new,
            // poisoned wave reports 1|2 = 3.
            d.State(stage, w == null ? 0 : w.Nonce,
                w == null ? 0 : (w.New ? 1 : 0) | (w.Poison ? 2 : 0) | (w.Outer ? 4 : 0) |
                (w.SceneOffered ? 8 : 0) | (w.LoadNormal ? 16 : 0) | (w.DataFresh ? 32 : 0) |
                (w.AwakeNormal ? 64 : 0) | (w.ResearchNormal ? 128 : 0) | (w.IndexWrite ? 256 : 0) |
                (w.IndexNormal ? 512 : 0) | (w.Ready ? 1024 : 0),
                w == null ? 0 : w.Active, Head != null, generator);
        }

        internal static void Pump()
        {
            var w = Current; Observe(w == null ? "no-wave" : "pump", w, -1);
            // Nothing happens while any scope is on the stack or still counted against the wave.
            if (!Pure(w) || Head != null || w.Active != 0) return;
            if (!w.Ready)
            {
                bool ended = false;
                foreach (var b in births.Values) if (ReferenceEquals(b.Wave, w) &&
                    (b.Factory == 718 || b.Factory == 721) && b.Ended) ended = true;
                Observe("pending", w, ended ? 1 : 0);
                // A new wave must also have written and finished its index; a loaded wave skips
                // those two checks.
                if (!w.Outer || !w.SceneOffered || !ended || !w.AwakeNormal || !w.ResearchNormal ||
                    !w.LoadNormal || (w.New && (!w.IndexWrite || !w.IndexNormal))) return;
                Plugin.View = new World(w); w.Ready = true; Plugin.MarkReady(); Observe("ready-return", w, ended ? 1 : 0);
            }
            // A ready wave falls through to here in the same call. The claim closes only for this
            // wave, with no Version bump since it opened, and a World that passes Probe and Pure.
            if (Saving != null && Saving.Normal && Saving.IndexWrite && Saving.IndexNormal &&
                !Saving.Failed && ReferenceEquals(Saving.Wave, w) && Saving.Version == Version &&
                Plugin.View != null && Plugin.View.Probe() && Plugin.View.Pure())
            { Saving = null; CancelActions(); }
        }
    }
}
