/*
 * Tests the Rescue HQ module: the SafeClock tick-window check, and Effects passing the native
 * clock, resolution and outcome through when nothing is selected. It also covers transpilers
 * refusing bodies that lack their anchors, Raw's field and subscriber captures, and reading a
 * module version id from file bytes. Last are the Plugin.Execute refusals. Host.Refused gives a
 * plugin whose Awake refused the runtime, so no toggle can be selected and each Effects call keeps
 * the native behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using EMT.Core;
using EMT.Core.Emergencies;
using GarvaRel.Modules;
using GarvaRel.RescueHQ;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    /// <summary>The plugin as BepInEx makes it; its Awake refuses this runtime, so it holds no bridge and no world.</summary>
    internal static Plugin Refused() => new GameObject("plugin").AddComponent<Plugin>();
}

public class SafeClockTests
{
    [Fact]
    public void HoldsATickInsideOneDayAndShift()
    {
        // With day 1000 and shift 250, tick 600 is accepted. Tick 500 is refused at offset 0, but
        // offset 20 moves that boundary to 520.
        Assert.True(Effects.SafeClock(600, 1000, 250, 0));
        Assert.True(Effects.SafeClock(500, 1000, 250, 20)); Assert.False(Effects.SafeClock(520, 1000, 250, 20)); // the offset moves the shift boundary
    }

    [Fact]
    public void RefusesARolloverNeighbourAndInvalidDefinitions()
    {
        // Tick 1000 sits on the day rollover and 999 is its neighbour, so both are refused like
        // 500.
        Assert.False(Effects.SafeClock(500, 1000, 250, 0)); Assert.False(Effects.SafeClock(1000, 1000, 250, 0)); Assert.False(Effects.SafeClock(999, 1000, 250, 0));
        // A tick of 0, a zero day, a zero shift, a negative offset or a tick at long.MaxValue are
        // all refused.
        Assert.False(Effects.SafeClock(0, 1000, 250, 0)); Assert.False(Effects.SafeClock(600, 0, 250, 0)); Assert.False(Effects.SafeClock(600, 1000, 0, 0));
        Assert.False(Effects.SafeClock(600, 1000, 250, -1)); Assert.False(Effects.SafeClock(long.MaxValue, long.MaxValue, 250, 0));
    }
}

public class EffectsTests
{
    /// <summary>
    /// Each emergency uses a 90-tick definition. A chance of 100 always succeeds and 0 always
    /// fails.
    /// </summary>
    static Emergency Emergency(int chance) => new Emergency(new Simulation(), new EmergencyDef(new TickSpan(90)), chance);

    [Fact]
    public void WithoutASelection_TheNativeClockAndResolutionApply()
    {
        Host.Refused();
        // With nothing selected, the clock takes 42 and the resolution span takes 7 unchanged.
        var s = new Simulation(); Effects.ApplyClock(s, new TickTime(42)); Assert.Equal(42, s.Time.Ticks);
        var e = Emergency(50); Effects.ApplyResolution(e, new TickSpan(7)); Assert.Equal(7, e.TicksInResolution.Ticks);
    }

    [Fact]
    public void WithoutASelection_TheOutcomeIsTheNativeDraw()
    {
        Host.Refused();
        var sure = Emergency(100); Assert.Same(EmergencyDoneEvent.Success, Effects.Outcome(sure)); Assert.Equal(EmergencyState.Success, sure.State);
        var never = Emergency(0); Assert.Same(EmergencyDoneEvent.Failure, Effects.Outcome(never)); Assert.Equal(EmergencyState.Failed, never.State);
    }

    [Fact]
    public void Transpilers_RefuseBodiesWithoutTheirAnchors()
    {
        // ToList enumerates the whole transpiler result, so a refusal produced lazily surfaces
        // inside Assert.Throws.
        var body = new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ret) };
        Assert.Equal("Clock setter anchor changed.", Assert.Throws<InvalidOperationException>(() => Effects.ClockTranspiler(body).ToList()).Message);
        Assert.Equal("Resolution anchors changed.", Assert.Throws<InvalidOperationException>(() => Effects.EmergencyTranspiler(body).ToList()).Message);
    }
}

public class RawTests
{
    /// <summary>
    /// Watched gives Capture a reference field, a value field and an event whose subscribers can be
    /// counted.
    /// </summary>
    class Watched { public object Ref = new object(); public int Value = 3; public event Action Changed; public void Raise() => Changed?.Invoke(); }

    [Fact]
    public void Capture_IsCurrentWhileTheWatchedFieldsKeepTheirValues()
    {
        var w = new Watched(); var c = new Raw.Capture().Watch(w, "Ref", "Value").Delegates(w);
        // Writing the same value 3 again keeps the capture current, because values are compared
        // rather than writes.
        Assert.True(c.Current()); w.Value = 3; Assert.True(c.Current());
    }

    [Fact]
    public void Capture_SeesAReplacedReferenceAChangedValueAndANewSubscriber()
    {
        // A new reference, a changed value and an added subscriber each make Current false.
        var a = new Watched(); var ca = new Raw.Capture().Watch(a, "Ref"); a.Ref = new object(); Assert.False(ca.Current());
        var b = new Watched(); var cb = new Raw.Capture().Watch(b, "Value"); b.Value = 4; Assert.False(cb.Current());
        var d = new Watched(); var cd = new Raw.Capture().Delegates(d); d.Changed += () => { }; Assert.False(cd.Current());
        // An unknown field name fails at Watch time.
        Assert.Throws<MissingFieldException>(() => new Raw.Capture().Watch(a, "missing"));
    }

    [Fact]
    public void Subscribers_RefuseACallbackFromOutsideTheGame_AndListReferencesCountsIdentity()
    {
        // With no subscribers the check passes. A subscriber from the test assembly fails it, and
        // so does a null element.
        var w = new Watched(); Assert.True(Raw.Subscribers(w));
        w.Changed += () => { }; Assert.False(Raw.Subscribers(w)); Assert.False(Raw.Subscribers(new object[] { null }));
        // item appears twice and the other new object does not match it, so references are counted
        // by identity.
        var item = new object(); Assert.Equal(2, Raw.ListReferences(new List<object> { item, new object(), item }, item));
    }

    [Fact]
    public void ModuleGuid_ReadsTheMvidFromTheFileBytes()
    {
        var assembly = typeof(Plugin).Assembly;
        // The GUID parsed from the assembly file must equal the loaded module's version id.
        Assert.Equal(assembly.ManifestModule.ModuleVersionId, Owner.ModuleGuid(File.ReadAllBytes(assembly.Location)));
    }
}

public class ExecuteTests
{
    [Fact]
    public void HelloWithoutAWorld_OffersNothing()
    {
        Reply r = Host.Refused().Execute(new Request { Type = "hello" });
        Assert.Empty(r.Capabilities); Assert.Empty(r.Active); Assert.Equal(Plugin.Version, r.Version);
    }

    [Fact]
    public void UnknownRequestsAndToggles_AreRefused()
    {
        var p = Host.Refused();
        // time-freeze is not an action id and time-stop is not a toggle id, so both fail with
        // argument errors.
        Assert.Throws<ArgumentException>(() => p.Execute(new Request { Type = "action", Id = "time-freeze" }));
        Assert.Throws<ArgumentException>(() => p.Execute(new Request { Type = "toggle", Id = "time-stop", Enabled = true }));
    }

    [Fact]
    public void EveryToggle_IsRefusedWithoutAnAdmittedWorld_AndNothingIsSelected()
    {
        var p = Host.Refused(); var s = new Simulation();
        // For each id, enabling is refused, disabling succeeds without throwing and the id is not
        // selected afterwards. No lease is left over at the end.
        foreach (string id in Plugin.Ids)
        {
            Assert.Equal("No admitted game.", Assert.Throws<InvalidOperationException>(() => p.Execute(new Request { Type = "toggle", Id = id, Enabled = true })).Message);
            p.Execute(new Request { Type = "toggle", Id = id, Enabled = false });
            Assert.False(p.Selected(id, s));
        }
        Assert.Empty(p.Leases);
    }
}
