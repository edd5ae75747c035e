/*
 * Serves one named-pipe client at a time for a caller that runs Pump. The background Serve thread
 * reads newline-delimited JSON, queues each request as Work with an AdmissionTicket, and waits for
 * Pump to fill in the reply. Pump checks the play mode, session generation and handshake again
 * before calling execute, and calls stop whenever the mode leaves single-player or the session is
 * retired. Raising generation and admissionEpoch makes older tickets and queued work stale. Every
 * method that takes both locks takes effectGate before lifecycleGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarvaRel.Access;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
namespace GarvaRel.Modules;
/// <summary>
/// Records the connection, generation, epochs and serial at the moment a request is queued.
/// CurrentLocked compares each of these against live state, and Consumed lets TryCommitGuarded
/// commit only once per ticket.
/// </summary>
public sealed class AdmissionTicket{internal readonly EngineBridge Owner;internal readonly object Connection;internal readonly long Deadline;internal bool Consumed;public readonly int Generation;public readonly long ConnectionBirth,BirthEpoch,AdmissionEpoch,WorkSerial;internal AdmissionTicket(EngineBridge owner,object connection,int generation,long birth,long birthEpoch,long epoch,long serial,long deadline){Owner=owner;Connection=connection;Generation=generation;ConnectionBirth=birth;BirthEpoch=birthEpoch;AdmissionEpoch=epoch;WorkSerial=serial;Deadline=deadline;}}
public sealed class Request {
 public string Type="",Id="",Game="",Operation=""; public int Protocol; public bool Enabled; public double Amount;
 /// <summary>
 /// Set only by Pump after admission; JsonIgnore leaves them out of Newtonsoft serialization in
 /// both directions.
 /// </summary>
 [JsonIgnore] public int AcceptedGeneration {get;internal set;}
 [JsonIgnore] public AdmissionTicket AcceptedTicket {get;internal set;}
}
public sealed class Reply {
 public bool Ok=true; public string Error="",ErrorCode="",Game="",Mode="unknown",Version=""; public int Protocol=2,OfflinePolicyVersion=1; public double Result;
 public string[] Capabilities=Array.Empty<string>(),Active=Array.Empty<string>(); public Dictionary<string,double> Values=new();
}
public sealed class EngineBridge:IDisposable{
 readonly Func<Request,Reply> execute; readonly Func<string,Request> decode; readonly Func<Reply,string> encode; readonly Action stop; readonly Func<PlayMode> probeMode; readonly string game,name;
 readonly Action<string> diagnostic;
 /// <summary>
 /// generation rises with each accepted connection and each retirement. cleanup is set by
 /// RetireLocked and cleared by Pump, which then calls stop.
 /// </summary>
 volatile bool disposed;volatile int generation,cleanup,handshakeGeneration;readonly ConcurrentQueue<Work> queue=new();int blockedGeneration=-1;
 readonly object lifecycleGate=new();
 /// <summary>
 /// lastActivity holds the time of the last Ok reply, or 0 when idle. wasAllowed records whether
 /// the previous Pump saw SinglePlayer, so stop runs on the change away from it.
 /// </summary>
 long lastActivity,nextBirth,admissionEpoch,workSerial;PlayMode blockedMode=PlayMode.Unknown;bool wasAllowed;
 /// <summary>
 /// Under guarded admission, suspended keeps Serve from opening a pipe, and readySignal mirrors it
 /// so that Serve blocks instead of looping.
 /// </summary>
 readonly object effectGate;readonly bool guardedAdmission;bool suspended;readonly ManualResetEventSlim readySignal;Connection connection;
 [StructLayout(LayoutKind.Sequential)]struct SecurityAttributes{public int Length;public IntPtr Descriptor;public int Inherit;}
 [DllImport("advapi32",SetLastError=true)]static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token); [DllImport("advapi32",SetLastError=true)]static extern bool GetTokenInformation(IntPtr token,int kind,IntPtr info,int length,out int needed);
 [DllImport("advapi32",EntryPoint="ConvertSidToStringSidW",SetLastError=true)]static extern bool ConvertSidToStringSid(IntPtr sid,out IntPtr text); [DllImport("advapi32",EntryPoint="ConvertStringSecurityDescriptorToSecurityDescriptorW",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string text,uint revision,out IntPtr descriptor,out uint size);
 [DllImport("kernel32",EntryPoint="CreateNamedPipeW",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr CreateNamedPipe(string name,uint openMode,uint pipeMode,uint instances,uint output,uint input,uint timeout,ref SecurityAttributes attributes); [DllImport("kernel32")]static extern bool CloseHandle(IntPtr handle); [DllImport("kernel32",SetLastError=true)]static extern bool CancelIoEx(IntPtr handle,IntPtr overlapped); [DllImport("kernel32")]static extern IntPtr LocalFree(IntPtr handle);
 void Trace(string message){try{diagnostic?.Invoke(message);}catch{}}
 /// <summary>
 /// The 2-second deadline is shorter than the 2.5-second wait in Serve, so an item that Pump
 /// reaches late gets an error reply instead of being run.
 /// </summary>
 class Work{public Request Request;public Reply Reply;public int Generation;public AdmissionTicket Ticket;public readonly TaskCompletionSource<Reply> Done=new(TaskCreationOptions.RunContinuationsAsynchronously);public long Deadline=Stopwatch.GetTimestamp()+Stopwatch.Frequency*2;}
 class Connection{public NamedPipeServerStream Server;public long Birth,Epoch;public int Generation;public bool Revoked;}
 public int SessionGeneration=>generation; public long AdmissionEpoch{get{lock(lifecycleGate)return admissionEpoch;}}
 public bool AdmissionReady{get{lock(lifecycleGate)return !disposed&&(!guardedAdmission||!suspended);}}
 /// <summary>
 /// With guarded admission the bridge starts suspended until TryMarkReady succeeds. The pipe name
 /// includes the process id, so each process has its own pipe.
 /// </summary>
 public EngineBridge(string game,Func<Request,Reply> execute,Action stop,Func<PlayMode> probeMode,Action<string> diagnostic=null,bool guardedAdmission=false,object effectGate=null,Func<string,Request> decode=null,Func<Reply,string> encode=null){
  this.game=game;this.execute=execute;this.stop=stop;this.probeMode=probeMode??(()=>PlayMode.Unknown);this.diagnostic=diagnostic;this.decode=decode;this.encode=encode;this.guardedAdmission=guardedAdmission;this.effectGate=effectGate??new object();suspended=guardedAdmission;readySignal=new(!suspended);name="GarvaRel-"+game+"-"+Process.GetCurrentProcess().Id;new Thread(Serve){IsBackground=true,Name="GarvaRel IPC"}.Start();}
 /// <summary>
 /// Each pass creates one pipe, registers it as connection and blocks until a client connects. A
 /// retirement in the meantime revokes the pipe, and CancelRetired aborts the wait, which fails
 /// into the catch, traces and sleeps 200 ms. The finally retires the connection only if it is
 /// still current.
 /// </summary>
 void Serve(){while(!disposed){Connection pending=null;int serving;try{Trace("before-ready-wait");readySignal.Wait();if(disposed)break;using(var pipe=CreateServer(name)){lock(effectGate)lock(lifecycleGate){if(disposed||(guardedAdmission&&suspended))continue;pending=new Connection{Server=pipe,Birth=++nextBirth,Epoch=admissionEpoch};connection=pending;}Trace("pipe-created");pipe.WaitForConnection();Trace("pipe-connected");
 // This check is repeated after the blocking wait because the bridge may have been disposed,
 // suspended or retired during it. The new generation number tags this client's work.
 lock(effectGate)lock(lifecycleGate){if(disposed||connection!=pending||pending.Revoked||(guardedAdmission&&(suspended||pending.Epoch!=admissionEpoch)))continue;serving=++generation;pending.Generation=serving;}
 // The reader throws on invalid UTF-8, and each line is capped at 4096 characters. End of stream
 // ends the connection, and the loop ends once generation moves on.
 using(var input=new StreamReader(pipe,new UTF8Encoding(false,true),false,4096,true))using(var output=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true})while(!disposed&&serving==generation&&pipe.IsConnected){var buffer=new StringBuilder();int value;while(true){value=input.Read();if(value<0||value=='\n')break;if(buffer.Length>=4096)throw new IOException("Request too large");buffer.Append((char)value);}if(value<0)break;
 var pendingRequest=decode==null?JsonConvert.DeserializeObject<Request>(buffer.ToString()):decode(buffer.ToString());if(pendingRequest==null)throw new IOException("Empty request");var request=pendingRequest;
 // The same checks run again under the locks, so no Work is queued for a revoked or re-epoched
 // connection. If Pump does not complete the item within 2.5 seconds, the connection is dropped.
 Trace("request-decoded");Work work;lock(effectGate)lock(lifecycleGate){if(disposed||connection!=pending||pending.Revoked||serving!=generation||(guardedAdmission&&(suspended||pending.Epoch!=admissionEpoch)))break;work=new Work{Request=request,Generation=serving};work.Ticket=new AdmissionTicket(this,pending,serving,pending.Birth,pending.Epoch,admissionEpoch,++workSerial,work.Deadline);queue.Enqueue(work);}Trace("work-enqueued");if(!work.Done.Task.Wait(2500))throw new IOException("Game update timeout");output.WriteLine(encode==null?JsonConvert.SerializeObject(work.Done.Task.Result):encode(work.Done.Task.Result));Trace("reply-written");}}
 }catch(Exception exception){Trace("pipe-error: "+exception.GetType().Name+": "+exception.Message);if(!disposed)Thread.Sleep(200);}finally{lock(effectGate)lock(lifecycleGate){if(pending!=null&&connection==pending)RetireLocked();}}}
  Trace("pipe-worker-stopped");}
 /// <summary>
 /// Must be called regularly, because Serve waits at most 2.5 s for each item. A probe that is not
 /// single-player marks the current generation as blocked, so that client stays refused until a new
 /// generation begins.
 /// </summary>
 public void Pump(){
  var mode=OfflinePolicy.Probe(probeMode);if(mode!=PlayMode.SinglePlayer){if(wasAllowed)stop();wasAllowed=false;blockedGeneration=generation;blockedMode=mode;handshakeGeneration=0;lastActivity=0;}else wasAllowed=true;
  // After a retirement, or 3 seconds without an Ok reply, stop is called and the activity clock is
  // reset.
  if(Interlocked.Exchange(ref cleanup,0)!=0||(lastActivity!=0&&Stopwatch.GetTimestamp()-lastActivity>3*Stopwatch.Frequency)) {stop();lastActivity=0;}
  // At most 8 items are handled per call. A stale or expired item throws IOException, which the
  // general catch turns into an error reply, and the finally always completes the item so that
  // Serve is never left waiting.
  for(int budget=8;budget-->0&&queue.TryDequeue(out var pending);){try{Trace("pump-work");if(pending.Generation!=generation||Stopwatch.GetTimestamp()>pending.Deadline)throw new IOException("Anfrage ist abgelaufen. Erneut versuchen.");mode=OfflinePolicy.Probe(probeMode);
    if(pending.Request.Type=="stop"){stop();pending.Reply=new Reply{Game=game,Mode=OfflinePolicy.Wire(mode)};continue;}
    // A blocked generation reports the mode that blocked it, so a client that is back in
    // SinglePlayer still sees the earlier reason.
    if(mode!=PlayMode.SinglePlayer||pending.Generation==blockedGeneration){stop();blockedGeneration=pending.Generation;throw new OfflineOnlyException(mode==PlayMode.SinglePlayer?blockedMode:mode);}
   // This is the final admission step under both locks. hello must name this game and
   // OfflinePolicy.Protocol and then marks the generation as handshaken, and every other type
   // needs that handshake first.
   lock(effectGate)lock(lifecycleGate){if(pending.Generation!=generation||Stopwatch.GetTimestamp()>pending.Deadline||(guardedAdmission&&!CurrentLocked(pending.Ticket,false)))throw new IOException("Anfrage gehört zu einer beendeten Sitzung. Erneut verbinden.");if(pending.Request.Type=="hello"){if(pending.Request.Game!=game||pending.Request.Protocol!=OfflinePolicy.Protocol)throw new IOException("Trainer und Spielmodul müssen für die Online-Sperre aktualisiert werden.");handshakeGeneration=pending.Generation;}else if(handshakeGeneration!=pending.Generation)throw new IOException("Zuerst eine bestätigte Einzelspieler-Verbindung herstellen.");pending.Request.AcceptedGeneration=pending.Generation;pending.Request.AcceptedTicket=guardedAdmission?pending.Ticket:null;}
    // execute runs outside the locks, so the mode is probed again afterwards. If the mode has
    // changed, Demand throws, and the OfflineOnlyException catch replaces the reply, blocks the
    // generation and calls stop, with error code loading for Loading and offline_only for any
    // other mode.
    pending.Reply=execute(pending.Request);OfflinePolicy.Demand(OfflinePolicy.Probe(probeMode));pending.Reply.Game=game;pending.Reply.Protocol=OfflinePolicy.Protocol;pending.Reply.OfflinePolicyVersion=OfflinePolicy.Version;pending.Reply.Mode="singleplayer";if(pending.Reply.Ok)lastActivity=Stopwatch.GetTimestamp();
   }catch(OfflineOnlyException exception){blockedGeneration=pending.Generation;blockedMode=exception.Mode;handshakeGeneration=0;stop();pending.Reply=new Reply{Ok=false,Game=game,Mode=OfflinePolicy.Wire(exception.Mode),ErrorCode=exception.Mode==PlayMode.Loading?"loading":"offline_only",Error=exception.Mode==PlayMode.Loading?"Einzelspieler-Spielstand wird geladen.":exception.Message};}
   catch(Exception exception){mode=OfflinePolicy.Probe(probeMode);if(mode!=PlayMode.SinglePlayer){stop();blockedGeneration=pending.Generation;blockedMode=mode;handshakeGeneration=0;}pending.Reply=new Reply{Ok=false,Game=game,Mode=OfflinePolicy.Wire(mode),ErrorCode=mode==PlayMode.SinglePlayer?"":"offline_only",Error=exception.Message};}finally{pending.Done.TrySetResult(pending.Reply);}}
 }
 /// <summary>
 /// Every ticket field must match the live connection, generation and epoch, and authenticated also
 /// requires a finished hello. Without guarded admission the result is always false.
 /// </summary>
 bool CurrentLocked(AdmissionTicket ticket,bool authenticated){return guardedAdmission&&!disposed&&!suspended&&ticket!=null&&ticket.Owner==this&&connection!=null&&!connection.Revoked&&ticket.Connection==connection&&ticket.ConnectionBirth==connection.Birth&&ticket.Generation>0&&ticket.Generation==generation&&ticket.Generation==connection.Generation&&ticket.BirthEpoch==connection.Epoch&&ticket.BirthEpoch==admissionEpoch&&ticket.AdmissionEpoch==admissionEpoch&&ticket.WorkSerial>0&&(!authenticated||handshakeGeneration==ticket.Generation);}
 public bool IsAdmissionCurrent(AdmissionTicket ticket){lock(lifecycleGate)return CurrentLocked(ticket,true);}
 /// <summary>
 /// commit runs while both locks are held, so no retirement or suspension can interleave, and each
 /// ticket commits at most once and only before its deadline.
 /// </summary>
 public bool TryCommitGuarded(AdmissionTicket ticket,Action commit){if(commit==null)throw new ArgumentNullException(nameof(commit));lock(effectGate)lock(lifecycleGate){if(!CurrentLocked(ticket,true)||ticket.Consumed||Stopwatch.GetTimestamp()>ticket.Deadline)return false;ticket.Consumed=true;commit();return true;}}
 /// <summary>
 /// Callers hold both locks. Raising generation and admissionEpoch ends the serving loop and makes
 /// queued Work and all tickets stale. The revoked stream is returned so that its pending I/O can
 /// be cancelled outside the locks.
 /// </summary>
 NamedPipeServerStream RetireLocked(){generation++;admissionEpoch++;handshakeGeneration=0;Interlocked.Exchange(ref cleanup,1);var old=connection;connection=null;if(old==null)return null;old.Revoked=true;return old.Server;}
 public void InvalidateSession(){NamedPipeServerStream retired;lock(effectGate)lock(lifecycleGate)retired=RetireLocked();CancelRetired(retired);}
 /// <summary>
 /// The connection is kept but moved to the new epoch, so earlier tickets fail CurrentLocked while
 /// later requests on the same connection are still admitted.
 /// </summary>
 public void RetireActions(Action disarm){lock(effectGate)lock(lifecycleGate){admissionEpoch++;if(connection!=null&&!connection.Revoked)connection.Epoch=admissionEpoch;if(disarm!=null)disarm();}}
 /// <summary>
 /// Returns the epoch to pass to TryMarkReady. Resetting readySignal makes Serve block before it
 /// opens another pipe.
 /// </summary>
 public long SuspendUntilReady(Action managedDisarm=null){NamedPipeServerStream retired=null;try{lock(effectGate)lock(lifecycleGate){if(!guardedAdmission)throw new InvalidOperationException("Admission guard is not enabled.");if(disposed)return admissionEpoch;suspended=true;readySignal.Reset();retired=RetireLocked();if(managedDisarm!=null)managedDisarm();return admissionEpoch;}}finally{CancelRetired(retired);}}
 /// <summary>
 /// Fails if anything raised the epoch since suspension: SuspendUntilReady returns 5,
 /// InvalidateSession raises it to 6, and TryMarkReady(5) then returns false.
 /// </summary>
 public bool TryMarkReady(long expectedEpoch){NamedPipeServerStream retired;lock(effectGate)lock(lifecycleGate){if(!guardedAdmission||disposed||!suspended||expectedEpoch!=admissionEpoch)return false;retired=RetireLocked();suspended=false;readySignal.Set();}CancelRetired(retired);return true;}
 /// <summary>
 /// On a pool thread, cancels pending I/O on the retired handle every 100 ms for up to 30 tries,
 /// and stops once the handle is closed. DangerousAddRef keeps the handle from being released
 /// between the check and CancelIoEx.
 /// </summary>
 void CancelRetired(NamedPipeServerStream retired){if(retired==null)return;ThreadPool.QueueUserWorkItem(_=>{for(int attempt=0;attempt<30;attempt++){SafePipeHandle handle=null;bool referenced=false;try{handle=retired.SafePipeHandle;if(handle.IsClosed||handle.IsInvalid)return;handle.DangerousAddRef(ref referenced);CancelIoEx(handle.DangerousGetHandle(),IntPtr.Zero);}catch(ObjectDisposedException){return;}catch(Exception ex){Trace("pipe-cancel-error: "+ex.GetType().Name);return;}finally{if(referenced)handle.DangerousRelease();}Thread.Sleep(100);}Trace("pipe-cancel-timeout");});}
 public void Dispose(){NamedPipeServerStream retired;lock(effectGate)lock(lifecycleGate){disposed=true;retired=RetireLocked();readySignal.Set();}CancelRetired(retired);stop();}
 /// <summary>
 /// Builds a protected DACL that grants full access only to the SID read from the process token,
 /// and creates a pipe limited to one instance with it. Native buffers and handles are freed in the
 /// finally, and the safe handle is disposed if wrapping it fails.
 /// </summary>
 static NamedPipeServerStream CreateServer(string pipeName){IntPtr process=IntPtr.Zero,raw=IntPtr.Zero,text=IntPtr.Zero,security=IntPtr.Zero;try{if(!OpenProcessToken(new IntPtr(-1),8,out process))throw new Win32Exception();GetTokenInformation(process,1,IntPtr.Zero,0,out int size);if(size<IntPtr.Size||size>65536)throw new IOException("Invalid token");raw=Marshal.AllocHGlobal(size);if(!GetTokenInformation(process,1,raw,size,out size)||!ConvertSidToStringSid(Marshal.ReadIntPtr(raw),out text))throw new Win32Exception();if(!ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;"+Marshal.PtrToStringUni(text)+")",1,out security,out _))throw new Win32Exception();var attributes=new SecurityAttributes{Length=Marshal.SizeOf(typeof(SecurityAttributes)),Descriptor=security};var handle=CreateNamedPipe(@"\\.\pipe\"+pipeName,0x00080003,8,1,4096,4096,0,ref attributes);if(handle==IntPtr.Zero||handle==new IntPtr(-1))throw new Win32Exception();var safe=new SafePipeHandle(handle,true);try{return new NamedPipeServerStream(PipeDirection.InOut,false,false,safe);}catch{safe.Dispose();throw;}}finally{if(process!=IntPtr.Zero)CloseHandle(process);if(raw!=IntPtr.Zero)Marshal.FreeHGlobal(raw);if(text!=IntPtr.Zero)LocalFree(text);if(security!=IntPtr.Zero)LocalFree(security);}}
 /// <summary>
 /// The amount must be finite and non-negative, and the result must lie within [minimum, maximum]
 /// and be whole when integer is set. For example, current 100 with Add 50 and maximum 120 throws,
 /// and Set 3.5 with integer throws.
 /// </summary>
 public static double Change(double current,Request request,double minimum,double maximum,bool integer=false){
  if(double.IsNaN(request.Amount)||double.IsInfinity(request.Amount)||request.Amount<0)throw new ArgumentException("Ungültiger Betrag.");
  double result=request.Operation switch{"Set"=>request.Amount,"Add"=>current+request.Amount,"Subtract"=>current-request.Amount,_=>throw new ArgumentException("Unbekannte Rechenart.")};
  if(double.IsNaN(result)||double.IsInfinity(result)||result<minimum||result>maximum||(integer&&result!=Math.Truncate(result)))throw new ArgumentException("Ergebnis außerhalb des erlaubten Bereichs.");
  return result;}
}
