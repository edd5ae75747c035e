/*
 * Pins the arithmetic rules in MegaRules by example. They cover floor and ceiling adjustments of a
 * money value, whole-amount targets for Set, Add and Subtract, overflow-checked sums, prestige
 * edits, and a few gates on research points, leases, write permission and loader patch names. Each
 * fact passes literal inputs and checks either the returned number or an ArgumentException, so the
 * bounds a rule enforces can be read off the throwing cases. The tests share no state and can run
 * in any order.
 */
using System;
using System.Diagnostics;
using GarvaRel.Modules.Mega;
using Xunit;

/// <summary>
/// Each money rule either returns the signed change to apply to the current value or refuses its
/// inputs by throwing ArgumentException.
/// </summary>
public class MoneyRulesTests
{
    [Fact]
    public void FloorTopUpFillsUpToTheFloor()
    {
        // 4000 under a floor of 10000 yields 6000, the whole gap, while 150000 already clears a
        // floor of 100000, so nothing is added. The throwing rows show that 5000 is not an
        // accepted floor and that negative and very large current values are refused.
        Assert.Equal(6000, MegaRules.FloorTopUp(4000, 10000));
        Assert.Equal(0, MegaRules.FloorTopUp(150000, 100000));
        Assert.Throws<ArgumentException>(() => MegaRules.FloorTopUp(4000, 5000));        // unknown floor
        Assert.Throws<ArgumentException>(() => MegaRules.FloorTopUp(-1, 10000));         // sandbox/negative profile
        Assert.Throws<ArgumentException>(() => MegaRules.FloorTopUp(10000000, 10000));   // beyond the maximum
    }

    [Fact]
    public void FloorDebitStopsAtTheFloor()
    {
        // Trace: from 12000 with floor 10000 at most 2000 can be removed, so a debit of -5000
        // shrinks to -2000. A debit of -1000 fits whole, and a positive 700 passes unchanged. A
        // current value under the floor, or a floor of 20000, throws.
        Assert.Equal(-2000, MegaRules.FloorDebit(12000, -5000, 10000));
        Assert.Equal(-1000, MegaRules.FloorDebit(12000, -1000, 10000));
        Assert.Equal(700, MegaRules.FloorDebit(12000, 700, 10000));
        Assert.Throws<ArgumentException>(() => MegaRules.FloorDebit(9000, -1, 10000));   // already below the floor
        Assert.Throws<ArgumentException>(() => MegaRules.FloorDebit(12000, -1, 20000));
    }

    [Fact]
    public void CeilingTrimTakesBackWhatIsAboveTheCeiling()
    {
        // 150000 against a ceiling of 100000 gives -50000 to take back, and 5000 under 10000 gives
        // 0. A ceiling of 20000 and a negative current value are refused.
        Assert.Equal(-50000, MegaRules.CeilingTrim(150000, 100000));
        Assert.Equal(0, MegaRules.CeilingTrim(5000, 10000));
        Assert.Throws<ArgumentException>(() => MegaRules.CeilingTrim(5000, 20000));
        Assert.Throws<ArgumentException>(() => MegaRules.CeilingTrim(-5, 10000));
    }

    [Fact]
    public void CeilingCreditStopsAtTheCeiling()
    {
        // From 95000 a credit of 8000 is cut to the 5000 left under 100000, while a debit of -300
        // passes unchanged. A current value already over the ceiling throws, and so does a ceiling
        // of 1.
        Assert.Equal(5000, MegaRules.CeilingCredit(95000, 8000, 100000));
        Assert.Equal(-300, MegaRules.CeilingCredit(95000, -300, 100000));
        Assert.Throws<ArgumentException>(() => MegaRules.CeilingCredit(100001, 1, 100000)); // above the ceiling
        Assert.Throws<ArgumentException>(() => MegaRules.CeilingCredit(1, 1, 1));
    }

    [Fact]
    public void TargetSetsAddsAndSubtractsWholeAmounts()
    {
        // The operation is named by a string. Set ignores the current value, while Add and
        // Subtract apply the amount to 9000.
        Assert.Equal(500, MegaRules.Target(9000, "Set", 500));
        Assert.Equal(9500, MegaRules.Target(9000, "Add", 500));
        Assert.Equal(8500, MegaRules.Target(9000, "Subtract", 500));
    }

    [Fact]
    public void TargetRefusesBadAmountsProfilesAndResults()
    {
        // Refused cases are a fractional amount, an amount of 1000001, NaN, an unknown operation
        // name, a current value of 10000000 even with Set, a result of 10100000, and a result
        // below zero.
        Assert.Throws<ArgumentException>(() => MegaRules.Target(0, "Add", 0.5));
        Assert.Throws<ArgumentException>(() => MegaRules.Target(0, "Add", 1000001));
        Assert.Throws<ArgumentException>(() => MegaRules.Target(0, "Add", double.NaN));
        Assert.Throws<ArgumentException>(() => MegaRules.Target(0, "Multiply", 1));
        Assert.Throws<ArgumentException>(() => MegaRules.Target(10000000, "Set", 1));    // unlimited profile
        Assert.Throws<ArgumentException>(() => MegaRules.Target(9500000, "Add", 600000)); // result too large
        Assert.Throws<ArgumentException>(() => MegaRules.Target(100, "Subtract", 101));  // result negative
    }

    [Fact]
    public void HistoryAddsWithoutWrapping()
    {
        // The plain sum is returned even when negative; only an int overflow throws.
        Assert.Equal(-5, MegaRules.History(5, -10));
        Assert.Throws<ArgumentException>(() => MegaRules.History(int.MaxValue, 1));
    }
}

/// <summary>
/// Raw prestige is base plus points, and a prestige target is applied only while the current and
/// raw values agree.
/// </summary>
public class PrestigeRulesTests
{
    [Fact]
    public void RawPrestigeAddsBaseAndPoints()
    {
        // 10 plus 20 gives 30, while int.MinValue plus -1 would wrap and throws instead.
        Assert.Equal(30, MegaRules.RawPrestige(10, 20));
        Assert.Throws<ArgumentException>(() => MegaRules.RawPrestige(int.MinValue, -1));
    }

    [Fact]
    public void PrestigeTargetChangesAnOpenProfile()
    {
        // Current and raw are both 100 here: Set replaces the value with 7, Add of 10000 gives
        // 10100, and Subtract of 100 reaches exactly 0.
        Assert.Equal(7, MegaRules.PrestigeTarget(100, 100, "Set", 7));
        Assert.Equal(10100, MegaRules.PrestigeTarget(100, 100, "Add", 10000));
        Assert.Equal(0, MegaRules.PrestigeTarget(100, 100, "Subtract", 100));
    }

    [Fact]
    public void PrestigeTargetRefusesHiddenNegativeOrOutOfRangeProfiles()
    {
        // Refusals cover a current value of 90 against a raw value of 100, a negative profile, and
        // a profile of 1000001. They also cover an Add of 10001, a result below zero, a result of
        // 1000001 from 999999 plus 2, and an unknown operation.
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeTarget(100, 90, "Add", 1));       // current differs from raw
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeTarget(-1, -1, "Add", 1));
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeTarget(1000001, 1000001, "Set", 1));
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeTarget(0, 0, "Add", 10001));
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeTarget(0, 0, "Subtract", 1));
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeTarget(999999, 999999, "Add", 2));
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeTarget(0, 0, "Divide", 1));
    }

    [Fact]
    public void PrestigeBaseAddsWithoutWrapping()
    {
        // 100 plus -5 gives 95, while int.MaxValue plus 1 throws rather than wrapping.
        Assert.Equal(95, MegaRules.PrestigeBase(100, -5));
        Assert.Throws<ArgumentException>(() => MegaRules.PrestigeBase(int.MaxValue, 1));
    }

    [Fact]
    public void ProjectPrestigeGraceLiftsZeroAndOne()
    {
        // Both 0 and 1 map to int.MaxValue, 2 and above are returned as they are, and negative
        // values throw.
        Assert.Equal(int.MaxValue, MegaRules.ProjectPrestigeGrace(0));
        Assert.Equal(int.MaxValue, MegaRules.ProjectPrestigeGrace(1));
        Assert.Equal(2, MegaRules.ProjectPrestigeGrace(2));
        Assert.Throws<ArgumentException>(() => MegaRules.ProjectPrestigeGrace(-1));
    }

    [Fact]
    public void DeathPrestigeRecoveryReturnsOnlyBoundedLosses()
    {
        // Only a drop is returned: 500 before and 420 after gives 80, a rise gives 0, and a before
        // value of 20001 is refused.
        Assert.Equal(80, MegaRules.DeathPrestigeRecovery(500, 420));
        Assert.Equal(0, MegaRules.DeathPrestigeRecovery(420, 500));
        Assert.Throws<ArgumentException>(() => MegaRules.DeathPrestigeRecovery(20001, 10000));
    }
}

public class OtherRulesTests
{
    [Fact]
    public void ResearchPointsScaleUpToTheCap()
    {
        // Factors 10 and 100 multiply, taking 200 to 2000 and 1000 to 100000. 2000 with factor 100
        // is over the cap and comes back unchanged, as does any value under factor 5 and the
        // negative -3.
        Assert.Equal(2000, MegaRules.ResearchPoints(200, 10));
        Assert.Equal(100000, MegaRules.ResearchPoints(1000, 100));
        Assert.Equal(2000, MegaRules.ResearchPoints(2000, 100)); // over the cap: unchanged
        Assert.Equal(200, MegaRules.ResearchPoints(200, 5));     // unknown factor
        Assert.Equal(-3, MegaRules.ResearchPoints(-3, 10));
    }

    [Fact]
    public void LeaseHoldsForThreeSeconds()
    {
        // The second argument is elapsed Stopwatch ticks. The lease holds from 0 up to exactly
        // three seconds' worth and fails one tick later or on a negative count, and it never holds
        // when the first flag is false.
        Assert.True(MegaRules.Lease(true, 0));
        Assert.True(MegaRules.Lease(true, Stopwatch.Frequency * 3));
        Assert.False(MegaRules.Lease(true, Stopwatch.Frequency * 3 + 1));
        Assert.False(MegaRules.Lease(true, -1));
        Assert.False(MegaRules.Lease(false, 0));
    }

    [Fact]
    public void CanWriteNeedsEveryConditionAndAFreshProof()
    {
        // The first three flags must be true, the next three false, and the last value must lie
        // from 0 to 499; each failing row breaks exactly one of these.
        Assert.True(MegaRules.CanWrite(true, true, true, false, false, false, 499));
        Assert.False(MegaRules.CanWrite(true, true, true, false, false, false, 500));
        Assert.False(MegaRules.CanWrite(true, true, true, false, false, false, -1));
        Assert.False(MegaRules.CanWrite(false, true, true, false, false, false, 0));
        Assert.False(MegaRules.CanWrite(true, false, true, false, false, false, 0));
        Assert.False(MegaRules.CanWrite(true, true, false, false, false, false, 0));
        Assert.False(MegaRules.CanWrite(true, true, true, true, false, false, 0));
        Assert.False(MegaRules.CanWrite(true, true, true, false, true, false, 0));
        Assert.False(MegaRules.CanWrite(true, true, true, false, false, true, 0));
    }

    [Fact]
    public void OnlyTheThreePreloaderFixesAreKnownLoaderPatches()
    {
        // Only these three type names under the BepInEx.Preloader assembly name count as loader
        // patches. The same type under another assembly name, or another type under the right one,
        // does not.
        Assert.True(MegaRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.True(MegaRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix"));
        Assert.True(MegaRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix"));
        Assert.False(MegaRules.KnownLoaderPatch("BepInEx", "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
        Assert.False(MegaRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.Other"));
    }
}
