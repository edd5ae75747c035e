using System;

namespace GarvaRel.Modules.CarTrader
{
    /// <summary>
    /// Progress of one action, for ActionFault's diagnostic. While an action runs (Running), the
    /// hooks count what the game's effect routines (NativeHooks.IsEffect) do; outside an action they
    /// do nothing.
    /// </summary>
    internal sealed class Effects
    {
        [ThreadStatic] internal static Effects Running;
        /// <summary>
        /// MainCalls: effect routines entered; PersonCalls: of those, on the world's player; Stored:
        /// their field stores; MoneyCallsCompleted: effect routines left without an exception;
        /// MoneyAfter: the player's money differed after the store; personPermit: 0 before the
        /// store, 1 during it, 2 after it.
        /// </summary>
        internal int MainCalls, Stored, PersonCalls, MoneyCallsCompleted, personPermit;
        internal bool MoneyAfter;
        internal static void Enter(int id, object owner, object[] args)
        {
            Effects p = Running; if (p == null || !NativeHooks.IsEffect(id)) return;
            p.MainCalls++;
            var world = Lifecycle.Active == null ? null : Lifecycle.Active.World;
            if (world != null && owner != null && owner == world.Player) p.PersonCalls++;
        }
        internal static void Leave(int id, object owner, Exception error)
        {
            Effects p = Running; if (p != null && error == null && NativeHooks.IsEffect(id)) p.MoneyCallsCompleted++;
        }
        /// <summary>
        /// A mark adds nothing to an action's progress; Lifecycle.Mark records it.
        /// </summary>
        internal static void Mark(int id, int offset) { }
        internal static void After(int id, int offset)
        {
            Effects p = Running; if (p != null && NativeHooks.IsEffect(id)) p.Stored++;
        }
    }
}
