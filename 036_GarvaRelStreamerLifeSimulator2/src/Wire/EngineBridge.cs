/*
 * Runs a named-pipe server on a background thread that reads newline-terminated requests from one
 * client at a time, queues them, and waits while whoever calls Pump executes them and fills in the
 * reply. Each accepted connection gets a new session generation. The queue, the connection record
 * and the epoch counters are shared between that thread and Pump; whenever both locks are taken,
 * effectGate is taken before lifecycleGate. Pump probes the play mode before and after execution
 * and refuses work outside single player, stopping effects on the way. With guarded admission,
 * each request carries an AdmissionTicket that must still match the live connection, generation
 * and epochs, and saves bump an action epoch that invalidates older mutation tickets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GarvaRel.StreamerLifeSimulator2.Access;
using Newtonsoft.Json;

namespace GarvaRel.StreamerLifeSimulator2.Wire
{
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// One-shot reply slot: the pipe thread blocks in Wait while Pump fills it; only the first
        /// TrySetResult counts and later calls are ignored.
        /// </summary>
        sealed class Completion
        {
            bool completed; readonly object gate = new object();
            public Reply Result;
            public bool Wait(int milliseconds)
            {
                // Deadline in Stopwatch ticks; for example, 2500 ms with a frequency of 10,000,000
                // gives 25,000,000 ticks past now.
                long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * milliseconds / 1000L;
                lock (gate)
                {
                    while (!completed)
                    {
                        long remaining = deadline - Stopwatch.GetTimestamp();
                        if (remaining <= 0) return false;
                        // Each wait is capped by the remaining time converted back to
                        // milliseconds, and is at least 1 ms so a sub-millisecond remainder does
                        // not spin; the loop rechecks completed after every wakeup.
                        Monitor.Wait(gate, Math.Max(1, (int)Math.Min(milliseconds, remaining * 1000 / Stopwatch.Frequency)));
                    }
                    return true;
                }
            }
            public void TrySetResult(Reply reply)
            {
                // Result is stored before completed is set, all under the gate, so a waiter that
                // sees completed also sees the reply.
                lock (gate) { if (completed) return; Result = reply; completed = true; Monitor.PulseAll(gate); }
            }
        }
        /// <summary>
        /// Bounded FIFO shared by the pipe thread and Pump; it holds at most 8 items, and a full
        /// queue throws IOException, which drops the client's connection in Serve.
        /// </summary>
        sealed class WorkQueue
        {
            readonly Queue<Work> items = new Queue<Work>();
            public bool HasWork { get { lock (items) return items.Count != 0; } }
            public void Enqueue(Work work)
            {
                lock (items) { if (items.Count >= 8) throw new IOException("Request queue full"); items.Enqueue(work); }
            }
            public bool TryDequeue(out Work work)
            {
                lock (items) { if (items.Count == 0) { work = null; return false; } work = items.Dequeue(); return true; }
            }
        }
        /// <summary>
        /// The deadline is fixed when the Work is constructed, two seconds ahead, and the ticket
        /// built in Serve reuses the same value.
        /// </summary>
        sealed class Work
        {
            public Request Request; public Reply Reply; public int Generation;
            public readonly Completion Done = new Completion();
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2L; public AdmissionTicket Ticket;
        }
        /// <summary>
        /// Birth comes from the increasing nextBirth counter and Epoch from admissionEpoch at
        /// creation; Generation is set only once a client has connected, and Revoked is set only by
        /// RetireLocked.
        /// </summary>
        sealed class Connection
        {
            public NativePipeStream Server; public long Birth; public long Epoch; public int Generation; public bool Revoked;
        }
        /// <summary>
        /// Exceptions from the diagnostic callback are swallowed so tracing can never break the
        /// pipe loop or Pump.
        /// </summary>
        void Trace(string message) { try { if (diagnostic != null) diagnostic(message); } catch { } }
        public int SessionGeneration { get { return generation; } }
        public long AdmissionEpoch { get { lock (lifecycleGate) return admissionEpoch; } }
        /// <summary>
        /// Without guarded admission, readiness depends only on the bridge not being disposed.
        /// </summary>
        public bool AdmissionReady { get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); } }
        readonly string game; readonly Func<Request, Reply> execute; readonly Action stop; readonly Func<PlayMode> probeMode; readonly Action<string> diagnostic;
        readonly WorkQueue queue = new WorkQueue(); readonly string name;
        /// <summary>
        /// readySignal is what Serve waits on before creating each pipe instance; connection is the
        /// single live client record or null.
        /// </summary>
        readonly object lifecycleGate = new object(), effectGate; readonly bool guardedAdmission; readonly ManualResetEvent readySignal; Connection connection;
        /// <summary>
        /// nextBirth, admissionEpoch and workSerial are changed only while both locks are held.
        /// </summary>
        long nextBirth, admissionEpoch, workSerial; bool suspended;
        /// <summary>
        /// The token and SID imports are used only by CreateServer to build the pipe's security
        /// descriptor.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "OpenProcessToken", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", EntryPoint = "GetTokenInformation", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        /// <summary>
        /// Sequential layout for the Win32 SECURITY_ATTRIBUTES record; Inherit stays 0, so the pipe
        /// handle is not inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32", EntryPoint = "CloseHandle")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", EntryPoint = "CancelIoEx", SetLastError = true)] static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32", EntryPoint = "LocalFree")] static extern IntPtr LocalFree(IntPtr handle);
        /// <summary>
        /// Under guarded admission the bridge starts suspended, so Serve blocks on readySignal
        /// until TryMarkReady opens it. The pipe name includes the process id, giving each process
        /// its own pipe, and the thread starts only after every field is set.
        /// </summary>
        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic = null, bool guardedAdmission = false, object effectGate = null)
        {
            this.game = game; this.execute = execute; this.stop = stop;
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic; this.guardedAdmission = guardedAdmission; this.effectGate = effectGate ?? new object();
            suspended = guardedAdmission;
            readySignal = new ManualResetEvent(!suspended);
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id.ToString();
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
        }
        /// <summary>
        /// A generation recorded in blockedGeneration stays blocked for its whole lifetime.
        /// NeedsPump reports queued work, a pending cleanup, or more than 3 seconds since the last
        /// successful reply, so a caller can skip Pump otherwise.
        /// </summary>
        int blockedGeneration = -1; PlayMode blockedMode = PlayMode.Unknown; public bool NeedsPump
        {
            get { return queue.HasWork || cleanup != 0 || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3 * Stopwatch.Frequency); }
        }
        public void Pump()
        {
            // The mode is probed once before draining. Leaving single player calls stop only on
            // the transition (wasAllowed), blocks the current session and drops its handshake.
            PlayMode mode = OfflinePolicy.Probe(probeMode);
            if (mode != PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop();
                wasAllowed = false;
                blockedGeneration = generation;
                blockedMode = mode;
                handshakeGeneration = 0;
                lastActivity = 0;
            }
            else wasAllowed = true;
            // cleanup is set by RetireLocked; together with the 3-second idle check it triggers a
            // single stop, and clearing lastActivity keeps the idle stop from repeating.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3 * Stopwatch.Frequency)) { stop(); lastActivity = 0; }
            // At most 8 items are handled per call, which matches the queue's capacity.
            for (int i = 0; i < 8 && queue.TryDequeue(out Work work); i++) { Trace("pump-work");
                try {
                    // Work from an older session or past its two-second deadline fails here; the
                    // catch below turns this into an error reply.
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = OfflinePolicy.Probe(probeMode);
                    // A stop request skips the mode, handshake and ticket checks, so effects can
                    // always be halted; continue still runs the finally and releases the waiter.
                    if (work.Request.Type == "stop") { stop(); work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) }; continue; }
                    // A session blocked once stays blocked even if the mode returns to single
                    // player; blockedMode is reported in that case.
                    if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                    {
                        stop(); blockedGeneration = work.Generation;
                        throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode, "");
                    }
                    // Both locks are held across the admission checks; for a guarded toggle-off,
                    // execution itself also runs under them, so no retirement can interleave.
                    lock (effectGate)
                    {
                    lock (lifecycleGate)
                    {
                        // This path uses SessionCurrentLocked rather than CurrentLocked, so a
                        // running save or a changed action epoch does not block switching
                        // something off.
                        if (guardedAdmission && Plugin.IsKnownToggleOff(work.Request))
                        {
                            if (!SessionCurrentLocked(work.Ticket, true) || !work.Ticket.Mutation || work.Ticket.Consumed || Stopwatch.GetTimestamp() > work.Ticket.Deadline || Stopwatch.GetTimestamp() > work.Deadline) throw new IOException("off_provenance_expired");
                            // The ticket is marked consumed before execute, so a second use of the
                            // same ticket fails the Consumed check.
                            work.Ticket.Consumed = true;
                            work.Request.AcceptedGeneration = work.Generation;
                            work.Request.AcceptedTicket = work.Ticket;
                            work.Reply = execute(work.Request);
                            // The mode is checked again after execution; any exception thrown here
                            // makes the catch replace the reply that execute built.
                            OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                            if (!SessionCurrentLocked(work.Ticket, true) || Stopwatch.GetTimestamp() > work.Deadline) throw new IOException("off_reply_retired");
                            work.Reply.Game = game; work.Reply.Protocol = 2; work.Reply.OfflinePolicyVersion = 1; work.Reply.Mode = "singleplayer";
                            if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                            continue;
                        }
                        // Mutation tickets are rejected while a save is running, or if any save
                        // began after the ticket was issued.
                        if (work.Ticket != null && work.Ticket.Mutation && (actionBusy || work.Ticket.ActionEpoch != actionEpoch)) throw new SaveBusyException();
                        // Generation and deadline are checked again under the lock because the
                        // connection may have been retired since the first check.
                        if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline || (guardedAdmission && !CurrentLocked(work.Ticket, false)))
                            throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                        // hello must name this game and protocol 2 and marks the generation as
                        // handshaken; any other request before that is refused.
                        if (work.Request.Type == "hello")
                        {
                            if (work.Request.Game != game || work.Request.Protocol != 2) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                            handshakeGeneration = work.Generation;
                        }
                        else if (handshakeGeneration != work.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                        // The accepted generation and ticket are stamped on the request before
                        // execute, which runs outside the locks.
                        work.Request.AcceptedGeneration = work.Generation;
                        work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                    }}
                    // Because execute runs unlocked, a retirement can happen during it; the check
                    // below covers that for successful guarded replies.
                    work.Reply = execute(work.Request);
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    // Failed replies pass through unchanged, but an Ok result whose ticket went
                    // stale becomes an error that tells the client not to retry automatically.
                    if (guardedAdmission && work.Reply.Ok && (!IsAdmissionCurrent(work.Ticket) || Stopwatch.GetTimestamp() > work.Deadline)) throw new IOException("Anfrage ist nicht mehr sicher bestätigt; nicht automatisch wiederholen.");
                    work.Reply.Game = game; work.Reply.Protocol = 2; work.Reply.OfflinePolicyVersion = 1; work.Reply.Mode = "singleplayer";
                    if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (TerminalPartial ex) { work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(OfflinePolicy.Probe(probeMode)), ErrorCode = "terminal_partial", Error = ex.Message }; }
                catch (SaveBusyException ex) { work.Reply = new Reply { Ok = false, Game = game, Mode = "singleplayer", ErrorCode = "save_busy", Error = ex.Message }; }
                catch (OfflineOnlyException ex)
                {
                    // Blocks the session, drops its handshake and stops effects; the Loading mode
                    // gets its own error code and message.
                    blockedGeneration = work.Generation; blockedMode = ex.Mode; handshakeGeneration = 0; stop();
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(ex.Mode), ErrorCode = ex.Mode == PlayMode.Loading ? "loading" : "offline_only", Error = ex.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : ex.Message };
                }
                catch (Exception ex) {
                    // Other failures block the session only when the mode is no longer single
                    // player; in single player the error code is left empty.
                    PlayMode wireMode = OfflinePolicy.Probe(probeMode);
                    if (wireMode != PlayMode.SinglePlayer) { stop(); blockedGeneration = work.Generation; blockedMode = wireMode; handshakeGeneration = 0; }
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(wireMode), ErrorCode = wireMode == PlayMode.SinglePlayer ? "" : "offline_only", Error = ex.Message }; }
                finally { work.Done.TrySetResult(work.Reply); }
            }
        }
        /// <summary>
        /// Adds the save rules to the session check: a mutation ticket also needs no running save
        /// and an unchanged action epoch.
        /// </summary>
        bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            return SessionCurrentLocked(ticket, authenticated) && (!ticket.Mutation || (!actionBusy && ticket.ActionEpoch == actionEpoch));
        }
        /// <summary>
        /// Caller holds lifecycleGate. The ticket must belong to this bridge and to the live,
        /// unrevoked connection with the same birth, and its generation and epochs must equal the
        /// current ones. Every RetireLocked increments generation and admissionEpoch, so it
        /// invalidates all earlier tickets. authenticated also requires a hello in that generation,
        /// and the result is always false without guarded admission.
        /// </summary>
        bool SessionCurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            return guardedAdmission && !disposed && !suspended && ticket != null && ticket.Owner != null && ticket.Owner == this && connection != null && !connection.Revoked && ticket.Connection == connection && ticket.ConnectionBirth == connection.Birth && ticket.Generation > 0 && ticket.Generation == generation && ticket.Generation == connection.Generation && ticket.BirthEpoch == connection.Epoch && ticket.BirthEpoch == admissionEpoch && ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0 && (!authenticated || handshakeGeneration == ticket.Generation);
        }
        /// <summary>
        /// Any type other than hello, read or stop, including an unrecognised one, counts as a
        /// mutation.
        /// </summary>
        static bool IsMutation(Request request) { return request.Type != "hello" && request.Type != "read" && request.Type != "stop"; }
        /// <summary>
        /// Incrementing actionEpoch invalidates every mutation ticket issued earlier; while
        /// actionBusy is set, Serve answers through BusyRead (when set) instead of queueing.
        /// </summary>
        public void BeginOrdinarySave() { lock (effectGate) lock (lifecycleGate) { actionBusy = true; actionEpoch++; } }
        /// <summary>
        /// The epoch is not rolled back, so tickets from before the save stay invalid afterwards.
        /// </summary>
        public void EndOrdinarySave() { lock (effectGate) lock (lifecycleGate) actionBusy = false; }
        /// <summary>
        /// Issues a fresh ticket only when the confirmed consumed mutation came from
        /// saveOriginEpoch and exactly one save has begun and finished since. For example, a ticket
        /// at epoch 4, Begin making it 5, and End clearing busy yields a lease at epoch 5 with a
        /// two-second deadline; otherwise null is returned.
        /// </summary>
        internal AdmissionTicket RenewOrdinarySaveLease(AdmissionTicket confirmed, long saveOriginEpoch)
        {
            lock (effectGate) lock (lifecycleGate) { if (actionBusy || !SessionCurrentLocked(confirmed, true) || !confirmed.Mutation || !confirmed.Consumed || confirmed.ActionEpoch != saveOriginEpoch || actionEpoch != saveOriginEpoch + 1) return null;
                // The lease is created already consumed, so TryCommitGuarded always refuses it.
                var lease = new AdmissionTicket(this, connection, generation, connection.Birth, connection.Epoch, admissionEpoch, ++workSerial, Stopwatch.GetTimestamp() + 2 * Stopwatch.Frequency, true, actionEpoch) { Consumed = true };
                return lease; }
        }
        internal bool IsSaveLeaseBound(AdmissionTicket confirmed, long saveOriginEpoch)
        {
            // Same binding test as RenewOrdinarySaveLease, but it does not look at actionBusy, so
            // it is also true while the save is still running.
            lock (lifecycleGate) return SessionCurrentLocked(confirmed, true) && confirmed.Mutation && confirmed.Consumed && confirmed.ActionEpoch == saveOriginEpoch && actionEpoch == saveOriginEpoch + 1;
        }
        public long CurrentActionEpoch { get { lock (lifecycleGate) return actionEpoch; } }
        public bool IsAdmissionCurrent(AdmissionTicket ticket) { lock (lifecycleGate) return CurrentLocked(ticket, true); }
        /// <summary>
        /// Same as IsAdmissionCurrent, but it also requires that the ticket's deadline has not
        /// passed.
        /// </summary>
        public bool IsActionCurrent(AdmissionTicket ticket)
        { lock (lifecycleGate) return CurrentLocked(ticket, true) && Stopwatch.GetTimestamp() <= ticket.Deadline; }
        /// <summary>
        /// Runs commit under both locks at most once per ticket and returns false for a stale,
        /// consumed or expired ticket; if commit throws, the ticket stays consumed.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, System.Action commit)
        {
            if (commit == null) throw new System.ArgumentNullException("commit");
            lock (effectGate) lock (lifecycleGate)
            {
                if (!CurrentLocked(ticket, true) || ticket.Consumed || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true; commit(); return true;
            }
        }
        /// <summary>
        /// Caller holds both locks. It advances generation and admissionEpoch, fails all queued
        /// work, clears the handshake and asks Pump to stop effects, then revokes the connection
        /// and returns its stream so the caller can cancel it after releasing the locks.
        /// </summary>
        NativePipeStream RetireLocked()
        {
            // Work that Pump has already dequeued is not reached here; its own generation and
            // ticket checks handle it.
            generation++; admissionEpoch++; Work stale; while (queue.TryDequeue(out stale)) stale.Done.TrySetResult(new Reply { Ok = false, Game = game, Mode = "loading", ErrorCode = "loading", Error = "Session retired; action discarded." }); handshakeGeneration = 0; Interlocked.Exchange(ref cleanup, 1);
            Connection retired = connection; connection = null; if (retired == null) return null;
            retired.Revoked = true;
            return retired.Server;
        }
        /// <summary>
        /// Cancellation is done after both locks are released.
        /// </summary>
        public void InvalidateSession() { NativePipeStream retired; lock (effectGate) lock (lifecycleGate) retired = RetireLocked(); CancelRetired(retired); }
        /// <summary>
        /// Throws unless guarded admission is on; once disposed, it returns the epoch without
        /// suspending. Otherwise it closes readySignal so Serve creates no new pipe, retires the
        /// connection, runs managedDisarm under the locks, and returns the epoch that TryMarkReady
        /// expects.
        /// </summary>
        public long SuspendUntilReady(System.Action managedDisarm = null)
        {
            NativePipeStream retired = null;
            try { lock (effectGate) lock (lifecycleGate)
            {
                if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
                if (disposed) return admissionEpoch;
                suspended = true; readySignal.Reset();
                retired = RetireLocked();
                if (managedDisarm != null) managedDisarm();
                return admissionEpoch;
            } }
            finally { CancelRetired(retired); }
        }
        /// <summary>
        /// Succeeds only if no retirement happened since the suspend: for example, a suspend that
        /// returned epoch 7 matches here, and this retirement moves it to 8. Any InvalidateSession
        /// in between makes the epochs differ and returns false.
        /// </summary>
        public bool TryMarkReady(long expectedEpoch)
        {
            NativePipeStream retired;
            lock (effectGate) lock (lifecycleGate)
            {
                if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
                retired = RetireLocked(); suspended = false; readySignal.Set();
            }
            CancelRetired(retired); return true;
        }
        /// <summary>
        /// On a thread-pool thread, calls TryCancel every 100 ms, up to 30 times (about three
        /// seconds), until it reports nothing left to cancel; a stream that is already disposed
        /// ends the loop quietly.
        /// </summary>
        void CancelRetired(NativePipeStream retired)
        {
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    bool cancelled;
                    try { cancelled = retired.TryCancel(); }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception ex) { Trace("pipe-cancel-error: " + ex.GetType().Name); return; }
                    if (!cancelled) return;
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }
        /// <summary>
        /// Setting readySignal wakes Serve so it can see disposed and exit; stop is called last,
        /// outside the locks.
        /// </summary>
        public void Dispose()
        {
            NativePipeStream retired; lock (effectGate) lock (lifecycleGate) { disposed = true; retired = RetireLocked(); readySignal.Set(); }
            CancelRetired(retired);
            stop();
        }
        /// <summary>
        /// Serves one pipe instance at a time: wait for ready, create the pipe and register it,
        /// wait for a client, assign a session generation, then answer lines until the session
        /// ends. Any exception is traced and followed by a 200 ms pause, and the finally retires
        /// the connection only if it is still the current one.
        /// </summary>
        void Serve()
        {
            while (!disposed)
            {
                Connection owned = null;
                try
                {
                    Trace("before-ready-wait"); readySignal.WaitOne();
                    if (disposed) break;
                    using (NativePipeStream server = CreateServer(name))
                    {
                    int session; lock (effectGate) lock (lifecycleGate)
                    {
                        // continue leaves the using block, which disposes the pipe; owned is still
                        // null, so the finally retires nothing.
                        if (disposed || (guardedAdmission && suspended)) { continue; }
                        owned = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch };
                        connection = owned;
                    }
                    Trace("pipe-created");
                    server.WaitForConnection();
                    Trace("pipe-connected");
                    lock (effectGate) lock (lifecycleGate)
                    {
                        // Checked again because a retirement or suspend may have happened while
                        // blocked waiting for a client.
                        if (disposed || connection != owned || owned.Revoked || (guardedAdmission && (suspended || owned.Epoch != admissionEpoch))) { continue; }
                        // The session number is the new generation, so every ticket and queued
                        // item from an earlier session is stale.
                        session = ++generation; owned.Generation = session;
                    }
                    using (StreamReader reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096))
                    using (StreamWriter writer = new StreamWriter(server, new UTF8Encoding(false), 4096) { AutoFlush = true })
                    {
                        // The loop ends on disposal, on any retirement (which changes generation),
                        // or when the client disconnects.
                        while (!disposed && session == generation && server.IsConnected)
                        {
                            StringBuilder line = new StringBuilder(); int c;
                            // Reads up to a newline; a line longer than 4096 characters throws and
                            // drops the connection, and end of stream discards a partial line.
                            while ((c = reader.Read()) >= 0 && c != '\n') { if (line.Length >= 4096) throw new IOException("Request too large"); line.Append((char)c); }
                            if (c < 0) break;
                            Request request = WireCodec.Read(line.ToString()); Trace("request-decoded");
                            Work work = null; Reply busyReply = null;
                            lock (effectGate) lock (lifecycleGate)
                            {
                                // break leaves the read loop; the finally then retires the
                                // connection if it is still current.
                                if (disposed || connection != owned || owned.Revoked || session != generation || (guardedAdmission && (suspended || owned.Epoch != admissionEpoch))) break;
                                // During a save with BusyRead set, requests are answered at once
                                // on this thread without Pump, repeating the hello checks;
                                // mutations other than toggle-off are rejected, and a failed check
                                // throws, which drops the connection.
                                if (actionBusy && BusyRead != null)
                                {
                                    if (request.Type == "hello") { if (request.Game != game || request.Protocol != 2) throw new IOException("protocol"); handshakeGeneration = session; }
                                    else if (handshakeGeneration != session) throw new IOException("hello_required");
                                    if (request.Type == "hello" || request.Type == "read") busyReply = BusyRead();
                                    else if (request.Type == "stop") { stop(); busyReply = BusyRead(); }
                                    else if (request.Type == "toggle" && !request.Enabled && BusyToggleOff != null) { BusyToggleOff(request); busyReply = BusyRead(); }
                                    else busyReply = new Reply { Ok = false, Game = game, Mode = "singleplayer", ErrorCode = "save_busy", Error = "Action discarded during save/source completion." };
                                }
                                else
                                {
                                    work = new Work
                                    {
                                        Request = request,
                                        Generation = session
                                    };
                                    // The ticket captures the connection identity, the epochs, a
                                    // fresh serial, the work deadline, whether the request
                                    // mutates, and the current action epoch.
                                    work.Ticket = new AdmissionTicket(this, owned, session, owned.Birth, owned.Epoch, admissionEpoch, ++workSerial, work.Deadline, IsMutation(request), actionEpoch);
                                    queue.Enqueue(work);
                                }
                            }
                            // Busy replies are written without queueing; Ok ones can refresh the
                            // idle timer.
                            if (busyReply != null) { NoteBusyReplyActivity(owned, session, busyReply); writer.WriteLine(WireCodec.Write(busyReply)); Trace("busy-reply-written"); continue; }
                            Trace("work-enqueued");
                            // 2500 ms is longer than the two-second work deadline, so Pump
                            // normally replies with an expiry first; a real timeout drops the
                            // connection.
                            if (!work.Done.Wait(2500)) throw new IOException("Game update timeout");
                            writer.WriteLine(WireCodec.Write(work.Done.Result)); Trace("reply-written");
                        }
                    }
                    }
                }
                catch (Exception ex)
                {
                    Trace("pipe-error: " + ex.GetType().Name + ": " + ex.Message);
                    if (!disposed) Thread.Sleep(200);
                }
                finally { lock (effectGate) lock (lifecycleGate) { if (owned != null && connection == owned) RetireLocked(); } }
            }
            Trace("pipe-worker-stopped");
        }
        /// <summary>
        /// Refreshes lastActivity only for an Ok single-player busy reply on the current handshaken
        /// session, which keeps Pump's 3-second idle stop from firing during a save.
        /// </summary>
        void NoteBusyReplyActivity(Connection owned, int session, Reply reply)
        {
            lock (effectGate) lock (lifecycleGate)
            {
                if (!disposed && actionBusy && reply != null && reply.Ok && reply.Game == game && reply.Mode == "singleplayer" && reply.Protocol == 2 && reply.OfflinePolicyVersion == 1 && owned != null && connection == owned && !owned.Revoked && session > 0 && session == generation && session == owned.Generation && handshakeGeneration == session && owned.Epoch == admissionEpoch && !suspended) lastActivity = Stopwatch.GetTimestamp();
            }
        }
        /// <summary>
        /// These are read without locks by the pipe thread and by Pump or NeedsPump; cleanup is set
        /// and cleared with Interlocked.
        /// </summary>
        bool wasAllowed; volatile int handshakeGeneration; volatile bool disposed; volatile int generation, cleanup;
        /// <summary>
        /// When BusyRead is null, requests are queued even during a save, and mutation tickets then
        /// fail in Pump with save_busy.
        /// </summary>
        internal Func<Reply> BusyRead; internal Action<Request> BusyToggleOff;
        long actionEpoch; bool actionBusy; long lastActivity;
        /// <summary>
        /// Native token, SID and descriptor allocations are released in the finally whether or not
        /// the pipe is created.
        /// </summary>
        static NativePipeStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, user = IntPtr.Zero, sid = IntPtr.Zero, security = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), 8, out token)) throw new System.ComponentModel.Win32Exception();
                // The first query only reports the needed size, which must lie between the pointer
                // size and 64 KiB; the SID is taken from the first pointer in the returned buffer.
                int needed; GetTokenInformation(token, 1, IntPtr.Zero, 0, out needed); if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token"); user = Marshal.AllocHGlobal(needed); if (!GetTokenInformation(token, 1, user, needed, out needed) || !ConvertSidToStringSid(Marshal.ReadIntPtr(user), out sid)) throw new System.ComponentModel.Win32Exception();
                // SDDL for a protected DACL with a single allow-all entry for that SID.
                string descriptor = "D:P(A;;GA;;;" + Marshal.PtrToStringUni(sid) + ")"; uint descriptorSize; if (!ConvertStringSecurityDescriptorToSecurityDescriptor(descriptor, 1, out security, out descriptorSize)) throw new System.ComponentModel.Win32Exception();
                SecurityAttributes attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = security };
                // One instance with 4096-byte buffers, so a second server instance cannot be
                // created under the same name.
                IntPtr handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, 0x80003, 0x8, 1, 4096, 4096, 0, ref attributes);
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception();
                // If wrapping the handle fails, the raw handle is closed before rethrowing.
                try { return new NativePipeStream(handle); }
                catch { CloseHandle(handle); throw; }
            }
            finally { if (token != IntPtr.Zero) CloseHandle(token); if (user != IntPtr.Zero) Marshal.FreeHGlobal(user); if (sid != IntPtr.Zero) LocalFree(sid); if (security != IntPtr.Zero) LocalFree(security); }
        }
        /// <summary>
        /// Computes a new value from the request's Operation and Amount and checks that it is
        /// finite, lies in [minimum, maximum], and is whole when integer is true.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            // Amount must be finite and non-negative; direction comes only from Operation.
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag.");
            double value;
            switch (request.Operation) { case "Set": value = request.Amount; break; case "Add": value = current + request.Amount; break; case "Subtract": value = current - request.Amount; break; default: throw new ArgumentException("Unbekannte Rechenart."); }
            // For example, current 10 with Subtract 15 and minimum 0 gives -5 and throws; Add 2.5
            // with integer set gives 12.5 and also throws.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum || (integer && value != Math.Truncate(value))) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return value;
        }
    }
}
