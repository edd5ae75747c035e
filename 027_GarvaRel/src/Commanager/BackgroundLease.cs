/*
 * Holds at most one editor's setter lease, kept as a Token that pairs the bridge with its
 * admission ticket. Acquire reserves the slot through the bridge's guarded commit and reads the
 * setting; when the setting is false, it writes true and reads it back. Tick then polls the
 * setting, revokes the lease on lost thread, runtime, ticket or clock order, and calls Release to
 * write false back. Acquire, Tick and the checks lock the shared gate. That lock is reentrant on
 * one thread, so the busy flag is what refuses nested calls made from inside read, write or
 * validateWorld.
 */
using System;
using GarvaRel.Modules;

namespace GarvaRel.Commanager
{
    // One editor's setter lease. The baseline write happens only from its
    // mainthread HELLO and is never retried. A true baseline is only observed;
    // a false baseline is set, confirmed by readback, and restored on release.
    // A failed or unconfirmed write leaves a revoked Pending lease with a
    // redacted failure text.
    internal sealed class BackgroundLease {
        private sealed class Token {
            internal readonly EngineBridge Bridge;
            internal readonly AdmissionTicket Ticket;
            internal bool Revoked;
            internal bool BaselineKnown, Baseline, Attempted, Confirmed, RestoreAttempted, Uncertain;
            /// <summary>
            /// Last detects a clock going backwards; NextRead is when Tick next reads the setting.
            /// </summary>
            internal long Last, NextRead;
            internal Token(EngineBridge bridge, AdmissionTicket ticket){Bridge=bridge;Ticket=ticket;}
        }
        private readonly object gate;
        private readonly Func<bool> onThread, runtimeCurrent;
        private readonly Func<bool> read;
        private readonly Action<bool> write;
        private readonly Func<long> clock;
        private readonly long frequency;
        private Token current;
        /// <summary>
        /// failurePending and failureToken carry one Fault report until the next Tick on the thread
        /// consumes it.
        /// </summary>
        private bool busy, failurePending;
        private Token failureToken;
        internal string Failure { get; private set; }
        internal bool Pending { get { lock(gate) return current != null && current.Revoked; } }
        // True while a confirmed setter write is held and not revoked.
        internal bool Owned { get { lock(gate) return current != null && !current.Revoked && current.Confirmed && !current.Baseline; } }
        internal BackgroundLease(object gate, Func<bool> onThread, Func<bool> runtimeCurrent, Func<bool> read,
                                 Action<bool> write, Func<long> clock, long frequency){
            if(gate==null || onThread==null || runtimeCurrent==null || read==null || write==null ||
               clock==null || frequency<=0L)throw new ArgumentException("Background lease dependencies.");
            this.gate=gate;
            this.onThread=onThread;
            this.runtimeCurrent=runtimeCurrent;
            this.read=read;
            this.write=write;
            this.clock=clock;
            this.frequency=frequency;
        }
        /// <summary>
        /// Ownership check repeated around each external call: same token, right thread, current
        /// runtime.
        /// </summary>
        private bool Same(Token token){
            return ReferenceEquals(current, token) &&
                   onThread() && runtimeCurrent();
        }
        private bool Admission(Token token){
            return Same(token) && !token.Revoked && token.Bridge.IsBackgroundAdmissionCurrent(token.Ticket);
        }
        private void Demand(Token token){
            if(!Admission(token))throw new InvalidOperationException("Background HELLO ownership expired or revoked.");
        }
        /// <summary>
        /// A lease with no confirmed write that is not uncertain is dropped at once; a confirmed or
        /// uncertain one stays current, so Pending stays true.
        /// </summary>
        private void Fault(Token token, string text, bool uncertain) {
            Failure=text;failurePending=true;failureToken=token;
            token.Revoked=true; token.Uncertain=uncertain;
            if(!uncertain&&!token.Confirmed&&ReferenceEquals(current,token))current=null;
        }
        // Read-only check that the HELLO baseline is known and settled.
        internal bool IsHelloConfirmed(AdmissionTicket ticket) {
            // Settled means no step is running, the lease is live and certain, and either the
            // baseline was true or the write was confirmed.
            lock(gate) return current!=null && ReferenceEquals(current.Ticket,ticket)&&!busy&&
                              !current.Revoked&&!current.Uncertain&&current.BaselineKnown&&
                              (current.Baseline||current.Confirmed)&&Same(current);
        }

        // Marks this bridge's lease as revoked; no setting is touched here.
        internal void Revoke(EngineBridge bridge) {
            lock(gate) if(current!=null&&ReferenceEquals(current.Bridge,bridge))current.Revoked=true;
        }

        // Marks the lease held for a rejected HELLO ticket as revoked.
        internal void RejectHello(AdmissionTicket ticket) {
            lock(gate) if(current!=null&&ReferenceEquals(current.Ticket,ticket))current.Revoked=true;
        }

        // Performs the single baseline write. A true baseline is only observed;
        // a false one is set and confirmed by readback. A failure after an
        // unconfirmed write keeps the lease as an uncertain Pending one.
        internal void Acquire(EngineBridge bridge, AdmissionTicket ticket, Action validateWorld) {
            Token token;
            lock(gate) {
                if(!onThread()||!runtimeCurrent()||bridge==null||ticket==null||validateWorld==null||busy||current!=null)throw new InvalidOperationException("Background cleanup pending or invalid mainthread HELLO.");
                token=new Token(bridge,ticket);
                // current and busy are set only inside the callback given to TryCommitGuarded; a
                // false result throws before any read or write.
                if(!bridge.TryCommitGuarded(ticket,()=>{
                    if(busy||current!=null)throw new InvalidOperationException("Background reservation changed.");
                    current=token;busy=true;
                }))throw new InvalidOperationException("Background HELLO ticket already consumed or expired.");
                try {
                    validateWorld(); Demand(token);
                    // The baseline is recorded before any write, and world and admission are
                    // rechecked after the read so that a change stops the write.
                    bool value=read(); token.BaselineKnown=true; token.Baseline=value; validateWorld(); Demand(token);
                    if(!value) {
                        // Attempted is set before write so that a throw from write or readback
                        // makes Fault mark the lease uncertain instead of dropping it.
                        token.Attempted=true; write(true);
                        if(!Same(token))throw new InvalidOperationException("Runtime changed during background setter.");
                        if(!read())throw new InvalidOperationException("Background setter was not confirmed.");
                        token.Confirmed=true; validateWorld(); Demand(token);
                    }
                    long now=clock(); Demand(token); token.Last=now;
                    // Example with frequency 1000: a clock of 5000 schedules the first readback at
                    // 5250.
                    token.NextRead=now+frequency/4L;
                } catch { Fault(token,"Background HELLO failed; no automatic setting retry.",token.Attempted&&!token.Confirmed);
                    throw; }
                finally { busy=false; }
            }
        }
        /// <summary>
        /// Returns false only when a Fault recorded since the previous on-thread Tick, this one
        /// included, left its token current; the report is cleared afterwards, so each failure is
        /// signalled at most once.
        /// </summary>
        internal bool Tick() {
            lock(gate) {
                if(!onThread())return true;
                Token token=current;
                // Uncertain tokens are never polled or released here, and a running step defers
                // this Tick.
                if(token!=null&&!busy&&!token.Uncertain) {
                    if(!runtimeCurrent())token.Revoked=true;
                    if(!token.Revoked&&!token.Bridge.IsBackgroundConnectionCurrent(token.Ticket))token.Revoked=true;
                    if(token.Revoked) Release(token);
                    else {
                        long now=clock();
                        // A clock moving backwards counts as lost ownership and releases the
                        // lease.
                        if(now<token.Last){ token.Revoked=true;Release(token); }
                        else {
                            token.Last=now;
                            if(now>=token.NextRead) {
                                busy=true;
                                try {
                                    bool value=read();
                                    // A false reading drops the lease with nothing to restore; a
                                    // true one schedules the next check frequency/4 later.
                                    if(!Same(token)||token.Revoked||!token.Bridge.IsBackgroundConnectionCurrent(token.Ticket)){ token.Revoked=true; }
                                    else if(!value){ token.Revoked=true; current=null; }
                                    else token.NextRead=now+frequency/4L;
                                } catch { Fault(token,"Background observation failed; setting outcome unknown.",true); }
                                finally { busy=false; }
                                // A lease revoked during the read is released now unless Fault
                                // made it uncertain.
                                if(ReferenceEquals(current,token)&&token.Revoked&&!token.Uncertain) Release(token);
                            }
                        }
                    }
                }
                bool staleCleanup = failurePending && ReferenceEquals(current,failureToken);
                failurePending=false; failureToken=null;
                return !staleCleanup;
            }
        }

        private void Release(Token token)
        {
            // Unmet conditions return without change, leaving the revoked token for a later Tick
            // to release.
            if(!ReferenceEquals(current,token)||busy||token.Uncertain||!onThread()||!runtimeCurrent())return;
            // There is nothing to restore when no write happened, the setting started true, or the
            // write was never confirmed.
            if(!token.Attempted||token.Baseline||!token.Confirmed){current=null;return;}
            busy=true;
            try{
                bool value=read();
                if(!Same(token))throw new InvalidOperationException("Background release owner changed.");
                if(!value){current=null;return;}
                // RestoreAttempted limits the restoring write to one per token, and ownership is
                // rechecked after both the write and the false readback.
                if(token.RestoreAttempted)throw new InvalidOperationException("Background release already attempted.");
                token.RestoreAttempted=true;
                write(false);
                if(!Same(token))throw new InvalidOperationException("Runtime changed during background release.");
                if(read())throw new InvalidOperationException("Background release was not confirmed.");
                if(!Same(token))throw new InvalidOperationException("Background release owner changed after readback.");
                current=null;return;
            }catch{
                // Any failure keeps the token current as uncertain; nothing in this class clears
                // such a token, so Acquire refuses from then on.
                Fault(token,"Background release uncertain; no automatic cleanup retry.",true);
                return;
            }finally{busy=false;}
        }
    }
}
