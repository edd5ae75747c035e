/*
 * Tracks which session wave is current and whether it is quiet enough to act on, with all changes
 * made under the lock Fence. Birth replaces the active wave and retires the old one, and
 * CompleteBirth stamps its completion. After that, only a Frame born later, on the wave's thread
 * and passing FrameNormal, sets Live. A save registered through SaveBirth keeps the wave busy
 * until its producers and writer report a clean finish in FinishSave. Admit hands out a Ticket
 * only while the wave is Pure, and each retire or new save bumps ActionEpoch so earlier tickets
 * stop being current. One serial counter stamps every birth, completion and failure, so its values
 * order events of all kinds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GarvaRel.EndlessSpace2
{
    internal sealed class Authority
    {
        internal readonly object Fence=new object();
        internal Wave Active;
        /// <summary>
        /// Incremented before each use, so the first stamp is 1 and a Completion of 0 means no
        /// completion yet.
        /// </summary>
        long serial;

        internal sealed class Wave
        {
            internal readonly object Session;
            internal readonly object Game;
            internal readonly int Thread;
            internal readonly long Birth;
            internal object PumpOwner;
            internal long ActionEpoch;
            internal long Completion;
            internal bool Bad;
            internal bool Peer;
            internal bool Live;
            internal int OpenSubtrees;
            /// <summary>
            /// Keyed by job reference through ReferenceComparer, so a job type that overrides
            /// Equals cannot merge two jobs into one entry.
            /// </summary>
            internal readonly Dictionary<object,Save> Saves=
                new Dictionary<object,Save>(ReferenceComparer.Instance);
            internal Wave(object session,object game,int thread,long birth)
            {
                Session=session; Game=game;
                Thread=thread; Birth=birth;
            }
        }

        internal sealed class Save
        {
            internal readonly Wave Wave;
            internal readonly object Job;
            internal readonly string Path;
            internal readonly long Born;
            internal long FailedAt;
            /// <summary>
            /// Close, Move and Normal are only ever set with |= in SaveWriterEnd and never cleared;
            /// Failed and FailedAt are set only through FailSave.
            /// </summary>
            internal bool Close,Move,Normal,Failed;
            internal object Archive;
            internal bool ZipClosed;
            internal int Producers;
            internal Save(Wave w,object job,string path,long born)
            {Wave=w;Job=job;Path=path;Born=born;}
        }

        internal sealed class Ticket
        {
            internal readonly Wave Wave;
            internal readonly long Epoch;
            internal readonly long Deadline;
            internal readonly object Physical;
            internal bool Consumed;
            internal Ticket(Wave w,object physical,long deadline)
            {
                // Captures ActionEpoch at admission; TicketCurrent compares it later, so a retire
                // or SaveBirth in between makes the ticket stale.
                Wave=w;Epoch=w.ActionEpoch;
                Physical=physical;Deadline=deadline;
            }
        }

        internal sealed class Frame
        {
            internal readonly Wave Wave;
            internal readonly object Manager;
            internal readonly object Session;
            internal readonly long Born;
            internal readonly int Thread;
            internal bool SessionNormal,ServerNormal,ClientNormal,Failed;
            internal Frame(Wave wave,object manager,object session,long born)
            {
                Wave=wave;Manager=manager;
                Session=session;Born=born;
                // Records the creating thread, which FrameNormal requires to equal the wave's
                // thread.
                Thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
        }

        internal Wave Birth(object session,object game,int thread)
        {
            lock(Fence)
            {
                // The old wave is marked Bad, so any holder of it fails Identity from then on;
                // with serial at 0, the first wave gets Birth 1.
                if(Active != null) RetireLocked(Active);
                Active=new Wave(session,game,thread,++serial);
                return Active;
            }
        }

        internal void Retire(Wave captured)
        { lock(Fence) { RetireLocked(captured); } }

        void RetireLocked(Wave captured)
        {
            if(captured == null) return;
            captured.Bad=true; captured.ActionEpoch++;
            captured.Live=false;
        }

        internal void Ingress(Wave captured,bool foreign)
        {
            // Only a foreign ingress acts. It sets Peer, which nothing clears, and retires the
            // captured wave even if it is no longer the active one.
            if(!foreign) return;
            lock(Fence)
                if(captured != null)
                {
                    captured.Peer=true;
                    RetireLocked(captured);
                }
        }

        internal bool Identity(Wave captured)
        {
            return captured != null && Active == captured &&
                   !captured.Bad && !captured.Peer;
        }

        internal bool Busy(Wave w)
        {
            // A new wave starts busy until a normal frame
            // marks it live.
            return w == null || !w.Live || w.Saves.Count != 0 || w.OpenSubtrees != 0;
        }

        /// <summary>
        /// Besides being current and idle, the wave requires the caller to be on the thread
        /// recorded at Birth.
        /// </summary>
        internal bool Pure(Wave w)
        {
            return Identity(w) && !Busy(w) &&
                Thread.CurrentThread.ManagedThreadId == w.Thread;
        }

        internal bool CompleteBirth(Wave w)
        {
            lock(Fence)
            {
                // Refused while subtrees are open; once Completion is set, frames born before this
                // point can no longer make the wave live.
                if(!Identity(w) || w.OpenSubtrees != 0) return false;
                w.Completion=++serial;
                return true;
            }
        }

        internal Frame FrameBirth(object manager,object session)
        { lock(Fence) { return new Frame(Active,manager,session,++serial); } }

        internal bool FrameNormal(Frame f,object currentManager,object currentSession)
        {
            lock(Fence)
            {
                Wave w=f.Wave;
                // For example, with Completion 12, a frame born at 11 fails the f.Born <=
                // w.Completion test, so the frame must be created after completion. The three
                // Normal flags, pump owner, manager, session and thread must all match as well.
                if(!Identity(w) || f.Failed ||
                    !f.SessionNormal || !f.ServerNormal || !f.ClientNormal ||
                    w.PumpOwner == null || f.Manager != w.PumpOwner ||
                    f.Manager != currentManager || f.Session != currentSession ||
                    w.Session != currentSession || f.Thread != w.Thread ||
                    f.Born <= w.Completion || w.OpenSubtrees != 0 ||
                    w.Saves.Count != 0 || w.Completion == 0)
                    return false;
                // Only a normal frame after completion makes
                // the wave live again.
                w.Live=true;
                return true;
            }
        }

        internal Save SaveBirth(Wave w,object job,string path)
        {
            lock(Fence)
            {
                // A stale wave, a null job, an empty path or a job that already has a save returns
                // null without changing any state.
                if(!Identity(w) || job == null || string.IsNullOrEmpty(path) ||
                    w.Saves.ContainsKey(job)) return null;

                // Invalidate outstanding tickets before the save
                // is registered.
                w.ActionEpoch++;
                // Clearing Live keeps the wave busy until the save finishes and a later frame
                // passes FrameNormal.
                w.Live=false;
                Save s=new Save(w,job,path,++serial);
                w.Saves.Add(job,s);
                return s;
            }
        }

        internal void SaveProducerEnter(Save s)
        {
            lock(Fence) { if(s != null) s.Producers++; }
        }

        internal void FailSave(Save s)
        {
            lock(Fence)
            {
                if(s == null) return;
                s.Failed=true;
                // Only the first failure is stamped, so FailedAt keeps the earliest time for
                // NewSuccessfulSaveMaySupersedeFailure to compare.
                if(s.FailedAt == 0) s.FailedAt=++serial;
            }
        }

        internal void SaveProducerLeave(Save s,Exception error)
        {
            lock(Fence)
            {
                if(s == null) return;
                // Fence is reentrant on the same thread, so FailSave's nested lock does not block.
                // A leave with no matching enter fails the save instead of pushing the count below
                // zero.
                if(error != null) FailSave(s);
                if(s.Producers == 0) FailSave(s);
                else s.Producers--;
                FinishSave(s);
            }
        }

        internal void SaveWriterEnd(Save s,bool actualClose,bool actualMove,
                                    bool actualNormal,Exception error)
        {
            lock(Fence)
            {
                if(s == null) return;
                // The flags only accumulate, so a writer may report close and move in separate
                // calls; an error or a non-normal report fails the save permanently.
                s.Close |= actualClose;
                s.Move |= actualMove;
                s.Normal |= actualNormal;
                if(error != null || !actualNormal) FailSave(s);
                FinishSave(s);
            }
        }

        void FinishSave(Save s)
        {
            Wave w=s.Wave;
            // Leaves the save registered, and the wave busy, until every condition holds; a failed
            // save is never removed here.
            if(!Identity(w) || s.Failed || !s.Close || !s.Move ||
                !s.Normal || s.Producers != 0 || w.OpenSubtrees != 0) return;
            Save cur;
            // A stale Save object, for a job whose entry was removed and registered again, must
            // not remove the newer entry.
            if(!w.Saves.TryGetValue(s.Job,out cur) || cur != s) return;
            w.Saves.Remove(s.Job);
            // Bumping Completion means a fresh frame is needed before the wave becomes live again.
            w.Completion=++serial;
        }
        /// <summary>
        /// Removes saves that failed before the successful save began,
        /// then finishes the successful save.
        /// </summary>
        internal void NewSuccessfulSaveMaySupersedeFailure(Wave w,Save succeeded)
        {
            lock(Fence)
            {
                if(!Identity(w) || succeeded == null || succeeded.Wave != w ||
                    succeeded.Failed || !succeeded.Close || !succeeded.Move ||
                    !succeeded.Normal || succeeded.Producers != 0 ||
                    w.OpenSubtrees != 0) return;
                // Example: a save born at 5 that failed at 7 is dropped when the succeeded save
                // was born at 9, but one that failed at 10 stays.
                List<object> old=new List<object>();
                foreach(KeyValuePair<object,Save> it in w.Saves)
                    if(it.Value.Failed && it.Value.FailedAt > 0 &&
                        succeeded.Born > it.Value.FailedAt) old.Add(it.Key);
                foreach(object key in old) w.Saves.Remove(key);
                FinishSave(succeeded);
            }
        }

        internal Ticket Admit(object physical,long deadline)
        {
            lock(Fence)
                return Pure(Active) ? new Ticket(Active,physical,deadline) : null;
        }

        internal bool TicketCurrent(Ticket t,object physical)
        {
            // Physical is compared by reference; Deadline is in Stopwatch ticks, and the check
            // passes up to and including that tick.
            return t != null && Pure(t.Wave) && t.Epoch == t.Wave.ActionEpoch &&
                t.Physical == physical && Stopwatch.GetTimestamp() <= t.Deadline;
        }
    }

    internal sealed class ReferenceComparer: IEqualityComparer<object>
    {
        internal static readonly ReferenceComparer Instance=
            new ReferenceComparer();
        /// <summary>
        /// For object operands, == is reference equality, and RuntimeHelpers.GetHashCode ignores
        /// any GetHashCode override, so the two agree.
        /// </summary>
        public bool Equals(object a,object b) { return a == b; }
        public int GetHashCode(object a)
        { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a); }
    }
}
