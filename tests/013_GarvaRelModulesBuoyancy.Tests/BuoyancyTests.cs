/*
 * Tests drive the hooked game entry points by hand through Source.Enter, Mark and Leave, then
 * check when a wave is admitted, poisoned or published, and how fast-build scaling and the plugin
 * respond. Game builds fresh singletons and replays each witness call in a fixed order. Birth
 * replays an iterator created inside a factory call and then steps it through its offsets. Source,
 * FastBuild and the game singletons are static, so every test starts its own game and parallel
 * runs are turned off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Modules.Buoyancy;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>An iterator owner: its iterator object holds it in "&lt;&gt;4__this", as the game's do.</summary>
sealed class Field { int n = 1; internal IEnumerator Steps() { yield return n; } }

/// <summary>
/// Replays the game's hooked calls in the order the tests need; apart from a few direct Enter
/// calls, Run and Birth are how the tests feed Source.
/// </summary>
static class Game
{
    /// <summary>
    /// Tokens handed to Source unchanged; each one names the hooked call it is used with below, for
    /// example Input with NewGame.instance and PumpToken with the task assigner.
    /// </summary>
    internal const int Input = 100663503, City = 100663367, SaveAwake = 100667480, TaskAwake = 100668279, TaskStart = 100668280, Store = 100664190, Belief = 100663810,
        HarvestFactory = 100663510, Harvest = 100672020, WildfireFactory = 100668281, Wildfire = 100673488, PumpToken = 100668282, SaveCoroutine = 100667486, SaveRetBool = 100667148;

    /// <summary>Enters a hooked method, marks its return offset (none if ret is below 0) and leaves it.</summary>
    internal static Frame Run(int token, object owner, int ret, object result = null)
    {
        // Enter, an optional Mark and Leave keep the frame balanced; a ret of -1 skips the Mark,
        // which AnAbnormalExitPoisonsTheWave uses to leave without a recorded return point.
        Frame f = Source.Enter(token, owner, null); if (ret >= 0) Source.Mark(token, ret, true); Source.Leave(f, result, null); return f;
    }

    /// <summary>A new game whose factory births an iterator that is then stepped through offsets.</summary>
    internal static object Birth(int factory, int token, params int[] steps)
    {
        // Field's iterator captures owner, so the iterator born here carries the factory's own
        // instance.
        var owner = new Field(); object iterator = owner.Steps();
        // BirthObject sits between the factory's Enter and Leave, so the iterator is born inside
        // that call; the Mark at offset 0 lets the factory return normally.
        Frame f = Source.Enter(factory, owner, null); Source.BirthObject(iterator); Source.Mark(factory, 0, true); Source.Leave(f, null, null);
        // Each step is its own Run on the iterator, in the order given; passing 193 without 84
        // first, or 87 alone, is the out-of-order case.
        foreach (int step in steps) Run(token, iterator, step);
        return iterator;
    }

    /// <summary>A new game with every witness; without the harvest and the belief when asked.</summary>
    internal static Wave NewGame(bool harvest = true, bool belief = true)
    {
        // New singletons for every game, so an owner recorded for an earlier wave never equals
        // these objects.
        global::NewGame.instance = new global::NewGame(); CityMaster.instance = new CityMaster(); SaveManager.instance = new SaveManager { masterSave = new MasterSave() };
        TaskAssigner.instance = new TaskAssigner(); BeliefManager.instance = new BeliefManager(); MasterSaveProfiles.instance = new MasterSaveProfiles();
        ListOfBuildings.instance = new ListOfBuildings { townCenterStorehouse = new StoredResources() };
        // Source.Active is read right after Input, so w is the wave that Input opened; the tests
        // then treat every later call as part of it.
        Run(Input, global::NewGame.instance, 115); Wave w = Source.Active;
        Run(City, CityMaster.instance, 0); Run(SaveAwake, SaveManager.instance, 0); Run(TaskAwake, TaskAssigner.instance, 0); Run(TaskStart, TaskAssigner.instance, 242);
        // Belief is the only witness the caller can leave out, so CanTake can be checked with one
        // witness missing.
        Run(Store, ListOfBuildings.instance.townCenterStorehouse, 458); if (belief) Run(Belief, BeliefManager.instance, 481);
        Birth(WildfireFactory, Wildfire, 64, 87, 110, 133, 149);
        // Without the harvest there is no finished harvest, and CanTake waits for that too.
        if (harvest) Birth(HarvestFactory, Harvest, 84, 193);
        return w;
    }

    /// <summary>
    /// Admission by hand: CanTake must hold, then Admitted is set and Publish is called, giving an
    /// open gate to the tests that need one.
    /// </summary>
    internal static Wave Admitted() { Wave w = NewGame(); Assert.True(Source.CanTake()); w.Admitted = true; Source.Publish(); return w; }
}

public class FastBuildTranspilerTests
{
    /// <summary>
    /// Handles used to build a body shaped like the one Transform looks for: the site field, the
    /// build setter, an unrelated scrap call and the deltaTime getter.
    /// </summary>
    static readonly System.Reflection.FieldInfo Site = typeof(BuildBuilding).GetField("underConstruction");
    static readonly System.Reflection.MethodInfo Setter = typeof(UnderConstruction).GetMethod("setBuildTime"), Scrap = typeof(UnderConstruction).GetMethod("SetScrapTime"),
        Delta = typeof(UnityEngine.Time).GetProperty("deltaTime").GetGetMethod();

    /// <summary>
    /// Nine instructions: index 2 is the feed and index 3 the setBuildTime call, followed by a
    /// SetScrapTime call fed 1f and then ret.
    /// </summary>
    static List<CodeInstruction> Body(OpCode feed, object operand) => new List<CodeInstruction> {
        new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, Site), new CodeInstruction(feed, operand), new CodeInstruction(OpCodes.Callvirt, Setter),
        new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, Site), new CodeInstruction(OpCodes.Ldc_R4, 1f), new CodeInstruction(OpCodes.Callvirt, Scrap),
        new CodeInstruction(OpCodes.Ret) };

    [Fact]
    public void RewriteFeedsTheScaledDeltaToTheBuildSetter()
    {
        // Transform grows 9 instructions to 12: indexes 3 to 6 become ldarg.0, ldarg.1, the call
        // to ScaleDelta and the original setter, so the delta reaches the setter only through
        // ScaleDelta.
        var code = FastBuildTranspiler.Transform(Body(OpCodes.Call, Delta)).ToList();
        Assert.Equal(12, code.Count);
        Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Call, OpCodes.Callvirt }, code.Skip(3).Take(4).Select(c => c.opcode));
        Assert.Equal(nameof(FastBuildTranspiler.ScaleDelta), ((System.Reflection.MethodInfo)code[5].operand).Name);
    }

    [Fact]
    public void RewriteRefusesABodyWithoutTheCallOrWithAnotherFeed()
    {
        // Removing index 3 drops the setter call, so nothing matches; a body fed ldc.r4 2f instead
        // of deltaTime is refused for its pattern.
        var none = Body(OpCodes.Call, Delta); none.RemoveAt(3);
        Assert.Contains("nicht eindeutig", Assert.Throws<InvalidOperationException>(() => FastBuildTranspiler.Transform(none).ToList()).Message);
        Assert.Contains("Muster", Assert.Throws<InvalidOperationException>(() => FastBuildTranspiler.Transform(Body(OpCodes.Ldc_R4, 2f)).ToList()).Message);
    }

    [Fact]
    public void AScaleThatThrowsLeavesTheRawDelta()
    {
        // Scale is a shared static, so the old delegate is saved here and restored in finally.
        var scale = FastBuildTranspiler.Scale;
        try
        {
            Assert.Equal(0.5f, FastBuildTranspiler.ScaleDelta(0.5f, null, null));
            // With a scale that always throws, ScaleDelta still returns the raw 0.5.
            FastBuildTranspiler.Scale = (d, t, v) => throw new InvalidOperationException();
            Assert.Equal(0.5f, FastBuildTranspiler.ScaleDelta(0.5f, null, null));
        }
        finally { FastBuildTranspiler.Scale = scale; }
    }
}

public class AdmissionTests
{
    [Fact]
    public void ANewGameIsAdmittedOnceEveryWitnessAndAHarvestClosed()
    {
        Wave w = Game.NewGame();
        // A full game yields a normal wave that is not bad; after admission and Publish the gate
        // opens and CanTake turns false, so the same wave cannot be taken again.
        Assert.True(w.DelayNormal && !w.Bad);
        Assert.True(Source.CanTake());
        w.Admitted = true; Source.Publish();
        Assert.True(Source.Published.Gate);
        Assert.False(Source.CanTake());
    }

    [Fact]
    public void CanTakeWaitsForAMissingWitnessAndForAFinishedHarvest()
    {
        // Each call starts a new game, so the second check runs with belief present but without a
        // harvest.
        Game.NewGame(belief: false);
        Assert.False(Source.CanTake());
        Game.NewGame(harvest: false);
        Assert.False(Source.CanTake());
    }

    [Fact]
    public void InputFromAnotherOwnerPoisonsItsWave()
    {
        Game.NewGame();
        // A second Input on a different NewGame object marks the active wave bad.
        Game.Run(Game.Input, new NewGame(), 115);
        Assert.True(Source.Active.Bad);
        Assert.False(Source.CanTake());
    }

    [Fact]
    public void AnAbnormalExitPoisonsTheWave()
    {
        Wave w = Game.NewGame();
        // A ret of -1 skips the Mark, so City leaves without a return point; the wave goes bad and
        // the gate stays shut.
        Game.Run(Game.City, CityMaster.instance, -1);
        Assert.True(w.Bad && !Source.Published.Gate);
        Wave v = Game.NewGame();
        // The inner Store frame is never left; leaving the outer City frame over it poisons the
        // wave, and Head ends up null rather than holding the dangling frame.
        Frame outer = Source.Enter(Game.City, CityMaster.instance, null); Source.Enter(Game.Store, null, null);
        Source.Mark(Game.City, 0, true); Source.Leave(outer, null, null);
        Assert.True(v.Bad && Source.Head == null);
    }

    [Fact]
    public void AnIteratorStepOutOfOrderPoisonsTheWave()
    {
        Wave w = Game.NewGame(harvest: false);
        Game.Birth(Game.HarvestFactory, Game.Harvest, 193);
        Assert.True(w.Bad);
        Wave v = Game.NewGame(harvest: false);
        Game.Birth(Game.WildfireFactory, Game.Wildfire, 87);
        Assert.True(v.Bad);
    }

    [Fact]
    public void APumpFrameIsEligibleOnlyFromTheAssignerAtTheCurrentEpoch()
    {
        Wave w = Game.Admitted();
        // Only PumpToken on TaskAssigner.instance counts; another assigner, another token, a frame
        // from before RetireActions, or null are refused.
        Assert.True(Source.PumpEligible(Game.Run(Game.PumpToken, TaskAssigner.instance, 0)));
        Assert.False(Source.PumpEligible(Game.Run(Game.PumpToken, new TaskAssigner(), 0)));
        Assert.False(Source.PumpEligible(Game.Run(Game.City, CityMaster.instance, 0)));
        Frame stale = Game.Run(Game.PumpToken, TaskAssigner.instance, 0);
        Source.RetireActions();
        Assert.False(Source.PumpEligible(stale));
        Assert.False(Source.PumpEligible(null));
    }

    [Fact]
    public void ASaveClosesTheGateAndOneThatWroteNothingKeepsItClosed()
    {
        // The epoch is read before the save enters, to check that entering bumps it by exactly
        // one.
        Wave w = Game.Admitted(); long epoch = w.ActionEpoch;
        Frame save = Source.Enter(Game.SaveCoroutine, SaveManager.instance, null);
        Assert.True(w.Busy && !Source.Published.Gate && w.ActionEpoch == epoch + 1);
        // The save returns true at offset 130, yet after FinishSave the wave stays busy and the
        // gate stays closed, although the wave is not bad.
        Source.Mark(Game.SaveCoroutine, 130, true); Source.Leave(save, true, null);
        Source.FinishSave();
        Assert.True(w.Busy && !w.Bad && !Source.Published.Gate);
    }
}

public class FastBuildTests
{
    [Fact]
    public void AnIntentScalesBuildTimeOnlyWhileItsWaveStaysPure()
    {
        Wave w = Game.Admitted();
        // The intent binds the wave and the action epoch current when it is made.
        FastBuild.Intent = new FastBuild(w, w.ActionEpoch);
        // While the wave is pure, 0.1 becomes 0.1 times Factor; RetireActions clears the intent
        // and 0.1 comes back unchanged.
        Assert.Equal(0.1f * FastBuild.Factor, FastBuild.Scale(0.1f, null, null));
        Source.RetireActions();
        Assert.Null(FastBuild.Intent);
        Assert.Equal(0.1f, FastBuild.Scale(0.1f, null, null));
    }

    [Fact]
    public void AnEffectStoreRetiresAStaleIntent()
    {
        Wave w = Game.Admitted();
        FastBuild.Intent = new FastBuild(w, w.ActionEpoch);
        // Before at the same epoch keeps the intent; after ActionEpoch is raised by one, the same
        // call drops it.
        Effects.Before(100664187, 0, true);
        Assert.NotNull(FastBuild.Intent);
        w.ActionEpoch++;
        Effects.Before(100664187, 0, true);
        Assert.Null(FastBuild.Intent);
    }
}

public class PluginTests
{
    [Fact]
    public void ModeAndExecuteNeedAnAdmittedWaveAndACurrentTicket()
    {
        var p = new Plugin(); var toggle = new Request { Type = "toggle", Id = "fast-build", Enabled = true };
        Wave w = Game.NewGame();
        // Before admission, Mode is Unknown and Execute throws.
        Assert.Equal(PlayMode.Unknown, p.Mode());
        Assert.Throws<InvalidOperationException>(() => p.Execute(toggle));
        Game.Admitted();
        Assert.Equal(PlayMode.SinglePlayer, p.Mode());
        // Even with an admitted wave and a bridge built from the plugin's own delegates, Execute
        // throws for lack of a current admitted wave, and no intent is left set.
        using (p.Bridge = new EngineBridge("buoyancy", p.Execute, p.Stop, p.Mode, null, true, null))
            Assert.Equal("Current admitted wave required", Assert.Throws<InvalidOperationException>(() => p.Execute(toggle)).Message);
        Assert.Null(FastBuild.Intent);
        // Fault sends Mode back to Unknown while the wave is still admitted.
        p.Fault(new InvalidOperationException("hook"));
        Assert.Equal(PlayMode.Unknown, p.Mode());
    }

    [Fact]
    public void AWaveWaitingForAdmissionKeepsItsLogBounded()
    {
        // Without a harvest the wave never becomes admissible, so every pump below finds it
        // waiting.
        var p = new Plugin(); Game.NewGame(harvest: false); var log = new System.IO.StringWriter(); var console = Console.Out;
        using (p.Bridge = new EngineBridge("buoyancy", p.Execute, p.Stop, p.Mode, null, true, null))
            for (int i = 0; i < 100; i++) p.Pump(Game.Run(Game.PumpToken, TaskAssigner.instance, 0));
        // Console.Out and Plugin.Instance are swapped only around Flush and restored in finally.
        Plugin.Instance = p; Console.SetOut(log);
        try { AdmissionLog.State.Flush(); } finally { Console.SetOut(console); Plugin.Instance = null; }
        // Splitting on "; " must give 2 to 40 parts, so a hundred pumps do not leave a hundred
        // entries.
        Assert.InRange(log.ToString().Split("; ").Length, 2, 40);
    }

    [Fact]
    public void StopAndANewWaveDropTheIntent()
    {
        var p = new Plugin(); Wave w = Game.Admitted();
        FastBuild.Intent = new FastBuild(w, w.ActionEpoch);
        // Snapshot lists fast-build while the intent is set and nothing after Stop; a new game
        // also drops an intent made for the earlier wave.
        Assert.Equal(new[] { "fast-build" }, Plugin.Snapshot().Active);
        p.Stop();
        Assert.Empty(Plugin.Snapshot().Active);
        FastBuild.Intent = new FastBuild(w, w.ActionEpoch);
        Game.NewGame();
        Assert.Null(FastBuild.Intent);
    }
}
