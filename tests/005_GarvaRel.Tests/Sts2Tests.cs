using System;
using System.Linq;
using System.Reflection;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Sts2Native;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The mod as the game's loader starts it over the stand-in game, whose assembly fails SourceBindings'
// MVID/SHA-256 check: Initialize installs nothing, so no run is tracked and every job meets the context
// check. Prefixes are called as Harmony would, with stand-in objects.
public class Sts2Tests
{
    static object Call(string name, params object[] args) =>
        typeof(Plugin).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);

    static Reply Execute(string type, string id = "", bool enabled = true) => (Reply)Call("Execute", new Request { Type = type, Id = id, Enabled = enabled });

    [Fact]
    public void IdentityCheckRefusesTheStandInGame()
    {
        Assert.False(SourceBindings.Verify());
        Plugin.Initialize(); // returns at the check, before the engine's main loop is asked for
        Assert.Equal(PlayMode.Loading, (PlayMode)Call("ProbeMode"));
    }

    [Fact]
    public void HelloIsRefusedWhileNoRunIsTracked()
    {
        var refusal = Assert.Throws<OfflineOnlyException>(() => Execute("hello"));
        Assert.Equal(PlayMode.Loading, refusal.Mode);
        Assert.Contains("Preparing singleplayer run", refusal.Message);
    }

    [Fact]
    public void HpPrefixLeavesTheLossWithoutAProtectedRun()
    {
        decimal amount = 6m;
        Plugin.ProjectHp(new Creature(), ref amount);
        Assert.Equal(6m, amount);
    }

    [Fact]
    public void CostPrefixesLeaveTheLossWithoutAProtectedCombat()
    {
        var combat = new PlayerCombatState();
        decimal energy = 2m, stars = 1m;
        Plugin.ProjectCost(combat, "energy-cost-protect", ref energy);
        Plugin.ProjectCost(combat, "star-cost-protect", ref stars);
        Assert.Equal(2m, energy); Assert.Equal(1m, stars);
    }

    [Fact]
    public void PatchAllPatchesTheLossRunLoadAndSaveMembers()
    {
        var harmony = new Harmony("test.sts2");
        harmony.PatchAll(typeof(Plugin).Assembly);
        try
        {
            Assert.Equal(new[] { ".ctor", "CleanUp", "Create", "Dispose", "LoseEnergy", "LoseHpInternal", "LoseStars", "OnEnded", "ToSave" },
                harmony.GetPatchedMethods().Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
        }
        finally { harmony.UnpatchAll("test.sts2"); }
    }
}
