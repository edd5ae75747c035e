/*
 * Runs a per-process named-pipe endpoint that takes one JSON line per request from a single
 * client, queues it, and completes it on whichever thread calls Pump; a second pipe answers a
 * strictly shaped status query. Serve accepts one connection at a time and gives it a new
 * generation and, under guarded admission, an epoch-bound AdmissionTicket for each request, then
 * waits up to 2.5 s for Pump to fill the reply. Pump checks the play mode through OfflinePolicy
 * before and after execute, requires a "hello" handshake in each generation, and calls stop
 * whenever single-player is lost or a session ends. InvalidateSession, SuspendUntilReady,
 * TryMarkReady and Dispose all retire the current connection through RetireLocked, taking
 * effectGate and then lifecycleGate. Retiring bumps the generation and epoch so that queued work
 * and tickets from before go stale, and pending pipe I/O is cancelled on a pool thread.
 */
using GarvaRel.Access;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarvaRel.Modules
{
    /// <summary>
    /// The constructor starts two background threads. Pump must be called again and again for any
    /// request to finish, because Serve only enqueues work and waits on its Done task.
    /// </summary>
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Runs on the Pump thread outside both gates. Its reply is stamped afterwards with game,
        /// protocol 2 and the single-player mode.
        /// </summary>
        private readonly System.Func<Request, Reply> execute;
        /// <summary>
        /// When decode or encode is null, JsonConvert deserializes the request line or serializes
        /// the reply instead.
        /// </summary>
        private readonly System.Func<string, Request> decode;
        private readonly System.Func<Reply, string> encode;
        /// <summary>
        /// May run many times in a row: on mode loss, the cleanup flag, the idle timeout, "stop"
        /// requests, refused or failed work outside single-player, and Dispose.
        /// </summary>
        private readonly System.Action stop;
        /// <summary>
        /// The default probe yields Unknown, which Pump treats as not single-player, so without a
        /// probe no request reaches execute.
        /// </summary>
        private readonly System.Func<PlayMode> probeMode;
        private readonly string game;
        private readonly System.Action<string> diagnostic;
        /// <summary>
        /// Swallows exceptions from the diagnostic sink so that logging cannot break the pipe loop
        /// or Pump.
        /// </summary>
        private void Trace(string message)
        {
            try { diagnostic?.Invoke(message); }
            catch { }
        }
        /// <summary>
        /// Read without a lock. It rises on every accepted connection and on every retirement.
        /// </summary>
        public int SessionGeneration => generation;
        /// <summary>
        /// Changes only in RetireLocked. The value returned by SuspendUntilReady is what
        /// TryMarkReady expects.
        /// </summary>
        public long AdmissionEpoch
        {
            get { lock (lifecycleGate) return admissionEpoch; }
        }
        /// <summary>
        /// Without guarded admission this is true until disposal; with it, it is also false while
        /// suspended.
        /// </summary>
        public bool AdmissionReady
        {
            get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); }
        }
        /// <summary>
        /// Filled only by the Serve thread and drained by Pump, at most eight items per call.
        /// </summary>
        private readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        /// <summary>
        /// Generation in which a non-single-player mode was seen. Work from that generation is
        /// refused even after the mode returns, so the client must reconnect. The start value of -1
        /// blocks nothing, since generations start at 0 and only rise.
        /// </summary>
        private int blockedGeneration = -1;
        /// <summary>
        /// Wherever both locks are taken, effectGate is taken first and this second.
        /// </summary>
        private readonly object lifecycleGate = new object();
        /// <summary>
        /// Guards statusServer, statusMode and statusObserved, which are shared between Pump, the
        /// status thread and Dispose.
        /// </summary>
        private readonly object statusGate = new object();
        /// <summary>
        /// Random for each instance and sent as BootId, so a status client can tell a new bridge
        /// from an old one.
        /// </summary>
        private readonly string statusBoot = Guid.NewGuid().ToString("N");
        /// <summary>
        /// With guardedAdmission the bridge starts suspended and readySignal unset, so Serve
        /// creates no pipe until TryMarkReady. A caller-supplied effectGate lets outside code
        /// serialize with admission changes. The pipe name joins game and process id, and the
        /// status pipe adds "-status".
        /// </summary>
        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic = null, bool guardedAdmission = false, object effectGate = null, Func<string, Request> decode = null, Func<Reply, string> encode = null)
        {
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic;
            this.decode = decode;
            this.encode = encode;
            this.guardedAdmission = guardedAdmission;
            this.effectGate = effectGate ?? new object();
            suspended = guardedAdmission;
            readySignal = new ManualResetEventSlim(!suspended);
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
            new Thread(ServeStatus) { IsBackground = true, Name = "Lanrenix status IPC" }.Start();
        }

        /// <summary>
        /// Records the probed mode with a Stopwatch timestamp so that status replies can report it
        /// and its age.
        /// </summary>
        private PlayMode ObserveMode()
        {
            PlayMode mode = OfflinePolicy.Probe(probeMode);
            lock (statusGate) { statusMode = mode; statusObserved = Stopwatch.GetTimestamp(); }
            return mode;
        }
        /// <summary>
        /// A zero timestamp makes StatusResponse report "unknown" until the next observation.
        /// </summary>
        private void ResetStatusObservation()
        {
            lock (statusGate) { statusMode = PlayMode.Unknown; statusObserved = 0; }
        }
        /// <summary>
        /// Accepts only one flat object with exactly the keys Type, Game and Protocol, each once.
        /// Example: {"Type":"status","Game":&lt;game&gt;,"Protocol":2}. A non-integer Protocol
        /// falls into the unexpected-property branch. Every violation throws IOException, which
        /// ServeStatus catches, so the client gets no reply.
        /// </summary>
        private string StatusResponse(string input)
        {
            string type = null, target = null; int protocol = -1;
            // keys.Count != 3 means all three keys are required, and the final reader.Read()
            // rejects any token after the closing brace.
            using (var reader = new JsonTextReader(new StringReader(input))) { reader.MaxDepth = 2; if (!reader.Read() || reader.TokenType != JsonToken.StartObject) throw new IOException("Status object required."); var keys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal); var closed = false; while (reader.Read()) { if (reader.TokenType == JsonToken.EndObject) { closed = true; break; } if (reader.TokenType != JsonToken.PropertyName) throw new IOException("Status property required."); var key = (string)reader.Value; if (!keys.Add(key) || !reader.Read()) throw new IOException("Duplicate/missing status property."); if (key == "Type" || key == "Game") { if (reader.TokenType != JsonToken.String) throw new IOException("Status string required."); if (key == "Type") type = (string)reader.Value; else target = (string)reader.Value; } else if (key == "Protocol" && reader.TokenType == JsonToken.Integer) { try { protocol = Convert.ToInt32(reader.Value); } catch (Exception) { throw new IOException("Invalid status protocol."); } } else throw new IOException("Unexpected status property."); } if (!closed || keys.Count != 3 || reader.Read()) throw new IOException("Invalid status envelope."); }
            if (type != "status" || target != game || protocol != 2) throw new IOException("Invalid status identity/protocol/request.");
            // Mode is reported only if it was observed less than 2 s ago. Age is converted from
            // ticks to milliseconds: half of Stopwatch.Frequency ticks gives 500. Otherwise
            // "unknown" and -1 are sent. The reply is written property by property in a fixed
            // order.
            var assembly = typeof(EngineBridge).Assembly.GetName(); var status = new TransportStatusEnvelope { Ok = true, StatusProtocol = 1, Protocol = 2, OfflinePolicyVersion = 1, Game = game, BootId = statusBoot, Module = assembly.Name, ModuleMvid = typeof(EngineBridge).Module.ModuleVersionId.ToString("N"), Version = assembly.Version.ToString(), Mode = "unknown", ModeAgeMs = -1 }; lock (statusGate) { long age = Stopwatch.GetTimestamp() - statusObserved; if (statusObserved > 0 && age >= 0 && age < 2L * Stopwatch.Frequency) { status.Mode = OfflinePolicy.Wire(statusMode); status.ModeAgeMs = age * 1000L / Stopwatch.Frequency; } } var output = new StringWriter(CultureInfo.InvariantCulture); using (var writer = new JsonTextWriter(output)) { writer.WriteStartObject(); writer.WritePropertyName("Ok"); writer.WriteValue(status.Ok); writer.WritePropertyName("StatusProtocol"); writer.WriteValue(status.StatusProtocol); writer.WritePropertyName("Protocol"); writer.WriteValue(status.Protocol); writer.WritePropertyName("OfflinePolicyVersion"); writer.WriteValue(status.OfflinePolicyVersion); writer.WritePropertyName("Game"); writer.WriteValue(status.Game); writer.WritePropertyName("BootId"); writer.WriteValue(status.BootId); writer.WritePropertyName("Module"); writer.WriteValue(status.Module); writer.WritePropertyName("ModuleMvid"); writer.WriteValue(status.ModuleMvid); writer.WritePropertyName("Version"); writer.WriteValue(status.Version); writer.WritePropertyName("Mode"); writer.WriteValue(status.Mode); writer.WritePropertyName("ModeAgeMs"); writer.WriteValue(status.ModeAgeMs); writer.WriteEndObject(); writer.Flush(); return output.ToString(); }
        }
        /// <summary>
        /// Serves one status client per pipe instance: it reads one line of at most 512 characters,
        /// writes one reply line and closes. After any error it waits 200 ms before creating a new
        /// pipe, unless disposed.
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
                        // The server is published under statusGate so that CancelStatus can
                        // unblock WaitForConnection. Dispose sets disposed before it reads
                        // statusServer, so a server published after that read finds disposed here
                        // and breaks.
                        retired = server; lock (statusGate) { if (disposed) break; statusServer = server; }
                        server.WaitForConnection();
                        if (disposed) break;
                        using (var reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096))
                        using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096) { AutoFlush = true })
                        {
                            var text = new StringBuilder();
                            int value;
                            // Input ends at a newline or at end of stream. The 513th character
                            // throws.
                            while ((value = reader.Read()) >= 0 && value != '\n') { if (text.Length >= 512) throw new IOException("Status request too large."); text.Append((char)value); }
                            // A reply is sent only when a newline arrived; a stream that ends
                            // early gets none.
                            if (value >= 0 && !disposed) writer.WriteLine(StatusResponse(text.ToString()));
                        }
                    }
                }
                catch (Exception) { if (!disposed) Thread.Sleep(200); }
                finally { lock (statusGate) { if (ReferenceEquals(statusServer, retired)) statusServer = null; } }
            }
        }
        /// <summary>
        /// Snapshots the server under statusGate, then cancels its pending I/O outside the lock.
        /// </summary>
        private void CancelStatus()
        {
            NamedPipeServerStream server;
            lock (statusGate) server = statusServer;
            CancelRetired(server);
        }
        /// <summary>
        /// Each pass waits for readiness, creates a pipe, registers a Connection, waits for a
        /// client, gives it a new generation, then handles request lines until the session goes
        /// stale. Whatever ends the pass, the finally retires the connection if it is still
        /// current.
        /// </summary>
        private void Serve()
        {
            while (!disposed)
            {
                Connection local = null;
                int localGeneration = 0;
                try
                {
                    Trace("before-ready-wait");
                    // Blocks while suspended. Dispose sets the signal so this thread can see
                    // disposed and leave.
                    readySignal.Wait();
                    if (disposed) break;
                    using (var server = CreateServer(name))
                    {
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                // Suspension may have begun after the wait. The continue disposes
                                // the unused server, and because local is still null the finally
                                // retires nothing.
                                if (disposed || (guardedAdmission && suspended)) continue;
                                // Birth is unique per Connection. Epoch snapshots admissionEpoch
                                // for the later checks and tickets.
                                local = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch };
                                connection = local;
                            }
                        }
                        Trace("pipe-created");
                        // Blocks until a client connects. CancelRetired unblocks it via
                        // CancelIoEx, which surfaces as an exception caught below.
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                // Any retirement during the wait replaces or revokes the
                                // connection or moves the epoch, so the client is dropped
                                // unserved.
                                if (disposed || !ReferenceEquals(connection, local) || local.Revoked || (guardedAdmission && (suspended || local.Epoch != admissionEpoch))) continue;
                                // The new generation makes any work still queued from earlier
                                // sessions stale for Pump.
                                localGeneration = ++generation;
                                local.Generation = localGeneration;
                            }
                        }
                        using (StreamReader reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096, true))
                        using (StreamWriter writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        {
                            // Ends as soon as a retirement or another connection moves generation
                            // away from localGeneration.
                            while (!disposed && localGeneration == generation && server.IsConnected)
                            {
                                StringBuilder line = new StringBuilder();
                                int value;
                                // Lines over 4096 characters throw, and the session is retired in
                                // the finally.
                                while ((value = reader.Read()) >= 0 && value != '\n')
                                {
                                    if (line.Length >= 4096) throw new IOException("Request too large");
                                    line.Append((char)value);
                                }
                                // End of stream ends the session without a reply.
                                if (value < 0) break;
                                var request = decode == null ? JsonConvert.DeserializeObject<Request>(line.ToString()) : decode(line.ToString());
                                if (request == null) throw new IOException("Empty request");
                                Trace("request-decoded");
                                Work item;
                                lock (effectGate)
                                {
                                    lock (lifecycleGate)
                                    {
                                        // Re-validated under both gates just before enqueueing.
                                        // Breaking here leads to retirement in the finally.
                                        if (disposed || !ReferenceEquals(connection, local) || local.Revoked || localGeneration != generation || (guardedAdmission && (suspended || local.Epoch != admissionEpoch))) break;
                                        item = new Work { Request = request, Generation = localGeneration };
                                        // The ticket captures connection identity, birth, both
                                        // epochs, a serial that is always positive, and the item's
                                        // 2 s deadline. Pump hands it to execute only under
                                        // guarded admission.
                                        item.Ticket = new AdmissionTicket(this, local, localGeneration, local.Birth, local.Epoch, admissionEpoch, ++workSerial, item.Deadline);
                                        queue.Enqueue(item);
                                    }
                                }
                                Trace("work-enqueued");
                                // Pump refuses items older than 2 s, so a reply normally arrives
                                // before this 2.5 s wait ends. If Pump is not being called, the
                                // throw retires the session, and the leftover item later fails the
                                // generation check.
                                if (!item.Done.Task.Wait(2500)) throw new IOException("Game update timeout");
                                writer.WriteLine(encode == null ? JsonConvert.SerializeObject(item.Done.Task.Result) : encode(item.Done.Task.Result)); Trace("reply-written");
                            }
                        }
                    }
                }
                catch (Exception exception) { Trace("pipe-error: " + exception.GetType().Name + ": " + exception.Message); if (!disposed) Thread.Sleep(200); }
                finally { lock (effectGate) { lock (lifecycleGate) { if (local != null && ReferenceEquals(connection, local)) RetireLocked(); } } }
            }
            Trace("pipe-worker-stopped");
        }
        /// <summary>
        /// Deadline is creation time plus two seconds in Stopwatch ticks.
        /// RunContinuationsAsynchronously keeps continuations of Done from running inline inside
        /// Pump's TrySetResult.
        /// </summary>
        private class Work { public Request Request; public Reply Reply; public readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously); public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2; public int Generation; public AdmissionTicket Ticket; }
        /// <summary>
        /// Revoked is set only by RetireLocked. Generation is filled in after the client connects.
        /// </summary>
        private class Connection { public NamedPipeServerStream Server; public long Birth; public long Epoch; public int Generation; public bool Revoked; }
        /// <summary>
        /// First it stops once on leaving single-player and blocks the current generation. It also
        /// calls stop when RetireLocked set the cleanup flag, or when 3 s pass after the last Ok
        /// reply. It then handles up to eight items, and every item gets Done set in the finally.
        /// An OfflineOnlyException blocks the generation, clears the handshake and replies with
        /// "loading" or "offline_only". Other errors do the same only outside single-player; in
        /// single-player they reply with an empty ErrorCode and keep the session.
        /// </summary>
        public void Pump()
        {
            var mode = ObserveMode();
            if (mode != PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop();
                wasAllowed = false;
                // The connected client stays blocked even after single-player returns, until a
                // reconnect gives it a new generation.
                blockedGeneration = generation;
                blockedMode = mode;
                handshakeGeneration = 0;
                lastActivity = 0;
            }
            else wasAllowed = true;
            // Exchange consumes the flag so each retirement causes one stop. lastActivity of 0
            // means idle, and then the timer never fires.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3 * Stopwatch.Frequency))
            {
                stop(); lastActivity = 0;
            }
            // Caps work per call; remaining items wait for the next Pump.
            var empty = 8;
            while (empty-- > 0 && queue.TryDequeue(out Work item))
            {
                Trace("pump-work");
                try
                {
                    // Stale or expired items become error replies before the mode is read again
                    // for the checks below.
                    if (item.Generation != generation || Stopwatch.GetTimestamp() > item.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen."); mode = ObserveMode();
                    // A "stop" request skips the handshake and mode checks; its reply keeps the
                    // default Ok value.
                    if (item.Request.Type == "stop") { stop(); item.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) }; continue; }
                    // In single-player the refusal reports the mode that first caused the block,
                    // not the current one.
                    if (mode != PlayMode.SinglePlayer || item.Generation == blockedGeneration) { stop(); blockedGeneration = item.Generation; throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode, ""); }
                    // The unauthenticated ticket check allows a "hello" to pass before any
                    // handshake exists. "hello" must name this game and protocol 2 and then
                    // records the handshake for its generation; any other type needs that
                    // handshake in the same generation. The accepted generation and ticket let
                    // execute re-check later through IsAdmissionCurrent or TryCommitGuarded.
                    lock (effectGate) lock (lifecycleGate) { if (item.Generation != generation || Stopwatch.GetTimestamp() > item.Deadline || (guardedAdmission && !CurrentLocked(item.Ticket, false))) throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden."); if (item.Request.Type == "hello") { if (item.Request.Game != game || item.Request.Protocol != 2) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden."); handshakeGeneration = item.Generation; } else if (handshakeGeneration != item.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen."); item.Request.AcceptedGeneration = item.Generation; item.Request.AcceptedTicket = guardedAdmission ? item.Ticket : null; }
                    // Mode is checked again after execute. If Demand throws, the reply from
                    // execute is replaced by an error reply.
                    item.Reply = execute(item.Request); OfflinePolicy.Demand(ObserveMode());
                    item.Reply.Game = game; item.Reply.Protocol = 2; item.Reply.OfflinePolicyVersion = 1; item.Reply.Mode = "singleplayer";
                    // Only successful replies restart the 3 s idle timer.
                    if (item.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException exception) { blockedGeneration = item.Generation; blockedMode = exception.Mode; handshakeGeneration = 0; stop(); item.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(exception.Mode), ErrorCode = exception.Mode == PlayMode.Loading ? "loading" : "offline_only", Error = exception.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : exception.Message }; }
                catch (Exception exception) { mode = ObserveMode(); if (mode != PlayMode.SinglePlayer) { stop(); blockedGeneration = item.Generation; blockedMode = mode; handshakeGeneration = 0; } item.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = exception.Message }; }
                finally { item.Done.TrySetResult(item.Reply); }
            }
        }

        /// <summary>
        /// Must be called while holding lifecycleGate, and is always false without guarded
        /// admission. The ticket must match the live connection, its birth, its generation and the
        /// current epoch exactly. With authenticated set, a "hello" must also have been accepted in
        /// that generation.
        /// </summary>
        private bool CurrentLocked(AdmissionTicket ticket, bool authenticated) => guardedAdmission && !disposed && !suspended && ticket != null && ReferenceEquals(ticket.Owner, this) && connection != null && !connection.Revoked && ReferenceEquals(ticket.Connection, connection) && ticket.ConnectionBirth == connection.Birth && ticket.Generation > 0 && ticket.Generation == generation && ticket.Generation == connection.Generation && ticket.BirthEpoch == connection.Epoch && ticket.BirthEpoch == admissionEpoch && ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0 && (!authenticated || handshakeGeneration == ticket.Generation);
        public bool IsAdmissionCurrent(AdmissionTicket ticket) { lock (lifecycleGate) return CurrentLocked(ticket, true); }
        /// <summary>
        /// Tickets are single-use: Consumed is set before commit runs, so even a commit that throws
        /// cannot be retried. Commit runs under both gates, so no retirement or suspension can
        /// interleave with it.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException(nameof(commit));
            lock (effectGate) lock (lifecycleGate)
            {
                if (!CurrentLocked(ticket, true) || ticket.Consumed || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true; commit(); return true;
            }
        }
        /// <summary>
        /// Callers must hold both gates. Bumping generation and epoch makes all outstanding work
        /// and tickets stale, and the cleanup flag makes the next Pump call stop. The revoked
        /// connection's server is returned so its I/O can be cancelled outside the locks.
        /// </summary>
        private NamedPipeServerStream RetireLocked()
        {
            generation++; admissionEpoch++; handshakeGeneration = 0; Interlocked.Exchange(ref cleanup, 1);
            Connection local = connection; connection = null;
            if (local == null) return null; local.Revoked = true; return local.Server;
        }
        /// <summary>
        /// Drops the current client (or the pipe still waiting for one) and clears the status mode;
        /// Serve then creates a new pipe.
        /// </summary>
        public void InvalidateSession() { ResetStatusObservation(); NamedPipeServerStream retired; lock (effectGate) lock (lifecycleGate) retired = RetireLocked(); CancelRetired(retired); }
        /// <summary>
        /// Throws unless guarded admission is on. It resets readySignal so Serve waits after its
        /// current pass, retires the session and runs managedDisarm inside both gates. The returned
        /// epoch is what TryMarkReady needs. The retired pipe is cancelled in the finally even if
        /// managedDisarm throws.
        /// </summary>
        public long SuspendUntilReady(Action managedDisarm = null)
        {
            ResetStatusObservation();
            NamedPipeServerStream retired = null; try { lock (effectGate) lock (lifecycleGate) { if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled."); if (disposed) return admissionEpoch; suspended = true; readySignal.Reset(); retired = RetireLocked(); managedDisarm?.Invoke(); return admissionEpoch; } } finally { CancelRetired(retired); }
        }
        /// <summary>
        /// Succeeds only with the epoch from the latest suspension. For example, if
        /// SuspendUntilReady returned 5 and InvalidateSession then moved the epoch to 6,
        /// TryMarkReady(5) returns false. On success it retires once more, bumping the epoch again,
        /// before Serve resumes.
        /// </summary>
        public bool TryMarkReady(long expectedEpoch)
        {
            NamedPipeServerStream retired;
            lock (effectGate) lock (lifecycleGate)
            {
                if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
                retired = RetireLocked(); suspended = false; readySignal.Set();
            }
            CancelRetired(retired); return true;
        }
        /// <summary>
        /// Calls CancelIoEx up to 30 times at 100 ms intervals, about 3 s in all, because the pipe
        /// thread may enter its blocking call only after the first cancel. It stops once the handle
        /// is closed, invalid or disposed. DangerousAddRef keeps the handle from being released
        /// during the native call.
        /// </summary>
        private void CancelRetired(NamedPipeServerStream retired)
        {
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    SafePipeHandle pipeHandle = null; bool referencePinned = false;
                    try { pipeHandle = retired.SafePipeHandle; if (pipeHandle.IsClosed || pipeHandle.IsInvalid) return; pipeHandle.DangerousAddRef(ref referencePinned); CancelIoEx(pipeHandle.DangerousGetHandle(), IntPtr.Zero); }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception exception) { Trace("pipe-cancel-error: " + exception.GetType().Name); return; }
                    finally { if (referencePinned) pipeHandle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }
        /// <summary>
        /// Sets disposed under both gates so no new work is admitted, and releases readySignal so
        /// Serve can exit. It cancels both pipes, then calls stop.
        /// </summary>
        public void Dispose()
        {
            NamedPipeServerStream retired;
            lock (effectGate) lock (lifecycleGate) { disposed = true; retired = RetireLocked(); readySignal.Set(); }
            CancelStatus();
            CancelRetired(retired);
            stop();
        }

        private readonly string name;
        /// <summary>
        /// Volatile because the pipe loops read it without a lock.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Written under both gates but read lock-free by the request loop and by Pump.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Zero means no accepted handshake; the first connection already gets generation 1.
        /// </summary>
        private volatile int handshakeGeneration;
        /// <summary>
        /// Int flag so that RetireLocked and Pump can set and consume it with Interlocked.
        /// </summary>
        private volatile int cleanup;
        /// <summary>
        /// Stopwatch timestamp of the last Ok reply, or 0 when idle. Only Pump touches it.
        /// </summary>
        private long lastActivity;
        private PlayMode blockedMode;
        /// <summary>
        /// Whether the previous Pump saw single-player, so stop runs once on the transition away
        /// from it.
        /// </summary>
        private bool wasAllowed;
        private readonly object effectGate;
        private readonly bool guardedAdmission;
        private readonly ManualResetEventSlim readySignal;
        private Connection connection;
        private long nextBirth;
        private long admissionEpoch;
        /// <summary>
        /// Incremented before use, so every issued ticket has a positive serial, which
        /// CurrentLocked requires.
        /// </summary>
        private long workSerial;
        private bool suspended;
        private NamedPipeServerStream statusServer;
        private PlayMode statusMode;
        private long statusObserved;
        /// <summary>
        /// Sequential layout mirroring the native security-attributes record passed by reference to
        /// CreateNamedPipe.
        /// </summary>
        private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        [DllImport("advapi32", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)] private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")] private static extern IntPtr LocalFree(IntPtr handle);
        /// <summary>
        /// Reads the SID from the process token and turns it into a protected DACL with a single
        /// allow entry for it. It then creates a one-instance duplex pipe with 4096-byte buffers
        /// under that DACL. All native buffers are freed in the finally, and the handle is disposed
        /// if wrapping it fails.
        /// </summary>
        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr process = IntPtr.Zero, token = IntPtr.Zero, sidText = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), 8, out process)) throw new Win32Exception();
                // The first call only learns the buffer size, so its failure result is ignored.
                GetTokenInformation(process, 1, IntPtr.Zero, 0, out int needed);
                // Bounds the size before allocating, so a nonsensical length cannot drive the
                // allocation.
                if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
                token = Marshal.AllocHGlobal(needed);
                // The returned buffer begins with a pointer to the SID, which is read and
                // converted to its string form.
                if (!GetTokenInformation(process, 1, token, needed, out needed) || !ConvertSidToStringSid(Marshal.ReadIntPtr(token), out sidText)) throw new Win32Exception();
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidText) + ")", 1u, out descriptor, out _)) throw new Win32Exception();
                var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                var handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, 0x80000 | 3, 8, 1, 4096, 4096, 0, ref attributes);
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new Win32Exception();
                var safe = new SafePipeHandle(handle, true);
                // The handle is wrapped as a synchronous server stream; the stream then owns it.
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
                catch { safe.Dispose(); throw; }
            }
            finally { if (process != IntPtr.Zero) CloseHandle(process); if (token != IntPtr.Zero) Marshal.FreeHGlobal(token); if (sidText != IntPtr.Zero) LocalFree(sidText); if (descriptor != IntPtr.Zero) LocalFree(descriptor); }
        }

        /// <summary>
        /// Amount must be finite and non-negative, and the result finite, within [minimum, maximum]
        /// and whole when integer is set. Example: current 10, Subtract 15, minimum 0 gives -5,
        /// which throws. Add 2.5 with integer set gives 12.5, which also throws.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0) throw new System.ArgumentException("Ungültiger Betrag.");
            double result;
            switch (request.Operation)
            {
                case "Set": result = request.Amount; break;
                case "Add": result = current + request.Amount; break;
                case "Subtract": result = current - request.Amount; break;
                default: throw new System.ArgumentException("Unbekannte Rechenart.");
            }
            if (double.IsNaN(result) || double.IsInfinity(result) || result < minimum || result > maximum || (integer && result != Math.Truncate(result))) throw new System.ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return result;
        }

        /// <summary>
        /// Holds the status reply values. StatusResponse writes them field by field, never through
        /// JsonConvert.
        /// </summary>
        private sealed class TransportStatusEnvelope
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
