/*
 * Tests the Weedcraft money arithmetic in ActionOwner (Ulp and Credit), a private research display
 * check reached by reflection, and type-name resolution. It also tests the Plugin startup path,
 * which leaves the plugin terminal and uninstalled, and then Plugin.Execute. Execute answers reads
 * with no capabilities and refuses known actions, unknown ids, unknown request types and calls
 * made off the main thread. These tests share static Plugin state, and the assembly runs them one
 * at a time.
 */
using System;
using System.Reflection;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Weedcraft;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MoneyRulesTests
{
    [Fact]
    public void UlpIsTheGapToTheNextFloat()
    {
        // 2^23 has float spacing 1 and 2^24 has spacing 2. The result is the same for either sign.
        Assert.Equal(1f, ActionOwner.Ulp(8388608f));
        Assert.Equal(2f, ActionOwner.Ulp(16777216f));
        Assert.Equal(ActionOwner.Ulp(1000f), ActionOwner.Ulp(-1000f));
        // A non-finite input gives positive infinity.
        Assert.Equal(float.PositiveInfinity, ActionOwner.Ulp(float.NaN));
        Assert.Equal(float.PositiveInfinity, ActionOwner.Ulp(float.NegativeInfinity));
    }

    [Fact]
    public void ACreditAddsExactlyWhileMoneyIsShownToTheUnit()
    {
        // 1000.5 + 10000 = 11000.5 is exact, and 2^23 + 1000 = 8389608 still lies below 2^24,
        // where the spacing is one unit.
        Assert.Equal(11000.5f, ActionOwner.Credit(1000.5f, 10000f));
        Assert.Equal(8389608f, ActionOwner.Credit(8388608f, 1000f));
    }

    [Fact]
    public void ACreditIsRefusedForBadMoneyOrAnInexactOrCoarseSum()
    {
        // A negative balance, a NaN balance or a zero amount each fails with the range message
        // rather than the inexact one.
        Assert.Contains("Bereichs", Assert.Throws<InvalidOperationException>(() => ActionOwner.Credit(-1f, 1000f)).Message);
        Assert.Contains("Bereichs", Assert.Throws<InvalidOperationException>(() => ActionOwner.Credit(float.NaN, 1000f)).Message);
        Assert.Contains("Bereichs", Assert.Throws<InvalidOperationException>(() => ActionOwner.Credit(5f, 0f)).Message);
        // Above 2^24 a float step is 2, so money can no longer be shown to the unit.
        Assert.Contains("ungenau", Assert.Throws<InvalidOperationException>(() => ActionOwner.Credit(16777216f, 1000f)).Message);
        // 0.1 added to 1000 does not come back as exactly 0.1.
        Assert.Contains("ungenau", Assert.Throws<InvalidOperationException>(() => ActionOwner.Credit(1000f, 0.1f)).Message);
        // MaxValue + MaxValue overflows to infinity, which is refused as inexact.
        Assert.Contains("ungenau", Assert.Throws<InvalidOperationException>(() => ActionOwner.Credit(float.MaxValue, float.MaxValue)).Message);
    }

    [Fact]
    public void ResearchIsShownExactlyOnlyUpTo2Pow24()
    {
        // DisplayExact is private static, so it is fetched and called by reflection.
        var exact = typeof(ResearchOwner).GetMethod("DisplayExact", BindingFlags.NonPublic | BindingFlags.Static);
        // A magnitude of 2^24 is still exact and 2^24 + 1 is not, for either sign.
        Assert.True((bool)exact.Invoke(null, new object[] { 16777216 }));
        Assert.False((bool)exact.Invoke(null, new object[] { 16777217 }));
        Assert.True((bool)exact.Invoke(null, new object[] { -16777216 }));
    }

    [Fact]
    public void PlainTypeNamesResolveInTheGameFirst()
    {
        // The game's own type resolves, a core library name still resolves, and an empty name
        // gives null.
        Assert.Equal(typeof(WOW.WOWManager), RootTypeContext.Resolve("WOW.WOWManager"));
        Assert.Equal(typeof(string), RootTypeContext.Resolve("System.String"));
        Assert.Null(RootTypeContext.Resolve(""));
    }
}

public class ExecuteTests
{
    [Fact]
    public void TheStartStopsAtTheRuntimeCheckAndEveryActionIsRefused()
    {
        // Adding the component runs startup, which stops at the runtime check.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Assert.True(Plugin.Terminal);
        Assert.False(Plugin.Installed);
        Assert.Equal(PlayMode.Loading, Plugin.Mode());
        // Reads answer with no capabilities until the campaign is admitted.
        var read = Plugin.Execute(new Request { Type = "read" });
        // A read still answers with version 0.2.3 but offers no capabilities.
        Assert.Equal(("0.2.3", 0), (read.Version, read.Capabilities.Length));
        foreach (var id in new[] { "cash-add-1000", "research-add-10", "water-instant", "trim-instant" })
            Assert.Contains("patch contract", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "action", Id = id })).Message);
        // cash-add-5 is not a known id, so it fails with an argument error rather than the patch
        // contract message.
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "action", Id = "cash-add-5" }));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "change", Id = "cash-add-1000" }));
        Exception offThread = null;
        // The worker thread stores its exception, and it is checked after Join.
        var t = new Thread(() => { try { Plugin.Execute(new Request { Type = "read" }); } catch (Exception e) { offThread = e; } });
        t.Start(); t.Join();
        Assert.Contains("main thread", offThread.Message);
    }

    [Fact]
    public void OwnersNeedALoadedCampaign()
    {
        // Each owner refuses with the campaign message while no campaign is loaded.
        Assert.Contains("Kampagne", Assert.Throws<InvalidOperationException>(() => ActionOwner.Take(1000f)).Message);
        Assert.Contains("Kampagne", Assert.Throws<InvalidOperationException>(() => TaskOwner.Take(1)).Message);
        Assert.Contains("Kampagne", Assert.Throws<InvalidOperationException>(() => ResearchOwner.Take(1)).Message);
    }

    [Fact]
    public void AnUnpinnedWitnessTargetIsRefused()
    {
        var m = typeof(ExecuteTests).GetMethod(nameof(AnUnpinnedWitnessTargetIsRefused));
        // An empty instruction list for a method that is not pinned is refused.
        Assert.Contains("Unpinned", Assert.Throws<InvalidOperationException>(() => StartupInstructionIdentity.Offsets(m, new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(), null)).Message);
    }
}
