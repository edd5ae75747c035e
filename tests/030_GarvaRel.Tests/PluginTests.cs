/*
 * Exercises Plugin through reflection on its non-public members while the game identity check
 * fails, so every effect is refused. Execute receives hello, read, action and toggle requests.
 * Hook methods are invoked directly with argument arrays, so by-ref results can be read back
 * afterwards. The bridge's SessionGeneration counter shows when a session ends. Dispose shuts down
 * StandInPlayerLoop after each test, and parallel test runs are disabled for the assembly.
 */
using System;
using System.Reflection;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Modules.BigPharma;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plugin as BepInEx starts it over the stand-in game, whose files fail its SHA-256 identity check:
// no hook is patched, every effect is refused. Hooks are called as Harmony would, with stand-in objects.
public class PluginTests : IDisposable
{
    /// <summary>
    /// xunit creates a new test class instance per test, so each test gets a new plugin component
    /// on a new GameObject.
    /// </summary>
    readonly Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public void Dispose() { StandInPlayerLoop.Shutdown(); }

    /// <summary>
    /// DoNotWrapExceptions lets a hook's own exception reach Assert.Throws instead of arriving as a
    /// TargetInvocationException. By-ref parameters are written back into args, which is how the
    /// tests read hook results.
    /// </summary>
    static object Call(object target, string name, params object[] args)
    {
        MethodInfo m = typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
        return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
    }
    Reply Execute(string type, string id, bool enabled = true) { return (Reply)Call(plugin, "Execute", new Request { Type = type, Id = id, Enabled = enabled }); }
    /// <summary>
    /// Reads the private bridge field; its SessionGeneration rises by one each time a session ends.
    /// </summary>
    int Generation() { return ((EngineBridge)typeof(Plugin).GetField("bridge", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin)).SessionGeneration; }

    [Fact]
    public void Hello_AnswersFromTheSnapshotWithoutHookCapabilities()
    {
        Reply reply = Execute("hello", "");
        // Capabilities list only the four actions and no toggles, every value reads 0, and with
        // the identity check failed the mode is Unknown.
        Assert.Equal(new[] { "money10k", "money500k", "research-point1", "ingredient-point1" }, reply.Capabilities);
        Assert.Empty(reply.Active); Assert.Equal(0, reply.Values["money10k"]);
        Assert.Equal(PlayMode.Unknown, (PlayMode)Call(plugin, "Mode"));
    }

    /// <summary>
    /// Every action and every toggle turned on throws OfflineOnlyException carrying Unknown, and a
    /// read afterwards still shows nothing active.
    /// </summary>
    [Theory]
    [InlineData("action", "money10k")] [InlineData("action", "money500k")] [InlineData("action", "research-point1")] [InlineData("action", "ingredient-point1")]
    [InlineData("toggle", "fast-research")] [InlineData("toggle", "fast-exploration")] [InlineData("toggle", "free-research-upgrades")] [InlineData("toggle", "free-ingredient-upgrades")]
    public void Execute_IdentityRefusalBlocksEveryEffect(string type, string id)
    { Assert.Equal(PlayMode.Unknown, Assert.Throws<OfflineOnlyException>(() => Execute(type, id)).Mode); Assert.Empty(Execute("read", "").Active); }

    /// <summary>
    /// Turning a toggle off succeeds even while the mode is Unknown.
    /// </summary>
    [Theory] [InlineData("fast-research")] [InlineData("fast-exploration")] [InlineData("free-research-upgrades")] [InlineData("free-ingredient-upgrades")]
    public void Execute_ToggleOffNeedsNoMode(string id) { Assert.Empty(Execute("toggle", id, false).Active); }

    /// <summary>
    /// An unknown id, or the unknown type drop, throws ArgumentException rather than the offline
    /// exception.
    /// </summary>
    [Theory] [InlineData("action", "money1m")] [InlineData("toggle", "god-mode")] [InlineData("drop", "money10k")]
    public void Execute_UnknownCommandIsRefused(string type, string id) { Assert.Throws<ArgumentException>(() => Execute(type, id)); }

    [Fact]
    public void Hooks_LeaveTheGameAloneWithoutALease()
    {
        var box = new GameObject("box").AddComponent<ResearchBox>();
        // Each array holds a hook's arguments, and after the call the by-ref slots show that
        // nothing changed. The tick flag stays false, gains stay 7, costs stay 8, the click state
        // stays null, the circle value stays 3, and the text stays "3".
        object[] tick = { box, true }; Call(null, "BeginResearchTick", tick); Assert.False((bool)tick[1]);
        object[] gain = { "player", 7 }; Call(null, "BoostResearchProgress", gain); Assert.Equal(7, gain[1]);
        object[] explore = { "jungle", "player", 7 }; Call(null, "BoostExplorationProgress", explore); Assert.Equal(7, explore[2]);
        object[] research = { new ResearchSpec(), 3, 8 }; Call(null, "FreeResearchUpgradeCost", research); Assert.Equal(8, research[2]);
        object[] ingredient = { new DrugSpec(), 3, 8 }; Call(null, "FreeIngredientUpgradeCost", ingredient); Assert.Equal(8, ingredient[2]);
        object[] click = { box, null }; Call(null, "BeginResearchUpgrade", click); Assert.Null(click[1]);
        object[] circle = { new UpgradePointCircle(), 3, null }; Call(null, "BeginPointCircleUpdate", circle); Assert.Equal(3, circle[1]);
        var accumulator = new UpgradeAccumulator { upgradePoints = new GameObject("text").AddComponent<Text>() }; accumulator.upgradePoints.text = "3";
        Call(null, "ProjectAccumulatorText", accumulator, plugin); Assert.Equal("3", accumulator.upgradePoints.text);
        // Ending a display update with the state its prefix produced leaves the generation
        // unchanged.
        int generation = Generation(); Call(null, "EndPointDisplayUpdate", circle[2], null); Assert.Equal(generation, Generation());
    }

    [Fact]
    public void Finalizers_PassExceptionsOnAndDropTheLeaseOnFaults()
    {
        var error = new InvalidOperationException("native");
        // Each finalizer returns the exception it was handed, so the native error propagates as
        // the same object.
        Assert.Same(error, Call(null, "EndResearchTick", false, error)); Assert.Same(error, Call(null, "EndExplorationTick", false, error));
        Assert.Same(error, Call(null, "EndResearchUpgrade", null, error)); Assert.Same(error, Call(null, "EndIngredientUpgrade", null, error));
        int generation = Generation();
        // A begin and end pair with no fault keeps the session.
        object[] begin = { null }; Call(null, "BeginAccumulatorUpdate", begin); Call(null, "EndPointDisplayUpdate", begin[0], null);
        Assert.Equal(generation, Generation());
        // A finalizer without its prefix, or one that sees the display throw, ends the session.
        Call(null, "EndPointDisplayUpdate", plugin, null); Assert.Equal(generation + 1, Generation());
        // A finalizer that has its prefix's state but sees an exception still ends the session,
        // moving the generation up again.
        object[] again = { null }; Call(null, "BeginAccumulatorUpdate", again);
        Assert.Same(error, Call(null, "EndPointDisplayUpdate", again[0], error)); Assert.Equal(generation + 2, Generation());
    }
}
