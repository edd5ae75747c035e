/*
 * Runs a line-based JSON request server on a per-process named pipe and a second status pipe, and
 * passes each request to the caller, which drains a shared queue through Pump. The Serve thread
 * reads one line, wraps it as Work with an AdmissionTicket stamped with the connection's birth,
 * generation and epochs, enqueues it, and blocks up to 2.5 s for Pump to complete it. Pump probes
 * the play mode, checks the item under effectGate and then lifecycleGate, calls execute and stamps
 * the reply. Retiring a connection raises generation and admission epoch, so queued and in-flight
 * work turns stale, and its blocking pipe calls are cancelled after the gates are released. With
 * guarded admission the bridge starts suspended and opens only when TryMarkReady receives the
 * epoch that the last suspend returned.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarvaRel.Access;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    /// <summary>
    /// Stage 1 enqueue, 2 dequeue, 3 done, 4 written, 5 timeout, 7 after result; kind 1 hello, 2 read,
    /// 3 action, 4 stop.
    /// </summary>
    public delegate void WorkObservation(int stage, long connectionBirth, long workSerial, long deadline, int kind, int action, int outcome);

    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Runs a decoded request on the Pump thread; ordinary work calls it outside both gates,
        /// while a known toggle-off calls it inside them.
        /// </summary>
        readonly Func<Request, Reply> execute;
        readonly string game;
        /// <summary>
        /// Written by the Serve thread under both gates and drained by Pump, at most eight items
        /// per call; an item whose pipe thread already gave up stays queued and later fails the
        /// generation or deadline checks.
        /// </summary>
        internal readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        /// <summary>
        /// Invoked by TryDisarmManaged on the pipe thread, under both gates, when a stop or
        /// toggle-off arrives on a current authenticated ticket, so disarming happens at enqueue
        /// time, before Pump reaches the item.
        /// </summary>
        internal Action<Request> ManagedDisarm;
        /// <summary>
        /// A part that answers during an ordinary save (036) sets these: while a save runs, Serve
        /// answers hello, read, stop and toggle-off on the pipe thread through them and queues
        /// nothing. KnownToggleOff names the toggle-offs Pump runs on a consumed ticket even after a save.
        /// </summary>
        internal Func<Reply> BusyRead;
        internal Action<Request> BusyToggleOff;
        /// <summary>
        /// Consulted only when guardedAdmission is set; a match sends the item through the
        /// consumed-ticket branch in Pump instead of the ordinary path.
        /// </summary>
        public Func<Request, bool> KnownToggleOff;
        /// <summary>
        /// Null is replaced by a probe reporting Unknown, which Pump treats like any other
        /// non-single-player mode and vetoes.
        /// </summary>
        readonly Func<GarvaRel.Access.PlayMode> probeMode;
        /// <summary>
        /// When null, requests are parsed with Newtonsoft defaults; a null result ends the
        /// connection through the "Empty request" exception.
        /// </summary>
        readonly Func<string, Request> decode;
        /// <summary>
        /// When null, replies are serialized with Newtonsoft defaults.
        /// </summary>
        readonly Func<Reply, string> encode;
        /// <summary>
        /// Asked only by OwnSaveDiscard, after the gates are released, whether a request cut off by
        /// a save may be answered as a no-retry discard instead of a plain error.
        /// </summary>
        readonly Func<Request, bool> saveWaitAllowed;
        /// <summary>
        /// Called once per dequeued item; a non-null result suspends the bridge for the save before
        /// that item is checked, and the returned function is kept as the save owner if its first
        /// call returns true.
        /// </summary>
        readonly Func<Func<bool>> captureSaveContext;
        /// <summary>
        /// Set when either save callback is given. Then a hello must be the pending ticket that
        /// WithdrawHello registered and is confirmed only after it executed, and each hello starts a
        /// new authorization epoch; without them a hello is accepted as before.
        /// </summary>
        readonly bool saveAware;
        /// <summary>
        /// Fed through Trace, which drops anything it throws.
        /// </summary>
        readonly Action<string> diagnostic;
        readonly WorkObservation workObservation;
        /// <summary>
        /// BackgroundHello receives a successful hello's ticket after execute and
        /// BackgroundHelloConfirmed must then return true or the hello fails; BackgroundRetired
        /// runs under both gates on each retirement, and BackgroundHelloFailed runs for each failed
        /// hello.
        /// </summary>
        internal Action<AdmissionTicket> BackgroundHello;
        internal Action<AdmissionTicket> BackgroundHelloFailed;
        internal Action BackgroundRetired;
        internal Func<AdmissionTicket, bool> BackgroundHelloConfirmed;
        /// <summary>
        /// The generation whose hello was accepted; zero means no handshake. Non-hello work passes
        /// only when it equals the work's generation, and retirement, mode vetoes and WithdrawHello
        /// reset it.
        /// </summary>
        volatile int handshakeGeneration;
        /// <summary>
        /// Touched only by Pump; lets stop run once on the step from single player to another mode
        /// rather than on every call.
        /// </summary>
        bool wasAllowed;
        /// <summary>
        /// The generation that was live when a non-single-player mode was seen; its work stays
        /// vetoed even after the mode returns to single player, so the client has to reconnect.
        /// Minus one matches no connected generation, since those start at one.
        /// </summary>
        int blockedGeneration = -1;
        /// <summary>
        /// Mode reported when a blocked generation is vetoed while the probe already reads single
        /// player again.
        /// </summary>
        GarvaRel.Access.PlayMode blockedMode = GarvaRel.Access.PlayMode.Unknown;
        /// <summary>
        /// Ends running effects; called on mode changes, after retirement through cleanup, on idle
        /// timeout, on stop requests and in Dispose.
        /// </summary>
        readonly Action stop;
        /// <summary>RDR2 (015): runs before stop on a client's "stop".</summary>
        readonly Action userStop;
        /// <summary>
        /// Includes the process id, so each game process listens on its own pipe; the status pipe
        /// appends "-status".
        /// </summary>
        readonly string name;
        volatile bool disposed;
        /// <summary>
        /// Raised when a client is accepted and again by each retirement, so a Work item whose
        /// Generation differs is stale. Example: a connect takes 4 to 5, a retirement takes 5 to 6
        /// and the reading loop for 5 stops.
        /// </summary>
        volatile int generation;
        /// <summary>
        /// Set to one by RetireLocked and swapped back to zero by Pump, which then calls stop once
        /// for any number of retirements since its last call.
        /// </summary>
        volatile int cleanup;
        /// <summary>
        /// Stopwatch timestamp of the last successful reply, zero for none; Pump calls stop once
        /// more than three seconds pass without one, and IsBackgroundConnectionCurrent uses the
        /// same window.
        /// </summary>
        long lastActivity;
        /// <summary>
        /// Guards the session state below; every path that takes both gates takes effectGate first
        /// and this one second.
        /// </summary>
        readonly object lifecycleGate = new object();
        /// <summary>
        /// Either the caller's object, shared with effect code outside this class, or a private
        /// one; because it is taken first, admission changes wait while anyone else holds it.
        /// </summary>
        readonly object effectGate;
        /// <summary>
        /// When set, the bridge starts suspended, tickets are checked with CurrentLocked, and
        /// TryMarkReady opens admission.
        /// </summary>
        readonly bool guardedAdmission;
        /// <summary>
        /// Serve waits on it before each new pipe; Suspend resets it, TryMarkReady sets it, and
        /// Dispose sets it so the waiting thread can see disposed and exit.
        /// </summary>
        readonly ManualResetEventSlim readySignal;
        /// <summary>
        /// The connection whose Serve loop may mint work; RetireLocked nulls it, and Serve retires
        /// in its finally only while this still points at its own connection.
        /// </summary>
        Connection connection;
        /// <summary>
        /// Counter for Connection.Birth, raised under both gates for every pipe created.
        /// </summary>
        long nextBirth;
        /// <summary>
        /// Raised by each RetireLocked; tickets and connections carry the value they were born
        /// under, and TryMarkReady needs the value the last suspend returned.
        /// </summary>
        long admissionEpoch;
        /// <summary>
        /// Gives each ticket, save leases included, a distinct positive serial.
        /// </summary>
        long workSerial;
        bool suspended;
        /// <summary>
        /// Raised by each BeginOrdinarySave; a mutation ticket stamped with an older value is no
        /// longer current, even after the save ends.
        /// </summary>
        long actionEpoch;
        /// <summary>
        /// Raised by RetireActions and compared by TryCommitGuarded and IsActionCurrent.
        /// </summary>
        long retireEpoch;
        /// <summary>
        /// True between BeginOrdinarySave and EndOrdinarySave; mutations are refused and Serve
        /// answers through BusyRead while it holds.
        /// </summary>
        bool actionBusy;
        /// <summary>
        /// Raised once per save-aware hello in WithdrawHello and copied to the connection and that
        /// hello's ticket, so tickets holding the earlier value stop matching SessionCurrentLocked.
        /// </summary>
        long authorizationEpoch;
        /// <summary>
        /// The one hello ticket a save-aware bridge will confirm; cleared after confirmation.
        /// </summary>
        AdmissionTicket pendingHello;
        readonly object statusGate = new object();
        /// <summary>
        /// Random per bridge instance, so a status client can tell two instances apart.
        /// </summary>
        readonly string statusBoot = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Last probed mode and its Stopwatch timestamp, written by ObserveMode; a zero timestamp
        /// means no observation and makes status report "unknown".
        /// </summary>
        GarvaRel.Access.PlayMode statusMode = GarvaRel.Access.PlayMode.Unknown;
        long statusObserved;
        /// <summary>
        /// The status pipe currently listening, kept so CancelStatus can break its wait.
        /// </summary>
        NamedPipeServerStream statusServer;

        /// <summary>
        /// Native calls used by CreateServer to build a per-user pipe descriptor and by
        /// CancelRetired to cancel blocking pipe I/O.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)] static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")] static extern IntPtr LocalFree(IntPtr handle);
        /// <summary>
        /// Drops any exception from the diagnostic callback, so logging cannot break the pipe loops
        /// or Pump.
        /// </summary>
        void Trace(string message)
        {
            try
            {
                diagnostic?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Read without the lock; the field is volatile.
        /// </summary>
        public int SessionGeneration { get { return generation; } }
        public long AdmissionEpoch
        {
            get { lock (lifecycleGate) { return admissionEpoch; } }
        }
        /// <summary>
        /// The authorization epoch a new ticket starts with; only a save-aware hello moves it on.
        /// </summary>
        internal long AuthorityEpoch { get { lock (lifecycleGate) return authorizationEpoch; } }
        /// <summary>The RetireActions epoch a new ticket is stamped with.</summary>
        internal long RetireEpoch { get { lock (lifecycleGate) return retireEpoch; } }
        /// <summary>
        /// Without guarded admission this stays true until disposal.
        /// </summary>
        public bool AdmissionReady
        {
            get
            {
                lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended);
            }
        }

        /// <summary>
        /// Both threads start before the constructor returns; a guarded bridge begins suspended
        /// with readySignal unset, so Serve blocks until TryMarkReady.
        /// </summary>
        public EngineBridge(string game, Func<Request, Reply> execute, Action stop,
            Func<GarvaRel.Access.PlayMode> probeMode, Action<string> diagnostic = null,
            bool guardedAdmission = false, object effectGate = null, Func<string, Request> decode = null,
            Func<Reply, string> encode = null, Func<Request, bool> saveWaitAllowed = null,
            Func<Func<bool>> captureSaveContext = null, WorkObservation workObservation = null,
            Action userStop = null)
        {
            this.workObservation = workObservation;
            this.userStop = userStop;
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            this.probeMode = probeMode ?? (() => GarvaRel.Access.PlayMode.Unknown);
            this.diagnostic = diagnostic;
            this.saveWaitAllowed = saveWaitAllowed;
            this.captureSaveContext = captureSaveContext;
            // Passing either save callback makes the bridge save-aware, which moves hello
            // confirmation to after a successful execute.
            saveAware = saveWaitAllowed != null || captureSaveContext != null;
            this.decode = decode;
            this.encode = encode;
            this.guardedAdmission = guardedAdmission;
            // A private object is used when none is given, so only this bridge contends on it.
            this.effectGate = effectGate ?? new object();
            suspended = guardedAdmission;
            readySignal = new ManualResetEventSlim(!suspended);
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
            new Thread(ServeStatus) { IsBackground = true, Name = "Lanrenix status IPC" }.Start();
        }

        /// <summary>
        /// Reports a work item with small codes: request types and three known action ids get fixed
        /// numbers, an empty id 0 and any other id 4; outcome is 0 when queued or dequeued, 1 for
        /// an Ok reply, 2 otherwise and 4 for a pipe timeout. Items without a ticket are skipped
        /// and any exception is dropped.
        /// </summary>
        void ObserveWork(int stage, Work work, int outcome)
        {
            try
            {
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
        /// Probes through OfflinePolicy.Probe and records the result with its time, so the status
        /// pipe can report it while fresh.
        /// </summary>
        GarvaRel.Access.PlayMode ObserveMode()
        {
            var mode = GarvaRel.Access.OfflinePolicy.Probe(probeMode);
            lock (statusGate)
            {
                statusMode = mode;
                statusObserved = Stopwatch.GetTimestamp();
            }
            return mode;
        }

        /// <summary>
        /// Makes the status pipe report "unknown" until Pump probes again; used when a session is
        /// invalidated or suspended.
        /// </summary>
        void ResetStatusObservation()
        {
            lock (statusGate)
            {
                statusMode = GarvaRel.Access.PlayMode.Unknown;
                statusObserved = 0;
            }
        }

        /// <summary>
        /// Parses one status request with a forward-only reader and answers with one JSON line. The
        /// request must be a flat object holding exactly Type and Game as strings and Protocol as
        /// an integer, each once, with nothing after the closing brace: Type "status", this
        /// bridge's game and OfflinePolicy.Protocol. Any other shape throws IOException, which
        /// ServeStatus catches, so the client gets no reply.
        /// </summary>
        string StatusResponse(string input)
        {
            string type = null, statusGame = null;
            int protocol = -1;
            using (var reader = new JsonTextReader(new StringReader(input)))
            {
                // Caps nesting, while the checks below reject any value that is not a string or an
                // integer.
                reader.MaxDepth = 2;
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                    throw new IOException("Status object required.");
                var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                bool closed = false;
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndObject) { closed = true; break; }
                    if (reader.TokenType != JsonToken.PropertyName)
                        throw new IOException("Status property required.");
                    string name = (string)reader.Value;
                    // A repeated name, or input ending right after a name, throws.
                    if (!names.Add(name) || !reader.Read())
                        throw new IOException("Duplicate/missing status property.");
                    if (name == "Type" || name == "Game")
                    {
                        if (reader.TokenType != JsonToken.String)
                            throw new IOException("Status string required.");
                        if (name == "Type") type = (string)reader.Value;
                        else statusGame = (string)reader.Value;
                    }
                    else if (name == "Protocol" && reader.TokenType == JsonToken.Integer)
                    {
                        // An integer beyond Int32 range makes the conversion throw, reported as an
                        // invalid protocol.
                        try { protocol = Convert.ToInt32(reader.Value); }
                        catch (Exception) { throw new IOException("Invalid status protocol."); }
                    }
                    else throw new IOException("Unexpected status property.");
                }
                // Names are unique and limited to the three accepted, so a count of three means
                // all were present; a further successful Read means trailing content.
                if (!closed || names.Count != 3 || reader.Read())
                    throw new IOException("Invalid status envelope.");
            }
            // Only a request naming this bridge's game and the shared protocol is answered.
            if (type != "status" || statusGame != game || protocol != OfflinePolicy.Protocol)
                throw new IOException("Invalid status identity/protocol/request.");
            var assembly = typeof(EngineBridge).Assembly.GetName();
            // Mode stays "unknown" with age -1 unless a fresh observation exists below.
            var response = new TransportStatusEnvelope {
                Ok = true,
                StatusProtocol = 1,
                Protocol = OfflinePolicy.Protocol,
                OfflinePolicyVersion = OfflinePolicy.Version,
                Game = game,
                BootId = statusBoot,
                Module = assembly.Name,
                ModuleMvid = typeof(EngineBridge).Module.ModuleVersionId.ToString("N"),
                Version = assembly.Version.ToString(),
                Mode = "unknown",
                ModeAgeMs = -1
            };
            lock (statusGate)
            {
                // The mode counts only when observed and under two seconds old. Example: with a
                // Frequency of 10,000,000 ticks, an age of 5,000,000 ticks reports ModeAgeMs 500;
                // an age of 20,000,000 or more, or a negative one, keeps "unknown".
                long age = Stopwatch.GetTimestamp() - statusObserved;
                if (statusObserved > 0 && age >= 0 && age < Stopwatch.Frequency * 2L)
                {
                    response.Mode = GarvaRel.Access.OfflinePolicy.Wire(statusMode);
                    response.ModeAgeMs = age * 1000L / Stopwatch.Frequency;
                }
            }
            // Properties are written by hand in a fixed order with the invariant culture.
            var output = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(output))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Ok"); writer.WriteValue(response.Ok);
                writer.WritePropertyName("StatusProtocol"); writer.WriteValue(response.StatusProtocol);
                writer.WritePropertyName("Protocol"); writer.WriteValue(response.Protocol);
                writer.WritePropertyName("OfflinePolicyVersion"); writer.WriteValue(response.OfflinePolicyVersion);
                writer.WritePropertyName("Game"); writer.WriteValue(response.Game);
                writer.WritePropertyName("BootId"); writer.WriteValue(response.BootId);
                writer.WritePropertyName("Module"); writer.WriteValue(response.Module);
                writer.WritePropertyName("ModuleMvid"); writer.WriteValue(response.ModuleMvid);
                writer.WritePropertyName("Version"); writer.WriteValue(response.Version);
                writer.WritePropertyName("Mode"); writer.WriteValue(response.Mode);
                writer.WritePropertyName("ModeAgeMs"); writer.WriteValue(response.ModeAgeMs);
                writer.WriteEndObject();
                writer.Flush();
                return output.ToString();
            }
        }

        /// <summary>
        /// Serves status requests one client at a time: a fresh pipe per client, one request line
        /// of up to 512 characters, one reply line, then the pipe is disposed. Errors, rejected
        /// requests included, pause 200 ms before the next pipe unless disposing.
        /// </summary>
        void ServeStatus()
        {
            while (!disposed)
            {
                NamedPipeServerStream current = null;
                try
                {
                    using (var pipe = CreateServer(name + "-status"))
                    {
                        current = pipe;
                        lock (statusGate)
                        {
                            // Checking disposed under statusGate pairs with CancelStatus reading
                            // statusServer under the same lock: either Dispose finds this pipe and
                            // cancels its wait, or this loop sees disposed and returns.
                            if (disposed) return;
                            statusServer = pipe;
                        }
                        // Blocks until a client connects or CancelStatus cancels the wait.
                        pipe.WaitForConnection();
                        if (disposed) return;
                        using (var reader = new StreamReader(pipe, new UTF8Encoding(false, true), false, 4096))
                        using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096) { AutoFlush = true })
                        {
                            var request = new StringBuilder();
                            int ch;
                            // Reads characters up to the newline; end of stream leaves ch below
                            // zero.
                            while ((ch = reader.Read()) >= 0 && ch != '\n')
                            {
                                if (request.Length >= 512) throw new IOException("Status request too large.");
                                request.Append((char)ch);
                            }
                            // A request cut off without a newline gets no reply.
                            if (ch >= 0 && !disposed) writer.WriteLine(StatusResponse(request.ToString()));
                        }
                    }
                }
                catch (Exception) { if (!disposed) Thread.Sleep(200); }
                finally
                {
                    // Clears the field only if it still points at this pipe.
                    lock (statusGate) { if (statusServer == current) statusServer = null; }
                }
            }
        }

        /// <summary>
        /// Reads the listening status pipe under statusGate and cancels its blocking call outside
        /// the lock.
        /// </summary>
        void CancelStatus()
        {
            NamedPipeServerStream server;
            lock (statusGate) server = statusServer;
            CancelRetired(server);
        }

        /// <summary>
        /// Accepts one client at a time on the main pipe. Per connection it waits for readiness,
        /// registers a Connection, waits for the client, mints a generation, then loops reading one
        /// request line per reply, either answered at once during a save through AnswerBusy or
        /// enqueued for Pump and awaited. Any exception ends the connection; the finally retires it
        /// if it is still current.
        /// </summary>
        void Serve()
        {
            while (!disposed)
            {
                Connection current = null;
                try
                {
                    Trace("before-ready-wait");
                    // A session generation is minted only after ready arrives
                    // and the server is connected. A client that reaches the
                    // bounded listen window during guarded loading needs no
                    // special case: its readiness assertion fails and
                    // loader-owned retry creates a new pipe or epoch. Keeping
                    // a future listener open would let stale tokens mint a
                    // generation before the loader's first assertion.
                    readySignal.Wait();
                    // Dispose sets readySignal, so a disposed bridge's thread wakes here and
                    // leaves.
                    if (disposed) break;
                    // Each connection gets its own single-instance pipe, disposed when the
                    // connection ends.
                    using (var pipe = CreateServer(name))
                    {
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                // Leaving here disposes the fresh pipe; current is still null, so
                                // the finally retires nothing and the loop waits for readiness
                                // again.
                                if (disposed || (guardedAdmission && suspended)) continue;
                                // Stamps the connection with a new birth and the present admission
                                // and authorization epochs, which its tickets must later match.
                                current = new Connection { Server = pipe, Birth = ++nextBirth, Epoch = admissionEpoch, AuthorizationEpoch = authorizationEpoch };
                                connection = current;
                            }
                        }
                        Trace("pipe-created");
                        // CancelRetired breaks this wait when the connection is retired before a
                        // client arrives.
                        pipe.WaitForConnection();
                        Trace("pipe-connected");
                        int connectedGeneration;
                        lock (effectGate)
                        {
                            lock (lifecycleGate)
                            {
                                // A retirement or suspend during the wait has replaced or revoked
                                // this connection, so the pipe is dropped without minting a
                                // generation.
                                if (disposed || connection != current || current.Revoked ||
                                    (guardedAdmission && (suspended || current.Epoch != admissionEpoch))) continue;
                                // Example: generation 4 becomes 5 here; the reading loop below
                                // runs only while generation stays 5, and the next retirement
                                // moves it to 6.
                                connectedGeneration = ++generation;
                                current.Generation = connectedGeneration;
                            }
                        }
                        // The decoder throws on invalid UTF-8, which ends the connection;
                        // leaveOpen lets the outer using own the pipe.
                        using (var reader = new StreamReader(pipe, new UTF8Encoding(false, true), false, 4096, true))
                        using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        {
                            // Stops reading once disposed, retired (generation moved on) or the
                            // client disconnected.
                            while (!disposed && connectedGeneration == generation && pipe.IsConnected)
                            {
                                var line = new StringBuilder();
                                int ch;
                                while ((ch = reader.Read()) >= 0 && ch != '\n')
                                {
                                    // A line longer than 4096 characters ends the connection
                                    // rather than being answered.
                                    if (line.Length >= 4096) throw new IOException("Request too large");
                                    line.Append((char)ch);
                                }
                                // End of stream ends the connection, and the finally retires it.
                                if (ch < 0) break;
                                var request = decode == null
                                    ? JsonConvert.DeserializeObject<Request>(line.ToString())
                                    : decode(line.ToString());
                                if (request == null) throw new IOException("Empty request");
                                Trace("request-decoded");
                                Work item = null;
                                Reply busyReply = null;
                                lock (effectGate)
                                {
                                    lock (lifecycleGate)
                                    {
                                        // Rechecked under both gates after decoding, so no work is
                                        // minted for a connection retired while the line was read;
                                        // break leaves the reading loop.
                                        if (disposed || connection != current || current.Revoked ||
                                            connectedGeneration != generation ||
                                            (guardedAdmission && (suspended || current.Epoch != admissionEpoch)))
                                            break;
                                        // During an ordinary save with BusyRead set, the request
                                        // is answered on this thread with no ticket and no queue
                                        // entry.
                                        if (actionBusy && BusyRead != null) busyReply = AnswerBusy(request, connectedGeneration);
                                        else {
                                        // WasHandshaken is captured now: RebindBeforeExecution needs it after the
                                        // session may already have moved on.
                                        item = new Work { Request = request, Generation = connectedGeneration,
                                            WasHandshaken = handshakeGeneration == connectedGeneration && current.ConfirmedHello };
                                        // The ticket records the connection's birth and epochs, a
                                        // new serial, the work's two-second deadline, whether the
                                        // request mutates and the current action epoch; Pump and
                                        // later guarded commits compare against these.
                                        item.Ticket = new AdmissionTicket(
                                            this, current, connectedGeneration, current.Birth, current.Epoch,
                                            admissionEpoch, ++workSerial, item.Deadline, IsMutation(request), actionEpoch);
                                        // The result is ignored; a stop or toggle-off on a current
                                        // authenticated ticket disarms here, ahead of Pump.
                                        TryDisarmManaged(item.Ticket, request);
                                        // Enqueuing under both gates means no retirement falls
                                        // between the checks above and the enqueue.
                                        queue.Enqueue(item);
                                        ObserveWork(1, item, 0);
                                        }
                                    }
                                }
                                if (busyReply != null)
                                {
                                    // Refreshes the idle timer only for a well-formed reply on the
                                    // still-current session, so Pump's three-second idle stop does
                                    // not fire while a save answers reads here.
                                    NoteBusyReplyActivity(current, connectedGeneration, busyReply);
                                    writer.WriteLine(encode == null ? JsonConvert.SerializeObject(busyReply) : encode(busyReply));
                                    Trace("busy-reply-written");
                                    continue;
                                }
                                Trace("work-enqueued");
                                // The wait is 2.5 s against the work's 2 s deadline, so Pump
                                // rejects an item still queued past its deadline; on timeout the
                                // connection ends and the item, still queued, later fails as
                                // stale.
                                if (!item.Done.Task.Wait(2500)) { ObserveWork(5, item, 4); throw new IOException("Game update timeout"); }
                                writer.WriteLine(encode == null
                                    ? JsonConvert.SerializeObject(item.Done.Task.Result)
                                    : encode(item.Done.Task.Result));
                                Trace("reply-written");
                                // Stage 4 records whether the written reply was Ok.
                                ObserveWork(4, item, item.Done.Task.Result != null && item.Done.Task.Result.Ok ? 1 : 2);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Decode errors, protocol errors, oversize lines and timeouts all land here
                    // and end the connection.
                    Trace("pipe-error: " + exception.GetType().Name + ": " + exception.Message);
                    if (!disposed) Thread.Sleep(200);
                }
                finally
                {
                    // Retires only if this loop's connection is still current, so one already
                    // retired elsewhere is not retired twice.
                    lock (effectGate)
                    {
                        lock (lifecycleGate)
                        {
                            if (current != null && connection == current) RetireLocked();
                        }
                    }
                }
            }
            Trace("pipe-worker-stopped");
        }

        /// <summary>
        /// Caller holds both gates, during an ordinary save with BusyRead set. Hello and the rest
        /// keep their handshake rules; anything but a read, stop or toggle-off is refused as save_busy.
        /// </summary>
        Reply AnswerBusy(Request request, int session)
        {
            // A matching hello sets the handshake directly, with no pending ticket; a mismatch, or
            // a non-hello before any hello, throws and ends the connection.
            if (request.Type == "hello") { if (request.Game != game || request.Protocol != OfflinePolicy.Protocol) throw new IOException("protocol"); handshakeGeneration = session; }
            else if (handshakeGeneration != session) throw new IOException("hello_required");
            if (request.Type == "hello" || request.Type == "read") return BusyRead();
            // stop runs here on the pipe thread under both gates, and the reply is the current
            // BusyRead state.
            if (request.Type == "stop") { stop(); return BusyRead(); }
            if (request.Type == "toggle" && !request.Enabled && BusyToggleOff != null) { BusyToggleOff(request); return BusyRead(); }
            // Mutations, toggle-ons and unknown types are refused without being queued, so none of
            // them runs after the save.
            return new Reply { Ok = false, Game = game, Mode = "singleplayer", ErrorCode = "save_busy", Error = "Action discarded during save/source completion." };
        }

        void NoteBusyReplyActivity(Connection owned, int session, Reply reply)
        {
            lock (effectGate) lock (lifecycleGate)
            {
                // Each condition ties the reply to this bridge's game and protocol and the
                // connection to the still-current, handshaken, unsuspended session; any mismatch
                // leaves lastActivity unchanged.
                if (!disposed && actionBusy && reply != null && reply.Ok && reply.Game == game && reply.Mode == "singleplayer" && reply.Protocol == OfflinePolicy.Protocol && reply.OfflinePolicyVersion == OfflinePolicy.Version && owned != null && connection == owned && !owned.Revoked && session > 0 && session == generation && session == owned.Generation && handshakeGeneration == session && owned.Epoch == admissionEpoch && !suspended) lastActivity = Stopwatch.GetTimestamp();
            }
        }

        public bool NeedsPump
        {
            // True when work is queued, a retirement awaits its stop, or more than three seconds
            // passed since the last success.
            get { return !queue.IsEmpty || cleanup != 0 || lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > Stopwatch.Frequency * 3; }
        }

        /// <summary>
        /// Runs on the caller's thread. Each call probes the mode, reacts to leaving single player,
        /// applies pending cleanup or the idle stop, then handles up to eight queued items; each is
        /// checked for session, handshake, deadline, save and mode, executed, stamped and handed
        /// back to its waiting pipe thread, with every outcome turned into a reply.
        /// </summary>
        public void Pump()
        {
            // Observe the only permitted value first. Disconnect before using
            // a pipe message, and never disconnect from the unknown/loading/
            // absent case (membership absence alone cannot classify mode).
            var mode = ObserveMode();
            // Example: generation 7 is live and the probe turns Online; stop runs once, 7 becomes
            // blocked and the handshake is dropped, so even after the probe reads single player
            // again, work of 7 is vetoed and the client must reconnect under a new generation.
            if (mode != GarvaRel.Access.PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop();
                wasAllowed = false;
                blockedGeneration = generation;
                blockedMode = mode;
                handshakeGeneration = 0;
                lastActivity = 0;
            }
            else wasAllowed = true;
            // The exchange clears cleanup whether or not the idle branch also fires, so one stop
            // covers both, and zeroing lastActivity keeps the idle stop from repeating.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || (lastActivity != 0 &&
                Stopwatch.GetTimestamp() - lastActivity > 3L * Stopwatch.Frequency))
            { stop(); lastActivity = 0; }
            // The budget is tested before TryDequeue, so no ninth item is taken and dropped.
            for (int items = 8; items-- > 0 && queue.TryDequeue(out var item);)
            {
                Trace("pump-work");
                ObserveWork(2, item, 0);
                bool executionStarted = false;
                try
                {
                    // A save in progress suspends the bridge before the item is checked, retiring
                    // its connection; the item then fails the staleness checks, and OwnSaveDiscard
                    // may answer it as a no-retry discard.
                    var savePolicy = captureSaveContext == null ? null : captureSaveContext();
                    if (savePolicy != null) SuspendForSave(stop, savePolicy);
                    // All three run before the generic staleness test, so rdr2 stale work gets its
                    // own answer first.
                    WithdrawHello(item);
                    RevokeHelloBeforeExecution(item);
                    RebindBeforeExecution(item);
                    // Example: an item queued at time T carries deadline T plus two seconds;
                    // dequeued at T plus 2.1 s it throws here, as does any item whose generation
                    // was retired.
                    if (item.Generation != generation || Stopwatch.GetTimestamp() > item.Deadline)
                        throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    // Revalidate at actual execution time, then include that
                    // observation before result/reply. No read-modify-write
                    // crosses a transition; the stop command is never mutative.
                    mode = ObserveMode();
                    // A stop that passes the generation and deadline test runs without the
                    // handshake check, and its reply is built without execute.
                    if (item.Request.Type == "stop")
                    {
                        if (userStop != null) userStop();
                        stop();
                        // A save-aware bridge (024) names its version here, as 024's did.
                        item.Reply = new Reply { Game = game, Mode = Access.OfflinePolicy.Wire(mode), Version = saveAware ? "0.2.5" : "" };
                        // continue still runs the finally, which completes the item.
                        continue;
                    }
                    // Any non-single value is a mutating veto before execution.
                    if (mode != GarvaRel.Access.PlayMode.SinglePlayer ||
                        item.Generation == blockedGeneration)
                    { stop(); blockedGeneration = item.Generation; throw new GarvaRel.Access.OfflineOnlyException(
                        mode == GarvaRel.Access.PlayMode.SinglePlayer ? blockedMode : mode, ""); }
                    lock (effectGate)
                    {
                        lock (lifecycleGate)
                        {
                            // Repeated under the gates, since the generation may have moved on
                            // after the first call.
                            RebindBeforeExecution(item);
                            if (guardedAdmission && KnownToggleOff != null && KnownToggleOff(item.Request))
                            {
                                // A toggle-off needs an authenticated, unconsumed mutation ticket
                                // within both deadlines, is consumed once, and runs under both
                                // gates, so no retire interleaves; a save does not refuse it.
                                if (!SessionCurrentLocked(item.Ticket, true) || !item.Ticket.Mutation || item.Ticket.Consumed || Stopwatch.GetTimestamp() > item.Ticket.Deadline || Stopwatch.GetTimestamp() > item.Deadline) throw new IOException("off_provenance_expired");
                                // Consumed before execute, so a second use of the same ticket is
                                // refused even if execute throws.
                                item.Ticket.Consumed = true;
                                item.Request.AcceptedGeneration = item.Generation;
                                item.Request.AcceptedTicket = item.Ticket;
                                // execute runs here under both gates, unlike the ordinary path.
                                item.Reply = execute(item.Request);
                                GarvaRel.Access.OfflinePolicy.Demand(ObserveMode());
                                // Checked again after execute; a session retired meanwhile turns
                                // the reply into an error although execute already ran.
                                if (!SessionCurrentLocked(item.Ticket, true) || Stopwatch.GetTimestamp() > item.Deadline) throw new IOException("off_reply_retired");
                                item.Reply.Game = game; item.Reply.Protocol = OfflinePolicy.Protocol; item.Reply.OfflinePolicyVersion = OfflinePolicy.Version; item.Reply.Mode = "singleplayer";
                                // continue skips the shared stamping below, so this branch stamps
                                // its own reply.
                                if (item.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                                continue;
                            }
                            // A mutation is refused during a save and also after one began since
                            // its ticket was issued. Example: a ticket stamped with action epoch
                            // 4, BeginOrdinarySave makes it 5; after EndOrdinarySave the ticket
                            // still fails because 4 differs from 5.
                            if (item.Ticket != null && item.Ticket.Mutation && (actionBusy || item.Ticket.ActionEpoch != actionEpoch)) throw new SaveBusyException();
                            // Unguarded bridges check only generation and deadline; guarded ones
                            // also need the ticket current, without the handshake requirement that
                            // the hello case below handles.
                            if (item.Generation != generation ||
                                Stopwatch.GetTimestamp() > item.Deadline ||
                                (guardedAdmission && !CurrentLocked(item.Ticket, false)))
                                throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                            if (item.Request.Type == "hello")
                            {
                                if (item.Request.Game != game || item.Request.Protocol != OfflinePolicy.Protocol)
                                    throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                                // Save-aware: the hello must be exactly the ticket WithdrawHello
                                // registered; it is confirmed after execute below.
                                if (!saveAware) handshakeGeneration = item.Generation;
                                else if (!ReferenceEquals(pendingHello, item.Ticket) || item.Ticket.Consumed) throw new IOException("HELLO-Freigabe ist nicht mehr aktuell.");
                            }
                            else if (handshakeGeneration != item.Generation)
                                throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                            item.Request.AcceptedGeneration = item.Generation;
                            // Only guarded bridges pass the ticket on, for later TryCommitGuarded
                            // and IsActionCurrent calls.
                            item.Request.AcceptedTicket = guardedAdmission ? item.Ticket : null;
                        }
                    }
                    // From here a failure is no longer treated as cut off by a save.
                    executionStarted = true;
                    // Runs outside both gates, so a retirement can happen during execute; the
                    // hello confirmation below rechecks the session.
                    item.Reply = execute(item.Request);
                    // The mode is probed again after execute and handed to OfflinePolicy.Demand
                    // before any reply is stamped.
                    GarvaRel.Access.OfflinePolicy.Demand(ObserveMode());
                    if (saveAware && item.Request.Type == "hello" && item.Reply.Ok)
                    {
                        lock (effectGate)
                        lock (lifecycleGate)
                        {
                            // The save-aware hello is confirmed only if its session, pending slot,
                            // both deadlines and blocking state still hold after execute; the
                            // ticket is then consumed and the handshake moves to this generation.
                            if (item.Generation != generation || item.Generation == blockedGeneration || !CurrentLocked(item.Ticket, false) || !ReferenceEquals(pendingHello, item.Ticket) || item.Ticket.Consumed || Stopwatch.GetTimestamp() > item.Deadline || Stopwatch.GetTimestamp() > item.Ticket.Deadline)
                                throw new IOException("HELLO-Freigabe ist nicht mehr aktuell.");
                            item.Ticket.Consumed = true;
                            handshakeGeneration = item.Generation;
                            // connection is the ticket's own here, since CurrentLocked just
                            // required them to match.
                            connection.ConfirmedHello = true;
                            pendingHello = null;
                        }
                    }
                    // Replies carry the bridge's game, protocol and policy version whatever
                    // execute put there.
                    item.Reply.Game = game; item.Reply.Protocol = OfflinePolicy.Protocol; item.Reply.OfflinePolicyVersion = OfflinePolicy.Version;
                    item.Reply.Mode = "singleplayer";
                    // The background side must accept the hello's ticket, checked before and after
                    // the callback, or the hello fails and BackgroundHelloFailed runs in the
                    // finally.
                    if (item.Request.Type == "hello" && item.Reply.Ok && BackgroundHello != null)
                    {
                        if (!IsBackgroundAdmissionCurrent(item.Ticket))
                            throw new IOException("HELLO expired before background admission.");
                        BackgroundHello(item.Ticket);
                        GarvaRel.Access.OfflinePolicy.Demand(ObserveMode());
                        if (!IsBackgroundAdmissionCurrent(item.Ticket) || BackgroundHelloConfirmed == null ||
                            !BackgroundHelloConfirmed(item.Ticket))
                            throw new IOException("HELLO retired during background admission.");
                    }
                    if (item.Reply.Ok)
                    {
                        // Records the confirmed client series only when the ticket is still
                        // current and the resume reply echoes the request's series with a positive
                        // story epoch and well-formed boot and proof nonces; a later stale read
                        // must present that series to be rebound.
                        if (game == "rdr2" && item.Reply.Rdr2Resume != null)
                        {
                            var resumeReply = item.Reply.Rdr2Resume;
                            lock (lifecycleGate)
                            {
                                if (CurrentLocked(item.Ticket, true)
                                    && resumeReply.ClientSeries == item.Request.ClientSeries
                                    && resumeReply.StoryEpoch > 0
                                    && Nonce(resumeReply.Boot)
                                    && Nonce(resumeReply.Proof))
                                {
                                    Connection owner = (Connection)item.Ticket.Connection;
                                    if (item.Request.Type == "hello") owner.ConfirmedHello = true;
                                    // The series is kept only once a hello has been confirmed on
                                    // this connection.
                                    if (owner.ConfirmedHello) owner.ConfirmedSeries = resumeReply.ClientSeries;
                                }
                            }
                        }
                        // A successful reply restarts the three-second idle window.
                        lastActivity = Stopwatch.GetTimestamp();
                    }
                }
                catch (Rdr2PreExecutionWaiting)
                {
                    // Thrown by RebindBeforeExecution for rebindable stale work; an Online probe
                    // blocks the generation like a veto, any other mode gets a waiting reply.
                    mode = ObserveMode();
                    if (mode == GarvaRel.Access.PlayMode.Online)
                    {
                        blockedGeneration = item.Generation;
                        blockedMode = mode;
                        handshakeGeneration = 0;
                        stop();
                        item.Reply = new Reply { Ok = false, Game = game, Mode = "online", ErrorCode = "offline_only" };
                    }
                    else
                        item.Reply = new Reply { Ok = false, Game = game, Mode = Access.OfflinePolicy.Wire(mode), ErrorCode = "rdr2_preexecute_waiting" };
                }
                catch (TerminalPartial partial) { item.Reply = new Reply { Ok = false, Game = game, Mode = Access.OfflinePolicy.Wire(ObserveMode()), ErrorCode = "terminal_partial", Error = partial.Message }; }
                catch (SaveBusyException busy) { item.Reply = new Reply { Ok = false, Game = game, Mode = "singleplayer", ErrorCode = "save_busy", Error = busy.Message }; }
                catch (GarvaRel.Access.OfflineOnlyException exception)
                {
                    // Blocks the generation and drops the handshake; Loading gets its own
                    // "loading" code and message, every other mode offline_only.
                    blockedGeneration = item.Generation;
                    blockedMode = exception.Mode;
                    handshakeGeneration = 0;
                    stop();
                    item.Reply = new Reply
                    {
                        Ok = false,
                        Game = game,
                        Mode = Access.OfflinePolicy.Wire(exception.Mode),
                        ErrorCode = exception.Mode == GarvaRel.Access.PlayMode.Loading ?
                            "loading" : "offline_only",
                        Error = exception.Mode == GarvaRel.Access.PlayMode.Loading ?
                            "Einzelspieler-Spielstand wird geladen." : exception.Message
                    };
                }
                catch (Exception exception)
                {
                    // For any other failure, an item cut off by a save gets
                    // "<game>_preexecute_waiting"; otherwise leaving single player blocks the
                    // generation as above, and the reply carries the exception message.
                    mode = ObserveMode();
                    if (OwnSaveDiscard(item, mode, executionStarted))
                        item.Reply = new Reply { Ok = false, Game = game, Mode = Access.OfflinePolicy.Wire(mode), ErrorCode = game + "_preexecute_waiting", Error = "Speichern hat den unausgeführten Auftrag beendet. Keine Wiederholung." };
                    else
                    {
                        if (mode != GarvaRel.Access.PlayMode.SinglePlayer) { stop(); blockedGeneration = item.Generation; blockedMode = mode;
                            handshakeGeneration = 0; }
                        item.Reply = new Reply { Ok = false, Game = game, Mode = Access.OfflinePolicy.Wire(mode),
                            ErrorCode = mode == GarvaRel.Access.PlayMode.SinglePlayer ?
                                "" : "offline_only",
                            Error = exception.Message };
                    }
                }
                finally
                {
                    // Runs on every hello outcome, so the background side always learns of a
                    // failed handshake.
                    if (item.Request.Type == "hello" && (item.Reply == null || !item.Reply.Ok) && BackgroundHelloFailed != null)
                        BackgroundHelloFailed(item.Ticket);
                    // Stage 3 is recorded before the result is set and stage 7 after.
                    ObserveWork(3, item, item.Reply != null && item.Reply.Ok ? 1 : 2);
                    // Releases the waiting pipe thread; if that thread already timed out, the
                    // result is ignored.
                    item.Done.TrySetResult(item.Reply);
                    ObserveWork(7, item, item.Reply != null && item.Reply.Ok ? 1 : 2);
                }
            }
        }

        /// <summary>
        /// RDR2 (015): a new hello first clears its connection's confirmed state, so a failed hello
        /// leaves nothing confirmed.
        /// </summary>
        void RevokeHelloBeforeExecution(Work work)
        {
            // Acts only on a guarded rdr2 hello whose ticket is still current, unconsumed and
            // matches the work; stale hellos are left to RebindBeforeExecution.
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
        /// RDR2 (015): stale work (another generation, or past its deadline) that could be bound
        /// again is answered "waiting" (or offline_only when online) instead of ending the session;
        /// other stale work is told its session has ended. Current work returns.
        /// </summary>
        void RebindBeforeExecution(Work work)
        {
            if (game != "rdr2" || !guardedAdmission) return;
            // Current, unexpired work returns at once.
            if (work.Generation == generation && Stopwatch.GetTimestamp() <= work.Deadline) return;
            AdmissionTicket stale = work.Ticket;
            Connection owner = stale == null ? null : stale.Connection as Connection;
            Request request = work.Request;
            // A hello for this game and protocol is rebindable.
            bool rebindHello = request.Type == "hello"
                && request.Game == "rdr2" && request.Protocol == OfflinePolicy.Protocol;
            // A read or inspect is rebindable only if the work was handshaken when queued and its
            // client series matches the one the connection confirmed.
            bool rebindRead = work.WasHandshaken && owner != null && owner.ConfirmedHello
                && request.ClientSeries == owner.ConfirmedSeries
                && (request.Type == "read"
                    || request.Type == "inspect");
            // The listed hold toggles turned on, or the weapon refill in its schema-1 REARM form
            // with a well-formed nonce, are rebindable on the same terms without the series match.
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
                        && request.WeaponMode == "REARM" && Nonce(request.WeaponNonce));
            // The client series must look like a nonce; a resume claim is allowed only on a hello
            // with a nonce proof, and without a claim the proof must be absent.
            bool authenticatedArea = Nonce(request.ClientSeries)
                && (request.ClaimResume
                    ? rebindHello && Nonce(request.ResumeProof)
                    : string.IsNullOrEmpty(request.ResumeProof));
            // Every ticket stamp must agree with the work and with its connection, so only work
            // this bridge minted for that connection qualifies.
            if ((rebindHello || rebindRead || rebindDepletionOff) && authenticatedArea
                && stale != null && stale.Owner == this && !stale.Consumed
                && stale.Generation == work.Generation && stale.Deadline == work.Deadline
                && stale.WorkSerial > 0 && stale.ConnectionBirth > 0 && stale.BirthEpoch > 0
                && stale.AdmissionEpoch == stale.BirthEpoch && owner != null
                && owner.Birth == stale.ConnectionBirth && owner.Epoch == stale.BirthEpoch
                && owner.Generation == stale.Generation)
            {
                // Waiting applies when the generation moved on, or when the owner connection is
                // still current and only the deadline passed; an Online probe turns it into a
                // veto.
                if (work.Generation != generation || connection == owner)
                {
                    if (GarvaRel.Access.OfflinePolicy.Probe(probeMode) == GarvaRel.Access.PlayMode.Online)
                        throw new GarvaRel.Access.OfflineOnlyException(GarvaRel.Access.PlayMode.Online, "");
                    throw new Rdr2PreExecutionWaiting();
                }
            }
            // All other stale work gets this IOException, which Pump reports as an error reply.
            throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
        }

        /// <summary>
        /// Accepts exactly 32 lowercase hex characters, the shape Guid.ToString("N") produces (the
        /// lines of 015's Rdr2PauseResume.Nonce).
        /// </summary>
        static bool Nonce(string value)
        {
            // Uppercase hex or a dashed Guid form fails.
            if (value == null || value.Length != 32) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        /// <summary>
        /// Marks rebindable stale work; as an IOException subtype it must be caught before the
        /// general handler in Pump.
        /// </summary>
        sealed class Rdr2PreExecutionWaiting : IOException { }

        bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            // Adds to the session check that a mutation ticket sees no save running and none begun
            // since it was issued.
            return SessionCurrentLocked(ticket, authenticated) &&
                (!ticket.Mutation || !actionBusy && ticket.ActionEpoch == actionEpoch);
        }

        /// <summary>
        /// CurrentLocked without the action check: the session alone.
        /// </summary>
        bool SessionCurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            // Always false for an unguarded bridge. Every stamp must equal the live connection and
            // counters, and an authenticated check also needs the handshake of this generation.
            return guardedAdmission && !disposed && !suspended && ticket != null && ReferenceEquals(ticket.Owner, this) &&
                connection != null && !connection.Revoked && ReferenceEquals(ticket.Connection, connection) &&
                ticket.ConnectionBirth == connection.Birth && ticket.Generation > 0 &&
                ticket.Generation == generation && ticket.Generation == connection.Generation &&
                ticket.BirthEpoch == connection.Epoch && ticket.BirthEpoch == admissionEpoch &&
                ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0 &&
                ticket.AuthorizationEpoch == authorizationEpoch && ticket.AuthorizationEpoch == connection.AuthorizationEpoch &&
                (!authenticated || handshakeGeneration == ticket.Generation);
        }

        public bool IsAdmissionCurrent(AdmissionTicket ticket)
        {
            // The authenticated check under the lock, for callers outside the gates.
            lock (lifecycleGate) return CurrentLocked(ticket, true);
        }
        internal bool IsBackgroundAdmissionCurrent(AdmissionTicket ticket)
        {
            // Adds the ticket's own deadline.
            lock (lifecycleGate) return CurrentLocked(ticket, true) && Stopwatch.GetTimestamp() <= ticket.Deadline;
        }

        /// <summary>
        /// Also requires a successful reply within the last 3 s; now >= lastActivity rejects a
        /// timestamp in the future.
        /// </summary>
        internal bool IsBackgroundConnectionCurrent(AdmissionTicket ticket)
        {
            lock (lifecycleGate)
            {
                long now = Stopwatch.GetTimestamp();
                return CurrentLocked(ticket, true) && lastActivity > 0 && now >= lastActivity &&
                    now - lastActivity <= 3L * Stopwatch.Frequency;
            }
        }
        public long CurrentActionEpoch { get { lock (lifecycleGate) return actionEpoch; } }
        public bool IsActionCurrent(AdmissionTicket ticket)
        { lock (lifecycleGate) return CurrentLocked(ticket, true) && ticket.RetireEpoch == retireEpoch && Stopwatch.GetTimestamp() <= ticket.Deadline; }
        /// <summary>
        /// Anything but hello, read or stop counts as a mutation, unknown types included.
        /// </summary>
        static bool IsMutation(Request request) { return request.Type != "hello" && request.Type != "read" && request.Type != "stop"; }

        public void BeginOrdinarySave()
        { lock (effectGate) lock (lifecycleGate) { actionBusy = true; actionEpoch++; } }
        public void EndOrdinarySave()
        { lock (effectGate) lock (lifecycleGate) { actionBusy = false; } }

        /// <summary>
        /// A lease is renewed only after the save has ended and exactly one save has started since
        /// the confirmed ticket (ticket epoch 4 only while actionEpoch is 5). It is created already
        /// consumed, so TryCommitGuarded rejects it; it passes checks such as IsActionCurrent, for 2 s.
        /// </summary>
        internal AdmissionTicket RenewOrdinarySaveLease(AdmissionTicket confirmed, long saveOriginEpoch)
        {
            lock (effectGate) lock (lifecycleGate)
            {
                // Null is returned while a save runs, when the session or handshake changed, or
                // when the ticket is not a consumed mutation bound to that one save.
                if (actionBusy || !SessionCurrentLocked(confirmed, true) || !confirmed.Mutation || !confirmed.Consumed || confirmed.ActionEpoch != saveOriginEpoch || actionEpoch != saveOriginEpoch + 1) return null;
                // The lease carries the live stamps and a fresh serial, with its own two-second
                // deadline.
                return new AdmissionTicket(this, connection, generation, connection.Birth, connection.Epoch, admissionEpoch, ++workSerial, Stopwatch.GetTimestamp() + 2 * Stopwatch.Frequency, true, actionEpoch) { Consumed = true };
            }
        }
        internal bool IsSaveLeaseBound(AdmissionTicket confirmed, long saveOriginEpoch)
        {
            // The same binding as the renewal without the save-running check, so it can be asked
            // while the save still runs.
            lock (lifecycleGate) return SessionCurrentLocked(confirmed, true) && confirmed.Mutation && confirmed.Consumed && confirmed.ActionEpoch == saveOriginEpoch && actionEpoch == saveOriginEpoch + 1;
        }

        /// <summary>
        /// Raising retireEpoch makes every ticket issued so far fail TryCommitGuarded and
        /// IsActionCurrent; its admission and save epoch stay as they are.
        /// </summary>
        public void RetireActions() { lock (effectGate) lock (lifecycleGate) { retireEpoch++; } }

        // Fatal effects are fenced atomically at the same owner boundary used for actions.
        internal bool TryDisarmManaged(AdmissionTicket ticket, Request request)
        {
            lock (effectGate)
                lock (lifecycleGate)
                {
                    if (!CurrentLocked(ticket, true)) return false;
                    // Only stop and toggle-off disarm; other requests return true with no effect,
                    // and a non-current ticket returns false without disarming.
                    if (request.Type == "stop" || (request.Type == "toggle" && !request.Enabled)) ManagedDisarm?.Invoke(request);
                    return true;
                }
        }

        /// <summary>
        /// Commits at most once per ticket. The commit runs under both gates, so no retirement,
        /// save start or other commit interleaves; the ticket is marked consumed first, so a
        /// throwing commit still uses it up and the exception propagates. An unguarded bridge
        /// returns false.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate)
            {
                lock (lifecycleGate)
                {
                    if (!CurrentLocked(ticket, true) || ticket.Consumed || ticket.RetireEpoch != retireEpoch ||
                        Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                    ticket.Consumed = true;
                    commit();
                    return true;
                }
            }
        }

        /// <summary>
        /// Caller holds both gates. Raising generation ends the Serve loop for the retired
        /// connection and stales every queued item; the old pipe is returned so the caller can
        /// cancel its blocking calls after releasing the gates.
        /// </summary>
        NamedPipeServerStream RetireLocked()
        {
            generation++;
            // Cutover: invalidates both existing requests and any future
            // generation minted from a connection created before the boundary.
            admissionEpoch++;
            if (BackgroundRetired != null) BackgroundRetired();
            handshakeGeneration = 0;
            // Pump sees this and calls stop.
            Interlocked.Exchange(ref cleanup, 1);
            var old = connection;
            connection = null;
            if (old == null) return null;
            old.Revoked = true;
            return old.Server;
        }

        public void InvalidateSession()
        {
            // Retires without suspending; readySignal is untouched, so an unguarded or ready
            // bridge opens a fresh pipe at once.
            ResetStatusObservation();
            NamedPipeServerStream retired;
            lock (effectGate) lock (lifecycleGate) retired = RetireLocked();
            CancelRetired(retired);
        }

        /// <summary>
        /// Returns the epoch to hand to TryMarkReady.
        /// </summary>
        public long SuspendUntilReady(Action managedDisarm = null) { return Suspend(managedDisarm, null); }

        /// <summary>
        /// With saveOwner, a live, confirmed connection is recorded as retired by that save.
        /// </summary>
        long Suspend(Action managedDisarm, Func<bool> saveOwner)
        {
            // Throws for an unguarded bridge. Under both gates it suspends, retires the current
            // connection and runs managedDisarm, returning the new admission epoch; the retired
            // pipe is cancelled in finally even if managedDisarm throws.
            ResetStatusObservation();
            NamedPipeServerStream retired = null;
            try
            {
                lock (effectGate)
                {
                    lock (lifecycleGate)
                    {
                        if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
                        // A disposed bridge returns without suspending.
                        if (disposed) return admissionEpoch;
                        // Recorded only for a live connection with a confirmed hello, so
                        // OwnSaveDiscard can later recognise its items.
                        if (saveOwner != null && connection != null && !connection.Revoked && connection.ConfirmedHello)
                        {
                            connection.SaveRetired = true;
                            connection.SaveContext = saveOwner;
                        }
                        suspended = true;
                        // Serve blocks before creating the next pipe.
                        readySignal.Reset();
                        retired = RetireLocked();
                        if (managedDisarm != null) managedDisarm();
                        return admissionEpoch;
                    }
                }
            }
            finally
            {
                CancelRetired(retired);
            }
        }

        /// <summary>
        /// Registers a hello's ticket as the pending one under a fresh authorization epoch and
        /// drops any earlier handshake. Only a save-aware bridge does this.
        /// </summary>
        void WithdrawHello(Work work)
        {
            if (!saveAware || work.Request.Type != "hello") return;
            lock (effectGate)
            lock (lifecycleGate)
            {
                // Only an unconsumed hello of the live generation with a current ticket moves the
                // epoch; otherwise nothing changes and Pump's later checks reject it.
                if (work.Ticket != null && !work.Ticket.Consumed && work.Generation == generation && CurrentLocked(work.Ticket, false))
                {
                    // checked throws rather than wrapping on overflow.
                    authorizationEpoch = checked(authorizationEpoch + 1);
                    connection.AuthorizationEpoch = authorizationEpoch;
                    work.Ticket.AuthorizationEpoch = authorizationEpoch;
                    handshakeGeneration = 0;
                    connection.ConfirmedHello = false;
                    pendingHello = work.Ticket;
                    // Effects stop under both gates before the new hello executes.
                    stop();
                }
            }
        }

        bool OwnSaveDiscard(Work work, GarvaRel.Access.PlayMode mode, bool executionStarted)
        {
            // Only an item that never reached execute, seen while the mode is loading or single
            // player, on a bridge with saveWaitAllowed, can qualify.
            if (executionStarted || mode != GarvaRel.Access.PlayMode.Loading && mode != GarvaRel.Access.PlayMode.SinglePlayer || saveWaitAllowed == null) return false;
            Func<bool> owner;
            lock (effectGate)
            lock (lifecycleGate)
            {
                var ticket = work.Ticket; var conn = ticket == null ? null : ticket.Connection as Connection;
                // The ticket must belong to a connection revoked by a save after a confirmed
                // hello, and every stamp must still match that connection.
                if (disposed || !guardedAdmission || ticket == null || !ReferenceEquals(ticket.Owner, this) || ticket.Consumed || conn == null || !conn.Revoked || !conn.SaveRetired || !conn.ConfirmedHello || conn.SaveContext == null || work.Generation != ticket.Generation || ticket.Generation != conn.Generation || ticket.ConnectionBirth != conn.Birth || ticket.BirthEpoch != conn.Epoch || ticket.AdmissionEpoch != conn.Epoch || ticket.WorkSerial <= 0 || ticket.AuthorizationEpoch != conn.AuthorizationEpoch) return false;
                owner = conn.SaveContext;
            }
            // Both callbacks run outside the gates; a throw counts as no.
            try { return saveWaitAllowed(work.Request) && owner(); } catch { return false; }
        }

        public long SuspendForSave(Action managedDisarm, Func<bool> sameSaveOwner)
        {
            // sameSaveOwner is called once here; it is recorded only when that call returns true.
            return Suspend(managedDisarm, sameSaveOwner != null && sameSaveOwner() ? sameSaveOwner : null);
        }

        /// <summary>
        /// Opens admission only for the epoch the latest suspend returned. Example:
        /// SuspendUntilReady returns 12; TryMarkReady(12) retires once more, moving the epoch to
        /// 13, clears suspended and wakes Serve. If another suspend ran in between, the epoch is
        /// already past 12 and this returns false.
        /// </summary>
        public bool TryMarkReady(long expectedEpoch)
        {
            NamedPipeServerStream retired;
            lock (effectGate)
            {
                lock (lifecycleGate)
                {
                    if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
                    // Retiring again drops anything stamped with the suspended epoch before
                    // admission opens.
                    retired = RetireLocked();
                    suspended = false;
                    readySignal.Set();
                }
            }
            CancelRetired(retired);
            return true;
        }

        /// <summary>
        /// On a pool thread, calls CancelIoEx on the retired pipe up to 30 times, 100 ms apart, to
        /// break a blocking WaitForConnection or Read; it repeats because a blocking call can start
        /// after a cancel. It ends once the handle is closed or disposed, and traces a timeout
        /// after about three seconds.
        /// </summary>
        void CancelRetired(NamedPipeServerStream retired)
        {
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    SafePipeHandle handle = null;
                    bool addRef = false;
                    try
                    {
                        handle = retired.SafePipeHandle;
                        if (handle.IsClosed || handle.IsInvalid) return;
                        // The added reference keeps the handle open during the native call and is
                        // released in finally.
                        handle.DangerousAddRef(ref addRef);
                        CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception exception) { Trace("pipe-cancel-error: " + exception.GetType().Name); return; }
                    finally { if (addRef) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }

        /// <summary>
        /// Marks disposed and retires under both gates, wakes Serve through readySignal, cancels
        /// both pipes' blocking calls and stops effects; both threads leave at their next disposed
        /// check.
        /// </summary>
        public void Dispose()
        {
            NamedPipeServerStream retired;
            lock (effectGate)
            {
                lock (lifecycleGate)
                {
                    disposed = true;
                    retired = RetireLocked();
                    readySignal.Set();
                }
            }
            CancelStatus();
            CancelRetired(retired);
            stop();
        }

        /// <summary>
        /// One queued request with the reply Pump fills in and the completion Serve waits on.
        /// </summary>
        internal sealed class Work
        {
            public Request Request;
            public Reply Reply;
            public int Generation;
            public AdmissionTicket Ticket;
            public bool WasHandshaken;
            /// <summary>
            /// Continuations run asynchronously, off the Pump thread.
            /// </summary>
            public readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Set at construction, two seconds ahead in Stopwatch ticks; the ticket carries the
            /// same value.
            /// </summary>
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }

        /// <summary>
        /// Per-pipe session state stamped at creation and compared with tickets; Revoked and the
        /// save fields are set on retirement.
        /// </summary>
        sealed class Connection
        {
            public NamedPipeServerStream Server;
            public long Birth;
            public long Epoch;
            public long AuthorizationEpoch;
            /// <summary>
            /// Zero until a client connects and a generation is minted.
            /// </summary>
            public int Generation;
            public bool Revoked;
            public bool ConfirmedHello;
            /// <summary>
            /// The client series confirmed by an rdr2 resume; stale reads must present it to be
            /// rebound.
            /// </summary>
            public string ConfirmedSeries;
            /// <summary>
            /// Set by a save-time suspend, with the save owner in SaveContext, for OwnSaveDiscard.
            /// </summary>
            public bool SaveRetired;
            public Func<bool> SaveContext;
        }

        /// <summary>
        /// Response shape for the status pipe, written property by property in StatusResponse.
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

        /// <summary>
        /// Creates a single-instance in-out pipe whose DACL allows only the SID read from the token
        /// opened here; native buffers and handles are released in finally, and the SafePipeHandle
        /// is disposed if wrapping it fails.
        /// </summary>
        static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, owner = IntPtr.Zero, sidText = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), 8, out token))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                int length;
                // This first call only reports the needed size; its failure is expected and
                // ignored.
                GetTokenInformation(token, 1, IntPtr.Zero, 0, out length);
                // Sizes below one pointer or above 64 KiB are rejected before allocating.
                if (length < IntPtr.Size || length > 65536)
                    throw new IOException("Invalid token");
                owner = Marshal.AllocHGlobal(length);
                // The buffer's first pointer is taken as the SID that becomes the descriptor's one
                // allow entry.
                if (!GetTokenInformation(token, 1, owner, length, out length) ||
                    !ConvertSidToStringSid(Marshal.ReadIntPtr(owner), out sidText))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // A protected DACL with a single allow entry for that SID string.
                string sddl = "D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidText) + ")";
                uint size;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                        sddl, 1, out descriptor, out size))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                var attributes = new SecurityAttributes {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                // Buffers of 4096 bytes each way, one instance.
                var raw = CreateNamedPipe(@"\\.\pipe\" + pipeName, 3 | 0x80000, 8, 1, 4096, 4096, 0, ref attributes);
                if (raw == IntPtr.Zero || raw == new IntPtr(-1))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                var handle = new SafePipeHandle(raw, true);
                try
                {
                    return new NamedPipeServerStream(
                        PipeDirection.InOut, false, false, handle);
                }
                catch
                {
                    handle.Dispose();
                    throw;
                }
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                if (owner != IntPtr.Zero) Marshal.FreeHGlobal(owner);
                if (sidText != IntPtr.Zero) LocalFree(sidText);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }

        /// <summary>
        /// Layout passed by reference to CreateNamedPipe; Inherit stays zero.
        /// </summary>
        struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }

        /// <summary>
        /// Applies a Set, Add or Subtract of a finite, non-negative Amount and keeps the result
        /// within minimum and maximum, and whole when integer is set. Example: current 50, Subtract
        /// 80, minimum 0 gives -30 and throws; current 10.5, Add 2 with integer set gives 12.5 and
        /// throws; Set 100 within range returns 100.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0)
                throw new ArgumentException("Ungültiger Betrag.");
            double result;
            switch (request.Operation)
            {
                case "Set": result = request.Amount; break;
                case "Add": result = current + request.Amount; break;
                case "Subtract": result = current - request.Amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (double.IsNaN(result) || double.IsInfinity(result) || result < minimum || result > maximum ||
                (integer && result != Math.Truncate(result)))
                throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return result;
        }
    }

    /// <summary>
    /// Thrown by the save check in Pump and turned into a save_busy reply there.
    /// </summary>
    public sealed class SaveBusyException : InvalidOperationException { public SaveBusyException() : base("Spielstand wird gespeichert; diese Aktion wurde verworfen.") { } }

    /// <summary>
    /// Thrown when an effect was partly applied: the reply is terminal_partial and must not be repeated.
    /// </summary>
    public sealed class TerminalPartial : InvalidOperationException { public TerminalPartial(string message) : base(message) { } }
}
