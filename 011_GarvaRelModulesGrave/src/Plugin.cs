using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using HarmonyLib;
namespace GarvaRel.Modules.Grave {
 /// <summary>
 /// The start: verifies the game and loader files and binds the game methods, installs the
 /// lifecycle and morning hooks and opens the guarded bridge with GraveRules.Mode. NativeHooks
 /// pumps it after each clean MainGame update (Pump); any setup failure closes what was opened and
 /// is not retried.
 /// </summary>
 [BepInPlugin(Id,"Lanrenix Graveyard Keeper",Version),BepInProcess("Graveyard Keeper.exe")]
 public sealed class Plugin:BaseUnityPlugin {
  internal const string Id="lanrenix.graveyardkeeper.singleplayer",Version="0.1.0",MorningId="morning";
  internal static Plugin Instance; internal static readonly object EffectGate=new object();
  internal EngineBridge Bridge; internal Lifecycle Source; internal World Current;
  int gameThread; long epoch, proof; Harmony harmony;
  bool OnThread{get{return Thread.CurrentThread.ManagedThreadId==gameThread;}}
  void Awake(){Instance=this;gameThread=Thread.CurrentThread.ManagedThreadId;
   try{VerifyFiles(Paths.GameRootPath);NativeIdentity.Bind(typeof(MainGame).Assembly);Source=new Lifecycle();harmony=new Harmony(Id);NativeHooks.Install(harmony,Source);Morning.Install(harmony);
    if(!NativeHooks.Intact())throw new InvalidOperationException("Hook install incomplete.");
    Bridge=new EngineBridge("graveyardkeeper",Execute,Stop,Mode,Log,true,EffectGate);epoch=Bridge.AdmissionEpoch;Source.Retired=Retired;Log("Hooks installed; admission waits for a ready game.");}
   catch(Exception e){Close();Logger.LogError("Graveyard Keeper disabled: "+e.Message);}}
  /// <summary>
  /// Each game and loader row "path|SHA-256" must name an existing file under the game root with
  /// that hash.
  /// </summary>
  internal static void VerifyFiles(string root){foreach(string[] rows in new[]{NativeFiles.Rows,NativeLibraries.Rows})foreach(string row in rows){string[] p=row.Split('|');string f=Path.Combine(root,p[0]);if(!File.Exists(f)||Hash(File.ReadAllBytes(f))!=p[1])throw new InvalidOperationException("Native file identity changed: "+p[0]);}}
  static string Hash(byte[] bytes){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
  /// <summary>
  /// Runs after a clean MainGame update with no lifecycle frame open: a ready wave's world is taken
  /// (a new one replaces Current; each renews the proof) and marked ready, then the bridge is pumped.
  /// </summary>
  internal void Pump(Frame frame){if(Bridge==null||!OnThread)return;
   if(!NativeHooks.Intact()){Close();Log("Graveyard Keeper disabled: hook state changed.");return;}
   World w=Source.Ready(Source.Active)?World.Take(Source.Active):null;
   if(w==null){if(Current!=null)Retired();}
   else{if(!w.Same(Current))Current=w;proof=Stopwatch.GetTimestamp();if(!Bridge.AdmissionReady)Bridge.TryMarkReady(epoch);}
   Bridge.Pump();}
  void Retired(){Current=null;Morning.Disarm();if(Bridge!=null)epoch=Bridge.SuspendUntilReady(Stop);}
  internal static void Stop(){Morning.Disarm();}
  long ProofAge{get{return Current==null?-1:(Stopwatch.GetTimestamp()-proof)*1000/Stopwatch.Frequency;}}
  /// <summary>
  /// The network flags are Unity's multiplayer HLAPI statics (read by name); the player is the
  /// wave's one local player; the proof is the world Pump last took. No line names the game's debug
  /// multiplayer flag or a player count, so debug stays false and the count is the own player.
  /// </summary>
  internal PlayMode Mode(){if(Source==null)return PlayMode.Unknown;Wave w=Source.Active;bool own=Current!=null&&w!=null&&w.Local&&w.Player!=null&&w.LocalPlayer!=null;
   return GraveRules.Mode(NativeHooks.Intact(),!OnThread,Hlapi("NetworkClient","allClients") is System.Collections.ICollection c&&c.Count>0,Hlapi("NetworkServer","active") is bool s&&s,Hlapi("NetworkClient","active") is bool k&&k,false,Current!=null&&Source.Ready(w),!Source.DispatchClear,own,own?1:0,ProofAge);}
  static object Hlapi(string type,string member){Type t=Type.GetType("UnityEngine.Networking."+type+", com.unity.multiplayer-hlapi.Runtime");if(t==null)return null;var p=t.GetProperty(member,System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);if(p!=null)return p.GetValue(null,null);var f=t.GetField(member,System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);return f==null?null:f.GetValue(null);}
  /// <summary>
  /// The lease holds while its world is the current ready world of a pure wave and the action
  /// epoch, admission epoch and session it was armed under are still the bridge's.
  /// </summary>
  internal bool LeasePure(World owner,long actionEpoch,long admission,int session){return OnThread&&Bridge!=null&&owner!=null&&ReferenceEquals(owner,Current)&&Source.Pure(owner.Wave)&&Source.ActionEpoch==actionEpoch&&Bridge.AdmissionEpoch==admission&&Bridge.SessionGeneration==session&&Mode()==PlayMode.SinglePlayer;}
  internal Reply Snapshot(){bool ready=Current!=null;Reply r=new Reply{Version=Version,Capabilities=ready?new[]{MorningId}:new string[0],Active=Morning.Lease!=null?new[]{MorningId}:new string[0]};if(ready)r.Values[MorningId]=Current.Time.time_of_day;return r;}
  /// <summary>
  /// hello and read report the morning toggle. Enabling it arms a lease on the current world, only
  /// in the morning window and only through the committed ticket.
  /// </summary>
  internal Reply Execute(Request request){
   if(request.Type=="hello"||request.Type=="read")return Snapshot();
   if(request.Type=="stop"){Stop();return Snapshot();}
   if(request.Type!="toggle"||request.Id!=MorningId)throw new ArgumentException("Unknown Graveyard Keeper request.");
   if(!request.Enabled){Morning.Disarm();return Snapshot();}
   World w=Current;if(!OnThread||w==null||Mode()!=PlayMode.SinglePlayer)throw new InvalidOperationException("No ready single-player game.");
   if(!Morning.InMorning(w.Time.time_of_day))throw new InvalidOperationException("Only in the morning.");
   MorningLease lease=new MorningLease{Owner=w,Epoch=Source.ActionEpoch,Admission=Bridge.AdmissionEpoch,Session=Bridge.SessionGeneration,Value=w.Time.time_of_day,Clock=Raw.Get<float>(w.Clock,"_cur_time"),On=true};
   if(!Bridge.TryCommitGuarded(request.AcceptedTicket,delegate{Morning.Lease=lease;}))throw new InvalidOperationException("Retired or consumed request.");
   return Snapshot();}
  void Log(string line){try{Logger.LogInfo(line);}catch{}}
  void Close(){EngineBridge b=Bridge;Bridge=null;if(b!=null)b.Dispose();try{if(harmony!=null)harmony.UnpatchSelf();}catch{}harmony=null;Morning.Disarm();Current=null;}
  void OnDestroy(){Close();if(Instance==this)Instance=null;}
 }
}
