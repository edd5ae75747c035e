/*
 * Checks IndustryRules, the pure decision functions of the IndustryManager module, with literal
 * inputs. Each test holds a passing baseline and then changes one argument at a time to show which
 * condition refuses. The areas covered are the client check, the play mode, money targets and
 * their confirmation, research and build eligibility with their confirmations, and loader-patch
 * recognition. None of the calls touch game state, so no fixture or ordering is needed.
 */
using System;
using GarvaRel.Access;
using GarvaRel.Modules.IndustryManager;
using Xunit;

public class IndustryRulesTests
{
    [Fact]
    public void SteamSafeNeedsAQuietInitialisedClient()
    {
        // Only a true first flag with both other flags false passes.
        Assert.True(IndustryRules.SteamSafe(true, false, false));
        Assert.False(IndustryRules.SteamSafe(false, false, false));
        Assert.False(IndustryRules.SteamSafe(true, true, false));
        Assert.False(IndustryRules.SteamSafe(true, false, true));
    }

    [Fact]
    public void ModeIsSinglePlayerOnlyForAPausedIdleGameWithFreshStableProof()
    {
        // This is the only passing combination here: paused as the fifth argument, not saving or
        // modal, loaded, with proof values of 1000 and 1000.
        Assert.Equal(PlayMode.SinglePlayer, IndustryRules.Mode(true, false, true, true, true, false, false, true, 1000, 1000));
        Assert.Equal(PlayMode.Loading, IndustryRules.Mode(true, false, true, true, false, false, false, true, 0, 1000));  // running
        Assert.Equal(PlayMode.Loading, IndustryRules.Mode(true, false, true, true, true, true, false, true, 0, 1000));   // saving
        Assert.Equal(PlayMode.Loading, IndustryRules.Mode(true, false, true, true, true, false, true, true, 0, 1000));   // modal
        // A ninth argument of 1200 against a tenth of 1000 is already too old.
        Assert.Equal(PlayMode.Loading, IndustryRules.Mode(true, false, true, true, true, false, false, true, 1200, 1000)); // stale proof
        Assert.Equal(PlayMode.Loading, IndustryRules.Mode(true, false, true, true, true, false, false, true, 0, 999));  // not yet stable
        Assert.Equal(PlayMode.Loading, IndustryRules.Mode(true, false, true, false, true, false, false, true, 0, 1000)); // not loaded
    }

    [Fact]
    public void ModeIsUnknownOnAnyDoubtAboutTheGame()
    {
        // These conditions give Unknown instead of Loading: first false, second true, third false,
        // or eighth false.
        Assert.Equal(PlayMode.Unknown, IndustryRules.Mode(false, false, true, true, true, false, false, true, 0, 1000));
        Assert.Equal(PlayMode.Unknown, IndustryRules.Mode(true, true, true, true, true, false, false, true, 0, 1000));
        Assert.Equal(PlayMode.Unknown, IndustryRules.Mode(true, false, false, true, true, false, false, true, 0, 1000));
        Assert.Equal(PlayMode.Unknown, IndustryRules.Mode(true, false, true, true, true, false, false, false, 0, 1000));
    }

    [Fact]
    public void TargetGivesEachMoneyAction()
    {
        // Setting ignores the current balance of 123. The add ids add their amount to the balance,
        // so 100 becomes 10,000,100.
        Assert.Equal(5_000_000, IndustryRules.Target("money-set-5m", 123));
        Assert.Equal(10_000_100, IndustryRules.Target("money-add-10m", 100));
        Assert.Equal(250_000_100, IndustryRules.Target("money-add-250m", 100));
    }

    [Fact]
    public void TargetRefusesUnsafeBalancesAndTheVictoryThreshold()
    {
        // NaN and a balance of 1.1e12 are both refused.
        Assert.Throws<ArgumentException>(() => IndustryRules.Target("money-set-5m", double.NaN));
        Assert.Throws<ArgumentException>(() => IndustryRules.Target("money-set-5m", 1.1e12));
        // 999,900,000,000 plus 250,000,000 gives 1,000,150,000,000, and that result is refused.
        Assert.Throws<ArgumentException>(() => IndustryRules.Target("money-add-250m", 999_900_000_000));
        // money-add-1m is refused even from a zero balance.
        Assert.Throws<ArgumentException>(() => IndustryRules.Target("money-add-1m", 0));
        // With the third argument true, 995,000,000 plus 10,000,000 reaching 1,005,000,000 is
        // refused. With false, the same sum is returned.
        Assert.Throws<ArgumentException>(() => IndustryRules.Target("money-add-10m", 995_000_000, true));
        Assert.Equal(1_005_000_000, IndustryRules.Target("money-add-10m", 995_000_000, false));
    }

    [Fact]
    public void ConfirmedNeedsTheExactTargetAndQuietSideEffects()
    {
        // The first two values must be equal and the third must be a number, and both flags must
        // be true.
        Assert.True(IndustryRules.Confirmed(5, 5, 1, 2, true, true));
        Assert.False(IndustryRules.Confirmed(5, 6, 1, 2, true, true));
        Assert.False(IndustryRules.Confirmed(5, 5, double.NaN, 2, true, true));
        Assert.False(IndustryRules.Confirmed(5, 5, 1, 2, false, true));
        Assert.False(IndustryRules.Confirmed(5, 5, 1, 2, true, false));
    }

    [Fact]
    public void ResearchEligibleNeedsOneActiveUnfinishedLevel()
    {
        // Baseline: one active level, none queued, three workers, progress 10 of 100, and level 0
        // below a limit of 2.
        Assert.True(IndustryRules.ResearchEligible(1, 0, 3, true, false, false, true, 10, 100, 0, 2));
        Assert.False(IndustryRules.ResearchEligible(2, 0, 3, true, false, false, true, 10, 100, 0, 2));  // two active
        Assert.False(IndustryRules.ResearchEligible(1, 1, 3, true, false, false, true, 10, 100, 0, 2));  // queued
        Assert.False(IndustryRules.ResearchEligible(1, 0, 0, true, false, false, true, 10, 100, 0, 2));  // no workers
        Assert.False(IndustryRules.ResearchEligible(1, 0, 3, true, true, false, true, 10, 100, 0, 2));   // research victory
        Assert.False(IndustryRules.ResearchEligible(1, 0, 3, true, false, false, true, 100, 100, 0, 2)); // finished
        Assert.False(IndustryRules.ResearchEligible(1, 0, 3, true, false, false, true, 10, 100, 2, 2));  // no level left
    }

    [Fact]
    public void ResearchConfirmedNeedsExactlyOneLevelAndAReset()
    {
        // The level moves from 1 to exactly 2 and progress returns to 0. A jump to 3, leftover
        // progress of 0.5 or a false flag each fail.
        Assert.True(IndustryRules.ResearchConfirmed(1, 2, 0, true, true, true, true));
        Assert.False(IndustryRules.ResearchConfirmed(1, 3, 0, true, true, true, true));
        Assert.False(IndustryRules.ResearchConfirmed(1, 2, 0.5, true, true, true, true));
        Assert.False(IndustryRules.ResearchConfirmed(1, 2, 0, false, true, true, true));
    }

    [Fact]
    public void BuildEligibleNeedsOneOwnedBuildingUnderConstruction()
    {
        // Required: exactly one candidate, a true second flag, a positive sixth value and a finite
        // seventh. The values 2, false, 0 and infinity each fail.
        Assert.True(IndustryRules.BuildEligible(1, true, true, true, true, 5, 10));
        Assert.False(IndustryRules.BuildEligible(2, true, true, true, true, 5, 10));
        Assert.False(IndustryRules.BuildEligible(1, false, true, true, true, 5, 10));
        Assert.False(IndustryRules.BuildEligible(1, true, true, true, true, 0, 10));
        Assert.False(IndustryRules.BuildEligible(1, true, true, true, true, 5, double.PositiveInfinity));
    }

    [Fact]
    public void BuildConfirmedNeedsTheFinishedBuildingStillOwned()
    {
        // The fourth flag must stay false while the first and last are true.
        Assert.True(IndustryRules.BuildConfirmed(true, true, true, false, true, true));
        Assert.False(IndustryRules.BuildConfirmed(true, true, true, true, true, true));
        Assert.False(IndustryRules.BuildConfirmed(false, true, true, false, true, true));
        Assert.False(IndustryRules.BuildConfirmed(true, true, true, false, true, false));
    }

    [Fact]
    public void OnlyTheThreePreloaderFixesAreKnownLoaderPatches()
    {
        // Both the assembly name and the full type name must match the preloader's own fix.
        Assert.True(IndustryRules.KnownLoaderPatch("BepInEx.Preloader", "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix"));
        Assert.False(IndustryRules.KnownLoaderPatch("Other", "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix"));
        Assert.False(IndustryRules.KnownLoaderPatch("BepInEx.Preloader", "SomeMod.Patch"));
    }
}
