using System;
using System.Threading;
using BepInEx;
using HarmonyLib;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace GarvaRel.Spinnortality{
	/// <summary>
	/// The start: verifies the game, installs the lifecycle hooks under NativeContract.Id and opens the
	/// guarded bridge, whose admission stays closed until Lifecycle.Ready proves a settled game.
	/// </summary>
	[BepInPlugin(NativeContract.Id,"Lanrenix Spinnortality Singleplayer",Version),BepInProcess("Spinnortality.exe")]
	public sealed class Plugin:BaseUnityPlugin{internal const string Version="0.1.0";internal static readonly object EffectGate=new object();internal static EngineBridge Bridge;static int gameThread;static Plugin instance;static Harmony harmony;
		internal static bool OnThread{get{return Thread.CurrentThread.ManagedThreadId==gameThread;}}
		/// <summary>
		/// Any failure closes what was opened and is logged; there is no retry.
		/// </summary>
		void Awake(){instance=this;gameThread=Thread.CurrentThread.ManagedThreadId;try{NativeContract.Verify();harmony=new Harmony(NativeContract.Id);LifecycleHooks.Install(harmony);Bridge=new EngineBridge("spinnortality",Execute,Stop,Mode,Diagnostic,true,EffectGate);Diagnostic("Hooks installed; admission waits for a ready game.");}catch(Exception e){Close();Logger.LogError("Spinnortality disabled: "+e.Message);}}
		/// <summary>
		/// Runs after the game's late update. A hook state that no longer matches closes the plugin.
		/// </summary>
		internal static void NativeUpdate(globals root){if(Bridge==null||!OnThread)return;Lifecycle.Ready(root);if(!NativeContract.Intact()){string m=NativeContract.Mismatch;Close();Diagnostic("Spinnortality disabled: hook state changed. "+m);return;}Bridge.Pump();}
		/// <summary>
		/// Loading until the lifecycle proves a playable game; Unknown off the game thread or once the
		/// hooks no longer match.
		/// </summary>
		static PlayMode Mode(){if(!OnThread||!NativeContract.Intact())return PlayMode.Unknown;return Lifecycle.Playable()?PlayMode.SinglePlayer:PlayMode.Loading;}
		/// <summary>
		/// The part has no effects: hello and read answer with no capabilities, anything else is refused.
		/// </summary>
		internal static Reply Execute(Request request){if(request.Type=="hello"||request.Type=="read")return new Reply{Version=Version};throw new ArgumentException("Unknown Spinnortality request: "+request.Type);}
		static void Stop(){}
		internal static void Diagnostic(string line){try{Plugin p=instance;if(p!=null)p.Logger.LogInfo(line);}catch{}}
		static void Close(){EngineBridge b=Bridge;Bridge=null;if(b!=null)b.Dispose();try{if(harmony!=null)harmony.UnpatchSelf();}catch{}harmony=null;Lifecycle.Retire(true);}
		void OnDestroy(){Close();}
	}
}
