/*
 * Tracks one world-start attempt at a time as an Intent and checks that the patched game methods
 * run in the expected order, on the main thread, against matching objects. Enter and Exit bracket
 * each patched call. They keep a per-thread chain of Scopes in the thread-static Execution and
 * count open calls, coroutines and queued workers in Busy. Wrap extends a scope over a returned
 * enumerator, so the enumerator's completion marks the matching stage done. A mismatch marks the
 * intent Invalid, and Retire bumps Epoch and fires Retired. Ready reports true only when nothing
 * is open and every required stage finished for the given world. Shared state changes under Gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ProjectAutomata;

namespace GarvaRel.RiseOfIndustry {
internal sealed class Lifecycle {
/// <summary>
/// One world-start attempt, created by kind 1. Invalid is only ever set to true, so one mismatch
/// spoils the attempt until a new Intent replaces it.
/// </summary>
internal sealed class Intent {
    internal long Serial;
    internal long StageEpoch;
    internal bool Invalid, Reload, WorldDone, ParentDone, LoadDone, EndFrameDone, MenuStartSeen;
    internal object Source, Staged, Initializer, World, Save, Manager, Parent;
    internal int WorldCount, ParentCount, LoadCount, EndCount;
}

/// <summary>
/// One open patched call or wrapped coroutine. Previous links to the enclosing scope on the same
/// thread, and Closed keeps Busy from being decremented twice.
/// </summary>
internal sealed class Scope {
    internal Lifecycle Owner;
    internal Intent Intent;
    internal Scope Previous;
    internal int Kind;
    internal object Instance;
    internal object[] Args;
    internal bool Closed, Queued;
}


internal readonly object Gate;
internal Action Retired;
/// <summary>
/// Incremented by every Retire; kind 15 compares it with Intent.StageEpoch to detect any retirement
/// since staging.
/// </summary>
internal long Epoch;
/// <summary>
/// Counts open Enter scopes, unfinished wrapped iterators and queued workers; Ready requires zero.
/// </summary>
internal int Busy;
/// <summary>
/// Set only by Fail, and it keeps Ready false from then on.
/// </summary>
internal bool Terminal;
internal int MainThread;
private long serial;
internal Intent CurrentIntent;

internal Lifecycle(object gate, int mainThread) { Gate = gate; MainThread = mainThread; }
/// <summary>
/// Always bumps Epoch and invokes Retired; invalidate only decides whether CurrentIntent is also
/// spoiled. Monitor locks are reentrant, so callers already holding Gate can call this.
/// </summary>
internal void Retire(bool invalidate) {
    lock (Gate) {
        Epoch++;
        if (invalidate && CurrentIntent != null) CurrentIntent.Invalid = true;
        Retired?.Invoke();
    }
}
internal void Fail() { lock (Gate) { Terminal = true; Retire(true); } }
/// <summary>
/// Invalidates the intent of the scope running on this thread for this lifecycle, which may differ
/// from CurrentIntent.
/// </summary>
internal void Caught() {
    lock (Gate) {
        if (Execution != null && ReferenceEquals(Execution.Owner, this) && Execution.Intent != null) Execution.Intent.Invalid = true;
        Retire(false);
    }
}

/// <summary>
/// Per-thread, so scopes opened on worker threads do not chain into main-thread scopes.
/// </summary>
[ThreadStatic]
internal static Scope Execution;

internal Scope Enter(int kind, object instance, object[] args) {
    lock (Gate) {
        Scope scope = new Scope();
        scope.Owner = this;
        scope.Kind = kind;
        scope.Instance = instance;
        scope.Args = args;
        scope.Previous = Execution;
        bool main = Thread.CurrentThread.ManagedThreadId == MainThread;
        // Kind 1 retires the previous intent and starts a new one. It starts Invalid if the source
        // is neither a generate nor a load source, if the call is off the main thread, or if
        // anything is open. Example: a WorldSourceLoad on the main thread with Busy 0 gives Reload
        // true and Invalid false.
        if (kind == 1) {
            Retire(true);
            object source = args[0];
            bool supported = source != null && (source.GetType() == typeof(WorldStartupParameters.WorldSourceGenerate) || source.GetType() == typeof(WorldStartupParameters.WorldSourceLoad));
            CurrentIntent = new Intent { Serial = ++serial, Source = source, Reload = source is WorldStartupParameters.WorldSourceLoad, Invalid = !supported || !main || Busy != 0 };
            scope.Intent = CurrentIntent;
        } else if (kind == 2) {
            scope.Intent = CurrentIntent;
            object staged = Raw.Get(typeof(WorldStartupParameters), "_stagedInstance");
            bool valid = main && scope.Intent != null && !scope.Intent.Invalid && scope.Intent.Initializer == null && staged != null && ReferenceEquals(staged, scope.Intent.Staged) && Raw.Get(staged, "<worldSource>k__BackingField") == scope.Intent.Source;
            if (!valid) Retire(true);
            else { scope.Intent.Initializer = instance; Retire(false); }
        } else if (kind == 15) {
            scope.Intent = CurrentIntent;
            object staged = Raw.Get(typeof(WorldStartupParameters), "_stagedInstance");
            bool clean = main && Busy == 0 && scope.Intent != null && !scope.Intent.Invalid &&
                !scope.Intent.MenuStartSeen && scope.Intent.Initializer == null && scope.Intent.StageEpoch == Epoch &&
                staged != null && ReferenceEquals(staged, scope.Intent.Staged) &&
                Raw.Get(staged, "<worldSource>k__BackingField") == scope.Intent.Source &&
                instance != null && instance.GetType() == typeof(MainMenu);
            if (clean) {
                scope.Intent.MenuStartSeen = true;
            }
            Retire(!clean);
        } else {
            // Other kinds inherit the intent of the enclosing scope on this thread, so a call with
            // no hooked caller gets null.
            scope.Intent = Execution != null && ReferenceEquals(Execution.Owner, this) ? Execution.Intent : null;
            if (kind >= 3 && kind <= 9) if (!main || scope.Intent == null || scope.Intent.Invalid || !ReferenceEquals(scope.Intent, CurrentIntent)) Retire(true);
            if (kind == 10 || kind == 11) Retire(false);
            if (kind == 12) {
                // A non-null inherited intent implies Execution is non-null, so reading
                // Execution.Kind here cannot dereference null.
                bool expected = scope.Intent != null && ReferenceEquals(scope.Intent, CurrentIntent) && !scope.Intent.Invalid &&
                    (Execution.Kind == 2 || Execution.Kind == 3);
                Retire(!expected);
            }
            if (kind == 13) Retire(true);
        }
        // Any call off the main thread, except kind 11, spoils the intent.
        if (!main && kind != 11 && scope.Intent != null) scope.Intent.Invalid = true;
        Busy++;
        Execution = scope;
        return scope;
    }
}
/// <summary>
/// Null is ignored and Closed turns repeat calls into no-ops. A successful kind-1 call records the
/// staged instance and the current Epoch, which kinds 2 and 15 later compare against.
/// </summary>
internal void Exit(Scope scope, bool success) {
    if (scope == null) return;
    lock (Gate) {
        if (scope.Closed) return;
        scope.Closed = true;
        Busy--;
        if (!success && scope.Intent != null) scope.Intent.Invalid = true;
        if (success && scope.Kind == 1 && scope.Intent != null && !scope.Intent.Invalid && ReferenceEquals(scope.Intent, CurrentIntent)) {
            object staged = Raw.Get(typeof(WorldStartupParameters), "_stagedInstance");
            if (staged == null || Raw.Get(staged, "<worldSource>k__BackingField") != scope.Intent.Source) scope.Intent.Invalid = true;
            else {
                scope.Intent.Staged = staged;
                scope.Intent.StageEpoch = Epoch;
            }
        }
        // Pops this thread's chain; this assumes scopes close in reverse order of opening.
        Execution = scope.Previous;
    }
}
/// <summary>
/// A null enumerator is treated like a caught error. The per-kind counters enforce a single
/// occurrence: a second kind-4 call raises WorldCount from 1 to 2 and invalidates. Kind 5 stores
/// argument 0 as the world and argument 2 as the save, which kinds 6 and 7 must then pass again.
/// </summary>
internal IEnumerator Wrap(IEnumerator original, Scope methodScope) {
    if (original == null) {
        Caught();
        return original;
    }
    Intent intent;
    int kind;
    lock (Gate) {
        intent = methodScope.Intent;
        kind = methodScope.Kind;
        if (intent == null || !ReferenceEquals(intent, CurrentIntent) || intent.Invalid) Retire(true);
        else if (kind == 4) {
            if (++intent.WorldCount != 1 || (intent.World != null && !ReferenceEquals(intent.World, methodScope.Instance))) intent.Invalid = true;
            intent.World = methodScope.Instance;
        } else if (kind == 5) {
            if (!ReferenceEquals(methodScope.Instance, intent.Initializer) || !intent.Reload || intent.Save != null) intent.Invalid = true;
            else {
                intent.World = methodScope.Args[0];
                intent.Save = methodScope.Args[2];
            }
        } else if (kind == 6) {
            if (!intent.Reload || !ReferenceEquals(methodScope.Args[0], intent.Save) || intent.Manager != null) intent.Invalid = true;
            else intent.Manager = methodScope.Instance;
        } else if (kind == 7) {
            if (++intent.EndCount != 1 || !ReferenceEquals(methodScope.Args[0], intent.Save) || !ReferenceEquals(methodScope.Instance, intent.Manager)) intent.Invalid = true;
        } else if (kind == 8) {
            if (++intent.ParentCount != 1) intent.Invalid = true;
            intent.Parent = methodScope.Instance;
        } else if (kind == 9) intent.Invalid = true;
        // LoadCount is incremented for every kind-5 call with an intent, whichever branch ran
        // above.
        if (kind == 5 && intent != null && ++intent.LoadCount != 1) intent.Invalid = true;
        Busy++;
    }
    // A separate token lets Exit close the method scope while the iterator keeps its own Busy slot
    // until it finishes or is disposed.
    Scope token = new Scope { Owner = this, Intent = intent, Kind = kind, Instance = methodScope.Instance, Args = methodScope.Args };
    // Returns the generic wrapper when needed, so the transpiler's Castclass to the declared
    // return type still succeeds.
    return original is IEnumerator<WorldLoadState> ? new WorldIterator(this, original, token) : (IEnumerator)new Iterator(this, original, token);
}

/// <summary>
/// Each step still runs after a failed check, only spoiling the intent. Execution points at the
/// token during the step, so hooked calls made inside inherit its intent. When the iterator ends or
/// throws, it closes once, and the stage is marked done only if its intent is still current and
/// valid.
/// </summary>
private class Iterator : IEnumerator, IDisposable {
    protected readonly IEnumerator Native;
    private readonly Lifecycle owner;
    private readonly Scope token;
    internal Iterator(Lifecycle owner, IEnumerator native, Scope token) { this.owner = owner; Native = native; this.token = token; }
    public object Current { get { return Native.Current; } }
    public bool MoveNext() {
        lock (owner.Gate) {
            if (token.Closed || Thread.CurrentThread.ManagedThreadId != owner.MainThread || !ReferenceEquals(token.Intent, owner.CurrentIntent)) {
                if (token.Intent != null) token.Intent.Invalid = true;
                owner.Retire(false);
            }
        }
        Scope previous = Execution;
        Execution = token;
        bool normal = false, result = false;
        try { result = Native.MoveNext(); normal = true; return result; }
        finally {
            Execution = previous;
            if (!normal || !result) lock (owner.Gate) {
                if (!token.Closed) {
                    token.Closed = true;
                    owner.Busy--;
                    Intent intent = token.Intent;
                    if (intent != null) {
                        if (!normal || !ReferenceEquals(intent, owner.CurrentIntent)) intent.Invalid = true;
                        else if (!intent.Invalid) {
                            if (token.Kind == 4) intent.WorldDone = true;
                            if (token.Kind == 5) intent.LoadDone = true;
                            if (token.Kind == 7) intent.EndFrameDone = true;
                            if (token.Kind == 8) intent.ParentDone = true;
                        }
                    }
                }
            }
        }
    }
    public void Reset() { throw new NotSupportedException(); }
    /// <summary>
    /// Disposing before completion releases the Busy slot and spoils the intent. After completion
    /// the token is already Closed, so only the inner enumerator is disposed.
    /// </summary>
    public void Dispose() {
        try { (Native as IDisposable)?.Dispose(); }
        finally { lock (owner.Gate) { if (!token.Closed) { token.Closed = true; owner.Busy--; if (token.Intent != null) token.Intent.Invalid = true; } } }
    }
}
private sealed class WorldIterator : Iterator, IEnumerator<WorldLoadState> {
    internal WorldIterator(Lifecycle owner, IEnumerator native, Scope token) : base(owner, native, token) { }
    WorldLoadState IEnumerator<WorldLoadState>.Current { get { return (WorldLoadState)Native.Current; } }
}
/// <summary>
/// Accepts only the one expected game callback, and only from a kind-11 scope. The Busy slot lasts
/// until close runs, either from the wrapper's finally or through HookRuntime. The Interlocked flag
/// makes sure only the first close decrements.
/// </summary>
internal WaitCallback WrapWorker(WaitCallback original, Scope storage) {
    if (storage == null || storage.Kind != 11 || original == null || original.Method.Module != typeof(World).Module || original.Method.MetadataToken != 100686332) {
        throw new InvalidOperationException("Unerwarteter Savecallback");
    }
    lock (Gate) {
        Busy++;
        storage.Queued = true;
    }
    int closed = 0;
    WaitCallback wrapper = null;
    Action close = () => {
        lock (Gate) if (Interlocked.Exchange(ref closed, 1) == 0) Busy--;
        HookRuntime.CompleteWorker(wrapper);
    };
    wrapper = state => {
        try { original(state); }
        finally { close(); }
    };
    HookRuntime.Worker(wrapper, close);
    return wrapper;
}

/// <summary>
/// If QueueUserWorkItem returns false or throws, accepted stays false and the worker is cancelled
/// in HookRuntime.
/// </summary>
internal bool Queue(WaitCallback callback) {
    bool accepted = false;
    try {
        accepted = ThreadPool.QueueUserWorkItem(callback);
        return accepted;
    } finally {
        if (!accepted) HookRuntime.CancelWorker(callback);
    }
}
/// <summary>
/// The world is compared by reference. Reload attempts also need the load and end-frame stages
/// finished.
/// </summary>
internal bool Ready(object world) { lock (Gate) { Intent i = CurrentIntent; return !Terminal && Busy == 0 && Thread.CurrentThread.ManagedThreadId == MainThread && i != null && !i.Invalid && i.World == world && i.WorldDone && i.ParentDone && (!i.Reload || (i.LoadDone && i.EndFrameDone)); } }
}
}
