/*
 * Runs a one-shot initialization once a readiness check passes, and runs cleanup at most once,
 * after a failure or on shutdown.
 */
using System;

namespace GarvaRel.PCBS
{
    internal sealed class DeferredInitialization
    {
        internal enum Status { Waiting, Initializing, Ready, Failed, Stopped }
        internal Status State;
        internal int Attempts;
        private bool cleaned;

        internal bool Advance(Func<bool> ready, Action initialize, Action cleanup,
            Action<Exception> failure)
        {
            // Only Waiting does work; every later call just reports whether Ready was reached.
            if (State != Status.Waiting) return State == Status.Ready;
            try
            {
                // False keeps Waiting so the next call retries; an exception from ready or
                // initialize moves to Failed, which Advance never leaves.
                if (!ready()) return false;
                State = Status.Initializing;
                Attempts++;
                initialize();
                State = Status.Ready;
                return true;
            }
            catch (Exception error)
            {
                State = Status.Failed;
                Cleanup(cleanup, failure);
                Report(failure, error);
                return false;
            }
        }

        internal void Shutdown(Action cleanup, Action<Exception> failure)
        {
            State = Status.Stopped;
            Cleanup(cleanup, failure);
        }

        private void Cleanup(Action cleanup, Action<Exception> failure)
        {
            if (cleaned) return;
            // Set before the call so a throwing cleanup is still not rerun.
            cleaned = true;
            try { cleanup(); }
            catch (Exception error) { Report(failure, error); }
        }

        private static void Report(Action<Exception> failure, Exception error)
        {
            // Exceptions from the failure callback are swallowed so reporting cannot throw out of
            // Advance or Shutdown.
            try { failure(error); } catch { }
        }
    }
}
