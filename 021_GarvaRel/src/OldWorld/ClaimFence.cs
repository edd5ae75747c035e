/*
 * Tracks which loaded source, pipe connection and epoch a resource request belongs to, and lets a
 * request change one resource slot only while all three still match. Loading runs NewSource and
 * then CompleteSource. Each client connection is attached, and Take then stamps a Ticket with
 * connection, source, epoch, serial, deadline and connection birth count. A Claim built on a
 * ticket moves through RegisterPacket/FindPacket, Accept, EnterStore/LeaveStore and finally Finish
 * or Fail, and each step rechecks the ticket under Gate. Retiring, saving, attaching or
 * disconnecting changes epoch, birth count or connection, which makes every outstanding ticket
 * stale without the tickets being touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace GarvaRel.OldWorld
{
    // This class has no call into Unity, BepInEx, Harmony or native game API.
    // It centralizes ownership of a connection, its source and its resource
    // commit.
    internal sealed class ClaimFence
    {
        /// <summary>
        /// Single lock for every field below. DeferredBridge also locks it directly, and EnterStore
        /// keeps it held until LeaveStore.
        /// </summary>
        internal readonly object Gate = new object();
        /// <summary>
        /// Maps each packet array to its claim by reference identity. The table does not keep a
        /// packet alive, so an entry disappears once its array is collected.
        /// </summary>
        private readonly ConditionalWeakTable<byte[], Claim> packets = new ConditionalWeakTable<byte[], Claim>();

        private object source;
        private object connection;
        /// <summary>
        /// epoch starts at 1 and only grows, and each increment stales tickets stamped with an
        /// older value. serial is pre-incremented in Take, so issued serials start at 1, and
        /// CurrentLocked treats a Serial of 0 or less as never issued.
        /// </summary>
        private long epoch = 1, serial;
        /// <summary>
        /// Counts AttachConnection calls, so a ticket from an earlier attachment still fails
        /// CurrentLocked even if the same token object is attached again.
        /// </summary>
        private long connectionBirth;
        // Non-zero while transport can also pump the game API.  Such a native
        // call can immediately re-enter Damage/Modified before this bridge
        // returns to the dispatcher.  The re-entrant event must retire itself
        // without marking the surrounding request successful.
        private int polling;
        /// <summary>
        /// Set only by CompleteSource and cleared by every retire. Take, Current and FinishSave all
        /// refuse work while it is false.
        /// </summary>
        private bool ready;
        private bool disposed;
        /// <summary>
        /// True from BeginSave until a matching FinishSave or the next NewSource. While set it
        /// blocks RegisterPacket, Accept and EnterStore.
        /// </summary>
        private bool mutationsBusy;

        internal long Epoch { get { lock (Gate) { return epoch; } } }
        internal bool Ready { get { lock (Gate) { return ready && !disposed; } } }
        internal bool SaveBusy { get { lock (Gate) { return mutationsBusy; } } }

        /// <summary>
        /// True only if expected is the very object installed by NewSource. DeferredBridge uses
        /// this to decide whether an authenticated pipe survives an epoch change.
        /// </summary>
        internal bool SourceCurrent(object expected)
        {
            lock (Gate)
                return !disposed && expected != null && source == expected;
        }


        /// <summary>
        /// Stores may run only with a ready source, no save in progress and no transport poll open.
        /// </summary>
        internal bool StoresAvailable
        {
            get
            {
                lock (Gate)
                    return ready && !disposed && !mutationsBusy && polling == 0;
            }
        }

        /// <summary>
        /// Bumping epoch here stales every ticket issued before the save, so an earlier action
        /// cannot complete while the save runs.
        /// </summary>
        internal void BeginSave()
        {
            lock (Gate)
            {
                mutationsBusy = true;
                epoch++;
            }
        }

        /// <summary>
        /// The caller passes the epoch read after BeginSave. Any retire, new source or
        /// CancelIntents in between makes this return false, and mutationsBusy then stays set until
        /// the next NewSource.
        /// </summary>
        internal bool FinishSave(object expected, long expectedEpoch)
        {
            lock (Gate)
            {
                if (!ready || disposed || source != expected || epoch != expectedEpoch)
                    return false;
                mutationsBusy = false;
                return true;
            }
        }

        /// <summary>
        /// Stales every outstanding ticket but leaves ready set, so new tickets can still be taken
        /// afterwards.
        /// </summary>
        internal void CancelIntents()
        {
            lock (Gate)
                epoch++;
        }

        /// <summary>
        /// Retires the old state and installs the new source, but ready stays false until
        /// CompleteSource is called with the same object and the returned epoch. Example: epoch 5
        /// becomes 6 and 6 is returned; CompleteSource(src, 6) then succeeds only if nothing bumped
        /// the epoch in between.
        /// </summary>
        internal long NewSource(object newSource)
        {
            if (newSource == null) throw new ArgumentNullException(nameof(newSource));
            lock (Gate)
            {
                RetireLocked();
                mutationsBusy = false;
                source = newSource;
                return epoch;
            }
        }

        internal bool CompleteSource(object expected, long expectedEpoch)
        {
            lock (Gate)
            {
                if (disposed || source == null || source != expected || epoch != expectedEpoch)
                    return false;
                ready = true;
                return true;
            }
        }

        /// <summary>
        /// Bumping connectionBirth stales the tickets of any previous attachment, including tickets
        /// issued to the same token object.
        /// </summary>
        internal void AttachConnection(object born)
        {
            if (born == null) throw new ArgumentNullException(nameof(born));
            lock (Gate)
            {
                RetireTicketsLocked();
                connection = born;
                connectionBirth++;
            }
        }

        /// <summary>
        /// Ignored unless born is the attached token, so a late disconnect from an older connection
        /// cannot drop a newer one.
        /// </summary>
        internal void Disconnect(object born)
        {
            lock (Gate)
                if (connection == born)
                {
                    RetireTicketsLocked();
                    connection = null;
                }
        }

        /// <summary>
        /// Returns null when the fence is not ready or disposed, the token is not the attached one,
        /// there is no source, or the deadline is already past. The deadline must be in Stopwatch
        /// timestamp units.
        /// </summary>
        internal Ticket Take(object born, long deadline)
        {
            lock (Gate)
            {
                if (!ready || disposed || connection != born
                    || source == null || deadline <= Stopwatch.GetTimestamp())
                    return null;
                return new Ticket(connection, source, epoch, ++serial, deadline, connectionBirth);
            }
        }

        internal bool Current(Ticket ticket, bool allowConsumed)
        {
            lock (Gate)
                return CurrentLocked(ticket, allowConsumed);
        }

        /// <summary>
        /// A ticket stays current only while every stamped identity still matches and it is neither
        /// terminal nor past its deadline. allowConsumed lets the steps after Accept, which sets
        /// Consumed, keep validating the same ticket.
        /// </summary>
        private bool CurrentLocked(Ticket ticket, bool allowConsumed)
        {
            return ticket != null && !disposed && ready && !ticket.Terminal
                && (allowConsumed || !ticket.Consumed)
                && ticket.Serial > 0 && ticket.Deadline >= Stopwatch.GetTimestamp()
                && connection == ticket.Connection
                && ticket.ConnectionBirth == connectionBirth
                && source == ticket.Source && epoch == ticket.Epoch;
        }

        /// <summary>
        /// Nested polls are counted. checked makes an overflow throw instead of wrapping to a
        /// negative count.
        /// </summary>
        internal void BeginTransportPoll()
        {
            lock (Gate)
                polling = checked(polling + 1);
        }

        /// <summary>
        /// An end without a matching begin retires everything. Otherwise the count drops by one,
        /// and unless the caller reports currentNoPeer the whole session is retired as well, so
        /// tickets from before the poll are not trusted after it.
        /// </summary>
        internal void EndTransportPoll(bool currentNoPeer)
        {
            lock (Gate)
            {
                if (polling <= 0)
                {
                    RetireLocked();
                    return;
                }
                polling--;
                // No traffic can prove that time passed, but it also cannot
                // validate pending work by itself.  Only the fixed-frequency
                // update pump performs elapsed-time expiry.
                if (!currentNoPeer)
                    RetireLocked();
            }
        }

        internal void Retire()
        {
            lock (Gate)
                RetireLocked();
        }

        /// <summary>
        /// Clears ready and bumps epoch, which is what actually stales outstanding tickets. Callers
        /// must already hold Gate.
        /// </summary>
        private void RetireLocked()
        {
            ready = false;
            epoch++;
            RetireTicketsLocked();
        }

        // A ticket's authority is its (connection, source, epoch) identity.
        // Retiring the generation/session must kill every copy of that ticket.
        // Live request/work records are invalidated by Pump() and Invalidate()
        // instead; the queue itself is the only owner of those work objects.
        private void RetireTicketsLocked()
        {
        }

        /// <summary>
        /// Binds one non-empty packet array to one claim. It fails if the claim already has a
        /// packet, the array is already registered, a save or poll is running, or the ticket is no
        /// longer current or already consumed.
        /// </summary>
        internal bool RegisterPacket(Claim claim, byte[] packet)
        {
            if (claim == null || packet == null || packet.Length == 0) return false;
            lock (Gate)
            {
                if (mutationsBusy || polling != 0 || !CurrentLocked(claim.Ticket, false)
                    || claim.Packet != null || packets.TryGetValue(packet, out _))
                    return false;
                claim.Packet = packet;
                packets.Add(packet, claim);
                return true;
            }
        }

        /// <summary>
        /// Lookup is by array reference, so a separate array holding equal bytes finds nothing.
        /// </summary>
        internal Claim FindPacket(byte[] packet)
        {
            lock (Gate)
                return packet != null && packets.TryGetValue(packet, out var c) ? c : null;
        }

        /// <summary>
        /// Accepts only when every reported value matches what the claim recorded, connectionId is
        /// int.MaxValue and target equals sender. The state checks are repeated after pure runs
        /// because Gate is reentrant, so pure could change fence state on this thread. On success
        /// the ticket is consumed, so a second Accept fails CurrentLocked.
        /// </summary>
        internal bool Accept(Claim claim, object server, object game, int connectionId,
            int sender, int target, int turn, int kind, int raw, Func<bool> pure)
        {
            lock (Gate)
            {
                if (mutationsBusy || polling != 0 || claim == null || !CurrentLocked(claim.Ticket, false) || claim.Accepted || connectionId != int.MaxValue
                    || server != claim.Server || game != claim.Game
                    || sender != claim.Sender || target != sender || turn != claim.Turn
                    || kind != claim.Kind || raw != claim.RawAmount
                    || pure == null || !pure.Invoke()
                    || mutationsBusy || polling != 0 || !CurrentLocked(claim.Ticket, false))
                    return false;
                claim.Ticket.Consumed = true;
                claim.Accepted = true;
                return true;
            }
        }

        /// <summary>
        /// On success this returns with Gate still held, so the store runs while no other thread
        /// can retire. LeaveStore must follow on the same thread. Any mismatch, including the slot
        /// no longer holding claim.Before, releases the lock and throws RetiredClaimException.
        /// </summary>
        internal void EnterStore(Claim claim, object player, object data, int[] array,
            int index, int value, Func<bool> pure)
        {
            System.Threading.Monitor.Enter(Gate);
            bool inside = false;
            try
            {
                if (mutationsBusy || polling != 0 || claim == null || !claim.Accepted || claim.Stored || claim.Failed
                    || !CurrentLocked(claim.Ticket, true)
                    || player != claim.Player || data != claim.Data
                    || array != claim.Array || index != claim.Index
                    || index < 0 || index >= array.Length || array[index] != claim.Before
                    || value != claim.After || pure == null || !pure.Invoke()
                    || mutationsBusy || polling != 0 || !CurrentLocked(claim.Ticket, true))
                    throw new RetiredClaimException();
                inside = true;
            }
            finally
            {
                if (!inside) System.Threading.Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Releases the Gate taken by EnterStore in every case. Stored is set only if the slot now
        /// holds claim.After.
        /// </summary>
        internal void LeaveStore(Claim claim, int value)
        {
            try
            {
                if (claim == null || value != claim.After
                    || claim.Array[claim.Index] != claim.After)
                    throw new RetiredClaimException();
                claim.Stored = true;
            }
            finally
            {
                System.Threading.Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Runs at most once per claim. Success needs a normal native tail, a completed store, no
        /// earlier failure, and a ticket still current both before and after pure. Either way the
        /// ticket becomes terminal.
        /// </summary>
        internal void Finish(Claim claim, bool nativeNormalTail, Func<bool> pure)
        {
            Action<bool> complete = null;
            bool ok = false;
            lock (Gate)
            {
                if (claim == null || claim.Finished) return;
                claim.Finished = true;
                ok = nativeNormalTail && claim.Stored && !claim.Failed
                    && CurrentLocked(claim.Ticket, true)
                    && pure != null && pure.Invoke()
                    && CurrentLocked(claim.Ticket, true);
                claim.Failed = !ok;
                claim.Ticket.Terminal = true;
                complete = claim.Complete;
            }
            // The callback runs after Gate is released, so it can take other locks or call into
            // the fence without holding this one.
            if (complete != null) complete(ok);
        }

        /// <summary>
        /// Same once-only guard as Finish, but always reports false to the callback.
        /// </summary>
        internal void Fail(Claim claim)
        {
            Action<bool> complete = null;
            lock (Gate)
            {
                if (claim == null || claim.Finished) return;
                claim.Failed = true;
                claim.Finished = true;
                claim.Ticket.Terminal = true;
                complete = claim.Complete;
            }
            if (complete != null) complete(false);
        }

        /// <summary>
        /// disposed is never cleared, so afterwards Ready and SourceCurrent stay false and Take
        /// returns null.
        /// </summary>
        internal void Dispose()
        {
            lock (Gate)
            {
                disposed = true;
                RetireLocked();
                connection = null;
                source = null;
            }
        }

        /// <summary>
        /// Identity stamp compared by reference in CurrentLocked. Its two mutable flags are set by
        /// Accept, Finish, Fail and DeferredBridge.
        /// </summary>
        internal sealed class Ticket
        {
            internal readonly object Connection, Source;
            internal readonly long Epoch, Serial, Deadline, ConnectionBirth;
            internal bool Consumed, Terminal;
            internal Ticket(object connection, object source, long epoch, long serial,
                long deadline, long birth)
            {
                Connection = connection; Source = source; Epoch = epoch;
                Serial = serial; Deadline = deadline; ConnectionBirth = birth;
            }
        }

        /// <summary>
        /// Records one planned slot change: the slot's value at construction, the value it must
        /// hold afterwards, and the request values that Accept later checks against.
        /// </summary>
        internal sealed class Claim
        {
            internal readonly Ticket Ticket;
            internal readonly object Server, Game, Player, Data;
            internal readonly int[] Array;
            internal readonly int Index, Before, After;
            internal readonly int Sender, Turn, Kind, RawAmount;
            internal byte[] Packet;
            internal bool Accepted, Stored, Finished, Failed;
            internal Action<bool> Complete;

            internal Claim(Ticket ticket, object server, object game, object player,
                object data, int[] array, int index, int raw, int sender,
                int turn, int kind)
            {
                Ticket = ticket; Server = server; Game = game; Player = player;
                Data = data; Array = array; Index = index; Sender = sender;
                Turn = turn; Kind = kind; RawAmount = raw;
                // Fields are assigned before validation; a rejected argument throws, so no Claim
                // is returned.
                if (array == null || index < 0 || index >= array.Length || raw <= 0)
                    throw new ArgumentException("Ressource ist nicht sicher verfügbar.");
                Before = array[index];
                // The sum is taken in long so overflow can be detected. Before 2147483000 plus raw
                // 1000 gives 2147484000, which is above int.MaxValue, so construction throws.
                long next = (long)Before + raw;
                if (next > int.MaxValue || next < int.MinValue)
                    throw new ArgumentException("Ergebnis außerhalb des nativen Ressourcenbereichs.");
                After = (int)next;
            }
        }
    }

    /// <summary>
    /// Thrown when a claim step no longer matches the fence state.
    /// </summary>
    internal sealed class RetiredClaimException : InvalidOperationException
    {
        internal RetiredClaimException()
            : base("Die eigene Ressourcenaktion wurde beendet. Kein automatischer Wiederholungsversuch.") { }
    }

    /// <summary>
    /// Equality by reference alone, with the identity hash, so any Equals or GetHashCode override
    /// on T is ignored.
    /// </summary>
    internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

        public bool Equals(T x, T y)
        {
            return (object)x == (object)y;
        }

        public int GetHashCode(T value)
        {
            return RuntimeHelpers.GetHashCode(value);
        }
    }
}
