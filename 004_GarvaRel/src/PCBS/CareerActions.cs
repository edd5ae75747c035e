using System;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.PCBS
{
    /// <summary>
    /// Checks an action before its ticket is committed and keeps the admitted owner and ticket for
    /// the duration of the native call, so that every step of the action can ask whether they are
    /// still current. Runs only on the game thread under Plugin.EffectGate.
    /// </summary>
    internal static class CareerActions
    {
        private sealed class Scope : IDisposable
        {
            internal CareerOwner Owner;
            internal AdmissionTicket Ticket;
            public void Dispose() { if (active == this) active = null; }
        }

        private static Scope active;

        /// <summary>
        /// The four CareerStatus actions check their scope before they run. Calls made outside an
        /// action scope are the game's own and pass unchanged.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            foreach (int token in new[] { 100682377, 100682378, 100682380, 100682390 })
                NativeContract.Patch(harmony, NativeContract.Method(token),
                    new HarmonyMethod(typeof(CareerActions), "Guard"), null, null, null);
        }

        private static void Guard() { if (active != null) Fresh(); }

        /// <summary>
        /// Refuses before the ticket is committed an addition that would overflow the game's counter.
        /// </summary>
        internal static void Validate(string id, CareerOwner owner)
        {
            if (id == "cash-add-500") { if (owner.State.m_cash > int.MaxValue - 500) throw new InvalidOperationException("Cash would overflow."); }
            else if (id == "xp-add-500") { if (owner.State.m_kudos > int.MaxValue - 500) throw new InvalidOperationException("Experience would overflow."); }
        }

        /// <summary>
        /// Opens the one action scope; a nested Begin is refused.
        /// </summary>
        internal static IDisposable Begin(CareerOwner owner, AdmissionTicket ticket)
        {
            if (active != null) throw new InvalidOperationException("Action already running.");
            active = new Scope { Owner = owner, Ticket = ticket };
            return active;
        }

        /// <summary>
        /// Throws unless an action scope is open, its owner is still the live career and its ticket
        /// still belongs to the current admission.
        /// </summary>
        internal static void Fresh()
        {
            Scope scope = active;
            if (scope == null || !scope.Owner.Current() || Plugin.Bridge == null || !Plugin.Bridge.IsAdmissionCurrent(scope.Ticket))
                throw new InvalidOperationException("Action target retired; action consumed.");
        }
    }
}
