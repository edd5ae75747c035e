/*
 * Checks BigPharmaRules, the pure decisions behind the game module. These are the PlayMode allowed
 * by the live conditions, when a research lease holds, and the bounded arithmetic for money,
 * points, accelerated progress and upgrade costs. Most theories pass every input at the edge of
 * its allowed range and break one named condition per row, so each row shows the bound that flips
 * the result. The last fact drives a PointDisplayRefresh through Queue, Begin, End and Cancel to
 * pin the order of calls it accepts.
 */
using System;
using GarvaRel.Access;
using GarvaRel.Modules.BigPharma;
using Xunit;

public class BigPharmaRulesTests
{
    // Every condition holds (at its bound) except the one named.
    [Theory]
    [InlineData("", PlayMode.SinglePlayer)] [InlineData("schema", PlayMode.Unknown)] [InlineData("foreign", PlayMode.Unknown)]
    [InlineData("two", PlayMode.Unknown)] [InlineData("gate", PlayMode.Online)] [InlineData("paused", PlayMode.Loading)]
    [InlineData("none", PlayMode.Loading)] [InlineData("proof", PlayMode.Loading)] [InlineData("owner", PlayMode.Loading)]
    public void Mode_NeedsEveryLiveCondition(string broken, PlayMode expected)
    {
        // The passing edges are a count of 1, a proof of 1000 and an owner value of 500; a count
        // of 2 or 0, a proof of 1001 and an owner value of 499 each break a condition. Schema,
        // foreign and count-of-two faults give Unknown, and a failed gate gives Online. A pause, a
        // zero count, a stale proof or a low owner value keep the mode at Loading.
        Assert.Equal(expected, BigPharmaRules.Mode(broken != "schema", broken == "foreign", broken != "gate", true, broken != "paused", true, true, true, true,
            broken == "two" ? 2 : broken == "none" ? 0 : 1, broken == "proof" ? 1001 : 1000, broken == "owner" ? 499 : 500));
    }

    [Theory]
    [InlineData("", true)] [InlineData("dlc", false)] [InlineData("proof", false)] [InlineData("owner", false)] [InlineData("late", false)] [InlineData("early", false)]
    public void ResearchLease_IsStricterThanMode(string broken, bool expected)
    {
        // The edges here are a proof of 500, an owner value of 500 and an elapsed value of 3000. A
        // proof of 501, an owner value of 499, an elapsed value of 3001 or -1, or a set dlc flag
        // each lose the lease.
        Assert.Equal(expected, BigPharmaRules.ResearchLease(true, false, true, true, true, true, true, true, true, true, broken == "dlc", 1,
            broken == "proof" ? 501 : 500, broken == "owner" ? 499 : 500, broken == "late" ? 3001 : broken == "early" ? -1 : 3000));
    }

    /// <summary>
    /// Only Loading under a lease becomes SinglePlayer; Online and Unknown pass through unchanged
    /// even with a lease.
    /// </summary>
    [Theory]
    [InlineData(PlayMode.Loading, true, PlayMode.SinglePlayer)] [InlineData(PlayMode.Loading, false, PlayMode.Loading)]
    [InlineData(PlayMode.Online, true, PlayMode.Online)] [InlineData(PlayMode.Unknown, true, PlayMode.Unknown)]
    public void BridgeMode_LiftsOnlyLoadingUnderALease(PlayMode action, bool lease, PlayMode expected)
    { Assert.Equal(expected, BigPharmaRules.BridgeMode(action, lease)); }

    /// <summary>
    /// 1999990000 plus 10000 lands exactly on 2000000000 and passes, while one more throws.
    /// Starting below -1000000000 throws, and a step of 5000 is refused even from 0.
    /// </summary>
    [Theory]
    [InlineData(1999990000, 10000, 2000000000)] [InlineData(-1000000000, 500000, -999500000)]
    [InlineData(1999990001, 10000, null)] [InlineData(-1000000001, 10000, null)] [InlineData(0, 5000, null)]
    public void AddedMoney_TakesTheTwoStepsWithinBounds(int current, int step, int? expected)
    {
        if (expected.HasValue) Assert.Equal(expected.Value, BigPharmaRules.AddedMoney(current, step));
        else Assert.Throws<ArgumentException>(() => BigPharmaRules.AddedMoney(current, step));
    }

    /// <summary>
    /// One is added while the result stays at or below 1000000; a current value of 1000000 and a
    /// negative one both throw.
    /// </summary>
    [Theory] [InlineData(0, 1)] [InlineData(999999, 1000000)] [InlineData(1000000, null)] [InlineData(-1, null)]
    public void AddedPoint_AddsOneBelowTheCap(int current, int? expected)
    {
        if (expected.HasValue) Assert.Equal(expected.Value, BigPharmaRules.AddedPoint(current));
        else Assert.Throws<ArgumentException>(() => BigPharmaRules.AddedPoint(current));
    }

    /// <summary>
    /// Native progress is multiplied by ten but capped at what is left to 10000, so 50 from 9800
    /// gives 200 and 50 from 0 gives 500. Exploration returns the same numbers without taking a
    /// target argument.
    /// </summary>
    [Theory] [InlineData(50, 9800, 200)] [InlineData(50, 0, 500)] [InlineData(0, 0, 0)]
    public void Acceleration_IsTenfoldCappedAtWhatIsLeft(int native, int current, int expected)
    { Assert.Equal(expected, BigPharmaRules.AcceleratedResearch(native, current, 10000)); Assert.Equal(expected, BigPharmaRules.AcceleratedExploration(native, current)); }

    /// <summary>
    /// Refused inputs are negative native progress, a current value already at the target, and a
    /// target of 10000001.
    /// </summary>
    [Theory] [InlineData(-1, 0, 10)] [InlineData(1, 10, 10)] [InlineData(1, 0, 10000001)]
    public void Acceleration_RefusesImplausibleProgress(int native, int current, int target)
    { Assert.Throws<ArgumentException>(() => BigPharmaRules.AcceleratedResearch(native, current, target)); }

    [Fact]
    public void OwnCalls_AreThePlayersFirstOrBoundLocation()
    {
        // Only the player's call with a count of 0 counts as first. An exploration call counts
        // only when its location matches the bound one, and an empty location never matches.
        Assert.True(BigPharmaRules.FirstOwnResearchCall("player", 0)); Assert.False(BigPharmaRules.FirstOwnResearchCall("player", 1)); Assert.False(BigPharmaRules.FirstOwnResearchCall("ai1", 0));
        Assert.True(BigPharmaRules.OwnExplorationCall("jungle", "player", "jungle")); Assert.False(BigPharmaRules.OwnExplorationCall("desert", "player", "jungle"));
        Assert.False(BigPharmaRules.OwnExplorationCall("", "player", ""));
    }

    /// <summary>
    /// Level 3 of 5 at cost 8 qualifies. A level already at the maximum, cost 1 at level 0 of 17,
    /// and cost 9 at level 3 do not.
    /// </summary>
    [Theory] [InlineData(3, 5, 8, true)] [InlineData(5, 5, 32, false)] [InlineData(0, 17, 1, false)] [InlineData(3, 5, 9, false)]
    public void UpgradeTarget_NeedsAFreeLevelAndTheNativeCost(int level, int levels, int cost, bool expected)
    { Assert.Equal(expected, BigPharmaRules.UpgradeTarget(level, levels, 0, cost)); }

    // Bound level 3; the game asks for level 3 at native cost 8 unless the row says otherwise.
    [Theory]
    [InlineData(true, 0, 8, UpgradeCostDisposition.Free)] [InlineData(true, 1, 8, UpgradeCostDisposition.Free)]
    [InlineData(false, 0, 8, UpgradeCostDisposition.Native)] [InlineData(false, 1, 8, UpgradeCostDisposition.Abort)]
    [InlineData(true, 2, 8, UpgradeCostDisposition.Native)] [InlineData(true, 0, 0, UpgradeCostDisposition.Native)]
    public void BoundUpgradeCost_FreesOnlyTheFirstTwoExactCalls(bool exact, int ordinal, int cost, UpgradeCostDisposition expected)
    { Assert.Equal(expected, BigPharmaRules.BoundUpgradeCost(true, exact, ordinal, 3, 3, cost, cost)); }

    /// <summary>
    /// A free upgrade is complete when two cost calls were seen, the level rose from 3 to exactly
    /// 4, and points stayed at 7. One call, a jump to level 5, or points of 6 all fail.
    /// </summary>
    [Theory] [InlineData(2, 4, 7, true)] [InlineData(1, 4, 7, false)] [InlineData(2, 5, 7, false)] [InlineData(2, 4, 6, false)]
    public void CompletedFreeUpgrade_TwoCostsOneLevelSamePoints(int calls, int after, int pointsAfter, bool expected)
    { Assert.Equal(expected, BigPharmaRules.CompletedFreeUpgrade(calls, 3, after, 7, pointsAfter)); }

    [Fact]
    public void ProjectPointDisplay_NeedsAllFlagsAndPlausiblePoints()
    {
        // All four flags and a points value of 1000000 pass, while any false flag or points of -1
        // fail.
        Assert.True(BigPharmaRules.ProjectPointDisplay(true, true, true, true, 1000000));
        Assert.False(BigPharmaRules.ProjectPointDisplay(true, true, false, true, 3)); Assert.False(BigPharmaRules.ProjectPointDisplay(true, true, true, true, -1));
    }

    /// <summary>
    /// A difference of 5e-8 counts as the same value and 1e-6 does not. NaN and infinity are never
    /// the same, not even as themselves.
    /// </summary>
    [Theory] [InlineData(1.0, 1.00000005, true)] [InlineData(1.0, 1.000001, false)] [InlineData(double.NaN, double.NaN, false)] [InlineData(double.PositiveInfinity, double.PositiveInfinity, false)]
    public void Same_ComparesFiniteValuesWithinTolerance(double left, double right, bool expected)
    { Assert.Equal(expected, BigPharmaRules.Same(left, right)); }

    [Fact]
    public void PointDisplayRefresh_WaitsOneUpdateAndASafeMoment()
    {
        // Queued at update 5, the refresh cannot begin at update 5 itself, nor at 6 while unsafe.
        // It begins at 6 once the moment is safe, which clears Pending.
        var r = new PointDisplayRefresh(); r.Queue(5);
        Assert.False(r.Begin(5, true)); Assert.False(r.Begin(6, false)); Assert.True(r.Begin(6, true));
        // A second refresh cannot begin while one is open, only after End. Cancel drops a queued
        // refresh, so no later update begins it.
        Assert.False(r.Pending); r.Queue(6); Assert.False(r.Begin(7, true)); r.End(); Assert.True(r.Begin(7, true)); r.End();
        r.Queue(8); r.Cancel(); Assert.False(r.Begin(10, true));
    }
}
