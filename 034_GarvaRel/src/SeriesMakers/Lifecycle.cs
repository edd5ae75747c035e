/*
 * Tracks GameManager's new-game, load and save operations through Harmony hooks and sets Proof
 * only after a new or load operation finished cleanly and nothing has invalidated it since. Begin
 * opens a Scope. The hooks and Trampoline mark it Failed on errors, on the wrong thread or on a
 * stale intent. Close promotes a successful scope's world to candidate, and Ready later turns
 * candidate into Proof. The intent counter works as an epoch: Retire with invalidate bumps it, so
 * no scope started earlier can still succeed. Shared state is changed under Plugin.EffectGate.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Game;
using GarvaRel.Access;
using GarvaRel.Modules;
using Newtonsoft.Json;

namespace GarvaRel.SeriesMakers;
static class Lifecycle {
 /// <summary>
 /// Proof is the world confirmed ready; candidate is the world from the last successful new or load
 /// that is waiting for Ready.
 /// </summary>
 internal static World Proof; private static World candidate;
 /// <summary>
 /// busy counts open scopes. activeIntent is the latest non-save scope, the only one allowed to
 /// produce a candidate.
 /// </summary>
 private static long intent; private static int busy; private static Scope activeIntent;
 /// <summary>
 /// Per thread, this is the scope currently running game code; Early, Bad and LoadedCall read it.
 /// </summary>
 [ThreadStatic] internal static Scope Executing;
 internal static bool Idle=>busy==0 && Proof!=null;
 /// <summary>
 /// A scope started while another is open, or started off the game thread, is Failed from the
 /// start. Saves clear Proof but keep intent and candidate, while new and load invalidate both.
 /// </summary>
 internal static Scope Begin(string kind,GameManager manager){ lock(Plugin.EffectGate){ bool again=busy!=0; Retire(kind!="save"); var s=new Scope{Kind=kind,Manager=manager,Intent=intent,Failed=again || Thread.CurrentThread.ManagedThreadId!=Plugin.GameThread}; busy++; if(kind!="save")activeIntent=s; return s;}}
 internal static void Retire(bool invalidate){ lock(Plugin.EffectGate){ Proof=null; if(invalidate){intent++;candidate=null; if(activeIntent!=null)activeIntent.Failed=true; activeIntent=null;} if(Plugin.Bridge!=null)Plugin.Bridge.SuspendUntilReady(null);}}
 /// <summary>
 /// The current intent survives only when the call comes from inside the active new or load scope
 /// and targets that scope's manager or the GameData instance; any other call invalidates
 /// everything.
 /// </summary>
 internal static void Early(object target){ lock(Plugin.EffectGate){ var e=Executing; bool keep=e!=null && !e.Closed && !e.Failed && (e.Kind=="new"||e.Kind=="load") && e==activeIntent && e.Intent==intent && (target==e.Manager||target==Raw.Static(typeof(GameData),"<Instance>k__BackingField")); Retire(!keep); }}
 internal static void Bad(){ lock(Plugin.EffectGate) if(Executing!=null)Executing.Failed=true; }
 /// <summary>
 /// The delegate is checked before it runs but is invoked either way; the result only decides
 /// whether the scope records the header. A second call, or one made after the intent moved, fails
 /// the scope.
 /// </summary>
 internal static void LoadedCall(GameManager.DataDelegates.LoadedSaveGame call,SaveGames.SaveGame header){ var s=Executing; bool ok=s!=null&&s.Kind=="load"&&!s.Failed&&!s.Closed&&ReferenceEquals(call.Target,Raw.Get(s.Manager,"<SaveGames>k__BackingField"))&&call.GetInvocationList().Length==1&&NativeContract.Same(call.Method,NativeContract.Method(100666795)); call(header); lock(Plugin.EffectGate){ if(!ok||s.Loaded||s!=activeIntent||s.Intent!=intent||!NativeContract.Intact()){if(s!=null)s.Failed=true;} else {s.Loaded=true;s.Header=header;}} }
 /// <summary>
 /// Closing twice is a no-op, and saves only decrement busy. A failed or superseded scope just
 /// releases activeIntent.
 /// </summary>
 internal static void Close(Scope s,bool normal){ if(s==null)return; lock(Plugin.EffectGate){ if(s.Closed)return; s.Closed=true; busy--; if(s.Kind=="save")return; if(!normal||s.Failed||s.Intent!=intent||s!=activeIntent){if(s==activeIntent)activeIntent=null;return;}
   // A load needs its iterator's progress finished without error, and the world's current save
   // must be the exact header LoadedCall recorded. A new game needs the Success flag set by
   // NewPost.
   var w=World.Take(false); if(w==null||w.Manager!=s.Manager)return; if(s.Kind=="load"){var p=Raw.Get(s.Iterator,"<progress>__0") as AsyncProgress; if(!s.Loaded||p==null||(bool)Raw.Get(p,"<HasError>k__BackingField")||!(bool)Raw.Get(p,"<IsFinished>k__BackingField")||!ReferenceEquals(Raw.Get(w.Saves,"<Current>k__BackingField"),s.Header))return;} else if(!s.Success)return; candidate=w;s.Candidate=w;activeIntent=null;
 }}
 /// <summary>
 /// If the iterator's runtime type is not the declaring type of the verified method for that token,
 /// the scope fails but the iterator is still wrapped and run.
 /// </summary>
 internal static IEnumerator Wrap(IEnumerator original,Scope s){ if(original==null){s.Failed=true;Close(s,false);return null;} int token=s.Kind=="load"?100668522:100668528; if(original.GetType()!=NativeContract.Method(token).DeclaringType)s.Failed=true; s.Iterator=original; return new Trampoline(original,s); }
 /// <summary>
 /// Bridge, candidate, epoch and busy are read again after World.Take and the checks, and Proof is set
 /// only if none of them changed. A failed TryMarkReady reverts Proof to null.
 /// </summary>
 internal static void Ready(){ lock(Plugin.EffectGate){ var b=Plugin.Bridge;var w=candidate; if(busy!=0||w==null||b==null)return; var epoch=b.AdmissionEpoch; var current=World.Take(true); if(current==null||!current.Same(w)||!w.Roots.Current()||!NativeContract.Intact())return; if(!ReferenceEquals(b,Plugin.Bridge)||!ReferenceEquals(w,candidate)||epoch!=b.AdmissionEpoch||busy!=0)return; Proof=current; if(!b.AdmissionReady && !b.TryMarkReady(epoch))Proof=null;}}
 /// <summary>
 /// Runs each step of the game's iterator with Executing set to this scope. Finishing normally
 /// closes the scope as a success; an exception, a re-entrant MoveNext or Dispose closes it as a
 /// failure.
 /// </summary>
 private sealed class Trampoline:IEnumerator,IDisposable { private readonly IEnumerator original;private readonly Scope scope;private bool moving,done; internal Trampoline(IEnumerator o,Scope s){original=o;scope=s;}
   /// <summary>
   /// Executing is restored in finally so that an enclosing scope on the same thread sees itself
   /// again. A step on another thread, or after the intent moved, fails the scope but still
   /// advances the game.
   /// </summary>
   public object Current{get{try{return original.Current;}catch{scope.Failed=true;Close(scope,false);throw;}}} public bool MoveNext(){ if(done)return false; if(moving){scope.Failed=true;throw new InvalidOperationException("Nested MoveNext on same instance");} moving=true;var prior=Executing; Executing=scope; try{if(Thread.CurrentThread.ManagedThreadId!=Plugin.GameThread||scope.Intent!=intent)scope.Failed=true; bool more=original.MoveNext(); if(!more){done=true;Close(scope,true);} return more;}catch{scope.Failed=true;done=true;Close(scope,false);throw;}finally{Executing=prior;moving=false;}}
   /// <summary>
   /// Dispose always closes with failure. After a normal finish MoveNext has already closed the
   /// scope, so this Close returns at once.
   /// </summary>
   public void Reset()=>throw new NotSupportedException(); public void Dispose(){var prior=Executing;Executing=scope;try{if(original is IDisposable d)d.Dispose();}finally{scope.Failed=true;done=true;Close(scope,false);Executing=prior;}}
 }
 /// <summary>
 /// Previous restores Executing after a new-game call; Candidate records the world this scope
 /// promoted.
 /// </summary>
 internal sealed class Scope { internal long Intent;internal string Kind;internal GameManager Manager;internal IEnumerator Iterator;internal bool Closed,Failed,Loaded,Success;internal SaveGames.SaveGame Header;internal World Candidate;internal Scope Previous;}
}
/// <summary>
/// Installs the patches that drive Lifecycle, resolving each target through NativeContract.Method
/// so only hash-verified bodies are patched.
/// </summary>
static class LifecycleHooks {
 internal static void Install(Harmony h){ NativeContract.Patch(h,NativeContract.Method(100666844),prefix:"NewPrefix",postfix:"NewPost",transpiler:"NewTransform",finalizer:"NewFinal"); NativeContract.Patch(h,NativeContract.Method(100666845),prefix:"LoadPrefix",postfix:"IteratorPost",finalizer:"FactoryFinal"); NativeContract.Patch(h,NativeContract.Method(100666846),prefix:"SavePrefix",postfix:"IteratorPost",finalizer:"FactoryFinal"); NativeContract.Patch(h,NativeContract.Method(100668522),transpiler:"LoadTransform"); NativeContract.Patch(h,NativeContract.Method(100666851),prefix:"Early"); NativeContract.Patch(h,NativeContract.Method(100666835),prefix:"Early"); var cleanup=typeof(GameData).GetMethod("Cleanup",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance); NativeContract.Patch(h,cleanup,prefix:"Early"); NativeContract.Patch(h,NativeContract.Method(100666836),postfix:"UpdatePost"); }
 private static void UpdatePost(GameManager __instance)=>Plugin.NativeUpdate(__instance);
 private static void Early(object __instance)=>Lifecycle.Early(__instance);
 /// <summary>
 /// The new-game call runs synchronously, so the prefix sets Executing directly and NewFinal
 /// restores Previous.
 /// </summary>
 private static void NewPrefix(GameManager __instance,out Lifecycle.Scope __state){__state=Lifecycle.Begin("new",__instance);__state.Iterator=null;__state.Success=false;__state.Previous=Lifecycle.Executing;Lifecycle.Executing=__state;}
 private static void NewPost(Lifecycle.Scope __state){if(__state!=null&&!__state.Failed)__state.Success=true;}
 /// <summary>
 /// Returns the exception unchanged so the game still sees it; Close gets normal=false whenever one
 /// occurred.
 /// </summary>
 private static Exception NewFinal(Lifecycle.Scope __state,Exception __exception){try{if(__exception!=null&&__state!=null)__state.Failed=true;Lifecycle.Close(__state,__exception==null);}finally{Lifecycle.Executing=__state==null?null:__state.Previous;}return __exception;}
 private static void LoadPrefix(GameManager __instance,out Lifecycle.Scope __state)=>__state=Lifecycle.Begin("load",__instance);
 private static void SavePrefix(GameManager __instance,out Lifecycle.Scope __state)=>__state=Lifecycle.Begin("save",__instance);
 /// <summary>
 /// Load and save return iterators, so wrapping the result lets the scope close when iteration ends
 /// rather than when the factory returns.
 /// </summary>
 private static void IteratorPost(ref IEnumerator __result,Lifecycle.Scope __state)=>__result=Lifecycle.Wrap(__result,__state);
 /// <summary>
 /// The factory closes the scope only on an exception; otherwise the Trampoline closes it.
 /// </summary>
 private static Exception FactoryFinal(Lifecycle.Scope __state,Exception __exception){if(__exception!=null){if(__state!=null)__state.Failed=true;Lifecycle.Close(__state,false);}return __exception;}
 internal static System.Collections.Generic.IEnumerable<CodeInstruction> LoadTransform(System.Collections.Generic.IEnumerable<CodeInstruction> input)=>Transform(input,true);
 internal static System.Collections.Generic.IEnumerable<CodeInstruction> NewTransform(System.Collections.Generic.IEnumerable<CodeInstruction> input)=>Transform(input,false);
 /// <summary>
 /// A call to Bad is inserted before each Tools.LogError and takes over its labels and exception
 /// blocks, so branches and handlers reach the inserted call first. In load, the LoadedSaveGame
 /// Invoke is redirected to LoadedCall. Exact counts are required (two errors and one invoke for
 /// load, one error for new), otherwise patching throws.
 /// </summary>
 private static System.Collections.Generic.IEnumerable<CodeInstruction> Transform(System.Collections.Generic.IEnumerable<CodeInstruction> input,bool load){var output=new System.Collections.Generic.List<CodeInstruction>();int errors=0,loaded=0;foreach(var i in input){var m=i.operand as MethodBase;if(m!=null&&m.DeclaringType==typeof(Tools)&&m.Name=="LogError"){var c=new CodeInstruction(System.Reflection.Emit.OpCodes.Call,typeof(Lifecycle).GetMethod("Bad",BindingFlags.Static|BindingFlags.NonPublic));c.labels.AddRange(i.labels);i.labels.Clear();c.blocks.AddRange(i.blocks);i.blocks.Clear();output.Add(c);errors++;}if(load&&m!=null&&m.DeclaringType==typeof(GameManager.DataDelegates.LoadedSaveGame)&&m.Name=="Invoke"){i.opcode=System.Reflection.Emit.OpCodes.Call;i.operand=typeof(Lifecycle).GetMethod("LoadedCall",BindingFlags.Static|BindingFlags.NonPublic);loaded++;}output.Add(i);}if(errors!=(load?2:1)||loaded!=(load?1:0))throw new InvalidOperationException("Exact load/new caught-error/loaded IL anchors differ.");return output;}
}
