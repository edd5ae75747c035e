/*
 * Serves a per-process named pipe on a background thread and hands each request to Pump, binding
 * every request to a ClaimFence ticket. Serve accepts one client at a time and reads
 * newline-terminated JSON requests. It requires a successful hello before reads or actions, takes
 * a ticket, enqueues a Work item, and blocks until Pump or Expire completes that item. Pump drains
 * up to eight items per call in FIFO order, answering stop, hello and read itself and passing
 * actions to dispatch. Invalidate and Dispose retire the fence, expire every queued item and
 * cancel pending pipe I/O so the worker starts over.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarvaRel.Modules;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace GarvaRel.OldWorld
{
    internal sealed class DeferredBridge : IDisposable
    {
        /// <summary>
        /// Terminal is 0 until Complete first swaps it to 1. Done runs its continuations
        /// asynchronously, so completing it does not run waiting code inline on the completing
        /// thread.
        /// </summary>
        internal sealed class Work { internal Request Request; internal readonly TaskCompletionSource<Reply> Done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously); internal object Connection; internal long Deadline; internal ClaimFence.Ticket Ticket; internal int Terminal; }
        /// <summary>
        /// Token, not this object, is the identity given to the fence. Epoch is the fence epoch
        /// last seen by the worker, and Source is recorded by a successful hello.
        /// </summary>
        private sealed class Connection { internal NamedPipeServerStream Pipe; internal readonly object Token = new object(); internal bool Retired, Authenticated; internal long Epoch; internal object Source; }
        /// <summary>
        /// Used by Cancel to abort pending I/O on the pipe handle from another thread.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)] private static extern bool CancelIoEx(IntPtr handle, IntPtr overlap);
        private readonly ClaimFence fence;
        private readonly Func<Request, Reply> read;
        private readonly Action<Work> dispatch;
        private readonly Action stop;
        private readonly Action<string> diagnostic;
        private readonly Thread worker;
        private readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        /// <summary>
        /// Type names and metadata properties are not honoured and nesting is capped at 16, so only
        /// the declared Request and Reply shapes are read and written.
        /// </summary>
        private readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 16, Culture = CultureInfo.InvariantCulture });
        /// <summary>
        /// Resolved by reflection; the constructor throws if the method is not found.
        /// </summary>
        private readonly MethodInfo createPipe = typeof(EngineBridge).GetMethod("CreateServer", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly string pipeName;
        /// <summary>
        /// Guards only the connection field, which Invalidate reads from other threads.
        /// </summary>
        private readonly object connectionGate = new object();
        private volatile bool disposed;
        private Connection connection;
        internal DeferredBridge(ClaimFence fence, Func<Request, Reply> read, Action<Work> dispatch, Action stop, Action<string> diagnostic)
        {
            this.fence = fence; this.read = read; this.dispatch = dispatch; this.stop = stop; this.diagnostic = diagnostic;
            if (createPipe == null) throw new InvalidOperationException("Gebundene IPC-Fabrik fehlt.");
            // The process id in the name gives each process its own endpoint.
            pipeName = "GarvaRel-oldworld-" + Process.GetCurrentProcess().Id;
            // A background thread does not keep the process alive on exit.
            worker = new Thread(Serve) { IsBackground = true, Name = "Lanrenix OldWorld IPC" };
            worker.Start();
        }
        private void Trace(string s) { try { diagnostic?.Invoke(s); } catch { } }
        private static Reply Error(string message, string code = "") => new Reply { Ok = false, Game = "oldworld", Mode = "singleplayer", Error = message, ErrorCode = code };
        private void Serve()
        {
            while (!disposed)
            {
                Connection current = null;
                try
                {
                    // No pipe is offered until the fence has a ready source.
                    if (!fence.Ready) { Thread.Sleep(100); continue; }
                    using (var pipe = (NamedPipeServerStream)createPipe.Invoke(null, new object[] { pipeName }))
                    {
                        // Records the epoch at creation, so a retire during WaitForConnection is
                        // noticed once a client connects.
                        current = new Connection { Pipe = pipe, Epoch = fence.Epoch };
                        bool taken = false;
                        // Publishing the connection under connectionGate lets Invalidate find this
                        // pipe to cancel. The break leaves the outer loop if disposal has already
                        // begun.
                        try { Monitor.Enter(connectionGate, ref taken); if (disposed) break; connection = current; }
                        finally { if (taken) Monitor.Exit(connectionGate); }
                        pipe.WaitForConnection();
                        // A stale connection is dropped: continue disposes this pipe, and the
                        // finally block retires it before a fresh pipe is created.
                        if (disposed || current.Retired || current.Epoch != fence.Epoch || !fence.Ready) continue;
                        fence.AttachConnection(current.Token);
                        using (var reader = new StreamReader(pipe, new UTF8Encoding(false, true), false, 4096, true))
                        using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        {
                            while (!disposed && !current.Retired && pipe.IsConnected)
                            {
                                // Do not probe the live connection with Peek() on
                                // this worker.  The pipe is closed cross-thread
                                // while its packet buffer is retired; concurrent
                                // ReadByte/PeekByte then reaches native
                                // PtrToStructure and .NET 2.0 throws SEHException.
                                var line = new StringBuilder();
                                int next;
                                // Reads one char at a time up to the newline and caps a line at
                                // 4096 chars. End of stream ends the session.
                                while ((next = reader.Read()) >= 0 && next != '\n')
                                {
                                    if (line.Length >= 4096)
                                        throw new IOException("Request too large");
                                    line.Append((char)next);
                                }
                                if (next < 0) break;
                                Request r;
                                using (var json = new JsonTextReader(new StringReader(line.ToString())))
                                {
                                    r = serializer.Deserialize<Request>(json);
                                    // Any token after the first JSON value rejects the line.
                                    if (json.Read()) throw new IOException("Trailing request");
                                }
                                if (r == null) throw new IOException("Empty request");
                                // When the fence epoch has moved since the last request,
                                // authentication survives only if the source recorded at hello is
                                // still installed.
                                if (current.Epoch != fence.Epoch)
                                {
                                    if (!fence.SourceCurrent(current.Source)) current.Authenticated = false;
                                    current.Epoch = fence.Epoch;
                                }
                                // Two seconds in Stopwatch ticks; Pump rejects the item once this
                                // passes.
                                var deadline = Stopwatch.GetTimestamp() + 2L * Stopwatch.Frequency;
                                var item = new Work { Request = r, Connection = current.Token, Deadline = deadline };
                                // stop needs neither authentication nor a ticket. Every other type
                                // gets a ticket bound to this connection, and a null ticket ends
                                // the session.
                                if (r.Type != "stop")
                                {
                                    if (r.Type == "hello")
                                    {
                                        if (r.Game != "oldworld" || r.Protocol != 2)
                                            throw new IOException("Trainer und Modul müssen gemeinsam aktualisiert werden.");
                                    }
                                    else if (!current.Authenticated)
                                        throw new IOException("Zuerst eine Einzelspieler-Verbindung bestätigen.");
                                    item.Ticket = fence.Take(current.Token, deadline);
                                    if (item.Ticket == null) throw new IOException("Die eigene Spielsitzung wurde beendet.");
                                }
                                queue.Enqueue(item);
                                // The wait of 2.5 s runs half a second past the deadline, so Pump
                                // normally answers an expired item itself. If it has not, the item
                                // is expired here and the connection dropped.
                                if (!item.Done.Task.Wait(2500))
                                {
                                    Expire(item);
                                    throw new IOException("Native Aktionsbestätigung blieb aus; nicht automatisch wiederholen.");
                                }
                                var reply = item.Done.Task.Result;
                                // Only a successful hello authenticates, recording the source its
                                // ticket was issued for.
                                if (r.Type == "hello" && reply.Ok) { current.Source = item.Ticket.Source; current.Authenticated = true; }
                                using (var s = new StringWriter(CultureInfo.InvariantCulture))
                                { serializer.Serialize(s, reply); writer.WriteLine(s.ToString()); }
                            }
                        }
                    }
                }
                catch (Exception ex) { if (!disposed) { Trace("own IPC: " + ex.GetType().Name); Thread.Sleep(100); } }
                finally
                {
                    // Every exit from a session, including errors, marks it retired and drops it
                    // in the fence. It also clears the shared field if that field still points
                    // here.
                    if (current != null)
                    {
                        current.Retired = true; fence.Disconnect(current.Token);
                        bool inside = false;
                        try { Monitor.Enter(connectionGate, ref inside); if (connection == current) connection = null; }
                        finally { if (inside) Monitor.Exit(connectionGate); }
                    }
                }
            }
        }
        /// <summary>
        /// Handles at most eight items per call.
        /// </summary>
        internal void Pump()
        {
            Work item;
            var turns = 8;
            // A current, unexpired action at the head waits while stores are unavailable although
            // no save is running; given the other checks, that means a transport poll is open.
            // Returning leaves it and everything behind it for a later call.
            while (turns-- > 0 && queue.TryPeek(out item))
            {
                // Preserve FIFO order: never pass queued existing actions.
                if (item.Request.Type == "action"
                    && fence.Current(item.Ticket, false)
                    && !fence.SaveBusy && !fence.StoresAvailable
                    && Stopwatch.GetTimestamp() <= item.Deadline)
                    return;
                if (!queue.TryDequeue(out item)) break;
                // stop is answered even for a retired session, and Mode reports loading while the
                // fence is not ready.
                if (item.Request.Type == "stop") { stop(); Complete(item, new Reply { Game = "oldworld", Mode = fence.Ready ? "singleplayer" : "loading" }); continue; }
                if (!fence.Current(item.Ticket, false) || Stopwatch.GetTimestamp() > item.Deadline) { Complete(item, Error("Die Anfrage ist abgelaufen oder gehört zu einer alten Sitzung.")); continue; }
                // The action is marked terminal so that no later step can accept its ticket.
                if (item.Request.Type == "action" && fence.SaveBusy) { item.Ticket.Terminal = true; Complete(item, Error("Die eigene Spielsitzung wird gerade gespeichert; die Aktion wurde verworfen.")); continue; }
                try
                {
                    if (item.Request.Type == "hello" || item.Request.Type == "read")
                    {
                        // The ticket is rechecked after read because the fence may have retired
                        // while the reply was being built.
                        var reply = read(item.Request);
                        // Treat a write that raced during decoding as an aging
                        // read result; never publish it as a state for this
                        // newly selected claim.
                        if (!fence.Current(item.Ticket, false)) throw new RetiredClaimException();
                        Complete(item, reply);
                    }
                    else if (item.Request.Type == "action") dispatch(item);
                    else Complete(item, Error("Unbekannte Traineranfrage."));
                }
                catch (Exception ex) { Complete(item, Error(ex.Message)); }
            }
        }
        /// <summary>
        /// Only the first call per Work takes effect, through the Interlocked swap. For an action,
        /// the reply passes through only if the ticket was both consumed by Accept and made
        /// terminal by Finish or Fail; otherwise it is replaced with an error. Protocol fields are
        /// stamped onto the reply object itself.
        /// </summary>
        internal void Complete(Work work, Reply reply) { if (work == null || Interlocked.Exchange(ref work.Terminal, 1) != 0) return; if (work.Ticket != null && work.Request.Type == "action" && (!work.Ticket.Consumed || !work.Ticket.Terminal)) reply = Error("Native Aktion wurde nicht vollständig bestätigt; nicht automatisch wiederholen."); reply.Game = "oldworld"; reply.Protocol = 2; reply.OfflinePolicyVersion = 1; work.Done.TrySetResult(reply); }
        /// <summary>
        /// Marks the ticket terminal under the fence lock so later checks refuse it, then completes
        /// the item with an error unless it was already completed.
        /// </summary>
        private void Expire(Work work) { if (work.Ticket != null) lock (fence.Gate) work.Ticket.Terminal = true; Complete(work, Error("Anfrage ist abgelaufen; kein automatischer Wiederholungsversuch.")); }
        /// <summary>
        /// The fence is retired first so Pump rejects anything still in flight. Next the connection
        /// is flagged so Serve leaves its loop and the queue is drained with errors. Only then is
        /// pipe I/O cancelled to unblock a waiting read or connect.
        /// </summary>
        internal void Invalidate()
        {
            fence.Retire();
            Connection conn;
            lock (connectionGate) { conn = connection; if (conn != null) conn.Retired = true; }
            while (queue.TryDequeue(out var item)) Expire(item);
            if (conn != null) Cancel(conn.Pipe);
        }
        private static void Cancel(NamedPipeServerStream pipe)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // If the protocol worker is between jobs it will go back to
                // WaitForConnection, which must also be aborted until Dispose
                // publishes disposed=true.  Keep aborting for three seconds.
                for (var attempts = 0; attempts < 30; attempts++)
                {
                    SafePipeHandle handle = null;
                    var referenced = false;
                    try
                    {
                        handle = pipe.SafePipeHandle;
                        // A closed or invalid handle means nothing is left to cancel.
                        if (handle.IsClosed || handle.IsInvalid) break;
                        // The added reference keeps the handle from being released while the
                        // native cancel uses its raw value.
                        handle.DangerousAddRef(ref referenced);
                        CancelIoEx(handle.DangerousGetHandle(), IntPtr.Zero);
                    }
                    // Retire already closed or disposed the pipe.  Native I/O
                    // is not touched and a post-close failure must not downgrade
                    // the successful invalidation diagnostics.
                    catch (ObjectDisposedException) { break; }
                    catch { break; }
                    finally { if (referenced) handle.DangerousRelease(); }
                    Thread.Sleep(100);
                }
            });
        }
        /// <summary>
        /// disposed is set first so Serve stops instead of opening a new pipe after Invalidate. The
        /// fence is disposed last, so Take fails from then on.
        /// </summary>
        public void Dispose() { disposed = true; Invalidate(); fence.Dispose(); }
    }
}
