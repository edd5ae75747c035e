/*
 * Runs a local named-pipe server that hands newline-delimited requests to the game thread and
 * writes back replies. A background thread accepts one client at a time and decodes each line into
 * a queued work item, then blocks until Pump, run by the host on its own thread, completes it.
 * Requests are allowed only while the game is in single-player mode, and only after a successful
 * "hello" handshake for the current connection. Generation, admission and action counters, checked
 * under effectGate then lifecycleGate, invalidate every ticket and queued item once a session is
 * retired, suspended or disposed.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarvaRel.Access;
using Microsoft.Win32.SafeHandles;

namespace GarvaRel.Modules;

public sealed class EngineBridge : IDisposable
{
	/// <summary>
	/// Native layout passed to CreateNamedPipe; Length must hold the struct's size and Inherit
	/// stays 0.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct SecurityAttributes
	{
		public int Length;
		public nint Descriptor;
		public int Inherit;
	}

	[DllImport("advapi32", SetLastError = true)]
	private static extern bool OpenProcessToken(nint process, uint access, out nint token);

	[DllImport("advapi32", SetLastError = true)]
	private static extern bool GetTokenInformation(nint token, int kind, nint info, int length, out int needed);

	[DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
	private static extern bool ConvertSidToStringSid(nint sid, out nint text);

	[DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text, uint revision, out nint descriptor, out uint size);

	[DllImport("kernel32", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern nint CreateNamedPipe(string name, uint openMode, uint pipeMode, uint instances, uint output, uint input, uint timeout, ref SecurityAttributes attributes);

	[DllImport("kernel32")]
	private static extern bool CloseHandle(nint handle);

	[DllImport("kernel32", SetLastError = true)]
	private static extern bool CancelIoEx(nint handle, nint overlapped);

	[DllImport("kernel32")]
	private static extern nint LocalFree(nint handle);

	/// <summary>
	/// One decoded request travelling from the pipe thread through the queue to Pump and back.
	/// </summary>
	private sealed class Work
	{
		public Request Request;
		public Reply Reply;
		public int Generation;
		public AdmissionTicket Ticket;
		/// <summary>
		/// Continuations run off the thread that completes the task, so completing it inside Pump
		/// never runs the pipe thread's work inline.
		/// </summary>
		public readonly TaskCompletionSource<Reply> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
		/// <summary>
		/// Two seconds after creation, shorter than the pipe thread's 2500 ms wait, so Pump rejects
		/// stale items before that wait times out.
		/// </summary>
		public long Deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2L;
	}

	/// <summary>
	/// State of one accepted pipe instance; tickets compare against it to prove they still belong
	/// to the live client.
	/// </summary>
	private sealed class Connection
	{
		public NamedPipeServerStream Server;
		/// <summary>
		/// Monotonic id from nextBirth, so a reused object is never mistaken for a newer
		/// connection.
		/// </summary>
		public long Birth;
		/// <summary>
		/// Snapshot of admissionEpoch at creation; any retirement in between makes the connection
		/// unusable.
		/// </summary>
		public long Epoch;
		/// <summary>
		/// Assigned when the client connects; stays 0 before that, so tickets can never match an
		/// unconnected instance.
		/// </summary>
		public int Generation;
		public bool Revoked;
	}

	private readonly ConcurrentQueue<Work> queue = new();
	private readonly Func<Request, Reply> execute;
	internal Action<Request> ManagedDisarm;
	private readonly Func<string, Request> decode;
	private readonly Func<Reply, string> encode;
	private readonly Action stop;
	private readonly Func<PlayMode> probeMode;
	private readonly string game;
	private readonly Action<string> diagnostic;
	/// <summary>
	/// Generation whose hello succeeded; 0 means no authenticated session, because active
	/// generations start at 1.
	/// </summary>
	private volatile int handshakeGeneration;
	/// <summary>
	/// The newest hello ticket and its serial; a later hello replaces an earlier one, and only the
	/// ticket stored here can complete a handshake.
	/// </summary>
	private AdmissionTicket pendingHello;
	private long helloSerial;
	private PlayMode blockedMode;
	/// <summary>
	/// Makes stop fire once on the change from allowed to blocked, not on every Pump call.
	/// </summary>
	private bool wasAllowed;

	/// <summary>
	/// Diagnostics must not break the pipe loop or Pump, so callback exceptions are swallowed.
	/// </summary>
	private void Trace(string message)
	{
		try
		{
			diagnostic?.Invoke(message);
		}
		catch
		{
		}
	}

	private readonly string name;
	private volatile bool disposed;
	private volatile int generation;
	/// <summary>
	/// A generation observed outside single-player stays blocked after the mode returns; the client
	/// must reconnect to get a new generation.
	/// </summary>
	private int blockedGeneration = -1;
	/// <summary>
	/// Flag set by RetireLocked on any thread and consumed by Pump, which then calls stop on its
	/// own thread.
	/// </summary>
	private volatile int cleanup;
	/// <summary>
	/// Timestamp of the last successful request; 0 turns the idle watchdog in Pump off.
	/// </summary>
	private long lastActivity;

	public int SessionGeneration => generation;

	public long AdmissionEpoch
	{
		get { lock (lifecycleGate) { return admissionEpoch; } }
	}

	public bool AdmissionReady
	{
		// Without the guard this is true until disposal; with it, only while not suspended.
		get { lock (lifecycleGate) { return !disposed && (!guardedAdmission || !suspended); } }
	}

	/// <summary>
	/// May be shared with the caller; wherever both locks are taken, this one comes first, and
	/// keeping that order avoids deadlock.
	/// </summary>
	private readonly object effectGate;
	private readonly object lifecycleGate = new();
	private readonly bool guardedAdmission;
	private readonly ManualResetEventSlim readySignal;
	private Connection connection;
	private long nextBirth;
	private long admissionEpoch;
	private long workSerial;
	private long actionEpoch;
	private bool suspended;

	/// <summary>
	/// Starts the pipe thread immediately, so all fields must be set before the last line.
	/// </summary>
	public EngineBridge(string game, Func<Request, Reply> execute, Action stop, Func<PlayMode> probeMode, Action<string> diagnostic = null, bool guardedAdmission = false, object effectGate = null, Func<string, Request> decode = null, Func<Reply, string> encode = null)
	{
		this.game = game;
		this.execute = execute;
		this.stop = stop;
		this.probeMode = probeMode ?? (static () => PlayMode.Unknown);
		this.diagnostic = diagnostic;
		this.decode = decode;
		this.encode = encode;
		this.guardedAdmission = guardedAdmission;
		this.effectGate = effectGate ?? new object();
		// With the guard on, the bridge starts suspended and accepts no client until TryMarkReady
		// is called.
		suspended = guardedAdmission;
		readySignal = new ManualResetEventSlim(!suspended);
		// The process id keeps the names of two game processes from colliding.
		name = "GarvaRel-" + game + "-" + Process.GetCurrentProcess().Id;
		new Thread(Serve) { IsBackground = true, Name = "GarvaRel IPC" }.Start();
	}

	private void Serve()
	{
		while (!disposed)
		{
			Connection conn = null;
			try
			{
				Trace("before-ready-wait");
				// Blocks while suspended; Dispose sets the signal so this wakes and the loop can
				// exit.
				readySignal.Wait();
				if (disposed) break;
				using (NamedPipeServerStream server = CreateServer(name))
				{
					lock (effectGate)
						lock (lifecycleGate)
						{
							// Suspension or disposal while the pipe was being created discards it;
							// continue still runs the using disposal.
							if (disposed || (guardedAdmission && suspended)) continue;
							connection = conn = new Connection { Server = server, Birth = ++nextBirth, Epoch = admissionEpoch };
						}
					Trace("pipe-created");
					// Blocks until a client connects or CancelIoEx from CancelRetired aborts the
					// wait.
					server.WaitForConnection();
					Trace("pipe-connected");
					int active;
					lock (effectGate)
						lock (lifecycleGate)
						{
							// Anything that retired the connection during the wait rejects this
							// client; otherwise it gets a fresh generation.
							if (disposed || !ReferenceEquals(connection, conn) || conn.Revoked || (guardedAdmission && (suspended || conn.Epoch != admissionEpoch))) continue;
							active = ++generation;
							conn.Generation = active;
						}
					// The decoder throws on invalid UTF-8, which ends the connection through the
					// catch below.
					using (StreamReader reader = new(server, new UTF8Encoding(false, true), false, 4096, true))
					using (StreamWriter writer = new(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
					while (!disposed && active == generation && server.IsConnected)
					{
						StringBuilder builder = new();
						int value;
						// Lines are capped at 4096 characters: reading a 4097th character before
						// the newline throws.
						while ((value = reader.Read()) >= 0 && value != '\n')
						{
							if (builder.Length >= 4096) throw new IOException("Request too large");
							builder.Append((char)value);
						}
						// End of stream means the client hung up; leaving the loop lets finally
						// retire the session.
						if (value < 0) break;
						Request request = decode == null ? JsonSerializer.Deserialize<Request>(builder.ToString(), Codec.Options) : decode(builder.ToString());
						if (request == null) throw new IOException("Empty request");
						Trace("request-decoded");
						Work item;
						lock (effectGate)
							lock (lifecycleGate)
							{
								if (disposed || !ReferenceEquals(connection, conn) || conn.Revoked || active != generation || (guardedAdmission && (suspended || conn.Epoch != admissionEpoch)))
									break;
								item = new Work { Request = request, Generation = active };
								// The ticket captures every counter at enqueue time so later
								// checks can tell whether any of them moved.
								item.Ticket = new AdmissionTicket(this, conn, active, conn.Birth, conn.Epoch, admissionEpoch, ++workSerial, item.Deadline, actionEpoch);
								WithdrawHello(item);
								// For an authenticated session, stop and toggle-off requests
								// disarm at once on this thread instead of waiting for Pump; the
								// result is ignored here.
								TryDisarmManaged(item.Ticket, request);
								queue.Enqueue(item);
							}
						Trace("work-enqueued");
						// A timeout drops the connection rather than answering late.
						if (!item.Done.Task.Wait(2500)) throw new IOException("Game update timeout");
						writer.WriteLine(encode == null ? JsonSerializer.Serialize(item.Done.Task.Result, Codec.Options) : encode(item.Done.Task.Result));
						Trace("reply-written");
					}
				}
			}
			catch (Exception exception)
			{
				Trace("pipe-error: " + exception.GetType().Name + ": " + exception.Message);
				// The short pause keeps a failing pipe from spinning.
				if (!disposed) Thread.Sleep(200);
			}
			finally
			{
				lock (effectGate)
					lock (lifecycleGate)
					{
						// Only the thread's own connection is retired, so an ended client bumps
						// every counter and the next Pump calls stop.
						if (conn != null && ReferenceEquals(connection, conn)) RetireLocked();
					}
			}
		}
		Trace("pipe-worker-stopped");
	}

	/// <summary>
	/// Must run on the game thread; it handles at most eight items per call and completes each one
	/// with a reply, even when it fails.
	/// </summary>
	public void Pump()
	{
		PlayMode mode = OfflinePolicy.Probe(probeMode);
		if (mode != PlayMode.SinglePlayer)
		{
			// Leaving single-player blocks the current generation and drops the handshake, so the
			// client must reconnect and send hello again.
			if (wasAllowed) stop();
			wasAllowed = false;
			blockedGeneration = generation;
			blockedMode = mode;
			handshakeGeneration = 0;
			lastActivity = 0;
		}
		else { wasAllowed = true; }
		// Example: the last success at T and a Pump at T+3.5 s exceeds three seconds, so effects
		// are stopped.
		if (Interlocked.Exchange(ref cleanup, 0) != 0 || (lastActivity != 0 && Stopwatch.GetTimestamp() - lastActivity > 3L * Stopwatch.Frequency)) { stop(); lastActivity = 0; }
		// The post-increment lets counts 0 to 7 pass, limiting one call to eight items.
		for (int processed = 0; processed++ < 8 && queue.TryDequeue(out Work item);)
		{
			Trace("pump-work");
			try
			{
				// Repeated at dequeue so the newest hello in serial order is the pending one when
				// it is checked.
				WithdrawHello(item);
				// An item from an older generation or past its deadline is refused before the game
				// is touched.
				if (item.Generation != generation || Stopwatch.GetTimestamp() > item.Deadline) throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");
				mode = OfflinePolicy.Probe(probeMode);
				// Stop needs no handshake and skips the mode checks, so a client can always halt
				// effects.
				if (item.Request.Type == "stop") { stop(); item.Reply = new Reply { Game = game, Mode = OfflinePolicy.Wire(mode) }; continue; }
				// When the mode is single-player but the generation was blocked, the earlier
				// blocked mode is reported.
				if (mode != PlayMode.SinglePlayer || item.Generation == blockedGeneration)
				{
					stop();
					blockedGeneration = item.Generation;
					throw new OfflineOnlyException(mode == PlayMode.SinglePlayer ? blockedMode : mode, "");
				}
				lock (effectGate)
					lock (lifecycleGate)
					{
						// Rechecked under the locks because retirement may have happened since
						// dequeue.
						if (item.Generation != generation || Stopwatch.GetTimestamp() > item.Deadline || (guardedAdmission && !CurrentLocked(item.Ticket, false))) throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");
						if (item.Request.Type == "hello")
						{
							if (item.Request.Game != game || item.Request.Protocol != 2) throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");
							// Only the newest pending, unconsumed hello can authenticate.
							if (!ReferenceEquals(pendingHello, item.Ticket) || item.Ticket.Consumed) throw new IOException("HELLO-Freigabe ist nicht mehr aktuell. / HELLO authorization is no longer current.");
						}
						else if (handshakeGeneration != item.Generation) throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");
						// Stamps the admission on the request so the execute callback can check it
						// with IsAdmissionCurrent or TryCommitGuarded.
						item.Request.AcceptedGeneration = item.Generation;
						item.Request.AcceptedTicket = guardedAdmission ? item.Ticket : null;
					}
				// Runs outside the locks; the state it relies on is checked again afterwards.
				item.Reply = execute(item.Request);
				// Probes the mode again after execution; an OfflineOnlyException from here goes to
				// the handler below and replaces the reply.
				OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));
				if (item.Request.Type == "hello" && item.Reply.Ok)
					lock (effectGate)
						lock (lifecycleGate)
						{
							// Anything that changed during execute, including RetireActions or a
							// deadline, withholds the handshake even though execute succeeded.
							if (item.Generation != generation || item.Generation == blockedGeneration || (guardedAdmission && !CurrentLocked(item.Ticket, false)) || !ReferenceEquals(pendingHello, item.Ticket) || item.Ticket.Consumed || item.Ticket.ActionEpoch != actionEpoch || Stopwatch.GetTimestamp() > item.Deadline || Stopwatch.GetTimestamp() > item.Ticket.Deadline)
								throw new IOException("HELLO-Freigabe ist nicht mehr aktuell. / HELLO authorization is no longer current.");
							item.Ticket.Consumed = true;
							handshakeGeneration = item.Generation;
						}
				item.Reply.Game = game; item.Reply.Protocol = 2; item.Reply.OfflinePolicyVersion = 1; item.Reply.Mode = "singleplayer";
				// Feeds the idle watchdog above.
				if (item.Reply.Ok) lastActivity = Stopwatch.GetTimestamp();
			}
			catch (OfflineOnlyException exception)
			{
				// Blocks the item's generation, so later requests from it fail until reconnection.
				blockedGeneration = item.Generation; blockedMode = exception.Mode; handshakeGeneration = 0; stop();
				item.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(exception.Mode), ErrorCode = exception.Mode == PlayMode.Loading ? "loading" : "offline_only", Error = exception.Mode == PlayMode.Loading ? "Einzelspieler-Spielstand wird geladen." : exception.Message };
			}
			catch (Exception exception)
			{
				mode = OfflinePolicy.Probe(probeMode);
				if (mode != PlayMode.SinglePlayer) { stop(); blockedGeneration = item.Generation; blockedMode = mode; handshakeGeneration = 0; }
				// The mode is probed again so an error caused by leaving single-player is reported
				// as offline_only.
				item.Reply = new Reply { Ok = false, Game = game, Mode = OfflinePolicy.Wire(mode), ErrorCode = mode == PlayMode.SinglePlayer ? "" : "offline_only", Error = exception.Message };
			}
			finally { item.Done.TrySetResult(item.Reply); }
		}
	}

	/// <summary>
	/// Records a hello as the pending one if it is the newest and still current, and cancels any
	/// finished handshake. Called at enqueue and dequeue; an equal serial passes again, while an
	/// older one returns.
	/// </summary>
	private void WithdrawHello(Work work)
	{
		if (work.Request.Type != "hello") return;
		lock (effectGate)
			lock (lifecycleGate)
			{
				if (work.Generation != generation || (guardedAdmission && !CurrentLocked(work.Ticket, false)) || work.Ticket.Consumed || work.Ticket.WorkSerial < helloSerial) return;
				// Withdraw old continuations before admitting this newer sequence.
				pendingHello = work.Ticket;
				helloSerial = work.Ticket.WorkSerial;
				handshakeGeneration = 0;
			}
	}

	/// <summary>
	/// Caller must hold lifecycleGate. Always false without the guard, so the guarded-only APIs
	/// below then refuse every ticket.
	/// </summary>
	private bool CurrentLocked(AdmissionTicket ticket, bool authenticated)
	{
		return guardedAdmission && !disposed && !suspended && ticket != null && ReferenceEquals(ticket.Owner, this) && connection != null &&
			!connection.Revoked && ReferenceEquals(ticket.Connection, connection) && ticket.ConnectionBirth == connection.Birth &&
			ticket.Generation > 0 && ticket.Generation == generation && ticket.Generation == connection.Generation && ticket.BirthEpoch == connection.Epoch &&
			ticket.BirthEpoch == admissionEpoch && ticket.AdmissionEpoch == admissionEpoch && ticket.WorkSerial > 0 &&
			(!authenticated || handshakeGeneration == ticket.Generation);
	}

	public bool IsAdmissionCurrent(AdmissionTicket ticket)
	{
		lock (lifecycleGate) return CurrentLocked(ticket, true);
	}

	// Fatal effects are fenced atomically at the same owner boundary used for actions.
	internal bool TryDisarmManaged(AdmissionTicket ticket, Request request)
	{
		lock (effectGate)
			lock (lifecycleGate)
			{
				// Without the guard, nothing is disarmed here.
				if (!CurrentLocked(ticket, true)) return false;
				if (request.Type == "stop" || (request.Type == "toggle" && !request.Enabled)) ManagedDisarm?.Invoke(request);
				return true;
			}
	}

	/// <summary>
	/// Makes every existing ticket fail the action-epoch checks without ending the connection.
	/// </summary>
	public void RetireActions() { lock (effectGate) lock (lifecycleGate) { actionEpoch++; } }

	/// <summary>
	/// True for a consumed ticket, whether consumed by hello or by TryCommitGuarded, until
	/// retirement, RetireActions or its deadline.
	/// </summary>
	public bool IsActionCurrent(AdmissionTicket ticket)
	{
		lock (lifecycleGate)
			return CurrentLocked(ticket, true) && ticket.Consumed && ticket.ActionEpoch == actionEpoch && Stopwatch.GetTimestamp() <= ticket.Deadline;
	}

	/// <summary>
	/// Runs commit at most once per ticket, holding both locks so no retirement can happen between
	/// the check and the effect.
	/// </summary>
	public bool TryCommitGuarded(AdmissionTicket ticket, Action commit)
	{
		if (commit == null) throw new ArgumentNullException(nameof(commit));
		lock (effectGate)
			lock (lifecycleGate)
			{
				if (!CurrentLocked(ticket, true) || ticket.Consumed || ticket.ActionEpoch != actionEpoch || Stopwatch.GetTimestamp() > ticket.Deadline) return false;
				ticket.Consumed = true;
				commit();
				return true;
			}
	}

	/// <summary>
	/// Caller holds both locks. It bumps every counter even with no connection, then returns the
	/// revoked server for cancellation outside the locks.
	/// </summary>
	private NamedPipeServerStream RetireLocked()
	{
		generation++; admissionEpoch++; actionEpoch++; handshakeGeneration = 0; pendingHello = null; helloSerial = 0; Interlocked.Exchange(ref cleanup, 1);
		Connection retired = connection;
		connection = null;
		if (retired == null) return null;
		retired.Revoked = true;
		return retired.Server;
	}

	/// <summary>
	/// Forces the client off; the pipe thread then opens a new instance.
	/// </summary>
	public void InvalidateSession()
	{
		NamedPipeServerStream retired;
		lock (effectGate)
			lock (lifecycleGate)
			{
				retired = RetireLocked();
			}
		CancelRetired(retired);
	}

	/// <summary>
	/// Returns the new admission epoch, which the caller must later hand to TryMarkReady. The
	/// disarm callback runs under both locks after the session ends.
	/// </summary>
	public long SuspendUntilReady(Action managedDisarm = null)
	{
		NamedPipeServerStream retired = null;
		try
		{
			lock (effectGate)
				lock (lifecycleGate)
				{
					if (!guardedAdmission) throw new InvalidOperationException("Admission guard is not enabled.");
					if (disposed) return admissionEpoch;
					suspended = true;
					// Reset so the pipe thread blocks at its Wait before creating a new pipe.
					readySignal.Reset();
					retired = RetireLocked();
					managedDisarm?.Invoke();
					return admissionEpoch;
				}
		}
		finally { CancelRetired(retired); }
	}

	/// <summary>
	/// Fails if anything retired the session after SuspendUntilReady. For example, it returns 5,
	/// InvalidateSession raises the epoch to 6, and TryMarkReady(5) returns false.
	/// </summary>
	public bool TryMarkReady(long expectedEpoch)
	{
		NamedPipeServerStream retired;
		lock (effectGate)
			lock (lifecycleGate)
			{
				// Requires the guard, no disposal, a suspended bridge and a matching epoch; any
				// other case returns false.
				if (!guardedAdmission || disposed || !suspended || expectedEpoch != admissionEpoch) return false;
				retired = RetireLocked();
				suspended = false;
				readySignal.Set();
			}
		CancelRetired(retired);
		return true;
	}

	/// <summary>
	/// Aborts blocking I/O on the pipe thread from the thread pool. It stops when the handle is
	/// closed or disposed, or after 30 attempts 100 ms apart.
	/// </summary>
	private void CancelRetired(NamedPipeServerStream retired)
	{
		if (retired == null) return;
		ThreadPool.QueueUserWorkItem(_ =>
		{
			// A brief retry loop covers the interval between observing IsConnected and an overlapped read.
			for (int attempt = 0; attempt < 30; attempt++)
			{
				SafePipeHandle safe = null;
				bool held = false;
				try
				{
					safe = retired.SafePipeHandle;
					if (safe.IsClosed || safe.IsInvalid) return;
					// The added reference keeps the handle from being closed during the CancelIoEx
					// call.
					safe.DangerousAddRef(ref held);
					CancelIoEx(safe.DangerousGetHandle(), nint.Zero);
				}
				catch (ObjectDisposedException) { return; }
				catch (Exception exception) { Trace("pipe-cancel-error: " + exception.GetType().Name); return; }
				finally { if (held) safe.DangerousRelease(); }
				Thread.Sleep(100);
			}
			Trace("pipe-cancel-timeout");
		});
	}

	/// <summary>
	/// Wakes the pipe thread so it sees disposal, then stops effects.
	/// </summary>
	public void Dispose()
	{
		NamedPipeServerStream retired;
		lock (effectGate)
			lock (lifecycleGate)
			{
				disposed = true;
				retired = RetireLocked();
				readySignal.Set();
			}
		CancelRetired(retired);
		stop();
	}

	/// <summary>
	/// Creates a single-instance, local-only, blocking byte pipe whose access is limited to one SID
	/// read from this process's token. All native allocations are freed in finally.
	/// </summary>
	private static NamedPipeServerStream CreateServer(string pipeName)
	{
		const uint PIPE_ACCESS_DUPLEX = 0x00000003, FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000, PIPE_TYPE_BYTE = 0x00000000, PIPE_READMODE_BYTE = 0x00000000, PIPE_WAIT = 0x00000000, PIPE_REJECT_REMOTE_CLIENTS = 0x00000008;
		nint token = nint.Zero, tokenBuffer = nint.Zero, sidText = nint.Zero, descriptor = nint.Zero;
		try
		{
			if (!OpenProcessToken(new nint(-1), 8, out token)) throw new Win32Exception();
			// The first call only reports the required buffer size.
			GetTokenInformation(token, 1, nint.Zero, 0, out int length);
			// Sizes smaller than a pointer, or over 64 KiB, are rejected before allocation.
			if (length < nint.Size || length > 65536) throw new IOException("Invalid token");
			tokenBuffer = Marshal.AllocHGlobal(length);
			if (!GetTokenInformation(token, 1, tokenBuffer, length, out length) || !ConvertSidToStringSid(Marshal.ReadIntPtr(tokenBuffer), out sidText)) throw new Win32Exception();
			// Protected DACL that grants generic all to that SID and nothing to anyone else.
			string sddl = "D:P(A;;GA;;;" + Marshal.PtrToStringUni(sidText) + ")";
			if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out descriptor, out _)) throw new Win32Exception();
			SecurityAttributes security = new() { Length = Marshal.SizeOf<SecurityAttributes>(), Descriptor = descriptor };
			// The first-instance flag makes creation fail if the name is already in use.
			nint value = CreateNamedPipe(@"\\.\pipe\" + pipeName, PIPE_ACCESS_DUPLEX | FILE_FLAG_FIRST_PIPE_INSTANCE, PIPE_TYPE_BYTE | PIPE_READMODE_BYTE | PIPE_WAIT | PIPE_REJECT_REMOTE_CLIENTS, 1, 4096, 4096, 0, ref security);
			if (value == nint.Zero || value == new nint(-1)) throw new Win32Exception();
			SafePipeHandle safe = new(value, true);
			// The stream takes ownership of the handle; if construction fails, the handle is
			// disposed here.
			try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
			catch { safe.Dispose(); throw; }
		}
		finally
		{
			if (token != nint.Zero) CloseHandle(token);
			if (tokenBuffer != nint.Zero) Marshal.FreeHGlobal(tokenBuffer);
			if (sidText != nint.Zero) LocalFree(sidText);
			if (descriptor != nint.Zero) LocalFree(descriptor);
		}
	}

	/// <summary>
	/// Applies Set, Add or Subtract to current using a non-negative finite amount. It throws unless
	/// the result is finite, within the bounds and, when integer is true, whole.
	/// </summary>
	public static double Change(double current, Request request, double minimum, double maximum, bool integer = false)
	{
		if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount < 0) throw new ArgumentException("Ungültiger Betrag.");
		double value = request.Operation switch
		{
			"Set" => request.Amount,
			"Add" => current + request.Amount,
			"Subtract" => current - request.Amount,
			_ => throw new ArgumentException("Unbekannte Rechenart.")
		};
		// Example: current 10, Subtract 15 with minimum 0 gives -5 and throws; Set 2.5 with
		// integer true also throws.
		if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum || (integer && value != Math.Truncate(value))) throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
		return value;
	}
}
