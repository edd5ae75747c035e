/*
 * Tests GarvaRel's PCBS module while its native contract is not installed: request handling,
 * career action checks, DeferredInitialization, the ProgressHooks scaling and IL rewrites, and
 * CareerLifecycle's load marker. Snapshot requests are answered empty. Every action or toggle is
 * refused with "Native contract changed." because Verify fails on this runtime. Each transpiler
 * test feeds a hand-built instruction list, needs an exact count of its anchor instruction, and
 * checks the returned call names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GarvaRel.Modules;
using GarvaRel.PCBS;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExecuteTests
{
    /// <summary>
    /// One Plugin instance is shared by every test in this class.
    /// </summary>
    static readonly Plugin plugin = new Plugin();

    [Fact]
    public void HelloStateReadAndStop_AnswerASnapshotWithNoCapabilitiesBeforeInstallation()
    {
        foreach (string type in new[] { "hello", "state", "read", "stop" })
        {
            Reply reply = plugin.Execute(new Request { Type = type });
            // Before installation, every snapshot reports version 0.1.4 with empty capabilities,
            // active toggles and values.
            Assert.Equal("0.1.4", reply.Version); Assert.Empty(reply.Capabilities); Assert.Empty(reply.Active); Assert.Empty(reply.Values);
        }
    }

    [Fact]
    public void UnknownTypesAndActions_AreRefusedBeforeTheGame()
    {
        Assert.Throws<ArgumentException>(() => plugin.Execute(new Request { Type = "change" }));
        // cash-add-1000 is not a known action id, so it is refused with ArgumentException before
        // any game state is read.
        Assert.Throws<ArgumentException>(() => plugin.Execute(new Request { Type = "action", Id = "cash-add-1000" }));
    }

    [Fact]
    public void EveryActionAndToggle_IsRefusedWhileTheNativeContractIsNotInstalled()
    {
        foreach (string id in Plugin.ActionIds)
            Assert.Equal("Native contract changed.", Assert.Throws<InvalidOperationException>(() => plugin.Execute(new Request { Type = "action", Id = id })).Message);
        foreach (string id in ProgressHooks.Ids)
            Assert.Equal("Native contract changed.", Assert.Throws<InvalidOperationException>(() => plugin.Execute(new Request { Type = "toggle", Id = id, Enabled = true })).Message);
    }

    [Fact]
    public void Verify_RefusesThisRuntime_AndIntactStaysFalse()
    {
        Assert.Throws<InvalidOperationException>(() => NativeContract.Verify());
        Assert.False(NativeContract.Verified); Assert.False(NativeContract.Intact());
    }

    [Fact]
    public void Subscribers_AllowNoCallbackFromOutsideTheGame()
    {
        var career = new CareerStatus();
        // A fresh career has no foreign subscribers. A lambda added to the static s_onNewReview
        // event flips the check, and the finally removes it so later tests see the event
        // unchanged.
        Assert.True(NativeContract.Subscribers(career));
        Action foreign = () => { };
        CareerStatus.s_onNewReview += foreign;
        try { Assert.False(NativeContract.Subscribers(career)); }
        finally { CareerStatus.s_onNewReview -= foreign; }
    }
}

public class CareerActionsTests
{
    /// <summary>
    /// Builds an initialised career with the given cash and kudos; every other argument is null or
    /// zero.
    /// </summary>
    static CareerOwner Owner(int cash, int kudos) =>
        new CareerOwner(null, null, null, null, new CareerStatus.State { m_cash = cash, m_kudos = kudos, m_initialised = true }, null, 0);

    [Fact]
    public void Validate_AcceptsEachActionOnAnInitialisedCareer()
    {
        foreach (string id in Plugin.ActionIds) CareerActions.Validate(id, Owner(100, 100));
    }

    [Fact]
    public void Validate_RefusesAnAdditionThatWouldOverflow()
    {
        // int.MaxValue - 499 plus 500 is int.MaxValue + 1 and is refused. int.MaxValue - 500 plus
        // 500 is exactly int.MaxValue and is accepted. xp-add checks kudos.
        Assert.Throws<InvalidOperationException>(() => CareerActions.Validate("cash-add-500", Owner(int.MaxValue - 499, 0)));
        Assert.Throws<InvalidOperationException>(() => CareerActions.Validate("xp-add-500", Owner(0, int.MaxValue - 499)));
        CareerActions.Validate("cash-add-500", Owner(int.MaxValue - 500, 0));
    }

    [Fact]
    public void Fresh_RefusesOutsideAScopeAndForAnOwnerNoLongerLive()
    {
        // Fresh is refused outside Begin. Inside Begin it is refused because the owner has no live
        // game objects, and a nested Begin is refused too.
        Assert.Throws<InvalidOperationException>(() => CareerActions.Fresh());
        using (CareerActions.Begin(Owner(0, 0), null))
        {
            Assert.Throws<InvalidOperationException>(() => CareerActions.Fresh());
            Assert.Throws<InvalidOperationException>(() => CareerActions.Begin(Owner(0, 0), null));
        }
        // After the using block disposes the scope, Begin works again.
        CareerActions.Begin(Owner(0, 0), null).Dispose();
    }
}

public class DeferredInitializationTests
{
    [Fact]
    public void WaitsUntilReady_ThenInitialisesOnce()
    {
        var d = new DeferredInitialization(); int runs = 0;
        // The arguments are the ready check, the initialisation, the cleanup and the failure
        // report. While not ready, Advance returns false and stays Waiting.
        Assert.False(d.Advance(() => false, () => runs++, () => { }, e => { }));
        Assert.Equal(DeferredInitialization.Status.Waiting, d.State);
        Assert.True(d.Advance(() => true, () => runs++, () => { }, e => { }));
        Assert.True(d.Advance(() => true, () => runs++, () => { }, e => { }));
        // Later ready calls return true without running the initialisation again, so runs and
        // Attempts stay at 1.
        Assert.Equal(1, runs); Assert.Equal(1, d.Attempts); Assert.Equal(DeferredInitialization.Status.Ready, d.State);
    }

    [Fact]
    public void AFailedInitialisation_CleansUpReportsAndNeverRetries()
    {
        var d = new DeferredInitialization(); int cleanups = 0; var failures = new List<Exception>();
        // A throwing initialisation is reported once and never retried. Cleanup runs once in total
        // across the failure and the later Shutdown.
        Assert.False(d.Advance(() => true, () => throw new InvalidOperationException("x"), () => cleanups++, failures.Add));
        Assert.False(d.Advance(() => true, () => { }, () => cleanups++, failures.Add));
        d.Shutdown(() => cleanups++, failures.Add);
        Assert.Equal(DeferredInitialization.Status.Stopped, d.State); Assert.Equal(1, d.Attempts); Assert.Equal(1, cleanups);
        Assert.Equal("x", failures.Single().Message);
    }

    [Fact]
    public void CleanupAndFailureCallbackErrors_AreReportedOrSwallowed()
    {
        var d = new DeferredInitialization(); var failures = new List<Exception>();
        // A throwing cleanup is passed to the failure callback, and an exception thrown by that
        // callback is swallowed.
        d.Shutdown(() => throw new InvalidOperationException("cleanup"), e => { failures.Add(e); throw new Exception("report"); });
        Assert.Equal("cleanup", failures.Single().Message);
        // After Shutdown, Advance returns false even when the ready check passes.
        Assert.False(d.Advance(() => true, () => { }, () => { }, e => { }));
    }
}

public class ProgressHooksTests
{
    public class Video { public float maxTime; }
    static readonly MethodInfo Tighten = typeof(Screw).GetMethod("Tighten");
    static string Name(CodeInstruction i) => (i.operand as MethodInfo)?.Name;

    [Fact]
    public void Scale_MultipliesFinitePositiveAndNegativeWork_ByFive()
    {
        // 0.02 × 5 = 0.1 (compared to six places), and -1 × 5 = -5.
        Assert.Equal(0.1f, ProgressHooks.Scale(0.02f), 6); Assert.Equal(-5f, ProgressHooks.Scale(-1f));
    }

    [Fact]
    public void Scale_LeavesZeroNaNInfinityAndOverflowingValues()
    {
        // Zero, NaN and infinity pass through unchanged. float.MaxValue × 5 would overflow to
        // infinity, so it is also left as is.
        foreach (float v in new[] { 0f, float.NaN, float.PositiveInfinity, float.MaxValue }) Assert.Equal(v, ProgressHooks.Scale(v));
    }

    [Fact]
    public void VideoLimit_KeepsTheNativeLimitWithoutASelectedToggle()
    {
        Assert.Equal(30f, ProgressHooks.VideoLimit(30f, new object()));
    }

    [Fact]
    public void Select_RefusesUnknownToggles_AndDisablesWithoutATicket()
    {
        // An unknown id is refused. Disabling a known id needs no ticket and leaves no toggle
        // active.
        Assert.Throws<ArgumentException>(() => ProgressHooks.Select(new Request { Id = "screw-work-900", Enabled = true }, null));
        ProgressHooks.Select(new Request { Id = "screw-work-500", Enabled = false }, null);
        Assert.Empty(ProgressHooks.Active());
    }

    [Fact]
    public void ManualScrew_ReroutesOnlyTheThirdTighten_WithItsLabels()
    {
        var label = new Label();
        // Three Tighten calls, with a label on the third.
        var body = Enumerable.Range(0, 3).Select(_ => new CodeInstruction(OpCodes.Callvirt, Tighten)).ToList(); body[2].labels.Add(label);
        var r = ProgressHooks.ManualScrew(body).ToList();
        // Only the third call is rerouted: it becomes an ldarg.0, one more instruction, and a call
        // to TightenManual, and the label moves to the ldarg.0. A body with only two calls throws.
        Assert.Equal(new[] { "Tighten", "Tighten", null, null, "TightenManual" }, r.Select(Name));
        Assert.Equal(OpCodes.Ldarg_0, r[2].opcode); Assert.Equal(label, r[2].labels.Single()); Assert.Equal(OpCodes.Call, r[4].opcode);
        Assert.Throws<InvalidOperationException>(() => ProgressHooks.ManualScrew(body.Take(2).Select(i => new CodeInstruction(OpCodes.Callvirt, Tighten))).ToList());
    }

    [Fact]
    public void ScrewGuard_ChecksBeforeEveryStoreAndCall()
    {
        var body = new[] { new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Stfld, typeof(Video).GetField("maxTime")), new CodeInstruction(OpCodes.Callvirt, Tighten) };
        // A CheckScrew call is inserted before the field store and before the Tighten call. The
        // constant load gets none.
        Assert.Equal(new[] { null, "CheckScrew", null, "CheckScrew", "Tighten" }, ProgressHooks.ScrewGuard(body).Select(Name));
    }

    [Fact]
    public void InstallIncrement_ReplacesTheOneAddAndStore()
    {
        // A dynamic type supplies a real float FieldInfo named <time>__0 for the rewrite to match
        // on.
        TypeBuilder t = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("iter"), AssemblyBuilderAccess.Run).DefineDynamicModule("iter").DefineType("Iterator");
        t.DefineField("<time>__0", typeof(float), FieldAttributes.Public);
        FieldInfo time = t.CreateType().GetField("<time>__0");
        var body = new[] { new CodeInstruction(OpCodes.Add), new CodeInstruction(OpCodes.Stfld, time), new CodeInstruction(OpCodes.Ret) };
        // The add and store pair collapses into one ApplyInstallIncrement call while ret stays. A
        // body with two pairs throws.
        Assert.Equal(new[] { "ApplyInstallIncrement", null }, ProgressHooks.InstallIncrement(body).Select(Name));
        Assert.Throws<InvalidOperationException>(() => ProgressHooks.InstallIncrement(body.Concat(body)).ToList());
    }

    [Fact]
    public void VideoBoundary_LimitsTheOneMaxTimeLoad()
    {
        var load = new CodeInstruction(OpCodes.Ldfld, typeof(Video).GetField("maxTime"));
        // The maxTime load is kept and followed by one more instruction and a VideoLimit call. A
        // body without the load throws.
        Assert.Equal(new[] { null, null, "VideoLimit" }, ProgressHooks.VideoBoundary(new[] { load }).Select(Name));
        Assert.Throws<InvalidOperationException>(() => ProgressHooks.VideoBoundary(new[] { new CodeInstruction(OpCodes.Ret) }).ToList());
    }
}

public class CareerLifecycleTests
{
    [Fact]
    public void LoadMarker_PublishesAfterTheOneLocalSaveStore()
    {
        var store = new CodeInstruction(OpCodes.Stfld, typeof(SaveLoadSystem).GetField("localSaveGame"));
        var r = CareerLifecycle.LoadMarker(new[] { store }).ToList();
        // The store is kept and followed by ldarg.0 and a call to Published. Two stores throw.
        Assert.Equal(OpCodes.Ldarg_0, r[1].opcode); Assert.Equal("Published", ((MethodInfo)r[2].operand).Name);
        Assert.Throws<InvalidOperationException>(() => CareerLifecycle.LoadMarker(new[] { store, store }).ToList());
    }

    [Fact]
    public void Capture_FindsNoCareerWithoutLiveGameObjects()
    {
        // With no live game objects there is no proof, the lifecycle is idle, and Capture finds no
        // career.
        Assert.Null(CareerLifecycle.Proof); Assert.True(CareerLifecycle.Idle);
        Assert.Null(CareerOwner.Capture(false));
    }
}
