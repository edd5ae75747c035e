/*
 * Serves one local named-pipe client at a time on a background thread, reading newline-delimited
 * JSON requests and queuing each as Work. Pump, called by the host, takes that work and runs it
 * only after rechecking play mode, session generation and handshake, then completes it so the pipe
 * thread can write the reply. The generation rises on each accepted connection and on each
 * retirement, so work from an older connection is refused. With guardedAdmission, an admission
 * epoch and a suspend/ready cycle let the host disarm, and tickets let effects commit only while
 * connection, generation and epoch still match. Whenever both locks are taken, effectGate comes
 * before lifecycleGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarvaRel.Access;
using Newtonsoft.Json;
namespace GarvaRel.Modules
{
    /// <summary>
    /// The JSON fields come from the client. The two ignored properties are set by Pump only after
    /// its checks, so request JSON cannot set them.
    /// </summary>
    public sealed class Request
    {
        public int Protocol; public string Type = ""; public string Id = ""; public string Game = ""; public string Operation = ""; public bool Enabled; public double Amount;
        [JsonIgnore] public int AcceptedGeneration { get; internal set; }
        [JsonIgnore] public AdmissionTicket AcceptedTicket { get; internal set; }
    }
    /// <summary>
    /// A snapshot of the connection, generation, epochs and serial taken when work is queued.
    /// CurrentLocked compares it with live state, Consumed limits it to one commit, and Deadline is
    /// copied from the Work.
    /// </summary>
    public sealed class AdmissionTicket
    {
        internal readonly EngineBridge Owner;
        internal readonly object Connection;
        internal readonly long Deadline;
        internal bool Consumed;
        public readonly int Generation;
        public readonly long ConnectionBirth;
        public readonly long BirthEpoch;
        public readonly long AdmissionEpoch;
        public readonly long WorkSerial;
        internal AdmissionTicket(EngineBridge owner, object connection, int generation, long birth, long birthEpoch, long epoch, long serial, long deadline)
        {
            Owner = owner; Connection = connection; Generation = generation; ConnectionBirth = birth;
            BirthEpoch = birthEpoch; AdmissionEpoch = epoch; WorkSerial = serial; Deadline = deadline;
        }
    }
    /// <summary>
    /// The defaults describe success with mode unknown; on success Pump overwrites Game, Protocol,
    /// OfflinePolicyVersion and Mode.
    /// </summary>
    public sealed class Reply
    {
        public bool Ok = true; public string Error = ""; public string ErrorCode = "";
        public string Game = ""; public string Mode = "unknown"; public string Version = "";
        public int Protocol = 2; public int OfflinePolicyVersion = 1;
        public string[] Capabilities = new string[0]; public string[] Active = new string[0];
        public Dictionary<string, double> Values = new Dictionary<string, double>(); public double Result;
    }

    public sealed class EngineBridge : IDisposable
    {
        [DllImport("advapi32", SetLastError=true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError=true)] static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint="ConvertSidToStringSidW", SetLastError=true)] static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError=true)] static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")] static extern IntPtr LocalFree(IntPtr handle);
        struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        /// <summary>
        /// Deadline is two seconds after creation, in Stopwatch ticks. Done runs continuations
        /// asynchronously, so TrySetResult in Pump never runs waiter code inline.
        /// </summary>
        sealed class Work { public Request Request; public Reply Reply; public readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously); public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2; public int Generation; public AdmissionTicket Ticket; }
        /// <summary>
        /// Birth comes from a per-pipe counter, Epoch is the admission epoch when the pipe was
        /// created, and Revoked is set by RetireLocked.
        /// </summary>
        sealed class Connection { public NamedPipeServerStream Server; public long Birth, Epoch; public int Generation; public bool Revoked; }
        public int SessionGeneration { get { return generation; } }
        public long AdmissionEpoch { get { lock (lifecycleGate) return admissionEpoch; } }
        public bool AdmissionReady { get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); } }
        readonly Func<Request, Reply> execute;
        readonly Action stop;
        readonly Func<PlayMode> probeMode;
        readonly string game;
        readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        readonly Action<string> diagnostic;
        /// <summary>
        /// Holds the generation whose hello was accepted; 0 means none, and then every request
        /// except hello and stop is refused.
        /// </summary>
        volatile int handshakeGeneration;
        /// <summary>
        /// Holds a generation that saw a non-single-player mode. Its work stays refused after the
        /// mode returns, so the client must reconnect; -1 matches no accepted generation, because
        /// those start at 1.
        /// </summary>
        int blockedGeneration = -1;
        PlayMode blockedMode;
        /// <summary>
        /// Lets stop run on the change from allowed to blocked rather than on every pump.
        /// </summary>
        bool wasAllowed;
        void Trace(string message) { try { if (diagnostic != null) diagnostic(message); } catch {} }

        /// <summary>
        /// cleanup is set by RetireLocked and consumed by Pump, so stop runs on the pumping thread.
        /// lastActivity holds the time of the last successful reply, with 0 meaning none.
        /// </summary>
        readonly string name; volatile bool disposed; volatile int generation, cleanup; long lastActivity;
        readonly object lifecycleGate = new object(), effectGate;
        readonly bool guardedAdmission;
        readonly ManualResetEventSlim readySignal;
        Connection connection;
        /// <summary>
        /// These counters only change under lifecycleGate; workSerial starts each ticket at 1 or
        /// more.
        /// </summary>
        long nextBirth, admissionEpoch, workSerial;
        bool suspended;
        /// <summary>
        /// A guarded bridge starts suspended, so Serve waits on readySignal until TryMarkReady. A
        /// null probe always yields Unknown, which refuses all work, and the pipe name includes
        /// game and process id.
        /// </summary>
        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic = null, bool guardedAdmission = false, object effectGate = null)
        { this.game = game; this.execute = execute; this.stop = stop; this.probeMode = probeMode ?? (() => PlayMode.Unknown); this.diagnostic = diagnostic; this.guardedAdmission = guardedAdmission; this.effectGate = effectGate ?? new object(); suspended = guardedAdmission; readySignal = new ManualResetEventSlim(!suspended); name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id; new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start(); }
        void Serve()
        {
            while (!disposed) {
                Connection local = null; int currentGeneration;
                try {
                    Trace("before-ready-wait");
                    // This blocks while the bridge is suspended; Dispose sets the signal so the
                    // loop can exit.
                    readySignal.Wait();
                    if (disposed) break;
                    using (NamedPipeServerStream server = CreateServer(name)) {
                        // The connection is published before waiting so that RetireLocked can find
                        // it and cancel the wait; continue disposes the pipe before the next try.
                        lock (effectGate) lock (lifecycleGate) {
                            if (disposed || (guardedAdmission && suspended)) continue;
                            local = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch }; connection = local;
                        }
                        Trace("pipe-created"); server.WaitForConnection(); Trace("pipe-connected");
                        lock (effectGate) lock (lifecycleGate) {
                            // A connection retired or suspended while waiting is dropped here,
                            // because continue disposes the pipe.
                            if (disposed || connection != local || local.Revoked ||
                                (guardedAdmission && (suspended || local.Epoch != admissionEpoch))) continue;
                            // Raising the generation under the locks makes work left from a
                            // previous connection stale in Pump.
                            currentGeneration = ++generation; local.Generation = currentGeneration;
                        }
                        using (StreamReader input = new StreamReader(server, new UTF8Encoding(false, true), false, 4096, true))
                        using (StreamWriter output = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                            while (!disposed && (currentGeneration == generation && server.IsConnected)) {
                                StringBuilder line = new StringBuilder(); int value;
                                // The line is read one character at a time; the check happens
                                // before appending, so 4096 characters are allowed and the next
                                // one throws.
                                while ((value = input.Read()) >= 0 && value != '\n') { if (line.Length >= 4096) throw new IOException("Request too large"); line.Append((char)value); }
                                // End of stream ends the session.
                                if (value < 0) break;
                            // A JSON literal null deserializes to null and is rejected; malformed
                            // JSON throws and is caught below.
                            Request request = JsonConvert.DeserializeObject<Request>(line.ToString()) ?? throw new IOException("Empty request");
                            Trace("request-decoded");
                            Work work;
                            lock (effectGate) lock (lifecycleGate) {
                                // A break leaves this session; the finally then retires it if it
                                // is still current.
                                if (disposed || connection != local || local.Revoked || currentGeneration != generation ||
                                    (guardedAdmission && (suspended || local.Epoch != admissionEpoch))) break;
                                work = new Work {
                                    Request = request,
                                    Generation = currentGeneration
                                };
                                // The serial rises with every queued item, and the ticket records
                                // the epochs as they are at this moment.
                                work.Ticket = new AdmissionTicket(this, local, currentGeneration, local.Birth, local.Epoch, admissionEpoch, ++workSerial, work.Deadline);
                                queue.Enqueue(work);
                            }
                            Trace("work-enqueued");
                            // The wait of 2.5 s is longer than the 2 s Work deadline, so Pump
                            // normally answers an expired item first; a timeout throws and drops
                            // the connection.
                            if (!work.Done.Task.Wait(2500)) throw new IOException("Game update timeout");
                            output.WriteLine(JsonConvert.SerializeObject(work.Done.Task.Result));
                            Trace("reply-written");
                        }
                    }
                } catch (Exception ex) { Trace("pipe-error: " + ex.GetType().Name + ": " + ex.Message); if (!disposed) Thread.Sleep(200); }
                finally {
                    // Only the still-current connection is retired, so a session already retired
                    // elsewhere does not raise the generation again.
                    lock (effectGate) lock (lifecycleGate) if (local != null && connection == local) RetireLocked();
                }
            }
            Trace("pipe-worker-stopped");
        }
        /// <summary>
        /// The host calls this repeatedly; execute and stop run on the calling thread, and at most
        /// eight queued items are handled per call.
        /// </summary>
        public void Pump()
        {
            PlayMode mode = OfflinePolicy.Probe(probeMode);
            // The mode is checked on every call, even with an empty queue. Leaving single-player
            // blocks the current generation and clears the handshake.
            if (mode != PlayMode.SinglePlayer) {
                if (wasAllowed) stop(); wasAllowed = false; blockedGeneration = generation;
                blockedMode = mode; handshakeGeneration = 0; lastActivity = 0;
            } else wasAllowed = true;
            // stop runs after a retirement or after more than 3 s without a successful reply; for
            // example, with a reply at t and a pump at t+3.1 s, stop runs and the timer resets.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3 * Stopwatch.Frequency)) { stop(); lastActivity = 0; }
            for (int burst = 8; burst-- > 0 && queue.TryDequeue(out Work work); ) { Trace("pump-work"); try {
                // Stale-generation or expired work is answered with an error through the general
                // catch.
                if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                mode = OfflinePolicy.Probe(probeMode);
                // A stop request is honored in any mode and needs no handshake; continue still
                // reaches the finally, so the reply is delivered.
                if (work.Request.Type == "stop") { stop(); work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) }; continue; }
                // When a blocked generation is tried again after the game returns to
                // single-player, the mode that caused the block is reported.
                if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration) { stop(); blockedGeneration = work.Generation; throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode); }
                lock (effectGate) lock (lifecycleGate) {
                    // The ticket is checked without the handshake requirement here, because hello
                    // is the request that sets the handshake.
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline ||
                        (guardedAdmission && !CurrentLocked(work.Ticket, false))) throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                    // A hello must match this game and protocol 2; every other request needs an
                    // accepted hello on the same generation.
                    if (work.Request.Type == "hello") { if (work.Request.Game != game || work.Request.Protocol != OfflinePolicy.Protocol) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden."); handshakeGeneration = work.Generation; }
                    else if (handshakeGeneration != work.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                    work.Request.AcceptedGeneration = work.Generation;
                    work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                }
                work.Reply = execute(work.Request);
                // The mode is probed again after execute, so a change during execution discards
                // the reply through the offline handler and calls stop.
                OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                work.Reply.Game = game; work.Reply.Protocol = OfflinePolicy.Protocol; work.Reply.OfflinePolicyVersion = OfflinePolicy.Version; work.Reply.Mode = OfflinePolicy.Wire(PlayMode.SinglePlayer);
                // Only successful replies keep the 3 s idle timer alive.
                if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
            } catch (OfflineOnlyException offline) { blockedGeneration = work.Generation; blockedMode = offline.Mode; handshakeGeneration = 0; stop(); work.Reply = new Reply { Ok=false, Game=game, Mode=OfflinePolicy.Wire(offline.Mode), ErrorCode=(offline.Mode==PlayMode.Loading?"loading":"offline_only"), Error=offline.Mode==PlayMode.Loading?"Einzelspieler-Spielstand wird geladen.":offline.Message}; }
              catch (Exception ex) { mode = OfflinePolicy.Probe(probeMode); if (mode != PlayMode.SinglePlayer) { stop(); blockedGeneration = work.Generation; blockedMode = mode; handshakeGeneration = 0; } work.Reply = new Reply { Ok=false, Game=game, Mode=OfflinePolicy.Wire(mode), ErrorCode=(mode==PlayMode.SinglePlayer?"":"offline_only"), Error=ex.Message}; }
            finally { work.Done.TrySetResult(work.Reply); } } }
        /// <summary>
        /// The caller must hold lifecycleGate. The result is false whenever admission is not
        /// guarded. authenticated also requires an accepted hello for the ticket's generation.
        /// </summary>
        bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            return guardedAdmission && !disposed && !suspended && ticket != null && ReferenceEquals(ticket.Owner, this) &&
                   connection != null && !connection.Revoked && ReferenceEquals(ticket.Connection, connection) &&
                   ticket.ConnectionBirth == connection.Birth && ticket.Generation > 0 && ticket.Generation == generation &&
                   ticket.Generation == connection.Generation && ticket.BirthEpoch == connection.Epoch &&
                   ticket.BirthEpoch == admissionEpoch && ticket.AdmissionEpoch == admissionEpoch &&
                   ticket.WorkSerial > 0 && (!authenticated || handshakeGeneration == ticket.Generation);
        }
        /// <summary>
        /// Only lifecycleGate is held, so the answer can change once this returns; effects should
        /// go through TryCommitGuarded.
        /// </summary>
        public bool IsAdmissionCurrent(AdmissionTicket ticket)
        { lock (lifecycleGate) return CurrentLocked(ticket, true); }
        /// <summary>Atomically consumes admission and mutates one not-yet-published object.</summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            // commit runs with both locks held, so retirement and suspension wait until it ends.
            // The ticket is marked consumed first, so it stays used even if commit throws, and a
            // second call returns false.
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate) lock (lifecycleGate) {
                if (!CurrentLocked(ticket, true) || ticket.Consumed || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true; commit(); return true;
            }
        }
        /// <summary>
        /// Raises the generation and epoch, clears the handshake and flags cleanup for Pump. The
        /// retired pipe is returned so callers can cancel its I/O after releasing the locks.
        /// </summary>
        NamedPipeServerStream RetireLocked()
        {
            ++generation; ++admissionEpoch; handshakeGeneration = 0; Interlocked.Exchange(ref cleanup, 1);
            Connection retired = connection; connection = null;
            if (retired == null) return null;
            retired.Revoked = true; return retired.Server;
        }
        public void InvalidateSession() { NamedPipeServerStream retired; lock (effectGate) lock (lifecycleGate) retired = RetireLocked(); CancelRetired(retired); }
        /// <summary>Waits for older effects, publishes a disarmed state, then revokes the pipe.</summary>
        public long SuspendUntilReady(Action managedDisarm = null)
        {
            NamedPipeServerStream retired = null;
            try { lock (effectGate) lock (lifecycleGate) {
                if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
                if (disposed) return admissionEpoch;
                suspended = true; readySignal.Reset(); retired = RetireLocked();
                if (managedDisarm != null) managedDisarm();
                return admissionEpoch;
            }} finally { CancelRetired(retired); }
        }
        public bool TryMarkReady(long expectedEpoch)
        {
            NamedPipeServerStream retired;
            lock (effectGate) lock (lifecycleGate) {
                // Any retirement after the suspend, such as InvalidateSession, changes the epoch,
                // so a stale expectedEpoch returns false.
                if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
                // Retiring again raises the epoch once more, so no ticket from the suspended
                // period matches once the bridge is ready.
                retired = RetireLocked(); suspended = false; readySignal.Set();
            }
            CancelRetired(retired);
            return true;
        }
        /// <summary>
        /// Cancels pending I/O on the retired pipe from the thread pool, up to 30 times 100 ms
        /// apart, to wake a blocked WaitForConnection or Read. It stops once the handle is closed
        /// or disposed; AddRef keeps the handle alive during CancelIoEx.
        /// </summary>
        void CancelRetired(NamedPipeServerStream retired)
        {
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(_ => {
                for (int attempt = 0; attempt < 30; ++attempt) {
                    Microsoft.Win32.SafeHandles.SafePipeHandle safe = null; bool reference = false;
                    try {
                        safe = retired.SafePipeHandle;
                        if (safe.IsClosed || safe.IsInvalid) return;
                        safe.DangerousAddRef(ref reference);
                        CancelIoEx(safe.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception ex) { Trace("pipe-cancel-error: " + ex.GetType().Name); return; }
                    finally { if (reference) safe.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }
        /// <summary>
        /// Setting readySignal wakes a waiting Serve loop so it sees disposed and exits.
        /// </summary>
        public void Dispose() { NamedPipeServerStream retired; lock (effectGate) lock (lifecycleGate) { disposed = true; retired = RetireLocked(); readySignal.Set(); } CancelRetired(retired); stop(); }
        /// <summary>
        /// Builds a descriptor whose only access entry is the process user's SID, creates a single
        /// pipe instance with it and wraps the handle; all native buffers are freed in finally.
        /// </summary>
        static NamedPipeServerStream CreateServer(string pipeName)
        { IntPtr token = IntPtr.Zero, user = IntPtr.Zero, textPointer = IntPtr.Zero, descriptor = IntPtr.Zero; try {
            if (!OpenProcessToken(new IntPtr(-1), 8, out token)) throw new Win32Exception();
            // The first call only reports the needed size, which must lie between one pointer and
            // 65536 bytes.
            int needed; GetTokenInformation(token, 1, IntPtr.Zero, 0, out needed); if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
            // The SID is reached through the pointer at the start of the returned buffer.
            user = Marshal.AllocHGlobal(needed); int returned; if (!GetTokenInformation(token, 1, user, needed, out returned) || !ConvertSidToStringSid(Marshal.ReadIntPtr(user), out textPointer)) throw new Win32Exception();
            uint size; if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;" + Marshal.PtrToStringUni(textPointer) + ")", 1, out descriptor, out size)) throw new Win32Exception();
            var security = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
            IntPtr handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, 0x00080003, 0x0008, 1, 4096, 4096, 0, ref security);
            if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new Win32Exception();
            var safe = new Microsoft.Win32.SafeHandles.SafePipeHandle(handle, true);
            try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
            catch { safe.Dispose(); throw; }
        } finally { if (token != IntPtr.Zero) CloseHandle(token); if (user != IntPtr.Zero) Marshal.FreeHGlobal(user); if (textPointer != IntPtr.Zero) LocalFree(textPointer); if (descriptor != IntPtr.Zero) LocalFree(descriptor); }}
        /// <summary>
        /// Amount must be finite and non-negative, and the result must lie in [minimum, maximum]
        /// and be whole when integer is set; current 10, Subtract 15 and minimum 0 give -5, which
        /// throws.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        { if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag."); double result; switch (request.Operation) { case "Set": result = request.Amount; break; case "Add": result = current + request.Amount; break; case "Subtract": result = current - request.Amount; break; default: throw new ArgumentException("Unbekannte Rechenart."); } if (double.IsNaN(result) || double.IsInfinity(result) || result < minimum || result > maximum || (integer && result != Math.Truncate(result))) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs."); return result; }
    }
}
