/*
 * Tests NativeActions.Apply, which checks an id, an operation and a whole non-negative amount. It
 * then observes the game more than once and passes either a signed money delta or an absolute
 * speed to a delegate. It returns the value read back afterwards. Game builds each observation
 * from its own fields and counts calls made through its default delegates. OnObserve lets a test
 * change the world at a chosen observation number.
 */
using System;
using GarvaRel.Modules.EmpireTvTycoon;
using Xunit;

public class NativeActionsTests
{
    // A game whose observe hands out a fresh NativeSource over the same references, as a real observation would.
    sealed class Game
    {
        public object World = new object(), Player = new object(), Clock = new object();
        /// <summary>
        /// Calls counts only the default money and speed delegates below, so a test can show that
        /// nothing was applied.
        /// </summary>
        public long Epoch = 1; public bool Ready = true, Endless = true; public int Money, Speed = 1, Calls;
        public Action<int> OnObserve = n => { }; int observed;
        /// <summary>
        /// The counter is raised before OnObserve and the snapshot is built afterwards, so a change
        /// made for observation n appears in observation n itself.
        /// </summary>
        public NativeSource Observe() { OnObserve(++observed); return new NativeSource { World = World, Player = Player, Clock = Clock, Epoch = Epoch, Ready = Ready, Endless = Endless, Money = Money, Speed = Speed }; }
        /// <summary>
        /// The default delegates change Money and Speed, so a later observation can confirm the
        /// change. Passing a custom delegate replaces that write.
        /// </summary>
        public int Apply(string id, double amount, string op, Action<int> money = null, Action<int> speed = null) =>
            NativeActions.Apply(id, amount, op, Observe, money ?? (d => { Calls++; Money += d; }), speed ?? (v => { Calls++; Speed = v; }), () => { });
    }

    [Fact]
    public void MoneyMovesBySignedDeltaToTheTarget()
    {
        var g = new Game { Money = 1000 };
        Assert.Equal(1500, g.Apply("money", 500, "Add"));
        Assert.Equal(1200, g.Apply("money", 300, "Subtract"));
        // Set 7 from 1200 reaches the money delegate as a delta of -1193.
        Assert.Equal(7, g.Apply("money", 7, "Set"));
        // Three successful applies leave Money at 7 and make one delegate call each.
        Assert.Equal((7, 3), (g.Money, g.Calls));
    }

    [Fact]
    public void ClockSpeedIsSetAbsolutely()
    {
        var g = new Game { Speed = 2 }; int given = 0;
        // Add 2 on speed 2 gives target 4, and the delegate receives 4 rather than 2.
        Assert.Equal(4, g.Apply("clock-speed", 2, "Add", speed: v => { given = v; g.Speed = v; }));
        Assert.Equal(4, given);
        // The target already equals the current speed, so the throwing delegate is never called.
        Assert.Equal(4, g.Apply("clock-speed", 4, "Set", speed: v => throw new Exception("no change, no call")));
    }

    [Fact]
    public void RefusesUnknownIdsOperationsAndAmounts()
    {
        var g = new Game();
        Assert.Throws<ArgumentException>(() => g.Apply("reputation", 1, "Add"));
        Assert.Throws<ArgumentException>(() => g.Apply("money", 1, "Multiply"));
        // 2.5 is not whole, -1 is negative and 500000001 is above the accepted amount, so each is
        // refused before any delegate call.
        Assert.Throws<ArgumentException>(() => g.Apply("money", 2.5, "Add"));
        Assert.Throws<ArgumentException>(() => g.Apply("money", -1, "Add"));
        Assert.Throws<ArgumentException>(() => g.Apply("money", 500000001, "Set"));
        Assert.Equal(0, g.Calls);
    }

    [Fact]
    public void RefusesTargetsOutsideTheNativeRange()
    {
        // 400000000 + 200000000 = 600000000 is refused, and 5 - 6 = -1 is refused as a negative
        // balance.
        Assert.Throws<ArgumentException>(() => new Game { Money = 400000000 }.Apply("money", 200000000, "Add"));
        Assert.Throws<ArgumentException>(() => new Game { Money = 5 }.Apply("money", 6, "Subtract"));
        // Speed 3 plus 2 gives a target of 5, which is refused, and a Set to 0 is refused as well.
        Assert.Throws<ArgumentException>(() => new Game { Speed = 3 }.Apply("clock-speed", 2, "Add"));
        Assert.Throws<ArgumentException>(() => new Game().Apply("clock-speed", 0, "Set"));
    }

    [Fact]
    public void MoneyNeedsEndlessModeAndAnOrdinaryBalance()
    {
        Assert.Throws<InvalidOperationException>(() => new Game { Endless = false }.Apply("money", 1, "Add"));
        // A balance of 999999999 blocks even a small Set.
        Assert.Throws<InvalidOperationException>(() => new Game { Money = 999999999 }.Apply("money", 1, "Set"));
        // An observer that returns null stops the call with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => NativeActions.Apply("money", 1, "Add", () => null, d => { }, v => { }, () => { }));
    }

    [Fact]
    public void AnotherGameBetweenObservationsStopsBeforeTheChange()
    {
        var g = new Game();
        // The player reference is swapped on the second observation, the epoch rises on the third,
        // and Ready drops on the second.
        g.OnObserve = n => { if (n == 2) g.Player = new object(); };
        Assert.Throws<InvalidOperationException>(() => g.Apply("money", 1, "Add"));
        g = new Game(); g.OnObserve = n => { if (n == 3) g.Epoch++; };
        Assert.Throws<InvalidOperationException>(() => g.Apply("money", 1, "Add"));
        g = new Game(); g.OnObserve = n => { if (n == 2) g.Ready = false; };
        Assert.Throws<InvalidOperationException>(() => g.Apply("money", 1, "Add"));
        // Only the last game's counter is checked here, and it shows no delegate ran.
        Assert.Equal(0, g.Calls);
    }

    [Fact]
    public void AValueChangedBeforeTheCommandIsRefused()
    {
        // Money moves from 10 to 11 on the third observation, which comes before the command.
        var g = new Game { Money = 10 }; g.OnObserve = n => { if (n == 3) g.Money = 11; };
        Assert.Equal("Native value changed before command.", Assert.Throws<InvalidOperationException>(() => g.Apply("money", 1, "Add")).Message);
        Assert.Equal(0, g.Calls);
    }

    [Fact]
    public void AnUnconfirmedResultIsReportedNotRepeated()
    {
        var g = new Game { Money = 10 };
        // This delegate counts its call but leaves Money at 10. The read-back never shows 15, so
        // the result is refused after exactly one attempt.
        Assert.Equal("Native result not confirmed; never repeat automatically.", Assert.Throws<InvalidOperationException>(() => g.Apply("money", 5, "Add", money: d => g.Calls++)).Message);
        Assert.Equal(1, g.Calls);
    }
}
