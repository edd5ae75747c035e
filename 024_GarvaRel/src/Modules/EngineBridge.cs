/*
 * Runs a named-pipe request bridge between an external client and a game module. A background
 * thread accepts one client at a time, reads newline-terminated requests and queues them, then
 * blocks until Pump, on the game thread, executes each one and completes its Work. Shared state is
 * guarded by effectGate and lifecycleGate, and when both are taken effectGate comes first. That
 * state covers the generation, the admission and authorization epochs, the current Connection and
 * the pending hello ticket. Every retirement bumps the generation so stale work and tickets stop
 * matching. A connection must have a hello confirmed, after execution and while still
 * single-player, before other requests run. Under guarded admission the server stays suspended
 * until TryMarkReady receives the epoch returned by a suspend call.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GarvaRel.Access;

namespace GarvaRel.Modules
{
    /// <summary>
    /// Owns the pipe thread that the constructor starts. Dispose ends that thread's loop and calls
    /// stop.
    /// </summary>
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// One queued request. The pipe thread fills Request, Generation and Ticket, then waits on
        /// Done. Pump fills Reply and completes Done.
        /// </summary>
        private sealed class Work
        {
            public Request Request;
            public Reply Reply;
            public int Generation;
            public AdmissionTicket Ticket;
            /// <summary>
            /// RunContinuationsAsynchronously keeps continuations from running inline on the game
            /// thread when Pump calls TrySetResult.
            /// </summary>
            public readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// The deadline is two seconds of Stopwatch ticks from creation. Pump rejects work
            /// dequeued after it, and the pipe thread stops waiting after 2.5 seconds, so a reply
            /// later than that is not written.
            /// </summary>
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2L;
        }
        /// <summary>
        /// State of one accepted pipe instance. Birth, Epoch and AuthorizationEpoch are snapshots
        /// that tickets are compared against, so a ticket from an older connection no longer
        /// matches.
        /// </summary>
        private sealed class Connection
        {
            public NamedPipeServerStream Server;
            public long Birth;
            public long Epoch;
            public long AuthorizationEpoch;
            public int Generation;
            /// <summary>
            /// Set by RetireLocked and never cleared; the pipe loop checks it before accepting each
            /// request.
            /// </summary>
            public bool Revoked;
            public bool ConfirmedHello;
            /// <summary>
            /// SaveRetired and SaveContext are set only by SuspendForSave, and only on a confirmed
            /// connection. OwnSaveDiscard reads them to recognise work that a save cut off.
            /// </summary>
            public bool SaveRetired;
            public Func<bool> SaveContext;
        }

        private readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        private readonly Func<Request, Reply> execute;
        private readonly Func<string, Request> decode;
        private readonly Func<Reply, string> encode;
        private readonly Action stop;
        private readonly Func<Request, bool> saveWaitAllowed;
        private readonly Func<Func<bool>> captureSaveContext;
        private readonly Func<PlayMode> probeMode;
        private readonly string game;
        private readonly string name;
        private readonly Action<string> diagnostic;
        /// <summary>
        /// Exceptions from the diagnostic callback are swallowed, so tracing cannot break the pipe
        /// or pump loops.
        /// </summary>
        private void Trace(string message) { try { if (diagnostic != null) diagnostic(message); } catch { } }
        private volatile bool disposed;
        /// <summary>
        /// Generation whose hello was confirmed. 0 means none: generation is 0 at start and becomes
        /// 1 on the first accept, so 0 never matches a live generation.
        /// </summary>
        private volatile int handshakeGeneration;
        private volatile int generation;
        /// <summary>
        /// A generation that met a non-single-player mode. Its work is refused even after the mode
        /// returns to single-player, which forces a reconnect. Starting at -1, it matches no
        /// generation.
        /// </summary>
        private int blockedGeneration = -1;
        /// <summary>
        /// RetireLocked sets this to 1 from any thread; Pump exchanges it back to 0 and calls stop
        /// on the game thread.
        /// </summary>
        private volatile int cleanup;
        private long nextBirth;
        /// <summary>
        /// Increments on each retirement. The suspend methods return it as the token that
        /// TryMarkReady must match.
        /// </summary>
        private long admissionEpoch;
        private long workSerial;
        /// <summary>
        /// Bumped each time a hello is about to run, so tickets issued before that hello fail
        /// CurrentLocked.
        /// </summary>
        private long authorizationEpoch;
        internal long AuthorityEpoch { get { lock (lifecycleGate) return authorizationEpoch; } }
        /// <summary>
        /// Ticket of the hello that is currently allowed to confirm. WithdrawHello sets it, and it
        /// is cleared when that hello is confirmed.
        /// </summary>
        private AdmissionTicket pendingHello;
        public int SessionGeneration { get { return generation; } }
        public long AdmissionEpoch { get { lock (lifecycleGate) return admissionEpoch; } }
        public bool AdmissionReady { get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); } }
        /// <summary>
        /// Timestamp of the last successful reply; 0 disables the 3-second idle stop in Pump.
        /// </summary>
        private long lastActivity;
        private PlayMode blockedMode;
        private readonly object effectGate;
        private readonly object lifecycleGate = new object();
        private readonly bool guardedAdmission;
        /// <summary>
        /// Whether the previous Pump saw single-player, so stop runs on the transition away rather
        /// than on every call.
        /// </summary>
        private bool wasAllowed;
        private bool suspended;
        /// <summary>
        /// Holds the pipe thread while suspended. It starts reset when guardedAdmission is on.
        /// </summary>
        private readonly ManualResetEventSlim readySignal;
        private Connection connection;

        /// <summary>
        /// Starts the pipe thread as its last step, after all fields are assigned. Optional decode
        /// and encode replace Newtonsoft JSON. probeMode defaults to Unknown, which Pump treats as
        /// not single-player.
        /// </summary>
        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic = null, bool guardedAdmission = false, object effectGate = null, Func<string, Request> decode = null, Func<Reply, string> encode = null, Func<Request, bool> saveWaitAllowed = null, Func<Func<bool>> captureSaveContext = null)
        {
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic;
            this.saveWaitAllowed = saveWaitAllowed;
            this.captureSaveContext = captureSaveContext;
            this.decode = decode;
            this.encode = encode;
            this.guardedAdmission = guardedAdmission;
            this.effectGate = effectGate ?? new object();
            suspended = guardedAdmission;
            readySignal = new ManualResetEventSlim(!suspended);
            // The process id keeps pipe names apart between game processes; for example, game
            // "Demo" in process 1234 gives "GarvaRel-Demo-1234".
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
        }

        /// <summary>
        /// Loops for the bridge's lifetime: wait for readiness, create a single-instance pipe and
        /// register it as the current connection, then accept one client. Requests are served one
        /// at a time until the client disconnects, the generation changes or the bridge is
        /// disposed.
        /// </summary>
        private void Serve()
        {
            while (!disposed)
            {
                Connection serving = null;
                try
                {
                    Trace("before-ready-wait");
                    // Blocks while suspended. Dispose sets the signal so this wait returns and the
                    // disposed check exits the loop.
                    readySignal.Wait();
                    if (disposed) break;
                    using (var server = CreateServer(name))
                    {
                        lock (effectGate)
                        lock (lifecycleGate)
                        {
                            // If suspension began between the wait and here, continue leaves the
                            // using block and disposes the fresh pipe unused.
                            if (disposed || guardedAdmission && suspended) continue;
                            serving = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch, AuthorizationEpoch = authorizationEpoch };
                            connection = serving;
                        }
                        Trace("pipe-created");
                        // Blocks without holding any lock; CancelRetired is what interrupts this
                        // wait and the blocking reads below when the connection is retired.
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        int mine;
                        lock (effectGate)
                        lock (lifecycleGate)
                        {
                            // Re-checked after the unlocked accept. If the connection was retired
                            // or the epoch moved meanwhile, the client is dropped without
                            // receiving a generation.
                            if (disposed || connection != serving || serving.Revoked || (guardedAdmission && (suspended || serving.Epoch != admissionEpoch))) continue;
                            // Each accepted connection gets a new generation, which tags all its
                            // work and tickets.
                            mine = ++generation;
                            serving.Generation = mine;
                        }
                        // leaveOpen is true on both, so disposing them does not close the pipe
                        // that the outer using owns. The reader's throwing UTF-8 decoder turns
                        // invalid bytes into an exception that ends the connection.
                        using (var reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096, true))
                        using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        {
                            // Retirement bumps generation, so mine no longer matches and the loop
                            // ends.
                            while (!disposed && mine == generation && server.IsConnected)
                            {
                                var sb = new StringBuilder();
                                int c;
                                // Reads one char at a time up to '\n'. Once 4096 chars are
                                // buffered without a newline, the next char throws and the client
                                // is dropped.
                                for (c = reader.Read(); c >= 0 && c != '\n'; c = reader.Read())
                                {
                                    if (sb.Length >= 4096) throw new IOException("Request too large");
                                    sb.Append((char)c);
                                }
                                // End of stream before a newline ends the connection and discards
                                // the partial line.
                                if (c < 0) break;
                                // A line that deserializes to null is treated as an error and
                                // drops the connection.
                                var request = decode == null ? JsonConvert.DeserializeObject<Request>(sb.ToString()) : decode(sb.ToString());
                                if (request == null) throw new IOException("Empty request");
                                Trace("request-decoded");
                                Work work;
                                lock (effectGate)
                                lock (lifecycleGate)
                                {
                                    // The staleness check is repeated for each request because
                                    // retirement can happen between requests; break ends this
                                    // connection.
                                    if (disposed || connection != serving || serving.Revoked || mine != generation || (guardedAdmission && (suspended || serving.Epoch != admissionEpoch))) break;
                                    work = new Work { Request = request, Generation = mine };
                                    // The ticket snapshots the connection identity and all epochs.
                                    // The pre-increment makes every serial positive and distinct.
                                    work.Ticket = new AdmissionTicket(this, serving, mine, serving.Birth, serving.Epoch, admissionEpoch, ++workSerial, work.Deadline);
                                    queue.Enqueue(work);
                                }
                                Trace("work-enqueued");
                                // Only one request per connection is in flight. If Pump does not
                                // finish it within 2.5 s, the connection is dropped.
                                if (!work.Done.Task.Wait(2500)) throw new IOException("Game update timeout");
                                writer.WriteLine(encode == null ? JsonConvert.SerializeObject(work.Done.Task.Result) : encode(work.Done.Task.Result));
                                Trace("reply-written");
                            }
                        }
                    }
                }
                catch (Exception ex) { Trace("pipe-error: " + ex.GetType().Name + ": " + ex.Message); if (!disposed) Thread.Sleep(200); }
                finally
                {
                    // Retires only if this connection is still current, so an already-retired
                    // connection does not bump the generation and epochs a second time.
                    lock (effectGate)
                    lock (lifecycleGate)
                        if (serving != null && connection == serving) RetireLocked();
                }
            }
            Trace("pipe-worker-stopped");
        }

        /// <summary>
        /// Runs on the game thread. It applies the offline policy and handles pending cleanup and
        /// the idle timeout, then executes queued requests. Each Work is completed in finally so
        /// the waiting pipe thread is released.
        /// </summary>
        public void Pump()
        {
            var mode = OfflinePolicy.Probe(probeMode);
            // Outside single-player: stop once on the transition, block the current generation so
            // its queued and later work fails, and clear the handshake and the idle timer.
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
            // Stops when RetireLocked flagged cleanup, or when more than 3 s passed since the last
            // successful reply. For example, with a reply at t=10 s and nothing after, the first
            // Pump after t=13 s stops.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 ||
                lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3L * Stopwatch.Frequency)
            {
                stop();
                lastActivity = 0;
            }
            // At most 8 items per call bounds the time spent on the game thread; the rest wait for
            // the next Pump, still inside their 2-second deadlines.
            for (int budget = 8; budget-- > 0 && queue.TryDequeue(out var work);)
            {
                Trace("pump-work");
                bool executionStarted = false;
                try
                {
                    var savePolicy = captureSaveContext == null ? null : captureSaveContext();
                    if (savePolicy != null) SuspendForSave(stop, savePolicy);
                    // Runs before validation, so a hello re-arms authorization even if it then
                    // fails.
                    WithdrawHello(work);
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = OfflinePolicy.Probe(probeMode);
                    // A stop request skips the handshake and mode checks and replies with the
                    // current mode; continue still reaches finally, which completes the task.
                    if (work.Request.Type == "stop")
                    {
                        stop();
                        work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode), Version = "0.2.5" };
                        continue;
                    }
                    // Work is also refused when the mode is single-player again but this
                    // generation was blocked earlier; the reply then reports the recorded
                    // blockedMode.
                    if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                    {
                        stop();
                        blockedGeneration = work.Generation;
                        throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode, "");
                    }
                    lock (effectGate)
                    lock (lifecycleGate)
                    {
                        // Re-validated under both locks because the connection can be retired
                        // after dequeue. Under guarded admission the ticket must still be current,
                        // but a finished handshake is not required here.
                        if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline || (guardedAdmission && !CurrentLocked(work.Ticket, false)))
                            throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                        if (work.Request.Type == "hello")
                        {
                            // A hello must name this game and protocol 2, and it must be the
                            // pendingHello that WithdrawHello just armed. Every other request
                            // needs a confirmed hello on its own generation.
                            if (work.Request.Game != game || work.Request.Protocol != 2)
                                throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                            if (!ReferenceEquals(pendingHello, work.Ticket) || work.Ticket.Consumed) throw new IOException("HELLO-Freigabe ist nicht mehr aktuell.");
                        }
                        else if (handshakeGeneration != work.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                        // These stamps travel with the request into execute.
                        work.Request.AcceptedGeneration = work.Generation;
                        work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                    }
                    // From here on the request may have had effects, so OwnSaveDiscard will not
                    // treat a failure as an unexecuted discard.
                    executionStarted = true;
                    work.Reply = execute(work.Request);
                    // Authentication is complete only after the engine action and a
                    // fresh authoritative proof of the same offline generation.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    if (work.Request.Type == "hello" && work.Reply.Ok)
                    {
                        lock (effectGate)
                        lock (lifecycleGate)
                        {
                            // A hello is confirmed only if every check still holds after execute
                            // and the fresh probe, including the ticket's own deadline.
                            if (work.Generation != generation || work.Generation == blockedGeneration || (guardedAdmission && !CurrentLocked(work.Ticket, false)) || !ReferenceEquals(pendingHello, work.Ticket) || work.Ticket.Consumed || Stopwatch.GetTimestamp() > work.Deadline || Stopwatch.GetTimestamp() > work.Ticket.Deadline)
                                throw new IOException("HELLO-Freigabe ist nicht mehr aktuell.");
                            // Consuming the ticket keeps it from confirming twice.
                            work.Ticket.Consumed = true;
                            handshakeGeneration = work.Generation;
                            connection.ConfirmedHello = true;
                            pendingHello = null;
                        }
                    }
                    // Mode is set to "singleplayer" because execution could only get here after
                    // the single-player checks.
                    work.Reply.Game = game;
                    work.Reply.Protocol = 2;
                    work.Reply.OfflinePolicyVersion = 1;
                    work.Reply.Mode = "singleplayer";
                    // Only a successful reply refreshes the idle timer.
                    if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException offline)
                {
                    // Blocks the generation and clears the handshake. Loading gets its own error
                    // code and message.
                    blockedGeneration = work.Generation;
                    blockedMode = offline.Mode;
                    handshakeGeneration = 0;
                    stop();
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(offline.Mode),
                        ErrorCode = offline.Mode == PlayMode.Loading ? "loading" : "offline_only",
                        Error = offline.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : offline.Message };
                }
                catch (Exception ex)
                {
                    // Re-probed so the reply reflects the mode after the failure. A save-cut
                    // discard gets an error code telling the client not to retry; other failures
                    // outside single-player also block the generation.
                    mode = OfflinePolicy.Probe(probeMode);
                    if (OwnSaveDiscard(work, mode, executionStarted))
                        work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = "valheim_preexecute_waiting", Error = "Speichern hat den unausgeführten Auftrag beendet. Keine Wiederholung." };
                    else
                    {
                        if (mode != PlayMode.SinglePlayer)
                        {
                            stop();
                            blockedGeneration = work.Generation;
                            blockedMode = mode;
                            handshakeGeneration = 0;
                        }
                        // An empty ErrorCode in single-player marks an ordinary failure.
                        work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = ex.Message };
                    }
                }
                finally { work.Done.TrySetResult(work.Reply); }
            }
        }
        /// <summary>
        /// For a current, unconsumed hello, this bumps the authorization epoch so every older
        /// ticket lapses. It also resets the handshake, arms this ticket as pendingHello and calls
        /// stop, so nothing from an earlier authentication carries into the new one.
        /// </summary>
        private void WithdrawHello(Work work)
        {
            if (work.Request.Type != "hello") return;
            lock (effectGate)
            lock (lifecycleGate)
            {
                if (work.Ticket != null && !work.Ticket.Consumed && work.Generation == generation && (!guardedAdmission || CurrentLocked(work.Ticket, false)))
                {
                    authorizationEpoch = checked(authorizationEpoch + 1);
                    connection.AuthorizationEpoch = authorizationEpoch;
                    work.Ticket.AuthorizationEpoch = authorizationEpoch;
                    handshakeGeneration = 0;
                    connection.ConfirmedHello = false;
                    pendingHello = work.Ticket;
                    stop();
                }
            }
        }
        /// <summary>
        /// True only for work that never started executing, in Loading or SinglePlayer, whose
        /// ticket belongs to a confirmed connection that SuspendForSave retired and still matches
        /// that connection in every snapshot. saveWaitAllowed and the captured owner then run
        /// outside the locks, and an exception from either counts as false.
        /// </summary>
        private bool OwnSaveDiscard(Work work, PlayMode mode, bool executionStarted)
        {
            if (executionStarted || mode != PlayMode.Loading && mode != PlayMode.SinglePlayer || saveWaitAllowed == null) return false;
            Func<bool> owner;
            lock (effectGate)
            lock (lifecycleGate)
            {
                var ticket = work.Ticket; var conn = ticket == null ? null : ticket.Connection as Connection;
                if (disposed || !guardedAdmission || ticket == null || !ReferenceEquals(ticket.Owner, this) || ticket.Consumed || conn == null || !conn.Revoked || !conn.SaveRetired || !conn.ConfirmedHello || conn.SaveContext == null || work.Generation != ticket.Generation || ticket.Generation != conn.Generation || ticket.ConnectionBirth != conn.Birth || ticket.BirthEpoch != conn.Epoch || ticket.AdmissionEpoch != conn.Epoch || ticket.WorkSerial <= 0 || ticket.AuthorizationEpoch != conn.AuthorizationEpoch) return false;
                owner = conn.SaveContext;
            }
            try { return saveWaitAllowed(work.Request) && owner(); } catch { return false; }
        }

        /// <summary>
        /// If the save owner check fails, this is a plain SuspendUntilReady. Otherwise it records
        /// the save context on a confirmed connection before retiring it, so OwnSaveDiscard can
        /// recognise that connection's cut-off work. The pipe cancel runs after the locks are
        /// released.
        /// </summary>
        public long SuspendForSave(Action managedDisarm, Func<bool> sameSaveOwner)
        {
            if (sameSaveOwner == null || !sameSaveOwner()) return SuspendUntilReady(managedDisarm);
            NamedPipeServerStream retired = null;
            try
            {
                lock (effectGate)
                lock (lifecycleGate)
                {
                    if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
                    if (disposed) return admissionEpoch;
                    if (connection != null && !connection.Revoked && connection.ConfirmedHello)
                    {
                        connection.SaveRetired = true;
                        connection.SaveContext = sameSaveOwner;
                    }
                    suspended = true;
                    readySignal.Reset();
                    retired = RetireLocked();
                    if (managedDisarm != null) managedDisarm();
                    return admissionEpoch;
                }
            }
            finally { CancelRetired(retired); }
        }

        /// <summary>
        /// The caller must hold lifecycleGate. Returns true only when the ticket matches the live
        /// connection, generation, admission epoch and authorization epoch exactly. When
        /// authenticated is set, this generation's hello must also be confirmed. Always false
        /// without guarded admission.
        /// </summary>
        private bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            return guardedAdmission && !disposed && !suspended && ticket != null && ReferenceEquals(ticket.Owner, this) && connection != null && !connection.Revoked &&
                ReferenceEquals(ticket.Connection, connection) && ticket.ConnectionBirth == connection.Birth && ticket.Generation > 0 && ticket.Generation == generation &&
                ticket.Generation == connection.Generation && ticket.BirthEpoch == connection.Epoch && ticket.BirthEpoch == admissionEpoch && ticket.AdmissionEpoch == admissionEpoch &&
                ticket.WorkSerial > 0 && ticket.AuthorizationEpoch == authorizationEpoch && ticket.AuthorizationEpoch == connection.AuthorizationEpoch &&
                (!authenticated || handshakeGeneration == ticket.Generation);
        }
        public bool IsAdmissionCurrent(AdmissionTicket ticket) { lock (lifecycleGate) return CurrentLocked(ticket, true); }
        /// <summary>
        /// Runs commit under both locks only for a current, authenticated, unconsumed ticket within
        /// its deadline. The ticket is consumed first, so it commits at most once, and it stays
        /// consumed even if commit throws.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate)
            lock (lifecycleGate)
            {
                if (!CurrentLocked(ticket, true) || ticket.Consumed || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true;
                commit();
                return true;
            }
        }
        /// <summary>
        /// The caller holds both locks. Bumps the generation and admission epoch, clears the
        /// handshake, flags cleanup for Pump, and revokes and detaches the connection. It returns
        /// the pipe for CancelRetired to interrupt once the locks are released.
        /// </summary>
        private NamedPipeServerStream RetireLocked()
        {
            generation++; admissionEpoch++; handshakeGeneration = 0; Interlocked.Exchange(ref cleanup, 1);
            var retired = connection; connection = null;
            if (retired == null) return null;
            retired.Revoked = true; return retired.Server;
        }
        /// <summary>
        /// Retires without suspending, so the pipe thread can accept a new client right away.
        /// </summary>
        public void InvalidateSession()
        {
            NamedPipeServerStream retired;
            lock (effectGate) lock (lifecycleGate) retired = RetireLocked();
            CancelRetired(retired);
        }

        /// <summary>
        /// Returns the post-retirement epoch for TryMarkReady. For example, at epoch 4 this retires
        /// to 5 and returns 5; TryMarkReady(5) succeeds and moves the epoch to 6, after which a
        /// second TryMarkReady(5) fails.
        /// </summary>
        public long SuspendUntilReady(Action managedDisarm = null)
        {
            NamedPipeServerStream retired = null;
            try
            {
                lock (effectGate)
                lock (lifecycleGate)
                {
                    if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
                    if (disposed) return admissionEpoch;
                    suspended = true;
                    readySignal.Reset();
                    retired = RetireLocked();
                    if (managedDisarm != null) managedDisarm();
                    return admissionEpoch;
                }
            }
            finally { CancelRetired(retired); }
        }

        public bool TryMarkReady(long expectedEpoch)
        {
            NamedPipeServerStream retired;
            lock (effectGate)
            lock (lifecycleGate)
            {
                // Fails unless suspended at exactly expectedEpoch; the retire below advances the
                // epoch once more before readiness is signalled.
                if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
                retired = RetireLocked();
                suspended = false;
                readySignal.Set();
            }
            CancelRetired(retired);
            return true;
        }

        /// <summary>
        /// On a pool thread, calls CancelIoEx on the retired pipe every 100 ms, up to 30 times, to
        /// break blocking accept or read calls. It stops early once the handle is closed or
        /// disposed. The AddRef/Release pair keeps the handle from being released during the native
        /// call.
        /// </summary>
        private void CancelRetired(NamedPipeServerStream retired)
        {
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Windows can complete a loser's CancelIoEx before a HELLO worker has
                // entered its blocking ReadLine. The retired handle is alive until
                // Dispose, so bounded retries cover that accept-before-issue race.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    Microsoft.Win32.SafeHandles.SafePipeHandle handle = null;
                    bool referenced = false;
                    try
                    {
                        handle = retired.SafePipeHandle;
                        if (handle.IsClosed || handle.IsInvalid) return;
                        handle.DangerousAddRef(ref referenced);
                        CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception ex) { Trace("pipe-cancel-error: " + ex.GetType().Name); return; }
                    finally { if (referenced) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }

        /// <summary>
        /// Marks disposed and retires under the locks, then sets the ready signal so the pipe
        /// thread leaves its wait. The pipe is cancelled and stop is called afterwards.
        /// </summary>
        public void Dispose()
        {
            NamedPipeServerStream retired;
            lock (effectGate) lock (lifecycleGate) { disposed = true; retired = RetireLocked(); readySignal.Set(); }
            CancelRetired(retired); stop();
        }

        private const uint TokenUser = 1, PipeAccessDuplex = 3, FileFlagFirstPipeInstance = 0x00080000;
        [System.Runtime.InteropServices.DllImport("advapi32", EntryPoint = "OpenProcessToken", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [System.Runtime.InteropServices.DllImport("advapi32", EntryPoint = "GetTokenInformation", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [System.Runtime.InteropServices.DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [System.Runtime.InteropServices.DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "CloseHandle")] private static extern bool CloseHandle(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "CancelIoEx", SetLastError = true)] private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "LocalFree")] private static extern IntPtr LocalFree(IntPtr handle);
        /// <summary>
        /// Creates the pipe through Win32 with a DACL that grants access only to the current
        /// process token's user SID. FileFlagFirstPipeInstance makes creation fail if the name
        /// already exists, and one instance allows a single client. Native buffers are freed in
        /// finally.
        /// </summary>
        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr token=IntPtr.Zero, user=IntPtr.Zero, text=IntPtr.Zero, descriptor=IntPtr.Zero;
            try {
                if (!OpenProcessToken(new IntPtr(-1), 8, out token)) throw new System.ComponentModel.Win32Exception();
                // This first call only reports the needed size, so its return value is ignored;
                // the size must be at least a pointer and at most 64 KiB.
                int needed; GetTokenInformation(token, (int)TokenUser, IntPtr.Zero, 0, out needed);
                if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
                user=System.Runtime.InteropServices.Marshal.AllocHGlobal(needed);
                // TOKEN_USER starts with the SID pointer, which ReadIntPtr reads before it is
                // converted to string form.
                if (!GetTokenInformation(token, (int)TokenUser, user, needed, out needed) || !ConvertSidToStringSid(System.Runtime.InteropServices.Marshal.ReadIntPtr(user), out text)) throw new System.ComponentModel.Win32Exception();
                // SDDL: a protected DACL with a single allow ACE of generic all for that SID.
                uint descriptorSize; if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;" + System.Runtime.InteropServices.Marshal.PtrToStringUni(text) + ")", 1, out descriptor, out descriptorSize)) throw new System.ComponentModel.Win32Exception();
                var attributes = new SecurityAttributes { Length = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                var handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, FileFlagFirstPipeInstance | PipeAccessDuplex, 8, 1, 4096, 4096, 0, ref attributes);
                // Both null and -1 (INVALID_HANDLE_VALUE) are treated as failure.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception();
                // The SafePipeHandle owns the raw handle; if wrapping it in a stream fails, the
                // handle is disposed here.
                var safe = new Microsoft.Win32.SafeHandles.SafePipeHandle(handle, true);
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
                catch { safe.Dispose(); throw; }
            } finally {
                if (token != IntPtr.Zero) CloseHandle(token);
                if (user != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(user);
                if (text != IntPtr.Zero) LocalFree(text);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }

        /// <summary>
        /// Amount must be finite and non-negative. The result must be finite, within [minimum,
        /// maximum] and, when integer is set, whole. For example, current 7 with Subtract 3 in
        /// [0,10] gives 4; Subtract 9 gives -2 and throws; Add 2.5 with integer throws.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag.");
            double value;
            switch (request.Operation)
            {
                case "Set": value = request.Amount; break;
                case "Add": value = current + request.Amount; break;
                case "Subtract": value = current - request.Amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum || (integer && value != Math.Truncate(value)))
                throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return value;
        }
    }
}
