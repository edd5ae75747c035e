/*
 * Checks the rule functions that MotorsportRules uses to pick the play mode and to validate edits
 * before and after they happen. These cover added funds, refills, part work, staff stat increments
 * and save selection. Refusals surface as ArgumentException, which Bad expects; the match checks
 * return false instead of throwing. Every rule takes plain numbers, so the boundary rows pin the
 * accepted ranges.
 */
using System;
using System.IO;
using GarvaRel.Access;
using Xunit;
using static GarvaRel.Access.PlayMode;
using static GarvaRel.Modules.MotorsportManager.MotorsportRules;

public class MotorsportRulesTests
{
    static void Bad(Action a) => Assert.Throws<ArgumentException>(a);

    // flip: index of the one flag (schema, foreign, steamStateKnown, ..., ownFinance) turned bad.
    [Theory]
    [InlineData(-1, 1, 0, 500, SinglePlayer)] [InlineData(-1, 1, 1000, 500, SinglePlayer)]
    [InlineData(0, 1, 0, 500, Unknown)] [InlineData(1, 1, 0, 500, Unknown)] [InlineData(2, 1, 0, 500, Unknown)] [InlineData(-1, 2, 0, 500, Unknown)]
    [InlineData(3, 1, 0, 500, Loading)] [InlineData(4, 1, 0, 500, Loading)] [InlineData(5, 1, 0, 500, Loading)] [InlineData(6, 1, 0, 500, Loading)]
    [InlineData(7, 1, 0, 500, Loading)] [InlineData(8, 1, 0, 500, Loading)] [InlineData(9, 1, 0, 500, Loading)] [InlineData(-1, 0, 0, 500, Loading)]
    [InlineData(-1, 1, -1, 500, Loading)] [InlineData(-1, 1, 1001, 500, Loading)] [InlineData(-1, 1, 0, 499, Loading)]
    public void Mode_SinglePlayerOnlyWithEveryFlagOneAppAndFreshProof(int flip, int apps, long proof, long owner, PlayMode want)
    {
        // Baseline has every flag true except index 1, which has to be false; XOR with i == flip
        // toggles only the flag under test, and flip -1 toggles none.
        var f = new bool[10]; for (int i = 0; i < 10; i++) f[i] = (i != 1) ^ (i == flip);
        // Flags 0 to 2 or a second app give Unknown; flags 3 to 9, no app, proof outside 0..1000
        // or owner 499 give Loading.
        Assert.Equal(want, Mode(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], f[8], f[9], apps, proof, owner));
    }

    [Theory]
    [InlineData(99499999L, MoneyStep, 99999999L)] [InlineData(89999999L, MoneyLargeStep, 99999999L)] [InlineData(-1000000000L, MoneyStep, -999500000L)]
    [InlineData(99500000L, MoneyStep, 0L)] [InlineData(90000000L, MoneyLargeStep, 0L)] [InlineData(-1000000001L, MoneyStep, 0L)] [InlineData(0L, 1000L, 0L)]
    public void AddedFunds_StaysBelowHundredMillion(long current, long step, long want)
    {
        // want 0 marks a refused row. Adding the step may land at most on 99999999; reaching
        // 100000000, starting below -1000000000 or using a step of 1000 is refused.
        if (want == 0) Bad(() => AddedFunds(current, step)); else Assert.Equal(want, AddedFunds(current, step));
    }

    /// <summary>
    /// The one-argument overload adds the small step.
    /// </summary>
    [Fact] public void AddedFunds_DefaultsToSmallStep() => Assert.Equal(MoneyStep, AddedFunds(0));

    [Fact]
    public void Refills_ReturnFullValueOnlyForPlausibleState()
    {
        // Fuel of 80.005 against a capacity of 80 still returns the capacity, and a part slightly
        // above its maximum returns the maximum.
        Assert.Equal(80, FullFuel(80.005f, 80)); Assert.Equal(1f, FullTyres(0.2f)); Assert.Equal(0.9f, FullPart(0.90005f, 0.9f));
        // Refused: fuel 80.1 over a capacity of 80, negative fuel, capacities of 0 and 1001, and
        // NaN.
        Bad(() => FullFuel(80.1f, 80)); Bad(() => FullFuel(-1, 80)); Bad(() => FullFuel(0, 0)); Bad(() => FullFuel(0, 1001)); Bad(() => FullFuel(float.NaN, 80));
        Bad(() => FullTyres(1.01f)); Bad(() => FullTyres(-0.1f));
        // Maxima of 0 and 1.01 are refused, as is 0.91 against a maximum of 0.9.
        Bad(() => FullPart(0.91f, 0.9f)); Bad(() => FullPart(0, 0)); Bad(() => FullPart(0, 1.01f));
    }

    [Fact]
    public void PartWork_TargetMustBeUnfinishedAndDeltaIsRateTimesTime()
    {
        // The target has to lie above the current value on an unfinished part; a target of 100001
        // is refused.
        Assert.Equal(2f, PartImprovementTarget(1, 2, false)); Bad(() => PartImprovementTarget(1, 2, true));
        Bad(() => PartImprovementTarget(2, 2, false)); Bad(() => PartImprovementTarget(0, 100001, false));
        // Rate 2 over time 0.5 gives 1; a third argument of 1.1, a negative rate or a second
        // argument of 100001 is refused.
        Assert.Equal(1f, PartWorkDelta(2, 0.5f, 0.4f), 4); Bad(() => PartWorkDelta(2, 0, 1.1f)); Bad(() => PartWorkDelta(-1, 0, 1)); Bad(() => PartWorkDelta(0, 100001, 1));
    }

    // k: 0 driver (9 stats), 1 engineer (6), 2 mechanic (6).
    static float[] S(int n, float v) { var s = new float[n]; Array.Fill(s, v); return s; }
    static int N(int k) => k == 0 ? 9 : 6;
    /// <summary>
    /// Driver targets take two more normalized values, both fixed at 0.5 here.
    /// </summary>
    static float T(int k, float[] s, int i) => k == 0 ? DriverStatTarget(s, i, .5f, .5f) : k == 1 ? EngineerStatTarget(s, i) : MechanicStatTarget(s, i);
    static bool R(int k, float[] b, float[] a, int i, float e) => k == 0 ? DriverStatResultMatches(b, a, i, e) : k == 1 ? EngineerStatResultMatches(b, a, i, e) : MechanicStatResultMatches(b, a, i, e);

    [Theory] [InlineData(0)] [InlineData(1)] [InlineData(2)]
    public void StatTarget_AddsOneBelowTheCap(int k)
    {
        // With every stat at the cap of 20, raising stat 1 from 19 lands exactly on 20.
        int n = N(k); var s = S(n, 20); s[1] = 19; Assert.Equal(20f, T(k, s, 1));
        // 19.5 would overshoot to 20.5, and another stat already above 20 makes the whole set
        // refused.
        s[1] = 19.5f; Bad(() => T(k, s, 1)); s[1] = 0; s[0] = 20.5f; Bad(() => T(k, s, 1));
        // The array needs exactly the role's stat count, and the index has to fall inside it.
        Bad(() => T(k, S(n + 1, 0), 0)); Bad(() => T(k, S(n, 0), n));
    }

    [Theory] [InlineData(0)] [InlineData(1)] [InlineData(2)]
    public void StatResultMatches_OnlyTheChosenStatMoved(int k)
    {
        int n = N(k); var b = S(n, 5); var a = S(n, 5); a[2] = 6;
        // A match needs the chosen stat at the expected value and every other stat unchanged; a
        // different array length gives false, not an exception.
        Assert.True(R(k, b, a, 2, 6)); Assert.False(R(k, b, a, 2, 7)); Assert.False(R(k, b, a, 3, 5)); Assert.False(R(k, b, S(n + 1, 5), 2, 5));
    }

    [Fact]
    public void Driver_NormalizedValuesAndMarketability()
    {
        // Normalized inputs of 1.5 or -1 are refused.
        Bad(() => DriverStatTarget(S(9, 0), 0, 1.5f, 0)); Bad(() => DriverStatTarget(S(9, 0), 0, 0, -1));
        Assert.Equal(1f, DriverMarketabilityTarget(.3f, .2f, .5f, .5f, S(9, 10)));
        // Raising the third argument to 0.6 or every stat to 21 is refused.
        Bad(() => DriverMarketabilityTarget(.3f, .2f, .6f, .5f, S(9, 10))); Bad(() => DriverMarketabilityTarget(.3f, .2f, .5f, .5f, S(9, 21)));
    }

    [Theory]
    [InlineData(4.6f, 4.9f, true)] [InlineData(4.2f, 4.4f, true)] [InlineData(3.9f, 4.1f, false)] [InlineData(4.2f, 4.6f, false)] [InlineData(2f, 1.9f, false)]
    public void RequireEngineerAbilityStable_RefusesUnlocks(float before, float after, bool ok)
    {
        // Each refused row crosses a multiple of 0.5 (4.0, 4.5 or 2.0); the accepted rows stay
        // between the same two multiples.
        if (ok) RequireEngineerAbilityStable(before, after); else Bad(() => RequireEngineerAbilityStable(before, after));
    }

    /// <summary>
    /// NaN never compares equal, so two NaN readings do not match.
    /// </summary>
    [Fact] public void Same_WithinATenThousandth() { Assert.True(Same(1, 1.00005f)); Assert.False(Same(1, 1.001f)); Assert.False(Same(float.NaN, float.NaN)); }

    static bool Save(string root = "Cloud", string path = "Cloud/x.sav", bool exists = true, bool broken = false, bool challenge = false, string player = "P", string team = "T", string name = "x")
    {
        char d = Path.DirectorySeparatorChar;
        // Paths use the platform separator; the expected player and team are fixed at P and T, and
        // the arguments supply the save's actual values.
        return TestSave(name, path.Replace('/', d), root.Replace('/', d), exists, broken, challenge, "P", player, "T", team);
    }

    [Fact]
    public void TestSave_OwnCloudSaveOnly()
    {
        // A trailing separator on the root and different casing in the folder or extension still
        // match.
        Assert.True(Save()); Assert.True(Save(root: "Cloud/")); Assert.True(Save(path: "cloud/x.SAV"));
        Assert.False(Save(exists: false)); Assert.False(Save(broken: true)); Assert.False(Save(challenge: true)); Assert.False(Save(name: ""));
        // Player and team compare case-sensitively, CloudOld does not count as inside Cloud, and
        // only .sav files qualify.
        Assert.False(Save(player: "p")); Assert.False(Save(team: "t")); Assert.False(Save(path: "CloudOld/x.sav")); Assert.False(Save(path: "Cloud/x.bak"));
    }
}
