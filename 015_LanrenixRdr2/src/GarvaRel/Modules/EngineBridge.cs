/*
 * Runs a per-process named-pipe server that reads newline-terminated requests from one client,
 * queues them, and executes them on whichever thread calls Pump. It then sends each reply back
 * over the pipe. The background Serve thread decodes a line, builds a Work item and
 * AdmissionTicket under effectGate then lifecycleGate, enqueues it, and blocks until Pump
 * completes it. Pump checks the play mode through OfflinePolicy before and after each execution
 * and requires a "hello" on the same connection generation. Any failure becomes an error reply.
 * The generation and admissionEpoch counters, bumped by RetireLocked, make older connections and
 * tickets stale. When guarded admission is on, SuspendUntilReady and TryMarkReady stop and restart
 * pipe creation. Wherever both locks are taken, effectGate is acquired first.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarvaRel.Access;
using Lanrenix.Rdr2;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Built from the game and the process id, so each process gets its own pipe.
        /// </summary>
        private readonly string name;
        /// <summary>
        /// Invoked only from Pump, outside both locks.
        /// </summary>
        private readonly Func<Request, Reply> execute;
        /// <summary>
        /// When null, requests are parsed with Newtonsoft JSON; the same fallback applies to encode
        /// for replies.
        /// </summary>
        private readonly Func<string, Request> decode;
        private readonly Func<Reply, string> encode;
        /// <summary>
        /// Called when the mode leaves single player, on retirement cleanup, after 3 idle seconds,
        /// on "stop" requests and on Dispose.
        /// </summary>
        private readonly Action stop;
        /// <summary>
        /// Runs only for "stop" requests, before stop.
        /// </summary>
        private readonly Action userStop;
        private readonly Func<PlayMode> probeMode;
        private readonly string game;
        private readonly Action<string> diagnostic;
        /// <summary>
        /// Volatile because Serve reads it outside any lock.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Incremented once when a connection is accepted and once on every retirement; work whose
        /// Generation differs from it is stale.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Generation whose "hello" passed Pump's checks; 0 means no handshake is in force.
        /// </summary>
        private volatile int handshakeGeneration;
        /// <summary>
        /// Mode reported when a blocked generation sends again after the game has returned to
        /// single player.
        /// </summary>
        private PlayMode blockedMode;
        /// <summary>
        /// Set to 1 by RetireLocked on any thread; Pump swaps it back to 0 and calls stop.
        /// </summary>
        private volatile int cleanup;
        /// <summary>
        /// Makes Pump call stop only on the transition out of single player, not on every call
        /// while blocked.
        /// </summary>
        private bool wasAllowed;
        /// <summary>
        /// Timestamp of the last successful execution; 0 disables the idle stop in Pump.
        /// </summary>
        private long lastActivity;

        /// <summary>
        /// Win32 imports used by CreateServer to build a pipe restricted to the current user, and
        /// by CancelRetired to abort blocked pipe I/O.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode,
            uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")]
        private static extern IntPtr LocalFree(IntPtr handle);
        /// <summary>
        /// Layout of Win32 SECURITY_ATTRIBUTES; Length must hold the struct size, which
        /// CreateServer sets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr Descriptor;
            public int Inherit;
        }

        private void Trace(string message)
        {
            // Diagnostic failures are swallowed so logging can never break the pipe or pump loops.
            try { diagnostic?.Invoke(message); } catch { }
        }

        private void TraceWeapon(Reply reply)
        {
            // Monitor.IsEntered tests the calling thread, so weapon status is never formatted
            // while that thread holds effectGate.
            if (System.Threading.Monitor.IsEntered(effectGate)) return;
            try { Trace(Rdr2WeaponDiagnosticLog.Status(reply)); } catch { }
        }

        public int SessionGeneration { get { return generation; } }
        /// <summary>
        /// admissionEpoch is a non-volatile long written under lifecycleGate, so it is read under
        /// the same lock.
        /// </summary>
        public long AdmissionEpoch { get { lock (lifecycleGate) return admissionEpoch; } }
        public bool AdmissionReady
        {
            // Without guarded admission, only disposal makes this false.
            get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); }
        }

        /// <summary>
        /// One request in flight between Serve and Pump; Pump completes Done exactly once in its
        /// finally block.
        /// </summary>
        private sealed class Work
        {
            public Request Request;
            public Reply Reply;
            public int Generation;
            public AdmissionTicket Ticket;
            public bool WasHandshaken;
            public readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Expires 2 seconds after creation, before Serve's 2500 ms wait gives up on the reply.
            /// </summary>
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }
        /// <summary>
        /// Thrown by DemandBeforeExecution for stale rdr2 requests that qualify to be rebound; Pump
        /// turns it into a "rdr2_preexecute_waiting" reply or an online block.
        /// </summary>
        private sealed class Rdr2PreExecutionWaiting : IOException { }
        /// <summary>
        /// One pipe instance: Birth is unique per created pipe, Epoch is the admissionEpoch at
        /// creation, and Generation is assigned on connect. Revoked is set by RetireLocked, and the
        /// Confirmed fields are set by Pump after a verified rdr2 hello.
        /// </summary>
        private sealed class Connection
        {
            public NamedPipeServerStream Server;
            public long Birth;
            public long Epoch;
            public int Generation;
            public bool Revoked;
            public bool ConfirmedHello;
            public string ConfirmedSeries;
        }

        /// <summary>
        /// Serve enqueues and Pump dequeues, on different threads.
        /// </summary>
        private readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        /// <summary>
        /// -1 blocks nothing at first; once a generation hits a non-single-player mode, its
        /// requests stay refused until a new connection bumps generation.
        /// </summary>
        private int blockedGeneration = -1;
        private readonly object lifecycleGate = new object();
        /// <summary>
        /// May be shared with the caller, who can then serialize its own effects against admission
        /// changes.
        /// </summary>
        private readonly object effectGate;
        private readonly bool guardedAdmission;
        /// <summary>
        /// Serve waits on this before creating each pipe; it stays reset while admission is
        /// suspended.
        /// </summary>
        private readonly ManualResetEventSlim readySignal;
        private Connection connection;
        /// <summary>
        /// Only increases, so Birth values never repeat and tickets from a replaced pipe cannot
        /// match.
        /// </summary>
        private long nextBirth;
        /// <summary>
        /// Incremented by every retirement; tickets and connections that recorded an older value
        /// stop being current.
        /// </summary>
        private long admissionEpoch;
        /// <summary>
        /// Pre-incremented, so every issued ticket has WorkSerial of at least 1.
        /// </summary>
        private long workSerial;
        private bool suspended;

        public EngineBridge(string game, Func<Request, Reply> execute, Action stop,
            Func<PlayMode> probeMode, Action<string> diagnostic = null,
            bool guardedAdmission = false, object effectGate = null,
            Func<string, Request> decode = null, Func<Reply, string> encode = null,
            Action userStop = null)
        {
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            this.probeMode = probeMode ?? delegate { return PlayMode.Unknown; };
            this.userStop = userStop;
            this.diagnostic = diagnostic;
            this.decode = decode;
            this.encode = encode;
            this.guardedAdmission = guardedAdmission;
            this.effectGate = effectGate ?? new object();
            // Guarded bridges start suspended, so no pipe exists until TryMarkReady succeeds.
            suspended = guardedAdmission;
            readySignal = new ManualResetEventSlim(!suspended);
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            // The pipe thread starts at construction, before the caller has begun pumping.
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
        }

        /// <summary>
        /// Handles one client connection per loop pass; any error or staleness ends that connection
        /// and the loop starts a new pipe.
        /// </summary>
        private void Serve()
        {
            while (!disposed)
            {
                Connection current = null;
                int currentGeneration;
                try
                {
                    Trace("before-ready-wait");
                    // Blocks while admission is suspended; Dispose sets the signal so this thread
                    // can see disposed and exit.
                    readySignal.Wait();
                    if (disposed) break;
                    using (var server = CreateServer(name))
                    {
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                // This continue leaves the using block, disposing the fresh pipe,
                                // and the finally does nothing because current is still null.
                                if (disposed || (guardedAdmission && suspended)) continue;
                                // Storing the epoch lets later checks notice a suspend, ready or
                                // invalidate that happened while waiting for a client.
                                current = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch };
                                connection = current;
                            }
                        }
                        Trace("pipe-created");
                        // Blocks until a client connects; CancelRetired may abort this wait from
                        // another thread after a retirement.
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                if (disposed || connection != current || current.Revoked
                                    || (guardedAdmission && (suspended || current.Epoch != admissionEpoch))) continue;
                                // A new generation per accepted connection makes any work still
                                // queued from an earlier client stale.
                                currentGeneration = ++generation;
                                current.Generation = currentGeneration;
                            }
                        }
                        // The reader's encoding throws on invalid UTF-8, and both reader and
                        // writer leave the stream open because the outer using owns it.
                        using (var reader = new StreamReader(server,
                            new UTF8Encoding(false, true), false, 4096, true))
                        using (var writer = new StreamWriter(server,
                            new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        {
                            // Ends as soon as a retirement or newer connection changes generation.
                            while (!disposed && currentGeneration == generation
                                && server.IsConnected)
                            {
                                var builder = new StringBuilder();
                                int character;
                                // Reads one character at a time up to a newline, capping the line
                                // at 4096 characters; a longer line throws and drops the
                                // connection.
                                while ((character = reader.Read()) >= 0 && character != '\n')
                                {
                                    if (builder.Length >= 4096) throw new IOException("Request too large");
                                    builder.Append((char)character);
                                }
                                // End of stream means the client closed, so the connection ends
                                // without decoding a partial line.
                                if (character < 0) break;
                                var request = decode == null
                                    ? JsonConvert.DeserializeObject<Request>(builder.ToString())
                                    : decode(builder.ToString());
                                // A literal JSON null, or a decoder returning null, ends the
                                // connection.
                                if (request == null) throw new IOException("Empty request");
                                var received = request;
                                Trace("request-decoded");
                                Work work;
                                lock (effectGate)
                                {
                                    lock (lifecycleGate)
                                    {
                                        Connection owner = current as Connection;
                                        // This break leaves the read loop; the finally then
                                        // retires the connection if it is still current.
                                        if (disposed || connection != current || owner == null
                                            || owner.Revoked || currentGeneration != generation
                                            || (guardedAdmission && (suspended || owner.Epoch != admissionEpoch)))
                                            break;
                                        work = new Work { Request = received, Generation = currentGeneration,
                                            WasHandshaken = handshakeGeneration == currentGeneration && owner.ConfirmedHello };
                                        // The ticket snapshots connection identity and epochs so
                                        // later checks can tell whether this exact session is
                                        // still live.
                                        work.Ticket = new AdmissionTicket(this, owner, currentGeneration,
                                            owner.Birth, owner.Epoch, admissionEpoch, ++workSerial, work.Deadline);
                                        queue.Enqueue(work);
                                    }
                                }
                                Trace("work-enqueued");
                                // Serve waits on each request before reading the next, so a
                                // connection has at most one request queued; a timeout drops the
                                // connection.
                                if (!work.Done.Task.Wait(2500)) throw new IOException("Game update timeout");
                                writer.WriteLine(encode == null
                                    ? JsonConvert.SerializeObject(work.Done.Task.Result)
                                    : encode(work.Done.Task.Result));
                                TraceWeapon(work.Done.Task.Result);
                                Trace("reply-written");
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    // Every failure ends the connection; the 200 ms pause stops a failing pipe
                    // from spinning.
                    Trace("pipe-error: " + error.GetType().Name + ": " + error.Message);
                    if (!disposed) Thread.Sleep(200);
                }
                finally
                {
                    lock (effectGate)
                    {
                        lock (lifecycleGate)
                        {
                            // Retires only when this connection is still current, so a newer
                            // connection is never torn down; the using block has already disposed
                            // this server.
                            if (current != null && connection == current) RetireLocked();
                        }
                    }
                }
            }
            Trace("pipe-worker-stopped");
        }

        /// <summary>
        /// Must be called regularly on the thread where execute is valid; each call runs at most 8
        /// queued requests.
        /// </summary>
        public void Pump()
        {
            // Leaving single player blocks the current generation, clears the handshake and
            // disables the idle timer.
            var mode = OfflinePolicy.Probe(probeMode);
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
            // && binds tighter than ||: stop runs when cleanup was flagged, or when more than 3
            // seconds have passed since the last success. For example, a success at t followed by
            // a Pump at t+3.1 s stops and clears lastActivity.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || lastActivity != 0
                && Stopwatch.GetTimestamp() - lastActivity > 3L * Stopwatch.Frequency)
            {
                stop();
                lastActivity = 0;
            }

            // The budget test comes first, so the queue is never dequeued a ninth time.
            for (int budget = 8; budget-- > 0 && queue.TryDequeue(out Work work);)
            {
                Trace("pump-work");
                try
                {
                    // Clears any earlier confirmation first, so a re-sent hello that fails leaves
                    // the connection unconfirmed.
                    RevokeHelloBeforeExecution(work);
                    // Stale or expired work throws here before anything runs.
                    DemandBeforeExecution(work);
                    mode = OfflinePolicy.Probe(probeMode);
                    // Stop requests skip the mode and handshake checks; continue still reaches the
                    // finally, so Done completes.
                    if (work.Request.Type == "stop")
                    {
                        if (userStop != null) userStop();
                        stop();
                        work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) };
                        continue;
                    }
                    // A blocked generation stays refused after the game returns to single player,
                    // and then reports the mode that caused the block.
                    if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                    {
                        stop();
                        blockedGeneration = work.Generation;
                        throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode, "");
                    }
                    lock (effectGate)
                    {
                        lock (lifecycleGate)
                        {
                            // Repeated under the locks because generation may have changed since
                            // the first check.
                            DemandBeforeExecution(work);
                            if (guardedAdmission && !CurrentLocked(work.Ticket, false))
                                throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                            if (work.Request.Type == "hello")
                            {
                                // The hello must name this bridge's game and protocol 2 before it
                                // sets handshakeGeneration.
                                if (work.Request.Game != game || work.Request.Protocol != 2)
                                    throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                                handshakeGeneration = work.Generation;
                            }
                            else if (handshakeGeneration != work.Generation)
                                throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                            // Stamps the generation and, when guarded, the ticket so execute can
                            // pass the ticket to TryCommitGuarded.
                            work.Request.AcceptedGeneration = work.Generation;
                            work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                        }
                    }
                    work.Reply = execute(work.Request);
                    // Re-checks the play mode after execution, before the reply is labelled single
                    // player.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    work.Reply.Game = game;
                    work.Reply.Protocol = 2;
                    work.Reply.OfflinePolicyVersion = 1;
                    work.Reply.Mode = "singleplayer";
                    if (work.Reply.Ok)
                    {
                        // The connection becomes confirmed only when the ticket is current with a
                        // handshake, the reply echoes the request's series, the story epoch is
                        // positive and both nonces pass.
                        if (game == "rdr2" && work.Reply.Rdr2Resume != null)
                        {
                            var resumeReply = work.Reply.Rdr2Resume;
                            lock (lifecycleGate)
                            {
                                if (CurrentLocked(work.Ticket, true)
                                    && resumeReply.ClientSeries == work.Request.ClientSeries
                                    && resumeReply.StoryEpoch > 0
                                    && Rdr2PauseResume.Nonce(resumeReply.Boot)
                                    && Rdr2PauseResume.Nonce(resumeReply.Proof))
                                {
                                    Connection connection = (Connection)work.Ticket.Connection;
                                    if (work.Request.Type == "hello") connection.ConfirmedHello = true;
                                    // The series is stored only on a connection whose hello was
                                    // confirmed, and DemandBeforeExecution later compares read
                                    // requests against it.
                                    if (connection.ConfirmedHello) connection.ConfirmedSeries = resumeReply.ClientSeries;
                                }
                            }
                        }
                        // Only a successful execution arms the 3-second idle stop.
                        lastActivity = Stopwatch.GetTimestamp();
                    }
                }
                catch (Rdr2PreExecutionWaiting)
                {
                    mode = OfflinePolicy.Probe(probeMode);
                    // If the game is online, the stale request is treated like an offline block;
                    // otherwise the client gets a waiting code and may try again.
                    if (mode == PlayMode.Online)
                    {
                        blockedGeneration = work.Generation;
                        blockedMode = mode;
                        handshakeGeneration = 0;
                        stop();
                        work.Reply = new Reply { Ok = false, Game = game, Mode = "online",
                            ErrorCode = "offline_only" };
                    }
                    else
                    {
                        work.Reply = new Reply { Ok = false, Game = game,
                            Mode = OfflinePolicy.Wire(mode),
                            ErrorCode = "rdr2_preexecute_waiting" };
                    }
                    // continue still runs the finally, which completes Done.
                    continue;
                }
                catch (OfflineOnlyException error)
                {
                    blockedGeneration = work.Generation;
                    blockedMode = error.Mode;
                    handshakeGeneration = 0;
                    stop();
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(error.Mode),
                        ErrorCode = error.Mode == PlayMode.Loading ? "loading" : "offline_only",
                        Error = error.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : error.Message };
                    continue;
                }
                catch (Exception error)
                {
                    mode = OfflinePolicy.Probe(probeMode);
                    // In single player an unexpected error leaves an empty ErrorCode; in any other
                    // mode it blocks the generation like an offline violation.
                    if (mode != PlayMode.SinglePlayer)
                    {
                        stop();
                        blockedGeneration = work.Generation;
                        blockedMode = mode;
                        handshakeGeneration = 0;
                    }
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode),
                        ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = error.Message };
                }
                finally
                {
                    // TrySetResult is used because Done must complete exactly once, even if Serve
                    // has already timed out and stopped waiting.
                    work.Done.TrySetResult(work.Reply);
                }
            }
        }

        /// <summary>
        /// Acts only on an rdr2 hello in guarded mode whose ticket is still current and unconsumed.
        /// </summary>
        private void RevokeHelloBeforeExecution(Work work)
        {
            if (game != "rdr2" || !guardedAdmission || work.Request.Type != "hello") return;
            lock (lifecycleGate)
            {
                AdmissionTicket ticket = work.Ticket;
                if (!CurrentLocked(ticket, false) || ticket.Consumed
                    || ticket.Generation != work.Generation || ticket.Deadline != work.Deadline) return;
                Connection owner = (Connection)ticket.Connection;
                owner.ConfirmedHello = false;
                owner.ConfirmedSeries = null;
            }
        }

        /// <summary>
        /// Returns only when the work's generation is current and its deadline has not passed;
        /// every other path throws.
        /// </summary>
        private void DemandBeforeExecution(Work work)
        {
            if (work.Generation == generation && Stopwatch.GetTimestamp() <= work.Deadline) return;
            AdmissionTicket stale = work.Ticket;
            Connection owner = stale == null ? null : stale.Connection as Connection;
            Request request = work.Request;
            bool rebindHello = request.Type == "hello"
                && request.Game == "rdr2" && request.Protocol == 2;
            // Reads and inspects count too, but only from a handshaken connection whose confirmed
            // series matches.
            bool rebindRead = work.WasHandshaken && owner != null && owner.ConfirmedHello
                && request.ClientSeries == owner.ConfirmedSeries
                && (request.Type == "read"
                    || request.Type == "inspect");
            // Enabling one of the listed hold toggles also counts; since && binds tighter, the
            // schema, REARM and nonce tests apply only to the weapon refill id.
            bool rebindDepletionOff = work.WasHandshaken && owner != null && owner.ConfirmedHello
                && request.Type == "toggle" && request.Enabled
                && (request.Id == "stamina-hold" || request.Id == "horse-stamina-hold"
                    || request.Id == "core-health-hold" || request.Id == "core-stamina-hold"
                    || request.Id == "horse-core-health-hold" || request.Id == "horse-core-stamina-hold"
                    || request.Id == "core-deadeye-hold"
                    || request.Id == "horse-health-hold" || request.Id == "health-core-hold"
                    || request.Id == "deadeye-hold"
                    || request.Id == "weapon-current-refill-auto"
                        && request.WeaponSchema == 1
                        && request.WeaponMode == "REARM" && Rdr2PauseResume.Nonce(request.WeaponNonce));
            // The client series must be a valid nonce, and a resume claim is accepted only on a
            // hello carrying a valid proof; without a claim the proof must be empty.
            bool authenticatedArea = Rdr2PauseResume.Nonce(request.ClientSeries)
                && (request.ClaimResume
                    ? rebindHello && Rdr2PauseResume.Nonce(request.ResumeProof)
                    : string.IsNullOrEmpty(request.ResumeProof));
            // The candidate must also carry an unconsumed ticket from this bridge whose
            // generation, deadline, birth and epochs all match its owning connection.
            if (game == "rdr2" && guardedAdmission && (rebindHello || rebindRead || rebindDepletionOff) && authenticatedArea
                && stale != null && stale.Owner == this && !stale.Consumed
                && stale.Generation == work.Generation && stale.Deadline == work.Deadline
                && stale.WorkSerial > 0 && stale.ConnectionBirth > 0 && stale.BirthEpoch > 0
                && stale.AdmissionEpoch == stale.BirthEpoch && owner != null
                && owner.Birth == stale.ConnectionBirth && owner.Epoch == stale.BirthEpoch
                && owner.Generation == stale.Generation)
            {
                // Such a request waits only if generation has moved on or its owner is still the
                // live connection, which means only the deadline expired.
                if (work.Generation != generation || connection == owner)
                {
                    if (OfflinePolicy.Probe(probeMode) == PlayMode.Online)
                        throw new OfflineOnlyException(PlayMode.Online, "");
                    throw new Rdr2PreExecutionWaiting();
                }
            }
            // Any other stale or expired request fails and the client must reconnect.
            throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
        }

        /// <summary>
        /// Caller must hold lifecycleGate; this is always false without guarded admission. With
        /// authenticated set, a hello must also have been accepted on the ticket's generation.
        /// </summary>
        private bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            return guardedAdmission && !disposed && !suspended && ticket != null && ticket.Owner == this
                && connection != null && !connection.Revoked && ticket.Connection == connection
                && ticket.ConnectionBirth == connection.Birth
                && ticket.Generation > 0 && ticket.Generation == generation
                && ticket.Generation == connection.Generation
                && ticket.BirthEpoch == connection.Epoch
                && ticket.BirthEpoch == admissionEpoch
                && ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0
                && (!authenticated || handshakeGeneration == ticket.Generation);
        }

        public bool IsAdmissionCurrent(AdmissionTicket ticket)
        { lock (lifecycleGate) return CurrentLocked(ticket, true); }

        /// <summary>
        /// Runs commit at most once per ticket, and only while the ticket is current, handshaken
        /// and within its deadline. commit runs while both locks are held, and the ticket stays
        /// consumed even if commit throws.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate)
            lock (lifecycleGate)
            {
                if (!CurrentLocked(ticket, true) || ticket.Consumed
                    || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true;
                commit();
                return true;
            }
        }

        /// <summary>
        /// Caller must hold lifecycleGate. Bumps generation and epoch, clears the handshake and
        /// flags cleanup for Pump. It returns the revoked server so I/O can be cancelled outside
        /// the locks; with no connection it returns null.
        /// </summary>
        private NamedPipeServerStream RetireLocked()
        {
            generation++;
            admissionEpoch++;
            handshakeGeneration = 0;
            Interlocked.Exchange(ref cleanup, 1);
            Connection retired = connection;
            connection = null;
            if (retired == null) return null;
            retired.Revoked = true;
            return retired.Server;
        }

        public void InvalidateSession()
        {
            NamedPipeServerStream retired;
            lock (effectGate)
            lock (lifecycleGate) retired = RetireLocked();
            CancelRetired(retired);
        }

        /// <summary>
        /// Throws unless admission is guarded; it returns the post-retirement epoch, which
        /// TryMarkReady needs. If disposed, the epoch is returned unchanged.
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
                    // managedDisarm runs while both locks are held, and the finally cancels the
                    // retired pipe even if it throws.
                    if (managedDisarm != null) managedDisarm();
                    return admissionEpoch;
                }
            }
            finally { CancelRetired(retired); }
        }

        /// <summary>
        /// Succeeds only with the epoch returned by the latest suspend. For example, if a suspend
        /// returns 5 and InvalidateSession then raises the epoch to 6, TryMarkReady(5) returns
        /// false.
        /// </summary>
        public bool TryMarkReady(long expectedEpoch)
        {
            NamedPipeServerStream retired;
            lock (effectGate)
            lock (lifecycleGate)
            {
                if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
                // Retires once more so the new epoch is not the one any earlier ticket recorded,
                // then wakes Serve.
                retired = RetireLocked();
                suspended = false;
                readySignal.Set();
            }
            CancelRetired(retired);
            return true;
        }

        /// <summary>
        /// Calls CancelIoEx up to 30 times, 100 ms apart (about 3 seconds), to free Serve's blocked
        /// wait or read. It stops early once the handle is closed or disposed.
        /// </summary>
        private void CancelRetired(NamedPipeServerStream retired)
        {
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    try
                    {
                        var handle = retired.SafePipeHandle;
                        bool reference = false;
                        if (handle.IsClosed || handle.IsInvalid) return;
                        // The added reference keeps the native handle from being closed during
                        // CancelIoEx.
                        handle.DangerousAddRef(ref reference);
                        try { CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero); }
                        finally { if (reference) handle.DangerousRelease(); }
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception error) { Trace("pipe-cancel-error: " + error.GetType().Name); return; }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }

        public void Dispose()
        {
            NamedPipeServerStream retired;
            lock (effectGate)
            lock (lifecycleGate)
            {
                // Setting readySignal lets a Serve thread waiting while suspended wake, see
                // disposed and exit.
                disposed = true;
                retired = RetireLocked();
                readySignal.Set();
            }
            CancelRetired(retired);
            // stop runs outside both locks, after the pipe is revoked.
            stop();
        }

        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            const int tokenQuery = 8, tokenUser = 1;
            IntPtr token = IntPtr.Zero, user = IntPtr.Zero, sidText = IntPtr.Zero, security = IntPtr.Zero;
            try
            {
                // -1 is the current-process pseudo handle; the first token-information call only
                // reports the buffer size needed.
                if (!OpenProcessToken(new IntPtr(-1), (uint)tokenQuery, out token))
                    throw new Win32Exception();
                int size;
                GetTokenInformation(token, tokenUser, IntPtr.Zero, 0, out size);
                if (size < IntPtr.Size || size > 65536) throw new IOException("Invalid token");
                user = Marshal.AllocHGlobal(size);
                if (!GetTokenInformation(token, tokenUser, user, size, out size)
                    || !ConvertSidToStringSid(Marshal.ReadIntPtr(user), out sidText))
                    throw new Win32Exception();
                // The protected DACL grants full access to the current user's SID alone, with no
                // inherited entries.
                var descriptorText = "D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidText) + ")";
                uint sddlRevision = 1, descriptorSize;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(descriptorText, sddlRevision, out security, out descriptorSize))
                    throw new Win32Exception();
                var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    Descriptor = security };
                const uint accessDuplex = 3, firstInstance = 0x80000, maxInstances = 1;
                const uint pipeTypeByte = 0, rejectRemoteClients = 8;
                // first-instance makes creation fail if a pipe of that name already exists; with
                // one instance and remote clients rejected, only one local client can connect.
                var handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, accessDuplex | firstInstance,
                    pipeTypeByte | rejectRemoteClients, maxInstances, 4096, 4096, 0, ref attributes);
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new Win32Exception();
                var safe = new Microsoft.Win32.SafeHandles.SafePipeHandle(handle, true);
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
                catch { safe.Dispose(); throw; }
            }
            finally
            {
                // Native buffers and handles are released on every path, including failures.
                if (token != IntPtr.Zero) CloseHandle(token);
                if (user != IntPtr.Zero) Marshal.FreeHGlobal(user);
                if (sidText != IntPtr.Zero) LocalFree(sidText);
                if (security != IntPtr.Zero) LocalFree(security);
            }
        }

        /// <summary>
        /// For example, current 80 with Add 30 in range 0 to 100 gives 110 and throws, while Set 50
        /// returns 50. Negative amounts are rejected, so direction comes only from Operation; with
        /// integer set, 2.5 is rejected.
        /// </summary>
        public static double Change(double current, Request request, double minimum,
            double maximum, bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount)
                || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag.");
            double value = request.Operation == "Set" ? request.Amount
                : request.Operation == "Add" ? current + request.Amount
                : request.Operation == "Subtract" ? current - request.Amount
                : throw new ArgumentException("Unbekannte Rechenart.");
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum
                || value > maximum || (integer && value != Math.Truncate(value)))
                throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return value;
        }
    }
}
