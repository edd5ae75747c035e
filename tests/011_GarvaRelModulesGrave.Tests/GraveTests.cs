/*
 * Tests the Graveyard Keeper module: the pure checks in GraveRules, the Lifecycle wave built from
 * hooked-call tokens, the Morning time lease, the Plugin request handler and the native identity
 * checks on Harmony targets. Game.LoadedFile creates MainGame, EnvironmentEngine and TimeOfDay
 * with the time at -0.5. It then replays a file load as a fixed sequence of Enter, Mark and Leave
 * calls. Game.Pumped wraps that lifecycle in a Plugin with a new EngineBridge and pumps it once.
 * Tests that pump a plugin dispose its bridge in finally, and Morning tests disarm the static
 * lease, because the tests share these statics and run one at a time.
 */
using System;
using System.Reflection;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Modules.Grave;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static GarvaRel.Access.PlayMode;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The test's own objects with the field names the lifecycle reads by reflection.
class Slot { public object linked_save = new object(); }
/// <summary>
/// Given as the owner of the mark-3 step in LoadedFile; the lifecycle reads slot and then
/// linked_save from it, and the wave then has a non-null Save.
/// </summary>
class SlotOwner { public Slot slot = new Slot(); }
/// <summary>
/// Given as the owner of token 100669420 in LoadedFile, where the lifecycle reads its _wgo field.
/// </summary>
class LocalPlayer { public object _wgo = new object(); }

static class Game
{
    /// <summary>
    /// Created once and reused by later calls; only the time of day is reset on each call.
    /// </summary>
    static EnvironmentEngine clock; static TimeOfDay time;

    /// <summary>A file load driven through Lifecycle as the hooked game calls drive it, up to a ready wave.</summary>
    internal static Lifecycle LoadedFile()
    {
        // An existing MainGame.me is reused, and paused is reset each time so an earlier test
        // cannot leave the game paused.
        MainGame.me = MainGame.me ?? new GameObject("game").AddComponent<MainGame>(); MainGame.paused = false;
        if (clock == null) { clock = new GameObject("clock").AddComponent<EnvironmentEngine>(); time = new GameObject("time").AddComponent<TimeOfDay>(); }
        // -0.5 is one of the values Morning.InMorning accepts, so the loaded game starts in the
        // morning.
        time.time_of_day = -0.5f;
        var l = new Lifecycle();
        Run(l, 100670417, null);
        // The load frame stays open while the steps below run inside it.
        var load = l.Enter(100667764, new object(), new object[0]);
        Run(l, 100670625, new SlotOwner(), mark: 3);
        Run(l, 100670860, null, mark: 5);
        var spawn = l.Enter(100667772, null, new object[0]);
        // The local-player frame is nested inside the spawn frame, with true as its one argument.
        var local = l.Enter(100669421, null, new object[] { true });
        Run(l, 100669420, new LocalPlayer());
        // Mark 6 comes before the inner frames close. They are left innermost first, and each is
        // marked normal before Leave; leaving out of order fails the wave.
        l.Mark(6); local.Normal = true; l.Leave(local, null); spawn.Normal = true; l.Leave(spawn, null);
        Run(l, 100667782, null);
        // The load frame is left last, after everything nested in it, which finishes the file
        // load.
        load.Normal = true; l.Leave(load, null);
        return l;
    }

    static void Run(Lifecycle l, int token, object owner, int mark = 0)
    {
        // A mark of 0 means no Mark call. Normal is set before Leave, so the frame counts as left
        // without a throw.
        var f = l.Enter(token, owner, new object[0]); if (mark != 0) l.Mark(mark); f.Normal = true; l.Leave(f, null);
    }

    /// <summary>The plugin as its host makes it (Awake refuses the stand-in's files here), given the lifecycle and bridge Awake would have made, pumped once.</summary>
    internal static Plugin Pumped(Lifecycle l)
    {
        var p = new GameObject("plugin").AddComponent<Plugin>();
        // Source and Bridge are set directly, in place of the ones Awake would make, and a single
        // Pump then gives the plugin a current world.
        p.Source = l; p.Bridge = new EngineBridge("graveyardkeeper", p.Execute, Plugin.Stop, p.Mode, null, true, Plugin.EffectGate);
        p.Pump(null);
        return p;
    }
}

public class GraveRulesTests
{
    /// <summary>
    /// Each flag defaults to its passing value, so each call changes only the condition it tests.
    /// </summary>
    static PlayMode Mode(bool schema = true, bool foreign = false, bool network = false, bool server = false, bool client = false, bool debug = false,
        bool started = true, bool loading = false, bool own = true, int players = 1, long age = 0)
        => GraveRules.Mode(schema, foreign, network, server, client, debug, started, loading, own, players, age);

    [Fact]
    public void Mode_SinglePlayerOnlyWithEveryPositiveCondition()
    {
        Assert.Equal(SinglePlayer, Mode()); Assert.Equal(SinglePlayer, Mode(age: 1000));
        // Ages from 0 to 1000 pass. 1001 and -1 fall to Unknown.
        Assert.Equal(Unknown, Mode(age: 1001)); Assert.Equal(Unknown, Mode(age: -1)); Assert.Equal(Unknown, Mode(started: false));
        Assert.Equal(Unknown, Mode(loading: true)); Assert.Equal(Unknown, Mode(own: false)); Assert.Equal(Unknown, Mode(players: 0));
    }

    [Fact]
    public void Mode_AnyNetworkFlagOrSecondPlayerIsOnline_ButABrokenSchemaIsUnknown()
    {
        Assert.Equal(Online, Mode(network: true)); Assert.Equal(Online, Mode(server: true)); Assert.Equal(Online, Mode(client: true));
        Assert.Equal(Online, Mode(debug: true)); Assert.Equal(Online, Mode(players: 2));
        // A broken schema or a foreign flag outranks the online signals and gives Unknown.
        Assert.Equal(Unknown, Mode(schema: false, server: true)); Assert.Equal(Unknown, Mode(foreign: true, players: 2));
    }

    [Fact]
    public void Energy_FillsToTheMaximumAndIsNeverLowered()
    {
        // Full returns the maximum whenever current is at most a hundredth above it, so 100.005
        // still fills to 100.
        Assert.Equal(100f, GraveRules.Full(40f, 100f)); Assert.Equal(100f, GraveRules.Full(100.005f, 100f));
        // A rise from 40 to 60 is kept, but a drop to 25 gives back 40, so energy is never
        // lowered.
        Assert.Equal(40f, GraveRules.Filter(40f, 100f, 25f)); Assert.Equal(60f, GraveRules.Filter(40f, 100f, 60f));
    }

    [Fact]
    public void Energy_RefusesUnconfirmedValuesAndImplausibleChanges()
    {
        // NaN, a negative value, more than a hundredth over the maximum, a zero maximum and a
        // maximum over 10000 are each refused.
        foreach (var (current, maximum) in new[] { (float.NaN, 100f), (-1f, 100f), (100.02f, 100f), (50f, 0f), (50f, 10001f) })
            Assert.Throws<ArgumentException>(() => GraveRules.Full(current, maximum));
        Assert.Throws<ArgumentException>(() => GraveRules.Filter(40f, 100f, 10001f)); Assert.Throws<ArgumentException>(() => GraveRules.Filter(40f, 100f, float.PositiveInfinity));
    }

    [Fact]
    public void Lease_LastsThreeSeconds()
    {
        // The lease holds from 0 through 3000 inclusive, and only while the first flag is set.
        Assert.True(GraveRules.Lease(true, 3000)); Assert.False(GraveRules.Lease(true, 3001)); Assert.False(GraveRules.Lease(true, -1)); Assert.False(GraveRules.Lease(false, 0));
    }

    [Fact]
    public void OwnEquipped_NeedsTheOwnPlayersDurableToolInBeltOrEquipped()
    {
        // In these cases the first and last flags must both hold, together with either the second
        // and third flags or the fourth and fifth.
        Assert.True(GraveRules.OwnEquipped(true, true, true, false, false, true)); Assert.True(GraveRules.OwnEquipped(true, false, false, true, true, true));
        Assert.False(GraveRules.OwnEquipped(false, true, true, false, false, true)); Assert.False(GraveRules.OwnEquipped(true, true, false, true, false, true));
        Assert.False(GraveRules.OwnEquipped(true, true, true, false, false, false));
    }

    [Fact]
    public void DurabilityDelta_IsZeroForForwardWear_AndRefusesImplausibleCalls()
    {
        // With a positive second argument, a positive delta becomes 0 and a negative one is kept.
        // With a negative second argument, the positive delta passes through.
        Assert.Equal(0f, GraveRules.DurabilityDelta(0.5f, 1f)); Assert.Equal(-0.5f, GraveRules.DurabilityDelta(-0.5f, 1f)); Assert.Equal(0.5f, GraveRules.DurabilityDelta(0.5f, -1f));
        Assert.Throws<ArgumentException>(() => GraveRules.DurabilityDelta(float.NaN, 1f)); Assert.Throws<ArgumentException>(() => GraveRules.DurabilityDelta(1f, 10001f));
    }

    [Fact]
    public void Confirmed_WithinACent()
    {
        // A difference of up to a hundredth passes: 10.005 against 10 does, 10.02 does not, and
        // NaN does not.
        Assert.True(GraveRules.Confirmed(10.005f, 10f)); Assert.False(GraveRules.Confirmed(10.02f, 10f)); Assert.False(GraveRules.Confirmed(float.NaN, 10f));
    }

    [Fact]
    public void MoneyTarget_AddsSubtractsOrSets()
    {
        // Add and Subtract apply the amount to the current money and Set replaces it: 250 + 1000 =
        // 1250, 250 - 50 = 200, and 9000 set to 7 gives 7.
        Assert.Equal(1250f, GraveRules.MoneyTarget(250f, "Add", 1000)); Assert.Equal(200f, GraveRules.MoneyTarget(250f, "Subtract", 50)); Assert.Equal(7f, GraveRules.MoneyTarget(9000f, "Set", 7));
    }

    [Fact]
    public void MoneyTarget_RefusesBadMoneyAmountsOperationsAndResults()
    {
        // Refused inputs: current money above 10000 or NaN, an amount that is fractional,
        // negative, over 1000 or NaN, an unknown operation, and results above 10000 (9500 + 1000)
        // or below zero (30 - 50).
        Assert.Throws<ArgumentException>(() => GraveRules.MoneyTarget(10001f, "Add", 1)); Assert.Throws<ArgumentException>(() => GraveRules.MoneyTarget(float.NaN, "Add", 1));
        foreach (double amount in new[] { 2.5, -1, 1001, double.NaN }) Assert.Throws<ArgumentException>(() => GraveRules.MoneyTarget(10f, "Add", amount));
        Assert.Throws<ArgumentException>(() => GraveRules.MoneyTarget(10f, "Multiply", 2));
        Assert.Throws<ArgumentException>(() => GraveRules.MoneyTarget(9500f, "Add", 1000)); Assert.Throws<ArgumentException>(() => GraveRules.MoneyTarget(30f, "Subtract", 50));
    }

    [Fact]
    public void KnownLoaderPatch_OnlyThePreloadersThreeFixes()
    {
        // The assembly must be exactly BepInEx.Preloader and the type one of its listed fixes;
        // TraceFix is not among them.
        Assert.True(GraveRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix"));
        Assert.False(GraveRules.KnownLoaderPatch("BepInEx", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.False(GraveRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.TraceFix"));
    }
}

public class LifecycleTests
{
    [Fact]
    public void AFileLoadWithItsRestoreSpawnAndPlay_IsReady()
    {
        var l = Game.LoadedFile(); var w = l.Active;
        // LoadedFile leaves the file load as the active wave, with every stage flag set and a
        // save, and that is what Ready requires.
        Assert.True(w.File && w.Loaded && w.Restored && w.Local && w.Spawned && w.Playing); Assert.NotNull(w.Save);
        Assert.True(l.Ready(w));
    }

    [Fact]
    public void AFrameLeftByThrowingOrOutOfOrder_FailsItsWaveAndRetires()
    {
        var l = Game.LoadedFile(); int retired = 0; l.Retired = () => retired++; long epoch = l.ActionEpoch;
        // The inner frame is never left, so leaving the outer frame is out of order.
        var outer = l.Enter(100670422, MainGame.me, new object[0]); l.Enter(100667753, null, new object[0]);
        l.Leave(outer, null);
        // The failure marks the wave bad, calls Retired once and advances ActionEpoch by exactly
        // one.
        Assert.True(l.Active.Bad); Assert.False(l.Ready(l.Active)); Assert.Equal(1, retired); Assert.Equal(epoch + 1, l.ActionEpoch);
    }

    [Fact]
    public void ASaveRunForAnotherSlot_FailsAndIsNotListed()
    {
        var l = Game.LoadedFile(); var w = l.Active;
        // Although the wave's own Save is passed, the save frame is refused as belonging to
        // another slot: its Save is failed and it is not added to the wave's Saves.
        var save = l.Enter(100670584, null, new object[] { new object(), w.Save, null });
        Assert.True(save.Save.Failed); Assert.Empty(w.Saves);
    }
}

public class MorningTests
{
    [Fact]
    public void InMorning_IsTheFifteenToThirtyFivePercentWindow()
    {
        // -0.5 and -0.7 are inside the window, -0.3 and -0.71 are outside, and NaN is refused.
        Assert.True(Morning.InMorning(-0.5f)); Assert.True(Morning.InMorning(-0.7f)); Assert.False(Morning.InMorning(-0.3f)); Assert.False(Morning.InMorning(-0.71f)); Assert.False(Morning.InMorning(float.NaN));
    }

    [Fact]
    public void Decide_KeepsTimeStoppedForAPureLease_AndDropsItForAnotherClock()
    {
        var p = Game.Pumped(Game.LoadedFile());
        try
        {
            World w = p.Current; Assert.NotNull(w);
            // The lease copies the world, both epochs, the session, the time value and On, so
            // Decide treats it as belonging to this exact session and world.
            Morning.Lease = new MorningLease { Owner = w, Epoch = p.Source.ActionEpoch, Admission = p.Bridge.AdmissionEpoch, Session = p.Bridge.SessionGeneration, Value = w.Time.time_of_day, Clock = 0f, On = true };
            // While the lease matches, Decide returns true, so time stays stopped. A different
            // EnvironmentEngine drops the lease and returns false.
            Assert.True(Morning.Decide(false, w.Clock)); Assert.NotNull(Morning.Lease);
            Assert.False(Morning.Decide(false, new EnvironmentEngine())); Assert.Null(Morning.Lease); // another clock
        }
        finally { p.Bridge.Dispose(); Morning.Disarm(); }
    }

    [Fact]
    public void Decide_LeavesTheGameAloneWithoutALease_AndNeverUnstopsTime()
    {
        Morning.Disarm();
        // Without a lease, Decide returns its first argument unchanged. An empty lease is dropped,
        // and a true first argument still gives true.
        Assert.False(Morning.Decide(false, null)); Assert.True(Morning.Decide(true, null));
        Morning.Lease = new MorningLease(); Assert.True(Morning.Decide(true, null)); Assert.Null(Morning.Lease);
    }
}

public class PluginTests
{
    [Fact]
    public void Execute_OffersTheMorningToggleOnAReadyGame_AndRefusesItOutsideTheMorning()
    {
        var p = Game.Pumped(Game.LoadedFile());
        try
        {
            // A ready game offers only the morning toggle, and the hello reply carries the current
            // time of day, -0.5, as its value.
            Reply r = p.Execute(new Request { Type = "hello" }); Assert.Equal(new[] { Plugin.MorningId }, r.Capabilities); Assert.Equal(-0.5, r.Values[Plugin.MorningId]);
            // 0.2 is outside the morning window, so arming is refused with this message.
            p.Current.Time.time_of_day = 0.2f;
            Assert.Equal("Only in the morning.", Assert.Throws<InvalidOperationException>(() => p.Execute(new Request { Type = "toggle", Id = Plugin.MorningId, Enabled = true })).Message);
            Assert.Throws<ArgumentException>(() => p.Execute(new Request { Type = "change", Id = "money" }));
        }
        finally { p.Bridge.Dispose(); }
    }

    [Fact]
    public void Mode_StaysSinglePlayerAcrossPumpsMoreThanASecondApart()
    {
        var p = Game.Pumped(Game.LoadedFile());
        try
        {
            Assert.Equal(SinglePlayer, p.Mode());
            // The sleep puts the pumps more than the 1000 that GraveRules.Mode allows apart.
            // SinglePlayer after the second pump shows that each pump renews the age Mode is
            // given.
            System.Threading.Thread.Sleep(1100); p.Pump(null);
            Assert.Equal(SinglePlayer, p.Mode());
        }
        finally { p.Bridge.Dispose(); }
    }

    [Fact]
    public void VerifyFiles_RefusesAnInstallWithoutThePinnedFiles()
    {
        // The temp directory holds none of the pinned files, so verification throws.
        Assert.Throws<InvalidOperationException>(() => Plugin.VerifyFiles(System.IO.Path.GetTempPath()));
    }
}

public class IdentityTests
{
    static int Add(int a, int b) => a + b;
    static readonly MethodInfo AddMethod = typeof(IdentityTests).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void NativeIdentity_AcceptsTheRecordedBody_AndRefusesAChangedOne()
    {
        byte[] il = AddMethod.GetMethodBody().GetILAsByteArray();
        NativeIdentity.Verify(AddMethod, il, "", "0", false); // no locals, no handlers
        // Flipping one bit of the recorded IL, changing the handler description, or changing the
        // locals description is each refused.
        byte[] changed = (byte[])il.Clone(); changed[0] ^= 1;
        Assert.Throws<InvalidOperationException>(() => NativeIdentity.Verify(AddMethod, changed, "", "0", false));
        Assert.Throws<InvalidOperationException>(() => NativeIdentity.Verify(AddMethod, il, "", "1", false));
        Assert.Throws<InvalidOperationException>(() => NativeIdentity.Verify(AddMethod, il, "0:eA==", "0", false));
        // Requiring the startup prefix fails with this message on a body that does not have it.
        Assert.Equal("Official startup prefix absent.", Assert.Throws<InvalidOperationException>(() => NativeIdentity.Verify(AddMethod, il, "", "0", true)).Message);
    }

    [Fact]
    public void OriginalView_RefusesAMethodNotBoundForItsToken()
    {
        // Add is not the method bound to this token, so reading it throws, and Token has no
        // identity recorded for Add.
        Assert.ThrowsAny<Exception>(() => OriginalView.Read(PatchProcessor.GetOriginalInstructions(AddMethod), AddMethod, 100665930, 4));
        Assert.Throws<InvalidOperationException>(() => NativeIdentity.Token(AddMethod));
    }

    [Fact]
    public void NativeHooks_RefuseAPrePatchedTarget()
    {
        var other = new Harmony("someone.else");
        // Another Harmony instance patches Add first. NativeHooks then refuses the target and does
        // not record it in Surface, and finally removes the foreign patch so later tests see Add
        // unpatched.
        other.Patch(AddMethod, prefix: new HarmonyMethod(typeof(IdentityTests).GetMethod("Nothing", BindingFlags.NonPublic | BindingFlags.Static)));
        try { Assert.Throws<InvalidOperationException>(() => NativeHooks.Patch(new Harmony(Plugin.Id), AddMethod)); Assert.False(NativeHooks.Surface.ContainsKey(AddMethod)); }
        finally { other.UnpatchAll("someone.else"); }
    }

    /// <summary>
    /// An empty prefix, used only to put a foreign patch on Add.
    /// </summary>
    static void Nothing() { }
}
