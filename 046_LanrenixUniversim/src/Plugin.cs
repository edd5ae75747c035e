/*
 * BepInEx plugin that installs hooks once the game's menu objects exist and then answers bridge
 * requests. Awake records the game thread and creates an EngineBridge with Execute, Stop and Mode
 * as callbacks. Update verifies NativeContract, then on the first frame where the required statics
 * exist installs the Lifecycle and Effects hooks and seals the contract; any failure is terminal.
 * Mode reports SinglePlayer only when hooks are installed, the lifecycle is idle and the current
 * OwnerProof and contract both check out, and Execute admits effect requests only in that mode,
 * under EffectGate.
 */
using System;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace Lanrenix.Universim {
	[BepInPlugin("lanrenix.universim.singleplayer","Lanrenix Universim Singleplayer","0.1.1"),BepInProcess("The Universim.exe")]
	public sealed class Plugin : BaseUnityPlugin {
		internal static EngineBridge Bridge;
		internal static readonly object EffectGate=new object();
		/// <summary>
		/// Managed thread id of the thread Awake ran on.
		/// </summary>
		internal static int GameThread;
		internal static bool Installed;
		/// <summary>
		/// attempted is set before installing and on failure, so installation is tried at most once
		/// per process; identityChecked stops NativeContract.Verify from repeating while waiting
		/// for the menu.
		/// </summary>
		static bool attempted,identityChecked;
		static Plugin instance;
		Harmony harmony;
		void Awake(){instance=this;GameThread=Thread.CurrentThread.ManagedThreadId;Bridge=new EngineBridge("universim",Execute,Stop,Mode,null,true,EffectGate,null,null);Log("Waiting for native Universim menu readiness; zero capabilities.");}
		/// <summary>
		/// Returns without marking an attempt until both the scene static and the PropertiesInfo
		/// singleton exist.
		/// </summary>
		void Update(){if(!Lifecycle.ThreadOK||attempted)return;try{if(!identityChecked){NativeContract.Verify();identityChecked=true;}if(Raw.Static(67113006)==null||Raw.Singleton("Game.PropertiesInfo")==null)return;
			// The contract is checked before patching and again after Seal, so the message tells
			// foreign patches apart from changed hook registration.
			attempted=true;if(!NativeContract.Intact())throw new InvalidOperationException("Foreign patch before install. "+NativeContract.Mismatch);harmony=new Harmony("lanrenix.universim.singleplayer");Lifecycle.Install(harmony);Effects.Install(harmony);NativeContract.Seal();if(!NativeContract.Intact())throw new InvalidOperationException("Hook registration changed. "+NativeContract.Mismatch);Installed=true;NativeContract.Failure="";Log("Hooks initialized once; waiting for kausally completed Core planet.");
		}catch(Exception exception){attempted=true;Installed=false;NativeContract.Failure=exception.GetType().Name+": "+exception.Message;Retire();try{harmony?.UnpatchSelf();}catch(Exception e){NativeContract.Failure+="; cleanup="+e.GetType().Name;}Log("Terminal initialization failure; no retry: "+NativeContract.Failure);}}
		internal static void Log(string message){try{instance?.Logger.LogInfo(message);}catch{}}
		internal static void Stop(){lock(EffectGate)Effects.Clear();}
		/// <summary>
		/// With a bridge, Stop is passed to SuspendUntilReady; without one it runs at once.
		/// </summary>
		internal static void Retire(){if(Bridge!=null)Bridge.SuspendUntilReady(Stop);else Stop();}
		/// <summary>
		/// Loading until hooks are installed on a valid thread with an idle lifecycle and a proof;
		/// an exception during the check yields Unknown.
		/// </summary>
		internal static PlayMode Mode(){if(!Installed||!Lifecycle.ThreadOK||!Lifecycle.Idle||Lifecycle.World==null)return PlayMode.Loading;try{return Lifecycle.World.Current()&&NativeContract.Intact()?PlayMode.SinglePlayer:PlayMode.Unknown;}catch{return PlayMode.Unknown;}}
		internal static Reply Execute(Request request) {
			if(request.Type=="stop"){Stop();return Snapshot();}
			if(request.Type=="hello"||request.Type=="read")return Snapshot();
			if(request.Type!="toggle"&&request.Type!="action")throw new ArgumentException("Unknown Universim request");
			// EffectGate is held across the mode check, admission check and effect, so Stop cannot
			// clear effects mid-request; result stays 0 for toggles.
			lock(EffectGate){OwnerProof owner=Lifecycle.World;if(owner==null||Mode()!=PlayMode.SinglePlayer||!Bridge.IsAdmissionCurrent(request.AcceptedTicket))throw new InvalidOperationException("Fresh current solo admission required");double result=0;if(request.Type=="action")result=Effects.AddGodPoints(request,owner);else Effects.Select(request,owner);Reply reply=Snapshot();reply.Result=result;return reply;}
		}
		/// <summary>
		/// Capabilities and Active are empty until installed; the first capability's value is
		/// filled from the faith field only while the proof is current.
		/// </summary>
		internal static Reply Snapshot(){Reply reply=new Reply{Version="0.1.1",Capabilities=Installed?Effects.Ids:new string[0],Active=Installed?Effects.Active():new string[0]};OwnerProof owner=Lifecycle.World;if(owner!=null&&owner.Current())reply.Values[Effects.Ids[0]]=Raw.Float(owner.Faith,Effects.FaithValue);return reply;}
		void OnDestroy(){Installed=false;Lifecycle.Retire(true);Bridge?.Dispose();Bridge=null;Stop();try{harmony?.UnpatchSelf();}catch{}}
	}
}
