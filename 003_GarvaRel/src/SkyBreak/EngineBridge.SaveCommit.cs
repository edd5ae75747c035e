/*
 * Tracks one load or new-game sequence at a time as a Wave, built from Scope records that hooked
 * methods push with Enter and pop with Leave on a per-thread stack, each scope identified by an
 * integer rid. Enter and Leave, under the shared fence lock, tag scopes with the active wave,
 * count its open scopes and pending save Jobs, and set wave flags as particular rids finish.
 * Retire kills the active wave and moves its counts into oldOpen and oldPending. When a clean rid
 * 2169 scope closes and Complete holds, the wave turns Live and Frame runs. Pure and World.Pure
 * then gate callers on that state, and mutation additionally demands no pending or failed saves.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace GarvaRel.SkyBreak
{
    internal static class SourceGraph
    {
        /// <summary>
        /// Guards every static field here except the scope stack, which is thread-static.
        /// </summary>
        private static readonly object fence = new object();
        /// <summary>
        /// One counter for scope births and for completion and failure stamps, so any two stamps
        /// can be ordered; Retire also advances it.
        /// </summary>
        private static long serial;
        /// <summary>
        /// Open scopes and pending jobs still held by retired waves; Pure refuses admission until
        /// both fall back to zero.
        /// </summary>
        private static int oldOpen, oldPending;
        /// <summary>
        /// Set only when a rid 3255 scope closes cleanly on the thread whose owner is
        /// PersistentData.script; cleared, with a Retire, on any other close of that rid.
        /// </summary>
        private static object host;
        private static int hostThread;
        internal static Wave Active;
        /// <summary>
        /// Birth is the serial of the creating scope; Completed and Failure are serial stamps,
        /// Failure 0 meaning no outstanding failure; FrameBirth is the birth of the rid 2169 scope
        /// that made the wave Live. Open and Pending count this wave's counted scopes and
        /// unfinished jobs; File is false only for waves born by rid 2760.
        /// </summary>
        internal sealed class Wave { internal long Birth, Completed, Failure, FrameBirth; internal int Thread; internal int Open, Pending, ClosedReaders; internal string Folder;
            /// <summary>
            /// The boolean flags are raised as specific rids close cleanly in Leave (Live by Leave,
            /// Dead by Retire) and are read together by Complete.
            /// </summary>
            internal readonly string SelectionSource = Guid.NewGuid().ToString("N"); internal bool File, Dead, Live, Request, New, Process, Intro, IntroTransition, Scene2, Scene3, Scene4, Awake, Start, Record, TypedPlayer;
            internal object Game, PlayerStart, RpgStart;
            internal readonly HashSet<object> NormalRegistrations=new HashSet<object>(),Players=new HashSet<object>(),Rpgs=new HashSet<object>(),Skills=new HashSet<object>(),Movements=new HashSet<object>(),TypedPlayers=new HashSet<object>(); }
        /// <summary>
        /// Save holds the first and Read the second delegate argument of a clean rid 2367 call.
        /// </summary>
        internal sealed class Registration { internal object Owner, Target; internal Delegate Read, Save; }
        /// <summary>
        /// Parents starts at 1 for the creating rid 2376 scope, plus one per enclosing scope of the
        /// same wave; Finish acts only once it reaches zero and WorkerDone is set. PathEntries and
        /// DataEntries are clones used to detect later changes to the worker's arrays.
        /// </summary>
        internal sealed class Job { internal Wave Wave; internal long Birth; internal int Parents, DataCalls; internal bool Failed, WorkerDone, Moved, SaveDone, Finished; internal object Worker, Paths, Data; internal object[] DataEntries; internal string[] PathEntries; internal string Folder; }
        /// <summary>
        /// Wave and Job are inherited from the parent scope unless Enter overrides them; Counted
        /// records whether this scope was added to Wave.Open, so Leave undoes exactly that.
        /// </summary>
        internal sealed class Scope { internal int Rid, Thread, Branch; internal long Birth; internal object Owner; internal Wave Wave; internal Job Job; internal Scope Parent;
            internal object[] Arguments; internal object ReaderValue, LoadedData; internal bool ReaderDeserialized, ReaderClosed, LoadedReaderClosed, Failed, State6, Closed;
            internal bool PotentialEffect;
            internal bool Counted, EnduranceSampled;
            internal float EnduranceSample;
            internal List<Job> Children = new List<Job>(); internal List<Wave> BornChildren = new List<Wave>(); }
        /// <summary>
        /// Created lazily in Enter; Current returns null when the thread has no open scope.
        /// </summary>
        [ThreadStatic] private static Stack<Scope> stack;
        /// <summary>
        /// Keyed by owner; emptied on every Retire, so entries never outlive their wave.
        /// </summary>
        internal static readonly Dictionary<object,Registration> Registrations = new Dictionary<object,Registration>();
        /// <summary>
        /// Lets a later rid 2404 scope with the same owner rejoin the job that a rid 2403 scope
        /// recorded; Finish removes the entry.
        /// </summary>
        private static readonly Dictionary<object,Job> workers = new Dictionary<object,Job>();
        internal static Scope Current { get { return stack != null && stack.Count > 0 ? stack.Peek() : null; } }
        internal static bool Host { get { lock (fence) return host != null && hostThread == Thread.CurrentThread.ManagedThreadId && Raw.Same(host, Raw.Static("PersistentData", "script")); } }
        internal static Action Changed;
        /// <summary>
        /// Copies the delegate to a local first, so an unsubscribe between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        private static void ChangedNow() { var h=Changed; if (h != null) h(); }
        internal static Action BusyChanged;
        private static void BusyNow() { var h=BusyChanged; if (h != null) h(); }
        /// <summary>
        /// True while the active wave still has unfinished save jobs.
        /// </summary>
        internal static bool Busy { get { lock (fence) return Active != null && Active.Pending != 0; } }
        /// <summary>
        /// Passes when w has no counted open scope, or when this thread's stack depth equals w.Open
        /// and every scope on it belongs to w with rid 3034, 3097, 3082, 3107 or one accepted by
        /// Resources.ScopeRid. Example: w.Open 1 with a lone rid 3034 scope passes; any scope from
        /// another wave fails.
        /// </summary>
        private static bool EffectScopes(Wave w)
        {
            if (w.Open == 0) return true;
            if (stack == null || stack.Count != w.Open) return false;
            foreach (var e in stack) if (e.Wave != w || (e.Rid != 3034 && e.Rid != 3097 && e.Rid != 3082 && e.Rid != 3107 && !Resources.ScopeRid(e.Rid))) return false;
            return true;
        }
        /// <summary>
        /// Admits a caller only on the active, live, undead wave's own thread, with no retired
        /// scopes open, only effect scopes on the stack, and the same GameController.script and
        /// save folder the wave recorded. For mutation, nothing may be pending or failed and the
        /// Live frame must be newer than the last completion stamp.
        /// </summary>
        internal static bool Pure(Wave w, bool mutation) { lock (fence) return w != null && w == Active && !w.Dead && w.Live && w.Thread == Thread.CurrentThread.ManagedThreadId && oldOpen == 0 && EffectScopes(w) && Raw.Same(w.Game, Raw.Static("GameController", "script")) && w.Folder == (string)Raw.Static("SaveSystem", "currentFolder") && (!mutation || (oldPending == 0 && w.Pending == 0 && w.Failure == 0 && w.FrameBirth > w.Completed)); }
        private static bool BirthRid(int r) { return r == 2760 || r == 2765 || r == 2766 || r == 2785; }
        /// <summary>
        /// Creates and pushes a scope for hooked method rid; the caller must pass it back to Leave
        /// so the stack stays balanced.
        /// </summary>
        internal static Scope Enter(int rid, object owner, object[] args)
        {
            if (stack == null) stack = new Stack<Scope>();
            lock (fence)
            {
                var p = Current;
                // A nested scope joins its parent's wave and job; a top-level one joins the active
                // wave with no job.
                var s = new Scope { Rid = rid, Owner = owner, Parent = p, Arguments = args, Birth = ++serial, Thread = Thread.CurrentThread.ManagedThreadId, Wave = p == null ? Active : p.Wave, Job = p == null ? null : p.Job };
                // These rids end the active wave and run outside any wave.
                if (rid == 2277 || rid == 2278 || rid == 2287 || rid == 2288 || rid == 2214 || rid == 2215) { Retire(); s.Wave = null; }
                if (BirthRid(rid))
                {
                    Retire();
                    // Only the host thread may start a wave. Every enclosing scope records it in
                    // BornChildren, so an unclean exit of any of them fails the new wave.
                    if (Host) { Active = new Wave { Birth = s.Birth, Thread = s.Thread, File = rid != 2760 }; s.Wave = Active; foreach (var e in stack) e.BornChildren.Add(Active); }
                    else s.Wave = null;
                }
                // A rid 2384 scope retires a new-game wave or one that is already live.
                if (rid == 2384 && s.Wave != null && (!s.Wave.File || s.Wave.Live)) { Retire(); s.Wave = null; }
                Job worker;
                // Rejoins the job recorded for this owner; without one the scope belongs to no
                // wave.
                if (rid == 2404) { if (workers.TryGetValue(owner, out worker)) { s.Job = worker; s.Wave = worker.Wave; } else s.Wave = null; }
                if (rid == 2117) s.Branch = Convert.ToInt32(Raw.Static("LoadingSceneManager", "toLoad"));
                // Only scopes on the wave's own thread are counted, which keeps Open equal to the
                // stack depth that EffectScopes compares against.
                if (s.Wave != null && s.Thread == s.Wave.Thread) { s.Counted=true; s.Wave.Open++; if (s.Wave != Active) oldOpen++; }
                if (rid == 2376 && s.Wave != null && !s.Wave.Dead)
                {
                    // Folder is captured now so that a later folder change marks the job failed at
                    // rid 2404 and fails WriterCurrent.
                    s.Job = new Job { Wave = s.Wave, Birth = s.Birth, Folder = (string)Raw.Static("SaveSystem", "currentFolder"), Parents = 1 };
                    s.Wave.Pending++;
                    // Each enclosing scope of the wave holds the job open until it leaves.
                    // Example: two such scopes give Parents = 3.
                    foreach (var e in stack) if (e.Wave == s.Wave) { e.Children.Add(s.Job); s.Job.Parents++; }
                    BusyNow();
                }
                stack.Push(s); return s;
            }
        }
        /// <summary>
        /// Moves the wave's open and pending counts to the old counters so admission waits until
        /// those scopes and jobs drain.
        /// </summary>
        internal static void Retire() { lock (fence) { if (Active != null) { Active.Dead = true; oldOpen += Active.Open; oldPending += Active.Pending; } Active = null; Registrations.Clear(); serial++; ChangedNow(); } }
        internal static void Fail(Wave w)
        {
            lock (fence)
            {
                if (w == null) return;
                // Stamping Completed with the same serial means mutation needs a newer Live frame,
                // and Finish clears Failure only for jobs born after it.
                w.Failure = ++serial;
                w.Completed = serial;
                if (w == Active) BusyNow();
            }
        }
        /// <summary>
        /// Throws unless the wave is still admitted for mutation.
        /// </summary>
        internal static void Potential(Wave w) { if (!Pure(w, true)) throw new InvalidOperationException("Source admission lost"); }
        internal static void Mark(int marker)
        {
            lock (fence)
            {
                var s = Current;
                if (s == null) return;
                // A negative marker fails the current scope, every stacked scope of its wave, its
                // job and the wave.
                if (marker < 0) { s.Failed = true; foreach (var e in stack) if (e.Wave == s.Wave) e.Failed = true; if (s.Job != null) s.Job.Failed = true; Fail(s.Wave); return; }
                if (s.Wave == null) return;
                if (marker == 2395) s.ReaderDeserialized = true;
                if (marker == 6491) s.ReaderClosed = true;
                if (marker == 2169) s.State6 = true;
                if (marker == 2114) s.Wave.IntroTransition = true;
                // The job counts as moved only here; a save folder different from the one captured
                // at creation marks it failed.
                if (marker == 2404 && s.Job != null) { if (s.Job.Folder != (string)Raw.Static("SaveSystem", "currentFolder")) s.Job.Failed = true; s.Job.Moved = true; }
            }
        }
        /// <summary>
        /// Only a rid 2395 scope records the value; Leave later hands it to a rid 2377 parent.
        /// </summary>
        internal static void ReadValue(object value) { lock (fence) { var s = Current; if (s != null && s.Rid == 2395) { s.ReaderValue = value; s.ReaderDeserialized = true; } } }
        /// <summary>
        /// For a rid 3019 scope in a file wave, the required chain is a rid 2370 parent and a rid
        /// 2377 grandparent, all in one wave.
        /// </summary>
        internal static void TypedValue(object value)
        {
            lock (fence)
            {
                var s = Current;
                if (s == null || s.Rid != 3019 || s.Wave == null || !s.Wave.File) return;
                var typed = s.Parent;
                var req = typed == null ? null : typed.Parent;
                Registration r = null;
                Delegate registered = null, expected = null;
                // Delegates come from a normal registration of the parent owner, else from a rid
                // 2367 great-grandparent whose arguments are (save, read).
                if (typed != null && Registrations.TryGetValue(typed.Owner, out r) && s.Wave.NormalRegistrations.Contains(typed.Owner)) { registered = r.Read; expected = r.Save; }
                else if (req != null && req.Parent != null)
                {
                    var admitted = req.Parent;
                    if (admitted.Rid == 2367 && admitted.Wave == s.Wave && Raw.Same(admitted.Owner, typed.Owner) && admitted.Arguments != null && admitted.Arguments.Length == 2) { expected = admitted.Arguments[0] as Delegate; registered = admitted.Arguments[1] as Delegate; }
                }
                // Accepts only when the value is the one the grandparent loaded from a closed
                // reader and was passed unchanged to both lower scopes, and both delegates target
                // this owner, match the parent owner's fields and bind to methods 3018 and 3019.
                var ok = value != null && s.Wave == Active && !s.Wave.Dead && typed != null && typed.Rid == 2370 && req != null && req.Rid == 2377 && typed.Wave == s.Wave && req.Wave == s.Wave && req.LoadedReaderClosed && Raw.Same(req.LoadedData, value) && s.Arguments != null && s.Arguments.Length == 1 && Raw.Same(s.Arguments[0], value) && typed.Arguments != null && typed.Arguments.Length == 1 && Raw.Same(typed.Arguments[0], value) && req.Arguments != null && req.Arguments.Length == 1 && registered != null && expected != null && Raw.Same(registered.Target, s.Owner) && Raw.Same(expected.Target, s.Owner) && Raw.Same(registered, Raw.Field(typed.Owner, "readDataToLoad")) && Raw.Same(expected, Raw.Field(typed.Owner, "getDataToSave")) && registered.Method == Bindings.ById[3019] && expected.Method == Bindings.ById[3018];
                // Both components must sit on the GameObject passed to the rid 2377 scope.
                if (ok) { var typedComponent = typed.Owner as Component; var ownerComponent = s.Owner as Component; ok = typedComponent != null && ownerComponent != null && Raw.Same(typedComponent.gameObject, req.Arguments[0]) && Raw.Same(ownerComponent.gameObject, req.Arguments[0]) && s.Wave == Active && !s.Wave.Dead; }
                if (ok) { s.Wave.TypedPlayer = true; s.Wave.TypedPlayers.Add(s.Owner); }
                else
                {
                    var candidate = s.Owner as Component;
                    // A rejected value fails the wave only when it concerns the player: the
                    // recorded PlayerStart owner or a component on the localPlayer object.
                    if (Raw.Same(s.Owner, s.Wave.PlayerStart) || (candidate != null && s.Wave.Game != null && Raw.Same(candidate.gameObject, Raw.Field(s.Wave.Game, "localPlayer")))) { s.Failed = true; foreach (var e in stack) if (e.Wave == s.Wave) e.Failed = true; Fail(s.Wave); }
                }
            }
        }
        /// <summary>
        /// Fails the current job and wave once the worker's snapshot no longer matches.
        /// </summary>
        internal static void WriterPhase() { lock (fence) { var s = Current; if (s != null && s.Job != null && !WriterCurrent(s.Job)) { s.Job.Failed = true; Fail(s.Wave); } } }
        private static bool WriterCurrent(Job j)
        {
            // Before a worker is attached, only the wave and folder are checked.
            if (j.Wave.Dead || j.Wave != Active || j.Folder != (string)Raw.Static("SaveSystem", "currentFolder")) return false;
            if (j.Worker == null) return true;
            if (!Raw.Same(j.Paths, Raw.Field(j.Worker, "path")) || !Raw.Same(j.Data, Raw.Field(j.Worker, "data"))) return false;
            var p = (string[])j.Paths; var d = (object[])j.Data;
            if (p.Length != j.PathEntries.Length || d.Length != j.DataEntries.Length) return false;
            // Both arrays must be the same instances seen at rid 2403 and still hold the cloned
            // entries element by element.
            for (var e = 0; e < p.Length; e++) if (p[e] != j.PathEntries[e] || !Raw.Same(d[e], j.DataEntries[e])) return false;
            return true;
        }
        private static void Finish(Job j)
        {
            // Runs at most once, and only after every parent scope has left and the worker has
            // finished.
            if (j == null || j.Finished || j.Parents != 0 || !j.WorkerDone) return;
            j.Finished = true; j.Wave.Pending--; if (j.Wave != Active) oldPending--;
            if (j.Worker != null) workers.Remove(j.Worker);
            // Success needs DataCalls equal to 3 plus the path count, e.g. 2 paths need 5 clean
            // rid 2405 calls. A job born after the last failure stamps Completed and, on a live
            // wave, clears Failure; an older one changes neither.
            if (!j.Failed && j.Moved && j.SaveDone && j.PathEntries != null && j.DataCalls == 3 + j.PathEntries.Length) { if (j.Birth > j.Wave.Failure) { if (j.Wave.Live) j.Wave.Failure = 0; j.Wave.Completed = ++serial; } }
            else Fail(j.Wave);
            BusyNow();
        }
        /// <summary>
        /// Pops s, which must be the top of this thread's stack, and applies its effects. A null or
        /// already closed scope is ignored; the Frame callback runs only after the lock is
        /// released.
        /// </summary>
        internal static void Leave(Scope s, Exception error)
        {
            if (s == null) return; Action<Scope> after = null;
            lock (fence)
            {
                if (s.Closed) return;
                s.Closed = true;
                if (Current != s) throw new InvalidOperationException("Scope stack mismatch");
                stack.Pop(); var safe = error == null && !s.Failed; var w = s.Wave;
                // safe is false on an exception or a Failed mark; either one fails the wave.
                if (w != null) { if(s.Counted) { w.Open--; if (w != Active) oldOpen--; } if (!safe) Fail(w); }
                if (s.Rid == 3255) {
                    if (safe && s.Thread == Thread.CurrentThread.ManagedThreadId && Raw.Same(s.Owner, Raw.Static("PersistentData", "script"))) { host = s.Owner; hostThread = s.Thread; }
                    else { host = null; Retire(); }
                }
                // Wave flags change only on a clean exit from a wave that is not dead.
                if (w != null && safe && !w.Dead)
                {
                    switch (s.Rid)
                    {
                        case 2760: case 2765: case 2766: case 2785: w.Request = true; break;
                        case 2383: w.New = true; w.Folder = (string)Raw.Static("SaveSystem", "currentFolder"); break;
                        case 2384: w.Folder = (string)Raw.Static("SaveSystem", "currentFolder"); break;
                        case 2382: w.Process = true; break;
                        case 2113: w.Intro = true; break;
                        case 2117: if (s.Branch == 2) w.Scene2 = true; else if (s.Branch == 3) w.Scene3 = true; else if (s.Branch == 4) w.Scene4 = true; break;
                        case 2167: w.Game = s.Owner; w.Awake = true; break;
                        case 2168: if (Raw.Same(w.Game, s.Owner)) w.Start = true; break;
                        case 2200: if (Raw.Same(w.Game, s.Owner)) w.Record = true; break;
                        case 3017: w.PlayerStart = s.Owner; break;
                        case 3081: w.RpgStart = s.Owner; break;
                        case 2367:
                            var ok = s.Owner != null && s.Arguments != null && s.Arguments.Length == 2 && s.Arguments[0] is Delegate && s.Arguments[1] is Delegate && Raw.Same(((Delegate)s.Arguments[1]).Target, ((Delegate)s.Arguments[0]).Target);
                            if (ok) { Registrations[s.Owner] = new Registration { Owner = s.Owner, Target = ((Delegate)s.Arguments[1]).Target, Read = (Delegate)s.Arguments[1], Save = (Delegate)s.Arguments[0] }; w.NormalRegistrations.Add(s.Owner); }
                            break;
                    }
                    // A reader that was both deserialized and closed passes its value to a rid
                    // 2377 parent of the same wave, which TypedValue then checks against.
                    if (s.Rid == 2395 && s.ReaderDeserialized && s.ReaderClosed) { w.ClosedReaders++; if (s.Parent != null && s.Parent.Rid == 2377 && s.Parent.Wave == w) { s.Parent.LoadedData = s.ReaderValue; s.Parent.LoadedReaderClosed = true; } }
                    if (s.Rid == 3017) w.Players.Add(s.Owner);
                    if (s.Rid == 3081) w.Rpgs.Add(s.Owner);
                    if (s.Rid == 3030) w.Skills.Add(s.Owner);
                    if (s.Rid == 2955) w.Movements.Add(s.Owner);
                    // Every clean exit except effect scopes and rid 2169 stamps Completed, which
                    // later requires a newer rid 2169 frame before mutation.
                    if (s.Rid != 2169 && s.Rid != 3034 && s.Rid != 3097 && s.Rid != 3082 && s.Rid != 3107 && !Resources.ScopeRid(s.Rid)) w.Completed = Math.Max(w.Completed, ++serial);
                }
                if (s.Rid == 2403 && s.Job != null)
                {
                    // The worker's path and data arrays must be non-null and equal in length;
                    // clones are kept for WriterCurrent. A second job for the same owner, or an
                    // unclean exit, fails the job.
                    if (safe && !workers.ContainsKey(s.Owner)) { s.Job.Worker = s.Owner; s.Job.Paths = Raw.Field(s.Owner, "path"); s.Job.Data = Raw.Field(s.Owner, "data"); var p = s.Job.Paths as string[]; var d = s.Job.Data as object[]; if (p == null || d == null || p.Length != d.Length) s.Job.Failed = true; else { s.Job.PathEntries = (string[])p.Clone(); s.Job.DataEntries = (object[])d.Clone(); workers.Add(s.Owner, s.Job); } }
                    else s.Job.Failed = true;
                }
                if (s.Job != null)
                {
                    if (!safe) s.Job.Failed = true;
                    if (s.Rid == 2405 && safe) s.Job.DataCalls++;
                    // The creating scope releases its own Parents count; without an attached
                    // worker the job can never succeed, so it is failed and allowed to finish.
                    if (s.Rid == 2376) { s.Job.SaveDone = safe; s.Job.Parents--; if (s.Job.Worker == null) { s.Job.Failed = true; s.Job.WorkerDone = true; } }
                    if (s.Rid == 2404) { s.Job.WorkerDone = true; if (!safe) s.Job.Failed = true; }
                    Finish(s.Job);
                }
                foreach (var born in s.BornChildren) if (!safe) Fail(born);
                // Releases the jobs this scope held open, failing them first on an unclean exit.
                foreach (var j in s.Children) { if (!safe) j.Failed = true; j.Parents--; Finish(j); }
                // A clean rid 2169 frame of the game owner makes the wave Live when nothing is
                // open or pending, nothing failed, it is newer than the last completion and
                // Complete holds; later such frames only rerun Frame.
                if (s.Rid == 2169 && safe && s.State6 && w != null && w == Active && w.Game == s.Owner && w.Open == 0 && oldOpen == 0 && w.Pending == 0 && w.Failure == 0 && s.Birth > w.Completed && Complete(w)) { w.Live = true; w.FrameBirth = s.Birth; after = Frame; }
                else if (s.Rid == 2169 && safe && s.State6 && w != null && w == Active && w.Live && w.Game == s.Owner && w.Open == 0 && oldOpen == 0) after = Frame;
            }
            // Called after the lock is released, so the Frame handler does not hold the fence
            // while it works.
            if (after != null) after(s);
        }
        /// <summary>
        /// Besides the shared steps, a file wave needs a process, scene 4, an accepted typed value
        /// and a closed reader; a new-game wave needs scenes 2 and 3 and the intro steps.
        /// </summary>
        private static bool Complete(Wave w) { return Host && w.Request && w.Awake && w.Start && w.Record && w.PlayerStart != null && w.RpgStart != null && (w.File ? (w.Process && w.Scene4 && w.TypedPlayer && w.ClosedReaders > 0) : (w.New && w.Scene2 && w.Intro && w.IntroTransition && w.Scene3)); }
        internal static Action<Scope> Frame;
    }
    /// <summary>
    /// Holds references to the host, game, local player and its components for one wave, rechecked
    /// by Pure before use.
    /// </summary>
    internal sealed class World
    {
        static readonly FieldInfo pointer = typeof(UnityEngine.Object).GetField("m_CachedPtr", BindingFlags.NonPublic | BindingFlags.Instance);
        internal SourceGraph.Wave Wave; internal object Host, Game, Player, Save, SaveRef, Skills, Rpg, State, GameStateOwner, Movement, Editor, Inventory, Items;
        /// <summary>
        /// An object counts as live when its cached native pointer, read by reflection, is
        /// non-zero; if the field is absent, nothing counts as live.
        /// </summary>
        static bool Alive(object o) { return o != null && pointer != null && !pointer.GetValue(o).Equals(IntPtr.Zero); }
        /// <summary>
        /// Returns null unless the wave is admitted, the local player is a GameObject carrying
        /// every listed component, and the network is disconnected.
        /// </summary>
        internal static World Probe(SourceGraph.Wave wave)
        {
            if (!SourceGraph.Pure(wave, false)) return null;
            var w = new World { Wave = wave, Host = Raw.Static("PersistentData", "script"), Game = Raw.Static("GameController", "script") };
            w.Player = Raw.Field(w.Game, "localPlayer");
            var player = w.Player as GameObject; if (player == null) return null;
            w.Save = player.GetComponent(Bindings.Type("PlayerSaveData")); w.SaveRef = player.GetComponent(Bindings.Type("SaveLoadRef")); w.Skills = player.GetComponent(Bindings.Type("PlayerSkills")); w.Rpg = player.GetComponent(Bindings.Type("RPGstate")); w.Movement = player.GetComponent(Bindings.Type("Movement")); w.Editor = player.GetComponent(Bindings.Type("InventoryEditor"));
            foreach (var o in new object[] { w.Save, w.Skills, w.Rpg, w.Movement, w.Editor }) { var c = o as Component; if (c == null || !Raw.Same(c.gameObject, w.Player)) return null; }
            if (UnityEngine.Network.peerType != UnityEngine.NetworkPeerType.Disconnected) return null;
            w.State = Raw.Field(w.Rpg, "serializedState"); w.GameStateOwner = Raw.Static("State", "script"); w.Inventory = Raw.Field(w.Editor, "inventory"); w.Items = Raw.Field(w.Inventory, "items");
            // The full check runs once more before the snapshot is returned.
            return w.Pure(false) ? w : null;
        }
        /// <summary>
        /// Requires the player's SaveLoadRef to hold a normal registration in this wave whose
        /// delegates target the PlayerSaveData component, equal its current fields and bind to
        /// methods 3018 and 3019.
        /// </summary>
        internal bool Registered() { SourceGraph.Registration r; return SaveRef != null && Wave.NormalRegistrations.Contains(SaveRef) && SourceGraph.Registrations.TryGetValue(SaveRef, out r) && Raw.Same(r.Target, Save) && Raw.Same(r.Save, Raw.Field(SaveRef, "getDataToSave")) && Raw.Same(r.Read, Raw.Field(SaveRef, "readDataToLoad")) && r.Save.Method == Bindings.ById[3018] && r.Read.Method == Bindings.ById[3019]; }
        /// <summary>
        /// Rechecks wave admission, that every captured reference still equals its current field or
        /// static and is live, that each component was seen by its rid in this wave, and that the
        /// State owner reports globalState 0 and gameState 6.
        /// </summary>
        internal bool Pure(bool mutation) { return SourceGraph.Pure(Wave, mutation) && Registered() && Raw.Same(Host, Raw.Static("PersistentData", "script")) && Raw.Same(Game, Raw.Static("GameController", "script")) && Raw.Same(Player, Raw.Field(Game, "localPlayer")) && Wave.Players.Contains(Save) && Wave.Rpgs.Contains(Rpg) && Wave.Skills.Contains(Skills) && Wave.Movements.Contains(Movement) && (!Wave.File || Wave.TypedPlayers.Contains(Save)) && Alive(Host) && Alive(Game) && Alive(Player) && Alive(Save) && Alive(Skills) && Alive(Rpg) && Alive(Movement) && Alive(Editor) && Raw.Same(State, Raw.Field(Rpg, "serializedState")) && Raw.Same(Inventory, Raw.Field(Editor, "inventory")) && Raw.Same(Items, Raw.Field(Inventory, "items")) && Raw.Same(Editor, Raw.Field(Inventory, "parent")) && (bool)Raw.Field(Inventory, "isPlayer") && (bool)Raw.Field(Rpg, "isPlayer") && GameStateOwner != null && Raw.Same(GameStateOwner, Raw.Static("State", "script")) && Convert.ToInt32(Raw.Field(GameStateOwner, "globalState")) == 0 && Convert.ToInt32(Raw.Field(GameStateOwner, "gameState")) == 6; }
    }
}
