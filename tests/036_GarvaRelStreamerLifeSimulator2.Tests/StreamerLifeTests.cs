/*
 * Exercises the plugin's admission path before any wave has been observed. Queries are refused as
 * loading, known toggle-offs as source drift, and every other change as a busy save. Identity
 * tests confirm that Bootstrap and Bindings refuse when nothing is pinned. Effects tests cover
 * per-wave leases, pass-through steps and the checks around executing a bound change.
 */
using System;
using System.IO;
using System.Reflection;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.StreamerLifeSimulator2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Execute with no observed wave: nothing was loaded through the hooked game methods.</summary>
public class ExecuteTests
{
    /// <summary>
    /// Returns the AdmissionDenied code; any other exception type fails the assertion.
    /// </summary>
    static string Denied(Request r) => Assert.Throws<AdmissionDenied>(() => Plugin.Execute(r)).Code;

    [Fact]
    public void HelloReadAndStopWaitForALoadedWave()
    {
        // Even a hello that carries the game and protocol is refused as loading.
        Assert.Equal("loading", Denied(new Request { Type = "hello", Game = "streamerlifesimulator2", Protocol = 2 }));
        Assert.Equal("loading", Denied(new Request { Type = "read" }));
        Assert.Equal("loading", Denied(new Request { Type = "stop" }));
    }

    /// <summary>
    /// A recognised toggle-off gets source_drift instead of loading or save-busy.
    /// </summary>
    [Fact]
    public void AKnownToggleOffNeedsAPureWave() => Assert.Equal("source_drift", Denied(new Request { Type = "toggle", Id = "clock-flow-hold", Enabled = false }));

    [Fact]
    public void TogglesOnChangesAndActionsAreRefusedAsSaveBusyWithoutAStrictlyPureWave()
    {
        Assert.Throws<SaveBusyException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "energy-loss-protect", Enabled = true }));
        Assert.Throws<SaveBusyException>(() => Plugin.Execute(new Request { Type = "change", Id = "money-add", Operation = "Add", Amount = 100 }));
        Assert.Throws<SaveBusyException>(() => Plugin.Execute(new Request { Type = "action", Id = "energy-fill" }));
        // An unknown toggle-off is no known toggle-off, so it takes the strict path too.
        Assert.Throws<SaveBusyException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "other", Enabled = false }));
    }

    [Fact]
    public void OnlyTheFourTogglesTurnedOffAreKnownToggleOffs()
    {
        foreach (var id in new[] { "energy-loss-protect", "clock-flow-hold", "mining-earned-bonus", "movement-speed-factor" })
            Assert.True(Plugin.IsKnownToggleOff(new Request { Type = "toggle", Id = id, Enabled = false }));
        // Turning a toggle on, another id, another request type and a null request are all
        // rejected, and null returns false without throwing.
        Assert.False(Plugin.IsKnownToggleOff(new Request { Type = "toggle", Id = "clock-flow-hold", Enabled = true }));
        Assert.False(Plugin.IsKnownToggleOff(new Request { Type = "toggle", Id = "money-add", Enabled = false }));
        Assert.False(Plugin.IsKnownToggleOff(new Request { Type = "change", Id = "clock-flow-hold", Enabled = false }));
        Assert.False(Plugin.IsKnownToggleOff(null));
    }
}

public class IdentityTests
{
    [Fact]
    public void BootstrapRefusesAnyConfigurationWithNoPinnedEntries()
    {
        string path = Path.GetTempFileName();
        // An entrypoint section with nothing pinned fails verification.
        try { File.WriteAllText(path, "[Preloader.Entrypoint]\nAssembly = Assembly-CSharp.dll\n"); Assert.False(Bootstrap.Verify(path)); }
        finally { File.Delete(path); }
        // A path that does not exist returns false rather than throwing.
        Assert.False(Bootstrap.Verify(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid() + ".cfg")));
    }

    [Fact]
    public void BindingsRefuseWithNoPinnedRowsAndBindNothing()
    {
        var a = typeof(IdentityTests).Assembly;
        // The refusal leaves nothing bound: Specs stays empty, no id is a callback, and type
        // lookups throw.
        Assert.Equal("native_bindings_missing", Assert.Throws<InvalidOperationException>(() => Bindings.Initialize(a, a)).Message);
        Assert.Empty(Bindings.Specs);
        Assert.False(Bindings.IsCallback(1974));
        Assert.Throws<TypeLoadException>(() => Bindings.Type("GameManager"));
    }
}

public class EffectsTests
{
    [Fact]
    public void ALeaseActsOnlyOnItsWaveUntilTurnedOffOrAllAreOff()
    {
        var w = new SourceGraph.Wave(); var other = new SourceGraph.Wave();
        // Each lease is tied to the wave passed when it is set.
        Effects.SetLease(586, true, w, null); Effects.SetLease(1974, true, w, null);
        Assert.True(Effects.Enabled(586, w));
        // Another wave, a null wave and an unleased id all read as disabled.
        Assert.False(Effects.Enabled(586, other));
        Assert.False(Effects.Enabled(586, null));
        Assert.False(Effects.Enabled(2356, w));
        // Turning the lease off with a null wave clears it for every wave.
        Effects.SetLease(586, false, null, null);
        Assert.False(Effects.Enabled(586, w));
        // Off clears every remaining lease.
        Effects.Off();
        Assert.False(Effects.Enabled(1974, w));
    }

    [Fact]
    public void OutsideAHookedScopeTheRewrittenStepsKeepTheGamesValues()
    {
        Effects.SetLease(586, true, new SourceGraph.Wave(), null);
        // Outside a hooked scope, MiningSum returns the plain sum 2 + 3 = 5 and ScaleCombined
        // returns its input; NativeRandom stays within 4 to 5, excluding the upper bound 6.
        Assert.Equal(5f, Effects.MiningSum(2f, 3f));
        Assert.Equal(3f, Effects.ScaleCombined(3f));
        Assert.InRange(Effects.NativeRandom(4, 6), 4, 5);
        // Cleared so the lease does not reach later tests.
        Effects.Off();
    }

    /// <summary>
    /// A target whose Add method carries no store mark.
    /// </summary>
    public sealed class Unmarked { public double Money; public void Add(int amount) { Money += amount; } }

    [Fact]
    public void AChangeThatRanWithoutItsStoreMarkFailsTheWaveAsTerminalPartial()
    {
        // The row is given to the bound table by the test, as Bindings.Initialize would after its checks.
        var spec = new Spec(1990, "", "", new int[0], new int[0], false, "") { Method = typeof(Unmarked).GetMethod("Add") };
        // ById is static, so the finally block clears it and later tests see an empty table.
        Bindings.ById[1990] = spec;
        try
        {
            var target = new Unmarked(); var w = new SourceGraph.Wave();
            Assert.Equal("effect_unmarked", Assert.Throws<TerminalPartial>(() => Effects.Execute(1990, target, 5, w, null)).Message);
            // Money is 5, so the change ran before it was reported, and the wave records a nonzero
            // Failure.
            Assert.Equal(5, target.Money); Assert.NotEqual(0, w.Failure);
        }
        finally { Bindings.ById.Clear(); }
    }

    /// <summary>
    /// With ById empty, 1990 has no bound row.
    /// </summary>
    [Fact]
    public void AChangeOfAnUnboundRidIsRefused() =>
        Assert.Equal("effect_unbound", Assert.Throws<AdmissionDenied>(() => Effects.Execute(1990, new object(), 5, new SourceGraph.Wave(), null)).Code);
}
