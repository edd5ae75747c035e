/*
 * Checks the house module's pure rules and its static Source tracker. HouseRules decides the play
 * mode from a set of facts, computes a bounded money target, compares values within a fixed
 * tolerance and recognises loader patches. Contract validates the loader configuration text.
 * Source and Plugin keep static state, so the constructor resets it and the assembly runs tests
 * one at a time.
 */
using System;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Modules.House;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HouseRulesTests
{
    /// <summary>
    /// The defaults describe a state in which every fact holds, so each case flips one argument to
    /// see which mode it produces.
    /// </summary>
    static PlayMode Mode(bool schema = true, bool foreign = false, bool main = true, bool same = true, bool started = true, bool loading = false, bool menu = false, bool own = true, bool mail = false, int managers = 1, int players = 1, long age = 500)
        => HouseRules.Mode(schema, foreign, main, same, started, loading, menu, own, mail, managers, players, age);

    [Fact]
    public void ModeIsSinglePlayerOnlyWhenEveryFactHolds()
    {
        Assert.Equal(PlayMode.SinglePlayer, Mode());
        // Both age bounds, 0 and 1000, give SinglePlayer; -1 and 1001 do not.
        Assert.Equal(PlayMode.SinglePlayer, Mode(age: 0)); Assert.Equal(PlayMode.SinglePlayer, Mode(age: 1000));
    }

    [Fact]
    public void ModeIsUnknownWithoutSchema_WithForeignCode_OrWithSeveralManagersOrPlayers()
    {
        Assert.Equal(PlayMode.Unknown, Mode(schema: false));
        Assert.Equal(PlayMode.Unknown, Mode(foreign: true));
        // Two managers give Unknown even while loading is true, so Unknown takes precedence over
        // Loading.
        Assert.Equal(PlayMode.Unknown, Mode(managers: 2, loading: true));
        Assert.Equal(PlayMode.Unknown, Mode(players: 2));
    }

    [Fact]
    public void ModeIsLoadingWhileAnyOtherFactIsMissing()
    {
        // Each case changes one default; zero managers or players count as a missing fact and give
        // Loading rather than Unknown.
        Assert.All(new[] { Mode(main: false), Mode(same: false), Mode(started: false), Mode(loading: true), Mode(menu: true), Mode(own: false), Mode(mail: true), Mode(managers: 0), Mode(players: 0), Mode(age: -1), Mode(age: 1001) },
            m => Assert.Equal(PlayMode.Loading, m));
    }

    [Fact]
    public void TargetSetsAddsAndSubtracts()
    {
        // Target returns the new money: 100 − 30 = 70 and 100 + 30 = 130, while Set returns the
        // amount itself.
        Assert.Equal(70, HouseRules.Target(100, "Subtract", 30));
        Assert.Equal(130, HouseRules.Target(100, "Add", 30));
        Assert.Equal(30, HouseRules.Target(100, "Set", 30));
    }

    [Fact]
    public void TargetRefusesImplausibleMoney_AmountsOperationsAndResults()
    {
        // Each assertion matches one word in the message, not the whole text; negative and NaN
        // money are both refused.
        Assert.Contains("Profilgeld", Assert.Throws<ArgumentException>(() => HouseRules.Target(-1, "Set", 1)).Message);
        Assert.Contains("Profilgeld", Assert.Throws<ArgumentException>(() => HouseRules.Target(double.NaN, "Set", 1)).Message);
        // The amount must be whole, and 1,000,001 is refused as too large.
        Assert.Contains("Ganze", Assert.Throws<ArgumentException>(() => HouseRules.Target(0, "Set", 1.5)).Message);
        Assert.Contains("Ganze", Assert.Throws<ArgumentException>(() => HouseRules.Target(0, "Set", 1000001)).Message);
        // Operation names are case-sensitive, so "add" is refused.
        Assert.Contains("Rechenart", Assert.Throws<ArgumentException>(() => HouseRules.Target(0, "add", 1)).Message);
        // 999,500,000 + 1,000,000 = 1,000,500,000 is refused as a result, and so is 5 − 6 = −1.
        Assert.Contains("Ergebnis", Assert.Throws<ArgumentException>(() => HouseRules.Target(999500000, "Add", 1000000)).Message);
        Assert.Contains("Ergebnis", Assert.Throws<ArgumentException>(() => HouseRules.Target(5, "Subtract", 6)).Message);
    }

    [Fact]
    public void ConfirmationAndFuelAllowOnlyAMillionthAbsolute()
    {
        // The tolerance is absolute: near 1e9 a difference of about 0.000001 passes, 0.00001 at 10
        // fails, and NaN never confirms, even against itself.
        Assert.True(HouseRules.Confirmed(1e9 + 0.000001, 1e9)); Assert.False(HouseRules.Confirmed(10.00001, 10)); Assert.False(HouseRules.Confirmed(double.NaN, double.NaN));
        // Fuel is a fraction from 0 to 1 inclusive; anything above 1, anything below 0, and NaN
        // are all invalid.
        Assert.True(HouseRules.FuelValid(0) && HouseRules.FuelValid(1)); Assert.False(HouseRules.FuelValid(1.01f) || HouseRules.FuelValid(-0.1f) || HouseRules.FuelValid(float.NaN));
        // Only exactly 1 counts as full.
        Assert.True(HouseRules.FuelFull(1f)); Assert.False(HouseRules.FuelFull(0.99f));
    }

    [Fact]
    public void OnlyTheThreePreloaderFixesAreKnownLoaderPatches()
    {
        Assert.True(HouseRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.True(HouseRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix"));
        Assert.True(HouseRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix"));
        // Both the assembly name and the full type name must match exactly.
        Assert.False(HouseRules.KnownLoaderPatch("BepInEx", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.False(HouseRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.Other"));
    }
}

public class ContractTests
{
    /// <summary>
    /// The smallest configuration that passes: the entrypoint section plus the hidden-manager
    /// setting.
    /// </summary>
    const string Cfg = "[Preloader.Entrypoint]\nAssembly = Assembly-CSharp.dll\nType = GameManagerLoader\nMethod = Awake\n[Chainloader]\nHideManagerGameObject = TRUE\n";

    [Fact]
    public void ConfigurationNeedsTheEntrypointAndTheHiddenManager()
    {
        Assert.True(Contract.Configuration(Cfg));
        // The type name is compared case-sensitively.
        Assert.False(Contract.Configuration(Cfg.Replace("GameManagerLoader", "gamemanagerloader")));
        Assert.False(Contract.Configuration(Cfg.Replace("HideManagerGameObject = TRUE\n", "")));
        // A repeated section, a repeated key and a section header with inner spaces are each
        // refused rather than merged or trimmed.
        Assert.False(Contract.Configuration(Cfg + "[Chainloader]\n"));
        Assert.False(Contract.Configuration(Cfg.Replace("Method = Awake", "Method = Awake\nMethod = Awake")));
        Assert.False(Contract.Configuration(Cfg.Replace("[Chainloader]", "[ Chainloader ]")));
    }
}

public class SourceAndExecuteTests
{
    /// <summary>
    /// Each test starts with the current thread as the main thread and with Source cleared, since
    /// Source is static and would otherwise carry over managers and the profile.
    /// </summary>
    public SourceAndExecuteTests() { Plugin.MainThread = Thread.CurrentThread.ManagedThreadId; Source.Reset(); }

    [Fact]
    public void PumpCallsCountEachLiveManagerOnce_AndStartTheProfile()
    {
        var manager = new GameObject("manager"); var profile = new object();
        Source.BirthObject(profile);
        // Enter returns a frame that Leave takes back; the second pair ends with an exception, yet
        // the same manager is still counted only once.
        var f = Source.Enter(Source.PumpToken, manager, null); Source.Leave(f, null, null);
        f = Source.Enter(Source.PumpToken, manager, null); Source.Leave(f, null, new Exception());
        // Head is null again after every Enter has been matched by a Leave.
        Assert.Equal(1, Source.LiveManagers()); Assert.True(Source.Started); Assert.Null(Source.Head);
        Source.BirthObject(new object());
        // Birth of a new object clears Started, so Started refers to the latest profile.
        Assert.False(Source.Started);
        f = Source.Enter(Source.PumpToken, new GameObject("second"), null); Source.Leave(f, null, null);
        Assert.Equal(2, Source.LiveManagers());
    }

    [Fact]
    public void StoreSitesGiveTheBudgetAndTheFuelOwner()
    {
        var p = new GameObject("house").AddComponent<Plugin>(); var budget = new object(); var tank = new object();
        // A store through OtherMoneyToken records the budget owner, and one through FuelToken
        // records the fuel owner.
        p.Store(Plugin.OtherMoneyToken, 6, budget); p.Store(Plugin.FuelToken, 31, tank);
        Assert.Same(budget, Source.Budget); Assert.Same(tank, Source.Fuel);
    }

    [Fact]
    public void ExecuteRefusesMoneyAndFuelNotSeen_AndUnknownActions()
    {
        var p = new GameObject("house").AddComponent<Plugin>();
        Assert.Equal(new[] { "money", "refuel" }, p.Execute(new Request { Type = "hello" }).Capabilities);
        // With Source reset, neither owner has been stored, so both actions are refused as invalid
        // operations, while an unknown request type is an argument error.
        Assert.Throws<InvalidOperationException>(() => p.Execute(new Request { Type = "action", Id = "money", Operation = "Set", Amount = 5 }));
        Assert.Throws<InvalidOperationException>(() => p.Execute(new Request { Type = "action", Id = "refuel" }));
        Assert.Throws<ArgumentException>(() => p.Execute(new Request { Type = "toggle", Id = "money" }));
    }

    [Fact]
    public void StartStopsAtTheGameFiles_AndTheModeStaysUnknown()
    {
        var p = new GameObject("house").AddComponent<Plugin>();
        // A Plugin added directly to a GameObject has no bridge and is not verified.
        Assert.Null(p.Bridge); Assert.False(Plugin.Verified);
        Assert.Equal(PlayMode.Unknown, p.Mode());
        Assert.Throws<InvalidOperationException>(() => NativeIdentity.Token(typeof(object).GetMethod("ToString")));
    }
}
