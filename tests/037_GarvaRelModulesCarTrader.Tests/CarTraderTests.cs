/*
 * Exercises the CarTrader module's pure rules, its fault reporter and its refusal to start without
 * the game. The rules tests call CarTraderRules with literal arguments and check the play mode,
 * the zero target, confirmation and loader-patch recognition. ActionFault and Effects keep static
 * state. A test installs a list as the sink, opens an owner with Begin, feeds phases, guards and
 * exceptions, and reads the single line written at Finish. Parallel test runs are switched off for
 * the assembly because these statics and the plugin start are shared.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Modules.CarTrader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RulesTests
{
    [Fact]
    public void ModeIsSinglePlayerOnlyForAnOwnLoadedCalmWorldWithFreshProofAndStableAge()
    {
        // This is the passing baseline, and it is the only combination here that yields
        // SinglePlayer. Each following line changes exactly one of its arguments.
        Assert.Equal(PlayMode.SinglePlayer, CarTraderRules.Mode(true, false, true, true, false, 0, 0, 1000));
        // A false first argument, a true second one or a nonzero sixth one each give Unknown
        // rather than Loading.
        Assert.Equal(PlayMode.Unknown, CarTraderRules.Mode(false, false, true, true, false, 0, 0, 1000));
        Assert.Equal(PlayMode.Unknown, CarTraderRules.Mode(true, true, true, true, false, 0, 0, 1000));
        Assert.Equal(PlayMode.Unknown, CarTraderRules.Mode(true, false, true, true, false, 1, 0, 1000));
        // These cases give Loading: a true fifth argument, a seventh argument of 1001 or -1
        // against an eighth of 1000, or an eighth argument of 999.
        Assert.Equal(PlayMode.Loading, CarTraderRules.Mode(true, false, true, true, true, 0, 0, 1000));
        Assert.Equal(PlayMode.Loading, CarTraderRules.Mode(true, false, true, true, false, 0, 1001, 1000));
        Assert.Equal(PlayMode.Loading, CarTraderRules.Mode(true, false, true, true, false, 0, -1, 1000));
        Assert.Equal(PlayMode.Loading, CarTraderRules.Mode(true, false, true, true, false, 0, 0, 999));
    }

    [Fact]
    public void TargetZeroNeedsAKnownIdAPausedGameAndAPlausibleValue()
    {
        // Each known id returns 0 as the value to write. Scrap at 1000000 and reputation at 100
        // still count as plausible.
        Assert.Equal(0, CarTraderRules.TargetZero("scrap-zero", 1000000, true));
        Assert.Equal(0, CarTraderRules.TargetZero("reputation-zero", 100, true));
        // An id outside the known set is refused with a message containing Unbekannte.
        Assert.Contains("Unbekannte", Assert.Throws<ArgumentException>(() => CarTraderRules.TargetZero("money-zero", 5, true)).Message);
        // The pause is reported before an implausible value.
        Assert.Contains("pausieren", Assert.Throws<ArgumentException>(() => CarTraderRules.TargetZero("lawfulness-zero", 101, false)).Message);
        // Once the game is paused, 101 lawfulness and -1 scrap are both rejected as out of range.
        Assert.Contains("unplausibel", Assert.Throws<ArgumentException>(() => CarTraderRules.TargetZero("lawfulness-zero", 101, true)).Message);
        Assert.Contains("unplausibel", Assert.Throws<ArgumentException>(() => CarTraderRules.TargetZero("scrap-zero", -1, true)).Message);
    }

    [Fact]
    public void ConfirmedWhenOnlyTheNamedStatChangedToZero()
    {
        // The leading 0 and the pair 50, 0 describe the named stat. The other four before/after
        // pairs must not move.
        Assert.True(CarTraderRules.Confirmed(0, 10, 10, 2, 2, 50, 0, 7, 7, 9, 9, "scrap-zero"));
        // If the named stat ends at 1 instead of 0, confirmation fails.
        Assert.False(CarTraderRules.Confirmed(1, 10, 10, 2, 2, 50, 1, 7, 7, 9, 9, "scrap-zero"));
        // Any other pair changing also fails confirmation, as 10 to 11, 2 to 3 or 7 to 0 show
        // below.
        Assert.False(CarTraderRules.Confirmed(0, 10, 11, 2, 2, 50, 0, 7, 7, 9, 9, "scrap-zero"));
        Assert.False(CarTraderRules.Confirmed(0, 10, 10, 2, 3, 50, 0, 7, 7, 9, 9, "scrap-zero"));
        Assert.False(CarTraderRules.Confirmed(0, 10, 10, 2, 2, 50, 0, 7, 0, 9, 9, "scrap-zero"));
    }

    [Fact]
    public void OnlyThreePreloaderFixesAreKnownLoaderPatches()
    {
        // Both the loader assembly name and the full type name must match; neither one alone is
        // enough.
        Assert.True(CarTraderRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.False(CarTraderRules.KnownLoaderPatch("BepInEx", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.False(CarTraderRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.Other"));
    }
}

/// <summary>
/// Checks that ActionFault buffers faults for one owning action and writes them only when that
/// owner finishes.
/// </summary>
public class ActionFaultTests
{
    /// <summary>
    /// Routes ActionFault output into a fresh list for the calling test. The sink is static, so
    /// each test replaces the previous one.
    /// </summary>
    static List<string> Sink() { var lines = new List<string>(); ActionFault.Sink = lines.Add; return lines; }

    [Fact]
    public void TheFirstFaultIsReportedWithItsPhaseProgressAndCauseWhenTheOwnerFinishes()
    {
        var lines = Sink();
        // The first Begin becomes the owner. A Begin while it is open returns null, so only the
        // outer action can finish the report.
        var owner = ActionFault.Begin("scrap-zero");
        Assert.Null(ActionFault.Begin("nested"));
        var progress = new Effects { MainCalls = 2, Stored = 3 };
        ActionFault.Progress(progress); ActionFault.Phase("commit"); ActionFault.Consumed();
        // Only the first failed guard is kept, which is why FirstFalse names confirmed and not
        // later.
        ActionFault.GuardFailed("confirmed", progress); ActionFault.GuardFailed("later", null);
        // The first captured exception and its inner cause appear as Cause[0] and Cause[1]; the
        // second capture is dropped.
        ActionFault.Capture(new InvalidOperationException("first", new ArgumentException("inner")));
        ActionFault.Capture(new InvalidOperationException("second"));
        // Nothing reaches the sink until the owner finishes.
        Assert.Empty(lines);
        ActionFault.Finish(owner);
        var text = Assert.Single(lines);
        // Token is all zeros and Target is unbound because no capture supplied a method token.
        foreach (var part in new[] { "Feature=scrap-zero", "Phase=commit", "Token=00000000", "Target=<not-bound>", "Consumed=True", "ProgressKnown=True", "MainCalls=2", "StoreMarkers=3", "FirstFalse=confirmed", "Cause[0]=System.InvalidOperationException: first", "Cause[1]=System.ArgumentException: inner" })
            Assert.Contains(part, text);
        Assert.DoesNotContain("second", text);
    }

    [Fact]
    public void AHookFaultNamesItsTokenAndOffsetAndNothingIsReportedWithoutAFault()
    {
        var lines = Sink();
        var owner = ActionFault.Begin("reputation-zero");
        // Capture without an exception takes a method token, a phase and an optional offset. The
        // report carries the later call's phase, with token 5 printed as 06000005 and offset 12.
        ActionFault.Capture(null, 318, "final");
        ActionFault.Capture(null, 5, "unpaired", 12);
        ActionFault.Finish(owner);
        Assert.Contains("Phase=unpaired; Token=06000005; Offset=12", Assert.Single(lines));
        // Finishing the same owner again writes nothing more.
        ActionFault.Finish(owner);
        owner = ActionFault.Begin("lawfulness-zero");
        // Finish with null is ignored. An owner that captured no fault writes no line on Finish,
        // so the count stays at one.
        ActionFault.Finish(null);
        ActionFault.Finish(owner);
        Assert.Single(lines);
    }

    [Fact]
    public void EffectsCountOnlyTheRunningActionsEffectRoutines()
    {
        var progress = new Effects();
        // This Enter happens while Running is null and must not be counted.
        Effects.Enter(3596, null, new object[0]);
        Effects.Running = progress;
        try
        {
            // Only calls made while Running points at progress are tallied into it.
            Effects.Enter(3596, null, new object[0]); Effects.Enter(318, null, new object[0]);
            Effects.After(3596, 4); Effects.After(318, 4);
            Effects.Leave(3596, null, null); Effects.Leave(3597, null, new Exception());
        }
        finally { Effects.Running = null; }
        // One main call, one stored marker and one completed money call are expected, and
        // PersonCalls stays 0.
        Assert.Equal((1, 1, 1, 0), (progress.MainCalls, progress.Stored, progress.MoneyCallsCompleted, progress.PersonCalls));
    }
}

public class StartTests
{
    [Fact]
    public void TheStartStopsAtTheRuntimeCheckAndExecuteRefusesWithoutAConfirmedSource()
    {
        // Adding Plugin to a GameObject runs the start on this thread. Without the game runtime
        // the start stops at the check and leaves Bridge null.
        var go = new GameObject("BepInEx_Manager");
        go.AddComponent<Plugin>();
        Assert.Null(Plugin.Bridge);
        // Execute refuses every request type while no source is confirmed, even hello.
        Assert.Contains("bestätigt", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "hello" })).Message);
        Assert.Contains("bestätigt", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "action", Id = "scrap-zero" })).Message);
        Exception offThread = null;
        // A read from another thread is refused with a message mentioning the game main thread.
        var t = new Thread(() => { try { Plugin.Execute(new Request { Type = "read" }); } catch (Exception e) { offThread = e; } });
        t.Start(); t.Join();
        Assert.Contains("Spielhauptthread", offThread.Message);
        Assert.Equal(PlayMode.Unknown, Plugin.Mode());
    }

    [Fact]
    public void WithNoPinnedBindingsTheHooksRefuseToInstall()
    {
        // The test assembly holds none of the pinned methods, so binding it leaves Methods empty
        // and Install fails looking up a binding.
        NativeIdentity.Bind(typeof(StartTests).Assembly);
        Assert.Empty(NativeIdentity.Methods);
        Assert.Throws<KeyNotFoundException>(() => NativeHooks.Install());
    }
}
