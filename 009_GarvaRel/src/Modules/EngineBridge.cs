/*
 * Serves newline-delimited JSON requests over a named pipe for this process and runs them on the
 * game thread. The Serve thread accepts one client at a time, reads each line, queues it as Work
 * and waits for Pump to answer it; the host must call Pump regularly from its update loop. A
 * generation counter is bumped on every connect, disconnect and InvalidateSession, which ties
 * queued work, handshakes and blocks to a single connection. Every Pump re-probes the play mode
 * and calls stop when the session is not confirmed singleplayer.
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
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    /// <summary>Named pipe bridge for a compatible Unity engine.</summary>
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Runs inside Pump on the game thread; game, protocol and mode are then stamped onto its
        /// Reply.
        /// </summary>
        private readonly Func<Request, Reply> execute;
        /// <summary>
        /// Called on mode loss, blocked requests, connection cleanup, inactivity, "stop" requests
        /// and Dispose, and may run several times in a row.
        /// </summary>
        private readonly Action stop;
        /// <summary>
        /// Never null after construction: a missing probe reports Unknown, which blocks every
        /// request.
        /// </summary>
        private readonly Func<PlayMode> probeMode;
        private readonly string game;
        private readonly string name;
        private readonly Action<string> diagnostic;
        /// <summary>
        /// The native layout that CreateNamedPipe expects for its security argument; Length must
        /// hold the struct size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        [DllImport("advapi32", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)] private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")] private static extern IntPtr LocalFree(IntPtr handle);
        private sealed class Work
        {
            /// <summary>
            /// Pump signals Done, and Serve closes it only after the reply has been written.
            /// </summary>
            public Request Request; public Reply Reply; public readonly ManualResetEvent Done = new ManualResetEvent(false);
            /// <summary>
            /// The deadline is two seconds after creation, shorter than Serve's 2.5 second wait, so
            /// an expired item can still receive an error reply.
            /// </summary>
            public int Generation; public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }
        private readonly Queue<Work> queue = new Queue<Work>();
        private readonly object queueLock = new object();
        private volatile bool disposed;
        /// <summary>
        /// Each connection gets a value of at least 1, so comparisons with 0 never match a live
        /// connection.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Serve sets this to 1 when a connection ends, and Pump swaps it back to 0 and calls stop
        /// once.
        /// </summary>
        private volatile int cleanup;
        private int handshakeGeneration;
        /// <summary>
        /// Requests of this generation are refused for the rest of the connection; -1 matches no
        /// generation.
        /// </summary>
        private int blockedGeneration = -1;
        /// <summary>
        /// Mode reported in a refusal when the probe shows SinglePlayer again but the connection is
        /// still blocked.
        /// </summary>
        private PlayMode blockedMode = PlayMode.Unknown;
        /// <summary>
        /// Makes Pump call stop only on the change away from SinglePlayer, not on every frame.
        /// </summary>
        private bool wasAllowed;
        /// <summary>
        /// Stopwatch timestamp of the last successful reply, or 0 when idle.
        /// </summary>
        private long lastActivity;
        private NamedPipeServerStream pipe;

        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode)
            : this(game, execute, stop, probeMode, null) { }

        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic)
        {
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic;
            // The process id gives one pipe per game process, and the client must build the same
            // name.
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            var worker = new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" };
            worker.Start();
        }

        private void Trace(string message)
        {
            // Diagnostic failures are swallowed so that logging cannot break the pipe thread or
            // Pump.
            try { if (diagnostic != null) diagnostic(message); }
            catch { }
        }

        private void Serve()
        {
            while (!disposed)
            {
                try
                {
                    // A new server for each connection. Any exception goes to the catch, which
                    // waits 200 ms and creates the pipe again.
                    using (var server = CreateServer(name))
                    {
                        Trace("pipe-created");
                        pipe = server;
                        if (disposed) break;
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        // If InvalidateSession detached this server during the wait, the client is
                        // dropped without being served.
                        if (disposed || !ReferenceEquals(pipe, server)) continue;
                        var connection = Interlocked.Increment(ref generation);
                        using (var input = new StreamReader(server, new UTF8Encoding(false, true), false, 4096))
                        using (var output = new StreamWriter(server, new UTF8Encoding(false), 4096) { AutoFlush = true })
                        {
                            // Ends once the generation moves on, for example after
                            // InvalidateSession.
                            while (!disposed && connection == generation && server.IsConnected)
                            {
                                var request = new StringBuilder();
                                int c;
                                // Reads one line character by character. Over 4096 characters
                                // drops the connection, and the strict decoder throws on invalid
                                // UTF-8.
                                while ((c = input.Read()) >= 0 && c != '\n') { if (request.Length >= 4096) throw new IOException("Request too large"); request.Append((char)c); }
                                if (c < 0) break;
                                var decoded = JsonConvert.DeserializeObject<Request>(request.ToString());
                                if (decoded == null) throw new IOException("Empty request");
                                Trace("request-decoded");
                                var item = new Work(); bool answered = false;
                                try
                                {
                                    item.Request = decoded; item.Generation = connection;
                                    lock (queueLock) queue.Enqueue(item);
                                    // If Pump does not answer within 2.5 seconds the connection is
                                    // dropped. On timeout Done stays open because Pump may still
                                    // Set it.
                                    if (!item.Done.WaitOne(2500, false)) throw new IOException("Game update timeout");
                                    answered = true;
                                    output.WriteLine(JsonConvert.SerializeObject(item.Reply));
                                    Trace("reply-written");
                                }
                                finally { if (answered) item.Done.Close(); }
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    Trace("pipe-error: " + error.GetType().Name + ": " + error.Message);
                    if (!disposed) Thread.Sleep(200);
                }
                finally { Interlocked.Increment(ref generation); Interlocked.Exchange(ref cleanup, 1); pipe = null; }
            }
            Trace("pipe-worker-stopped");
        }

        public void Pump()
        {
            // The mode is checked before the queue is read, so losing singleplayer stops features
            // even when no request is waiting.
            PlayMode mode = OfflinePolicy.Probe(probeMode);
            if (mode != PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop();
                wasAllowed = false;
                // Blocks the whole current connection, so the client must reconnect even if
                // singleplayer returns.
                blockedGeneration = generation;
                blockedMode = mode;
                handshakeGeneration = 0;
                lastActivity = 0;
            }
            else wasAllowed = true;
            // Example: the last successful reply at time T and a Pump at T plus 3.1 seconds calls
            // stop and clears lastActivity, so the timeout fires once.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3L * Stopwatch.Frequency)) { stop(); lastActivity = 0; }
            // Handles at most eight items per call, and the rest wait for the next Pump.
            int budget = 8;
            while (budget-- > 0)
            {
                Work item;
                lock (queueLock) { if (queue.Count == 0) return; item = queue.Dequeue(); }
                Trace("pump-work");
                try
                {
                    // Work from an earlier connection, or past its deadline, gets an error reply
                    // and is not executed.
                    if (item.Generation != generation || Stopwatch.GetTimestamp() > item.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = OfflinePolicy.Probe(probeMode);
                    // "stop" is served whatever the mode or handshake; continue still reaches the
                    // finally, which sets Done.
                    if (item.Request.Type == "stop") { stop(); item.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) }; continue; }
                    if (mode != PlayMode.SinglePlayer || item.Generation == blockedGeneration) { stop(); blockedGeneration = item.Generation; throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode); }
                    if (item.Request.Type == "hello")
                    {
                        // hello must name this game and protocol. It then records the handshake
                        // and passes through execute like any other request.
                        if (item.Request.Game != game || item.Request.Protocol != OfflinePolicy.Protocol) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                        handshakeGeneration = item.Generation;
                    }
                    else if (handshakeGeneration != item.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                    item.Reply = execute(item.Request);
                    // Re-probed after execute, so a mode change during execution replaces the
                    // reply through the catch below.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    item.Reply.Game = game; item.Reply.Protocol = OfflinePolicy.Protocol;
                    item.Reply.OfflinePolicyVersion = OfflinePolicy.Version; item.Reply.Mode = "singleplayer";
                    if (item.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException block)
                {
                    // Loading gets its own error code, while every other blocked mode reports
                    // offline_only.
                    blockedGeneration = item.Generation;
                    blockedMode = block.Mode;
                    handshakeGeneration = 0;
                    stop();
                    item.Reply = new Reply
                    {
                        Ok = false,
                        Game = game,
                        Mode = OfflinePolicy.Wire(block.Mode),
                        ErrorCode = block.Mode == PlayMode.Loading ? "loading" : "offline_only",
                        Error = block.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : block.Message
                    };
                }
                catch (Exception error)
                {
                    mode = OfflinePolicy.Probe(probeMode);
                    // For any other failure the connection is blocked only if the mode is no
                    // longer SinglePlayer; otherwise the error code stays empty.
                    if (mode != PlayMode.SinglePlayer) { stop(); blockedGeneration = item.Generation; blockedMode = mode; handshakeGeneration = 0; }
                    item.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = error.Message };
                }
                finally { item.Done.Set(); }
            }
        }

        public void InvalidateSession()
        {
            // Bumped first so that Serve and queued items treat the old connection as stale before
            // the pipe is touched.
            Interlocked.Increment(ref generation);
            var retired = Interlocked.Exchange(ref pipe, null);
            if (retired == null) return;
            // Cancels pending I/O from a pool thread every 100 ms, up to 30 times, because Serve
            // may start another blocking call after a cancel. It stops once the handle is closed.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    SafePipeHandle handle = null; bool acquired = false;
                    try
                    {
                        handle = retired.SafePipeHandle;
                        if (handle.IsClosed || handle.IsInvalid) return;
                        // The reference keeps the handle from being released during CancelIoEx;
                        // the finally releases it.
                        handle.DangerousAddRef(ref acquired);
                        CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception error) { Trace("pipe-cancel-error: " + error.GetType().Name); return; }
                    finally { if (acquired) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }

        public void Dispose()
        {
            // Set before invalidating so that Serve leaves its loop instead of creating a new
            // pipe.
            disposed = true;
            InvalidateSession();
            stop();
        }

        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, user = IntPtr.Zero, sidText = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), 8, out token)) throw new Win32Exception();
                // The first call with no buffer only reports the required size, which is
                // range-checked before allocating.
                int needed; GetTokenInformation(token, 1, IntPtr.Zero, 0, out needed);
                if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
                user = Marshal.AllocHGlobal(needed);
                if (!GetTokenInformation(token, 1, user, needed, out needed) || !ConvertSidToStringSid(Marshal.ReadIntPtr(user), out sidText)) throw new Win32Exception();
                // A protected DACL with one allow entry that grants generic access to this SID
                // alone.
                string sid = Marshal.PtrToStringUni(sidText), sddl = "D:P(A;;GA;;;" + sid + ")";
                uint size;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out descriptor, out size)) throw new Win32Exception();
                var security = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                // A single instance with 4096-byte buffers.
                IntPtr raw = CreateNamedPipe(@"\\.\pipe\" + pipeName, 0x00080003, 0x00000008, 1, 4096, 4096, 0, ref security);
                if (raw == IntPtr.Zero || raw == new IntPtr(-1)) throw new Win32Exception();
                var handle = new SafePipeHandle(raw, true);
                // The stream owns the handle; if wrapping fails, the handle is closed here.
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, handle); }
                catch { handle.Close(); throw; }
            }
            finally
            {
                // Native allocations are freed on both success and failure.
                if (token != IntPtr.Zero) CloseHandle(token);
                if (user != IntPtr.Zero) Marshal.FreeHGlobal(user);
                if (sidText != IntPtr.Zero) LocalFree(sidText);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }
    }
}
