/*
 * Exercises the GoalRules checks through delegates over local variables and arrays. Each case can
 * make a write not stick, disturb a protected value, leave a booking pending or report other
 * native bounds. Is turns the sentinel X into an expected InvalidOperationException and otherwise
 * compares the result as an int. The asserts after a refused call show which values a rule left
 * untouched, and whether it checked everything before the first write or stopped right after a
 * disturbed one.
 */
using System;
using GarvaRel.Access;
using GarvaRel.Modules.Goal;
using Xunit;
using E = System.InvalidOperationException;

public class GoalRulesTests
{
    /// <summary>
    /// An expected value that no rule returns in these cases; Is reads it as "must throw".
    /// </summary>
    const int X = -999; // refused
    /// <summary>
    /// Each row puts a level first and its starting experience last, so level 1 starts at 0 and
    /// level 2 at 50.
    /// </summary>
    static readonly int[][] Rows = { new[] { 1, 1, 0 }, new[] { 2, 3, 50 } };
    static readonly int[] Squad = { 0, 1 };
    /// <summary>
    /// Convert.ToInt32 lets one helper compare rules that return int, long or decimal.
    /// </summary>
    static void Is(int expected, Func<object> f) { if (expected == X) Assert.Throws<E>(f); else Assert.Equal(expected, Convert.ToInt32(f())); }

    /// <summary>
    /// Due when now is before at, or at least 500 past it: 599 − 100 = 499 is not due, 600 − 100 =
    /// 500 is.
    /// </summary>
    [Theory, InlineData(99, 100, true), InlineData(599, 100, false), InlineData(600, 100, true)]
    public void DiscoveryDue(long now, long at, bool due) => Assert.Equal(due, GoalRules.DiscoveryDue(now, at));

    /// <summary>
    /// Only the user count, proof and stable values vary. Two users give Unknown, one user with
    /// proof equal to stable gives SinglePlayer, and proof after stable or proof 0 with stable 999
    /// gives Loading.
    /// </summary>
    [Theory, InlineData(2, 0, 1000, PlayMode.Unknown), InlineData(1, 1000, 1000, PlayMode.SinglePlayer), InlineData(1, 1001, 1000, PlayMode.Loading), InlineData(1, 0, 999, PlayMode.Loading)]
    public void Mode(int users, long proof, long stable, PlayMode m) => Assert.Equal(m, GoalRules.Mode(true, false, users, true, true, proof, stable));

    [Fact]
    public void Bound_checks()
    {
        const string Fix = "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix";
        Assert.True(GoalRules.KnownLoaderPatch("BepInEx.Preloader", Fix) && !GoalRules.KnownLoaderPatch("Other", Fix));
        // Each native range must match exactly: 0..100, the motivation maximum passed in, 1..5 for
        // talent and −10..10 for the club. Roster refuses repeated and negative indices, and
        // Resource maps stamina100 to stamina but talent to an empty string.
        Assert.True(GoalRules.Bounds(new[] { 0, 100 }) && !GoalRules.Bounds(new[] { 0, 99 }));
        Assert.True(GoalRules.MotivationBounds(new[] { 0, 120 }, 120) && !GoalRules.MotivationBounds(new[] { 0, 120 }, 121));
        Assert.True(GoalRules.Value(100) && !GoalRules.Value(-1));
        Assert.True(GoalRules.TalentBounds(new[] { 1, 5 }) && !GoalRules.TalentBounds(new[] { 0, 5 }));
        Assert.True(GoalRules.ClubBounds(new[] { -10, 10 }) && !GoalRules.ClubBounds(new[] { -10, 9 }));
        Assert.True(GoalRules.ClubAction("willtowin-max") && !GoalRules.ClubAction("teamtrust"));
        Assert.True(GoalRules.Roster(new[] { 0, 7 }) && !GoalRules.Roster(new[] { 7, 7 }) && !GoalRules.Roster(new[] { -1 }));
        Assert.Equal("stamina", GoalRules.Resource("stamina100")); Assert.Equal("", GoalRules.Resource("talent"));
    }

    [Theory, InlineData(49, 1), InlineData(50, 2), InlineData(99, 2)]
    public void ExperienceLevel(int xp, int level)
    {
        Assert.Equal(level, GoalRules.ExperienceLevel(xp, 2, Rows));
        // ReadManagerLevel must agree with the native reader; a reader one level off is refused.
        Assert.Equal(level, GoalRules.ReadManagerLevel(xp, 2, Rows, () => level));
        Assert.Throws<E>(() => GoalRules.ReadManagerLevel(xp, 2, Rows, () => level + 1));
    }

    [Fact]
    public void ExperienceLevel_refuses_cap_overlap_and_gap()
    {
        // 100 experience is past the level-2 cap, a third row starting at 9 lies below level 2's
        // 50, and a cap of 3 has only two rows.
        Assert.Throws<E>(() => GoalRules.ExperienceLevel(100, 2, Rows));
        Assert.Throws<E>(() => GoalRules.ExperienceLevel(0, 2, new[] { Rows[0], Rows[1], new[] { 3, 4, 9 } }));
        Assert.Throws<E>(() => GoalRules.ExperienceLevel(0, 3, Rows));
    }

    // fault 1: apply never books the pending 100; 2: apply disturbs a protected value; 3: a booking is already pending
    [Theory, InlineData(10, 0, 110), InlineData(10, 1, X), InlineData(10, 2, X), InlineData(10, 3, X), InlineData(2147483548, 0, X)]
    public void AddExperience100(int xp, int fault, int expected)
    {
        // Case 3 seeds a pending 100 so a booking already waits; prot is the snapshot the rule
        // compares before and after applying.
        int pending = fault == 3 ? 100 : 0; var prot = new decimal[] { 5 };
        // Case 0 books 100 and applies it: 10 + 100 = 110. The last case starts at int.MaxValue −
        // 99, so adding 100 passes Int32 by one and is refused.
        Is(expected, () => GoalRules.AddExperience100(() => xp, () => pending, d => pending += d,
            () => { if (fault != 1) { xp += pending; pending = 0; } if (fault == 2) prot[0] = 6; }, () => prot, () => true, l => l));
    }

    /// <summary>
    /// Amounts are capped at 1,000,000, and the current value and the target must stay within
    /// ±200,000,000. −199,000,000 − 1,000,000 lands exactly on the floor, while a current
    /// 200,000,001 or 200,000,000 + 1 is refused.
    /// </summary>
    [Theory, InlineData("Add", 5, 10, 15), InlineData("Subtract", 1000000, -199000000, -200000000), InlineData("Set", 0, 100, 0)]
    [InlineData("Set", 1000001, 0, X), InlineData("Multiply", 1, 0, X), InlineData("Set", 1, 200000001, X), InlineData("Add", 1, 200000000, X)]
    public void ManagerMoneyTarget(string op, double amount, int current, int result) =>
        Is(result, () => GoalRules.ManagerMoneyTarget("change", "manager-money", op, amount, current));

    // fault 1: the write does not read back; 2: the write disturbs a protected value
    [Theory, InlineData(0, 25), InlineData(1, X), InlineData(2, X)]
    public void ChangeManagerMoney(int fault, int expected)
    {
        decimal money = 20; var prot = new decimal[] { 1 }; int writes = 0;
        Is(expected, () => GoalRules.ChangeManagerMoney(() => money, v => { writes++; if (fault != 1) money = v; if (fault == 2) prot[0] = 2; },
            () => prot, () => true, "change", "manager-money", "Add", 5));
        // A Set to the value already held returns it without writing, so writes stays at the one
        // write made by the first call.
        Assert.Equal(20, GoalRules.ChangeManagerMoney(() => 20, v => writes++, () => new decimal[] { 1 }, () => true, "change", "manager-money", "Set", 20));
        Assert.Equal(1, writes);
    }

    /// <summary>
    /// Only a Set within 1..5 is a talent target.
    /// </summary>
    [Theory, InlineData("Set", 5, 5), InlineData("Set", 6, X), InlineData("Add", 1, X)]
    public void TalentTarget(string op, double amount, int expected) => Is(expected, () => GoalRules.TalentTarget("change", "talent", op, amount));

    // fault 1: a player outside 1..5, nothing written; 2: native bounds not 1..5; 3: the first write disturbs another value, second player untouched
    [Theory, InlineData(0, 4, 4), InlineData(1, 6, 2), InlineData(2, 2, 2), InlineData(3, 4, 2)]
    public void SetTalent(int fault, int t0, int t1)
    {
        var talents = new[] { fault == 1 ? 6 : 2, 2 }; var prot = new decimal[] { 1, 1 };
        Action run = () => GoalRules.SetTalent(Squad, i => talents[i], (i, v) => { talents[i] = v; if (fault == 3) prot[i] = 9; },
            i => new[] { prot[i] }, () => true, () => fault == 2 ? new[] { 0, 5 } : new[] { 1, 5 }, 4);
        if (fault == 0) run(); else Assert.Throws<E>(run);
        // Cases 1 and 2 refuse before any write; case 3 writes player 0 to 4 and stops before
        // player 1.
        Assert.Equal(new[] { t0, t1 }, talents);
    }

    // fault 1: current value outside -10..10; 2: the write disturbs a protected value
    [Theory, InlineData(0, -10), InlineData(1, 11), InlineData(2, 0)]
    public void SetClubMaximum(int fault, int value)
    {
        var prot = new[] { 3 };
        // −10 is raised to the maximum 10. A current 11 is refused before the write, and a
        // replaced snapshot is refused after it.
        Is(fault == 0 ? 10 : X, () => { GoalRules.SetClubMaximum(() => value, v => { value = v; if (fault == 2) prot = new[] { 4 }; }, () => prot, () => true, () => new[] { -10, 10 }); return value; });
    }

    /// <summary>
    /// For an action the amount is ignored, so NaN still yields 100. Action motivation, change
    /// motivation100, stamina 101 and a talent change are all refused here.
    /// </summary>
    [Theory, InlineData("action", "stamina100", "Add", double.NaN, 100), InlineData("change", "freshness", "Set", 40, 40)]
    [InlineData("action", "motivation", "Set", 40, X), InlineData("change", "motivation100", "Set", 40, X), InlineData("change", "stamina", "Set", 101, X), InlineData("change", "talent", "Set", 4, X)]
    public void Target(string type, string id, string op, double amount, int expected) => Is(expected, () => GoalRules.Target(type, id, op, amount));

    // fault 1: a value above its maximum, nothing written; 2: the write moves the other value
    [Theory, InlineData(0), InlineData(1), InlineData(2)]
    public void Fill(int fault)
    {
        var v = new[] { fault == 1 ? 101 : 30, 40 }; var other = new[] { 50, 50 };
        Action run = () => GoalRules.Fill(Squad, i => v[i], i => other[i], (i, x) => { v[i] = x; if (fault == 2) other[i]++; }, () => true, 100, null, 90);
        if (fault == 0) run(); else Assert.Throws<E>(run);
        // Case 0 fills both to 90. Case 1 finds 101 above the maximum 100 and writes nothing. Case
        // 2 writes player 0, sees the other value moved and stops before player 1.
        Assert.Equal(fault == 0 ? new[] { 90, 90 } : new[] { fault == 2 ? 90 : 101, 40 }, v);
    }
}
