/*
 * Decides whether a reconnecting client may resume a story session, based on a continuous chain of
 * game samples. Observe is fed every sample: a bound full-game state may enter the pause menu,
 * which opens a pending episode, and a return to the full game moves it to completed. PrepareHello
 * and PrepareRequest bind the context to a client series nonce and a connection birth. Issue hands
 * out proofs, and Claim accepts one only if a completed menu episode began after that proof was
 * issued. Any inconsistency calls Veto, which raises the epoch and clears everything, so no
 * earlier proof can match again.
 */
using System;
using System.Collections.Generic;
using GarvaRel.Modules;

namespace Lanrenix.Rdr2
{
    internal sealed class Rdr2PauseResume
    {
        /// <summary>
        /// A proof handed to a client, with the series, epoch, episode count, stamp and connection
        /// birth in force when it was issued.
        /// </summary>
        private sealed class Issued
        {
            internal string Proof, Series;
            internal long Epoch, Episode, Stamp, Birth;
        }
        /// <summary>
        /// One pause-menu period: Began is the stamp of its first menu sample, and Number comes
        /// from the episode counter.
        /// </summary>
        private sealed class EpisodeRecord
        {
            internal long Number, Epoch, Began, Birth;
            internal string Series;
        }
        /// <summary>
        /// A random identifier for this instance, sent in every resume reply.
        /// </summary>
        private readonly string boot = Guid.NewGuid().ToString("N");
        private readonly long maximumAge;
        private readonly List<Issued> issued = new List<Issued>(32);
        private long epoch = 1, episode, birth;
        private long revision;
        private int player, ped, timer;
        private bool bound, previousFull;
        private string series = "";
        private EpisodeRecord pending, completed;
        /// <summary>
        /// The maximum age is 600 times the given frequency, so a frequency of 1000 allows gaps of
        /// 600000 stamp units; checked throws OverflowException instead of wrapping.
        /// </summary>
        internal Rdr2PauseResume(long frequency) { maximumAge = checked(frequency * 600L); }
        internal long Revision { get { return revision; } }
        internal bool Pending { get { return pending != null; } }
        /// <summary>
        /// Accepts exactly 32 characters of 0-9 or a-f, the form that Guid.ToString("N") produces;
        /// uppercase hex is rejected.
        /// </summary>
        internal static bool Nonce(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
        /// <summary>
        /// Raising the epoch makes every issued proof and episode record stale, and clearing bound
        /// means a full-game sample must arrive before a menu is accepted again.
        /// </summary>
        internal void Veto()
        {
            epoch++;
            revision++;
            bound = previousFull = false;
            ClearContext();
        }
        private void ClearContext()
        {
            revision++;
            issued.Clear();
            pending = completed = null;
            series = "";
            birth = 0;
        }
        /// <summary>
        /// A stamp older than then is never fresh; with a maximum age of 600 and then at 100, a
        /// current value of 700 passes and 701 fails.
        /// </summary>
        private bool Fresh(long current, long then)
        {
            return current >= then && current - then <= maximumAge;
        }
        internal bool Observe(bool full, bool menu, int ownPlayer, int ownPed,
            int gameTimer, long stamp, bool gap)
        {
            // A different player or ped, or a game timer that went backwards, means a new session
            // or a reload, so the chain is broken.
            if (bound && (player != ownPlayer || ped != ownPed || gameTimer < timer))
            { Veto(); return false; }
            // A missed sample is tolerated only while a menu episode is open.
            if (gap && pending == null) { Veto(); return false; }
            if (pending != null && !Fresh(stamp, pending.Began)) { Veto(); return false; }
            if (menu)
            {
                // The menu counts only if the state was bound and either the previous sample was
                // the full game or an episode is already open.
                if (!bound || (!previousFull && pending == null)) { Veto(); return false; }
                if (pending == null)
                {
                    // Opening an episode needs a client series and at least one issued proof;
                    // without them there would be nothing to resume.
                    if (series.Length == 0 || issued.Count == 0) { Veto(); return false; }
                    pending = new EpisodeRecord
                    { Number = ++episode, Epoch = epoch, Series = series, Began = stamp, Birth = birth };
                    completed = null;
                    revision++;
                }
                timer = gameTimer;
                // Clearing previousFull lets the following menu samples continue the same pending
                // episode instead of opening a new one.
                previousFull = false;
                return true;
            }
            // A sample that is neither the full game nor the menu, such as a loading screen,
            // breaks the chain.
            if (!full) { Veto(); return false; }
            // Leaving the menu turns the pending episode into the completed one that Claim checks.
            if (pending != null) { completed = pending; pending = null; revision++; }
            bound = previousFull = true;
            player = ownPlayer;
            ped = ownPed;
            timer = gameTimer;
            return true;
        }
        internal void PrepareHello(Request request, AdmissionTicket ticket)
        {
            Validate(request);
            // A resume hello keeps the current context so that Claim can still compare against it.
            if (request.ClaimResume) return;
            ClearContext();
            series = request.ClientSeries ?? "";
            birth = ticket.ConnectionBirth;
        }
        internal void PrepareRequest(Request request, AdmissionTicket ticket)
        {
            Validate(request);
            if (request.ClaimResume) throw new ArgumentException("Resume claim is only valid on hello.");
            string claimedSeries = request.ClientSeries ?? "";
            // Reads and inspections must match both the series and the connection exactly; other
            // request types may switch series, but that resets the context.
            if (request.Type == "read" || request.Type == "inspect")
            {
                if (claimedSeries != series || birth != ticket.ConnectionBirth)
                    throw new ArgumentException("Client wish series changed during read.");
                return;
            }
            if (birth != ticket.ConnectionBirth)
                throw new ArgumentException("Client connection changed.");
            if (claimedSeries != series)
            {
                ClearContext();
                series = claimedSeries;
                birth = ticket.ConnectionBirth;
            }
        }
        private static void Validate(Request request)
        {
            string claim = request.ClientSeries ?? "", proof = request.ResumeProof ?? "";
            // Both nonces must be well formed when present, a resume claim needs both of them, and
            // a proof without a claim is rejected.
            if ((claim.Length != 0 && !Nonce(claim)) || (proof.Length != 0 && !Nonce(proof)) ||
                (request.ClaimResume && (claim.Length == 0 || proof.Length == 0)) ||
                (!request.ClaimResume && proof.Length != 0))
                throw new ArgumentException("Invalid RDR2 resume nonce.");
        }
        internal bool Claim(Request request, AdmissionTicket ticket, long stamp)
        {
            if (!request.ClaimResume) return false;
            var origin = issued.Find(p => p.Proof == request.ResumeProof);
            // The proof must come from this epoch, series and connection, must have been issued no
            // later than the start of the completed episode, must precede that episode's number,
            // and both the proof stamp and the episode start must still be fresh.
            bool resume = bound && previousFull && pending == null && completed != null &&
                origin != null && series == request.ClientSeries && origin.Series == series &&
                origin.Epoch == epoch && origin.Birth == birth && completed.Birth == birth && birth > 0 &&
                completed.Epoch == epoch && completed.Series == series &&
                completed.Number > origin.Episode && origin.Stamp <= completed.Began &&
                Fresh(stamp, origin.Stamp) && Fresh(stamp, completed.Began);
            // The context is cleared whether or not the claim succeeds, so each proof can be used
            // once at most.
            ClearContext();
            series = request.ClientSeries;
            birth = ticket.ConnectionBirth;
            return resume;
        }
        internal Rdr2ResumeReply Issue(Request request, AdmissionTicket ticket, long stamp, bool granted)
        {
            if (!bound || !previousFull || series.Length == 0 || request.ClientSeries != series ||
                birth != ticket.ConnectionBirth) return null;
            // Stale proofs are dropped first, and then the oldest one is removed if the list is
            // still at its limit of 32.
            issued.RemoveAll(p => !Fresh(stamp, p.Stamp));
            string proof = Guid.NewGuid().ToString("N");
            if (issued.Count == 32) issued.RemoveAt(0);
            issued.Add(new Issued
            { Proof = proof, Series = series, Epoch = epoch, Episode = episode, Stamp = stamp, Birth = birth });
            return new Rdr2ResumeReply
            { Boot = boot, StoryEpoch = epoch, Episode = episode,
              ClientSeries = series, Proof = proof, ResumeGranted = granted };
        }
    }
}
