/*
 * Hooks a fixed set of game methods with a Harmony prefix, postfix, transpiler and finalizer, so
 * that each call is followed as a Scope that Source keeps on a stack. The prefix opens the Scope
 * through Source.Enter and, depending on the method id and the parent Scope, attaches it to a
 * Wave, creates one or drops it. Postfixes record normal return and capture the returned iterator.
 * The finalizer closes the Scope through Source.Leave and may call Pump or BusyPump. The
 * transpiler swaps stream calls at fixed IL offsets for Streams helpers and inserts Mark calls
 * that flag the current Scope.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace GarvaRel.SpaceStationAlpha {
 internal static class Hooks {
  /// <summary>
  /// Iterators maps an object returned by id 762 to its Wave, and id 1090 looks its instance up
  /// here; Holders maps an instance accepted at id 740 to its Wave, and id 739 reads it back.
  /// </summary>
  private static readonly Dictionary<object,Wave> Iterators=new Dictionary<object,Wave>(), Holders=new Dictionary<object,Wave>();
  internal static Source Source; internal static Action<Scope> Pump, BusyPump;
  private static HarmonyMethod H(string name){ return new HarmonyMethod(typeof(Hooks).GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic)); }
  internal static void Install(Harmony h){
   var ids=new int[]{1090,762,761,739,740,759,757,760,477,581,555};
   // The postfix is chosen by return type (void gives Post, bool gives BoolPost, anything else
   // ObjectPost), so the __result parameter fits the patched method.
   foreach(var id in ids){ var o=Bindings.Get("Assembly-CSharp.dll",id); string k=((MethodInfo)o).ReturnType==typeof(void)?"Post":((MethodInfo)o).ReturnType==typeof(bool)?"BoolPost":"ObjectPost";
    Bindings.Allowed.Add(o,new MethodInfo[]{H("Prefix").method,H(k).method,H("Transform").method,H("Final").method});
    h.Patch(o,H("Prefix"),H(k),H("Transform"),H("Final"),null); }
  }
  private static void Prefix(MethodBase __originalMethod,object __instance,object[] __args,out Scope __state){
   // Off Source's thread the active Wave is retired and __state stays null, so Post, BoolPost,
   // ObjectPost and Final all do nothing for this call.
   __state=null; if(Source==null) return; if(!Source.OnThread){Source.Retire(Source.Active);return;} int id=Bindings.Specs[__originalMethod].Id; __state=Source.Enter(id,__instance); var s=__state;
   if(id==477 && Source.Active!=null && Source.Active.Live && !Raw.Same(__instance,Source.Active.Gm)) Source.Retire(Source.Active);
   // For id 1090 the Wave comes from Iterators, but a different Wave on the parent Scope takes
   // precedence.
   if(id==1090){ Wave w; s.Wave=Iterators.TryGetValue(__instance,out w)?w:null; if(s.Parent!=null&&s.Parent.Wave!=null&&!Raw.Same(s.Wave,s.Parent.Wave))s.Wave=s.Parent.Wave; }
   else if(id==757||id==760){ object gm=Raw.Field(__instance,"gm"); if(!(s.Parent!=null&&s.Parent.Wave!=null&&!Raw.Same(s.Parent.Wave,Source.Active))&&Source.Host(gm,false)) Source.Birth(s,gm,__instance,id==760?(string)__args[0]:null,id==757); else s.Wave=null; } 
   else if(id==740){ Wave w=s.Parent!=null&&s.Parent.Id==760?s.Parent.Wave:null; if(w!=null&&!w.Bad&&w.Holder==null&&(string)__args[0]==w.Path){w.Holder=__instance;Holders[__instance]=w;Source.Parent(s,w);} else s.Wave=null; }
   else if(id==739){ Wave w; if(s.Parent!=null&&s.Parent.Id==477&&Holders.TryGetValue(__instance,out w)&&Raw.Same(w,Source.Active)&&!w.Bad&&!w.New&&(string)Raw.Field(__instance,"saveName")==w.Path){w.Gm=s.Parent.Owner;Source.Parent(s.Parent,w);Source.Parent(s,w);} else s.Wave=null; }
   else if(id==761||id==762){ Wave w=s.Parent==null?null:s.Parent.Wave; bool src=s.Parent!=null&&(s.Parent.Id==757||s.Parent.Id==739||s.Parent.Id==761); if(w==null||!src||w.Bad||!Raw.Same(w,Source.Active)||(w.New&&!w.TemplateClosed))s.Wave=null; else { string path=(string)__args[0]; object gm=Raw.Field(__instance,"gm"); if(gm==null&&(s.Parent.Id==739||(s.Parent.Id==761&&Raw.Same(__instance,w.Loader)&&Raw.Same(s.Parent.Owner,__instance))))gm=w.Gm; if(!Raw.Same(gm,w.Gm)||w.Path!=null&&w.Path!=path)s.Wave=null; else {w.Path=path;w.Loader=__instance;Source.Parent(s,w);} } }
   else if(id==759){ s.Wave=null; if(s.Parent!=null&&s.Parent.Wave!=null&&!Raw.Same(s.Parent.Wave,Source.Active))return; Source.BeginSave(s,__instance,(string)__args[0]); }
  }
  /// <summary>
  /// Harmony runs postfixes only when the original returns without throwing, so Normal stays false
  /// on an exceptional exit.
  /// </summary>
  private static void Post(Scope __state){ if(__state!=null)__state.Normal=true; }
  /// <summary>
  /// The first object returned by id 762 becomes the Wave's iterator only if its "&lt;&gt;f__this"
  /// field is the Wave's Loader and its "filename" equals Path; a second iterator or any mismatch
  /// retires the Wave.
  /// </summary>
  private static void ObjectPost(object __result,Scope __state){ Post(__state); var s=__state; if(s==null||s.Id!=762||s.Wave==null||__result==null)return; var w=s.Wave; if(w.Iterator!=null||!Raw.Same(Raw.Field(__result,"<>f__this"),w.Loader)||(string)Raw.Field(__result,"filename")!=w.Path){Source.Retire(w);return;} w.Iterator=__result;Iterators[__result]=w; }
  /// <summary>
  /// A false result from a Scope flagged Terminal by Mark(1), whose owner is the Wave's iterator,
  /// marks the Wave itself Terminal.
  /// </summary>
  private static void BoolPost(bool __result,Scope __state){ Post(__state); if(__state!=null&&__state.Terminal&&!__result&&__state.Wave!=null&&Raw.Same(__state.Owner,__state.Wave.Iterator))__state.Wave.Terminal=true; }
  /// <summary>
  /// The exception is returned unchanged, so it still propagates. Any failure in Leave or in the
  /// pumps is swallowed and retires the Scope's Wave instead.
  /// </summary>
  private static Exception Final(Exception __exception,Scope __state){ if(__state==null)return __exception; try{ if(Source.Leave(__state,__exception)&&Pump!=null) Pump(__state); else if(__state.Id==555&&__state.Outer&&__state.Full&&__state.Normal&&Source.Stack.Count==0&&BusyPump!=null) BusyPump(__state); }catch{Source.Retire(__state.Wave);} return __exception; }
  /// <summary>
  /// Flags the innermost open Scope: kind 1 sets Terminal, 2 counts Misc only on the Wave's
  /// iterator, 3 sets Full, 4 sets Caught.
  /// </summary>
  internal static void Mark(int kind){ if(Source==null||!Source.OnThread||Source.Stack.Count==0)return; var s=Source.Stack[Source.Stack.Count-1]; if(kind==1)s.Terminal=true; else if(kind==2&&s.Wave!=null&&Raw.Same(s.Owner,s.Wave.Iterator))s.Wave.Misc++; else if(kind==3)s.Full=true; else if(kind==4)s.Caught=true; }
  private static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> input,MethodBase __originalMethod){
   // code and spec.Offsets are read by the same index, so offsets name positions in the original
   // IL.
   var code=Bindings.View(input,__originalMethod); var spec=Bindings.Specs[__originalMethod]; int hits=0;
   for(int index=0;index<code.Count;index++){ var ins=code[index]; int off=spec.Offsets[index]; string helper=null;
    if(spec.Id==1090&&(off==0xBC||off==0x11D))helper="OpenReader"; else if(spec.Id==1090&&(off==0x104||off==0x44E1))helper="ReadLine";
    else if(spec.Id==757&&off==0x65||spec.Id==759&&off==0x14)helper="OpenWriter"; else if(spec.Id==757&&off==0x1E2||spec.Id==759&&off==0x2B42)helper="CloseWriter";
    // A call at an anchor must target StreamReader or StreamWriter or patching stops. It becomes a
    // static call with the stack unchanged, so the helper receives the receiver and the arguments.
    if(helper!=null){ var method=ins.operand as MethodBase; if(method==null||method.DeclaringType!=(helper=="OpenReader"||helper=="ReadLine"?typeof(System.IO.StreamReader):typeof(System.IO.StreamWriter))) throw new InvalidOperationException("Stream anchor "+spec.Id.ToString("X")+"@"+off.ToString("X")+" "+method); ins.opcode=OpCodes.Call; ins.operand=typeof(Streams).GetMethod(helper,BindingFlags.Static|BindingFlags.NonPublic); hits++; }
    if(spec.Id==555&&off==0x1EC2){ var f=new CodeInstruction(OpCodes.Ldc_I4,3); Bindings.Transfer(ins,f); yield return f; yield return new CodeInstruction(OpCodes.Call,typeof(Hooks).GetMethod("Mark",BindingFlags.Static|BindingFlags.NonPublic)); }
    // Mark(4) is placed before every instruction that opens a catch block.
    bool hasCatch=false; foreach(var block in ins.blocks) if(block.blockType==ExceptionBlockType.BeginCatchBlock)hasCatch=true; if(hasCatch){ var f=new CodeInstruction(OpCodes.Ldc_I4,4); Bindings.Transfer(ins,f); yield return f; yield return new CodeInstruction(OpCodes.Call,typeof(Hooks).GetMethod("Mark",BindingFlags.Static|BindingFlags.NonPublic)); }
    yield return ins;
    // Mark(1) and Mark(2) are emitted after the instruction, once it has run.
    int kind=spec.Id==1090&&off==0x4742?1:(spec.Id==1090&&off==0x1C3?2:0);
    if(kind!=0){ yield return new CodeInstruction(OpCodes.Ldc_I4,kind); yield return new CodeInstruction(OpCodes.Call,typeof(Hooks).GetMethod("Mark",BindingFlags.Static|BindingFlags.NonPublic)); }
   }
   // Id 1090 has four anchors, and 757 and 759 have two each, so a count that differs means some
   // offset no longer matched and patching is aborted.
   int need=spec.Id==1090?4:(spec.Id==757||spec.Id==759?2:0); if(hits!=need)throw new InvalidOperationException("Stream anchors missing");
  }
 }
}
