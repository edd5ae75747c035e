/*
 * Tests the Turmoil plugin's lifecycle tracker, world identity, request handling and time freeze
 * against the game types. Lifecycle keeps a static stack of boundaries: Enter pushes one for a
 * step kind and owner, and Leave pops it. Any step entered out of place, left out of order or left
 * with an exception sets Poison. The Fixture runs the plugin start on the test thread, which then
 * counts as the game thread, and resets the tracker so each test begins from an empty stack. Level
 * replays the steps that set up a level before its first update.
 */
using System;
using System.IO;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Turmoil;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared helpers. Each test calls GameThread or Level first because Lifecycle and SceneSwitcher
/// state survive between tests.
/// </summary>
static class Fixture
{
    /// <summary>The start runs on this thread and stops at NativeContract.Verify (not CLR 4), making it the game thread.</summary>
    internal static void GameThread()
    {
        // The start's console output is discarded, and the writer is restored even if the start
        // throws.
        var console = Console.Out; Console.SetOut(TextWriter.Null);
        try { new GameObject("start").AddComponent<Plugin>(); } finally { Console.SetOut(console); }
        // Clears the stack, root, poison flag and resume flag that the start or an earlier test
        // may have left.
        Lifecycle.Head = null; Lifecycle.Root = null; Lifecycle.Poison = false; SceneSwitcher.resumeLevelProgress = false;
    }

    /// <summary>
    /// Enters a boundary and marks it normal, so that End's Leave counts as a clean exit.
    /// </summary>
    internal static Boundary Step(Kind kind, object owner) { var b = Lifecycle.Enter(kind, owner); b.Normal = true; return b; }
    internal static void End(Boundary b) => Lifecycle.Leave(b, null, true);

    /// <summary>A level sourced, woken and set up (its model set, as the game's setup does): what precedes the first Update.</summary>
    internal static LevelScript Level()
    {
        GameThread();
        var root = new GameObject("level").AddComponent<LevelScript>();
        // Scene runs and ends inside Source, and Source ends before Awake begins.
        var source = Step(Kind.Source, new object()); var scene = Step(Kind.Scene, null); End(scene); End(source);
        var awake = Step(Kind.Awake, root);
        // Setup runs inside Awake, and the level model is assigned before Setup ends.
        var setup = Step(Kind.Setup, root); root.level = new Turmoil.Level(); root.Initialised = true; End(setup);
        End(awake);
        return root;
    }
}

public class LifecycleTests
{
    [Fact]
    public void ASourcedWokenAndSetUpLevelEndsItsSteps()
    {
        Fixture.Level();
        Assert.True(Lifecycle.SourceEnded && Lifecycle.AwakeEnded && Lifecycle.SetupEnded && !Lifecycle.Poison);
        // Setup alone does not admit the level.
        Assert.False(Lifecycle.Admitted);
    }

    [Fact]
    public void AwakeThatNeedsAResumeMustHaveIt()
    {
        // The resume flag is set and no Scene step follows Source, unlike in Level.
        Fixture.GameThread(); SceneSwitcher.resumeLevelProgress = true;
        var root = new GameObject("level").AddComponent<LevelScript>();
        Fixture.End(Fixture.Step(Kind.Source, new object()));
        var awake = Fixture.Step(Kind.Awake, root);
        var setup = Fixture.Step(Kind.Setup, root); root.level = new Turmoil.Level(); root.Initialised = true; Fixture.End(setup);
        Fixture.End(awake);
        // Ending Awake then poisons, and Awake is not marked as ended.
        Assert.True(Lifecycle.Poison && !Lifecycle.AwakeEnded);
    }

    [Fact]
    public void StepsOutOfPlacePoison()
    {
        // Scene, Profile or SaveFile entered with no open Source each poison on their own.
        Fixture.GameThread(); Fixture.End(Fixture.Step(Kind.Scene, null));
        Assert.True(Lifecycle.Poison);
        Fixture.GameThread(); Fixture.End(Fixture.Step(Kind.Profile, null));
        Assert.True(Lifecycle.Poison);
        Fixture.GameThread(); Fixture.End(Fixture.Step(Kind.SaveFile, new SingleGameSave()));
        Assert.True(Lifecycle.Poison);
        // Entering Awake before any Source has ended poisons already, without a Leave.
        Fixture.GameThread(); Fixture.Step(Kind.Awake, new GameObject("l").AddComponent<LevelScript>()); // no source ended
        Assert.True(Lifecycle.Poison);
    }

    [Fact]
    public void LeavingOutOfOrderOrAbnormallyPoisons()
    {
        Fixture.GameThread();
        var outer = Fixture.Step(Kind.Source, new object()); Fixture.Step(Kind.Listener, null);
        // Ending Source while Listener is still open above it poisons.
        Fixture.End(outer);
        Assert.True(Lifecycle.Poison);
        Fixture.GameThread();
        // A Leave with an exception and normal set to false poisons and empties the stack.
        Lifecycle.Leave(Lifecycle.Enter(Kind.Listener, null), new Exception(), false);
        Assert.True(Lifecycle.Poison && Lifecycle.Head == null);
    }

    [Fact]
    public void ABoundaryOfAnOlderGenerationIsOnlyPopped()
    {
        Fixture.GameThread();
        var update = Fixture.Step(Kind.Update, null);
        // A Source entered inside an Update starts a newer generation, so the older Update is then
        // only popped, without poison.
        var source = Fixture.Step(Kind.Source, new object()); Fixture.End(source); // a new level from inside an update
        Fixture.End(update);
        Assert.True(Lifecycle.Head == null && !Lifecycle.Poison && Lifecycle.SourceEnded);
    }

    [Fact]
    public void BootstrapMustBeTheGamesMainMenuAtTheOutside()
    {
        Fixture.GameThread();
        // An owner that is not a MainMenu is refused with null and poisons.
        Assert.Null(Lifecycle.Enter(Kind.Bootstrap, new object()));
        Assert.True(Lifecycle.Poison);
        Fixture.GameThread();
        Fixture.Step(Kind.Listener, null);
        // Inside an open Listener even a MainMenu owner is refused, since bootstrap must be
        // outermost.
        Assert.Null(Lifecycle.Enter(Kind.Bootstrap, new GameObject("menu").AddComponent<MainMenu>()));
    }

    [Fact]
    public void TheUiIsCompleteWithOneHudAndOneFinanceOfThisLevel()
    {
        Fixture.Level();
        object hud = new object(), finance = new object();
        Fixture.End(Fixture.Step(Kind.HudAwake, hud));
        // HudAwake alone leaves the UI incomplete.
        Assert.False(Lifecycle.UICompleted(hud, finance));
        Fixture.End(Fixture.Step(Kind.HudStart, hud)); Fixture.End(Fixture.Step(Kind.Finance, finance));
        Assert.True(Lifecycle.UICompleted(hud, finance));
        Assert.Same(finance, Lifecycle.Finance);
        // A Finance step with another owner makes the earlier pair incomplete again.
        Fixture.End(Fixture.Step(Kind.Finance, new object()));
        Assert.False(Lifecycle.UICompleted(hud, finance));
        // A second HudAwake for the same level poisons.
        Fixture.End(Fixture.Step(Kind.HudAwake, hud));
        Assert.True(Lifecycle.Poison);
    }

    [Fact]
    public void AGeneratorOutsideAResetIsIgnored()
    {
        Fixture.Level();
        // A Generator entered outside a reset returns an ignored boundary, and nothing is pushed.
        var g = Lifecycle.Enter(Kind.Generator, Lifecycle.Root);
        Assert.True(g.Ignored && Lifecycle.Head == null);
    }

    [Fact]
    public void DrainPumpsTheBridgeForItsPendingCleanup()
    {
        Fixture.GameThread();
        // The bridge gets Plugin.Execute, TimeFreeze.Disarm and Plugin.Mode as callbacks, and the
        // using statement disposes it at the end.
        using var bridge = Plugin.Bridge = new EngineBridge("turmoil", Plugin.Execute, TimeFreeze.Disarm, Plugin.Mode, null, true);
        try
        {
            // Draining with nothing pending has no effect.
            Lifecycle.DrainPending();
            TimeFreeze.Arm();
            bridge.InvalidateSession();
            // After the session is invalidated, draining runs the pending cleanup, which disarms
            // the freeze.
            Lifecycle.DrainPending();
            Assert.False(TimeFreeze.Armed);
        }
        finally { Plugin.Bridge = null; }
    }
}

public class WorldTests
{
    [Fact]
    public void AWorldIsTheSameRootLevelAndReplay()
    {
        var root = Fixture.Level(); var replay = new Turmoil.Replay();
        // Same compares root, level and replay. A different Replay instance alone, with the same
        // Commands, makes two worlds differ.
        var world = new World { Root = root, Level = root.level, Replay = replay, Commands = replay.Commands };
        Assert.True(world.Same(new World { Root = root, Level = root.level, Replay = replay, Commands = replay.Commands }));
        Assert.False(world.Same(new World { Root = root, Level = root.level, Replay = new Turmoil.Replay(), Commands = replay.Commands }));
        Assert.Null(World.Take()); // a level without the replay it runs through has no world
    }
}

public class ExecuteTests
{
    [Fact]
    public void HelloAndReadOfferNoFreezeWhileNoTimeMethodIsPatched()
    {
        // Install gets a fresh Harmony instance; while no time method is patched, no freeze
        // capability is offered.
        TimeFreeze.Install(new HarmonyLib.Harmony("test.turmoil.freeze"));
        foreach (var type in new[] { "hello", "read" })
        {
            var reply = Plugin.Execute(new Request { Type = type });
            Assert.Empty(reply.Capabilities); Assert.Empty(reply.Active);
        }
        // Toggling the freeze is refused in both directions.
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "time-freeze", Enabled = true }));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "time-freeze", Enabled = false }));
    }

    [Fact]
    public void UnknownRequestsAreRefused()
    {
        // speed is not a toggle and time-freeze is not an action, so both are refused.
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "speed" }));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "action", Id = "time-freeze" }));
    }

    [Fact]
    public void ModeIsUnknownOnceTheStartRefused()
    {
        Fixture.GameThread();
        // After the refused start, the plugin is terminal and reports Unknown.
        Assert.True(Plugin.Terminal);
        Assert.Equal(PlayMode.Unknown, Plugin.Mode());
    }
}
