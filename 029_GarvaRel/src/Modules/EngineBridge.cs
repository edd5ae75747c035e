/*
 * Runs a named-pipe server on a background thread and hands each newline-terminated JSON request
 * to the game thread through Pump. Pump must be called regularly, because Serve waits at most 2.5
 * seconds for each reply. A shared generation counter ties queued work to one connection. Every
 * connection, disconnect, error and InvalidateSession raises it, so work from an older connection
 * is refused. Pump re-probes the play mode on each call and after each request, and requires a
 * hello handshake on the current connection before other requests. It calls stop when
 * single-player mode is lost, a connection ends, or three seconds pass without a successful reply.
 */
using BepInEx.Logging;
using GarvaRel.Access;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    // Requests are read on the pipe thread, queued and applied in Pump;
    // the pipe thread waits for the reply, bounded. The mode is re-checked
    // immediately before applying, not carried from enqueue time, and any
    // loss of single-player mode resets the active session.
    public sealed class Request
    {
        /// <summary>
        /// Filled by Json.NET from one request line. Type selects hello, stop or a call to execute,
        /// and Operation and Amount are the inputs read by Change.
        /// </summary>
        public int Protocol; public string Type = "", Game = "", Operation = "";
        public double Amount; public bool Enabled;
        public string Id = "";
    }

    public sealed class Reply
    {
        /// <summary>
        /// The defaults describe a successful reply. Pump overwrites Game, Protocol, policy version
        /// and Mode after a successful execute, and builds its own error replies.
        /// </summary>
        public double Result; public bool Ok = true;
        public int Protocol = 2; public int OfflinePolicyVersion = 1;
        public string Error = "", ErrorCode = "", Game = "";
        public string Mode = "unknown", Version = "";
        public string[] Capabilities = new string[0], Active = new string[0];
        public System.Collections.Generic.Dictionary<string, double> Values
            = new System.Collections.Generic.Dictionary<string, double>();
    }

    public sealed class EngineBridge : IDisposable
    {
        private readonly string name;
        private readonly Func<Request, Reply> execute;
        private readonly Action stop;
        private readonly Func<PlayMode> probeMode;
        private readonly string game;
        private volatile bool disposed;
        /// <summary>
        /// Raised for each new connection, each end of a connection and each InvalidateSession.
        /// Work items and the handshake record compare against it, so older values never match
        /// again.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Stopwatch timestamp of the last Ok reply. Zero means no lease is running, so the
        /// three-second idle stop in Pump cannot fire.
        /// </summary>
        private long lastActivity;
        /// <summary>
        /// Generation whose hello passed. Zero clears it and never matches, because the first
        /// connection already gets generation 1.
        /// </summary>
        private int handshakeGeneration;
        private readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        /// <summary>
        /// Set to 1 by the pipe thread whenever a connection ends. Pump swaps it back to 0 and
        /// calls stop.
        /// </summary>
        private volatile int cleanup;
        /// <summary>
        /// Generation refused after leaving single-player mode. Its requests stay refused even if
        /// the mode returns, until a new connection raises the generation. The initial -1 matches
        /// no connection.
        /// </summary>
        private int blockedGeneration = -1;
        /// <summary>
        /// The mode recorded at blocking time, reported when a blocked generation asks again while
        /// the probe reads SinglePlayer.
        /// </summary>
        private PlayMode blockedMode;
        /// <summary>
        /// Lets stop run once on the transition away from single player, instead of on every Pump.
        /// </summary>
        private bool wasAllowed;
        /// <summary>
        /// The current server instance, shared with InvalidateSession, which swaps it to null to
        /// retire it.
        /// </summary>
        private NamedPipeServerStream pipe;
        private readonly Action<string> diagnostic;

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
        [DllImport("kernel32")]
        private static extern IntPtr LocalFree(IntPtr handle);

        private void Trace(string message)
        {
            // Failures in the diagnostic sink are swallowed so that logging cannot break the pipe
            // loop or Pump.
            try { diagnostic?.Invoke(message); } catch { }
        }

        public EngineBridge(
            string game, Func<Request, Reply> execute, Action stop,
            Func<PlayMode> probeMode, Action<string> diagnostic = null)
        {
            this.game = game; this.execute = execute; this.stop = stop;
            this.probeMode = probeMode ?? (() => PlayMode.Unknown);
            this.diagnostic = diagnostic;
            // The process id in the name gives each game process its own pipe.
            name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
            new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
        }

        private void Serve()
        {
            while (!disposed)
            {
                try
                {
                    using (var current = CreateServer(name))
                    {
                        Trace("pipe-created");
                        pipe = current;
                        // Checked after publishing the pipe, so a Dispose whose InvalidateSession
                        // found no pipe to cancel still stops the loop here.
                        if (disposed) break;
                        current.WaitForConnection();
                        Trace("pipe-connected");
                        // Drops this instance when disposed or when InvalidateSession swapped it out
                        // during the wait.
                        if (disposed || !ReferenceEquals(pipe, current)) continue;
                        // This connection's generation. Every queued item carries it, and Pump
                        // compares it against the live counter.
                        var connection = Interlocked.Increment(ref generation);
                        // The decoder throws on invalid UTF-8. Passing leaveOpen true leaves
                        // closing the stream to the using around current.
                        using (var reader = new StreamReader(
                            current, new UTF8Encoding(false, true), false, 4096, true))
                        using (var writer = new StreamWriter(current, new UTF8Encoding(false), 4096, true))
                        {
                            writer.AutoFlush = true;
                            while (!disposed && connection == generation && current.IsConnected)
                            {
                                var builder = new StringBuilder();
                                int next;
                                // Reads one character at a time up to a newline. A line longer
                                // than 4096 characters throws and drops the connection. End of
                                // stream discards any partial line.
                                while ((next = reader.Read()) >= 0 && next != '\n')
                                {
                                    if (builder.Length >= 4096) throw new IOException("Request too large");
                                    builder.Append((char)next);
                                }
                                if (next < 0) break;
                                // A body that deserializes to null, such as the JSON literal null,
                                // is rejected as an empty request.
                                var request = JsonConvert.DeserializeObject<Request>(builder.ToString())
                                    ?? throw new IOException("Empty request");
                                Trace("request-decoded");
                                var work = new Work { Request = request, Generation = connection };
                                queue.Enqueue(work);
                                // If Pump does not reply within 2500 ms, the throw ends the
                                // connection. The finally then raises the generation, so the item
                                // still in the queue is refused when Pump reaches it.
                                if (!work.Done.Task.Wait(2500))
                                    throw new IOException("Game update timeout");
                                writer.WriteLine(JsonConvert.SerializeObject(work.Done.Task.Result));
                                Trace("reply-written");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace("pipe-error: " + ex.GetType().Name + ": " + ex.Message);
                    // A short pause keeps a failing pipe creation from spinning.
                    if (!disposed) Thread.Sleep(200);
                }
                finally
                {
                    // Runs for every end of a connection, normal or not. It invalidates that
                    // connection's work, asks Pump to stop, and unpublishes the pipe.
                    Interlocked.Increment(ref generation);
                    Interlocked.Exchange(ref cleanup, 1);
                    pipe = null;
                }
            }
            Trace("pipe-worker-stopped");
        }

        public void Pump()
        {
            var mode = OfflinePolicy.Probe(probeMode);
            // Every Pump outside single player revokes the handshake and the activity lease, and
            // marks the current generation as blocked.
            if (mode != PlayMode.SinglePlayer)
            {
                if (wasAllowed) stop();
                wasAllowed = false;
                blockedGeneration = generation; blockedMode = mode; handshakeGeneration = 0;
                lastActivity = 0;
            }
            else wasAllowed = true;
            // Example: if the last Ok reply came at time T, a Pump at T plus 3.1 seconds calls
            // stop and clears the lease.
            if (Interlocked.Exchange(ref cleanup, 0) != 0
                || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3 * Stopwatch.Frequency))
            {
                stop();
                lastActivity = 0;
            }
            // At most eight items are handled per Pump; the rest wait for later calls.
            for (var budget = 8; budget-- > 0 && queue.TryDequeue(out var item);)
            {
                Trace("pump-work");
                try
                {
                    // Deadline is two seconds after the Work was created, shorter than the pipe
                    // thread's 2.5-second wait. An item that sat too long therefore gets this
                    // error reply before the pipe gives up.
                    if (item.Generation != generation || Stopwatch.GetTimestamp() > item.Deadline)
                        throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = OfflinePolicy.Probe(probeMode);
                    // A stop request is honoured in any mode and without a handshake. The finally
                    // still completes it after continue.
                    if (item.Request.Type == "stop")
                    {
                        stop();
                        item.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) };
                        continue;
                    }
                    // A blocked generation stays refused even when the probe now reads
                    // SinglePlayer. The exception then carries the mode that caused the block.
                    if (mode != PlayMode.SinglePlayer || item.Generation == blockedGeneration)
                    {
                        stop(); blockedGeneration = item.Generation;
                        throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode);
                    }
                    if (item.Request.Type == "hello")
                    {
                        // The handshake must name this bridge's game and protocol 2, or the
                        // connection gets no handshake.
                        if (item.Request.Game != game || item.Request.Protocol != 2)
                            throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                        handshakeGeneration = item.Generation;
                    }
                    else if (handshakeGeneration != item.Generation)
                        throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                    item.Reply = execute(item.Request);
                    // Re-validate after the request was executed.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    item.Reply.Game = game; item.Reply.Protocol = 2;
                    item.Reply.OfflinePolicyVersion = 1; item.Reply.Mode = "singleplayer";
                    // Only successful replies renew the three-second lease.
                    if (item.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                }
                catch (OfflineOnlyException ex)
                {
                    // Blocks this generation and drops its handshake. Loading gets its own error
                    // code, so a client can tell a save still loading from an online session.
                    blockedGeneration = item.Generation; blockedMode = ex.Mode;
                    handshakeGeneration = 0; stop();
                    item.Reply = new Reply {
                        Ok = false, Game = game, Mode = OfflinePolicy.Wire(ex.Mode),
                        ErrorCode = ex.Mode == PlayMode.Loading ? "loading" : "offline_only",
                        Error = ex.Mode == PlayMode.Loading
                            ? "Einzelspieler-Spielstand wird geladen." : ex.Message };
                }
                catch (Exception ex)
                {
                    // A generic error escalates to offline_only and blocking only if the mode is
                    // no longer SinglePlayer.
                    mode = OfflinePolicy.Probe(probeMode);
                    if (mode != PlayMode.SinglePlayer)
                    {
                        stop(); blockedGeneration = item.Generation; blockedMode = mode; handshakeGeneration = 0;
                    }
                    item.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode),
                        ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only",
                        Error = ex.Message };
                }
                finally { item.Done.TrySetResult(item.Reply); }
            }
        }

        private sealed class Work
        {
            public Request Request; public Reply Reply; public int Generation;
            /// <summary>
            /// Running continuations asynchronously keeps them off the thread that calls Pump.
            /// </summary>
            public readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        }

        public void InvalidateSession()
        {
            // Cooperative cancellation only. The handle is never closed,
            // disposed or replaced here; CancelIoEx wakes the blocked I/O
            // with a native error while the SafePipeHandle remains alive.
            Interlocked.Increment(ref generation);
            // The atomic swap lets only one caller retire a given pipe instance.
            var retired = Interlocked.Exchange(ref pipe, null);
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Repeats CancelIoEx up to 30 times, 100 ms apart, about three seconds in all. It
                // stops early once the handle is closed or invalid or an error occurs.
                for (var attempt = 0; attempt < 30; attempt++)
                {
                    Microsoft.Win32.SafeHandles.SafePipeHandle handle = null;
                    var retained = false;
                    try
                    {
                        handle = retired.SafePipeHandle;
                        if (handle.IsClosed || handle.IsInvalid) return;
                        // The added reference keeps the handle from being released while
                        // CancelIoEx uses its raw value, and the finally releases it.
                        handle.DangerousAddRef(ref retained);
                        CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception ex)
                    {
                        Trace("pipe-cancel-error: " + ex.GetType().Name);
                        return;
                    }
                    finally
                    {
                        if (retained) handle.DangerousRelease();
                    }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }

        public void Dispose()
        {
            // Set before invalidating, so Serve's disposed checks exit the loop instead of
            // creating another pipe.
            disposed = true;
            InvalidateSession(); stop();
        }

        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            // One instance and a current-user-only SDDL descriptor make a
            // second concurrent server fail closed. The descriptor is built
            // from the current token SID; no account literal is stored.
            IntPtr token = IntPtr.Zero, buffer = IntPtr.Zero, text = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                // Opens the current process's token for querying.
                if (!OpenProcessToken(new IntPtr(-1), 0x0008, out token)) throw new Win32Exception();
                // The first call passes no buffer, only to learn the required size. Sizes below
                // one pointer or above 64 KB are refused.
                GetTokenInformation(token, 1, IntPtr.Zero, 0, out var length);
                if (length < IntPtr.Size || length > 65536) throw new IOException("Invalid token");
                buffer = Marshal.AllocHGlobal(length);
                // The token-user buffer begins with a pointer to the user's SID, which is
                // converted to its string form for the descriptor.
                if (!GetTokenInformation(token, 1, buffer, length, out length) ||
                    !ConvertSidToStringSid(Marshal.ReadIntPtr(buffer), out text)) throw new Win32Exception();
                // A protected DACL with one entry granting full access to that SID only.
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                    "D:P(A;;GA;;;" + Marshal.PtrToStringUni(text) + ")", 1, out descriptor, out _))
                    throw new Win32Exception();
                var attributes = new SecurityAttributes {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    Descriptor = descriptor };
                // At most one instance with 4096-byte buffers, so a pipe of the same name that
                // already exists makes creation fail.
                var handle = CreateNamedPipe(
                    @"\\.\pipe\" + pipeName,
                    0x00080003u /*PIPE_ACCESS_DUPLEX | FIRST_PIPE_INSTANCE*/,
                    0x00000008u /*TYPE_BYTE|READMODE_BYTE|WAIT|REJECT_REMOTE_CLIENTS*/,
                    1, 4096, 4096, 0, ref attributes);
                // Both a null handle and the invalid-handle value count as failure.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new Win32Exception();
                var safe = new Microsoft.Win32.SafeHandles.SafePipeHandle(handle, true);
                // If wrapping the handle fails, the SafePipeHandle is disposed so that the native
                // pipe is closed.
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
                catch { safe.Dispose(); throw; }
            }
            finally
            {
                // Each native allocation is freed whether creation succeeded or failed; the pipe
                // handle itself is owned by the returned stream.
                if (token != IntPtr.Zero) CloseHandle(token);
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (text != IntPtr.Zero) LocalFree(text);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }

        /// <summary>
        /// Amount must be finite and non-negative; Subtract expresses decreases. The result must
        /// lie in the range from minimum to maximum and, when integer is true, have no fractional
        /// part. Example: current 5, Subtract 7, minimum 0 gives -2, which is rejected.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0)
                throw new ArgumentException("Ungültiger Betrag.");
            double value;
            switch (request.Operation)
            {
                case "Set": value = request.Amount; break;
                case "Add": value = current + request.Amount; break;
                case "Subtract": value = current - request.Amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum
                || (integer && value != Math.Truncate(value)))
                throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return value;
        }
    }
}
