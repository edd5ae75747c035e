/*
 * Tracks, per thread, a stack of Scope frames opened and closed around game methods identified by
 * integer tokens, and collects in an Attempt the milestones of a new game, a file load or a
 * save-driven recovery. Enter pushes a frame and may start an Attempt, Mark records the offset
 * reached, and Leave pops the frame, turns token and offset pairs into Attempt flags, and takes a
 * World snapshot once Complete passes with nothing pending. Frame, run when Update leaves at top
 * level, publishes that snapshot as the ready World if the bridge accepts the attempt's epoch. Any
 * inconsistency calls Retire. Registration wraps a fade tween's completion callback so the attempt
 * is rechecked at dispatch, and InstructionVerification checks a generator against the method's
 * arguments and locals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using DG.Tweening;
namespace GarvaRel.TechSupport
{
/// <summary>
/// One frame of the per-thread stack. Parent is whatever Head was at Enter, Offset stays -1 until
/// Mark records one, and Source is the Attempt current at Enter.
/// </summary>
sealed class Scope
{
    internal int Token, Offset; internal object Instance, Input;
    /// <summary>
    /// Ended is set by Leave, or at once by Enter off the plugin thread. Positive and Writer are
    /// set only by Mark.
    /// </summary>
    internal Scope Parent; internal Attempt Source; internal bool Ended, Positive, Writer;
    /// <summary>
    /// Filled by BornTree, Listener, BornTween and PathResult, and only while this frame is Head
    /// with the matching token.
    /// </summary>
    internal object Born, Tween; internal string Path;
}
/// <summary>
/// Milestone record for one new game, file load or recovery. Leave sets the flags and Complete
/// reads them.
/// </summary>
sealed class Attempt
{
    /// <summary>
    /// Epoch is copied from the bridge's admission epoch at creation, or 0 without a bridge, and is
    /// later handed to TryMarkReady.
    /// </summary>
    internal long Nonce, Epoch; internal object Root, Fade, LoginWindow, SoftwareTree, Login;
    /// <summary>
    /// Prior is the World taken before a recovery, kept only when that world qualified. Completed
    /// is the snapshot taken once Complete passes.
    /// </summary>
    internal World Prior, Completed; internal bool New, File, Recovery, Invalid,
        SourceEnd, Loaded, Saved, FlushEnd, ManualEnd, CaptureEnd, CatalogEnd,
        LoginEnd, ClickEnd, FadeEnd, CallbackEnd, StocksEnd, StartGameEnd;
    /// <summary>
    /// Pending counts frames entered under this attempt and not yet left. A snapshot is taken only
    /// when it is back to zero.
    /// </summary>
    internal int Pending; internal Registration Registration;
}
/// <summary>
/// Stands in for a fade tween's onComplete: Wrap hands back Dispatch in place of Original.
/// </summary>
sealed class Registration
{
    internal Attempt Source; internal Tween Tween; internal TweenCallback Original;
    internal object Fade, Listener;
    /// <summary>
    /// Runs Original with Dispatching pointing at this registration only when ValidDispatch passes.
    /// The previous value is restored in finally, so a nested dispatch unwinds correctly.
    /// </summary>
    internal void Dispatch()
    {
        Registration previous = Lifecycle.Dispatching; bool usable = false;
        // If the check throws, usable stays false, so Retire runs here and again on the next line.
        try { usable = Lifecycle.ValidDispatch(this); }
        catch { Lifecycle.Retire(); }
        if (!usable) Lifecycle.Retire();
        // With Dispatching null, the LoginCallback and FadeFinish frames opened inside Original
        // fail the comparison with Source.Registration in Enter and in Leave.
        Lifecycle.Dispatching = usable ? this : null;
        // An exception from the game callback retires state and is rethrown unchanged.
        try { Original(); } catch { Lifecycle.Retire(); throw; }
        finally { Lifecycle.Dispatching = previous; }
    }
}
/// <summary>
/// Shared lifecycle state machine driven by the hooks, which call Enter, Mark, the capture helpers
/// and Leave.
/// </summary>
static class Lifecycle
{
    /// <summary>
    /// Token values that identify hooked methods. They are compared with Scope.Token, and
    /// LoginCallback and FadeFinish are also passed to NativeContract.Method.
    /// </summary>
    const int Initialize = 100665936, Update = 100665937, StartGame = 100665950,
        LoadGame = 100665377, LoadData = 100665378, LoginCallback = 100665386, ShowLogin = 100665392,
        Title = 100666293, NewGame = 100666308, FileRead = 100666507, FlushCommit = 100666512,
        JsonValidate = 100666513, JsonWrite = 100666514, SaveCapture = 100666589, FlushMaterialize = 100666590,
        CatalogRead = 100666595, SoftwareCreate = 100666673, FadeArm = 100663473, FadeFinish = 100663475;
    /// <summary>
    /// Top of the current thread's scope stack. Other threads see their own copy, normally null.
    /// </summary>
    [ThreadStatic] internal static Scope Head;
    /// <summary>
    /// The registration whose Dispatch is running on this thread, or null.
    /// </summary>
    [ThreadStatic] internal static Registration Dispatching;
    /// <summary>
    /// The attempt in progress. This field is not thread-static, which is why Enter, Mark, Leave
    /// and Frame check Plugin.OnThread first.
    /// </summary>
    internal static Attempt Source;
    /// <summary>
    /// initializedRoot is set only when Initialize leaves at top level at offset 1049. nonce only
    /// grows.
    /// </summary>
    static object initializedRoot; static long nonce;
    /// <summary>
    /// ready is the World published by Frame. neutral survives Retire and lets a top-level recovery
    /// accept an unchanged world.
    /// </summary>
    static World ready, neutral; static bool fileRead, catalogReady;
    /// <summary>
    /// Object identities captured by CatalogRead. A later LoadGame requires the save manager and
    /// its dictionary to be these same objects.
    /// </summary>
    static object catalogSave, catalogDictionary;
    /// <summary>
    /// Results of FileRead frames that ended positive, compared by reference.
    /// </summary>
    static readonly List<object> fileModels = new List<object>();
    /// <summary>
    /// Catalog records keyed by sId. A later record with the same id replaces the earlier one.
    /// </summary>
    static readonly Dictionary<string, object> catalogRecords = new Dictionary<string, object>();
    internal static bool Started(object root) { return root == initializedRoot; }
    /// <summary>
    /// Drops the published world and marks the current attempt invalid without clearing it, so
    /// frames still entered under it keep counting Pending.
    /// </summary>
    internal static void Retire()
    {
        ready = null;
        if (Source != null) Source.Invalid = true;
        if (Plugin.Bridge != null) Plugin.Bridge.SuspendUntilReady(null);
    }
    /// <summary>
    /// Holds only on the plugin thread with no frame open, no dispatch running, no attempt in
    /// progress, a bridge ready for admission, and w matching the published world.
    /// </summary>
    internal static bool Current(World w)
    {
        return Plugin.OnThread && Head == null && Dispatching == null && Source == null &&
               ready != null && ready.Same(w) && Plugin.Bridge != null && Plugin.Bridge.AdmissionReady;
    }
    /// <summary>
    /// Builds the frame and pushes it as Head on every on-thread path. The order matters: resets
    /// and new attempts happen before the frame is attached to Source and Pending is raised.
    /// </summary>
    internal static Scope Enter(int token, object instance)
    {
        Scope s = new Scope { Token = token, Instance = instance, Parent = Head, Offset = -1 };
        // Off-thread frames come back already Ended and are never pushed, so Leave ignores them.
        if (!Plugin.OnThread) { Retire(); s.Ended = true; return s; }
        // Initialize supplies its own root. Every other token compares against the current
        // GameController instance.
        object root = token == Initialize ? instance : Raw.Static("GameController", "Instance");
        // Initialize wipes every attempt, catalog and file record, so nothing earlier can carry
        // over into the new root.
        if (token == Initialize) { Retire(); Source = null; neutral = null; initializedRoot = null; catalogReady = false; catalogRecords.Clear(); fileModels.Clear(); }
        // A new game or load always replaces any attempt. It starts invalid if the root never
        // finished Initialize or if it is nested inside another frame.
        if (token == NewGame || token == LoadGame)
        {
            Retire();
            Source = new Attempt { Root = root, Nonce = ++nonce, Epoch = Plugin.Bridge == null ? 0 : Plugin.Bridge.AdmissionEpoch,
                New = token == NewGame, File = token == LoadGame };
            if (!Started(root) || s.Parent != null) Source.Invalid = true;
            // A file load also needs a finished catalog read whose save manager and dictionary are
            // still the live objects.
            if (Source.File && (!catalogReady || catalogSave != Raw.Get(root, "saveManager") ||
                 catalogDictionary != Raw.Get(catalogSave, "dictGameSave"))) Source.Invalid = true;
        }
        // A recovery starts when no attempt exists, or at top level when the attempt is invalid.
        // For FlushMaterialize it also starts when a finished recovery has nothing pending; &&
        // binds tighter than ||, so those four terms form one clause.
        if (token == FlushMaterialize || token == SaveCapture)
        {
            if (Source == null || (s.Parent == null && (Source.Invalid ||
                token == FlushMaterialize && Source.Recovery && Source.Pending == 0 && Source.SourceEnd)))
            {
                // Current is evaluated before Retire clears ready. Otherwise a top-level world
                // equal to neutral also qualifies, and a world that fails both leaves the recovery
                // invalid with no Prior.
                World prior = World.Take(); bool safe = Current(prior) || (s.Parent == null && neutral != null && neutral.Same(prior));
                Retire();
                Source = new Attempt { Root = root, Nonce = ++nonce, Epoch = Plugin.Bridge == null ? 0 : Plugin.Bridge.AdmissionEpoch,
                    Recovery = true, Prior = safe ? prior : null, Invalid = !safe };
            }
        }
        s.Source = Source;
        // A frame whose root differs from the attempt's root invalidates that attempt.
        if (s.Source != null) { s.Source.Pending++; if (root != s.Source.Root) s.Source.Invalid = true; }
        // Starting a catalog read clears fileRead, so catalogReady can only be set if a FileRead
        // leaves while this frame is open.
        if (token == CatalogRead) { catalogReady = false; catalogRecords.Clear(); catalogSave = instance; fileRead = false; }
        // The title screen's login object must belong to the recorded login window, and a reboot
        // flag invalidates the attempt.
        if (token == Title && Source != null) { Source.Login = instance; if (!LoginBelongs(Source, instance) || Raw.Flag(instance, "bIsReboot")) Source.Invalid = true; }
        // These callbacks count only when run by the attempt's own registration on the expected
        // object.
        if (token == FadeFinish && Source != null && (Dispatching != Source.Registration || instance != Source.Fade)) Source.Invalid = true;
        if (token == LoginCallback && Source != null && (Dispatching != Source.Registration || instance != Raw.Get(root, "loginPage"))) Source.Invalid = true;
        Head = s; return s;
    }
    /// <summary>
    /// Records the last offset reached in the open frame. Any mismatch of token, thread or Ended
    /// state retires. Leave tests only the final offset.
    /// </summary>
    internal static void Mark(int token, int offset)
    {
        Scope s = Head; if (s == null || s.Ended || s.Token != token || !Plugin.OnThread) { Retire(); return; }
        s.Offset = offset;
        if (token == NewGame && offset == 404) s.Positive = true;
        if (token == FileRead && offset == 32) s.Positive = true;
        // For FileRead, offset 32 sets Positive and a later offset 69 clears it again.
        if (token == FileRead && offset == 69) s.Positive = false;
        if (token == SaveCapture && offset == 184) s.Positive = true;
        if (token == JsonValidate && offset == 22) s.Positive = true;
        if (token == JsonWrite && offset == 24) s.Writer = true;
        if (token == FadeFinish && offset == 29) s.Positive = true;
    }
    /// <summary>
    /// Stores the LoadData input. For a file attempt it invalidates unless a catalog record has the
    /// same sId, the endless and zen flags are off, lDatetime is equal and ActionOwner.Bits accepts
    /// both money values.
    /// </summary>
    internal static void LoadInput(object data)
    {
        Scope s = Head; if (s == null || s.Token != LoadData) return; s.Input = data;
        Attempt a = s.Source; object record; string id = data == null ? null : (string)Raw.Get(data, "sId");
        if (a == null || !a.File || string.IsNullOrEmpty(id) || !catalogRecords.TryGetValue(id, out record) ||
            Raw.Flag(data, "bEndlessMode") || Raw.Flag(data, "bZenMode") || (long)Raw.Get(data, "lDatetime") != (long)Raw.Get(record, "lDatetime") ||
            !ActionOwner.Bits((float)Raw.Get(data, "fMoney"), (float)Raw.Get(record, "fMoney"))) if (a != null) a.Invalid = true;
    }
    /// <summary>
    /// True when the immediate parent shares the attempt and is either ShowLogin at offset 47 or,
    /// for file loads only, LoadData at offset 527.
    /// </summary>
    static bool LoginParent(Scope s)
    {
        Scope p = s == null ? null : s.Parent; return p != null && s.Source != null && p.Source == s.Source &&
            (p.Token == ShowLogin && p.Offset == 47 || s.Source.File && p.Token == LoadData && p.Offset == 527);
    }
    internal static void BornTree(object tree) { Scope s = Head; if (s != null && s.Token == SoftwareCreate && LoginParent(s)) s.Born = tree; }
    /// <summary>
    /// Keeps the tween created while FadeArm is Head, for Wrap to use.
    /// </summary>
    internal static void BornTween(object tween) { Scope s = Head; if (s != null && s.Token == FadeArm) s.Tween = tween; }
    /// <summary>
    /// Accepts only a single-target delegate for the LoginCallback method of the game module bound
    /// to the root's loginPage. Anything else invalidates the attempt.
    /// </summary>
    internal static void Listener(object listener)
    {
        Scope s = Head; Delegate d = listener as Delegate;
        if (s == null || s.Token != Title || s.Source == null || d == null || d.GetInvocationList().Length != 1 ||
            d.Method.MetadataToken != NativeContract.Method(LoginCallback).MetadataToken || d.Method.Module != NativeContract.Game.ManifestModule ||
            d.Target != Raw.Get(s.Source.Root, "loginPage"))
        { if (s != null && s.Source != null) s.Source.Invalid = true; return; }
        // A listener added after a registration already exists also invalidates the attempt.
        if (s.Source.Registration != null) s.Source.Invalid = true;
        s.Born = d;
    }
    /// <summary>
    /// Substitutes Dispatch for the fade callback only inside FadeArm, with a Title frame of the
    /// same attempt that recorded a listener. Find includes s itself. On any failure the attempt is
    /// invalidated and the original callback is returned, so the game still runs it.
    /// </summary>
    internal static TweenCallback Wrap(TweenCallback original)
    {
        Scope s = Head; Scope login = Find(s, Title); Attempt a = s == null ? null : s.Source;
        if (s == null || s.Token != FadeArm || a == null || a.Invalid || login == null || login.Born == null || login.Source != a ||
           !(s.Tween is Tween) || original == null || original.GetInvocationList().Length != 1 || original.Method.Module != NativeContract.Game.ManifestModule ||
           original.Method.MetadataToken != NativeContract.Method(FadeFinish).MetadataToken || original.Target != s.Instance || !LoginBelongs(a, login.Instance))
        { if (a != null) a.Invalid = true; return original; }
        a.Fade = s.Instance;
        a.Registration = new Registration { Source = a, Tween = (Tween)s.Tween, Original = original, Fade = s.Instance, Listener = login.Born };
        return a.Registration.Dispatch;
    }
    /// <summary>
    /// Lets the callback run with no frame open or inside the same attempt's FadeArm. It rechecks
    /// the root, the fade object, the tween's onComplete still pointing at this registration, the
    /// finished login and source milestones, and the fade's event listener.
    /// </summary>
    internal static bool ValidDispatch(Registration r)
    {
        return Plugin.OnThread && r != null && Source != null && Source == r.Source && !Source.Invalid && Source.Registration == r &&
           (Head == null || (Head.Source == Source && Head.Token == FadeArm)) &&
           Raw.Static("GameController", "Instance") == Source.Root && Raw.Get(Source.Root, "fadeOut") == r.Fade && Raw.Alive(r.Fade) &&
           r.Tween != null && r.Tween.onComplete != null && r.Tween.onComplete.Target == r && Source.LoginEnd && Source.SourceEnd &&
           LoginBelongs(Source, Source.Login) && CurrentListener(r);
    }
    /// <summary>
    /// Reads the fade's UnityEvent internals by field name. It requires exactly one runtime
    /// InvokableCall from UnityEngine's assembly whose Delegate is the recorded listener, and zero
    /// persistent calls; any missing field yields false.
    /// </summary>
    static bool CurrentListener(Registration r)
    {
        object events = Raw.Get(r.Fade, "events"); if (events == null) return false;
        object calls = Raw.Get(events, "m_Calls"), persistent = Raw.Get(events, "m_PersistentCalls");
        if (calls == null || persistent == null) return false;
        System.Collections.IList runtime = Raw.Get(calls, "m_RuntimeCalls") as System.Collections.IList;
        System.Collections.IList compiledPersistent = Raw.Get(persistent, "m_Calls") as System.Collections.IList;
        System.Collections.IList declaredPersistent = Raw.Get(calls, "m_PersistentCalls") as System.Collections.IList;
        if (runtime == null || runtime.Count != 1 || compiledPersistent == null || compiledPersistent.Count != 0 || declaredPersistent == null || declaredPersistent.Count != 0) return false;
        object call = runtime[0]; if (call == null) return false;
        return call.GetType().Assembly == typeof(UnityEngine.Events.UnityEvent).Assembly && call.GetType().FullName == "UnityEngine.Events.InvokableCall" &&
            Raw.Get(call, "Delegate") == r.Listener;
    }
    /// <summary>
    /// The login must sit under the recorded software tree, whose parent is the login window's
    /// content rect. The window must share the root's window manager and have software id "login".
    /// </summary>
    static bool LoginBelongs(Attempt a, object login)
    {
        return a != null && Raw.Typed(login, "SoftwareLogin") && Raw.Alive(login) && Raw.Alive(a.LoginWindow) && Raw.Alive(a.SoftwareTree) &&
               a.SoftwareTree is RectTransform && Raw.Get(a.LoginWindow, "rectWindowContent") is RectTransform && (RectTransform)a.SoftwareTree != null &&
               (RectTransform)Raw.Get(a.LoginWindow, "rectWindowContent") != null &&
               ((RectTransform)a.SoftwareTree).parent == (RectTransform)Raw.Get(a.LoginWindow, "rectWindowContent") &&
               ((Component)login).transform.IsChildOf((RectTransform)a.SoftwareTree) &&
               Raw.Get(a.LoginWindow, "windowManager") == Raw.Get(a.Root, "windowManager") &&
               (string)Raw.Get(Raw.Get(a.LoginWindow, "software"), "sId") == "login";
    }
    /// <summary>
    /// Walks from at itself toward the outermost frame.
    /// </summary>
    static Scope Find(Scope at, int token)
    {
        for (Scope s = at; s != null; s = s.Parent) if (s.Token == token) return s; return null;
    }
    /// <summary>
    /// Searches ancestors only, excluding s itself.
    /// </summary>
    static bool ParentToken(Scope s, int token)
    {
        return Find(s.Parent, token) != null;
    }
    internal static void PathResult(string path) { Scope s = Head; if (s != null && s.Token == JsonWrite) s.Path = path; }
    internal static void Deserialized(object record)
    {
        Scope s = Head; if (s == null || s.Token != CatalogRead || record == null) return;
        string id = (string)Raw.Get(record, "sId"); if (!string.IsNullOrEmpty(id)) catalogRecords[id] = record;
    }
    /// <summary>
    /// Ignores null or ended frames. A frame that is not Head is marked Ended and retires without
    /// popping, and the loop below later skips it when an outer frame leaves.
    /// </summary>
    internal static void Leave(Scope s, bool normal, object result)
    {
        if (s == null || s.Ended) return; s.Ended = true;
        if (!Plugin.OnThread || Head != s) { Retire(); return; } Head = s.Parent;
        while (Head != null && Head.Ended) Head = Head.Parent;
        Attempt a = s.Source; if (a != null) { a.Pending--; if (!normal) a.Invalid = true; }
        // An exception exit invalidates the attempt and retires before any milestone is
        // considered.
        if (!normal) { Retire(); return; }
        if (s.Token == Initialize && s.Offset == 1049 && Raw.Static("GameController","Instance") == s.Instance && Head == null) initializedRoot = s.Instance;
        // A FileRead result counts if this frame ended positive or the same object was recorded by
        // an earlier positive read.
        if (s.Token == FileRead && s.Offset == 84 && result != null)
        {
            bool found = false;
            for (int i = 0; i < fileModels.Count; i++) if (fileModels[i] == result) found = true;
            if (s.Positive) { fileModels.Add(result); found = true; }
            if (found) fileRead = true;
        }
        if (s.Token == CatalogRead && s.Offset == 154 && fileRead) { catalogDictionary = Raw.Get(s.Instance, "dictGameSave"); catalogReady = true; }
        // Milestones build on each other. CatalogEnd and FlushEnd need Saved first, ManualEnd
        // needs FlushEnd, StocksEnd needs StartGameEnd, and CallbackEnd needs StocksEnd. Saved
        // needs a JsonWrite nested in JsonValidate, FlushCommit and SaveCapture.
        if (a != null && !a.Invalid)
        {
            if (s.Token == SoftwareCreate && s.Offset == 1592 && LoginParent(s) && Raw.Alive(s.Born) && Raw.Alive(result))
            { a.LoginWindow = result; a.SoftwareTree = s.Born; }
            if (s.Token == ShowLogin && s.Offset == 53 && a.LoginWindow != null) a.LoginEnd = true;
            if (s.Token == LoadData && s.Offset == 533 && s.Input != null && (string)Raw.Get(Raw.Get(a.Root, "sPlayer"),"sId") == (string)Raw.Get(s.Input,"sId"))
            { a.Loaded = true; if (a.LoginWindow != null) a.LoginEnd = true; }
            if (s.Token == CatalogRead && s.Offset == 154 && ParentToken(s, NewGame) && a.Saved) a.CatalogEnd = true;
            if (s.Token == NewGame && s.Offset == 1922 && s.Positive) a.SourceEnd = true;
            if (s.Token == LoadGame && s.Offset == 2909 && a.Loaded) a.SourceEnd = true;
            if (s.Token == JsonWrite && s.Writer && s.Offset == 24 && !string.IsNullOrEmpty(s.Path) && ParentToken(s, JsonValidate) && ParentToken(s, FlushCommit) && ParentToken(s, SaveCapture)) a.Saved = true;
            if (s.Token == JsonValidate && s.Positive && s.Offset == 27 && a.Saved && ParentToken(s, FlushCommit)) a.FlushEnd = true;
            if (s.Token == FlushCommit && s.Offset == 6 && a.FlushEnd && ParentToken(s, SaveCapture)) a.ManualEnd = true;
            if (s.Token == FlushMaterialize && s.Offset == 1775) a.CaptureEnd = true;
            if (s.Token == SaveCapture && s.Offset == 195 && s.Positive && a.Saved && a.Recovery) a.SourceEnd = true;
            if (s.Token == Title && s.Offset == 208 && !Raw.Flag(s.Instance, "bIsReboot")) a.ClickEnd = true;
            if (s.Token == FadeArm && s.Offset == 355 && a.Registration != null && a.Registration.Tween == s.Tween) a.FadeEnd = true;
            if (s.Token == StartGame && s.Offset == 207) a.StartGameEnd = true;
            if (s.Token == LoginCallback && s.Offset == 372 && Dispatching == a.Registration && a.StartGameEnd) a.StocksEnd = true;
            if (s.Token == FadeFinish && s.Positive && s.Offset == 34 && Dispatching == a.Registration && a.StocksEnd) a.CallbackEnd = true;
        }
        // The snapshot must have the attempt's root. For a recovery with Prior set, it must also
        // match the world taken before saving.
        if (a != null && !a.Invalid && a.Pending == 0 && Complete(a))
        {
            World world = World.Take(); if (world == null || world.Root != a.Root || a.Prior != null && !a.Prior.Same(world)) a.Invalid = true; else a.Completed = world;
        }
        // Frame runs only after a top-level Update reaches offset 462.
        if (s.Token == Update && s.Offset == 462 && Head == null && Dispatching == null) Frame();
    }
    /// <summary>
    /// For example, a LoadGame attempt needs SourceEnd, set at offset 2909 after Loaded, plus the
    /// six login flags. A new game also needs the four save flags and CatalogEnd. A recovery needs
    /// SourceEnd and the four save flags only.
    /// </summary>
    static bool Complete(Attempt a)
    {
        if (!a.SourceEnd) return false;
        if (a.Recovery) return a.Saved && a.FlushEnd && a.ManualEnd && a.CaptureEnd;
        if (a.New && !(a.Saved && a.FlushEnd && a.ManualEnd && a.CaptureEnd && a.CatalogEnd)) return false;
        return a.LoginEnd && a.ClickEnd && a.FadeEnd && a.StocksEnd && a.CallbackEnd && a.StartGameEnd;
    }
    /// <summary>
    /// Publishes a completed attempt once nothing is open and the world is unchanged. Clearing
    /// Source lets Current pass afterwards.
    /// </summary>
    internal static void Frame()
    {
        if (!Plugin.OnThread) return;
        Attempt a = Source;
        if (a != null && !a.Invalid && a.Completed != null && a.Pending == 0 && Head == null && Dispatching == null)
        {
            World now = World.Take(); bool loginOwnership = a.Recovery || LoginBelongs(a, a.Login);
            if (now == null || !loginOwnership || !a.Completed.Same(now) || !NativeContract.Intact() ||
                 Plugin.Bridge == null || !Plugin.Bridge.TryMarkReady(a.Epoch)) { Retire(); }
            else { ready = now; neutral = now; Source = null; }
        }
        // Retires as soon as the live world drifts from the published one.
        if (ready != null && !ready.Same(World.Take())) Retire();
        if (Plugin.Bridge != null && Plugin.Bridge.NeedsPump) Plugin.Bridge.Pump();
    }
}
/// <summary>
/// Checks that the generator given with a method matches that method. A MonoMod Cecil shim has its
/// libraries hash-checked and its parameters and locals compared; otherwise the generator must be
/// the runtime's DynamicMethod generator type.
/// </summary>
sealed class InstructionVerification
{
    readonly MethodBase original; readonly object body; readonly System.Collections.IDictionary locals;
    readonly MethodInfo resolveType; readonly bool implicitThis;
    /// <summary>
    /// Reads a public instance property by name. A missing property throws NullReferenceException.
    /// </summary>
    static object Property(object value, string name)
    { return value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public).GetValue(value, null); }
    /// <summary>
    /// The assembly must carry the given name and live beside Harmony's assembly. The file's
    /// SHA-256, as uppercase hex without dashes, must equal hash.
    /// </summary>
    static Assembly Library(Type type, string name, string hash)
    {
        Assembly a = type.Assembly;
        string file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Harmony).Assembly.Location), name + ".dll"));
        if (a.GetName().Name != name || !string.Equals(Path.GetFullPath(a.Location), file, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Original generator library location changed.");
        using (var sha = System.Security.Cryptography.SHA256.Create())
            if (BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "") != hash)
            { throw new InvalidOperationException("Original generator library changed."); }
        return a;
    }
    Type Resolve(object reference) { return (Type)resolveType.Invoke(null, new object[] { reference }); }
    internal InstructionVerification(MethodBase method, ILGenerator generator)
    {
        original = method; if (generator == null) throw new InvalidOperationException("Original generator absent.");
        // A public Target field marks the shim path. Without it the generator must match the plain
        // runtime type below.
        Type type = generator.GetType(); FieldInfo target = type.GetField("Target", BindingFlags.Instance | BindingFlags.Public);
        if (target != null)
        {
            object raw = target.GetValue(generator); Type rt = raw == null ? null : raw.GetType();
            if (rt == null || rt.FullName != "MonoMod.Utils.Cil.CecilILGenerator") throw new InvalidOperationException("Unsupported original generator shim.");
            Assembly mod = Library(rt, "MonoMod.Utils", "9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9");
            Type proxy = mod.GetType("MonoMod.Utils.Cil.ILGeneratorShim", true);
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != (Type)proxy.GetProperty("ProxyType", BindingFlags.Static | BindingFlags.Public).GetValue(null, null) ||
                type.GetGenericArguments()[0] != rt) throw new InvalidOperationException("Unbound original generator proxy.");
            object il = rt.GetField("IL", BindingFlags.Instance | BindingFlags.Public).GetValue(raw);
            Assembly cecil = Library(il.GetType(), "Mono.Cecil", "7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6");
            resolveType = mod.GetType("MonoMod.Utils.ReflectionHelper", true).GetMethod("ResolveReflection", BindingFlags.Static | BindingFlags.Public,
                null, new[] { cecil.GetType("Mono.Cecil.TypeReference", true) }, null);
            if (resolveType == null) throw new InvalidOperationException("Original generator type resolver absent.");
            body = Property(il, "Body"); object cecilMethod = Property(body, "Method");
            implicitThis = (bool)Property(cecilMethod, "HasThis");
            System.Collections.IList parameters = (System.Collections.IList)Property(cecilMethod, "Parameters");
            // offset is 1 when the method has an instance receiver that the Cecil method lists as
            // an explicit first parameter. For example, an instance method with two parameters and
            // HasThis false needs three.
            ParameterInfo[] real = method.GetParameters(); int offset = (method.IsStatic || implicitThis) ? 0 : 1;
            if ((implicitThis && method.IsStatic) || parameters.Count != real.Length + offset) throw new InvalidOperationException("Original generator arguments changed.");
            if (offset != 0)
            {
                // A value-type receiver is expected to be passed by reference.
                Type receiver = method.DeclaringType; if (receiver.IsValueType) receiver = receiver.MakeByRefType();
                if (Resolve(Property(parameters[0], "ParameterType")) != receiver) throw new InvalidOperationException("Original generator receiver changed.");
            }
            for (int i = 0; i < real.Length; i++) if (Resolve(Property(parameters[i + offset], "ParameterType")) != real[i].ParameterType) throw new InvalidOperationException("Original generator parameter type changed.");
            // _Variables maps each LocalBuilder to its Cecil variable, which Variable uses.
            FieldInfo f = rt.GetField("_Variables", BindingFlags.Instance | BindingFlags.NonPublic);
            locals = (System.Collections.IDictionary)f.GetValue(raw); return;
        }
        if (type != new DynamicMethod("AogGeneratorIdentity", typeof(void), Type.EmptyTypes).GetILGenerator().GetType()) throw new InvalidOperationException("Unsupported original generator.");
        implicitThis = false;
    }
    /// <summary>
    /// For arguments, the short form needs a byte operand and the long form a short. With
    /// implicitThis the expected index drops by one, so an expected 3 must match an operand of 2.
    /// </summary>
    internal void Variable(OpCode opcode, object operand, int expectedIndex, bool argument)
    {
        if (argument)
        {
            bool longForm = opcode.OperandType == OperandType.InlineVar;
            if (longForm ? !(operand is short) : !(operand is byte)) throw new InvalidOperationException("Original variable operand kind changed.");
            if (implicitThis) expectedIndex = longForm ? (short)(expectedIndex - 1) : (byte)(expectedIndex - 1);
            if (Convert.ToInt32(operand) != expectedIndex) throw new InvalidOperationException("Original variable correspondence changed.");
            return;
        }
        // For locals, the expected index must be within the original body's locals. The type and
        // pinned state must agree on the Cecil side, if present, and on the LocalBuilder.
        LocalBuilder local = operand as LocalBuilder; MethodBody originalBody = original.GetMethodBody();
        if (local == null || expectedIndex < 0 || expectedIndex >= originalBody.LocalVariables.Count) throw new InvalidOperationException("Original variable operand kind changed.");
        LocalVariableInfo reference = originalBody.LocalVariables[expectedIndex]; int actualIndex = local.LocalIndex;
        if (body != null)
        {
            if (!locals.Contains(local)) throw new InvalidOperationException("Unbound original local.");
            object cecil = locals[local]; actualIndex = (int)Property(cecil, "Index");
            System.Collections.IList variables = (System.Collections.IList)Property(body, "Variables");
            // The Cecil variable must sit at its own Index in the body's variable list.
            if (actualIndex < 0 || actualIndex >= variables.Count || variables[actualIndex] != cecil) throw new InvalidOperationException("Unbound original local.");
            object type = Property(cecil, "VariableType"); bool pinned = (bool)Property(type, "IsPinned");
            // A pinned Cecil type is unwrapped to its element type before comparison.
            if (pinned) type = Property(type, "ElementType");
            if (Resolve(type) != reference.LocalType || pinned != reference.IsPinned) throw new InvalidOperationException("Original generator local type changed.");
        }
        if (actualIndex != expectedIndex || local.LocalType != reference.LocalType || local.IsPinned != reference.IsPinned)
        {
            throw new InvalidOperationException("Original local correspondence changed.");
        }
    }
}
}
