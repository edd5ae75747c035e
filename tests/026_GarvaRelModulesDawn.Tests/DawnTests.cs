/*
 * Xunit tests that call the Dawn module's static hooks directly. They cover NativeHooks patch
 * checks against a planned set of Harmony patches, and Effects' knowledge grant, stat floors and
 * decay replacement. They also cover Source's tracking of nested host calls and Plugin's file
 * check and request handling. Much of this state is static: Effects flags and Gate, Source.Head,
 * NativeHooks.Plan and World.Host. For that reason test parallelization is off for the assembly,
 * and each test resets or restores what it touches in a constructor or finally block.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using DawnOfMan;
using GarvaRel.Modules;
using GarvaRel.Modules.Dawn;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PatchStateTests
{
    /// <summary>
    /// Patch target for the NativeHooks tests; only its MethodInfo matters.
    /// </summary>
    public static int Target(int x) { return x + 1; }
    public static void OwnPrefix() { }
    public static void ForeignPostfix() { }
    /// <summary>
    /// Looks up a public static method of this class by name; a misspelt name gives null.
    /// </summary>
    static MethodInfo M(string name) { return typeof(PatchStateTests).GetMethod(name); }

    [Fact]
    public void OwnPatchesAsPlannedAreIntact_AndAForeignPatchBreaksEveryCheck()
    {
        // A five-slot plan for Target with OwnPrefix in the first slot and the rest empty, used
        // both for Clean and as the registered plan.
        var target = M("Target"); var steps = new MethodBase[] { M("OwnPrefix"), null, null, null, null };
        // On the still unpatched Target the plan passes Clean when the flag is false and fails
        // when it is true.
        Assert.True(NativeHooks.Clean(target, steps, false)); Assert.False(NativeHooks.Clean(target, steps, true));
        // Patches made under Plugin.Id count as the module's own; any other Harmony id counts as
        // foreign.
        var own = new Harmony(Plugin.Id); var foreign = new Harmony("someone.else");
        try
        {
            own.Patch(target, new HarmonyMethod(M("OwnPrefix")));
            // Intact compares against registered plans, so the target is added to Plan after
            // patching; finally removes it again because Plan is shared static state.
            NativeHooks.Plan.Add(target, steps);
            Assert.True(NativeHooks.Intact()); Assert.Equal(1, NativeHooks.OwnPatchCount());
            Assert.False(NativeHooks.Clean(target, steps, false)); // an install finds it taken
            // A postfix from another owner breaks Intact even though the planned own prefix is
            // still in place.
            foreign.Patch(target, postfix: new HarmonyMethod(M("ForeignPostfix")));
            Assert.False(NativeHooks.Intact());
        }
        finally { NativeHooks.Plan.Remove(target); own.UnpatchAll(Plugin.Id); foreign.UnpatchAll("someone.else"); }
    }

    [Fact]
    public void AnOwnPatchOtherThanPlannedIsNotIntact()
    {
        var target = M("Target"); var own = new Harmony(Plugin.Id);
        try
        {
            // OwnPrefix goes on as a postfix, so the method matches the plan but the patch kind
            // does not.
            own.Patch(target, postfix: new HarmonyMethod(M("OwnPrefix")));
            Assert.False(NativeHooks.Clean(target, new MethodBase[] { M("OwnPrefix"), null, null, null, null }, true));
        }
        finally { own.UnpatchAll(Plugin.Id); }
    }
}

public class EffectsTests
{
    static float drained;
    /// <summary>
    /// Stands in for Effects.DecayCall. It records the amount it gets and returns true only for a
    /// positive amount, so the returned bool reveals what Effects passed.
    /// </summary>
    public static bool Drain(Stat stat, float amount) { drained = amount; return amount > 0; }

    /// <summary>
    /// xUnit builds a new instance per test, so this clears the static grant, toggles and any held
    /// store gate before each test.
    /// </summary>
    public EffectsTests() { Effects.Stop(); Effects.ReleaseStore(); }

    [Fact]
    public void KnowledgeGrantIsAddedToTheNextStoreOnly_AndTheStoreHoldsTheGateUntilReleased()
    {
        // A grant of 7 added to a stored 3 gives 10. The store call leaves Effects.Gate entered on
        // this thread until ReleaseStore.
        Effects.Knowledge = 7;
        Assert.Equal(10, Effects.KnowledgeStore(new object(), 3));
        Assert.True(Monitor.IsEntered(Effects.Gate));
        // After release the gate is no longer held and the grant is used up, so storing 3 again
        // returns 3.
        Effects.ReleaseStore(); Effects.ReleaseStore();
        Assert.False(Monitor.IsEntered(Effects.Gate));
        Assert.Equal(3, Effects.KnowledgeStore(new object(), 3)); Effects.ReleaseStore();
    }

    [Fact]
    public void StatsKeepEachSiteFromFalling_AndOffTheyPassThrough()
    {
        var stat = new Stat();
        // With stats off each value passes through, including the drop from 5 to 2.
        Assert.Equal(5f, Effects.FloatStore(stat, 5f, stat, 100667701, 14));
        Assert.Equal(2f, Effects.FloatStore(stat, 2f, stat, 100667701, 14));
        Effects.Stats = true;
        // With stats on, a drop from 2 to 1 on the same object at site 14 is held at 2, while a
        // rise to 4 is kept. Floors are kept per object and per site, so site 48 and a fresh Stat
        // start with none.
        Assert.Equal(2f, Effects.FloatStore(stat, 1f, stat, 100667701, 14));
        Assert.Equal(4f, Effects.FloatStore(stat, 4f, stat, 100667701, 14));
        Assert.Equal(1f, Effects.FloatStore(stat, 1f, stat, 100667701, 48)); // another site
        Assert.Equal(0f, Effects.FloatStore(new Stat(), 0f, stat, 100667701, 14)); // another object
        Effects.ReleaseStore();
    }

    [Fact]
    public void DecayCallsTheReplacedCall_WithZeroWhileStatsAreOn()
    {
        // Off, the full 2.5 reaches Drain, which returns true; with stats on Decay passes 0 and
        // Drain returns false.
        Effects.DecayCall = typeof(EffectsTests).GetMethod("Drain");
        Assert.True(Effects.Decay(new Stat(), 2.5f)); Assert.Equal(2.5f, drained);
        Effects.Stats = true;
        Assert.False(Effects.Decay(new Stat(), 2.5f)); Assert.Equal(0f, drained);
        // With no replacement call set, Decay throws instead of skipping the decay.
        Effects.DecayCall = null;
        Assert.Throws<InvalidOperationException>(() => Effects.Decay(new Stat(), 1f));
    }
}

public class SourceTests
{
    [Fact]
    public void OnlyTheOutermostHostCallReturningNormallyPumps()
    {
        // Leave checks the calling thread and the host object, so this thread becomes the main
        // thread and a fresh object the host; finally clears both statics.
        Plugin.MainThread = Thread.CurrentThread.ManagedThreadId; var host = new object(); World.Host = host;
        try
        {
            var outer = Source.Enter(Source.HostToken, host, null); var inner = Source.Enter(Source.HostToken, host, null);
            // The mark lands on the innermost call, so leaving inner returns false because it is
            // not outermost. Outer then leaves unmarked.
            Source.Mark(Source.HostToken, -1);
            Assert.False(Source.Leave(inner, null, null));
            Assert.Same(outer, Source.Head);
            Assert.False(Source.Leave(outer, null, null)); // no ret reached
            // A marked call that ends with an exception does not pump.
            var call = Source.Enter(Source.HostToken, host, null); Source.Mark(Source.HostToken, -1);
            Assert.False(Source.Leave(call, null, new IOException()));
            // A marked call on an object other than World.Host does not pump either.
            call = Source.Enter(Source.HostToken, new object(), null); Source.Mark(Source.HostToken, -1);
            Assert.False(Source.Leave(call, null, null)); // not the host
            // Only a marked, normally returning outermost call on the host pumps, and it leaves
            // Head empty.
            call = Source.Enter(Source.HostToken, host, null); Source.Mark(Source.HostToken, -1);
            Assert.True(Source.Leave(call, null, null));
            Assert.Null(Source.Head);
        }
        finally { World.Host = null; Source.Head = null; }
    }
}

public class PluginTests
{
    /// <summary>
    /// Creates a GameObject with a Plugin component, whose start runs inside the test.
    /// </summary>
    static Plugin Started() { return new GameObject("dawn").AddComponent<Plugin>(); }

    [Fact]
    public void StartStopsAtTheGameFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // A missing DawnOfMan.exe throws FileNotFoundException; a file with other content throws
        // InvalidOperationException naming it.
        Assert.Throws<FileNotFoundException>(() => Plugin.VerifyFiles(root));
        File.WriteAllText(Path.Combine(root, "DawnOfMan.exe"), "not the game");
        Assert.Contains("DawnOfMan.exe", Assert.Throws<InvalidOperationException>(() => Plugin.VerifyFiles(root)).Message);
        var p = Started();
        Assert.Null(p.Bridge); Assert.Equal(GarvaRel.Access.PlayMode.Unknown, p.Mode());
    }

    [Fact]
    public void KnowledgeActionSetsTheGrant_WithinItsRange()
    {
        Effects.Stop(); var p = Started();
        // Set 40 then Add 2 gives 42; an Add past the range and a non-integer 1.5 both throw
        // ArgumentException.
        p.Execute(new Request { Type = "action", Id = "knowledge", Operation = "Set", Amount = 40 });
        p.Execute(new Request { Type = "action", Id = "knowledge", Operation = "Add", Amount = 2 });
        Assert.Equal(42, Effects.Knowledge);
        Assert.Throws<ArgumentException>(() => p.Execute(new Request { Type = "action", Id = "knowledge", Operation = "Add", Amount = 1000 }));
        Assert.Throws<ArgumentException>(() => p.Execute(new Request { Type = "action", Id = "knowledge", Operation = "Set", Amount = 1.5 }));
        // Stop puts the grant back to 0.
        p.Stop(); Assert.Equal(0, Effects.Knowledge);
    }

    [Fact]
    public void StatsToggleIsReportedActive_AndUnknownRequestsAreRefused()
    {
        Effects.Stop(); var p = Started();
        // Hello lists both features. Stats toggles on and off as reported, while knowledge is
        // action-only and refuses a toggle.
        Assert.Equal(new[] { "knowledge", "stats" }, p.Execute(new Request { Type = "hello" }).Capabilities);
        Assert.Equal(new[] { "stats" }, p.Execute(new Request { Type = "toggle", Id = "stats", Enabled = true }).Active);
        Assert.Empty(p.Execute(new Request { Type = "toggle", Id = "stats", Enabled = false }).Active);
        Assert.Throws<ArgumentException>(() => p.Execute(new Request { Type = "toggle", Id = "knowledge", Enabled = true }));
    }
}
