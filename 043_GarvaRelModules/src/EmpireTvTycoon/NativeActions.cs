/*
 * Applies one whole-number change to a running game's money or clock speed through delegates the
 * caller passes in, and refuses to act if the game state shifts while it works. The observe
 * delegate reads a NativeSource snapshot. The demand delegate runs before each re-read. The money
 * and speed delegates perform the write. Apply validates its arguments and captures the world,
 * player and clock references plus the epoch. It then re-observes before computing, before writing
 * and after writing, and returns the target only once the game reports it.
 */
using System;

namespace GarvaRel.Modules.EmpireTvTycoon
{
    internal sealed class NativeSource
    {
        internal object World;
        internal object Player;
        internal object Clock;
        /// <summary>
        /// Compared with the first snapshot's epoch on every re-read, together with the reference
        /// identity of World, Player and Clock.
        /// </summary>
        internal long Epoch;
        internal bool Ready;
        /// <summary>
        /// Must be true both before and after a money change, or the change is refused.
        /// </summary>
        internal bool Endless;
        internal int Money;
        internal int Speed;
    }

    internal static class NativeActions
    {
        /// <summary>
        /// The amount must be a whole number from 0 to 500000000. NaN, infinities and fractions
        /// such as 2.5 are rejected before the game is touched.
        /// </summary>
        internal static int Apply(string id, double amount, string operation, Func<NativeSource> observe, Action<int> money, Action<int> speed, Action demand)
        {
            if (id != "money" && id != "clock-speed") throw new ArgumentException("Unknown Empire TV operation.");
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0 || amount > 500000000 || amount != Math.Truncate(amount)) throw new ArgumentException("A valid integer is required.");
            if (operation != "Add" && operation != "Subtract" && operation != "Set") throw new ArgumentException("Unknown number operation.");
            NativeSource initial = observe();
            if (initial == null) throw new InvalidOperationException("Current own game required.");
            object world = initial.World, player = initial.Player, clock = initial.Clock;
            long epoch = initial.Epoch;
            // Each call invokes demand, re-observes, and throws unless the snapshot is Ready with
            // the same world, player and clock objects (by reference) and the same epoch. If any
            // of these was null in the first snapshot, every call throws.
            Func<NativeSource> stable = delegate
            {
                demand();
                NativeSource q = observe();
                if (!q.Ready || world == null || player == null || clock == null || world != q.World || player != q.Player || clock != q.Clock || epoch != q.Epoch) throw new InvalidOperationException("Current own game changed.");
                return q;
            };
            NativeSource n = stable(); bool isMoney = id == "money"; int current = isMoney ? n.Money : n.Speed;
            if (isMoney && (!n.Endless || current == 999999999)) throw new InvalidOperationException("Native Endless money required.");
            // The target is computed as a long, so Add cannot overflow int. For example, speed 3
            // with Add 2 gives 5, which the range check below rejects because speed must stay
            // within 1..4. Money 1000 with Subtract 300 gives 700.
            long target = operation == "Set" ? (long)amount : operation == "Add" ? current + (long)amount : current - (long)amount;
            if (target < (isMoney ? 0 : 1) || target > (isMoney ? 500000000 : 4)) throw new ArgumentException("Number outside native range.");
            long delta = target - current;
            // Money is written as a relative delta, speed as the absolute target, so the delta
            // must fit the int that the money delegate takes.
            if (delta < int.MinValue || delta > int.MaxValue) throw new ArgumentException("Native delta overflow.");
            // Re-reads just before writing and aborts if the value seen earlier has already moved.
            NativeSource verified = stable(); if ((isMoney ? verified.Money : verified.Speed) != current || (isMoney && !verified.Endless)) throw new InvalidOperationException("Native value changed before command.");
            // No write happens when target equals current, yet the result is still confirmed
            // below.
            if (target != current) { if (isMoney) money((int)delta); else speed((int)target); }
            // The write may already have taken effect when this check fails, so the caller must
            // not simply retry.
            NativeSource after = stable(); if ((isMoney && !after.Endless) || (isMoney ? after.Money : after.Speed) != (int)target) throw new InvalidOperationException("Native result not confirmed; never repeat automatically.");
            return (int)target;
        }
    }
}
