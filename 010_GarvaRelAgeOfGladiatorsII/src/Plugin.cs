using System;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;
namespace GarvaRel.AgeOfGladiatorsII {
 /// <summary>
 /// The start: verifies the game, installs the lifecycle, effect, project and alignment hooks under
 /// NativeContract.Id, checks the patch state and opens the guarded bridge. Lifecycle.Frame admits
 /// a completed source each frame; any setup failure closes what was opened and is not retried.
 /// </summary>
 [BepInPlugin(NativeContract.Id,"Lanrenix Age of Gladiators II",Version),BepInProcess("AoGII.exe")]
 public sealed class Plugin:BaseUnityPlugin{
  internal const string Version="0.1.0";internal static readonly object EffectGate=new object();internal static EngineBridge Bridge;internal static int GameThread;static Plugin instance;static Harmony harmony;static long epoch;static int effectDepth;
  internal static bool OnThread{get{return Thread.CurrentThread.ManagedThreadId==GameThread;}}
  /// <summary>
  /// A game effect method is running for a started project, or a project start is open: Frame
  /// waits until both have ended.
  /// </summary>
  internal static bool Pending{get{return effectDepth!=0||Projects.Running;}}
  void Awake(){instance=this;GameThread=Thread.CurrentThread.ManagedThreadId;
   try{NativeContract.Verify();harmony=new Harmony(NativeContract.Id);Hooks.Install(harmony);ProjectHooks.Install(harmony);Alignment.Install(harmony);
    if(!NativeContract.Intact())throw new InvalidOperationException("Hook install incomplete: "+NativeContract.Mismatch);
    Bridge=new EngineBridge("ageofgladiatorsii",Execute,Stop,Mode,Diagnostic,true,EffectGate);epoch=Bridge.AdmissionEpoch;Diagnostic("Hooks installed; admission waits for a completed new game, load or save.");}
   catch(Exception e){Close();Logger.LogError("Age of Gladiators II disabled: "+e.Message);}}
  void Update(){if(Bridge==null||!OnThread)return;Lifecycle.Frame();if(Bridge!=null)Bridge.Pump();}
  /// <summary>
  /// Retiring the lifecycle suspends admission; the epoch it returns is the one MarkReady uses. A
  /// project start leaves the bridge admitting, and MarkReady then admits again.
  /// </summary>
  internal static void Suspend(){if(Bridge!=null)epoch=Bridge.SuspendUntilReady(Stop);}
  internal static bool MarkReady(){return Bridge!=null&&(Bridge.AdmissionReady||Bridge.TryMarkReady(epoch));}
  static PlayMode Mode(){if(!OnThread)return PlayMode.Unknown;return Lifecycle.Admitted&&Lifecycle.TakeReady()!=null?PlayMode.SinglePlayer:PlayMode.Loading;}
  internal static void Stop(){Projects.Disarm();}
  internal static Reply Snapshot(){bool ready=Lifecycle.Admitted;return new Reply{Version=Version,Capabilities=ready?new[]{Projects.Id}:new string[0],Active=ready&&Projects.Armed?new[]{Projects.Id}:new string[0]};}
  /// <summary>
  /// hello and read report the one project toggle; the toggle arms or disarms it, arming only
  /// through the committed ticket.
  /// </summary>
  internal static Reply Execute(Request request){
   if(request.Type=="hello"||request.Type=="read")return Snapshot();
   if(request.Type=="stop"){Stop();return Snapshot();}
   if(request.Type!="toggle"||request.Id!=Projects.Id)throw new ArgumentException("Unknown Age of Gladiators II request.");
   if(!request.Enabled){Projects.Disarm();return Snapshot();}
   if(!OnThread||!Lifecycle.Admitted||!NativeContract.Intact())throw new InvalidOperationException("No admitted game.");
   AdmissionTicket ticket=request.AcceptedTicket;if(!Bridge.TryCommitGuarded(ticket,delegate{Projects.Arm(ticket);}))throw new InvalidOperationException("Retired or consumed request.");
   return Snapshot();}
  /// <summary>
  /// Counted only while a started project runs; the game's own calls pass untracked.
  /// </summary>
  internal static bool EffectEnter(int token,object instance){if(!Projects.Running)return false;EffectStep();effectDepth++;return true;}
  internal static void EffectEnd(bool entered){if(entered&&effectDepth>0)effectDepth--;}
  /// <summary>
  /// Runs before every call and store of an effect method: while a project runs, a changed thread,
  /// patch state or owner throws before the next side effect.
  /// </summary>
  static void EffectStep(){if(!Projects.Running)return;if(!OnThread||!NativeContract.Intact()||!Projects.Current())throw new InvalidOperationException("Project effect lost its native owner.");}
  /// <summary>
  /// The gold store has run; the owner is checked again before the method goes on.
  /// </summary>
  static void GoldWritten(){EffectStep();}
  internal static void Diagnostic(string line){try{Plugin p=instance;if(p!=null)p.Logger.LogInfo(line);}catch{}}
  static void Close(){EngineBridge b=Bridge;Bridge=null;if(b!=null)b.Dispose();try{if(harmony!=null)harmony.UnpatchSelf();}catch{}harmony=null;Projects.Disarm();}
  void OnDestroy(){Close();}
 }
 internal enum Origin{New,File,Save}
 /// <summary>
 /// Extra native methods held to the effect contract: each gets the effect hooks and counts in
 /// NativeContract.Intact. The tokens of this game build are not pinned here.
 /// </summary>
 internal static class Alignment{
  internal static readonly int[] Targets=new int[0];
  internal static void Install(Harmony h){foreach(int token in Targets)Hooks.Patch(h,token,"EffectEnter","EffectEnd","EffectWitness","EffectFault");}
 }
 /// <summary>
 /// Rows "token-in-hex|offset|opcode|operand" of the project methods' IL, replayed by ProjectMath.
 /// The game build's rows are not pinned here, so no project is forecast.
 /// </summary>
 internal static class ProjectCode{internal static readonly string[] Rows=new string[0];}
 /// <summary>
 /// Rows "file name|SHA-256" of BepInEx.dll, 0Harmony.dll and Newtonsoft.Json.dll, in that order.
 /// </summary>
 internal static class NativeLibraries{internal static readonly string[] Rows={"BepInEx.dll|8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70","0Harmony.dll|1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031","Newtonsoft.Json.dll|0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2"};}
 /// <summary>
 /// Rows "assembly|hex token|IL SHA-256". Not pinned here: nothing is bound.
 /// </summary>
 internal static class NativeHashes{internal static readonly string[] Rows=new string[0];}
}
