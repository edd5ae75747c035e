/*
 * Connects a named-pipe client to code running on a game's own thread. A background thread accepts
 * one pipe connection at a time, reads newline-terminated requests and queues them as Work items.
 * The game thread drains the queue in Pump, runs the execute delegate and hands each reply back
 * through a Completion that the pipe thread waits on. Generation and epoch counters, guarded by
 * effectGate and then lifecycleGate, let InvalidateSession, SuspendUntilReady, TryMarkReady and
 * Dispose retire a connection, so its queued or in-flight work is refused. Requests run only while
 * OfflinePolicy reports single-player mode, and guarded admission adds tickets that mutations must
 * prove current before they commit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GarvaRel.Access;

namespace GarvaRel.Villagers.Wire
{
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Bounded to 8 pending items; the pipe thread adds to it and Pump removes from it.
        /// </summary>
        private readonly WorkQueue queue = new WorkQueue();
        private readonly Func<Request, Reply> execute;
        private readonly Action stop;
        private readonly Func<PlayMode> probeMode;
        private readonly string game;
        private readonly Action<string> diagnostic;
        /// <summary>
        /// Generation whose "hello" Pump accepted; 0 means none, and every other request type needs
        /// this to equal its own generation.
        /// </summary>
        private volatile int handshakeGeneration;
        /// <summary>
        /// Whether the last Pump saw single-player mode, so stop runs once when the mode leaves it.
        /// </summary>
        private bool wasAllowed;
        /// <summary>
        /// -1 blocks nothing, because generations start at 1.
        /// </summary>
        private int blockedGeneration = -1;
        private PlayMode blockedMode = PlayMode.Unknown;
        private readonly string name;
        private volatile bool disposed;
        /// <summary>
        /// Bumped when a connection is accepted and on every retire; work stamped with an older
        /// value is stale.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Set to 1 by RetireLocked and swapped back to 0 by Pump, which then calls stop on the
        /// game thread.
        /// </summary>
        private volatile int cleanup;
        /// <summary>
        /// Stopwatch timestamp of the last successful reply; 0 means idle. Three seconds without
        /// success makes Pump call stop.
        /// </summary>
        private long lastActivity;
        /// <summary>
        /// Exceptions from the diagnostic callback are swallowed, so tracing cannot break the pipe
        /// loop or Pump.
        /// </summary>
        private void Trace(string message) { try { diagnostic?.Invoke(message); } catch { } }
        public int SessionGeneration { get { return generation; } }
        private readonly object lifecycleGate = new object();
        /// <summary>
        /// Can be supplied by the caller, so outside code that locks the same object is serialized
        /// with commits and lifecycle changes.
        /// </summary>
        private readonly object effectGate;
        private readonly bool guardedAdmission;
        private readonly ManualResetEvent readySignal;
        private Connection connection;
        /// <summary>
        /// nextBirth numbers connections, admissionEpoch rises on each retire, workSerial numbers
        /// tickets, and actionEpoch rises on each BeginOrdinarySave.
        /// </summary>
        private long nextBirth;
        private long admissionEpoch;
        private long workSerial;
        private bool suspended;
        private long actionEpoch;
        private bool actionBusy;
        public long AdmissionEpoch { get { lock (lifecycleGate) return admissionEpoch; } }
        /// <summary>
        /// Unguarded bridges are ready until disposed; guarded ones are ready only while not
        /// suspended.
        /// </summary>
        public bool AdmissionReady { get { lock (lifecycleGate) return !disposed && (!guardedAdmission || !suspended); } }

        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic = null, bool guardedAdmission = false, object effectGate = null)
        {
            this.game = game; this.execute = execute; this.stop = stop;
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic; this.guardedAdmission = guardedAdmission;
            // A guarded bridge starts suspended, so no client is admitted until TryMarkReady.
            this.effectGate = effectGate ?? new object(); suspended = guardedAdmission;
            readySignal = new ManualResetEvent(!suspended);
            // The process id makes the pipe name distinct per game process.
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            // Background thread, so it does not keep the process alive.
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
        }

        private void Serve()
        {
            while (!disposed)
            {
                Connection current = null;
                try
                {
                    Trace("before-ready-wait");
                    // Dispose sets readySignal to release this wait, so disposed is checked again
                    // right after.
                    readySignal.WaitOne(); if (disposed) break;
                    // A new pipe for each connection; leaving the using block, including through
                    // continue, closes it.
                    using (NativePipeStream server = CreateServer(name))
                    {
                        int connectedGeneration;
                        lock (effectGate) lock (lifecycleGate)
                        {
                            // Here current is still null, so the finally clause retires nothing.
                            if (disposed || guardedAdmission && suspended) continue;
                            connection = current = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch };
                        }
                        // WaitForConnection blocks until a client arrives; CancelRetired aborts it
                        // through CancelIoEx when the connection is retired meanwhile.
                        Trace("pipe-created"); server.WaitForConnection(); Trace("pipe-connected");
                        lock (effectGate) lock (lifecycleGate)
                        {
                            // Rechecked after the wait, because a retire or suspend may have
                            // happened while blocked.
                            if (disposed || !ReferenceEquals(connection, current) || current.Revoked || guardedAdmission && (suspended || current.Epoch != admissionEpoch)) continue;
                            // Raising generation makes any work still stamped with an earlier
                            // connection stale.
                            connectedGeneration = current.Generation = ++generation;
                        }
                        // The reader's encoding throws on invalid UTF-8, and the exception ends
                        // the connection through the catch below.
                        using (StreamReader reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096))
                        using (StreamWriter writer = new StreamWriter(server, new UTF8Encoding(false), 4096) { AutoFlush = true })
                        {
                        while (!disposed && connectedGeneration == generation && server.IsConnected)
                        {
                            StringBuilder line = new StringBuilder();
                            int value;
                            // Reads one character at a time up to a newline, refusing lines longer
                            // than 4096 characters.
                            while ((value = reader.Read()) >= 0 && value != '\n')
                            {
                                if (line.Length >= 4096) throw new IOException("Request too large");
                                line.Append((char)value);
                            }
                            // End of stream means the client closed the pipe.
                            if (value < 0) break;
                            Request request = WireCodec.Read(line.ToString());
                            Trace("request-decoded");
                            Work work;
                            lock (effectGate) lock (lifecycleGate)
                            {
                                // Leaving here lets the finally clause retire the connection if it
                                // is still current.
                                if (disposed || !ReferenceEquals(connection, current) || current.Revoked || connectedGeneration != generation || guardedAdmission && (suspended || current.Epoch != admissionEpoch)) break;
                                work = new Work { Request = request, Generation = connectedGeneration };
                                // The ticket snapshots the connection, epochs, serial and the
                                // Work's two-second deadline for later CurrentLocked checks.
                                work.Ticket = new AdmissionTicket(this, current, connectedGeneration, current.Birth, current.Epoch, admissionEpoch, ++workSerial, work.Deadline, IsMutation(request), actionEpoch);
                                // Enqueue throws when 8 items are pending; the exception drops
                                // this connection.
                                queue.Enqueue(work);
                            }
                            Trace("work-enqueued");
                            // The 2500 ms wait outlasts the 2-second work deadline, so Pump
                            // normally answers expired work with an error first; a real timeout
                            // drops the connection.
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
                    // The pause keeps repeated pipe failures from spinning the loop.
                    if (!disposed) Thread.Sleep(200);
                }
                finally { lock (effectGate) lock (lifecycleGate) { if (current != null && ReferenceEquals(connection, current)) RetireLocked(); } }
            }
            Trace("pipe-worker-stopped");
        }

        public bool NeedsPump
        {
            // Lets the game thread skip Pump when there is no queued work, no pending cleanup and
            // no idle timeout.
            get { return queue.HasWork || cleanup != 0 || lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > Stopwatch.Frequency * 3; }
        }

        /// <summary>
        /// Runs on the game thread and handles at most 8 queued items per call.
        /// </summary>
        public void Pump()
        {
            PlayMode offlineMode = OfflinePolicy.Probe(probeMode);
            // On leaving single-player mode the bridge blocks the current generation, forgets the
            // handshake and clears activity, calling stop only on the transition.
            if (offlineMode != PlayMode.SinglePlayer) { if (wasAllowed) stop(); wasAllowed = false; blockedGeneration = generation; blockedMode = offlineMode; handshakeGeneration = 0; lastActivity = 0; }
            else wasAllowed = true;
            // A retire signal or three seconds without a successful reply makes the bridge call
            // stop.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > Stopwatch.Frequency * 3)
            {
                stop(); lastActivity = 0;
            }
            // With the pre-decrement, the counter runs 7 down to 0, so the loop handles 8 items at
            // most.
            int processed = 8; Work work;
            while (--processed >= 0 && queue.TryDequeue(out work))
            {
                Trace("pump-work");
                try
                {
                    // Work from an older generation or past its deadline gets an error reply
                    // without running.
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    offlineMode = OfflinePolicy.Probe(probeMode);
                    // "stop" is served even when blocked; continue still reaches finally, which
                    // completes the Work.
                    if (work.Request.Type == "stop") { stop(); work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(offlineMode) }; continue; }
                    // A blocked generation stays blocked after the game returns to single player,
                    // so the client must reconnect.
                    if (offlineMode != PlayMode.SinglePlayer || work.Generation == blockedGeneration) { stop(); blockedGeneration = work.Generation; throw new OfflineOnlyException(offlineMode == PlayMode.SinglePlayer ? blockedMode : offlineMode, ""); }
                    lock (effectGate) lock (lifecycleGate)
                    {
                        // A mutation is refused while a save runs, or if a save started after its
                        // ticket was issued.
                        if (work.Ticket != null && work.Ticket.Mutation && (actionBusy || work.Ticket.ActionEpoch != actionEpoch)) throw new SaveBusyException();
                        if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline || guardedAdmission && !CurrentLocked(work.Ticket, false)) throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
                        // Only a "hello" with this game and protocol 2 sets the handshake; other
                        // types need a prior accepted hello in the same generation.
                        if (work.Request.Type == "hello") { if (work.Request.Game != game || work.Request.Protocol != 2) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden."); handshakeGeneration = work.Generation; }
                        else if (handshakeGeneration != work.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                        work.Request.AcceptedGeneration = work.Generation;
                        work.Request.AcceptedTicket = guardedAdmission ? work.Ticket : null;
                    }
                    // execute runs with no gate held, so the handler can call TryCommitGuarded,
                    // which takes both gates.
                    work.Reply = execute(work.Request);
                    // The mode is checked again after the handler ran, in case it changed during
                    // execution.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    // A successful guarded reply whose ticket went stale or expired becomes an
                    // error telling the client not to retry, since the effect may already have
                    // happened.
                    if (guardedAdmission && work.Reply.Ok && (!IsAdmissionCurrent(work.Ticket) || Stopwatch.GetTimestamp() > work.Deadline))
                        throw new IOException("Anfrage ist nicht mehr sicher bestätigt; nicht automatisch wiederholen.");
                    work.Reply.Game = game; work.Reply.Protocol = 2; work.Reply.OfflinePolicyVersion = 1; work.Reply.Mode = "singleplayer";
                    if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (SaveBusyException busy) { work.Reply = new Reply { Ok = false, Game = game, Mode = "singleplayer", ErrorCode = "save_busy", Error = busy.Message }; }
                catch (OfflineOnlyException blocked) { blockedGeneration = work.Generation; blockedMode = blocked.Mode; handshakeGeneration = 0; stop(); work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(blocked.Mode), ErrorCode = blocked.Mode == PlayMode.Loading ? "loading" : "offline_only", Error = blocked.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : blocked.Message }; }
                catch (Exception exception)
                {
                    // For any other failure the mode is probed again; if not single player, the
                    // generation is blocked as in the offline path.
                    offlineMode = OfflinePolicy.Probe(probeMode);
                    if (offlineMode != PlayMode.SinglePlayer) { stop(); blockedGeneration = work.Generation; blockedMode = offlineMode; handshakeGeneration = 0; }
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(offlineMode), ErrorCode = offlineMode == PlayMode.SinglePlayer ? "" : "offline_only", Error = exception.Message };
                }
                finally { work.Done.TrySetResult(work.Reply); }
            }
        }

        /// <summary>
        /// One-shot result holder: the first TrySetResult wins, and Wait blocks on the monitor
        /// until then or the timeout.
        /// </summary>
        private sealed class Completion
        {
            private readonly object gate = new object();
            private bool completed;
            public Reply Result;
            public bool Wait(int milliseconds)
            {
                // Deadline in Stopwatch ticks: 2500 ms at a frequency of 10,000,000 adds
                // 25,000,000 ticks.
                long end = Stopwatch.GetTimestamp() + Stopwatch.Frequency * milliseconds / 1000;
                // Waits in slices no longer than the remaining time; Math.Max(1, …) keeps a
                // sub-millisecond remainder from becoming a zero wait.
                lock (gate) { while (!completed) { long left = end - Stopwatch.GetTimestamp(); if (left <= 0) return false; Monitor.Wait(gate, Math.Max(1, (int)Math.Min(milliseconds, left * 1000 / Stopwatch.Frequency))); } return true; }
            }
            public void TrySetResult(Reply reply) { lock (gate) { if (completed) return; Result = reply; completed = true; Monitor.PulseAll(gate); } }
        }
        private sealed class WorkQueue
        {
            private readonly Queue<Work> items = new Queue<Work>();
            public bool HasWork { get { lock (items) return items.Count != 0; } }
            /// <summary>
            /// At 8 pending items Enqueue throws instead of growing.
            /// </summary>
            public void Enqueue(Work work) { lock (items) { if (items.Count >= 8) throw new IOException("Request queue full"); items.Enqueue(work); } }
            public bool TryDequeue(out Work work) { lock (items) { if (items.Count == 0) { work = null; return false; } work = items.Dequeue(); return true; } }
        }
        private sealed class Work
        {
            public Request Request; public Reply Reply; public int Generation;
            public AdmissionTicket Ticket;
            public readonly Completion Done = new Completion();
            /// <summary>
            /// Two seconds from the moment the Work is created on the pipe thread.
            /// </summary>
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }
        /// <summary>
        /// Revoked is set by RetireLocked, and tickets compare Birth and Epoch against it.
        /// </summary>
        private sealed class Connection
        {
            public NativePipeStream Server;
            public long Birth, Epoch; public int Generation; public bool Revoked;
        }

        public bool IsAdmissionCurrent(AdmissionTicket ticket)
        { lock (lifecycleGate) return CurrentLocked(ticket, true); }
        public long CurrentActionEpoch { get { lock (lifecycleGate) return actionEpoch; } }
        /// <summary>
        /// Same as IsAdmissionCurrent, but the ticket's deadline must not have passed either.
        /// </summary>
        public bool IsActionCurrent(AdmissionTicket ticket)
        { lock (lifecycleGate) return CurrentLocked(ticket, true) && Stopwatch.GetTimestamp() <= ticket.Deadline; }

        /// <summary>
        /// Runs commit at most once per ticket, holding both gates, so no retire, suspend or save
        /// start can interleave; Consumed is set before commit, so a throwing commit still uses the
        /// ticket up.
        /// </summary>
        public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
        {
            if (commit == null) throw new ArgumentNullException("commit");
            lock (effectGate) lock (lifecycleGate)
            {
                if (!CurrentLocked(ticket, true) || ticket.Consumed || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
                ticket.Consumed = true; commit(); return true;
            }
        }

        /// <summary>
        /// Always false for unguarded bridges. Otherwise the ticket must match the live connection,
        /// generation and epochs exactly, and with authenticated a handshake in its generation;
        /// mutations also need no save running and an unchanged action epoch.
        /// </summary>
        private bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
        {
            return guardedAdmission && !disposed && !suspended && ticket != null
                && ReferenceEquals(ticket.Owner, this) && connection != null && !connection.Revoked
                && ReferenceEquals(ticket.Connection, connection) && ticket.ConnectionBirth == connection.Birth
                && ticket.Generation > 0 && ticket.Generation == generation && ticket.Generation == connection.Generation
                && ticket.BirthEpoch == connection.Epoch && ticket.BirthEpoch == admissionEpoch
                && ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0
                && (!authenticated || handshakeGeneration == ticket.Generation)
                && (!ticket.Mutation || !actionBusy && ticket.ActionEpoch == actionEpoch);
        }
        /// <summary>
        /// Everything except "hello", "read" and "stop" counts as a mutation.
        /// </summary>
        private static bool IsMutation(Request request) { return request.Type != "hello" && request.Type != "read" && request.Type != "stop"; }

        /// <summary>
        /// Raising actionEpoch invalidates mutation tickets issued earlier, even after
        /// EndOrdinarySave.
        /// </summary>
        public void BeginOrdinarySave()
        { lock (effectGate) lock (lifecycleGate) { actionBusy = true; actionEpoch++; } }
        public void EndOrdinarySave()
        { lock (effectGate) lock (lifecycleGate) { actionBusy = false; } }

        /// <summary>
        /// Callers must hold both gates. This bumps generation and admissionEpoch, fails queued
        /// work, asks Pump to call stop, revokes the connection and returns its stream so I/O can
        /// be cancelled outside the locks.
        /// </summary>
        private NativePipeStream RetireLocked()
        {
            generation++; admissionEpoch++; Work stale;
            while (queue.TryDequeue(out stale)) stale.Done.TrySetResult(new Reply { Ok = false, Game = game, Mode = "loading", ErrorCode = "loading", Error = "Session retired; action discarded." });
            handshakeGeneration = 0; Interlocked.Exchange(ref cleanup, 1);
            Connection current = connection; connection = null;
            if (current == null) return null;
            current.Revoked = true;
            return current.Server;
        }
        /// <summary>
        /// Drops the current session; the client must reconnect and send "hello" again.
        /// </summary>
        public void InvalidateSession()
        {
            NativePipeStream retired;
            lock (effectGate) lock (lifecycleGate) retired = RetireLocked();
            CancelRetired(retired);
        }
        /// <summary>
        /// Suspends admission and returns the epoch to pass to TryMarkReady; managedDisarm runs
        /// while both gates are held. Throws for unguarded bridges.
        /// </summary>
        public long SuspendUntilReady(Action managedDisarm = null)
        {
            NativePipeStream retired = null;
            try
            {
                lock (effectGate) lock (lifecycleGate)
                {
                    if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
                    if (disposed) return admissionEpoch;
                    suspended = true; readySignal.Reset(); retired = RetireLocked(); managedDisarm?.Invoke();
                    return admissionEpoch;
                }
            }
            finally { CancelRetired(retired); }
        }
        /// <summary>
        /// Succeeds only for the epoch SuspendUntilReady returned, and its own retire raises the
        /// epoch again. Suspend returns 5, TryMarkReady(5) succeeds and the epoch becomes 6, so a
        /// repeated TryMarkReady(5) fails.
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
        /// On the thread pool, it calls CancelIoEx on the retired pipe up to 30 times, 100 ms
        /// apart, to break a blocked WaitForConnection or read. It stops once the handle is closed
        /// or disposed.
        /// </summary>
        private void CancelRetired(NativePipeStream retired)
        {
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    Microsoft.Win32.SafeHandles.SafeFileHandle handle = null; bool lockedHandle = false;
                    try
                    {
                        handle = retired.SafeFileHandle;
                        if (handle.IsClosed || handle.IsInvalid) return;
                        // DangerousAddRef keeps the handle from being released during the native
                        // call.
                        handle.DangerousAddRef(ref lockedHandle); CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception exception) { Trace("pipe-cancel-error: " + exception.GetType().Name); return; }
                    finally { if (lockedHandle) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }
        public void Dispose()
        {
            NativePipeStream retired;
            // Setting readySignal releases a Serve loop waiting there, so it sees disposed and
            // exits.
            lock (effectGate) lock (lifecycleGate) { disposed = true; retired = RetireLocked(); readySignal.Set(); }
            CancelRetired(retired); stop();
        }

        /// <summary>
        /// Applies Set, Add or Subtract to current. The amount must be finite and non-negative, the
        /// result within [minimum, maximum], and whole when integer is set. Example: current 10,
        /// Subtract 15 with minimum 0 gives -5 and throws.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            if (Double.IsNaN(request.Amount) || Double.IsInfinity(request.Amount) || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag.");
            double value;
            switch (request.Operation)
            {
                case "Set": value = request.Amount; break;
                case "Add": value = current + request.Amount; break;
                case "Subtract": value = current - request.Amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (Double.IsNaN(value) || Double.IsInfinity(value) || value < minimum || value > maximum || integer && value != Math.Truncate(value)) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return value;
        }

        /// <summary>
        /// Sequential layout so the struct can be passed by reference to CreateNamedPipe.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr Descriptor;
            public int Inherit;
        }

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)] private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")] private static extern IntPtr LocalFree(IntPtr handle);

        /// <summary>
        /// Builds a security descriptor from the SID in the process token and creates a
        /// single-instance pipe with 4096-byte buffers.
        /// </summary>
        private static NativePipeStream CreateServer(string pipeName)
        {
            IntPtr processToken = IntPtr.Zero, tokenInfo = IntPtr.Zero, sidText = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), 8, out processToken)) throw new Win32Exception();
                // The first call passes no buffer only to learn the needed size, which is then
                // limited to 65536 bytes.
                int needed; GetTokenInformation(processToken, 1, IntPtr.Zero, 0, out needed);
                if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
                tokenInfo = Marshal.AllocHGlobal(needed);
                // The first pointer-sized field of the returned buffer is read as the SID pointer.
                if (!GetTokenInformation(processToken, 1, tokenInfo, needed, out needed) || !ConvertSidToStringSid(Marshal.ReadIntPtr(tokenInfo), out sidText)) throw new Win32Exception();
                // A protected DACL with one entry granting generic all access to that SID alone.
                string sddl = "D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidText) + ")";
                uint sddlRevision;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out descriptor, out sddlRevision)) throw new Win32Exception();
                SecurityAttributes attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                const uint duplexFirstInstance = 0x00000003 | 0x00080000, reject = 8;
                IntPtr raw = CreateNamedPipe(@"\\.\pipe\" + pipeName, duplexFirstInstance, reject, 1, 4096, 4096, 0, ref attributes);
                if (raw == IntPtr.Zero || raw == new IntPtr(-1)) throw new Win32Exception();
                // The SafeFileHandle owns the raw handle, and it is disposed if the stream cannot
                // be built.
                var handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(raw, true);
                try { return new NativePipeStream(handle); }
                catch { handle.Dispose(); throw; }
            }
            finally
            {
                // All native allocations are freed here, whether or not creation succeeded.
                if (processToken != IntPtr.Zero) CloseHandle(processToken);
                if (tokenInfo != IntPtr.Zero) Marshal.FreeHGlobal(tokenInfo);
                if (sidText != IntPtr.Zero) LocalFree(sidText);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }
    }
}
