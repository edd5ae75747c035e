using System;
using System.Threading;
using BepInEx;
using Game;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.SeriesMakers;

/// <summary>
/// The start: verifies the game, installs the lifecycle hooks under NativeContract.Id and opens the
/// guarded bridge, whose admission stays closed until Lifecycle.Ready proves a clean world.
/// </summary>
[BepInPlugin(NativeContract.Id,"Lanrenix Series Makers Singleplayer",Version),BepInProcess("SeriesMakers.exe")]
public sealed class Plugin:BaseUnityPlugin{
 internal const string Version="0.1.0";
 internal static readonly object EffectGate=new();
 internal static EngineBridge Bridge; internal static int GameThread; internal static GameManager Manager;
 private static Plugin instance; private static Harmony harmony;
 internal static bool OnThread=>Thread.CurrentThread.ManagedThreadId==GameThread;
 /// <summary>
 /// Any failure closes what was opened and is logged; there is no retry.
 /// </summary>
 private void Awake(){ instance=this; GameThread=Thread.CurrentThread.ManagedThreadId; try{ NativeContract.Verify(); harmony=new Harmony(NativeContract.Id); LifecycleHooks.Install(harmony); if(!NativeContract.Intact())throw new InvalidOperationException("Patch state differs after install."); Bridge=new EngineBridge("seriesmakers",Execute,Stop,Mode,Diagnostic,true,EffectGate); Diagnostic("Hooks installed; admission waits for a proven world."); }catch(Exception e){ Close(); Logger.LogError("Series Makers disabled: "+e.Message); } }
 /// <summary>
 /// From the manager's update postfix: the manager is the one World reads, Ready may prove it, then
 /// the bridge serves. A patch state that no longer matches closes the plugin.
 /// </summary>
 internal static void NativeUpdate(GameManager manager){ if(Bridge==null||!OnThread)return; Manager=manager; Lifecycle.Ready(); if(!NativeContract.Intact()){Close();Diagnostic("Series Makers disabled: patch state changed.");return;} Bridge.Pump(); }
 /// <summary>
 /// SinglePlayer only while no run is open and the proven world is still the current one.
 /// </summary>
 internal static PlayMode Mode(){ if(!OnThread||!NativeContract.Intact())return PlayMode.Unknown; var proof=Lifecycle.Proof; if(!Lifecycle.Idle)return PlayMode.Loading; var w=World.Take(true); return w!=null&&w.Same(proof)&&proof.Roots.Current()?PlayMode.SinglePlayer:PlayMode.Loading; }
 /// <summary>
 /// The folder has no effects: hello and read answer with no capabilities, anything else is refused.
 /// </summary>
 internal static Reply Execute(Request request){ if(request.Type=="hello"||request.Type=="read")return new Reply{Version=Version}; throw new ArgumentException("Unknown Series Makers request: "+request.Type); }
 private static void Stop(){}
 private static void Diagnostic(string line){ try{ instance?.Logger.LogInfo(line); }catch{} }
 private static void Close(){ var b=Bridge; Bridge=null; b?.Dispose(); try{ harmony?.UnpatchSelf(); }catch{} harmony=null; Lifecycle.Retire(true); }
 private void OnDestroy()=>Close();
}
