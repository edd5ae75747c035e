/*
 * Runs a named-pipe request bridge between an external client and a game module, and calls the
 * execute callback only on the thread that calls Pump, never on the pipe threads. A Serve thread
 * accepts one client at a time, reads newline-terminated requests, queues them as Work and blocks
 * until Pump fills in a Reply. A second thread answers one-line status polls on a separate pipe
 * without touching that queue. Pump refuses work unless the probed play mode is single player and
 * a hello for the same session generation was accepted first. RetireLocked bumps the generation
 * and admission-epoch counters under effectGate and then lifecycleGate, which invalidates queued
 * work and AdmissionTicket holders whenever a session is invalidated, suspended, resumed or
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using GarvaRel.Access;

namespace GarvaRel.Modules
{
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Win32 imports used by CreateServer to build a pipe whose access list names only the
        /// current user's SID, and by CancelRetired to abort blocked pipe I/O.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        /// <summary>
        /// Layout passed to CreateNamedPipe; Inherit stays 0 because CreateServer's initializer
        /// never sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }

        [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError=true)] private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")] private static extern IntPtr LocalFree(IntPtr handle);

        /// <summary>
        /// Token information class requested from GetTokenInformation; the returned buffer begins
        /// with a pointer to the user SID, which CreateServer reads.
        /// </summary>
        private const int TokenUser = 1;

        /// <summary>
        /// Unblocks a thread waiting on a retired pipe by issuing CancelIoEx from the thread pool,
        /// once every 100 ms for up to 30 attempts (about three seconds). Repeating matters because
        /// a cancel issued before Serve or ServeStatus enters WaitForConnection or Read has nothing
        /// to cancel. The loop ends as soon as the stream is disposed or its handle is closed.
        /// </summary>
        private void CancelRetired(NativePipeStream retired)
        {
            // Null when nothing was retired, for example when RetireLocked found no current
            // connection.
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    SafeFileHandle raw = null;
                    bool referenced = false;
                    try
                    {
                        raw = retired.SafeFileHandle;
                        if (raw.IsClosed || raw.IsInvalid) return;
                        // The AddRef keeps the handle from being closed and its value reused while
                        // CancelIoEx runs; the finally releases it only if the AddRef succeeded.
                        raw.DangerousAddRef(ref referenced);
                        CancelIoEx(raw.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception exception)
                    {
                        Trace("pipe-cancel-error: " + exception.GetType().Name);
                        return;
                    }
                    finally
                    {
                        if (referenced) raw.DangerousRelease();
                    }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }

        /// <summary>
        /// Reports a work item's progress to the optional observer as integers: the request type
        /// and id become small codes (unknown types 0, any other non-empty id 4), together with the
        /// ticket's connection birth, work serial and deadline. Stage 1 is reported at enqueue, 2
        /// at dequeue, 3 and 7 around completion in Pump, 4 after the reply is written, 5 on wait
        /// timeout and 6 when RetireLocked discards work. Any exception is swallowed, so
        /// observation cannot change a request's outcome.
        /// </summary>
        private void ObserveWork(int stage, Work work, int outcome)
        {
            try
            {
                // Work without a ticket is never reported; the Work that Serve creates always gets
                // one.
                if (workObservation == null || work == null || work.Ticket == null) return;
                int kind;
                switch (work.Request.Type)
                {
                case "hello": kind = 1; break;
                case "read": kind = 2; break;
                case "action": kind = 3; break;
                case "stop": kind = 4; break;
                default: kind = 0; break;
                }
                int action;
                switch (work.Request.Id)
                {
                case "cash-add-1000": action = 1; break;
                case "restock-instant": action = 2; break;
                case "research-instant": action = 3; break;
                case "": action = 0; break;
                default: action = 4; break;
                }
                workObservation(stage, work.Ticket.ConnectionBirth, work.Ticket.WorkSerial, work.Deadline, kind, action, outcome);
            }
            catch { }
        }

        /// <summary>
        /// Hooks for a background admission path. BackgroundHello runs after an Ok hello in Pump,
        /// and BackgroundHelloConfirmed must then return true. BackgroundHelloFailed runs for each
        /// hello that Pump completes without an Ok reply. BackgroundRetired runs inside
        /// RetireLocked while both locks are held.
        /// </summary>
        internal Action<AdmissionTicket> BackgroundHello;
        internal Action<AdmissionTicket> BackgroundHelloFailed;
        internal Action BackgroundRetired;
        internal Func<AdmissionTicket, bool> BackgroundHelloConfirmed;

        public int SessionGeneration
        {
            // Read without a lock; the volatile field yields the latest value, but it can change
            // right after.
            get { return generation; }
        }
        public long AdmissionEpoch
        {
            get { lock (lifecycleGate) return admissionEpoch; }
        }
        public bool AdmissionReady
        {
            // False after disposal and, with guarded admission, while suspended between
            // SuspendUntilReady and TryMarkReady.
            get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); }
        }

        private readonly string game;
        private readonly WorkQueue queue = new WorkQueue();
        private readonly Func<Request,Reply> execute;
        private readonly Action stop;
        private readonly Func<PlayMode> probeMode;
        private readonly Action<string> diagnostic;
        private readonly WorkObservation workObservation;
        /// <summary>
        /// Generation whose hello Pump accepted; 0 means no handshake, and any non-stop request
        /// from another generation is refused.
        /// </summary>
        private volatile int handshakeGeneration;
        /// <summary>
        /// Generation in which a non-single-player mode was seen. Work from that generation stays
        /// refused even after the mode returns to single player, so the client must reconnect (new
        /// generation) and send hello again. The initial -1 matches no generation, because
        /// generation starts at 0 and only grows.
        /// </summary>
        private int blockedGeneration = -1;
        /// <summary>
        /// Mode named in the refusal when the live probe already reads single player again.
        /// </summary>
        private PlayMode blockedMode;
        /// <summary>
        /// Lets Pump call stop only on the transition out of single player, not on every pump while
        /// blocked.
        /// </summary>
        private bool wasAllowed = false;
        private readonly string name;
        private volatile bool disposed;
        /// <summary>
        /// Bumped when Serve accepts a client and by every RetireLocked; Work and tickets carry the
        /// value they were created under and are rejected once it moves.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Set to 1 by RetireLocked, possibly on a pipe thread, and consumed by Pump, so the
        /// resulting stop call runs on the Pump thread.
        /// </summary>
        private volatile int cleanup;
        /// <summary>
        /// Timestamp of the last Ok reply; 0 means idle. More than three seconds past it makes
        /// NeedsPump true and makes Pump call stop.
        /// </summary>
        private long lastActivity;
        /// <summary>
        /// May be supplied by the caller; wherever both gates are held, effectGate is taken first.
        /// </summary>
        private readonly object effectGate;
        private readonly object lifecycleGate = new object();
        private readonly bool guardedAdmission;
        /// <summary>
        /// Reset while suspended, which blocks Serve before it creates a pipe; set when ready or
        /// disposed.
        /// </summary>
        private readonly ManualResetEvent readySignal;
        private Connection connection;
        /// <summary>
        /// Incremented for each pipe Serve registers and carried in tickets as ConnectionBirth.
        /// </summary>
        private long nextBirth;
        /// <summary>
        /// Bumped by every retirement; SuspendUntilReady returns it, and TryMarkReady resumes only
        /// if it has not moved since.
        /// </summary>
        private long admissionEpoch;
        /// <summary>
        /// Per-work sequence number starting at 1, so CurrentLocked can require WorkSerial &gt; 0.
        /// </summary>
        private long workSerial;
        private bool suspended;
        private readonly object statusGate = new object();
        /// <summary>
        /// Random per bridge instance and returned as BootId, so a status client sees a different
        /// value after the bridge is recreated.
        /// </summary>
        private readonly string statusBoot = Guid.NewGuid().ToString("N");
        private NativePipeStream statusServer;
        private PlayMode statusMode = PlayMode.Unknown;
        /// <summary>
        /// Stopwatch timestamp of statusMode; 0 means no observation, which StatusResponse reports
        /// as unknown.
        /// </summary>
        private long statusObserved;

        /// <summary>
        /// Values for the status reply; StatusResponse writes them field by field in this order
        /// instead of serializing the class.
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

        /// <summary>
        /// Probes the mode through OfflinePolicy and records it with a timestamp for status polls.
        /// Pump calls it at the start and before and after each work item, so the recorded mode
        /// stays fresh while Pump keeps running.
        /// </summary>
        private PlayMode ObserveMode()
        {
            PlayMode observed = OfflinePolicy.Probe(probeMode);
            lock (statusGate)
            {
                statusMode = observed;
                statusObserved = Stopwatch.GetTimestamp();
            }
            return observed;
        }
        /// <summary>
        /// Called on invalidation and suspension, so a status poll reports unknown instead of a
        /// mode from the previous session.
        /// </summary>
        private void ResetStatusObservation()
        {
            lock (statusGate)
            {
                statusMode = PlayMode.Unknown;
                statusObserved = 0;
            }
        }
        /// <summary>
        /// Parses one status request strictly and builds the reply line. The request must be a
        /// single JSON object holding exactly Type, Game and Protocol once each, with Type and Game
        /// as strings, Protocol as an integer, and nothing after the closing brace. Anything else
        /// throws IOException, and ServeStatus then drops the connection without replying. For
        /// example, {"Type":"status","Game":&lt;this game&gt;,"Protocol":2} passes, while the same
        /// object with an extra property or with Protocol 2.0 fails.
        /// </summary>
        private string StatusResponse(string input)
        {
            string type = null, requestGame = null;
            int protocol = -1;
            using (var text = new StringReader(input))
            using (var json = new JsonTextReader(text))
            {
                json.MaxDepth = 2;
                if (!json.Read() || json.TokenType != JsonToken.StartObject) throw new IOException("Status object required.");
                var seen = new HashSet<string>(StringComparer.Ordinal); bool complete = false;
                while (json.Read())
                {
                    if (json.TokenType == JsonToken.EndObject) { complete = true; break; }
                    if (json.TokenType != JsonToken.PropertyName) throw new IOException("Status property required.");
                    string name = (string)json.Value;
                    // seen.Add rejects a repeated name; the Read that follows advances to the
                    // value.
                    if (!seen.Add(name) || !json.Read()) throw new IOException("Duplicate/missing status property.");
                    if (name == "Type" || name == "Game")
                    {
                        if (json.TokenType != JsonToken.String) throw new IOException("Status string required.");
                        if (name == "Type") type = (string)json.Value; else requestGame = (string)json.Value;
                    }
                    else if (name == "Protocol" && json.TokenType == JsonToken.Integer)
                    {
                        // Convert throws for integers outside the Int32 range, and that is
                        // reported as IOException too.
                        try { protocol = Convert.ToInt32(json.Value); } catch (Exception) { throw new IOException("Invalid status protocol."); }
                    }
                    else throw new IOException("Unexpected status property.");
                }
                // A count of 3 means exactly the three allowed names, since any other name already
                // threw; Read returning true means trailing content.
                if (!complete || seen.Count != 3 || json.Read()) throw new IOException("Invalid status envelope.");
            }
            // Game must equal this bridge's game exactly, using ordinal comparison.
            if (type != "status" || requestGame != game || protocol != 2) throw new IOException("Invalid status identity/protocol/request.");
            AssemblyName assemblyName = typeof(EngineBridge).Assembly.GetName();
            var envelope = new TransportStatusEnvelope
            {
                Ok = true, StatusProtocol = 1, Protocol = 2, OfflinePolicyVersion = 1,
                Game = game, BootId = statusBoot, Module = assemblyName.Name,
                ModuleMvid = typeof(EngineBridge).Module.ModuleVersionId.ToString("N"),
                Version = assemblyName.Version.ToString(), Mode = "unknown", ModeAgeMs = -1
            };
            lock (statusGate)
            {
                // The mode is reported only if it was observed under two seconds ago. For example,
                // an age of 0.35 × Frequency ticks gives ModeAgeMs 350, while no observation or an
                // older one leaves "unknown" and -1. age >= 0 rejects a timestamp from the future.
                long age = Stopwatch.GetTimestamp() - statusObserved;
                if (statusObserved > 0 && age >= 0 && age < 2L * Stopwatch.Frequency)
                {
                    envelope.Mode = OfflinePolicy.Wire(statusMode);
                    envelope.ModeAgeMs = age * 1000 / Stopwatch.Frequency;
                }
            }
            StringWriter output = new StringWriter(CultureInfo.InvariantCulture);
            using (JsonTextWriter writer = new JsonTextWriter(output))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Ok"); writer.WriteValue(envelope.Ok);
                writer.WritePropertyName("StatusProtocol"); writer.WriteValue(envelope.StatusProtocol);
                writer.WritePropertyName("Protocol"); writer.WriteValue(envelope.Protocol);
                writer.WritePropertyName("OfflinePolicyVersion"); writer.WriteValue(envelope.OfflinePolicyVersion);
                writer.WritePropertyName("Game"); writer.WriteValue(envelope.Game);
                writer.WritePropertyName("BootId"); writer.WriteValue(envelope.BootId);
                writer.WritePropertyName("Module"); writer.WriteValue(envelope.Module);
                writer.WritePropertyName("ModuleMvid"); writer.WriteValue(envelope.ModuleMvid);
                writer.WritePropertyName("Version"); writer.WriteValue(envelope.Version);
                writer.WritePropertyName("Mode"); writer.WriteValue(envelope.Mode);
                writer.WritePropertyName("ModeAgeMs"); writer.WriteValue(envelope.ModeAgeMs);
                writer.WriteEndObject(); writer.Flush(); return output.ToString();
            }
        }
        // New clients expose a low-priority status projection without touching
        // the action queue. Disconnecting from a status poll must never retire
        // an unrelated active action connection.
        private void ServeStatus()
        {
            // Each iteration serves one connection: create the status pipe, publish it in
            // statusServer so CancelStatus can abort the wait, read one line of at most 512
            // characters, answer it, and dispose the pipe, which disconnects the client. A request
            // that ends without a newline gets no reply.
            while (!disposed)
            {
                NativePipeStream server = null;
                try
                {
                    using (NativePipeStream current = CreateServer(name + "-status"))
                    {
                        server = current;
                        lock (statusGate)
                        {
                            // Checking disposed under statusGate means Dispose either finds this
                            // pipe in statusServer and cancels it, or this thread sees disposed
                            // and never waits.
                            if (disposed) break;
                            statusServer = current;
                        }
                        current.WaitForConnection();
                        if (disposed) break;
                        using (StreamReader reader = new StreamReader(current, new UTF8Encoding(false, true), false, 4096))
                        using (StreamWriter writer = new StreamWriter(current, new UTF8Encoding(false), 4096))
                        {
                            writer.AutoFlush = true;
                            StringBuilder request = new StringBuilder();
                            int value;
                            while ((value = reader.Read()) >= 0 && value != '\n')
                            {
                                // Status requests must not share the command parser cap.
                                if (request.Length >= 512) throw new IOException("Status request too large.");
                                request.Append((char)value);
                            }
                            // value >= 0 here means the loop stopped at '\n'.
                            if (value >= 0 && !disposed) writer.WriteLine(StatusResponse(request.ToString()));
                        }
                    }
                }
                catch (Exception)
                {
                    // Failures, including oversized or malformed requests, drop the client and
                    // retry after 200 ms.
                    if (!disposed) Thread.Sleep(200);
                }
                finally
                {
                    // Clears the slot only if it still holds this iteration's pipe.
                    lock (statusGate) { if (ReferenceEquals(statusServer, server)) statusServer = null; }
                }
            }
        }

        public bool NeedsPump
        {
            get
            {
                // True for queued work, for a cleanup left by RetireLocked, or when more than
                // three seconds have passed since the last Ok reply, which Pump turns into a stop
                // call.
                return queue.HasWork || Interlocked.CompareExchange(ref cleanup, 0, 0) != 0 ||
                    (lastActivity != 0 &&
                     (Stopwatch.GetTimestamp() - lastActivity > 3L * Stopwatch.Frequency));
            }
        }

        /// <summary>
        /// Validates and applies an amount change for a numeric game value. Amount must be finite
        /// and non-negative, so the direction comes only from Operation. The result must lie within
        /// minimum..maximum and, when integer is set, have no fraction. For example, current 500
        /// with Add 1000 and range 0..100000 gives 1500, while Subtract 600 yields -100 and throws.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum,
            bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0)
                throw new ArgumentException("Ungültiger Betrag.");
            double target;
            switch (request.Operation)
            {
            case "Set": target = request.Amount; break;
            case "Add": target = current + request.Amount; break;
            case "Subtract": target = current - request.Amount; break;
            default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (double.IsNaN(target) || double.IsInfinity(target) || target < minimum || target > maximum ||
                (integer && target != Math.Truncate(target)))
                throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return target;
        }

        /// <summary>
        /// Processes queued work on the calling thread, at most eight items per call, matching the
        /// queue's capacity. It first stops effects and blocks the current generation when the mode
        /// is not single player, then runs any pending cleanup or idle stop. Each item is then
        /// rechecked for expiry, mode, session and handshake before execute runs, and it is always
        /// completed so the waiting Serve thread can write a reply.
        /// </summary>
        public void Pump()
        {
            PlayMode observedMode = ObserveMode();
            if (observedMode != PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop();
                wasAllowed = false;
                // Blocking here makes work already queued in this generation fail, even if the
                // mode flips back before that work is dequeued.
                blockedGeneration = generation;
                blockedMode = observedMode;
                handshakeGeneration = 0;
                lastActivity = 0;
            }
            else wasAllowed = true;
            // Exchange clears the flag atomically, so a retirement after this point triggers
            // another stop on the next pump.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 ||
                (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3L * Stopwatch.Frequency))
            {
                stop(); lastActivity = 0;
            }
            int budget = 8;
            Work work;
            while (budget-- > 0 && queue.TryDequeue(out work))
            {
                Trace("pump-work");
                ObserveWork(2, work, 0);
                try
                {
                    // Early check; it is repeated under the locks below because a retirement can
                    // happen in between.
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline)
                        throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    observedMode = ObserveMode();
                    // stop needs neither a handshake nor single-player mode, so a client can halt
                    // effects even while blocked.
                    if (work.Request.Type == "stop")
                    {
                        stop(); work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(observedMode) }; continue;
                    }
                    // If the probe already reads single player again, blockedMode names the mode
                    // that caused the block.
                    if (observedMode != PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                    {
                        stop(); blockedGeneration = work.Generation; throw new OfflineOnlyException(observedMode == PlayMode.SinglePlayer ? blockedMode : observedMode, "");
                    }
                    // Holding both locks during these checks means RetireLocked cannot run between
                    // validating the session and recording the accepted generation and ticket;
                    // execute itself runs after the locks are released.
                    lock (effectGate) lock (lifecycleGate)
                    {
                        if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline ||
                            (guardedAdmission && !CurrentLocked(work.Ticket, false)))
                            throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                        // hello must name this game and protocol 2; accepting it records the
                        // handshake that every later non-stop request in this generation needs.
                        if (work.Request.Type == "hello")
                        {
                            if (work.Request.Game != game || work.Request.Protocol != 2)
                                throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                            handshakeGeneration = work.Generation;
                        }
                        else if (handshakeGeneration != work.Generation)
                            throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                        // Stamped on the request, so execute receives the generation and, with
                        // guarded admission, the ticket it was admitted under.
                        work.Request.AcceptedGeneration = work.Generation;
                        work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                    }
                    work.Reply = execute(work.Request);
                    // The mode is checked again after execute; the reply is marked as a
                    // single-player reply only once OfflinePolicy.Demand returns.
                    OfflinePolicy.Demand(ObserveMode());
                    work.Reply.Game = game;
                    work.Reply.Protocol = 2;
                    work.Reply.OfflinePolicyVersion = 1;
                    work.Reply.Mode = "singleplayer";
                    // With a background hook, an Ok hello is kept only if the ticket is current
                    // and unexpired both before and after BackgroundHello, and
                    // BackgroundHelloConfirmed returns true. Otherwise the IOException turns it
                    // into a failed reply, and the finally calls BackgroundHelloFailed.
                    if (work.Request.Type == "hello" && work.Reply.Ok && BackgroundHello != null)
                    {
                        if (!IsBackgroundAdmissionCurrent(work.Ticket))
                            throw new IOException("HELLO expired before background admission.");
                        BackgroundHello(work.Ticket);
                        OfflinePolicy.Demand(ObserveMode());
                        if (!IsBackgroundAdmissionCurrent(work.Ticket) || BackgroundHelloConfirmed == null ||
                            !BackgroundHelloConfirmed(work.Ticket))
                            throw new IOException("HELLO retired during background admission.");
                    }
                    // Only Ok replies refresh the idle timer.
                    if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException e)
                {
                    // Live mode changed while this item was queued/executing, or
                    // the game did not reach its completion phase yet.
                    blockedGeneration = work.Generation; blockedMode = e.Mode; handshakeGeneration = 0;
                    stop();
                    // ErrorCode is "loading" when the mode is PlayMode.Loading, and "offline_only"
                    // for every other refused mode.
                    work.Reply = new Reply { Ok=false, Game=game, Mode=OfflinePolicy.Wire(e.Mode),
                        ErrorCode=e.Mode==PlayMode.Loading?"loading":"offline_only",
                        Error=e.Mode==PlayMode.Loading?"Einzelspieler-Spielstand wird geladen.":e.Message };
                }
                catch (Exception e)
                {
                    // For other failures the mode is probed again. If it left single player, the
                    // generation is blocked as above; otherwise the error goes back with an empty
                    // ErrorCode, and the session stays usable.
                    observedMode = ObserveMode();
                    if (observedMode != PlayMode.SinglePlayer)
                    {
                        stop(); blockedGeneration = work.Generation; blockedMode = observedMode; handshakeGeneration = 0;
                    }
                    work.Reply = new Reply { Ok=false, Game=game, Mode=OfflinePolicy.Wire(observedMode),
                        ErrorCode=observedMode==PlayMode.SinglePlayer?"":"offline_only", Error=e.Message };
                }
                finally
                {
                    // The finally also runs after the continue for stop requests, so those are
                    // completed here too.
                    if (work.Request.Type == "hello" && (work.Reply == null || !work.Reply.Ok) && BackgroundHelloFailed != null)
                        BackgroundHelloFailed(work.Ticket);
                    ObserveWork(3, work, work.Reply != null && work.Reply.Ok ? 1 : 2);
                    // Completing the item releases the Serve thread waiting on it; stages 3 and 7
                    // bracket that hand-off.
                    work.Done.TrySetResult(work.Reply);
                    ObserveWork(7, work, work.Reply != null && work.Reply.Ok ? 1 : 2);
                }
            }
        }

        /// <summary>
        /// One-shot result slot between Pump and the waiting Serve thread. Wait turns the timeout
        /// into a Stopwatch deadline and waits on the monitor in slices no longer than the timeout
        /// until it is completed or the deadline passes, so early wakeups loop back. For 2500 ms
        /// the deadline is now + 2.5 × Frequency ticks; a remainder that rounds below 1 ms still
        /// waits 1 ms.
        /// </summary>
        private sealed class Completion
        {
            private readonly object gate = new object();
            private bool completed;
            public Reply Result;
            public bool Wait(int milliseconds)
            {
                long due = Stopwatch.GetTimestamp() + Stopwatch.Frequency * milliseconds / 1000;
                lock (gate)
                {
                    while (!completed)
                    {
                        long remaining = due - Stopwatch.GetTimestamp();
                        if (remaining <= 0) return false;
                        Monitor.Wait(gate, Math.Max(1, (int)Math.Min(
                            milliseconds, remaining * 1000 / Stopwatch.Frequency)));
                    }
                    return true;
                }
            }
            public void TrySetResult(Reply reply)
            {
                lock (gate)
                {
                    // The first result wins and later calls are ignored, so an item is never
                    // completed twice.
                    if (completed) return;
                    Result = reply; completed = true; Monitor.PulseAll(gate);
                }
            }
        }

        /// <summary>
        /// Capacity 8; a ninth Enqueue throws IOException, which ends that session in Serve's
        /// catch.
        /// </summary>
        private sealed class WorkQueue
        {
            private readonly Queue<Work> items = new Queue<Work>();
            public bool HasWork { get { lock(items) return items.Count != 0; } }
            public void Enqueue(Work work)
            {
                lock(items) { if (items.Count >= 8) throw new IOException("Request queue full"); items.Enqueue(work); }
            }
            public bool TryDequeue(out Work work)
            {
                lock(items) { if (items.Count == 0) { work = null; return false; } work = items.Dequeue(); return true; }
            }
        }

        private sealed class Work {
            public Request Request;
            public Reply Reply;
            public int Generation;
            public readonly Completion Done = new Completion();
            public AdmissionTicket Ticket;
            /// <summary>
            /// The deadline is two seconds after construction, while Serve waits 2.5 s, so work
            /// that Pump reaches too late is normally answered as expired before the Serve thread
            /// gives up.
            /// </summary>
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }

        /// <summary>
        /// Per-pipe state: Birth and Epoch are fixed when Serve registers the pipe, Generation is
        /// set when a client connects, and Revoked is set by RetireLocked. Serve and CurrentLocked
        /// compare all of them with the bridge's current values.
        /// </summary>
        private sealed class Connection
        {
            public NativePipeStream Server;
            public long Birth;
            public long Epoch;
            public int Generation;
            public bool Revoked;
        }

        /// <summary>
        /// Stores the callbacks and starts both pipe threads immediately; the pipe name combines
        /// the game and the process id. With guarded admission the bridge starts suspended, so
        /// Serve waits on readySignal until TryMarkReady. A null probeMode always reports Unknown,
        /// so Pump refuses every request except stop.
        /// </summary>
        public EngineBridge(string game,Func<Request,Reply> execute,Action stop,Func<PlayMode> probeMode,Action<string> diagnostic=null,bool guardedAdmission=false,object effectGate=null,WorkObservation workObservation=null)
        { this.game=game;this.execute=execute;this.stop=stop;this.probeMode=probeMode ?? (()=>PlayMode.Unknown);this.diagnostic=diagnostic;this.workObservation=workObservation;this.guardedAdmission=guardedAdmission;this.effectGate=effectGate ?? new object();suspended=guardedAdmission;readySignal=new ManualResetEvent(!suspended);name="GarvaRel-"+game+"-"+Process.GetCurrentProcess().Id; new Thread(Serve){IsBackground=true,Name="GarvaRel IPC"}.Start();new Thread(ServeStatus){IsBackground=true,Name="Lanrenix status IPC"}.Start(); }
        /// <summary>
        /// Exceptions from the diagnostic callback are swallowed.
        /// </summary>
        private void Trace(string message) { try { if (diagnostic!=null) diagnostic(message); } catch {} }

        /// <summary>
        /// Accept loop: wait until not suspended, create the pipe and register it as the current
        /// connection, wait for a client, then give it a new generation and serve its requests one
        /// at a time, each blocking until Pump completes it. Any exit, error or timeout reaches the
        /// finally, which retires the connection if it is still current.
        /// </summary>
        private void Serve()
        {
            while(!disposed)
            {
                Connection connection = null;
                try
                {
                    Trace("before-ready-wait");
                    readySignal.WaitOne();
                    if (disposed) break;
                    using (NativePipeStream server = CreateServer(name))
                    {
                        lock (effectGate) lock (lifecycleGate)
                        {
                            // continue here releases the locks and disposes the pipe; connection
                            // is still null, so the finally retires nothing.
                            if (disposed || (guardedAdmission && suspended)) continue;
                            connection = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch };
                            this.connection = connection;
                        }
                        Trace("pipe-created");
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        lock (effectGate) lock (lifecycleGate)
                        {
                            // A retirement while waiting for a client leaves this connection
                            // revoked or replaced, or the epoch changed, so the client is dropped
                            // before it gets a generation.
                            if (disposed || connection==null || !ReferenceEquals(this.connection, connection) || connection.Revoked ||
                                (guardedAdmission && (suspended || connection.Epoch != admissionEpoch))) continue;
                            // Each accepted client gets generation + 1; for example, generation 3
                            // becomes 4, and everything tagged 3 is stale from then on.
                            generation = connection.Generation = generation + 1;
                        }
                        using (StreamReader reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096))
                        using (StreamWriter writer = new StreamWriter(server, new UTF8Encoding(false), 4096))
                        {
                            writer.AutoFlush = true;
                            while(!disposed && generation==connection.Generation && server.IsConnected){ StringBuilder sb=new StringBuilder(); int c; while((c=reader.Read())>=0 && c!='\n'){ if(sb.Length>=4096) throw new IOException("Request too large"); sb.Append((char)c);} if(c<0) break; Request request=WireCodec.Read(sb.ToString());
                                Trace("request-decoded");
                                // The session checks are repeated under the locks before
                                // enqueuing, so no work is queued for a connection that was
                                // retired while its line was being read; break leaves the session.
                                Work work; lock (effectGate) lock (lifecycleGate) {
                                    if (disposed || connection==null || !ReferenceEquals(this.connection, connection) || connection.Revoked || generation != connection.Generation ||
                                        (guardedAdmission && (suspended || connection.Epoch != admissionEpoch))) break;
                                    work = new Work { Request = request, Generation = generation };
                                    // The ticket captures the connection, generation, birth, both
                                    // epochs, a new serial and the work deadline, and
                                    // CurrentLocked checks all of them again later.
                                    work.Ticket = new AdmissionTicket(this, connection, generation, connection.Birth, connection.Epoch,
                                        admissionEpoch, ++workSerial, work.Deadline);
                                    queue.Enqueue(work);
                                    ObserveWork(1, work, 0); }
                                Trace("work-enqueued");
                                // 2.5 s is longer than the two-second work deadline; a timeout
                                // throws and ends the session.
                                if(!work.Done.Wait(2500))
                                {
                                    ObserveWork(5, work, 4); throw new IOException("Game update timeout");
                                }
                                writer.WriteLine(WireCodec.Write(work.Done.Result)); Trace("reply-written");
                                ObserveWork(4, work, work.Done.Result != null && work.Done.Result.Ok ? 1 : 2);
                            } } }
                }
                catch (Exception e) { Trace("pipe-error: "+e.GetType().Name+": "+e.Message); if(!disposed) Thread.Sleep(200); }
                finally
                {
                    // Retiring only the still-current connection keeps a late finally from
                    // retiring a newer session.
                    lock (effectGate) lock (lifecycleGate)
                    {
                        if (connection!=null && ReferenceEquals(this.connection, connection)) RetireLocked();
                    }
                }
            }
            Trace("pipe-worker-stopped");
        }

        // Caller holds lifecycleGate.
        private bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            // True only under guarded admission while the ticket still matches the live
            // connection, birth, generation and both epochs, and the bridge is neither disposed
            // nor suspended. With authenticated set, it also requires a hello accepted in the
            // ticket's generation; Pump passes false because it checks the hello itself.
            return guardedAdmission && !disposed && !suspended && ticket != null &&
                ReferenceEquals(ticket.Owner, this) && connection != null && !connection.Revoked &&
                ReferenceEquals(ticket.Connection, connection) && ticket.ConnectionBirth == connection.Birth &&
                ticket.Generation > 0 && ticket.Generation == generation && ticket.Generation == connection.Generation &&
                ticket.BirthEpoch == connection.Epoch && ticket.BirthEpoch == admissionEpoch &&
                ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0 &&
                (!authenticated || handshakeGeneration == ticket.Generation);
        }

        public bool IsAdmissionCurrent(AdmissionTicket ticket)
        {
            // Requires the handshake, unlike the check Pump makes before accepting a hello.
            lock (lifecycleGate)
                return CurrentLocked(ticket, true);
        }

        /// <summary>
        /// Runs commit at most once per ticket, and only while the ticket is current, authenticated
        /// and unexpired; otherwise it returns false without calling commit. commit runs under both
        /// locks, so no retirement can interleave with it. Consumed is set first, so a commit that
        /// throws still uses up the ticket.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate) lock (lifecycleGate)
            {
                if (!CurrentLocked(ticket, true) || ticket.Consumed ||
                    Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true;
                commit();
                return true;
            }
        }

        internal bool IsBackgroundAdmissionCurrent(AdmissionTicket ticket)
        {
            // Adds the ticket's deadline, two seconds after its Work was created.
            lock (lifecycleGate)
                return CurrentLocked(ticket, true) && Stopwatch.GetTimestamp() <= ticket.Deadline;
        }

        internal bool IsBackgroundConnectionCurrent(AdmissionTicket ticket)
        {
            lock (lifecycleGate)
            {
                // Instead of the deadline, this requires an Ok reply within the last three
                // seconds; now >= lastActivity rejects a timestamp from the future.
                long now = Stopwatch.GetTimestamp();
                return CurrentLocked(ticket, true) && lastActivity > 0 && now >= lastActivity &&
                        now - lastActivity <= 3L * Stopwatch.Frequency;
            }
        }

        // Caller holds both locks.
        private NativePipeStream RetireLocked()
        {
            // Bumping both counters makes every outstanding ticket and all queued or in-flight
            // Work stale at once.
            generation++;
            admissionEpoch++;
            if (BackgroundRetired != null) BackgroundRetired();
            Work discarded;
            // Queued work is answered with a "loading" failure rather than dropped, so each
            // waiting Serve thread still gets a reply.
            while (queue.TryDequeue(out discarded))
            {
                ObserveWork(6, discarded, 3);
                discarded.Done.TrySetResult(new Reply { Ok=false, Game=game, Mode="loading", ErrorCode="loading", Error="Session retired; action discarded." });
            }
            handshakeGeneration = 0;
            // stop is not called here; Pump calls it on its own thread when it sees this flag.
            Interlocked.Exchange(ref cleanup, 1);
            Connection retired = connection;
            connection = null;
            if (retired == null) return null;
            retired.Revoked = true;
            // The pipe is returned rather than cancelled here, so callers can pass it to
            // CancelRetired after leaving the locks.
            return retired.Server;
        }

        /// <summary>
        /// Ends the current session from outside; the client must reconnect and send hello again.
        /// </summary>
        public void InvalidateSession()
        {
            ResetStatusObservation();
            NativePipeStream retired;
            lock (effectGate) lock (lifecycleGate) retired = RetireLocked();
            CancelRetired(retired);
        }

        /// <summary>
        /// Setting readySignal wakes a Serve thread blocked while suspended, so it sees disposed
        /// and exits. Both pipes' pending waits are then cancelled, and stop runs last, outside the
        /// locks.
        /// </summary>
        public void Dispose()
        {
            NativePipeStream retired;
            lock (effectGate) lock (lifecycleGate)
            {
                disposed = true; retired = RetireLocked(); readySignal.Set();
            }
            CancelStatus();
            CancelRetired(retired);
            stop();
        }

        private void CancelStatus()
        {
            NativePipeStream retired;
            // statusServer is read under statusGate, so it is either null or the pipe ServeStatus
            // is currently using.
            lock (statusGate) retired = statusServer;
            CancelRetired(retired);
        }

        /// <summary>
        /// Closes admission in guarded mode: it retires the session, keeps Serve from creating new
        /// pipes, and runs managedDisarm under both locks. It returns the epoch after retirement
        /// for use with TryMarkReady; for example, epoch 4 becomes 5, and 5 is returned. If
        /// anything retires again first, the epoch is 6 and TryMarkReady(5) is refused. On a
        /// disposed bridge it returns the epoch unchanged, and the retired pipe is cancelled even
        /// if managedDisarm throws.
        /// </summary>
        public long SuspendUntilReady(Action managedDisarm = null)
        {
            ResetStatusObservation();
            NativePipeStream retired = null;
            try
            {
                lock (effectGate) lock (lifecycleGate)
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
            NativePipeStream retired;
            lock (effectGate) lock (lifecycleGate)
            {
                // Resumes only if still suspended at the expected epoch. It retires once more,
                // bumping the epoch, before setting readySignal, so nothing from the suspended
                // period stays current.
                if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch)
                    return false;
                retired = RetireLocked();
                suspended = false; readySignal.Set();
            }
            CancelRetired(retired); return true;
        }

        /// <summary>
        /// Creates one server instance of the named pipe with a protected access list that grants
        /// full access only to the token user's SID. Native buffers and handles are freed in the
        /// finally whether creation succeeds or fails; on success the pipe handle belongs to the
        /// returned stream.
        /// </summary>
        private static NativePipeStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, info = IntPtr.Zero, sidString = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), (uint)TokenAccessLevels.Query, out token))
                    throw new Win32Exception();
                int needed;
                // This first call only reports the buffer size, so its return value is ignored;
                // the size must be at least one pointer and at most 64 KiB.
                GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out needed);
                if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
                info = Marshal.AllocHGlobal(needed);
                // Marshal.ReadIntPtr reads the SID pointer at the start of the TOKEN_USER buffer.
                if (!GetTokenInformation(token, TokenUser, info, needed, out needed) ||
                    !ConvertSidToStringSid(Marshal.ReadIntPtr(info), out sidString)) throw new Win32Exception();
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                        "D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidString) + ")", 1, out descriptor, out uint size))
                    throw new Win32Exception();
                SecurityAttributes security = new SecurityAttributes
                { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                // One instance is allowed, with 4096-byte buffers in each direction.
                IntPtr handle = CreateNamedPipe("\\\\.\\pipe\\" + pipeName, 0x80000 | 0x3,
                    0x8, 1, 4096, 4096, 0, ref security);
                // Both zero and -1 are treated as failure.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new Win32Exception();
                var safe = new SafeFileHandle(handle, true);
                // If wrapping fails, the SafeFileHandle is disposed so the pipe handle does not
                // leak.
                try { return new NativePipeStream(safe); }
                catch { safe.Dispose(); throw; }
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
                if (sidString != IntPtr.Zero) LocalFree(sidString);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }
    }
}
