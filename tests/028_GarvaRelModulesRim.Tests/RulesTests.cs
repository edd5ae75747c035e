/*
 * Xunit tests for the RimWorld rule features. They cover ItemMaintenance and its lease,
 * RestGainLease and RestGainDispatch, and RimRules patch recognition with RestGain's transpiler.
 * They also cover RecruitResistance's transpiler and Apply, and Plugin's requests, growth
 * selection, fingerprints and toil lookup. Most features take their reads, writes and checks as
 * delegates, so tests pass lambdas and record which run and in what order. Leases are enabled with
 * an AdmissionTicket and check it through a validator on each use; Fixture.Ticket makes one
 * without running a constructor. Static delegates and counters are why parallelization is off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using GarvaRel.Modules;
using GarvaRel.Modules.Rim;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Fixture
{
    /// <summary>
    /// An opaque ticket for the leases, which only hand it to the validator the test passes; no
    /// bridge check sees it (a real one is issued only through a pipe, which this machine lacks).
    /// </summary>
    internal static AdmissionTicket Ticket() => (AdmissionTicket)RuntimeHelpers.GetUninitializedObject(typeof(AdmissionTicket));
}

public class ItemMaintenanceTests
{
    static Func<bool> Always => () => true;

    [Fact]
    public void RepairWritesTheMaximumOnlyForAStableDamagedValue()
    {
        int hp = 40, written = -1;
        // A damaged 40 with a maximum of 100 is replaced by 100.
        Assert.True(ItemMaintenance.Repair(Always, () => hp, () => 100, v => written = v));
        Assert.Equal(100, written);
        written = -1;
        Assert.False(ItemMaintenance.Repair(Always, () => 100, () => 100, v => written = v)); // already full
        Assert.False(ItemMaintenance.Repair(Always, () => 0, () => 100, v => written = v));   // destroyed
        int reads = 0;
        // The value is read more than once and changes from 40 to 41 between reads, so nothing is
        // written.
        Assert.False(ItemMaintenance.Repair(Always, () => 40 + reads++, () => 100, v => written = v)); // changed between reads
        Assert.False(ItemMaintenance.Repair(() => false, () => 40, () => 100, v => written = v));     // lease gone
        Assert.False(ItemMaintenance.Repair(Always, () => 40, () => 100, v => written = v, () => false)); // final check refuses
        // None of the refused cases wrote anything.
        Assert.Equal(-1, written);
    }

    [Fact]
    public void CleanRefreshesInOrderAndClearsTheTaintLast()
    {
        var steps = new List<string>(); bool tainted = true;
        // Graphics, apparel and thoughts refresh in that order, and the write that clears the
        // taint comes last.
        Assert.True(ItemMaintenance.Clean(Always, Always, () => tainted, () => steps.Add("graphics"), () => steps.Add("apparel"), () => steps.Add("thoughts"), () => { steps.Add("write"); tainted = false; }));
        Assert.Equal(new[] { "graphics", "apparel", "thoughts", "write" }, steps);
    }

    [Fact]
    public void CleanStopsWhenTheTaintGoesOrReadinessFailsMidway()
    {
        var steps = new List<string>(); bool tainted = true, ready = true;
        // The third step clears the taint, so the write is skipped and only the first two steps
        // are recorded.
        Assert.False(ItemMaintenance.Clean(Always, () => ready, () => tainted, () => steps.Add("graphics"), () => steps.Add("apparel"), () => tainted = false, () => steps.Add("write")));
        Assert.Equal(new[] { "graphics", "apparel" }, steps);
        steps.Clear(); tainted = true;
        // Readiness failing after the first step stops Clean there.
        Assert.False(ItemMaintenance.Clean(Always, () => ready, () => tainted, () => { steps.Add("graphics"); ready = false; }, () => steps.Add("apparel"), () => steps.Add("thoughts"), () => steps.Add("write")));
        Assert.Equal(new[] { "graphics" }, steps);
        // With no taint at the start, no step runs.
        Assert.False(ItemMaintenance.Clean(Always, Always, () => false, () => steps.Add("x"), () => steps.Add("x"), () => steps.Add("x"), () => steps.Add("x")));
        Assert.Equal(new[] { "graphics" }, steps);
    }

    [Fact]
    public void QueueIdleNeedsEmptyQueuesAndNothingRunning()
    {
        var empty = new ArrayList();
        // Idle only with a null first argument, both lists empty and the flag false; a null list
        // counts as busy.
        Assert.True(ItemMaintenance.QueueIdle(null, empty, empty, false));
        Assert.False(ItemMaintenance.QueueIdle(new object(), empty, empty, false));
        Assert.False(ItemMaintenance.QueueIdle(null, new ArrayList { 1 }, empty, false));
        Assert.False(ItemMaintenance.QueueIdle(null, empty, null, false)); // unreadable counts as busy
        Assert.False(ItemMaintenance.QueueIdle(null, empty, empty, true));
    }

    [Fact]
    public void NativeQueueIdleReadsTheLongEventHandler()
    {
        // The native check follows LongEventHandler's queue: empty is idle, and one queued action
        // is busy until it has run.
        LongEventHandler.RunQueuedStandIn();
        Assert.True(ItemMaintenanceNative.QueueIdle());
        LongEventHandler.ExecuteWhenFinished(() => { });
        Assert.False(ItemMaintenanceNative.QueueIdle());
        LongEventHandler.RunQueuedStandIn();
        Assert.True(ItemMaintenanceNative.QueueIdle());
    }

    [Fact]
    public void LeaseRunsTheEffectOnlyWhileCurrentAndOwned()
    {
        var lease = new ItemMaintenanceLease(); var ticket = Fixture.Ticket(); bool valid = true, owner = true; int runs = 0;
        // Counts runs and succeeds only while both checks handed to it still hold.
        Func<Func<bool>, Func<bool>, bool> effect = (still, pure) => { runs++; return still() && pure(); };
        // Until Enable the effect never runs.
        Assert.False(lease.Run(new object(), t => valid, () => owner, effect)); // not enabled
        lease.Enable(ticket);
        Assert.True(lease.Run(new object(), t => t == ticket && valid, () => owner, effect));
        owner = false;
        Assert.False(lease.Run(new object(), t => valid, () => owner, effect));
        owner = true; valid = false;
        // A rejected ticket drops the lease, so a valid ticket is refused afterwards; losing
        // ownership is also refused, and the effect ran only in the single successful call.
        Assert.False(lease.Run(new object(), t => valid, () => owner, effect)); // a rejected ticket drops the lease
        valid = true;
        Assert.False(lease.Run(new object(), t => valid, () => owner, effect));
        Assert.Equal(1, runs);
    }

    [Fact]
    public void RepairWeaponRefusesAnythingButAPlainWeapon()
    {
        var lease = new ItemMaintenanceLease(); lease.Enable(Fixture.Ticket());
        // Null and apparel are refused even with an enabled lease and passing checks.
        Assert.False(ItemMaintenance.RepairWeapon(lease, t => true, () => true, null));
        Assert.False(ItemMaintenance.RepairWeapon(lease, t => true, () => true, new Apparel()));
    }
}

public class RestGainTests
{
    [Fact]
    public void LeaseSelectsFiveTimesTheNativeGainWhileCurrent()
    {
        var lease = new RestGainLease(); var ticket = Fixture.Ticket();
        // Disabled, Select returns the plain sum. Enabled with a valid ticket, a positive delta
        // counts five times: 0.5 + 5 × 0.01 = 0.55.
        Assert.Equal(0.5f + 0.01f, lease.Select(0.5f, 0.01f, () => true, t => true)); // off: vanilla
        lease.Enable(ticket);
        Assert.Equal(0.5f + 0.05f, lease.Select(0.5f, 0.01f, () => true, t => t == ticket), 5);
        Assert.Equal(0.5f + 0.01f, lease.Select(0.5f, 0.01f, () => false, t => true));    // not applicable
        // A negative or subnormal delta, or a current value above 1, keeps the plain sum.
        Assert.Equal(0.5f - 0.01f, lease.Select(0.5f, -0.01f, () => true, t => true));   // losing rest stays vanilla
        Assert.Equal(0.5f + 1e-39f, lease.Select(0.5f, 1e-39f, () => true, t => true));  // subnormal delta
        Assert.Equal(1.5f + 0.01f, lease.Select(1.5f, 0.01f, () => true, t => true));    // out of range
        Assert.Throws<InvalidOperationException>(() => lease.Enable(ticket));            // already on
    }

    [Fact]
    public void RejectedTicketDisablesAndThrowingValidatorFailsForGood()
    {
        var lease = new RestGainLease();
        lease.Enable(Fixture.Ticket());
        // A rejecting validator yields the plain 0.51 and disables without failure. A throwing
        // validator also yields 0.51 but marks Failed, after which Enable throws, as it does for a
        // null ticket.
        Assert.Equal(0.51f, lease.Select(0.5f, 0.01f, () => true, t => false));
        Assert.False(lease.Enabled || lease.Failed);
        lease.Enable(Fixture.Ticket());
        Assert.Equal(0.51f, lease.Select(0.5f, 0.01f, () => true, t => throw new InvalidOperationException()));
        Assert.True(lease.Failed && !lease.Enabled);
        Assert.Throws<InvalidOperationException>(() => lease.Enable(Fixture.Ticket()));
        Assert.Throws<InvalidOperationException>(() => new RestGainLease().Enable(null));
    }

    [Fact]
    public void CapabilitiesOfferRestGainOnlyWhenReadyAndCoreOnly()
    {
        var ready = new HashSet<string> { RestGain.Id, "rest", "primary-weapon-maintain" }; var failed = new HashSet<string> { "primary-weapon-maintain" };
        // The gain id is offered only with the fifth argument true, the sixth false and the
        // seventh true. The third argument adds FoodRateLease.Id, and ids in the failed set are
        // left out.
        Assert.Equal(new[] { RestGain.Id, "rest" }, RestGainDispatch.Capabilities(ready, failed, false, false, true, false, true));
        Assert.Equal(new[] { "rest" }, RestGainDispatch.Capabilities(ready, failed, false, false, true, false, false));
        Assert.Equal(new[] { "rest" }, RestGainDispatch.Capabilities(ready, failed, false, false, false, false, true));
        Assert.Equal(new[] { "rest" }, RestGainDispatch.Capabilities(ready, failed, false, false, true, true, true));
        Assert.Equal(new[] { RestGain.Id, "rest", FoodRateLease.Id }, RestGainDispatch.Capabilities(ready, failed, true, false, true, false, true));
    }

    [Fact]
    public void ToggleGainCommitsAfterValidationAndExcludesKeepingRestFull()
    {
        var active = new HashSet<string>(); var lease = new RestGainLease(); var ticket = Fixture.Ticket(); var steps = new List<string>();
        // Validation runs before the commit callback, and the gain is listed as active afterwards.
        RestGainDispatch.ToggleGain(active, lease, true, ticket, t => true, () => steps.Add("validate"), (t, commit) => { steps.Add("commit"); commit(); });
        Assert.Equal(new[] { "validate", "commit" }, steps);
        Assert.Equal(new[] { RestGain.Id }, RestGainDispatch.ActiveIds(active, new FoodRateLease(), lease, () => 1, t => true));
        // Turning the gain on twice throws. So does turning rest on while the gain is active, or
        // the gain on while rest is active.
        Assert.Throws<InvalidOperationException>(() => RestGainDispatch.ToggleGain(active, lease, true, ticket, t => true, () => { }, (t, c) => c()));
        Assert.Throws<InvalidOperationException>(() => RestGainDispatch.ToggleOther(active, new FoodRateLease(), lease, "rest", true, () => 1, t => true, () => { }, id => { }));
        RestGainDispatch.ToggleGain(active, lease, false, null, t => true, () => { }, (t, c) => c());
        Assert.False(lease.Enabled);
        active.Add("rest");
        Assert.Throws<InvalidOperationException>(() => RestGainDispatch.ToggleGain(active, lease, true, ticket, t => true, () => { }, (t, c) => c()));
    }

    [Fact]
    public void ToggleOtherAndStopAllKeepTheActiveSetAndTheRate()
    {
        var active = new HashSet<string>(); var rate = new FoodRateLease(); var rest = new RestGainLease(); var applied = new List<string>();
        // Each toggle on passes its id to the apply callback. The food rate id is tied to session
        // 7 and drops out of the list under session 8.
        RestGainDispatch.ToggleOther(active, rate, rest, "rest", true, () => 7, t => true, () => { }, applied.Add);
        RestGainDispatch.ToggleOther(active, rate, rest, FoodRateLease.Id, true, () => 7, t => true, () => { }, applied.Add);
        Assert.Equal(new[] { "rest", FoodRateLease.Id }, RestGainDispatch.ActiveIds(active, rate, rest, () => 7, t => true));
        Assert.Equal(new[] { "rest" }, RestGainDispatch.ActiveIds(active, rate, rest, () => 8, t => true)); // another session
        // A validation that throws makes the toggle throw.
        Assert.Throws<InvalidOperationException>(() => RestGainDispatch.ToggleOther(active, rate, rest, "joy-tolerance-reset", true, () => 7, t => true, () => throw new InvalidOperationException(), applied.Add));
        // PumpNeeds applies rest again, so applied holds it twice.
        RestGainDispatch.PumpNeeds(active, applied.Add);
        Assert.Equal(new[] { "rest", "rest" }, applied);
        rest.Enable(Fixture.Ticket());
        // StopAll clears the active ids, the rate and the rest lease.
        RestGainDispatch.StopAll(active, rate, rest);
        Assert.Empty(RestGainDispatch.ActiveIds(active, rate, rest, () => 7, t => true));
    }

    [Fact]
    public void OnlyTheOwnTranspilerOnTheIntervalIsAKnownRestPatch()
    {
        // Only both conditions true, the transpiler kind and the RestGain.Owner owner make a known
        // rest patch.
        Assert.True(RimRules.KnownRestPatch(true, true, "transpiler", RestGain.Owner));
        Assert.False(RimRules.KnownRestPatch(false, true, "transpiler", RestGain.Owner));
        Assert.False(RimRules.KnownRestPatch(true, false, "transpiler", RestGain.Owner));
        Assert.False(RimRules.KnownRestPatch(true, true, "prefix", RestGain.Owner));
        Assert.False(RimRules.KnownRestPatch(true, true, "transpiler", "someone.else"));
        // A null method counts as foreign; the unpatched NeedInterval does not.
        Assert.True(RestGain.HasForeignAt(null, null, null));
        Assert.False(RestGain.HasForeignAt(typeof(Need_Rest).GetMethod("NeedInterval"), null, null)); // unpatched
    }

    [Fact]
    public void TransformRefusesABodyWithoutTheGainAnchor()
    {
        var body = new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ret) };
        // ToList forces the lazy Transform, which throws because a body of only ldarg.0 and ret
        // has no gain anchor.
        Assert.Equal("Positiver Ruhegewinn-Anker nicht eindeutig; Patch gesperrt.", Assert.Throws<InvalidOperationException>(() => RestGain.Transform(body).ToList()).Message);
    }
}

public class RecruitResistanceTests
{
    static List<CodeInstruction> Body()
    {
        // A small body: load the debug flag, branch to the tail when false, otherwise store 0 into
        // the guest tracker's resistance.
        var end = new System.Reflection.Emit.Label();
        var tail = new CodeInstruction(OpCodes.Ldloc_0); tail.labels.Add(end);
        return new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldsfld, RecruitResistance.DebugFlag), new CodeInstruction(OpCodes.Brfalse_S, end), new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Ldfld, RecruitResistance.GuestField), new CodeInstruction(OpCodes.Ldc_R4, 0f), new CodeInstruction(OpCodes.Stfld, RecruitResistance.ResistanceField), tail, new CodeInstruction(OpCodes.Ret) };
    }

    [Fact]
    public void TranspileRefusesAMatchingBodyWhileTheFingerprintsDiffer()
    {
        Assert.NotNull(RecruitResistance.Target);
        Assert.False(RecruitResistance.Contract()); // the stand-in's Interacted is not the game's IL
        // While Contract fails, Transpile refuses with the contract message even on a body with
        // the expected pattern.
        Assert.Equal("Rekrutierungsvertrag stimmt nicht.", Assert.Throws<InvalidOperationException>(() => RecruitResistance.Transpile(Body()).ToList()).Message);
    }

    [Fact]
    public void ApplyKeepsTheDebugBranchAndOtherwiseRefusesWithoutItsOwnPatch()
    {
        var recipient = new Pawn { guest = new Pawn_GuestTracker { resistance = 12f } };
        // Select and SelectionFailed are static delegates, so the test sets them and puts neutral
        // ones back at the end.
        int failures = 0; RecruitResistance.SelectionFailed = () => failures++; RecruitResistance.Select = (w, i, r) => true;
        RecruitResistance.Apply(false, new InteractionWorker_RecruitAttempt(), new Pawn(), recipient);
        Assert.Equal((12f, 1), (recipient.guest.resistance, failures)); // Intact(true) cannot hold: the helper tokens do not resolve in the stand-in
        // With the first argument true, the debug branch sets resistance to 0 whatever the other
        // arguments are.
        RecruitResistance.Apply(true, null, null, recipient);
        Assert.Equal(0f, recipient.guest.resistance);
        RecruitResistance.Select = (w, i, r) => false; RecruitResistance.SelectionFailed = () => { };
    }
}

public class PluginTests
{
    [Fact]
    public void HelloAndReadReportNoFeatureOnTheStandIn()
    {
        foreach (var type in new[] { "hello", "read" })
        {
            // Hello and read both report version 0.1.0 with nothing offered or active.
            var reply = Plugin.Execute(new Request { Type = type });
            Assert.Empty(reply.Capabilities); Assert.Empty(reply.Active); Assert.Equal("0.1.0", reply.Version);
        }
    }

    [Fact]
    public void ToggleRefusesAFeatureNotOffered()
    {
        Assert.Equal("Funktion nicht verfügbar: rest", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "rest", Enabled = true })).Message);
        // Turning off a feature that is not offered is accepted, while an unknown request type
        // throws ArgumentException.
        Assert.Empty(Plugin.Execute(new Request { Type = "toggle", Id = "rest", Enabled = false }).Active);
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "change", Id = "rest" }));
    }

    [Fact]
    public void NoFeatureHoldsOnTheStandIn()
    {
        // Holds with false is false for every listed feature.
        Assert.All(Plugin.Features, id => Assert.False(Plugin.Holds(id, false)));
    }

    [Fact]
    public void GrowthAddsFourTimesTheNativeDeltaUpToFullyGrown()
    {
        // Four times the delta is added: 0.1 + 4 × 0.01 = 0.14. The result is capped at 1, and a
        // zero or NaN delta leaves the value as it was.
        Assert.Equal(0.14f, Plugin.SelectGrowth(0.1f, 0.01f), 5); // the game adds its own 1x: five times in all
        Assert.Equal(1f, Plugin.SelectGrowth(0.99f, 0.01f));
        Assert.Equal(0.1f, Plugin.SelectGrowth(0.1f, 0f));
        Assert.Equal(0.1f, Plugin.SelectGrowth(0.1f, float.NaN));
        Assert.Equal(1f, Plugin.SelectGrowth(1f, 0.01f));
    }

    [Fact]
    public void GrowthSwitchedOnAgainCountsOnlyTheTicksSinceThen()
    {
        // GrowthElapsed returns the ticks since its previous call, so 100 then 101 gives 1.
        Plugin.GrowthElapsed(100);
        Assert.Equal(1, Plugin.GrowthElapsed(101));
        // Switching growth off resets the tracking, so the first call afterwards returns 0 despite
        // the long gap.
        Plugin.Execute(new Request { Type = "toggle", Id = "plant-growth-500", Enabled = false });
        Assert.Equal(0, Plugin.GrowthElapsed(50000)); // switched on again after 49899 ticks off: the first frame adds nothing
        Assert.Equal(1, Plugin.GrowthElapsed(50001));
    }

    [Fact]
    public void FingerprintsAndToilLookupRefuseWhatTheyCannotProve()
    {
        // Match refuses a null method, and refuses NeedInterval against both the 64-character
        // string and a short one.
        Assert.False(DamageProtection.Match(null, new string('0', 64)));
        Assert.False(DamageProtection.Match(typeof(Need).GetMethod("NeedInterval"), new string('0', 64)));
        Assert.False(DamageProtection.Match(typeof(Need).GetMethod("NeedInterval"), "short"));
        var driver = new JobDriver_ChatWithPrisoner(); var toil = new Toil();
        // CurrentToil is null with no toils or with an index past them; otherwise it is the toil
        // at curToilIndex.
        Assert.Null(CraftWork.CurrentToil(driver));
        driver.AddToil(toil); driver.curToilIndex = 0;
        Assert.Same(toil, CraftWork.CurrentToil(driver));
        driver.curToilIndex = 1;
        Assert.Null(CraftWork.CurrentToil(driver));
    }
}
