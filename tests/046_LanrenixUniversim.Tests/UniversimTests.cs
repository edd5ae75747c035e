/*
 * Tests the Universim plugin's Lifecycle hooks, which open an intent per prepare and retire it
 * when a scene load, a save or an iterator step does not fit. It also tests OwnerProof, which
 * stays current only while its roots, its captured reads and the absence of a save hold, and
 * god-point requests. Fixture.Scene shuts down the player loop, starts the plugin and retires the
 * lifecycle, so each test starts without a current intent. Private hooks are called by reflection,
 * and out or ref results are read back from the argument array.
 */
using System;
using System.Reflection;
using System.Threading;
using Game.Planet;
using Game.Services;
using GarvaRel.Access;
using GarvaRel.Modules;
using Lanrenix.Universim;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A plain object with one field, for what a capture reads.</summary>
sealed class Holder { public object Value; }

static class Fixture
{
    /// <summary>A clean scene with the plugin started on this thread (its start waits for the menu).</summary>
    internal static void Scene()
    {
        // The player loop is shut down first, then the plugin starts on this thread and the
        // lifecycle is retired.
        StandInPlayerLoop.Shutdown();
        new GameObject("plugin").AddComponent<Plugin>();
        Assert.True(Lifecycle.ThreadOK);
        Lifecycle.Retire(true);
    }
    /// <summary>
    /// MethodInfo.Invoke writes out and ref results back into args, which is how Prepare and
    /// SaveEnter return values here.
    /// </summary>
    static object Hook(string name, object[] args) => typeof(Lifecycle).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    /// <summary>The game's prepare call on a loader: the intent it opens, balanced by its finalizer.</summary>
    internal static Lifecycle.Intent Prepare(object loader)
    {
        // args[2] is the out slot that receives the intent.
        var args = new object[] { loader, typeof(Holder).GetConstructor(Type.EmptyTypes), null }; Hook("Prepare", args);
        // The finalizer hook gets a null exception and the intent, so the prepare scope is closed
        // before the intent is returned.
        var intent = (Lifecycle.Intent)args[2]; Hook("PrepareFault", new object[] { null, intent });
        return intent;
    }
    internal static object Invoke(string name, params object[] args) => Hook(name, args);
    /// <summary>
    /// f runs on a new thread and is joined, so the hooks see a thread other than the one that
    /// started the plugin.
    /// </summary>
    internal static T OffThread<T>(Func<T> f) { T r = default; var t = new Thread(() => r = f()); t.Start(); t.Join(); return r; }
    /// <summary>
    /// Each call creates new GameInfo and PlanetInfo components as the proof's roots.
    /// </summary>
    internal static OwnerProof Proof() => new OwnerProof { Game = new GameObject("game").AddComponent<GameInfo>(), PlanetInfo = new GameObject("planet").AddComponent<PlanetInfo>() };
}

public class LifecycleTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the scene is reset before each one.
    /// </summary>
    public LifecycleTests() => Fixture.Scene();

    [Fact]
    public void APrepareOpensTheCurrentIntentAndInvalidatesTheOneBefore()
    {
        var first = Fixture.Prepare(new Holder());
        // A balanced prepare leaves the intent current and valid in mode 1, with the lifecycle
        // idle.
        Assert.True(first == Lifecycle.CurrentIntent && first.Mode == 1 && !first.Invalid && Lifecycle.Idle);
        var second = Fixture.Prepare(new Holder());
        // A second prepare invalidates the first.
        Assert.True(first.Invalid && second == Lifecycle.CurrentIntent);
        var off = Fixture.OffThread(() => Fixture.Prepare(new Holder()));
        // A prepare on another thread yields an intent that is already invalid.
        Assert.True(off.Invalid);
    }

    [Fact]
    public void APreparedLoaderMustHoldTheGamesFields()
    {
        var holder = new Holder(); var intent = Fixture.Prepare(holder);
        // Holder lacks the loader's fields, so the Prepared hook invalidates the intent.
        Fixture.Invoke("Prepared", holder, intent);
        Assert.True(intent.Invalid);
    }

    [Fact]
    public void ASceneLoadNotRequestedByTheIntentRetires()
    {
        var intent = Fixture.Prepare(new Holder());
        // A scene request the intent did not make retires it.
        Fixture.Invoke("SceneRequest");
        Assert.True(intent.Invalid);
        intent = Fixture.Prepare(new Holder());
        // The load still completes, but the retired intent records no scene.
        Assert.True(Lifecycle.LoadScene("planet").isDone);
        Assert.True(intent.Invalid && intent.Scenes.Count == 0);
    }

    [Fact]
    public void OperationsAreDoneOnlyForEveryRecordedSceneInOrder()
    {
        var intent = Fixture.Prepare(new Holder());
        // Each record carries a phase, a callback flag and its own async load.
        Lifecycle.SceneRecord Record(int phase) => new Lifecycle.SceneRecord { Phase = phase, Callback = true, Operation = SceneManager.LoadSceneAsync("s" + phase) };
        intent.Scenes.Add(Record(0));
        // One phase-0 record is not enough, while records for phases 0 then 1 pass.
        Assert.False(Lifecycle.OperationsDone(intent, o => o.isDone));
        intent.Scenes.Add(Record(1));
        Assert.True(Lifecycle.OperationsDone(intent, o => o.isDone));
        // An unfinished operation, a missing callback, phase 2 in place of 1 or an invalid intent
        // each make the check fail.
        Assert.False(Lifecycle.OperationsDone(intent, o => false));
        intent.Scenes[1].Callback = false;
        Assert.False(Lifecycle.OperationsDone(intent, o => o.isDone));
        intent.Scenes[1] = Record(2);
        Assert.False(Lifecycle.OperationsDone(intent, o => o.isDone));
        intent.Scenes[1] = Record(1); intent.Invalid = true;
        Assert.False(Lifecycle.OperationsDone(intent, o => o.isDone));
    }

    [Fact]
    public void ASaveOutsideTheIntentsGameRetiresAndStillBalances()
    {
        var intent = Fixture.Prepare(new Holder()); var game = new GameObject("game").AddComponent<GameInfo>();
        // args[1] receives the SaveClaim. The game here is a new GameInfo, not the intent's.
        var args = new object[] { game, null }; Fixture.Invoke("SaveEnter", args);
        // The claim is invalid and the intent is retired. The lifecycle stays busy until the
        // matching exit.
        Assert.True(!((Lifecycle.SaveClaim)args[1]).Valid && intent.Invalid && !Lifecycle.Idle);
        Fixture.Invoke("SaveExit", null, args[1]);
        // After SaveExit the lifecycle is idle again and holds no world.
        Assert.True(Lifecycle.Idle && Lifecycle.World == null);
    }

    [Fact]
    public void AStepOfAnUnknownIteratorRetires()
    {
        var intent = Fixture.Prepare(new Holder());
        // An unrecognised iterator object retires the intent and gets no out value.
        var args = new object[] { new object(), null }; Fixture.Invoke("MoveEnter", args);
        Assert.True(intent.Invalid && args[1] == null);
    }
}

public class OwnerProofTests
{
    public OwnerProofTests() => Fixture.Scene();

    [Fact]
    public void PrepareNeedsTheGameRoots()
    {
        Assert.Equal("No current native world", Assert.Throws<InvalidOperationException>(() => OwnerProof.Prepare()).Message);
    }

    [Fact]
    public void AProofIsCurrentWhileItsRootsItsReadsAndNoSaveStay()
    {
        var p = Fixture.Proof(); var read = new Holder { Value = new object() };
        // The capture records the current reference in Holder.Value.
        p.Capture.Add(read, typeof(Holder).GetField("Value"));
        Assert.True(p.Current());
        ((GameInfo)p.Game).SaveInProgress = true;
        Assert.False(p.Current());
        ((GameInfo)p.Game).SaveInProgress = false; read.Value = new object();
        Assert.False(p.Current());
        p = Fixture.Proof();
        // A proof built over new roots, while the first proof's objects remain, also reports not
        // current.
        Assert.False(p.Current());
    }
}

public class GodPointsTests
{
    public GodPointsTests() => Fixture.Scene();
    /// <summary>
    /// By default this builds a god-point Add; a test can override the id or the operation.
    /// </summary>
    static Request Add(double amount, string id = "god-points-add", string operation = "Add") => new Request { Type = "action", Id = id, Operation = operation, Amount = amount };

    [Fact]
    public void OnlyAWholeAddWithinTheLimitIsTaken()
    {
        var p = Fixture.Proof();
        // A wrong id, Set, zero, a fraction, NaN or MaxAdd + 1 is each refused, and god points
        // cannot be selected as a toggle.
        Assert.Throws<ArgumentException>(() => Effects.AddGodPoints(Add(5, "research-add"), p));
        Assert.Throws<ArgumentException>(() => Effects.AddGodPoints(Add(5, operation: "Set"), p));
        Assert.Throws<ArgumentException>(() => Effects.AddGodPoints(Add(0), p));
        Assert.Throws<ArgumentException>(() => Effects.AddGodPoints(Add(1.5), p));
        Assert.Throws<ArgumentException>(() => Effects.AddGodPoints(Add(double.NaN), p));
        Assert.Throws<ArgumentException>(() => Effects.AddGodPoints(Add(Effects.MaxAdd + 1), p));
        Assert.Throws<ArgumentException>(() => Effects.Select(new Request { Type = "toggle", Id = "god-points-add", Enabled = true }, p));
    }

    [Fact]
    public void AStaleWorldGetsNoGodPoints()
    {
        // A save in progress makes the proof stale.
        var p = Fixture.Proof(); ((GameInfo)p.Game).SaveInProgress = true;
        Assert.Equal("Stale Universim world", Assert.Throws<InvalidOperationException>(() => Effects.AddGodPoints(Add(5), p)).Message);
    }

    [Fact]
    public void ExecuteAnswersReadsAndRefusesEffectsWithoutAWorld()
    {
        Assert.Equal(PlayMode.Loading, Plugin.Mode());
        var read = Plugin.Execute(new Request { Type = "read" });
        // Without an admitted world, a read succeeds with no capabilities or values, an unknown
        // type is refused and the add needs a fresh solo admission.
        Assert.True(read.Ok && read.Capabilities.Length == 0 && read.Values.Count == 0);
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "change" }));
        Assert.Equal("Fresh current solo admission required", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(Add(5))).Message);
    }
}
