/*
 * Hosts a per-process named pipe through which a client sends newline-delimited requests that run
 * against the game only while it is in single-player mode, plus a second status pipe that answers
 * one strict JSON probe per connection. The Serve thread reads a line, wraps it in a Work item
 * tagged with the current session generation and an admission ticket, queues it, and blocks until
 * Pump dequeues it. Pump checks mode, session and handshake, runs the execute callback and
 * completes the item. Generation, admission epoch and connection identity are shared between these
 * threads under effectGate and lifecycleGate, always taken in that order. Every retirement bumps
 * them, so queued or in-flight work from an old session is refused. With guarded admission the
 * pipe stays closed until TryMarkReady confirms the epoch that SuspendUntilReady returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GarvaRel.Access;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    // The pipe worker never executes requests itself; it queues them and waits
    // until Pump has handled them.
    public sealed class EngineBridge : IDisposable
    {
        private readonly string game;
        private readonly string name;
        /// <summary>
        /// Runs an admitted request; Pump calls it outside both locks and only after the mode,
        /// session and handshake checks have passed.
        /// </summary>
        private readonly Func<Request, Reply> execute;
        /// <summary>
        /// Pump calls this when the mode leaves single player, when a session was retired, when
        /// activity goes idle, and when a request is refused; Dispose calls it once more.
        /// </summary>
        private readonly Action stop;
        private readonly Func<PlayMode> probeMode;
        private readonly Action<string> diagnostic;
        /// <summary>
        /// Exceptions from the diagnostic callback are swallowed, so tracing can never break the
        /// pipe worker or Pump.
        /// </summary>
        private void Trace(string message) { try { if (diagnostic != null) diagnostic(message); } catch (Exception) { } }
        private readonly WorkQueue queue = new WorkQueue();
        /// <summary>
        /// Volatile because the worker threads poll it in their loop conditions without taking a
        /// lock.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Session counter, bumped on each accepted connection and on every retirement; a Work item
        /// whose Generation no longer equals it belongs to a dead session.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Set to 1 by RetireLocked and swapped back to 0 by Pump, which then calls stop on its own
        /// thread.
        /// </summary>
        private volatile int cleanup;
        /// <summary>
        /// Generation whose hello succeeded; 0 means none, and no live session can be 0 because
        /// generation is pre-incremented before use.
        /// </summary>
        private volatile int handshakeGeneration;
        /// <summary>
        /// blockedGeneration, blockedMode, wasAllowed and lastActivity are read and written only
        /// inside Pump, so they carry no lock and assume one Pump caller at a time.
        /// </summary>
        private int blockedGeneration = -1;
        private PlayMode blockedMode;
        private bool wasAllowed;
        /// <summary>
        /// Timestamp of the last Ok reply, or 0 when there is nothing to time out.
        /// </summary>
        private long lastActivity;
        /// <summary>
        /// A caller may pass its own gate here so that its effects serialize with admission
        /// changes; whenever both locks are held, this one is taken first.
        /// </summary>
        private readonly object effectGate;
        private readonly object lifecycleGate = new object();
        private readonly bool guardedAdmission;
        /// <summary>
        /// Serve waits on this before opening each pipe; it is reset while suspended, and set on
        /// ready and on Dispose so the worker can wake.
        /// </summary>
        private readonly ManualResetEvent readySignal;
        private Connection connection;
        /// <summary>
        /// Pre-incremented for each pipe created, so every Connection gets a distinct Birth
        /// starting at 1.
        /// </summary>
        private long nextBirth = 0;
        /// <summary>
        /// Bumped by every retirement; tickets record it at their birth and at admission.
        /// </summary>
        private long admissionEpoch = 0;
        /// <summary>
        /// Pre-incremented for each queued Work, so any real ticket has a serial of at least 1.
        /// </summary>
        private long workSerial = 0;
        private bool suspended = false;
        /// <summary>
        /// The status pipe that is currently waiting, kept so Dispose can cancel its blocked wait.
        /// </summary>
        private NamedPipeServerStream statusServer;
        private readonly object statusGate = new object();
        /// <summary>
        /// Random per instance and reported as BootId, which lets a client tell a new bridge
        /// instance from the one it saw before.
        /// </summary>
        private readonly string statusBoot = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Last mode seen by ObserveMode and when it was seen; a zero timestamp marks no usable
        /// observation.
        /// </summary>
        private PlayMode statusMode = PlayMode.Unknown;
        private long statusObserved = 0;

        public int SessionGeneration { get { return generation; } }
        public long AdmissionEpoch { get { lock (lifecycleGate) return admissionEpoch; } }
        /// <summary>
        /// Without the guard, only disposal makes this false.
        /// </summary>
        public bool AdmissionReady { get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); } }

        /// <summary>
        /// One-shot result slot: the first TrySetResult wins and later calls are ignored.
        /// </summary>
        sealed class Completion
        {
            private readonly object gate = new object();
            private bool completed;
            public Reply Result;

            public bool Wait(int milliseconds)
            {
                // Deadline in Stopwatch ticks; at a 10 MHz frequency, 2500 ms puts it 25,000,000
                // ticks ahead.
                long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * milliseconds / 1000;
                lock (gate)
                {
                    while (!completed)
                    {
                        long left = deadline - Stopwatch.GetTimestamp();
                        if (left <= 0) return false;
                        // Each wait is capped by the remaining time and is never below 1 ms, so a
                        // sub-millisecond remainder cannot become a zero-length busy spin; the
                        // loop rechecks completed after both a pulse and a timeout.
                        Monitor.Wait(gate, Math.Max(1, (int)Math.Min(milliseconds, left * 1000 / Stopwatch.Frequency)));
                    }
                    return true;
                }
            }

            public void TrySetResult(Reply reply)
            {
                lock (gate)
                {
                    if (completed) return;
                    Result = reply;
                    completed = true;
                    Monitor.PulseAll(gate);
                }
            }
        }

        /// <summary>
        /// FIFO handing work from Serve to Pump; TryDequeue reports false on an empty queue instead
        /// of blocking.
        /// </summary>
        sealed class WorkQueue
        {
            private readonly Queue<Work> items = new Queue<Work>();
            public void Enqueue(Work work) { lock (items) items.Enqueue(work); }
            public bool TryDequeue(out Work work)
            { lock (items) { if (items.Count == 0) { work = null; return false; } work = items.Dequeue(); return true; } }
        }

        sealed class Work
        {
            public Request Request;
            public Reply Reply;
            public int Generation;
            public AdmissionTicket Ticket;
            public readonly Completion Done = new Completion();
            /// <summary>
            /// Two seconds after creation, shorter than the 2500 ms that Serve waits, so an expired
            /// item can still get an error reply from Pump before the pipe side gives up.
            /// </summary>
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }

        /// <summary>
        /// Native calls that CreateServer uses to build a pipe whose access list names only the SID
        /// taken from this process's token, plus the CancelIoEx that CancelRetired uses to unblock
        /// pending pipe I/O.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)] static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")] static extern IntPtr LocalFree(IntPtr handle);

        /// <summary>
        /// Both worker threads start immediately as background threads, so they do not keep the
        /// process alive.
        /// </summary>
        public EngineBridge(string game, Func<Request, Reply> execute, Action stop,
            Func<PlayMode> probeMode, Action<string> diagnostic = null,
            bool guardedAdmission = false, object effectGate = null)
        {
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            // A missing probe is replaced by one that always answers Unknown, so Pump never calls
            // null.
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic;
            this.guardedAdmission = guardedAdmission;
            this.effectGate = effectGate ?? new object();
            // Guarded admission starts suspended with readySignal unset, so no pipe opens until
            // TryMarkReady succeeds.
            this.suspended = guardedAdmission;
            this.readySignal = new ManualResetEvent(!suspended);
            // The pipe name joins the game and the process id, so two processes of the same game
            // get separate pipes.
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
            new Thread(ServeStatus) { IsBackground = true, Name = "Lanrenix status IPC" }.Start();
        }

        /// <summary>
        /// Only Pump calls this; routing every probe through it keeps the status pipe's snapshot
        /// current.
        /// </summary>
        private PlayMode ObserveMode()
        {
            PlayMode mode = OfflinePolicy.Probe(probeMode);
            lock (statusGate) { statusMode = mode; statusObserved = Stopwatch.GetTimestamp(); }
            return mode;
        }
        /// <summary>
        /// Makes the status pipe report unknown until the next Pump probe; invalidation and
        /// suspension both call this.
        /// </summary>
        private void ResetStatusObservation() { lock (statusGate) { statusMode = PlayMode.Unknown; statusObserved = 0; } }
        /// <summary>
        /// Accepts exactly one flat object holding Type, Game and Protocol once each, in any order;
        /// a call succeeds only when Type is "status", Game equals this game and Protocol is 2. An
        /// extra field, a repeated field, Protocol sent as a string or 2.0, or trailing content
        /// throws IOException, and ServeStatus then drops the connection without replying.
        /// </summary>
        private string StatusResponse(string input)
        {
            string type = null, reportedGame = null; int protocol = -1;
            // A MaxDepth of 2 makes the reader throw on any nested value.
            using (var reader = new JsonTextReader(new StringReader(input)) { MaxDepth = 2 })
            {
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject) throw new IOException("Status object required.");
                var names = new HashSet<string>(StringComparer.Ordinal);
                bool end = false;
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndObject) { end = true; break; }
                    if (reader.TokenType != JsonToken.PropertyName) throw new IOException("Status property required.");
                    string propertyName = (string)reader.Value;
                    // Add fails on a repeated name, and the second Read moves onto the value; if
                    // that Read fails, the input was truncated.
                    if (!names.Add(propertyName) || !reader.Read()) throw new IOException("Duplicate/missing status property.");
                    if (propertyName == "Type" || propertyName == "Game")
                    {
                        if (reader.TokenType != JsonToken.String) throw new IOException("Status string required.");
                        if (propertyName == "Type") type = (string)reader.Value; else reportedGame = (string)reader.Value;
                    }
                    else if (propertyName == "Protocol" && reader.TokenType == JsonToken.Integer)
                    {
                        // An integer beyond int range, such as 3000000000, overflows
                        // Convert.ToInt32 and is reported as an IOException.
                        try { protocol = Convert.ToInt32(reader.Value); }
                        catch (Exception) { throw new IOException("Invalid status protocol."); }
                    }
                    else throw new IOException("Unexpected status property.");
                }
                // Only the three accepted names get past the loop, so a count of 3 means each
                // appeared once; any further token after the closing brace is rejected.
                if (!end || names.Count != 3 || reader.Read()) throw new IOException("Invalid status envelope.");
            }
            if (type != "status" || reportedGame != game || protocol != 2) throw new IOException("Invalid status identity/protocol/request.");
            var module = typeof(EngineBridge).Assembly.GetName();
            var snapshot = new TransportStatusEnvelope
            {
                Ok = true,
                StatusProtocol = 1,
                Protocol = 2,
                OfflinePolicyVersion = 1,
                Game = game,
                BootId = statusBoot,
                Module = module.Name,
                ModuleMvid = typeof(EngineBridge).Module.ModuleVersionId.ToString("N"),
                Version = module.Version.ToString(),
                Mode = "unknown",
                ModeAgeMs = -1
            };
            lock (statusGate)
            {
                long age = Stopwatch.GetTimestamp() - statusObserved;
                // A mode is reported only if it was observed less than 2 s ago: observed 700 ms
                // ago gives ModeAgeMs 700, while at 2.1 s the snapshot keeps "unknown" and -1.
                if (statusObserved > 0 && age >= 0 && age < 2L * Stopwatch.Frequency)
                {
                    snapshot.Mode = OfflinePolicy.Wire(statusMode);
                    snapshot.ModeAgeMs = age * 1000 / Stopwatch.Frequency;
                }
            }
            // Fields are written by hand in a fixed order.
            var stream = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(stream))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Ok"); writer.WriteValue(snapshot.Ok);
                writer.WritePropertyName("StatusProtocol"); writer.WriteValue(snapshot.StatusProtocol);
                writer.WritePropertyName("Protocol"); writer.WriteValue(snapshot.Protocol);
                writer.WritePropertyName("OfflinePolicyVersion"); writer.WriteValue(snapshot.OfflinePolicyVersion);
                writer.WritePropertyName("Game"); writer.WriteValue(snapshot.Game);
                writer.WritePropertyName("BootId"); writer.WriteValue(snapshot.BootId);
                writer.WritePropertyName("Module"); writer.WriteValue(snapshot.Module);
                writer.WritePropertyName("ModuleMvid"); writer.WriteValue(snapshot.ModuleMvid);
                writer.WritePropertyName("Version"); writer.WriteValue(snapshot.Version);
                writer.WritePropertyName("Mode"); writer.WriteValue(snapshot.Mode);
                writer.WritePropertyName("ModeAgeMs"); writer.WriteValue(snapshot.ModeAgeMs);
                writer.WriteEndObject(); writer.Flush();
                return stream.ToString();
            }
        }
        /// <summary>
        /// Serves one request per connection; any failure, such as an oversize line, bad JSON or a
        /// cancelled wait, sleeps 200 ms before a fresh pipe is created.
        /// </summary>
        private void ServeStatus()
        {
            while (!disposed)
            {
                NamedPipeServerStream retired = null;
                try
                {
                    using (var server = CreateServer(name + "-status"))
                    {
                        // Remembered so the finally clears statusServer only while it still points
                        // at this instance.
                        retired = server;
                        // disposed is checked under statusGate, so Dispose's CancelStatus either
                        // sees this server or the loop stops before waiting.
                        lock (statusGate) { if (disposed) break; statusServer = server; }
                        server.WaitForConnection();
                        if (disposed) break;
                        using (var reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096))
                        using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096) { AutoFlush = true })
                        {
                            var line = new StringBuilder();
                            int value;
                            while ((value = reader.Read()) >= 0 && value != '\n')
                            {
                                // The check comes before the append, so at most 512 characters are
                                // accepted.
                                if (line.Length >= 512) throw new IOException("Status request too large.");
                                line.Append((char)value);
                            }
                            // A non-negative value means a newline ended the line; end of stream
                            // without a newline gets no reply.
                            if (value >= 0 && !disposed) writer.WriteLine(StatusResponse(line.ToString()));
                        }
                    }
                }
                catch (Exception)
                {
                    if (!disposed) Thread.Sleep(200);
                }
                finally
                {
                    lock (statusGate) { if (ReferenceEquals(statusServer, retired)) statusServer = null; }
                }
            }
        }
        private void CancelStatus()
        {
            NamedPipeServerStream server;
            lock (statusGate) server = statusServer;
            CancelRetired(server);
        }

        /// <summary>
        /// Handles one client at a time. Each pass creates a pipe, registers it as the Connection,
        /// waits for a client, takes a new generation, then loops over request lines until
        /// disconnect, timeout, error or a generation change.
        /// </summary>
        private void Serve()
        {
            while (!disposed)
            {
                Connection active = null;
                try
                {
                    Trace("before-ready-wait");
                    // Blocks here while admission is suspended.
                    readySignal.WaitOne();
                    if (disposed) break;
                    using (var server = CreateServer(name))
                    {
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                // continue inside the using disposes the unused pipe; active is
                                // still null, so the finally retires nothing.
                                if (disposed || (guardedAdmission && suspended)) continue;
                                active = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch };
                                connection = active;
                            }
                        }
                        Trace("pipe-created");
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        int current;
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                // Rechecked after the wait because a retire, suspend or epoch
                                // change may have happened while blocked; active is set by now, so
                                // the finally retires this connection if it is still current.
                                if (disposed || !ReferenceEquals(connection, active) || active.Revoked || (guardedAdmission && (suspended || active.Epoch != admissionEpoch))) continue;
                                // If generation was 4, this session becomes 5; any later
                                // RetireLocked moves it to 6 and ends the read loop.
                                current = ++generation;
                                active.Generation = current;
                            }
                        }
                        using (var reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096))
                        using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096) { AutoFlush = true })
                        {
                            while (!disposed && current == generation && server.IsConnected)
                            {
                                var line = new StringBuilder();
                                int value;
                                while ((value = reader.Read()) >= 0 && value != '\n')
                                {
                                    // A line longer than 4096 characters throws and ends the
                                    // session through the finally.
                                    if (line.Length >= 4096) throw new IOException("Request too large");
                                    line.Append((char)value);
                                }
                                if (value < 0) break;
                                Request request = WireCodec.Read(line.ToString());
                                Trace("request-decoded");
                                Work work;
                                lock (effectGate)
                                {
                                    lock (lifecycleGate)
                                    {
                                        // The connect-time checks are repeated for each request
                                        // under both locks, so a request cannot be queued after
                                        // its session was retired.
                                        if (disposed || !ReferenceEquals(connection, active) || active.Revoked || current != generation || (guardedAdmission && (suspended || active.Epoch != admissionEpoch)))
                                            break;
                                        work = new Work { Request = request, Generation = current };
                                        // The ticket snapshots connection identity, both epochs, a
                                        // serial and the Work's deadline; CurrentLocked later
                                        // compares these field by field.
                                        work.Ticket = new AdmissionTicket(this, active, current, active.Birth, active.Epoch, admissionEpoch, ++workSerial, work.Deadline);
                                        queue.Enqueue(work);
                                    }
                                }
                                Trace("work-enqueued");
                                // If Pump has not completed the item within 2500 ms, the throw
                                // leads to the finally retiring the session, and the client must
                                // reconnect.
                                if (!work.Done.Wait(2500)) throw new IOException("Game update timeout");
                                writer.WriteLine(WireCodec.Write(work.Done.Result));
                                Trace("reply-written");
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Trace("pipe-error: " + exception.GetType().Name + ": " + exception.Message);
                    if (!disposed) Thread.Sleep(200);
                }
                finally
                {
                    lock (effectGate)
                    {
                        lock (lifecycleGate)
                        {
                            // Only the connection this pass created is retired, and only while it
                            // is still current, so a stale pass cannot retire a newer session.
                            if (active != null && ReferenceEquals(connection, active)) RetireLocked();
                        }
                    }
                }
            }
            Trace("pipe-worker-stopped");
        }

        /// <summary>
        /// Executes queued requests and applies the offline policy, keeping Pump-only state without
        /// locks, so one caller at a time is expected.
        /// </summary>
        public void Pump()
        {
            PlayMode mode = ObserveMode();
            // On leaving single player, stop runs once per transition through wasAllowed; the
            // current generation is marked blocked and the handshake and idle timer are cleared.
            if (mode != PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop.Invoke();
                wasAllowed = false;
                blockedGeneration = generation;
                blockedMode = mode;
                handshakeGeneration = 0;
                lastActivity = 0;
            }
            else wasAllowed = true;

            // If the last Ok reply came at t=10.0 s, a Pump at 13.2 s calls stop and clears
            // lastActivity, so it fires once; a pending cleanup flag triggers the same.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 ||
                (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3 * Stopwatch.Frequency))
            { stop.Invoke(); lastActivity = 0; }

            // Handles at most 8 items per call; the budget is decremented before TryDequeue, so
            // nothing is dequeued once it runs out.
            for (int workItems = 8; workItems-- > 0 && queue.TryDequeue(out Work work); )
            {
                Trace("pump-work");
                try
                {
                    // Stale items are rejected before any side effect.
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline)
                        throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = ObserveMode();
                    // stop is honoured whatever the mode or handshake; continue still runs the
                    // finally, which completes the item.
                    if (work.Request.Type == "stop")
                    {
                        stop.Invoke();
                        work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) };
                        continue;
                    }
                    // A blocked generation stays refused even after returning to single player,
                    // and then reports the mode that blocked it; reconnecting yields a fresh
                    // generation.
                    if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                    {
                        stop.Invoke();
                        blockedGeneration = work.Generation;
                        throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode, "");
                    }
                    lock (effectGate)
                    {
                        lock (lifecycleGate)
                        {
                            // Rechecked under the locks because a retirement may have happened
                            // since dequeue; the handshake is not required here because hello is
                            // what establishes it.
                            if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline ||
                                (guardedAdmission && !CurrentLocked(work.Ticket, false)))
                                throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                            // hello must name this game and protocol 2, and success records the
                            // handshake for this generation; any other request before that is
                            // refused.
                            if (work.Request.Type == "hello")
                            {
                                if (work.Request.Game != game || work.Request.Protocol != 2)
                                    throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                                handshakeGeneration = work.Generation;
                            }
                            else if (handshakeGeneration != work.Generation)
                                throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                            // Stamps the request with its generation and, when guarded, the ticket
                            // that IsAdmissionCurrent and TryCommitGuarded check.
                            work.Request.AcceptedGeneration = work.Generation;
                            work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                        }
                    }
                    // Runs outside the locks, and the mode is re-observed afterwards; if Demand
                    // throws, the reply from execute is replaced by a failure reply in a catch.
                    work.Reply = execute(work.Request);
                    OfflinePolicy.Demand(ObserveMode());
                    work.Reply.Game = game;
                    work.Reply.Protocol = 2;
                    work.Reply.OfflinePolicyVersion = 1;
                    work.Reply.Mode = "singleplayer";
                    // Only Ok replies restart the idle timer.
                    if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException exception)
                {
                    // Blocks this generation and clears the handshake; Loading gets its own error
                    // code and message.
                    blockedGeneration = work.Generation;
                    blockedMode = exception.Mode;
                    handshakeGeneration = 0;
                    stop.Invoke();
                    work.Reply = new Reply
                    {
                        Ok = false,
                        Game = game,
                        Mode = OfflinePolicy.Wire(exception.Mode),
                        ErrorCode = exception.Mode == PlayMode.Loading ? "loading" : "offline_only",
                        Error = exception.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : exception.Message
                    };
                }
                catch (Exception exception)
                {
                    // If the mode has left single player, the session is blocked as above;
                    // otherwise the error code is empty and the session stays usable.
                    mode = ObserveMode(); if (mode != PlayMode.SinglePlayer) { stop.Invoke(); blockedGeneration = work.Generation; blockedMode = mode; handshakeGeneration = 0; }
                    work.Reply = new Reply
                    { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = exception.Message };
                }
                finally { work.Done.TrySetResult(work.Reply); }
            }
        }

        /// <summary>
        /// Caller holds lifecycleGate. Returns true only under the guard when every identity the
        /// ticket recorded still matches the current state; because each retirement bumps
        /// generation and epoch, all older tickets fail at once. authenticated adds the handshake
        /// requirement.
        /// </summary>
        bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            return guardedAdmission && !disposed && !suspended && ticket != null && ReferenceEquals(ticket.Owner, this) &&
                connection != null && !connection.Revoked && ReferenceEquals(ticket.Connection, connection) &&
                ticket.ConnectionBirth == connection.Birth && ticket.Generation > 0 && ticket.Generation == generation &&
                ticket.Generation == connection.Generation && ticket.BirthEpoch == connection.Epoch &&
                ticket.BirthEpoch == admissionEpoch && ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0 &&
                (!authenticated || handshakeGeneration == ticket.Generation);
        }
        public bool IsAdmissionCurrent(AdmissionTicket ticket) { lock (lifecycleGate) return CurrentLocked(ticket, true); }
        /// <summary>
        /// A ticket commits at most once. commit runs inside both locks, so no retirement can fall
        /// between the check and the commit, and Consumed is set before commit, so a throwing
        /// commit still spends the ticket.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate)
            {
                lock (lifecycleGate)
                {
                    if (!CurrentLocked(ticket, true) || ticket.Consumed || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                    ticket.Consumed = true; commit(); return true;
                }
            }
        }
        /// <summary>
        /// Caller holds both locks. Bumps generation and epoch, drops the handshake, flags cleanup
        /// for Pump, and revokes the current connection; its server is returned so the blocking I/O
        /// can be cancelled after the locks are released.
        /// </summary>
        NamedPipeServerStream RetireLocked()
        {
            generation++;
            admissionEpoch++;
            handshakeGeneration = 0;
            Interlocked.Exchange(ref cleanup, 1);
            var old = connection;
            connection = null;
            if (old == null) return null;
            old.Revoked = true;
            return old.Server;
        }
        public void InvalidateSession() { ResetStatusObservation(); NamedPipeServerStream retired; lock (effectGate)lock (lifecycleGate) retired = RetireLocked(); CancelRetired(retired); }
        /// <summary>
        /// Guard-only: sets suspended and resets readySignal, so Serve stops opening pipes, then
        /// retires the session; managedDisarm runs under both locks. The returned epoch is what
        /// TryMarkReady must be given.
        /// </summary>
        public long SuspendUntilReady(Action managedDisarm = null)
        {
            ResetStatusObservation();
            NamedPipeServerStream retired = null;
            try { lock (effectGate)lock (lifecycleGate)
                { if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled."); if (disposed) return admissionEpoch; suspended = true; readySignal.Reset(); retired = RetireLocked(); if (managedDisarm != null) managedDisarm(); return admissionEpoch; } }
            finally { CancelRetired(retired); }
        }
        /// <summary>
        /// If Suspend returned 5 and an InvalidateSession then made it 6, TryMarkReady(5) fails; on
        /// success it retires once more, so the epoch moves again before the pipe reopens.
        /// </summary>
        public bool TryMarkReady(long expectedEpoch)
        {
            NamedPipeServerStream retired;
            lock (effectGate)lock (lifecycleGate)
            { if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
              retired = RetireLocked(); suspended = false; readySignal.Set(); }
            CancelRetired(retired); return true;
        }
        void CancelRetired(NamedPipeServerStream retired)
        {
            if (retired == null) return;
            // Runs on the thread pool and repeats CancelIoEx every 100 ms up to 30 times, about 3
            // s, because one cancel may arrive before the worker enters its next blocking call; it
            // stops once the handle is closed or disposed. AddRef keeps the handle alive during
            // the call.
            ThreadPool.QueueUserWorkItem(_ => {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    Microsoft.Win32.SafeHandles.SafePipeHandle handle = null; bool referenced = false;
                    try { handle = retired.SafePipeHandle; if (handle.IsClosed || handle.IsInvalid) return;
                        handle.DangerousAddRef(ref referenced); CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero); }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception exception) { Trace("pipe-cancel-error: " + exception.GetType().Name); return; }
                    finally { if (referenced) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }
        public void Dispose()
        { NamedPipeServerStream retired; lock (effectGate)lock (lifecycleGate){ disposed = true; retired = RetireLocked(); readySignal.Set(); } CancelStatus(); CancelRetired(retired); stop.Invoke(); }

        /// <summary>
        /// Builds a pipe server whose DACL is protected and holds a single allow entry for the SID
        /// read from this process's token, so other accounts cannot open it.
        /// </summary>
        static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, info = IntPtr.Zero, sid = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), 8, out token)) throw new System.ComponentModel.Win32Exception();
                int length; GetTokenInformation(token, 1, IntPtr.Zero, 0, out length);
                // The first call only reports the needed size; a size smaller than a pointer or
                // above 64 KiB is refused before allocating.
                if (length < IntPtr.Size || length > 65536) throw new IOException("Invalid token");
                info = Marshal.AllocHGlobal(length);
                if (!GetTokenInformation(token, 1, info, length, out length) ||
                    !ConvertSidToStringSid(Marshal.ReadIntPtr(info), out sid)) throw new System.ComponentModel.Win32Exception();
                uint descriptorSize;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;" + Marshal.PtrToStringUni(sid) + ")", 1, out descriptor, out descriptorSize)) throw new System.ComponentModel.Win32Exception();
                var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                // One instance with 4096-byte buffers.
                IntPtr raw = CreateNamedPipe(@"\\.\pipe\" + pipeName, 3 | 0x00080000, 0 | 0 | 8, 1, 4096, 4096, 0, ref attributes);
                if (raw == IntPtr.Zero || raw == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception();
                // The SafePipeHandle owns the raw handle and is disposed if wrapping it fails; the
                // finally frees all native buffers on every path.
                var handle = new Microsoft.Win32.SafeHandles.SafePipeHandle(raw, true);
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, handle); }
                catch { handle.Dispose(); throw; }
            }
            finally { if (token != IntPtr.Zero) CloseHandle(token); if (info != IntPtr.Zero) Marshal.FreeHGlobal(info); if (sid != IntPtr.Zero) LocalFree(sid); if (descriptor != IntPtr.Zero) LocalFree(descriptor); }
        }

        /// <summary>
        /// Amount must be finite and non-negative; Subtract handles decreases. Current 10, Subtract
        /// 15, minimum 0 gives -5 and throws; Add 0.5 to 3 with integer set gives 3.5 and throws.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0)
                throw new ArgumentException("Ungültiger Betrag.");
            double next;
            switch (request.Operation)
            {
                case "Set": next = request.Amount; break;
                case "Add": next = current + request.Amount; break;
                case "Subtract": next = current - request.Amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (double.IsNaN(next) || double.IsInfinity(next) || next < minimum || next > maximum ||
                (integer && next != Math.Truncate(next))) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return next;
        }

        /// <summary>
        /// Birth is unique per created pipe, Epoch is the admission epoch at creation, Generation
        /// is assigned after a client connects, and Revoked is set on retirement.
        /// </summary>
        sealed class Connection
        {
            public System.IO.Pipes.NamedPipeServerStream Server;
            public long Birth, Epoch;
            public int Generation;
            public bool Revoked;
        }

        /// <summary>
        /// StatusResponse fills these fields and writes them by hand in a fixed order.
        /// </summary>
        sealed class TransportStatusEnvelope
        {
            public bool Ok { get; set; }
            public int StatusProtocol { get; set; }
            public int Protocol { get; set; }
            public int OfflinePolicyVersion { get; set; }
            public string Game { get; set; }
            public string BootId { get; set; }
            public string Module { get; set; }
            public string ModuleMvid { get; set; }
            public string Version { get; set; }
            public string Mode { get; set; }
            public long ModeAgeMs { get; set; }
        }
    }
}
