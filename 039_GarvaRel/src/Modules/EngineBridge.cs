/*
 * Runs a same-user named-pipe server on a background thread and hands each newline-delimited JSON
 * request to the game thread, which answers it in Pump. Serve reads a line, queues it as Work
 * tagged with the connection's generation and waits up to 2.5 s for Pump to complete it. Pump must
 * be called regularly from the game loop; it handles up to eight items per call and probes the
 * play mode before and after each execute. Every new connection, finished connection or
 * InvalidateSession increments the shared generation counter, so work from an earlier session is
 * rejected. Change validates numeric edits for modules.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace GarvaRel.Modules;

/// <summary>
/// Type selects hello, stop or a module action passed to execute; Operation and Amount are consumed
/// by Change.
/// </summary>
public sealed class Request { public int Protocol; public string Type = "", Id = "", Game = "", Operation = ""; public double Amount; public bool Enabled; }
public sealed class Reply
{
    public bool Ok = true;
    public string Error = "", ErrorCode = "", Game = "", Mode = "unknown", Version = "";
    /// <summary>
    /// Error replies keep these defaults, while Pump overwrites them on every successful action.
    /// </summary>
    public int Protocol = 2, OfflinePolicyVersion = 1;
    public double Result;
    public string[] Capabilities = [], Active = [];
    public Dictionary<string, double> Values = [];
}

public sealed class EngineBridge : IDisposable
{
    /// <summary>
    /// Hand-off from the pipe thread to the game thread; only Pump dequeues.
    /// </summary>
    private readonly ConcurrentQueue<Work> queue = new();
    private readonly Func<Request, Reply> execute;
    private readonly Action stop;
    private readonly Func<Access.PlayMode> probeMode;
    private readonly string game, name;
    private readonly Action<string>? diagnostic;
    /// <summary>
    /// handshakeGeneration is the connection that passed hello. blockedGeneration marks a
    /// connection that hit a lock, so all its later work is refused. Its initial -1 matches no
    /// session because generation starts at 0 and only increases.
    /// </summary>
    private int handshakeGeneration, blockedGeneration = -1;
    private Access.PlayMode blockedMode;
    /// <summary>
    /// Remembers whether the previous Pump saw SinglePlayer, so stop runs once on leaving that mode
    /// rather than on every frame.
    /// </summary>
    private bool wasAllowed;
    /// <summary>
    /// A failing diagnostic callback must not break the pipe thread or the game loop, so its
    /// exceptions are swallowed.
    /// </summary>
    private void Trace(string message)
    { try { diagnostic?.Invoke(message); } catch { } }
    private volatile bool disposed;
    /// <summary>
    /// The pipe thread sets cleanup to 1 when a connection ends. Pump consumes the flag and calls
    /// stop on the game thread.
    /// </summary>
    private volatile int generation, cleanup;
    /// <summary>
    /// Stopwatch timestamp of the last successful action; 0 means idle.
    /// </summary>
    private long lastActivity;
    public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<Access.PlayMode> probeMode, Action<string>? diagnostic = null)
    {
        this.game = game; this.execute = execute; this.stop = stop; this.probeMode = probeMode ?? (() => Access.PlayMode.Unknown); this.diagnostic = diagnostic;
        // The process id in the name gives each game process its own endpoint.
        name = "GarvaRel-" + game + "-" + System.Diagnostics.Process.GetCurrentProcess().Id;
        new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
    }
    private NamedPipeServerStream? pipe;
    private void Serve()
    {
        while (!disposed)
        {
            try
            {
                // Publishing the server in pipe lets InvalidateSession find it and cancel its
                // blocking calls.
                using var active = CreateServer(name); Trace("pipe-created"); pipe = active;
                // Dispose can race with a just-created replacement server.
                if (disposed)
                    break;
                active.WaitForConnection(); Trace("pipe-connected");
                // If InvalidateSession swapped pipe out during the wait, this connection is
                // dropped, the using disposes it, and the loop creates a fresh server.
                if (disposed || pipe != active)
                    continue;
                // Queued work from earlier connections now fails the generation check in Pump.
                var gen = Interlocked.Increment(ref generation);
                // The strict decoder makes malformed UTF-8 throw and end the connection. leaveOpen
                // lets the using on active own the pipe.
                using var reader = new StreamReader(active, new UTF8Encoding(false, true), false, 4096, true);
                using var writer = new StreamWriter(active, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                while (!disposed && gen == generation && active.IsConnected)
                {
                    var line = new StringBuilder();
                    int c;
                    // Reads one character at a time. A line of exactly 4096 characters followed by
                    // a newline is accepted, but a 4097th character before the newline throws.
                    for (; ; line.Append((char)c)) { c = reader.Read(); if (c is < 0 or '\n') break; if (line.Length >= 4096) throw new IOException("Request too large"); }
                    // End of stream ends the connection, and any partial line without a newline is
                    // discarded.
                    if (c < 0) break;
                    var req = Newtonsoft.Json.JsonConvert.DeserializeObject<Request>(line.ToString()) ?? throw new IOException("Empty request");
                    Trace("request-decoded");
                    var work = new Work { Request = req, Generation = gen };
                    queue.Enqueue(work);
                    // If Pump does not answer within 2500 ms the connection is torn down. The
                    // finally then increments generation, so the still-queued item is rejected as
                    // stale when it is finally pumped.
                    if (!work.Done.Task.Wait(2500)) throw new IOException("Game update timeout");
                    writer.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(work.Done.Task.Result)); Trace("reply-written");
                }
            }
            catch (Exception error) { Trace("pipe-error: " + error.GetType().Name + ": " + error.Message); if (!disposed) Thread.Sleep(200); }
            finally { Interlocked.Increment(ref generation); Interlocked.Exchange(ref cleanup, 1); pipe = null; }
        }
        Trace("pipe-worker-stopped");
    }
    /// <summary>
    /// Must run on the game thread; execute is called only from here.
    /// </summary>
    public void Pump()
    {
        // The mode is probed before the queue is drained, so leaving single player blocks the
        // current connection even when no request is pending.
        var now = Access.OfflinePolicy.Probe(probeMode);
        if (now != Access.PlayMode.SinglePlayer)
        {
            // Stop only when leaving or changing modes; do not restart integration every loading frame.
            if (wasAllowed)
                stop();
            // Blocking the current generation forces a reconnect after returning to single player.
            // Clearing handshakeGeneration forces a new hello.
            wasAllowed = false; blockedGeneration = generation; blockedMode = now; handshakeGeneration = 0; lastActivity = 0;
        }
        else
            wasAllowed = true;
        // Stop runs when a connection has finished, or when more than three seconds pass after the
        // last successful action; Frequency * 3 converts 3 s into timestamp ticks.
        if (Interlocked.Exchange(ref cleanup, 0) != 0 || lastActivity != 0 && System.Diagnostics.Stopwatch.GetTimestamp() - lastActivity > System.Diagnostics.Stopwatch.Frequency * 3)
        {
            stop(); lastActivity = 0;
        }
        // The budget is tested before TryDequeue, so no item is dequeued and then dropped. Items
        // beyond eight wait for the next call.
        for (int budget = 8; budget-- > 0 && queue.TryDequeue(out var work);)
        {
            Trace("pump-work");
            try
            {
                // Work is stale if its connection has ended or it outlived its 2 s Deadline. That
                // is shorter than Serve's 2.5 s wait, so the error reply can still reach the
                // client.
                if (work.Generation != generation || System.Diagnostics.Stopwatch.GetTimestamp() > work.Deadline)
                    throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
                now = Access.OfflinePolicy.Probe(probeMode);
                // Stop is honored regardless of mode and without a handshake.
                if (work.Request.Type == "stop")
                {
                    stop(); work.Reply = new() { Game = game, Mode = Access.OfflinePolicy.Wire(now) }; continue;
                }
                // Every action uses the check done on the game thread before any mutation.
                if (now != Access.PlayMode.SinglePlayer || work.Generation == blockedGeneration)
                {
                    stop(); blockedGeneration = work.Generation;
                    // If the mode is single player again but this connection was blocked earlier,
                    // the error reports the mode that caused the block.
                    throw new Access.OfflineOnlyException(now == Access.PlayMode.SinglePlayer ? blockedMode : now);
                }
                if (work.Request.Type == "hello")
                {
                    // A game or protocol mismatch fails only this request and leaves the handshake
                    // unset, so later actions are refused.
                    if (work.Request.Game != game || work.Request.Protocol != Access.OfflinePolicy.Protocol) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
                    handshakeGeneration = work.Generation;
                }
                else if (handshakeGeneration != work.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
                work.Reply = execute(work.Request);
                // The mode is probed again after execute. If the game left single player during
                // the action, the catch replaces the reply with an offline_only error and calls
                // stop.
                Access.OfflinePolicy.Demand(Access.OfflinePolicy.Probe(probeMode));
                work.Reply.Game = game; work.Reply.Protocol = Access.OfflinePolicy.Protocol; work.Reply.OfflinePolicyVersion = Access.OfflinePolicy.Version; work.Reply.Mode = "singleplayer";
                // Only successful actions refresh the idle timer.
                if (work.Reply.Ok) lastActivity = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            catch (Access.OfflineOnlyException locked)
            {
                // Resetting the handshake and marking the generation keeps this connection blocked
                // until a new connection is made.
                blockedGeneration = work.Generation; blockedMode = locked.Mode; handshakeGeneration = 0; stop();
                work.Reply = new()
                {
                    Ok = false, Game = game, Mode = Access.OfflinePolicy.Wire(locked.Mode),
                    ErrorCode = locked.Mode == Access.PlayMode.Loading ? "loading" : "offline_only",
                    Error = locked.Mode == Access.PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : locked.Message
                };
            }
            catch (Exception error)
            {
                // For other failures the mode is probed again. Only a non-single-player mode
                // blocks the connection; otherwise the error is returned with an empty ErrorCode
                // and the session continues.
                var mode = Access.OfflinePolicy.Probe(probeMode);
                if (mode != Access.PlayMode.SinglePlayer)
                {
                    stop(); blockedGeneration = work.Generation; blockedMode = mode; handshakeGeneration = 0;
                }
                work.Reply = new() { Ok = false, Game = game, Mode = Access.OfflinePolicy.Wire(mode), ErrorCode = mode == Access.PlayMode.SinglePlayer ? "" : "offline_only", Error = error.Message };
            }
            finally { work.Done.TrySetResult(work.Reply); }
        }
    }
    /// <summary>
    /// Reads the token user's SID, turns it into a protected SDDL string granting access to that
    /// SID alone, and creates the pipe with the resulting security descriptor.
    /// </summary>
    private static NamedPipeServerStream CreateServer(string pipeName)
    {
        IntPtr token = IntPtr.Zero, tokenUser = IntPtr.Zero, sidText = IntPtr.Zero, descriptor = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(new IntPtr(-1), 8, out token)) throw new Win32Exception();
            // This call only sizes the buffer, so its return value is ignored. needed must lie
            // between a pointer size and 64 KiB before anything is allocated.
            GetTokenInformation(token, 1, IntPtr.Zero, 0, out var needed);
            if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
            tokenUser = Marshal.AllocHGlobal(needed);
            // The token user buffer begins with a pointer to the SID, which ReadIntPtr extracts.
            if (!GetTokenInformation(token, 1, tokenUser, needed, out needed) || !ConvertSidToStringSid(Marshal.ReadIntPtr(tokenUser), out sidText)) throw new Win32Exception();
            // Only this user can open it; remote pipe clients are rejected.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidText) + ")", 1, out descriptor, out _)) throw new Win32Exception();
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = descriptor };
            var raw = CreateNamedPipe(@"\\.\pipe\" + pipeName, 0x80003, 8, 1, 4096, 4096, 0, ref attributes);
            if (raw == IntPtr.Zero || raw == new IntPtr(-1)) throw new Win32Exception();
            // SafePipeHandle takes ownership of the raw handle. If wrapping it in a stream fails,
            // the handle is disposed here.
            var handle = new SafePipeHandle(raw, true);
            try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, handle); }
            catch { handle.Dispose(); throw; }
        }
        finally
        {
            // Each native allocation is released whether creation succeeded or threw. The pipe
            // handle itself belongs to the returned stream.
            if (token != IntPtr.Zero) CloseHandle(token);
            if (tokenUser != IntPtr.Zero) Marshal.FreeHGlobal(tokenUser);
            if (sidText != IntPtr.Zero) LocalFree(sidText);
            if (descriptor != IntPtr.Zero) LocalFree(descriptor);
        }
    }
    /// <summary>
    /// Can be called from any thread. Incrementing generation ends Serve's read loop and makes Pump
    /// reject queued work.
    /// </summary>
    public void InvalidateSession()
    {
        Interlocked.Increment(ref generation);
        // Blocking still holds native pipe resources. Cancel connect/read/write on a helper
        // thread, under a handle reference so a concurrent Dispose cannot close the handle meanwhile.
        var retired = Interlocked.Exchange(ref pipe, null);
        // Exchange clears pipe atomically, so only one caller retires a given server.
        if (retired == null) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Cancellation is retried up to 30 times at 100 ms intervals, about 3 s, because a
            // blocking call may begin after an earlier cancel. The loop returns as soon as Serve's
            // using has closed the handle.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                SafePipeHandle? handle = null;
                var referenced = false;
                try
                {
                    handle = retired.SafePipeHandle;
                    if (handle.IsClosed || handle.IsInvalid)
                        return;
                    // The handle is released in finally only when the reference was actually
                    // taken.
                    handle.DangerousAddRef(ref referenced);
                    CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception error)
                {
                    Trace("pipe-cancel-error: " + error.GetType().Name);
                    return;
                }
                finally
                {
                    if (referenced)
                        handle!.DangerousRelease();
                }
                Thread.Sleep(100);
            }
            Trace("pipe-cancel-timeout");
        });
    }
    /// <summary>
    /// disposed is set first so Serve's loop sees it when the cancelled wait returns. stop then
    /// runs on the calling thread.
    /// </summary>
    public void Dispose() { disposed = true; InvalidateSession(); stop(); }
    private sealed class Work
    {
        public Request Request; public Reply Reply; public int Generation;
        /// <summary>
        /// Set when Work is created on the pipe thread: two seconds' worth of Stopwatch ticks.
        /// </summary>
        public long Deadline = System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency * 2;
        /// <summary>
        /// RunContinuationsAsynchronously keeps continuations from running inline on the game
        /// thread when Pump completes the task.
        /// </summary>
        public readonly TaskCompletionSource<Reply> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    #region Native same-user Windows named pipe
    [DllImport("advapi32", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info, int length, out int needed);
    [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)] private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);
    [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr descriptor, out uint size);
    [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);
    [DllImport("kernel32")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32", SetLastError = true)] private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);
    [DllImport("kernel32")] private static extern IntPtr LocalFree(IntPtr handle);
    /// <summary>
    /// Mirrors the Win32 SECURITY_ATTRIBUTES layout; Inherit stays 0, so the pipe handle is not
    /// inheritable.
    /// </summary>
    private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
    #endregion

    /// <summary>
    /// Amount must be finite and non-negative, and Operation supplies the direction: Subtract 5
    /// from 12 gives 7. The result must lie within [minimum, maximum] and be whole when integer is
    /// set. For example, Set 2.5 with integer true throws.
    /// </summary>
    public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
    {
        if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag.");
        var value = request.Operation switch { "Set" => request.Amount, "Add" => current + request.Amount, "Subtract" => current - request.Amount, _ => throw new ArgumentException("Unbekannte Rechenart.") };
        if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum || integer && value != Math.Truncate(value)) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
        return value;
    }
}
