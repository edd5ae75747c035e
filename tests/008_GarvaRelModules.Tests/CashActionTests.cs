/*
 * Runs CashAction.Apply against a Sandbox whose Observe builds a new CashSource on each call over
 * the same references. The Sandbox counts observations in Observed and native calls in Calls.
 * Apply takes the amount and operation, the observe delegate, a native delta call and a demand
 * check. These cases show which inputs and which changed observations stop it before the native
 * call, and that a result the next observation does not confirm is refused after it.
 */
using System;
using GarvaRel.Access;
using GarvaRel.Modules.TwoPointHospital;
using Xunit;

public class CashActionTests
{
    // A sandbox whose observe hands out a fresh CashSource over the same references, as a real observation would.
    sealed class Sandbox
    {
        public object App = new object(), Level = new object(), Mode = new object(), Finance = new object(), Settings = new object();
        public long Epoch = 1; public bool Ready = true; public int Balance, Calls, Observed;
        public Action<int> OnObserve = n => { };
        /// <summary>
        /// OnObserve gets the new count before the source is built, so a test can change state at a
        /// chosen observation.
        /// </summary>
        public CashSource Observe() { OnObserve(++Observed); return new CashSource { App = App, Level = Level, Mode = Mode, Finance = Finance, Settings = Settings, Epoch = Epoch, Ready = Ready, Balance = Balance }; }
        /// <summary>
        /// By default the native call adds the delta to Balance and counts itself, and demand does
        /// nothing.
        /// </summary>
        public int Apply(double amount, string op, Action<int> native = null, Action demand = null) =>
            CashAction.Apply(amount, op, Observe, native ?? (d => { Calls++; Balance += d; }), demand ?? (() => { }));
    }

    /// <summary>
    /// Set 7 from 3 sends a delta of 4. Add 5 to 999,999,995 reaches the 1,000,000,000 ceiling and
    /// is still accepted.
    /// </summary>
    [Theory]
    [InlineData("Set", 7, 3, 7)]
    [InlineData("Set", 1000000000, 0, 1000000000)]
    [InlineData("Add", 5, 999999995, 1000000000)]
    [InlineData("Subtract", 3, 3, 0)]
    public void Apply_moves_the_balance_to_the_target(string op, double amount, int balance, int target)
    {
        var s = new Sandbox { Balance = balance };
        Assert.Equal(target, s.Apply(amount, op));
        Assert.Equal(target, s.Balance);
        Assert.Equal(1, s.Calls);
    }

    [Fact]
    public void Apply_skips_the_native_call_when_nothing_changes()
    {
        var s = new Sandbox { Balance = 40 };
        Assert.Equal(40, s.Apply(40, "Set"));
        Assert.Equal(0, s.Calls);
    }

    /// <summary>
    /// Refused: a negative, fractional, NaN or above-ceiling Set, Multiply, Subtract 4 from 3, Add
    /// past the ceiling, and Set 0 from int.MinValue, whose delta exceeds Int32.
    /// </summary>
    [Theory]
    [InlineData("Set", -1, 0)]
    [InlineData("Set", 1.5, 0)]
    [InlineData("Set", 1000000001, 0)]
    [InlineData("Set", double.NaN, 0)]
    [InlineData("Multiply", 1, 0)]
    [InlineData("Subtract", 4, 3)]
    [InlineData("Add", 1, 1000000000)]
    [InlineData("Set", 0, int.MinValue)]
    public void Apply_refuses_amounts_targets_and_deltas_out_of_range(string op, double amount, int balance)
    {
        var s = new Sandbox { Balance = balance };
        Assert.Throws<ArgumentException>(() => s.Apply(amount, op));
        Assert.Equal(0, s.Calls);
    }

    [Theory]
    [InlineData(0)] // the source is gone
    [InlineData(1)] // a reload swapped the finance object
    [InlineData(2)] // the epoch moved on
    [InlineData(3)] // not ready
    [InlineData(4)] // cash changed between the two checks before the call
    public void Apply_refuses_when_a_re_observation_differs(int fault)
    {
        var s = new Sandbox { Balance = 10 };
        s.OnObserve = n =>
        {
            // Cases 1 to 4 change nothing for the first two observations, so the difference first
            // shows at the third, which Apply still makes before the native call.
            if (n < 3 && fault != 0) return;
            if (fault == 1) s.Finance = new object();
            if (fault == 2) s.Epoch++;
            if (fault == 3) s.Ready = false;
            if (fault == 4) s.Balance++;
        };
        Func<CashSource> observe = fault == 0 ? () => null : s.Observe;
        Assert.Throws<InvalidOperationException>(() => CashAction.Apply(20, "Set", observe, d => s.Calls++, () => { }));
        Assert.Equal(0, s.Calls);
    }

    [Fact]
    public void Apply_refuses_an_unconfirmed_native_result()
    {
        var s = new Sandbox { Balance = 10 };
        // This native call counts itself but leaves Balance alone, so the next observation does
        // not show the target.
        Assert.Throws<InvalidOperationException>(() => s.Apply(5, "Add", d => s.Calls++));
        Assert.Equal(1, s.Calls);
    }

    [Fact]
    public void Apply_demands_single_player_before_observing_again()
    {
        var s = new Sandbox { Balance = 10 };
        // The demand runs after the first observation, and its refusal stops Apply before a second
        // observation or any native call.
        var e = Assert.Throws<OfflineOnlyException>(() => s.Apply(5, "Add", demand: () => OfflinePolicy.Demand(PlayMode.Online)));
        Assert.Equal(PlayMode.Online, e.Mode);
        Assert.Equal(1, s.Observed);
        Assert.Equal(0, s.Calls);
    }
}
