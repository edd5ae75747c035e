/*
 * Tracks a single pending point-display refresh. Begin succeeds only from the update after Queue,
 * only when the caller reports it safe, and never while an earlier refresh is still in progress.
 * Begin consumes the pending flag, End clears in-progress, and Cancel drops a request that has not
 * yet started.
 */
namespace GarvaRel.Modules.BigPharma
{
    public sealed class PointDisplayRefresh
    {
        private long firstEligibleUpdate;
        public bool Pending { get; private set; }
        public bool InProgress { get; private set; }

        public void Queue(long currentUpdate)
        {
            Pending = true;
            // Queued at update 41, Begin fails at 41 and can succeed from 42 on; re-queueing
            // pushes the earliest update forward again.
            firstEligibleUpdate = currentUpdate + 1;
        }

        public bool Begin(long currentUpdate, bool safe)
        {
            if (!Pending || InProgress || !safe || currentUpdate < firstEligibleUpdate) return false;
            Pending = false;
            InProgress = true;
            return true;
        }

        public void End() { InProgress = false; }
        public void Cancel() { Pending = false; }
    }
}
