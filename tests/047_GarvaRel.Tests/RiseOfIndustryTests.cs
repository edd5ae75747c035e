/*
 * Tests the Rise of Industry hook transpiler and the Lifecycle that the patched code reports to.
 * Each Bodies method is registered with a kind in Hooks.Kinds and allowed in NativeContract, then
 * patched with Hooks.Transform. The tests then read Lifecycle's Epoch, Busy and Terminal.
 * LifecycleTests drive Enter and Exit directly, staging start parameters through a private static
 * field and wrapping iterators until a world is Ready. ExecuteTests check Plugin.Execute with no
 * lifecycle installed.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using GarvaRel.Modules;
using GarvaRel.RiseOfIndustry;
using Harmony;
using ProjectAutomata;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Bodies
{
    public static int Add(int a, int b) { return a + b; }
    static void Work(object state) { }
    /// <summary>
    /// One WaitCallback and one queue call: the shape the save-queue kind 11 needs.
    /// </summary>
    public static void Queued() { ThreadPool.QueueUserWorkItem(new WaitCallback(Work)); }
    public static void NotQueued() { }
    public static int Logged(int x)
    {
        // A negative input passes through a catch handler and LogError, which are the two events
        // that retire.
        try { if (x < 0) throw new InvalidOperationException(); return x; }
        catch (InvalidOperationException) { UnityEngine.Debug.LogError("caught"); return -1; }
    }
    public static IEnumerator Steps() { yield return 1; }
    public static int Fails(int x) { if (x > 0) throw new InvalidOperationException(); return x; }
}

/// <summary>The hook transpiler applied through Harmony 1 (the stand-in) under the part's own id, as Install does.</summary>
public class TransformTests : IDisposable
{
    static readonly MethodInfo Transform = typeof(Hooks).GetMethod("Transform", BindingFlags.Static | BindingFlags.NonPublic);
    /// <summary>
    /// Patches use NativeContract.Id, so UnpatchAll in Dispose removes only these patches.
    /// </summary>
    readonly HarmonyInstance harmony = HarmonyInstance.Create(NativeContract.Id);
    /// <summary>
    /// The current thread id counts as the main thread for this lifecycle.
    /// </summary>
    readonly Lifecycle life = new Lifecycle(new object(), Thread.CurrentThread.ManagedThreadId);
    MethodInfo target;

    /// <summary>
    /// A new instance per test gives every test its own lifecycle.
    /// </summary>
    public TransformTests() { HookRuntime.Life = life; }

    MethodInfo Hook(string name, int kind)
    {
        // The kind and the allowance are set before Patch, since Harmony runs the transpiler
        // during Patch.
        target = typeof(Bodies).GetMethod(name); Hooks.Kinds[target] = kind; NativeContract.Allow(target, Transform);
        harmony.Patch(target, transpiler: new HarmonyMethod(Transform));
        return target;
    }

    /// <summary>
    /// Every registration and the static Life are undone, so nothing leaks into the next test.
    /// </summary>
    public void Dispose() { harmony.UnpatchAll(NativeContract.Id); if (target != null) { Hooks.Kinds.Remove(target); NativeContract.Allowed.Remove(target); } HookRuntime.Life = null; }

    [Fact]
    public void ASaveKindBodyRunsInsideItsScope_AndKeepsItsResult()
    {
        Hook("Add", 10);
        Assert.True(NativeContract.Intact());
        Assert.Equal(5, Bodies.Add(2, 3));
        // After one call, Epoch reads 1, Busy is back to 0 and nothing turned terminal.
        Assert.Equal((1L, 0, false), (life.Epoch, life.Busy, life.Terminal));
    }

    [Fact]
    public void ABodyThatThrowsStillEndsItsScope_AndTheExceptionGoesOn()
    {
        Hook("Fails", 10);
        Assert.Throws<InvalidOperationException>(() => Bodies.Fails(1));
        // The scope ends even though the body throws, and the exception still reaches the caller.
        Assert.Equal((0, false), (life.Busy, life.Terminal));
    }

    [Fact]
    public void TheSaveQueueBodyNeedsOneCallbackAndOneQueueCall()
    {
        // A body without a callback and a queue call fails to patch. Its allowance is cleared
        // before Queued is patched.
        Assert.ThrowsAny<Exception>(() => Hook("NotQueued", 11));
        harmony.UnpatchAll(NativeContract.Id); NativeContract.Allowed.Remove(target);
        Hook("Queued", 11);
        Bodies.Queued();
        Assert.True(life.Terminal); // the queued callback is not the game's save worker
    }

    [Fact]
    public void CaughtErrorsAndLoggedErrorsRetire()
    {
        Hook("Logged", 14);
        // A normal return leaves Epoch at 0.
        Assert.Equal(4, Bodies.Logged(4));
        Assert.Equal(0L, life.Epoch);
        Assert.Equal(-1, Bodies.Logged(-1));
        Assert.Equal(2L, life.Epoch); // the catch handler and the LogError
    }

    [Fact]
    public void AnIteratorKindReturnsATrackedIterator_HeldUntilItEnds()
    {
        Hook("Steps", 4);
        var steps = Bodies.Steps();
        // Busy stays 1 while the returned iterator is alive and drops to 0 once it is exhausted.
        Assert.Equal(1, life.Busy);
        while (steps.MoveNext()) { }
        Assert.Equal(0, life.Busy);
    }

    [Fact]
    public void AForeignPatchBreaksIntact()
    {
        Hook("Add", 10);
        var other = HarmonyInstance.Create("someone.else");
        other.Patch(target, prefix: new HarmonyMethod(typeof(Bodies).GetMethod("NotQueued")));
        // A prefix from another Harmony id breaks Intact, and the next call turns the lifecycle
        // terminal.
        Assert.False(NativeContract.Intact());
        Bodies.Add(1, 1);
        Assert.True(life.Terminal);
        other.UnpatchAll("someone.else");
    }
}

public class LifecycleTests
{
    readonly Lifecycle life = new Lifecycle(new object(), Thread.CurrentThread.ManagedThreadId);
    /// <summary>
    /// The staged start parameters live in a private static field and are written by reflection.
    /// </summary>
    static readonly FieldInfo Staged = typeof(WorldStartupParameters).GetField("_stagedInstance", BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>The game stages its start parameters with this source, as the world start does.</summary>
    static void Stage(object source)
    {
        var p = new WorldStartupParameters(); typeof(WorldStartupParameters).GetProperty("worldSource").SetValue(p, source); Staged.SetValue(null, p);
    }

    Lifecycle.Intent Start(object source)
    {
        // Kind 1 is entered with the source as an argument and the parameters are staged inside
        // that scope. The intent comes from the scope.
        var s = life.Enter(1, null, new[] { source }); Stage(source); life.Exit(s, true); return s.Intent;
    }

    static IEnumerator Once() { yield return null; }

    [Fact]
    public void AStartIsValidOnlyForAKnownSourceOnTheMainThreadOutsideAnyScope()
    {
        var generate = Start(new WorldStartupParameters.WorldSourceGenerate());
        // A generated world is valid and not a reload, a load source is a reload, and an unknown
        // source is invalid.
        Assert.False(generate.Invalid); Assert.False(generate.Reload); Assert.NotNull(generate.Staged);
        Assert.True(Start(new WorldStartupParameters.WorldSourceLoad()).Reload);
        Assert.True(Start(new object()).Invalid);
        // A start inside an open kind-10 scope is invalid, and so is a start on another thread.
        var open = life.Enter(10, null, new object[0]);
        Assert.True(Start(new WorldStartupParameters.WorldSourceGenerate()).Invalid);
        life.Exit(open, true);
        Lifecycle.Intent off = null; var t = new Thread(() => off = Start(new WorldStartupParameters.WorldSourceGenerate())); t.Start(); t.Join();
        Assert.True(off.Invalid);
    }

    [Fact]
    public void AStartWhoseStagedParametersCarryAnotherSourceIsInvalid()
    {
        var s = life.Enter(1, null, new object[] { new WorldStartupParameters.WorldSourceGenerate() });
        // The staged source has the same type as the entered one but is a different object, so the
        // intent is invalid.
        Stage(new WorldStartupParameters.WorldSourceGenerate());
        life.Exit(s, true);
        Assert.True(s.Intent.Invalid);
    }

    [Fact]
    public void ANewWorldIsReadyOnceItsWorldAndParentStepsEnd_AndNeverAfterAFailure()
    {
        var intent = Start(new WorldStartupParameters.WorldSourceGenerate()); var world = new object();
        var start = life.Enter(2, new object(), new object[0]); // the initializer of the staged start; the steps run inside it
        Assert.False(intent.Invalid);
        // Kind 4 is the world step and kind 8 the parent step. Each scope exits before its wrapped
        // iterator is drained.
        foreach (var (kind, instance) in new[] { (4, world), (8, new object()) })
        {
            var m = life.Enter(kind, instance, new object[0]);
            var it = life.Wrap(Once(), m); life.Exit(m, true);
            while (it.MoveNext()) { }
        }
        life.Exit(start, true);
        Assert.True(intent.WorldDone && intent.ParentDone && !intent.Invalid);
        // Only the started world becomes Ready, and Fail takes that back.
        Assert.True(life.Ready(world)); Assert.False(life.Ready(new object()));
        life.Fail();
        Assert.False(life.Ready(world));
    }

    [Fact]
    public void TheSaveWorkerMustBeTheGamesOwnCallback()
    {
        var save = life.Enter(11, null, new object[0]);
        // A lambda is not the game's callback, so WrapWorker refuses it.
        Assert.Throws<InvalidOperationException>(() => life.WrapWorker(state => { }, save));
        life.Exit(save, true);
    }
}

public class ExecuteTests
{
    [Fact]
    public void AnswersHelloAndRead_RefusesEveryEffect_AndStaysUnknownWithoutALifecycle()
    {
        Assert.Empty(Plugin.Execute(new Request { Type = "hello" }).Capabilities);
        Assert.Equal(Plugin.Version, Plugin.Execute(new Request { Type = "read" }).Version);
        // Effects are refused, and once Life is cleared the mode reads Unknown.
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "action", Id = "any" }));
        HookRuntime.Life = null;
        Assert.Equal(GarvaRel.Access.PlayMode.Unknown, Plugin.Mode());
    }
}
