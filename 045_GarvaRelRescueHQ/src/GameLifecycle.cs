/*
 * Follows one game-load attempt at a time as an Intent, driven by Harmony hooks on the application
 * layer. The outer hook begins an Intent. The factory hook accepts it only for one expected action
 * delegate of the same game, then wraps both that action and the returned coroutine. While the
 * wrapped action runs, PublishPost records the newly published simulation as the candidate. The
 * Intent counts as Completed only if its coroutine runs to the end after the action succeeded and
 * the candidate differs from the old simulation. Saves, destroys, boundary calls and ticker
 * shutdown all retire plugin state. Shared fields change under Gate, while outer, executing and
 * TickScope are per thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EMT.Application;
using EMT.Core;
using HarmonyLib;

namespace GarvaRel.RescueHQ {
internal static class Lifecycle{
/// <summary>
/// Valid starts true and is only ever set to false, so an invalidated Intent stays invalid.
/// </summary>
internal sealed class Intent{internal long Serial;internal Game Game;internal SimulationTicker Ticker;internal object OldRoot,Candidate,SourceDefinitions,CandidateDefinitions,Scenario;internal bool Factory,Invoked,ActionOK,Completed,Valid=true;}
internal static Intent Current;
static long serial;
internal static int OpenCoroutines,OpenSaves;
[ThreadStatic]static Intent outer,executing;
[ThreadStatic]internal static SimulationTicker TickScope;
static readonly object OrphanGate=new object();
static Plugin P=>Plugin.Current;
/// <summary>
/// Uses the plugin's EffectGate when a plugin exists so these hooks and Effects share one lock;
/// otherwise it uses a private object.
/// </summary>
static object Gate=>P!=null?P.EffectGate:OrphanGate;
/// <summary>
/// Invalidates the previous Intent and records the game's current simulation as OldRoot so that a
/// later publish can be told apart from it.
/// </summary>
internal static Intent Begin(Game game){lock(Gate){Retire(false);var e=new Intent{Serial=++serial,Game=game,OldRoot=Raw.Get(game,"__simulation")};Current=e;return e;}}
/// <summary>
/// preserve=true leaves Current valid; the plugin is retired in both cases.
/// </summary>
internal static void Retire(bool preserve){if(!preserve&&Current!=null)Current.Valid=false;P?.Retire();}
/// <summary>
/// True only on the thread that is inside the wrapped action of the current, still valid Intent.
/// </summary>
static bool Executing()=>executing!=null&&object.ReferenceEquals(executing,Current)&&executing.Valid;
internal static void OuterPrefix(Game __instance,out OuterScope __state){__state=new OuterScope{Previous=outer,Intent=Begin(__instance)};outer=__state.Intent;}
/// <summary>
/// Restores the enclosing outer Intent for nested calls, and invalidates this one if the call threw
/// or the factory never accepted it.
/// </summary>
internal static Exception OuterFinal(Exception __exception,OuterScope __state){lock(Gate){outer=__state.Previous;if(__exception!=null||!__state.Intent.Factory)__state.Intent.Valid=false;}return __exception;}
/// <summary>
/// If any check fails, plugin state is retired and null is stored, which makes the postfix and
/// finalizer do nothing.
/// </summary>
internal static void FactoryPrefix(Game __instance,ref Action action,out Intent __state){lock(Gate){__state=outer;var n=__state;if(n==null||n!=Current||!n.Valid||n.Factory||!ReferenceEquals(n.Game,__instance)||action==null||action.Method.Module.Assembly!=NativeContract.Application||(action.Method.MetadataToken!=0x60002E6&&action.Method.MetadataToken!=0x60002E8)||Raw.Get(action.Target,"<>4__this")!=__instance){Retire(false);__state=null;return;}n.Factory=true;OpenCoroutines++;action=WrapAction(action,n);}}
/// <summary>
/// A second invocation, or a run after the Intent was replaced, invalidates it; executing is
/// restored in finally even if the action throws.
/// </summary>
internal static Action WrapAction(Action original,Intent n)=>delegate{var previous=executing;lock(Gate){if(n!=Current||!n.Valid||n.Invoked){n.Valid=false;Retire(false);}n.Invoked=true;executing=n;}bool ok=false;try{original();ok=true;}finally{lock(Gate){n.ActionOK=ok;if(!ok)n.Valid=false;executing=previous;}}};
internal static void FactoryPost(ref IEnumerator __result,Intent __state){if(__state==null)return;if(__result==null)End(__state,false);else __result=new Enumerator(__result,__state);}
internal static Exception FactoryFinal(Exception __exception,Intent __state){if(__exception!=null&&__state!=null)End(__state,false);return __exception;}
/// <summary>
/// The open-coroutine count never drops below zero, and an Intent that misses any completion
/// condition is invalidated.
/// </summary>
internal static void End(Intent n,bool terminal){lock(Gate){if(OpenCoroutines>0)OpenCoroutines--;n.Completed=terminal&&n.Valid&&n.Invoked&&n.ActionOK&&n==Current&&n.Candidate!=null&&n.Candidate!=n.OldRoot;if(!n.Completed)n.Valid=false;}}
internal static void Boundary(Game __instance){lock(Gate){Retire(Executing()&&ReferenceEquals(executing.Game,__instance));}}
internal static void PublishPrefix(Game __instance)=>Boundary(__instance);
/// <summary>
/// A second, different candidate during the same Intent retires everything instead of replacing the
/// first.
/// </summary>
internal static void PublishPost(Game __instance){lock(Gate){if(!Executing()||!ReferenceEquals(executing.Game,__instance))return;var candidate=Raw.Get(__instance,"__simulation");if(candidate==null||candidate==executing.OldRoot)return;if(executing.Candidate!=null&&executing.Candidate!=candidate){Retire(false);return;}executing.Candidate=candidate;executing.SourceDefinitions=Raw.Get(__instance,"<Definitions>k__BackingField");executing.CandidateDefinitions=Raw.Get(candidate,"<Definitions>k__BackingField");executing.Scenario=Raw.Get(candidate,"<Scenario>k__BackingField");}}
internal static void SavePrefix(out bool __state){lock(Gate){Retire(true);OpenSaves++;__state=true;}}
internal static Exception SaveFinal(Exception __exception,bool __state){if(__state)lock(Gate)if(OpenSaves>0)OpenSaves--;return __exception;}
internal static void DestroyPrefix(){lock(Gate)Retire(false);}
/// <summary>
/// Keeps the Intent only when the ticker being disabled belongs to its game and to its old
/// simulation.
/// </summary>
internal static void TickerDisabled(SimulationTicker __instance){lock(Gate){var n=Current;Retire(n!=null&&n.Valid&&!n.Completed&&n.Factory&&ReferenceEquals(Raw.Get(__instance,"game"),n.Game)&&ReferenceEquals(Raw.Get(__instance,"simulation"),n.OldRoot));}}
internal static void TickerPrefix(SimulationTicker __instance,out SimulationTicker __state){__state=TickScope;TickScope=__instance;P?.OnTicker(__instance);}
internal static Exception TickerFinal(Exception __exception,SimulationTicker __state){TickScope=__state;return __exception;}
internal static void Install(Harmony h){foreach(var m in new[]{0x60002BC,0x60002BD})NativeContract.Patch(h,NativeContract.Method("EMT.Application.dll",m),typeof(Lifecycle),nameof(OuterPrefix),null,null,nameof(OuterFinal));NativeContract.Patch(h,NativeContract.Method("EMT.Application.dll",0x60002B9),typeof(Lifecycle),nameof(FactoryPrefix),nameof(FactoryPost),null,nameof(FactoryFinal));NativeContract.Patch(h,NativeContract.Method("EMT.Application.dll",0x600029E),typeof(Lifecycle),nameof(PublishPrefix),nameof(PublishPost),null,null);foreach(var m in new[]{0x60002B8,0x60002AF,0x60002AB})NativeContract.Patch(h,NativeContract.Method("EMT.Application.dll",m),typeof(Lifecycle),nameof(Boundary),null,null,null);foreach(var m in new[]{Tuple.Create("EMT.Application.dll",0x60002BE),Tuple.Create("EMT.Application.dll",0x60000D8)})NativeContract.Patch(h,NativeContract.Method(m.Item1,m.Item2),typeof(Lifecycle),nameof(SavePrefix),null,null,nameof(SaveFinal));foreach(var m in new[]{0x60002C2,0x60002C6})NativeContract.Patch(h,NativeContract.Method("EMT.Application.dll",m),typeof(Lifecycle),nameof(DestroyPrefix),null,null,null);NativeContract.Patch(h,NativeContract.Method("EMT.Application.dll",0x6000268),typeof(Lifecycle),nameof(TickerDisabled),null,null,null);NativeContract.Patch(h,NativeContract.Method("EMT.Application.dll",0x600026C),typeof(Lifecycle),nameof(TickerPrefix),null,null,nameof(TickerFinal));}
internal sealed class OuterScope{internal Intent Intent,Previous;}
/// <summary>
/// Close runs once, so End is called once. After MoveNext returns false, a later Dispose does not
/// undo completion, while disposing early or an exception ends the Intent as failed.
/// </summary>
internal sealed class Enumerator:IEnumerator,IDisposable{readonly IEnumerator original;readonly Intent intent;bool closed;internal Enumerator(IEnumerator e,Intent n){original=e;intent=n;}public object Current=>original.Current;void Close(bool terminal){if(!closed){closed=true;End(intent,terminal);}}public bool MoveNext(){try{var b=original.MoveNext();if(!b)Close(true);return b;}catch{Close(false);throw;}}public void Reset()=>throw new NotSupportedException();public void Dispose(){try{(original as IDisposable)?.Dispose();}finally{Close(false);}}}
}}
