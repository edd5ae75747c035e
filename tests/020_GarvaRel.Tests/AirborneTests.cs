/*
 * Checks the pure functions in AirborneRules, the exact-text configuration check, Plugin request
 * handling, the Research tick state and World snapshots. Test parallelization is off because
 * Source.Active, the Research state and the save singleton are static. The small classes at the
 * top supply objects with the field names the code reads, so Wave and World can run without the
 * game. Fixture.Plugin adds the plugin to a GameObject, which runs its start, and Fixture.Wave
 * builds a consistent wave and publishes it as Source.Active, which each world test clears again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Modules.Airborne;
using Tangier.Core.SaveSystem;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The test's own objects with the field names part 020 reads from the game's.</summary>
class Variable { public bool _isPersistent = true; public object _value; }
/// <summary>
/// Manager keeps the carrier inside a Variable, Library keeps the resource list, and Panel links
/// the library with a dictionary keyed by resource.
/// </summary>
class Manager { public Variable carrierVariable = new Variable(); }
class Library { public List<object> _list = new List<object>(); }
class Panel { public Library resourceLibrary; public Dictionary<object, object> dumpResourcesUis = new Dictionary<object, object>(); }

static class Fixture
{
    /// <summary>The start runs here and stops at Bootstrap (no BepInEx.cfg): the plugin exists, not running.</summary>
    internal static Plugin Plugin()
    {
        // Console output is silenced while the component starts, and the finally block restores it
        // even if AddComponent throws.
        var console = Console.Out; Console.SetOut(TextWriter.Null);
        try { return new GameObject("start").AddComponent<Plugin>(); } finally { Console.SetOut(console); }
    }

    internal static Reply Execute(Plugin p, Request r)
    {
        // Execute is non-public, so it is called by reflection; unwrapping
        // TargetInvocationException lets tests assert on the real exception type and message.
        try { return (Reply)typeof(Plugin).GetMethod("Execute", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(p, new object[] { r }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>An active wave whose carrier and save singleton are the live ones, with one resource in its library.</summary>
    internal static (Wave, object) Wave()
    {
        // Constructing TangierAutoSaveMgr sets the static tangierInstance read below; a later
        // construction replaces it, which ends a snapshot's purity in WorldTests.
        new TangierAutoSaveMgr();
        // The carrier is stored both in the manager's variable and in the wave, and the resource
        // both in the library list and as a key of the panel dictionary, so every path a snapshot
        // compares agrees.
        var manager = new Manager(); var carrier = new object(); manager.carrierVariable._value = carrier;
        var resource = new object(); var library = new Library(); library._list.Add(resource);
        var panel = new Panel { resourceLibrary = library }; panel.dumpResourcesUis[resource] = null;
        var w = new Wave { Manager = manager, Carrier = carrier, Save = Raw.Static(typeof(TangierAutoSaveMgr), "tangierInstance"), Panel = panel, Library = library };
        w.Resources = new IDictionaryResource { Dictionary = panel.dumpResourcesUis, Collection = library._list, Panel = panel };
        // Registering the resource as a member lets World.Member recognize it.
        w.Resources.Members.Add(resource);
        // World.Take works only on the active wave, so the fixture publishes it here and the tests
        // reset it to null.
        Source.Active = w;
        return (w, resource);
    }
}

public class RulesTests
{
    [Fact]
    public void ModeNeedsOneOwnSettledCity()
    {
        // SinglePlayer needs the last argument at 1000: 999 gives Loading, and a seventh argument
        // of 2 or a false first argument gives Unknown.
        Assert.Equal(PlayMode.SinglePlayer, AirborneRules.Mode(true, false, true, false, false, true, 1, 1, 3, 10, 1000));
        Assert.Equal(PlayMode.Loading, AirborneRules.Mode(true, false, true, false, false, true, 1, 1, 3, 10, 999));
        Assert.Equal(PlayMode.Unknown, AirborneRules.Mode(true, false, true, false, false, true, 2, 1, 3, 10, 1000));
        Assert.Equal(PlayMode.Unknown, AirborneRules.Mode(false, false, true, false, false, true, 1, 1, 3, 10, 1000));
    }

    [Fact]
    public void LeaseConstructionAndResourceOwnership()
    {
        // Lease accepts 3000 but refuses 3001 and -1.
        Assert.True(AirborneRules.Lease(true, 3000) && !AirborneRules.Lease(true, 3001) && !AirborneRules.Lease(true, -1));
        Assert.True(AirborneRules.OwnConstruction(true, false, false, true, true, true));
        Assert.False(AirborneRules.OwnConstruction(true, false, true, true, true, true));
        var resource = "wood";
        Assert.True(AirborneRules.OwnResource(new[] { resource }, resource, true));
        // OwnResource compares by reference: an equal string built from new characters is a
        // different object and is refused.
        Assert.False(AirborneRules.OwnResource(new[] { resource }, new string("wood".ToCharArray()), true));
        Assert.False(AirborneRules.OwnResource(new[] { resource }, resource, false));
    }

    [Fact]
    public void EfficiencyRisesAtMostTwentyFold()
    {
        // Worked: 2 with 0.5 gives 40, twenty times the input; with 0.99999 it stays 2, zero stays
        // zero, and NaN or a second argument of 1 throws.
        Assert.Equal(40f, AirborneRules.Efficiency(2, 0.5f, 10, 60, 0.02f));
        Assert.Equal(2f, AirborneRules.Efficiency(2, 0.99999f, 10, 60, 0.02f));
        Assert.Equal(0f, AirborneRules.Efficiency(0, 0.5f, 10, 60, 0.02f));
        Assert.Throws<ArgumentException>(() => AirborneRules.Efficiency(float.NaN, 0.5f, 10, 60, 0.02f));
        Assert.Throws<ArgumentException>(() => AirborneRules.Efficiency(2, 1, 10, 60, 0.02f));
    }

    [Fact]
    public void OnlyTheLoadersOwnFixesAreKnown()
    {
        // Only the assembly BepInEx.Preloader with that type counts as known; the same type
        // claimed by the BepInEx assembly does not.
        Assert.True(AirborneRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.False(AirborneRules.KnownLoaderPatch("BepInEx", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.False(AirborneRules.Finite(float.PositiveInfinity));
    }
}

public class BootstrapTests
{
    /// <summary>
    /// The accepted text begins with a byte order mark and a comment line, names OnEnable as the
    /// entrypoint method and uses a lowercase true.
    /// </summary>
    const string Good = "\uFEFF# c\n[Preloader.Entrypoint]\nAssembly = Assembly-CSharp.dll\nType = GameManager\nMethod = OnEnable\n[Chainloader]\nHideManagerGameObject = true\n";

    /// <summary>
    /// This VerifyText refuses by throwing, so the test passes as long as no exception is raised.
    /// </summary>
    [Fact]
    public void AcceptsTheEarlyEntrypoint() => Bootstrap.VerifyText(Good);

    [Fact]
    public void RefusesAnyOtherConfiguration()
    {
        // Refused: a capitalized True, a missing Method line, a repeated section, spaces inside
        // the section brackets and a repeated key.
        Assert.Throws<InvalidOperationException>(() => Bootstrap.VerifyText(Good.Replace("= true", "= True")));
        Assert.Throws<InvalidOperationException>(() => Bootstrap.VerifyText(Good.Replace("Method = OnEnable\n", "")));
        Assert.Throws<InvalidOperationException>(() => Bootstrap.VerifyText(Good + "[Chainloader]\n"));
        Assert.Throws<InvalidOperationException>(() => Bootstrap.VerifyText(Good.Replace("[Chainloader]", "[ Chainloader ]")));
        Assert.Throws<InvalidOperationException>(() => Bootstrap.VerifyText(Good + "HideManagerGameObject = true\n"));
    }

    [Fact]
    public void TheStartStopsAtTheConfigurationWithoutOne()
    {
        // Without a configuration file the start leaves Bridge null, and Mode reports Loading.
        var p = Fixture.Plugin();
        Assert.Null(p.Bridge);
        Assert.Equal(PlayMode.Loading, (PlayMode)typeof(Plugin).GetMethod("Mode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(p, null));
    }
}

public class ExecuteTests
{
    [Fact]
    public void HelloNeedsACurrentSource()
    {
        var p = Fixture.Plugin();
        // hello throws InvalidOperationException while no source is current.
        Assert.Contains("nicht mehr aktuell", Assert.Throws<InvalidOperationException>(() => Fixture.Execute(p, new Request { Type = "hello" })).Message);
    }

    [Fact]
    public void UnlimitedResourcesNeedsAReadyLibrary()
    {
        var p = Fixture.Plugin();
        // An enabling toggle of unlimited-resources fails without a ready library, and the same
        // toggle without Enabled fails with a different, exact message.
        Assert.Contains("nicht vollständig bereit", Assert.Throws<InvalidOperationException>(() => Fixture.Execute(p, new Request { Type = "toggle", Id = "unlimited-resources", Enabled = true })).Message);
        Assert.Equal("Quelle gewechselt.", Assert.Throws<InvalidOperationException>(() => Fixture.Execute(p, new Request { Type = "toggle", Id = "unlimited-resources" })).Message);
    }

    [Fact]
    public void FastResearchIsRefusedAsUnknownWhileNotOffered()
    {
        var p = Fixture.Plugin();
        // fast-building-research is refused while it is not offered, and the refusal leaves
        // Research inactive.
        Assert.Contains("nicht freigegeben", Assert.Throws<InvalidOperationException>(() => Fixture.Execute(p, new Request { Type = "toggle", Id = "fast-building-research", Enabled = true })).Message);
        Assert.False(Research.Active);
    }

    [Fact]
    public void OtherRequestsAreRefused()
    {
        var p = Fixture.Plugin();
        Assert.Contains("nicht freigegeben", Assert.Throws<InvalidOperationException>(() => Fixture.Execute(p, new Request { Type = "toggle", Id = "speed" })).Message);
    }

    [Fact]
    public void ARequestDuringAResearchTickStopsResearch()
    {
        // After arming and entering a tick on the first target, any request made during the tick
        // stops research.
        var p = Fixture.Plugin(); var tick = new Frame { Token = Research.Targets[0], Wave = new Wave() };
        Research.Arm(null, 0, 0); Research.Enter(tick);
        // Leave runs in finally, so the tick is closed even if the assertion fails; afterwards
        // neither Active nor InTick stays set.
        try { Assert.Contains("gerade abgeschlossen", Assert.Throws<InvalidOperationException>(() => Fixture.Execute(p, new Request { Type = "toggle", Id = "speed" })).Message); }
        finally { Research.Leave(tick); }
        Assert.False(Research.Active || Research.InTick);
    }
}

public class ResearchTests
{
    [Fact]
    public void ResearchStopsWhenItsAuthorityLapsesInATick()
    {
        // Calling Boundary inside a tick stops the armed research, and this shows once the tick
        // has been left.
        Fixture.Plugin(); var tick = new Frame { Token = Research.Targets[0] };
        Research.Arm(null, 0, 0);
        Assert.Equal(1.5f, Research.Project(new object(), 1.5f)); // outside a tick: the game's value
        Research.Enter(tick); Research.Boundary(); Research.Leave(tick);
        Assert.False(Research.Active);
    }

    [Fact]
    public void AFailedTargetStopsResearch()
    {
        // A failure reported on the second target also stops research, and Available(null) is then
        // false.
        Research.Arm(null, 0, 0); Research.Failed(new Frame { Token = Research.Targets[1] });
        Assert.False(Research.Active);
        Assert.False(Research.Available(null));
    }

    [Fact]
    public void ATargetFrameWithoutAWaveLeavesNoTick()
    {
        // Entering a target with null as the third argument and then leaving it opens no research
        // tick.
        Frame f = Source.Enter(Research.Targets[0], new object(), null); Source.Leave(f, null);
        Assert.False(Research.InTick);
    }
}

public class WorldTests
{
    [Fact]
    public void ASnapshotIsPureWhileTheWaveHoldsItsObjects()
    {
        var (w, resource) = Fixture.Wave();
        // The snapshot is pure while the wave's objects are unchanged and recognizes only the
        // registered resource.
        var world = World.Take(w);
        Assert.True(world.Pure() && world.ResourcesPure() && world.Member(resource) && !world.Member(new object()));
        new TangierAutoSaveMgr(); // the save singleton is replaced
        // After the save singleton is replaced the snapshot is no longer pure, and Take refuses
        // the same wave.
        Assert.False(world.Pure());
        Assert.Null(World.Take(w));
        Source.Active = null;
    }

    [Fact]
    public void ResourcesAreCurrentOnlyWhileTheLibraryHoldsThem()
    {
        var (w, resource) = Fixture.Wave();
        var world = World.Take(w);
        ((Library)w.Library)._list.Remove(resource);
        // Removing the resource from the library after the snapshot was taken makes its resources
        // not current.
        Assert.False(world.ResourcesCurrent());
        Assert.Null(World.Take(new Wave { Manager = new Manager(), Carrier = new object() })); // not the active wave
        Source.Active = null;
    }
}
