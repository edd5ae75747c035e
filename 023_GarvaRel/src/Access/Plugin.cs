/*
 * Runs a per-process named pipe that carries newline-delimited JSON requests from a local client
 * to the game's own update thread, and only while a single-player session is confirmed. A
 * background thread accepts one connection at a time. It decodes each line into a Request, queues
 * it as Work, then blocks up to 2.5 seconds for the reply. The game must call Pump regularly; Pump
 * checks the play mode, runs at most eight queued items through the execute delegate and completes
 * their tasks. A shared generation counter ties queued work, the handshake and the blocked state
 * to one connection, so a reconnect, InvalidateSession or Dispose makes older work expire.
 */
using GarvaRel.Access;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarvaRel.Access
{
    /// <summary>
    /// The message depends only on whether mode is Online, and detail is appended after a space
    /// when it is non-empty; Pump reads Mode back to record what blocked the session.
    /// </summary>
    public sealed class OfflineOnlyException : InvalidOperationException { public PlayMode Mode { get; } public OfflineOnlyException(PlayMode mode, string detail = "") : base((mode == PlayMode.Online ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht." : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") + (detail.Length == 0 ? "" : " " + detail)) { Mode = mode; } }
    public static class OfflinePolicy
    {
        /// <summary>
        /// Both values are written into every successful reply, and a hello must carry Protocol
        /// equal to 2.
        /// </summary>
        public const int Version = 1, Protocol = 2;
        /// <summary>
        /// A throw from the probe, or a value outside the enum such as a cast integer, becomes
        /// Unknown, so a failed probe is never taken as single-player.
        /// </summary>
        public static PlayMode Probe(Func<PlayMode> probe) { try { var value = probe(); return Enum.IsDefined(typeof(PlayMode), value) ? value : PlayMode.Unknown; } catch { return PlayMode.Unknown; } }
        public static void Demand(PlayMode mode) { if (mode != PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
        /// <summary>
        /// Wire and Parse map the four named modes to and from each other, and anything else
        /// becomes "unknown" or Unknown.
        /// </summary>
        public static string Wire(PlayMode mode) { return mode == PlayMode.Loading ? "loading" : mode == PlayMode.Online ? "online" : mode == PlayMode.SinglePlayer ? "singleplayer" : "unknown"; }
        public static PlayMode Parse(string mode) { return mode == "singleplayer" ? PlayMode.SinglePlayer : mode == "online" ? PlayMode.Online : mode == "loading" ? PlayMode.Loading : PlayMode.Unknown; }
        /// <summary>
        /// Any sign of other participants wins: a nonzero lobby, a non-host local side, or more
        /// than one client or player gives Online. SinglePlayer needs exactly one client, one
        /// player and a local player, so serverClients 0 with players 1 yields Unknown.
        /// </summary>
        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer)
        { return (lobbyId != 0 || !localHost || serverClients > 1 || players > 1) ? PlayMode.Online : (serverClients == 1 && players == 1 && localPlayer) ? PlayMode.SinglePlayer : PlayMode.Unknown; }
        /// <summary>
        /// Without a known schema nothing is trusted; otherwise either network object being present
        /// means Online.
        /// </summary>
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection) { return !schemaKnown ? PlayMode.Unknown : (netDriver || netConnection) ? PlayMode.Online : PlayMode.SinglePlayer; }
    }
}
namespace GarvaRel.Modules
{
    public sealed class Request { public int Protocol; public string Type = "", Id = "", Game = "", Operation = ""; public bool Enabled; public double Amount; }
    public sealed class Reply { public bool Ok = true; public string Error = "", ErrorCode = "", Game = "", Mode = "unknown", Version = ""; public int Protocol = 2, OfflinePolicyVersion = 1; public string[] Capabilities = Array.Empty<string>(), Active = Array.Empty<string>(); public double Result; public Dictionary<string, double> Values = new Dictionary<string, double>(); }
    public sealed class EngineBridge : IDisposable
    {
        /// <summary>
        /// Amount must be finite and non-negative, and Operation chooses the direction. The result
        /// must lie in [minimum, maximum] and be whole when integer is set. For example, current 90
        /// with Add 20 and maximum 100 gives 110 and throws, while Subtract 20 returns 70.
        /// </summary>
        public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
        {
            if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag.");
            double value;
            if (request.Operation == "Set") value = request.Amount; else if (request.Operation == "Add") value = current + request.Amount; else if (request.Operation == "Subtract") value = current - request.Amount; else throw new ArgumentException("Unbekannte Rechenart.");
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum || (integer && value != Math.Truncate(value))) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
            return value;
        }
        private readonly string name;
        private readonly Func<Request, Reply> execute; private readonly Action stop; private readonly Func<PlayMode> probeMode;
        private readonly string game; private readonly Action<string> diagnostic;
        /// <summary>
        /// Holds the generation whose hello was accepted; 0 means none, and real generations start
        /// at 1 after the first increment.
        /// </summary>
        private int handshakeGeneration;
        /// <summary>
        /// Remembers the last non-single-player mode, so later rejections in the same blocked
        /// generation report it even if the probe now says SinglePlayer.
        /// </summary>
        private PlayMode blockedMode;
        /// <summary>
        /// Lets Pump call stop only on the transition out of single-player, not on every call while
        /// blocked.
        /// </summary>
        private bool wasAllowed;
        private void Trace(string message) { try { diagnostic?.Invoke(message); } catch { } }
        /// <summary>
        /// generation is bumped on each new connection, when the pipe worker exits and by
        /// InvalidateSession. cleanup is set by the server thread so that the next Pump calls stop.
        /// lastActivity is the Stopwatch timestamp of the last successful reply, or 0 when idle.
        /// </summary>
        private volatile bool disposed; private volatile int generation, cleanup; private long lastActivity; private NamedPipeServerStream pipe;
        private readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        /// <summary>
        /// Starts at -1 so no real session begins blocked.
        /// </summary>
        private int blockedGeneration = -1;
        /// <summary>
        /// The process id in the pipe name gives each game process its own pipe. The server thread
        /// starts at once, but requests only complete once the game drives Pump.
        /// </summary>
        public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic = null) { this.game = game; this.execute = execute; this.stop = stop; this.probeMode = probeMode ?? (() => PlayMode.Unknown); this.diagnostic = diagnostic; name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id; new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start(); }
        private void Serve()
        {
            // Each pass creates a fresh single-instance pipe, so after a client drops or an error
            // occurs a new instance is made, with a 200 ms pause after errors.
            while (!disposed) try { using (var server = CreateServer(name)) {
                Trace("pipe-created");
                // Publishing the instance lets InvalidateSession cancel the blocking
                // WaitForConnection or Read on it.
                pipe = server;
                if (disposed) break;
                server.WaitForConnection();
                Trace("pipe-connected");
                // If InvalidateSession swapped pipe out during the wait, the connection is dropped
                // without starting a session.
                if (disposed || !ReferenceEquals(pipe, server)) continue;
                var session = Interlocked.Increment(ref generation);
                // The reader uses a throwing UTF-8 decoder, so invalid bytes end the connection.
                // Both streams leave the pipe open because the using on server owns it.
                using (var reader = new StreamReader(server, new UTF8Encoding(false, true), false, 4096, true))
                using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                    while (!disposed && session == generation && server.IsConnected)
                    {
                        var sb = new StringBuilder();
                        int value;
                        while ((value = reader.Read()) >= 0 && value != '\n') if (sb.Length >= 4096) throw new IOException("Request too large"); else sb.Append((char)value);
                        if (value < 0) break;
                        var request = JsonConvert.DeserializeObject<Request>(sb.ToString()) ?? throw new IOException("Empty request");
						Trace("request-decoded");
                        var work = new Work { Request = request, Generation = session };
                        queue.Enqueue(work);
                        // The 2.5 second wait is longer than the 2 second Work deadline, so Pump
                        // normally answers expired work first; a timeout throws and closes the
                        // connection.
                        if (!work.Done.Task.Wait(2500)) throw new IOException("Game update timeout");
                        writer.WriteLine(JsonConvert.SerializeObject(work.Done.Task.Result));
						Trace("reply-written");
                    }
            } } catch (Exception ex) { Trace("pipe-error: " + ex.GetType().Name + ": " + ex.Message); if (!disposed) Thread.Sleep(200); }
            finally { Interlocked.Increment(ref generation); Interlocked.Exchange(ref cleanup, 1); pipe = null; }
            Trace("pipe-worker-stopped");
        }
        public void Pump()
        {
            // This probe runs on every call, even with an empty queue, so leaving single-player
            // stops effects promptly and clears the handshake.
            var mode = OfflinePolicy.Probe(probeMode);
            if (mode != PlayMode.SinglePlayer) { if (wasAllowed) stop(); wasAllowed = false; blockedGeneration = generation; blockedMode = mode; handshakeGeneration = 0; lastActivity = 0; } else wasAllowed = true;
            // Stops effects when the pipe worker has cycled, or when more than 3 seconds have
            // passed since the last successful request; a client silent for 4 s has its effects
            // stopped.
            if (Interlocked.Exchange(ref cleanup, 0) != 0 || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3 * Stopwatch.Frequency)) { stop(); lastActivity = 0; }
            // Taking at most eight items per call bounds the work done in one game update.
            for (int limit = 8; limit-- > 0 && queue.TryDequeue(out var work);)
            {
                Trace("pump-work");
                try {
                    // Work from an older connection, or past its 2 s deadline, is answered with an
                    // error instead of being run.
                    if (work.Generation != generation || Stopwatch.GetTimestamp() > work.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                    mode = OfflinePolicy.Probe(probeMode);
                    // A stop request is honoured in any mode and needs no handshake.
                    if (work.Request.Type == "stop") { stop(); work.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) }; continue; }
                    // A blocked generation stays blocked even after the mode returns to
                    // SinglePlayer, so the client must reconnect to get a new generation.
                    if (mode != PlayMode.SinglePlayer || work.Generation == blockedGeneration) { stop(); blockedGeneration = work.Generation; throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode); }
                    // hello must match the game name and protocol, and every other request needs a
                    // hello accepted on the same generation.
                    if (work.Request.Type == "hello") { if (work.Request.Game != game || work.Request.Protocol != OfflinePolicy.Protocol) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden."); handshakeGeneration = work.Generation; }
                    else if (handshakeGeneration != work.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                    work.Reply = execute(work.Request);
                    // Probing again after execute means a mode change during the call discards the
                    // reply and turns it into an offline_only error in the handler below.
                    OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
                    work.Reply.Game = game; work.Reply.Protocol = OfflinePolicy.Protocol; work.Reply.OfflinePolicyVersion = OfflinePolicy.Version; work.Reply.Mode = "singleplayer";
                    // Only successful replies refresh the idle timer checked at the top of Pump.
                    if (work.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
                } catch (OfflineOnlyException ex) { blockedGeneration = work.Generation; blockedMode = ex.Mode; handshakeGeneration = 0; stop(); work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(ex.Mode), ErrorCode = ex.Mode == PlayMode.Loading ? "loading" : "offline_only", Error = ex.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : ex.Message }; }
                catch (Exception ex) { mode = OfflinePolicy.Probe(probeMode); if (mode != PlayMode.SinglePlayer) { stop(); blockedGeneration = work.Generation; blockedMode = mode; handshakeGeneration = 0; } work.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = ex.Message }; }
                finally { work.Done.TrySetResult(work.Reply); }
            }
        }
        /// <summary>
        /// Bumps generation so queued and in-flight work expires, then detaches the current pipe
        /// and cancels its pending I/O from a pool thread, since a blocked WaitForConnection or
        /// Read would not otherwise return.
        /// </summary>
        public void InvalidateSession()
        {
            Interlocked.Increment(ref generation);
            var retired = Interlocked.Exchange(ref pipe, null);
            if (retired == null) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Makes up to 30 attempts 100 ms apart, about 3 s, and ends early once the handle
                // is closed, which happens when Serve's using block disposes the server.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    bool locked = false; SafePipeHandle handle = null;
                    // DangerousAddRef keeps the handle from being released between the check and
                    // CancelIoEx, and the finally releases it only if the reference was taken.
                    try { handle = retired.SafePipeHandle; if (handle.IsClosed || handle.IsInvalid) return; handle.DangerousAddRef(ref locked); CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero); }
                    catch (ObjectDisposedException) { return; } catch (Exception ex) { Trace("pipe-cancel-error: " + ex.GetType().Name); return; } finally { if (locked) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
                Trace("pipe-cancel-timeout");
            });
        }
        /// <summary>
        /// disposed is set first so Serve's loops exit instead of recreating the pipe after the
        /// cancellation.
        /// </summary>
        public void Dispose() { disposed = true; InvalidateSession(); stop(); }
		
		[DllImport("advapi32", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
		[DllImport("advapi32", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token,int kind,IntPtr info,int length,out int needed);
		[DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] static extern bool ConvertSidToStringSid(IntPtr sid,out IntPtr text);
		[DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text,uint revision,out IntPtr descriptor,out uint size);
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CreateNamedPipe(string name,uint openMode,uint pipeMode,uint instances,uint output,uint input,uint timeout,ref SecurityAttributes attributes);
		[DllImport("kernel32")] static extern bool CloseHandle(IntPtr handle);
		[DllImport("kernel32", SetLastError = true)] static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
		[DllImport("kernel32")] static extern IntPtr LocalFree(IntPtr handle);
		[StructLayout(LayoutKind.Sequential)] private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        /// <summary>
        /// Gives the pipe a protected DACL that grants full access only to the SID read from the
        /// current process token. FirstInstance makes creation fail if the name already exists,
        /// remote clients are rejected, and there is one instance with 4096-byte buffers.
        /// </summary>
        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, owner = IntPtr.Zero, text = IntPtr.Zero, descriptor = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(new IntPtr(-1), 0x0008, out token)) throw new Win32Exception();
                // The first call only reports the needed size; sizes below one pointer or above
                // 65536 bytes are refused before allocating.
                GetTokenInformation(token, 1, IntPtr.Zero, 0, out int needed);
                if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
                owner = Marshal.AllocHGlobal(needed);
                // The filled buffer begins with a pointer to the SID, which ReadIntPtr follows.
                if (!GetTokenInformation(token, 1, owner, needed, out needed) || !ConvertSidToStringSid(Marshal.ReadIntPtr(owner), out text)) throw new Win32Exception();
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;" + Marshal.PtrToStringUni(text) + ")", 1, out descriptor, out _)) throw new Win32Exception();
                var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
                const uint Duplex = 0x00000003, FirstInstance = 0x00080000, RejectRemoteClients = 0x00000008;
                var handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, Duplex | FirstInstance, RejectRemoteClients, 1, 4096, 4096, 0, ref attributes);
                // Both zero and -1 are treated as failed creation.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new Win32Exception();
                var safe = new SafePipeHandle(handle, true);
                // The stream takes ownership of the handle; if it cannot be constructed, the
                // SafePipeHandle is disposed here.
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
                catch { safe.Dispose(); throw; }
            }
            finally { if (token != IntPtr.Zero) CloseHandle(token); if (owner != IntPtr.Zero) Marshal.FreeHGlobal(owner); if (text != IntPtr.Zero) LocalFree(text); if (descriptor != IntPtr.Zero) LocalFree(descriptor); }
        }
        /// <summary>
        /// Done is completed by Pump, and its continuations run asynchronously so the game thread
        /// is not held by the waiting pipe thread. Deadline is fixed at creation, 2 seconds after
        /// queuing.
        /// </summary>
        private sealed class Work { public Request Request; public Reply Reply; public readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously); public long Deadline = (Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2); public int Generation; }
    }
}
