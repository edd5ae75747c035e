/*
 * Relays newline-delimited requests from one local named pipe to the game's main thread and writes
 * each reply back as one line. A background thread started by the constructor creates a pipe
 * restricted to the current user's SID, accepts one client, numbers the link with a generation and
 * queues each request as Work; Pump drains the queue, applies the offline policy and hello
 * handshake, runs execute and completes the item's task, which the pipe thread waits on.
 * Generation, epoch and connection change only under effectGate then lifecycleGate, and each
 * retirement advances them so older work and tickets fail. Guarded bridges start suspended until
 * TryMarkReady.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GarvaRel.Access;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    /// <summary>
    /// Decoded request line; the JSON fields come from the client, while the two accepted
    /// properties are stamped by Pump only after every admission check passes.
    /// </summary>
    public sealed class Request
    {
        public int Protocol;
        public string Type = "", Id = "", Game = "", Operation = "";
        public double Amount;
        public bool Enabled;
        // Set only by the owning host from the live connection object. It is
        // never accepted from JSON and prevents a replaced slot from being
        // revived by a stale worker under the same numeric generation.
        [JsonIgnore] public int AcceptedGeneration { get; internal set; }
        /// <summary>
        /// Holds the work's ticket only on guarded bridges and is null otherwise.
        /// </summary>
        [JsonIgnore] public AdmissionTicket AcceptedTicket { get; internal set; }
    }
    /// <summary>
    /// Snapshot of the connection, counters and deadline at the moment a request was queued;
    /// CurrentLocked compares each field with live state, so any retirement in between makes the
    /// ticket stale, and Consumed lets TryCommitGuarded accept it only once.
    /// </summary>
    public sealed class AdmissionTicket
    {
        internal readonly EngineBridge Owner;
        internal readonly object Connection;
        internal readonly long Deadline;
        internal bool Consumed;
        public readonly int Generation;
        public readonly long ConnectionBirth, BirthEpoch, AdmissionEpoch, WorkSerial;

        internal AdmissionTicket(EngineBridge owner, object connection, int generation,
            long birth, long birthEpoch, long epoch, long serial, long deadline)
        {
            Owner = owner;
            Connection = connection;
            Generation = generation;
            ConnectionBirth = birth;
            BirthEpoch = birthEpoch;
            AdmissionEpoch = epoch;
            WorkSerial = serial;
            Deadline = deadline;
        }
    }
    /// <summary>
    /// Defaults describe a successful reply in unknown mode; Pump overwrites Game, Protocol, policy
    /// version and Mode after a successful execute, and error paths build a fresh Reply instead.
    /// </summary>
    public sealed class Reply
    {
        public double Result;
        public bool Ok = true;
        public string Error = "", ErrorCode = "", Game = "";
        public string Mode = "unknown";
        public string Version = "";
        public int Protocol = OfflinePolicy.Protocol;
        public int OfflinePolicyVersion = OfflinePolicy.Version;
        public string[] Capabilities = Array.Empty<string>();
        public string[] Active = Array.Empty<string>();
        public Dictionary<string, double> Values = new Dictionary<string, double>();
    }

    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Hand-off from the pipe thread to Pump; items are queued only while both locks are held
        /// and dequeued without them.
        /// </summary>
        private readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        private readonly Func<Request, Reply> execute;
        private readonly Func<string, Request> decode;
        private readonly Func<Reply, string> encode;
        private readonly Action stop;
        private readonly Func<PlayMode> probeMode;
        /// <summary>
        /// The pipe name combines the game and the current process id, so each process has its own
        /// endpoint per game.
        /// </summary>
        private readonly string game, name;
        private readonly Action<string> diagnostic;
        private readonly object lifecycleGate = new object();
        // Serializes effect definition/emission with teardown; independent
        // admission waits never hold this pipe lifecycle lock.
        private readonly object effectGate;
        private readonly bool guardedAdmission;
        /// <summary>
        /// Blocks the pipe thread while a guarded bridge is suspended; reset on suspend, set on
        /// ready and on dispose.
        /// </summary>
        private readonly ManualResetEventSlim readySignal;
        private Connection connection;
        /// <summary>
        /// nextBirth numbers each created connection, admissionEpoch rises on every retirement, and
        /// workSerial numbers queued work so a valid ticket always has a serial above zero.
        /// </summary>
        private long nextBirth, admissionEpoch, workSerial;
        private bool suspended;
        private volatile bool disposed;
        /// <summary>
        /// generation names the current accepted connection and is read by Pump without a lock;
        /// cleanup is a flag raised on retirement that Pump swaps back to zero and answers with
        /// stop; handshakeGeneration records which generation passed hello, zero meaning none.
        /// </summary>
        private volatile int generation, cleanup, handshakeGeneration = 0;
        /// <summary>
        /// Used only by Pump: blockedGeneration keeps a refused generation refused even after the
        /// mode recovers, blockedMode supplies the mode for later refusals, wasAllowed detects
        /// leaving single-player, and lastActivity times idle use after a successful reply.
        /// </summary>
        private int blockedGeneration = -1;
        private PlayMode blockedMode = PlayMode.Unknown;
        private bool wasAllowed;
        private long lastActivity;

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info,
            int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW",
            SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            string text, uint revision, out IntPtr descriptor, out uint size);
        /// <summary>
        /// Mirrors the Win32 SECURITY_ATTRIBUTES layout passed to CreateNamedPipeW; Inherit stays
        /// zero, so the pipe handle is not inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr Descriptor;
            public int Inherit;
        }
        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode,
            uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")]
        private static extern IntPtr LocalFree(IntPtr handle);

        private void Trace(string message)
        {
            // Diagnostics must not disturb the pipe thread or Pump, so any exception from the
            // callback is swallowed.
            try { diagnostic?.Invoke(message); } catch { }
        }

        public int SessionGeneration { get { return generation; } }
        /// <summary>
        /// Read under the lock so callers see exactly the value TryMarkReady compares against.
        /// </summary>
        public long AdmissionEpoch { get { lock (lifecycleGate) return admissionEpoch; } }
        public bool AdmissionReady
        {
            get
            {
                // Unguarded bridges report ready until disposed; guarded ones only while not
                // suspended.
                lock (lifecycleGate)
                    return !disposed && (!guardedAdmission || !suspended);
            }
        }

        public EngineBridge(string game, Func<Request, Reply> execute, Action stop,
            Func<PlayMode> probeMode, Action<string> diagnostic = null, bool guardedAdmission = false,
            object effectGate = null, Func<string, Request> decode = null, Func<Reply, string> encode = null)
        {
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            // A missing detector makes every probe return Unknown, which refuses all work except
            // stop.
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic;
            this.decode = decode;
            this.encode = encode;
            this.guardedAdmission = guardedAdmission;
            this.effectGate = effectGate ?? new object();
            // Guarded bridges start suspended with the signal unset, so no pipe is created until
            // TryMarkReady is given the current epoch, initially zero.
            suspended = guardedAdmission;
            readySignal = new ManualResetEventSlim(!suspended);
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            // Background thread, so it does not keep the process alive; it starts only after every
            // field it reads has been assigned.
            var thread = new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" };
            thread.Start();
        }

        private void Serve()
        {
            // Each iteration owns one pipe instance from creation to disposal; errors are logged
            // and followed by a short pause, and the final block retires the connection only if it
            // is still current, so an older loop never tears down a newer connection.
            while (!disposed)
            {
                Connection conn = null;
                int localGeneration;
                try
                {
                    Trace("before-ready-wait");
                    // Dispose sets this signal, so a waiting thread wakes, sees disposed and
                    // leaves the loop.
                    readySignal.Wait();
                    if (disposed)
                        break;
                    using (var server = CreateServer(name))
                    {
                        bool effectTaken = false;
                        try
                        {
                            // Canonical order: effects before lifecycle.
                            Monitor.Enter(effectGate, ref effectTaken);
                            lock (lifecycleGate)
                            {
                                // A suspension that raced the wait abandons this pipe; continue
                                // runs the enclosing finally and using blocks, releasing the
                                // monitor and disposing the server before the next wait.
                                if (disposed || (guardedAdmission && suspended))
                                    continue;
                                // Publishing the connection before the blocking wait lets a
                                // retirement find this pipe and cancel its I/O through
                                // CancelRetired.
                                conn = new Connection
                                {
                                    Server = server,
                                    Birth = ++nextBirth,
                                    Epoch = admissionEpoch
                                };
                                connection = conn;
                            }
                        }
                        finally
                        {
                            if (effectTaken) Monitor.Exit(effectGate);
                        }
                        Trace("pipe-created");
                        // Blocks with no lock held, so suspension, invalidation or dispose can
                        // proceed while a client is awaited.
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        effectTaken = false;
                        try
                        {
                            Monitor.Enter(effectGate, ref effectTaken);
                            lock (lifecycleGate)
                            {
                                // Rechecks after the wait, since the connection may have been
                                // replaced or revoked, or a guarded epoch advanced, while no lock
                                // was held.
                                if (disposed || !ReferenceEquals(connection, conn) || conn.Revoked ||
                                    (guardedAdmission && (suspended || conn.Epoch != admissionEpoch)))
                                    continue;
                                // The new generation goes on both the connection and the field,
                                // which makes older queued work and the previous handshake stale
                                // for Pump.
                                localGeneration = conn.Generation = ++generation;
                            }
                        }
                        finally
                        {
                            if (effectTaken) Monitor.Exit(effectGate);
                        }
                        // Strict UTF-8 decoding throws on invalid bytes; both wrappers leave the
                        // stream open so its disposal stays with the outer using.
                        using (var reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096, true))
                        using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        {
                            // One request and one reply at a time; a retirement that raises
                            // generation ends the loop at the next check.
                            while (!disposed && localGeneration == generation && server.IsConnected)
                            {
                                var builder = new StringBuilder();
                                int next;
                                // Reads one line character by character so a line fails as soon as
                                // the builder reaches 4096 characters instead of being buffered
                                // whole.
                                while ((next = reader.Read()) >= 0 && next != '\n')
                                {
                                    if (builder.Length >= 4096)
                                        throw new IOException("Request too large");
                                    builder.Append((char)next);
                                }
                                // End of stream ends the session, and a partial final line is
                                // dropped.
                                if (next < 0) break;
                                var request = decode == null
                                    ? JsonConvert.DeserializeObject<Request>(builder.ToString())
                                    : decode(builder.ToString());
                                // A null decode result, such as from a line containing only the
                                // JSON literal null, is treated as a protocol error.
                                if (request == null)
                                    throw new IOException("Empty request");
                                Trace("request-decoded");
                                Work work;
                                effectTaken = false;
                                try
                                {
                                    Monitor.Enter(effectGate, ref effectTaken);
                                    lock (lifecycleGate)
                                    {
                                        // Repeats the accept-time checks plus the generation, so
                                        // nothing is queued for a session retired while the line
                                        // was read; break leaves the read loop and the outer
                                        // finally retires whatever is still current.
                                        if (disposed || !ReferenceEquals(connection, conn) ||
                                            conn.Revoked || localGeneration != generation ||
                                            (guardedAdmission && (suspended || conn.Epoch != admissionEpoch)))
                                            break;
                                        work = new Work
                                        {
                                            Request = request,
                                            Generation = localGeneration
                                        };
                                        // The ticket copies the work's deadline, two seconds after
                                        // its creation, and takes the next serial, so the first
                                        // work of the bridge gets serial 1.
                                        work.Ticket = new AdmissionTicket(this, conn, localGeneration,
                                            conn.Birth, conn.Epoch, admissionEpoch, ++workSerial,
                                            work.Deadline);
                                        queue.Enqueue(work);
                                    }
                                }
                                finally
                                {
                                    if (effectTaken) Monitor.Exit(effectGate);
                                }
                                Trace("work-enqueued");
                                // Waits at most 2.5 seconds for Pump; a timeout throws and retires
                                // this connection, and if Pump later dequeues the item it fails
                                // the generation check and its reply is never read.
                                if (!work.Done.Task.Wait(2500))
                                    throw new IOException("Game update timeout");
                                // AutoFlush sends each one-line reply to the client at once.
                                writer.WriteLine(encode == null
                                    ? JsonConvert.SerializeObject(work.Done.Task.Result)
                                    : encode(work.Done.Task.Result));
                                Trace("reply-written");
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    // The 200 ms pause keeps a repeating failure from spinning the loop while the
                    // bridge is still live.
                    Trace("pipe-error: " + error.GetType().Name + ": " + error.Message);
                    if (!disposed) Thread.Sleep(200);
                }
                finally
                {
                    bool effectTaken = false;
                    try
                    {
                        Monitor.Enter(effectGate, ref effectTaken);
                        lock (lifecycleGate)
                        {
                            // Only the loop whose connection is still current retires it; the
                            // returned pipe is not cancelled because this thread has already left
                            // its blocking calls.
                            if (conn != null && ReferenceEquals(connection, conn))
                                RetireLocked();
                        }
                    }
                    finally
                    {
                        if (effectTaken) Monitor.Exit(effectGate);
                    }
                }
            }
            Trace("pipe-worker-stopped");
        }

        // Main thread only.
        public void Pump()
        {
            // Mode is probed before any work: leaving single-player calls stop once on the
            // transition, marks the current generation blocked so it stays refused even after the
            // mode returns, and clears the handshake and idle timer.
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
            // stop also runs after any retirement flagged in cleanup, or once more than three
            // seconds pass since the last successful reply; lastActivity zero switches that timer
            // off.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 ||
                (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > Stopwatch.Frequency * 3L))
            {
                stop();
                lastActivity = 0;
            }
            // Handles at most eight items per call; the rest wait for the next Pump.
            for (int budget = 8; budget-- > 0 && queue.TryDequeue(out var work);)
            {
                Trace("pump-work");
                try
                {
                    // Work from an older generation or past its two-second deadline gets an error
                    // reply instead of running.
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline)
                        throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = OfflinePolicy.Probe(probeMode);
                    // stop is honoured in any mode without a handshake, and its reply reports the
                    // mode just probed.
                    if (work.Request.Type == "stop")
                    {
                        stop();
                        work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) };
                        continue;
                    }
                    // A blocked generation stays blocked even after single-player returns, so the
                    // client must reconnect: going online while generation 3 is connected sets
                    // blockedGeneration to 3, and a later hello on generation 3 is refused while
                    // generation 4 may proceed.
                    if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                    {
                        stop();
                        blockedGeneration = work.Generation;
                        throw new OfflineOnlyException(
                            mode == PlayMode.SinglePlayer ? blockedMode : mode);
                    }
                    // Takes the locks in the canonical order and rechecks against live state,
                    // because the pipe thread or a suspension may have retired this work after it
                    // was dequeued.
                    lock (effectGate)
                    {
                        lock (lifecycleGate)
                        {
                            if (work.Generation != generation ||
                                Stopwatch.GetTimestamp() > work.Deadline ||
                                (guardedAdmission && !CurrentLocked(work.Ticket, false)))
                                throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                            // hello must name this game and the current protocol; success records
                            // its generation as handshaken, and every other type is refused until
                            // that record matches.
                            if (work.Request.Type == "hello")
                            {
                                if (work.Request.Game != game || work.Request.Protocol != OfflinePolicy.Protocol)
                                    throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                                handshakeGeneration = work.Generation;
                            }
                            else if (handshakeGeneration != work.Generation)
                            {
                                throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                            }
                            // Stamped under the locks after all checks, so execute sees which
                            // session admitted the request.
                            work.Request.AcceptedGeneration = work.Generation;
                            work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                        }
                    }
                    // execute runs with neither lock held.
                    work.Reply = execute(work.Request);
                    // The mode is probed again after execute; if it is no longer single-player the
                    // reply is replaced by the refusal below even though execute already ran.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    // Metadata is forced here over whatever execute set, and only an Ok reply
                    // restarts the idle timer.
                    work.Reply.Game = game;
                    work.Reply.Protocol = OfflinePolicy.Protocol;
                    work.Reply.OfflinePolicyVersion = OfflinePolicy.Version;
                    work.Reply.Mode = "singleplayer";
                    if (work.Reply.Ok)
                        lastActivity = Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException error)
                {
                    // Refusals block the generation, drop the handshake and stop; Loading is
                    // reported with its own code and message, every other mode as offline_only.
                    blockedGeneration = work.Generation;
                    blockedMode = error.Mode;
                    handshakeGeneration = 0;
                    stop();
                    work.Reply = new Reply
                    {
                        Ok = false, Game = game, Mode = OfflinePolicy.Wire(error.Mode),
                        ErrorCode = error.Mode == PlayMode.Loading ? "loading" : "offline_only",
                        Error = error.Mode == PlayMode.Loading
                            ? "Einzelspieler-Spielstand wird geladen." : error.Message
                    };
                }
                catch (Exception error)
                {
                    // For other failures the mode is probed anew; only outside single-player is
                    // the session blocked as for a refusal, otherwise the error returns with an
                    // empty code and the handshake stays valid.
                    mode = OfflinePolicy.Probe(probeMode);
                    if (mode != PlayMode.SinglePlayer)
                    {
                        stop();
                        blockedGeneration = work.Generation;
                        blockedMode = mode;
                        handshakeGeneration = 0;
                    }
                    work.Reply = new Reply
                    {
                        Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode),
                        ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only",
                        Error = error.Message
                    };
                }
                finally { work.Done.TrySetResult(work.Reply); }
            }
        }

        private bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            // Caller holds lifecycleGate; unguarded bridges always fail. A ticket is current only
            // if nothing was retired since it was issued: same bridge, same unrevoked connection
            // with matching birth, generation and epoch, and an epoch unchanged since admission.
            // With authenticated set the generation must also have passed hello, which Pump skips
            // because hello itself is being admitted.
            return guardedAdmission && !disposed && !suspended && ticket != null &&
                ReferenceEquals(ticket.Owner, this) && connection != null &&
                !connection.Revoked && ReferenceEquals(ticket.Connection, connection) &&
                ticket.ConnectionBirth == connection.Birth && ticket.Generation > 0 &&
                ticket.Generation == generation && ticket.Generation == connection.Generation &&
                ticket.BirthEpoch == connection.Epoch && ticket.BirthEpoch == admissionEpoch &&
                ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0 &&
                (!authenticated || handshakeGeneration == ticket.Generation);
        }

        public bool IsAdmissionCurrent(AdmissionTicket ticket)
        {
            // Takes only the lifecycle lock; to check and write as one step, TryCommitGuarded runs
            // the same test with the write under both locks.
            lock (lifecycleGate) return CurrentLocked(ticket, true);
        }

        // Called by the main thread effect wrapper around the binding write.
        // Revocation takes the same effect gate, so an epoch proof cannot be
        // consumed after the retiring side has stepped back.
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate)
            lock (lifecycleGate)
            {
                // Returns false without calling commit when the ticket is stale, already used or
                // past its deadline; Consumed is set before commit runs, so a second call with the
                // same ticket fails even if commit throws.
                if (!CurrentLocked(ticket, true) || ticket.Consumed ||
                    Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true;
                commit();
                return true;
            }
        }

        // Caller holds both locks. Returns the retired pipe so blocking I/O
        // cancellation can happen only after ownership has moved on.
        private NamedPipeServerStream RetireLocked()
        {
            // Advancing generation and epoch invalidates every queued Work and outstanding ticket
            // at once, and the cleanup flag makes the next Pump call stop; the counters move even
            // when no connection exists.
            generation++;
            admissionEpoch++;
            handshakeGeneration = 0;
            Interlocked.Exchange(ref cleanup, 1);
            var retired = connection;
            connection = null;
            if (retired == null) return null;
            retired.Revoked = true;
            return retired.Server;
        }

        public void InvalidateSession()
        {
            NamedPipeServerStream retired;
            // Retires under both locks and cancels the old pipe's I/O only after releasing them;
            // it does not suspend, so the pipe thread may open a new pipe right away.
            lock (effectGate)
            lock (lifecycleGate) retired = RetireLocked();
            CancelRetired(retired);
        }

        public long SuspendUntilReady(Action managedDisarm = null)
        {
            NamedPipeServerStream retired = null;
            try
            {
                // Engine effect first, lifecycle second. The managed disarm is
                // always the final mutation, even on an already suspended plugin.
                lock (effectGate)
                lock (lifecycleGate)
                {
                    // Throws on unguarded bridges; after dispose it returns the current epoch
                    // without changing state or calling managedDisarm.
                    if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
                    if (disposed) return admissionEpoch;
                    suspended = true;
                    // Reset before retiring, so the pipe thread, once its blocked I/O ends, waits
                    // instead of opening a new pipe.
                    readySignal.Reset();
                    retired = RetireLocked();
                    // managedDisarm runs with both locks held, after the retirement; the finally
                    // still cancels the retired pipe if it throws.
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
                // Refused unless guarded, live, suspended and given the current epoch: if
                // SuspendUntilReady returns 5 and InvalidateSession then raises it to 6,
                // TryMarkReady(5) returns false.
                if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch)
                    return false;
                // Retires again so nothing from the old epoch survives, then sets the signal that
                // releases the pipe thread.
                retired = RetireLocked();
                suspended = false;
                readySignal.Set();
            }
            CancelRetired(retired);
            return true;
        }

        private void CancelRetired(NamedPipeServerStream retired)
        {
            if (retired == null) return;
            // Cancellation may block or race with kernel handle disposal. Do it
            // outside all locks and never poison the new owner if disposal wins.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Pin and use the safe handle's raw value without disabling the
                // owner's managed Win32 exception wrapper.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    SafePipeHandle safe = null;
                    bool pinned = false;
                    try
                    {
                        safe = retired.SafePipeHandle;
                        if (safe.IsClosed || safe.IsInvalid) return;
                        // AddRef keeps the handle from being released while its raw value is
                        // passed to CancelIoEx; the matching release is in finally.
                        safe.DangerousAddRef(ref pinned);
                        CancelIoEx(safe.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception error)
                    {
                        Trace("pipe-cancel-error: " + error.GetType().Name);
                        return;
                    }
                    finally
                    {
                        if (pinned) safe.DangerousRelease();
                    }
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
                // disposed is set and the signal released under both locks, so the pipe thread
                // either sees disposed at its next check or wakes and exits; stop runs last,
                // outside the locks.
                disposed = true;
                retired = RetireLocked();
                readySignal.Set();
            }
            CancelRetired(retired);
            stop();
        }

        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, info = IntPtr.Zero, sidText = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                // new IntPtr(-1) is the current-process pseudo handle, and 0x0008 is TOKEN_QUERY
                // access.
                if (!OpenProcessToken(new IntPtr(-1), 0x0008, out token))
                    throw new System.ComponentModel.Win32Exception();
                // Class 1 is TokenUser; this first call only reports the needed size, which must
                // hold at least a pointer and at most 64 KiB.
                GetTokenInformation(token, 1, IntPtr.Zero, 0, out int length);
                if (length < IntPtr.Size || length > 65536)
                    throw new IOException("Invalid token");
                info = Marshal.AllocHGlobal(length);
                // The buffer begins with TOKEN_USER, whose first field points to the user's SID,
                // converted here to its string form.
                if (!GetTokenInformation(token, 1, info, length, out length) ||
                    !ConvertSidToStringSid(Marshal.ReadIntPtr(info), out sidText))
                    throw new System.ComponentModel.Win32Exception();
                // A protected DACL with one allow-all entry for that SID grants access to the pipe
                // only to the current user.
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                        "D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidText) + ")",
                        1, out descriptor, out uint descriptorSize))
                    throw new System.ComponentModel.Win32Exception();
                var security = new SecurityAttributes
                {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    Descriptor = descriptor
                };
                // Reject another server owning the fixed per-process endpoint.
                // On a reconnect this is the safe direction: stale connections
                // must disappear instead of allowing first-instance ownership.
                var handle = CreateNamedPipe(@"\\.\pipe\" + pipeName,
                    0x00080003, 0x00000008, 1, 4096, 4096, 0, ref security);
                // Both zero and INVALID_HANDLE_VALUE count as failure.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1))
                    throw new System.ComponentModel.Win32Exception();
                // From here the SafePipeHandle owns the raw handle and is disposed if stream
                // construction fails.
                var safe = new SafePipeHandle(handle, true);
                try
                {
                    return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe);
                }
                catch
                {
                    safe.Dispose();
                    throw;
                }
            }
            finally
            {
                // The token, buffer and strings are released on every path; the descriptor is not
                // needed once the pipe exists.
                if (token != IntPtr.Zero) CloseHandle(token);
                if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
                if (sidText != IntPtr.Zero) LocalFree(sidText);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }

        public static double Change(double current, Request request, double minimum,
            double maximum, bool integer = false)
        {
            // Amount must be finite and non-negative; direction comes from Operation, so Subtract
            // with 5 lowers the value by 5.
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0)
                throw new ArgumentException("Ungültiger Betrag.");
            double result;
            // Operation names are matched case-sensitively; anything else throws.
            switch (request.Operation)
            {
                case "Set": result = request.Amount; break;
                case "Add": result = current + request.Amount; break;
                case "Subtract": result = current - request.Amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            // The result must be finite, inside [minimum, maximum] inclusive and whole when
            // integer is set: current 90 with Add 20 and maximum 100 gives 110 and throws, while
            // Add 10 returns 100.
            if (double.IsNaN(result) || double.IsInfinity(result) || result < minimum || result > maximum ||
                (integer && result != Math.Truncate(result))) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return result;
        }

        /// <summary>
        /// Queue item linking a request to the task the pipe thread waits on; continuations run
        /// asynchronously, so completing the task in Pump never runs them inline.
        /// </summary>
        private sealed class Work
        {
            public Request Request;
            public Reply Reply;
            public int Generation;
            public AdmissionTicket Ticket;
            public readonly TaskCompletionSource<Reply> Done =
                new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Two seconds ahead in Stopwatch ticks, below the pipe thread's 2.5-second wait, so
            /// Pump rejects work whose client is about to give up.
            /// </summary>
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }
        /// <summary>
        /// One record per created pipe: Birth and Epoch are fixed at creation, Generation is set
        /// once a client connects, and Revoked is set on retirement.
        /// </summary>
        private sealed class Connection
        {
            public NamedPipeServerStream Server;
            public long Birth, Epoch;
            public int Generation;
            public bool Revoked;
        }
    }
}
