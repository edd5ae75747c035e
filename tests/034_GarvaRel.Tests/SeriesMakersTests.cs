/*
 * Tests the SeriesMakers plugin. Lifecycle tracks one game-thread run at a time through Begin,
 * Close, Early, Wrap and Retire. In these tests it records a candidate only for a successful new
 * run on the current manager. Capture and World snapshot objects and report when they change,
 * while the IL transforms insert calls before anchor instructions and refuse unexpected bodies.
 * Plugin and Lifecycle hold static state, so tests run serially.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Game;
using GarvaRel.Modules;
using GarvaRel.SeriesMakers;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LifecycleTests
{
    readonly GameManager manager;

    /// <summary>A manager with its SaveGames, as the update hook hands it over on the game thread.</summary>
    public LifecycleTests()
    {
        // Retire(true) ends any scope an earlier test left open; GameThread and Manager are static
        // and set for every test.
        Plugin.GameThread = Thread.CurrentThread.ManagedThreadId; Lifecycle.Retire(true);
        manager = new GameObject("manager").AddComponent<GameManager>();
        typeof(GameManager).GetProperty("SaveGames").SetValue(manager, new SaveGames());
        Plugin.Manager = manager;
    }

    /// <summary>
    /// Lets a test close a scope and read its result in one expression.
    /// </summary>
    static Lifecycle.Scope Closed(Lifecycle.Scope s, bool normal) { Lifecycle.Close(s, normal); return s; }

    [Fact]
    public void ACleanNewRunOnTheManagerBecomesTheCandidate()
    {
        var s = Lifecycle.Begin("new", manager); s.Success = true;
        Assert.Same(manager, Closed(s, true).Candidate.Manager);
        Assert.Null(Lifecycle.Proof); // only Ready proves it, behind NativeContract.Intact
    }

    [Fact]
    public void ARunOpenedOffTheGameThread_OrWhileAnotherIsOpen_Fails()
    {
        // Begin on another thread still returns a scope, but marks it failed instead of throwing.
        Lifecycle.Scope off = null; var t = new Thread(() => off = Lifecycle.Begin("new", manager)); t.Start(); t.Join();
        Assert.True(off.Failed);
        // This fails because off, though failed, is still open: a failed scope keeps the run busy
        // until it is closed.
        var nested = Lifecycle.Begin("load", manager);
        Assert.True(nested.Failed);
        Lifecycle.Close(nested, true); Lifecycle.Close(off, true);
        // Once both are closed, a fresh Begin succeeds.
        var clean = Lifecycle.Begin("new", manager);
        Assert.False(clean.Failed); Lifecycle.Close(clean, false);
    }

    [Fact]
    public void ANewRunWithoutSuccess_OrAStaleOne_RecordsNothing()
    {
        // Without Success set, closing normally records no candidate.
        Assert.Null(Closed(Lifecycle.Begin("new", manager), true).Candidate);
        var s = Lifecycle.Begin("new", manager); s.Success = true;
        // Retire marks the open scope failed, so closing it afterwards records nothing even though
        // Success was set.
        Lifecycle.Retire(true);
        Assert.True(s.Failed); Assert.Null(Closed(s, true).Candidate);
    }

    [Fact]
    public void ASaveKeepsAPendingRunValid_AndOnlyReleasesBusy()
    {
        var run = Lifecycle.Begin("new", manager); run.Success = true;
        var save = Closed(Lifecycle.Begin("save", manager), true);
        Assert.True(save.Failed && save.Candidate == null); // opened while the run was open
        Assert.False(run.Failed);
        Assert.NotNull(Closed(run, true).Candidate);
    }

    [Fact]
    public void EarlyKeepsTheRunOnlyFromInsideItOnItsManager()
    {
        // Executing names the scope whose body is running, which Early compares against.
        var s = Lifecycle.Begin("new", manager); Lifecycle.Executing = s;
        Lifecycle.Early(manager);
        Assert.False(s.Failed);
        // Early with any object other than the scope's manager fails the scope.
        Lifecycle.Early(new object());
        Assert.True(s.Failed);
        Lifecycle.Executing = null; Lifecycle.Close(s, false);
        s = Lifecycle.Begin("load", manager);
        Lifecycle.Early(manager); // not executing inside it
        Assert.True(s.Failed); Lifecycle.Close(s, false);
    }

    [Fact]
    public void AMissingIteratorClosesItsRunAsFailed()
    {
        var s = Lifecycle.Begin("load", manager);
        // Wrap returns null for a null iterator and closes the scope as failed itself, so the
        // caller does not close it.
        Assert.Null(Lifecycle.Wrap(null, s));
        Assert.True(s.Closed && s.Failed);
        var next = Lifecycle.Begin("new", manager);
        Assert.False(next.Failed); // busy was released
        Lifecycle.Close(next, false);
    }
}

public class WorldTests
{
    /// <summary>
    /// One field each of char, sbyte and ushort, all starting at nonzero values.
    /// </summary>
    sealed class Letter { internal char Value = 'a'; internal sbyte Small = -1; internal ushort Wide = 1; }

    [Fact]
    public void ACaptureOfCharSbyteAndUshortFieldsStaysCurrentUntilOneChanges()
    {
        var c = new Capture(); var l = new Letter(); c.Fields(l);
        Assert.True(c.Current());
        l.Wide = 2; Assert.False(c.Current());
    }

    [Fact]
    public void WorldsMatchWhileTheirRootsHold()
    {
        var m = new GameObject("manager").AddComponent<GameManager>(); Plugin.Manager = m;
        // Take returns null while the manager has no SaveGames.
        Assert.Null(World.Take(false)); // no SaveGames yet
        typeof(GameManager).GetProperty("SaveGames").SetValue(m, new SaveGames());
        var a = World.Take(true); var b = World.Take(false);
        Assert.True(a.Same(b) && a.Roots.Current());
        // Replacing SaveGames with a new instance makes a's roots stale, so a no longer matches a
        // fresh world.
        typeof(GameManager).GetProperty("SaveGames").SetValue(m, new SaveGames());
        Assert.False(a.Roots.Current()); Assert.False(a.Same(World.Take(false)));
        // Cleared so later tests see no manager.
        Plugin.Manager = null;
    }
}

public class TransformTests
{
    static readonly MethodInfo LogError = typeof(Tools).GetMethod("LogError");
    static readonly MethodInfo Invoke = typeof(GameManager.DataDelegates.LoadedSaveGame).GetMethod("Invoke");

    [Fact]
    public void NewBodyGetsBadBeforeItsOneLoggedError()
    {
        var label = new Label();
        // The label on the LogError call stands for a branch target in a real body.
        var r = LifecycleHooks.NewTransform(new[] { new CodeInstruction(OpCodes.Ldstr, "x"), new CodeInstruction(OpCodes.Call, LogError) { labels = { label } } }).ToList();
        Assert.Equal(new[] { null, "Bad", "LogError" }, r.Select(i => (i.operand as MethodInfo)?.Name));
        // The label moves to the inserted Bad call, so branches into the error path run Bad first.
        Assert.Equal(label, r[1].labels.Single()); Assert.Empty(r[2].labels);
    }

    [Fact]
    public void LoadBodyHandsTheLoadedCallbackToLifecycle()
    {
        var r = LifecycleHooks.LoadTransform(new[] { new CodeInstruction(OpCodes.Call, LogError), new CodeInstruction(OpCodes.Callvirt, Invoke), new CodeInstruction(OpCodes.Call, LogError) }).ToList();
        // Each LogError gets a Bad call in front of it, and the delegate Invoke is replaced by
        // LoadedCall.
        Assert.Equal(new[] { "Bad", "LogError", "LoadedCall", "Bad", "LogError" }, r.Select(i => (i.operand as MethodInfo)?.Name));
        // A static call replaces the virtual delegate call.
        Assert.Equal(OpCodes.Call, r[2].opcode);
    }

    [Fact]
    public void BodiesWithOtherAnchorCountsAreRefused()
    {
        // ToList drains each result, so the refusal is raised inside the assertion even if a
        // transform yields lazily.
        Assert.Throws<InvalidOperationException>(() => LifecycleHooks.NewTransform(new[] { new CodeInstruction(OpCodes.Ret) }).ToList());
        // The new-run body must contain exactly one LogError; the load body below has two LogError
        // calls but no Invoke.
        Assert.Throws<InvalidOperationException>(() => LifecycleHooks.NewTransform(new[] { new CodeInstruction(OpCodes.Call, LogError), new CodeInstruction(OpCodes.Callvirt, Invoke) }.Concat(new[] { new CodeInstruction(OpCodes.Call, LogError) })).ToList());
        Assert.Throws<InvalidOperationException>(() => LifecycleHooks.LoadTransform(new[] { new CodeInstruction(OpCodes.Call, LogError), new CodeInstruction(OpCodes.Call, LogError) }).ToList());
    }
}

public class ExecuteTests
{
    [Fact]
    public void AnswersHelloAndRead_RefusesEveryEffect_AndStaysUnknownUnverified()
    {
        // An empty capability list means no effect is offered.
        Assert.Empty(Plugin.Execute(new Request { Type = "hello" }).Capabilities);
        Assert.Equal(Plugin.Version, Plugin.Execute(new Request { Type = "read" }).Version);
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "any", Enabled = true }));
        // Even on the game thread the mode stays Unknown.
        Plugin.GameThread = Thread.CurrentThread.ManagedThreadId;
        Assert.Equal(GarvaRel.Access.PlayMode.Unknown, Plugin.Mode());
    }
}
