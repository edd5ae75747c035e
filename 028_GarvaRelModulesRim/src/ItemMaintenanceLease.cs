using System;

namespace GarvaRel.Modules.Rim {
    /// <summary>
    /// The confirmed selection of one item-maintenance feature, bound to the ticket of the request
    /// that switched it on (the pattern of RestGainLease).
    /// </summary>
    public sealed class ItemMaintenanceLease {
        sealed class Selection { public readonly AdmissionTicket Ticket; public Selection(AdmissionTicket ticket) { Ticket = ticket; } }
        volatile Selection selection;
        volatile bool failed;
        public void Enable(AdmissionTicket ticket) { if (failed || ticket == null) throw new InvalidOperationException("Pflegesitzung nicht bestätigt."); selection = new Selection(ticket); }
        public void Disable() { selection = null; }
        /// <summary>
        /// Failure is permanent, as for the rest-gain lease.
        /// </summary>
        public void Fail() { failed = true; Disable(); }
        public bool Current(Func<AdmissionTicket, bool> currentTicket) { var captured = selection; if (captured == null || failed) return false; try { if (currentTicket(captured.Ticket) && selection == captured) return true; } catch { Fail(); return false; } Disable(); return false; }
        /// <summary>
        /// Runs effect under gate while the lease is current and owner agrees. still rechecks both;
        /// pure rechecks the lease alone, for the final check that adds its own owner test. An
        /// exception fails the lease and gives false.
        /// </summary>
        public bool Run(object gate, Func<AdmissionTicket, bool> current, Func<bool> owner, Func<Func<bool>, Func<bool>, bool> effect) { lock (gate) { var captured = selection; try { Func<bool> pure = () => Current(current) && selection == captured; Func<bool> still = () => pure() && owner(); return captured != null && still() && effect(still, pure); } catch { Fail(); return false; } } }
    }
}
