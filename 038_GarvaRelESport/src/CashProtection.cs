using GarvaRel.Modules;

namespace GarvaRel.ESport
{
    /// <summary>
    /// One run of the hooked debit routine (100663879). Protected: its amount was set to 0. Written:
    /// the routine's store ran (EffectWritten).
    /// </summary>
    internal sealed class DebitScope
    {
        internal bool Protected, Written;
        internal DebitScope Parent;
    }

    /// <summary>
    /// The cash-protection toggle: while armed for the current world under a current admission, a
    /// debit's amount becomes 0. A protected debit whose store did not run disarms it.
    /// </summary>
    internal static class CashProtection
    {
        private static World world;
        private static AdmissionTicket ticket;
        [System.ThreadStatic] private static DebitScope current;

        internal static bool Armed { get { return world != null; } }
        internal static DebitScope Current { get { return current; } }

        internal static void Arm(World w, AdmissionTicket t) { world = w; ticket = t; }

        internal static void Disarm() { world = null; ticket = null; }

        internal static DebitScope Begin(ref int amount)
        {
            var scope = new DebitScope { Parent = current };
            current = scope;
            var bridge = Plugin.Bridge;
            if (world != null && amount > 0 && Lifecycle.Current(world) && bridge != null && bridge.IsAdmissionCurrent(ticket))
            {
                scope.Protected = true;
                amount = 0;
            }
            return scope;
        }

        internal static void Written() { if (current != null) current.Written = true; }

        internal static void End(DebitScope scope)
        {
            if (scope == null || !ReferenceEquals(scope, current)) return;
            current = scope.Parent;
            if (scope.Protected && !scope.Written) Disarm();
        }
    }
}
