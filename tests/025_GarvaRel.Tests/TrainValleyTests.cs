/*
 * Tests how TrainValley tracks game lifecycles, which game is the live World, and the train speed
 * effect. Fixture builds a fresh scene on the test thread, or a started game whose start scope
 * closed cleanly. Lifecycle scopes nest and must close in order on the game thread. A start scope
 * counts only on the one live game. TrainSpeed changes a train's speed multiplier only inside the
 * move step of that train's update scopes, and any failure or invalidation disarms it.
 */
using System;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.TrainValley;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Fixture
{
    /// <summary>A clean scene on this thread: the plugin's start records the game thread (and stops at the identity contract).</summary>
    internal static Game Scene()
    {
        // Shutdown first, so the plugin added next goes through its start again and records this
        // thread.
        StandInPlayerLoop.Shutdown();
        new GameObject("plugin").AddComponent<Plugin>();
        Assert.True(Plugin.OnThread && Plugin.Bridge == null);
        // Retire(true) clears lifecycle state before the game object exists.
        Lifecycle.Retire(true);
        return new GameObject("game").AddComponent<Game>();
    }
    /// <summary>A started game: its start scope closed cleanly on it.</summary>
    internal static Game Started() { Game g = Scene(); Lifecycle.Close(Lifecycle.Begin("start", g), null); Assert.True(Lifecycle.NeedsReady); return g; }
    /// <summary>
    /// Runs f on a new thread and joins it, so the caller gets the result synchronously.
    /// </summary>
    internal static T OffThread<T>(Func<T> f) { T r = default; var t = new Thread(() => r = f()); t.Start(); t.Join(); return r; }
}

public class LifecycleTests
{
    [Fact]
    public void AStartMustEndCleanlyOnTheOneLiveGame()
    {
        Game g = Fixture.Scene();
        // A start on a game other than the scene's game does not set NeedsReady.
        Lifecycle.Close(Lifecycle.Begin("start", new GameObject("other").AddComponent<Game>()), null);
        Assert.False(Lifecycle.NeedsReady);
        // The fresh scene has its own game, so the earlier g no longer counts and its start is
        // also ignored.
        Fixture.Scene();
        Lifecycle.Close(Lifecycle.Begin("start", g), null);
        Assert.False(Lifecycle.NeedsReady);
        g = Fixture.Scene();
        // A start that closes with an exception does not set NeedsReady either.
        Lifecycle.Close(Lifecycle.Begin("start", g), new InvalidOperationException());
        Assert.False(Lifecycle.NeedsReady);
        Fixture.Started();
    }

    [Fact]
    public void AReentrantStartOrAnOutOfOrderCloseInvalidates()
    {
        Game g = Fixture.Started();
        // Opening a start inside an open profile scope makes the start fail at once.
        var profile = Lifecycle.Begin("profile", null); var start = Lifecycle.Begin("start", g);
        Assert.True(start.Failed);
        // Closing profile before start is out of order, which fails profile as well and clears
        // NeedsReady.
        Lifecycle.Close(profile, null); Lifecycle.Close(start, null);
        Assert.True(profile.Failed && !Lifecycle.NeedsReady);
        g = Fixture.Started();
        // A scope begun off the game thread fails immediately and also clears NeedsReady.
        var off = Fixture.OffThread(() => Lifecycle.Begin("profile", null));
        Assert.True(off.Failed && !Lifecycle.NeedsReady);
        Lifecycle.Close(off, null);
    }

    [Fact]
    public void AProfileScopeDisarmsButKeepsTheSource()
    {
        // Opening a profile scope disarms the train speed and hides NeedsReady; closing it cleanly
        // brings NeedsReady back.
        Fixture.Started(); TrainSpeed.Arm(TrainSpeed.Factor);
        var profile = Lifecycle.Begin("profile", null);
        Assert.False(TrainSpeed.Armed || Lifecycle.NeedsReady);
        Lifecycle.Close(profile, null);
        Assert.True(Lifecycle.NeedsReady);
    }

    [Fact]
    public void ReadyNeedsTheBridgeSoNothingIsCurrentHere()
    {
        Game g = Fixture.Started();
        // Ready needs a bridge, and Fixture asserted none exists, so no proof is recorded and the
        // world is not current.
        Lifecycle.Ready(g);
        Assert.Null(Lifecycle.Proof);
        Assert.False(Lifecycle.Current(World.Take(false)));
        Assert.Equal(PlayMode.Unknown, Plugin.Mode());
        Assert.Equal("Current started game required.", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "train-speed", Enabled = true })).Message);
    }

    [Fact]
    public void AWorldIsTheOneLiveGame()
    {
        // Take returns the scene's only game, and two Takes of the same game compare equal through
        // Same.
        Game g = Fixture.Scene(); World w = World.Take(false);
        Assert.True(w.Game == g && w.Same(World.Take(false)));
        new GameObject("second").AddComponent<Game>();
        // With a second Game present there is no single live game, so Take returns null.
        Assert.Null(World.Take(false));
    }
}

public class TrainSpeedTests
{
    /// <summary>
    /// Every test starts from a fresh scene with earlier lifetimes invalidated and the effect armed
    /// at TrainSpeed.Factor.
    /// </summary>
    public TrainSpeedTests() { Fixture.Scene(); TrainSpeed.InvalidateLifetimes(); TrainSpeed.Arm(TrainSpeed.Factor); }
    /// <summary>
    /// Passes the train's own multiplier through Getter by ref, so the returned value is what the
    /// getter reports.
    /// </summary>
    static float Read(Train t) { float v = t.SPEED_MUTIPLIER; TrainSpeed.Getter(t, ref v); return v; }

    [Fact]
    public void OnlyTheMovingStepOfATrainsUpdateReadsTheFactor()
    {
        var t = new Train { speedMultiplier = 1.5f }; var other = new Train { speedMultiplier = 1.5f };
        Assert.Equal(1.5f, Read(t));
        var u = TrainSpeed.UpdateBegin(t); var s = TrainSpeed.FullBegin(t);
        Assert.Equal(1.5f, Read(t));
        TrainSpeed.MoveBegin(t);
        // Only inside Update, Full and Move on t does 1.5 become 3, so the factor here is 2. The
        // other train still reads 1.5.
        Assert.Equal(3f, Read(t));
        Assert.Equal(1.5f, Read(other));
        TrainSpeed.FullEnd(s, null); TrainSpeed.UpdateEnd(u, null);
        // Ending the scopes in reverse order restores 1.5 and keeps the effect armed.
        Assert.Equal(1.5f, Read(t));
        Assert.True(TrainSpeed.Armed);
    }

    [Fact]
    public void ABoundaryLeavesTheSpeedAndAFailureDisarms()
    {
        var t = new Train { speedMultiplier = 1f };
        var u = TrainSpeed.UpdateBegin(t); var s = TrainSpeed.FullBegin(t); TrainSpeed.MoveBegin(t);
        // A stop boundary suspends the factor (1 stays 1), and leaving it cleanly brings back 2.
        var b = TrainSpeed.Enter(t, "stop");
        Assert.Equal(1f, Read(t));
        TrainSpeed.Leave(b, null);
        Assert.Equal(2f, Read(t));
        // Leaving a boundary with an exception disarms the effect, so the speed reads 1 again.
        TrainSpeed.Leave(TrainSpeed.Enter(t, "transition"), new InvalidOperationException());
        Assert.False(TrainSpeed.Armed);
        Assert.Equal(1f, Read(t));
        TrainSpeed.FullEnd(s, null); TrainSpeed.UpdateEnd(u, null);
    }

    [Fact]
    public void AnInvalidationEndsTheEffectAndTheOpenScopes()
    {
        var t = new Train { speedMultiplier = 1f };
        var u = TrainSpeed.UpdateBegin(t); var s = TrainSpeed.FullBegin(t); TrainSpeed.MoveBegin(t);
        // Retire disarms; arming again does not revive the scopes opened before, so t still reads
        // 1.
        Lifecycle.Retire(true);
        Assert.False(TrainSpeed.Armed);
        TrainSpeed.Arm(TrainSpeed.Factor);
        Assert.Equal(1f, Read(t));
        // Ending a scope from the retired lifetime disarms once more.
        TrainSpeed.FullEnd(s, null);
        Assert.False(TrainSpeed.Armed);
        // UpdateBegin off the game thread returns null instead of a scope.
        Assert.Null(Fixture.OffThread(() => TrainSpeed.UpdateBegin(t)));
    }
}
