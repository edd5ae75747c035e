/*
 * Serves newline-delimited JSON requests over a per-process named pipe and runs them on the game's
 * update thread only while single-player mode is confirmed. A background thread accepts one client
 * at a time, queues each request as a Work item and waits up to 2.5 s for the reply. The game must
 * call Pump regularly; Pump probes the mode, calls stop when single-player is lost, the session is
 * torn down or replies go idle, and executes up to eight queued items per call. A generation
 * counter ties each item to its connection, so a disconnect, pipe error or InvalidateSession
 * invalidates older work, and each connection needs an accepted hello first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using GarvaRel.Access;

namespace GarvaRel.Modules
{
    public sealed class Request
    {
        public int Protocol;
        public string Type = "", Id = "", Game = "", Operation = "";
        public bool Enabled;
        public double Amount;
    }

    public sealed class Reply
    {
        /// <summary>
        /// The defaults describe an unknown-mode success; Pump overwrites or replaces them on every
        /// path.
        /// </summary>
        public bool Ok = true;
        public string Error = "", ErrorCode = "", Game = "", Mode = "unknown", Version = "";
        public string[] Capabilities = new string[0], Active = new string[0];
        public Dictionary<string, double> Values = new Dictionary<string, double>();
        public double Result;
        public int Protocol = OfflinePolicy.Protocol;
        public int OfflinePolicyVersion = OfflinePolicy.Version;
    }

    public sealed partial class EngineBridge : IDisposable
    {
        /// <summary>
        /// Hands one request from the pipe thread to Pump; Pump sets Reply and then signals Done.
        /// </summary>
        private sealed class Work
        {
            public Request Request;
            public Reply Reply;
            public int Generation;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            /// <summary>
            /// The deadline is two seconds in Stopwatch ticks, shorter than the 2.5 s the pipe
            /// thread waits, so Pump rejects stale work before the reader gives up.
            /// </summary>
            public long Deadline = global::System.Diagnostics.Stopwatch.GetTimestamp() +
                global::System.Diagnostics.Stopwatch.Frequency * 2;
        }

        private readonly global::System.Func<Request, Reply> execute;
        private readonly Action stop;
        private readonly global::System.Func<PlayMode> probeMode;
        private readonly string game, name;
        private readonly global::System.Action<string> diagnostic;
        private volatile bool disposed;
        /// <summary>
        /// Incremented on each new connection and after each connection ends, so any Work or read
        /// loop holding an older value is stale.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Set to 1 by the pipe thread when a connection ends and consumed by Pump, which then
        /// calls stop on the game thread.
        /// </summary>
        private volatile int cleanup;
        private int handshakeGeneration;
        private PlayMode blockedMode;
        private bool wasAllowed;
        private readonly Queue<Work> queue = new Queue<Work>();
        private readonly object queueLock = new object();
        /// <summary>
        /// Requests from this generation stay refused even after the mode returns to single-player;
        /// only a new connection clears the block.
        /// </summary>
        private int blockedGeneration = -1;
        /// <summary>
        /// Timestamp of the last successful reply; 0 means no active session for the idle check.
        /// </summary>
        private long lastActivity;

        private NamedPipeServerStream pipe;

        public EngineBridge(string game, global::System.Func<Request, Reply> execute,
            Action stop, global::System.Func<PlayMode> probeMode)
            : this(game, execute, stop, probeMode, null)
        {
        }

        public EngineBridge(string game, global::System.Func<Request, Reply> execute,
            Action stop, global::System.Func<PlayMode> probeMode,
            global::System.Action<string> diagnostic)
        {
            this.game = game;
            this.execute = execute;
            this.stop = stop;
            // Without a probe every check reads Unknown, so nothing but stop requests can run.
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic;
            // For example, game "BigPharma" in process 1234 gives the pipe
            // "GarvaRel-BigPharma-1234".
            name = "GarvaRel-" + game + "-" + global::System.Diagnostics.Process.GetCurrentProcess().Id;
            // As a background thread it does not keep the process alive when the game exits.
            var thread = new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" };
            thread.Start();
        }

        private void Trace(string message)
        {
            // Exceptions from the diagnostic sink are swallowed so tracing cannot break the pipe
            // loop or Pump.
            try { if (diagnostic != null) diagnostic(message); }
            catch { }
        }

        private void Serve()
        {
            while (!disposed)
            {
                try
                {
                    using (var server = CreateServer(name))
                    {
                        Trace("pipe-created");
                        // Published so InvalidateSession can take this instance and cancel its
                        // blocking wait.
                        pipe = server;
                        if (disposed) break;
                        server.WaitForConnection();
                        Trace("pipe-connected");
                        if (disposed) break;
                        // If InvalidateSession cleared or replaced pipe during the wait, this
                        // connection is discarded and a fresh pipe is created.
                        if (pipe != server) continue;
                        int generation = Interlocked.Increment(ref this.generation);
                        // throwOnInvalidBytes is true, so malformed UTF-8 ends the connection
                        // instead of being replaced silently.
                        var encoding = new UTF8Encoding(false, true);
                        using (var reader = new StreamReader(server, encoding, false, 4096))
                        using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096))
                        {
                            writer.AutoFlush = true;
                            while (!disposed && generation == this.generation && server.IsConnected)
                            {
                                var builder = new StringBuilder();
                                int value;
                                // Reading one char at a time caps a request at 4096 chars before
                                // the newline; a longer line throws and ends the connection.
                                while ((value = reader.Read()) >= 0 && value != '\n')
                                {
                                    if (builder.Length >= 4096) throw new IOException("Request too large");
                                    builder.Append((char)value);
                                }
                                // End of stream before a newline drops the partial line and closes
                                // the connection.
                                if (value < 0) break;
                                var request = JsonConvert.DeserializeObject<Request>(builder.ToString());
                                // A line containing JSON null deserializes to null and is treated
                                // as a protocol error.
                                if (request == null) throw new IOException("Empty request");
                                Trace("request-decoded");
                                var work = new Work();
                                bool ownsEvent = false;
                                try
                                {
                                    work.Request = request; work.Generation = generation;
                                    lock (queueLock) queue.Enqueue(work);
                                    // On timeout the event is not closed, because Pump may still
                                    // set it later; only after a successful wait does this thread
                                    // own and close Done.
                                    if (!work.Done.WaitOne(2500, false)) throw new IOException("Game update timeout");
                                    ownsEvent = true;
                                    writer.WriteLine(JsonConvert.SerializeObject(work.Reply));
                                    Trace("reply-written");
                                }
                                finally { if (ownsEvent) work.Done.Close(); }
                            }
                        }
                    }
                }
                catch (Exception error) { Trace("pipe-error: " + error.GetType().Name + ": " + error.Message); if (!disposed) Thread.Sleep(200); }
                finally { Interlocked.Increment(ref generation); Interlocked.Exchange(ref cleanup, 1); pipe = null; }
            }
            Trace("pipe-worker-stopped");
        }

        public void Pump()
        {
            // A missed single-player check calls stop only on the transition from allowed. It
            // marks the current generation blocked and clears the handshake and idle timer.
            var mode = OfflinePolicy.Probe(probeMode);
            if (mode != PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop();
                wasAllowed = false; blockedGeneration = generation;
                blockedMode = mode; handshakeGeneration = 0; lastActivity = 0;
            }
            else wasAllowed = true;
            // Cleanup after a dropped connection, or more than 3 s since the last successful
            // reply, triggers stop once; resetting lastActivity prevents repeats.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 ||
                (lastActivity != 0 && global::System.Diagnostics.Stopwatch.GetTimestamp() - lastActivity > global::System.Diagnostics.Stopwatch.Frequency * 3))
            { stop(); lastActivity = 0; }
            // At most eight items run per Pump, which bounds the time spent in one game update.
            for (int dispatched = 0; dispatched < 8; dispatched++)
            {
                Work work;
                lock (queueLock)
                {
                    if (queue.Count == 0) return;
                    work = queue.Dequeue();
                }
                Trace("pump-work");
                try
                {
                    // Work from an earlier connection, or work older than its deadline, is
                    // answered with an error instead of being executed.
                    if (work.Generation != generation ||
                        global::System.Diagnostics.Stopwatch.GetTimestamp() > work.Deadline)
                        throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = OfflinePolicy.Probe(probeMode);
                    // A stop request is honoured in any mode and without a handshake; continue
                    // still runs the finally block, which signals Done.
                    if (work.Request.Type == "stop") { stop(); work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode)}; continue; }
                    // A blocked generation stays blocked even if the mode has recovered; the error
                    // then reports the mode recorded when the block happened.
                    if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                    {
                        stop(); blockedGeneration = work.Generation;
                        throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode);
                    }
                    // hello must name this game and the current protocol; it is then executed like
                    // any other request and marks this connection as handshaken.
                    if (work.Request.Type == "hello")
                    {
                        if (work.Request.Game != game || work.Request.Protocol != OfflinePolicy.Protocol)
                            throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                        handshakeGeneration = work.Generation;
                    }
                    else if (handshakeGeneration != work.Generation)
                        throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                    work.Reply = execute(work.Request);
                    // The mode is checked again after execution; if single-player was lost
                    // meanwhile, the computed reply is discarded for an offline_only error.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    work.Reply.Game = game; work.Reply.Protocol = OfflinePolicy.Protocol;
                    work.Reply.OfflinePolicyVersion = OfflinePolicy.Version; work.Reply.Mode = "singleplayer";
                    // Only successful replies restart the 3 s idle window.
                    if (work.Reply.Ok) lastActivity = global::System.Diagnostics.Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException blocked)
                {
                    // Loading gets its own error code and short message so the client can retry,
                    // while other modes report offline_only with the exception text.
                    blockedGeneration = work.Generation; blockedMode = blocked.Mode; handshakeGeneration = 0; stop();
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(blocked.Mode),
                        ErrorCode = blocked.Mode == PlayMode.Loading ? "loading" : "offline_only",
                        Error = blocked.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : blocked.Message };
                }
                catch (Exception error)
                {
                    // For any other failure the mode is probed again; if it is no longer
                    // single-player, the connection is blocked exactly as above.
                    mode = OfflinePolicy.Probe(probeMode);
                    if (mode != PlayMode.SinglePlayer) { stop(); blockedGeneration = work.Generation; blockedMode = mode; handshakeGeneration = 0; }
                    work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = error.Message };
                }
                finally { work.Done.Set(); }
            }
        }

        public void InvalidateSession()
        {
            // Bumping the generation first makes queued work and the read loop of the current
            // connection stale.
            Interlocked.Increment(ref generation);
            NamedPipeServerStream retired = Interlocked.Exchange(ref pipe, null);
            if (retired == null) return;
            // Cancelling runs on the thread pool so the caller, which may be Dispose on the game
            // thread, does not wait.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // CancelIoEx is repeated every 100 ms for up to about 3 s, because the blocking
                // wait may begin after a cancel. It stops once the pipe thread has disposed the
                // handle.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    SafePipeHandle handle = null;
                    bool referenced = false;
                    try
                    {
                        handle = retired.SafePipeHandle;
                        if (handle.IsClosed || handle.IsInvalid) return;
                        // The added reference keeps the handle from being closed and reused while
                        // CancelIoEx runs on its raw value.
                        handle.DangerousAddRef(ref referenced);
                        CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception error)
                    { Trace("pipe-cancel-error: " + error.GetType().Name); return; }
                    finally
                    { if (referenced) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }

        /// <summary>
        /// disposed is set first so the pipe loop exits instead of recreating the pipe after the
        /// cancel.
        /// </summary>
        public void Dispose() { disposed = true; InvalidateSession(); stop(); }
    }
}
