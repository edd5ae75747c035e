/*
 * Tracks game save and load activity by patching a fixed set of game methods with Harmony and
 * reporting into a shared `Ledger` (`Source`). Each patched call opens a `Scope` in `Prefix`,
 * which checks arguments per route. Postfixes record results on the scope's wave or save, and
 * `Final` closes the scope through `Leave`. `Transpile` rewrites method bodies so that stream
 * reads, writes, flushes and closes go through `Readers` and `Writers`, and so that `Witness`,
 * `Cache` and `Population` see values at fixed IL offsets. All reporting is skipped when `Source`
 * is null or the call is not on `Source`'s thread.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; using HarmonyLib; using Debug=UnityEngine.Debug;
namespace GarvaRel.Villagers {
 /// <summary>
 /// `H` finds a non-public static method of this class by name and wraps it for Harmony; `Source`
 /// must be assigned before patched methods run, or every hook does nothing.
 /// </summary>
 static class NativeHooks { internal static Ledger Source; internal static Action<Scope,bool> Pump; static HarmonyLib.HarmonyMethod H(string n){return new HarmonyLib.HarmonyMethod(typeof(NativeHooks).GetMethod(n,BindingFlags.Static|BindingFlags.NonPublic));}
  /// <summary>
  /// Maps each patched method to its id, so `Prefix` can tag the scope with a route; `Add` throws
  /// if the same id is installed twice.
  /// </summary>
  static readonly Dictionary<MethodBase,int> routes=new Dictionary<MethodBase,int>();
  /// <summary>
  /// Chooses the postfix by return type: void uses `Post`, bool uses `BoolPost`, int uses
  /// `IntPost`, and anything else uses `ObjectPost`. It also registers the four patch methods in
  /// `Bindings.Allowed` before patching.
  /// </summary>
  static void One(HarmonyLib.Harmony h,int id){var b=(MethodInfo)Bindings.Get("Assembly-CSharp.dll",id);routes.Add(b,id);string post=b.ReturnType==typeof(void)?"Post":b.ReturnType==typeof(bool)?"BoolPost":b.ReturnType==typeof(int)?"IntPost":"ObjectPost";Bindings.Allowed.Add(b,new[]{H("Prefix").method,H(post).method,H("Transpile").method,H("Final").method});h.Patch(b,H("Prefix"),H(post),H("Transpile"),H("Final"),null);}
  /// <summary>
  /// Each id is patched once; a repeated id would make `routes.Add` throw partway through
  /// installation.
  /// </summary>
  internal static void Install(HarmonyLib.Harmony h){foreach(var id in new[]{13769,13539,4097,4098,4099,4194,4196,4198,4200,4265,4266,4288,4289,4290,2175,2346,2380,2244,2245,4247,4287,4285,4284,4281,4280,4236,4095,4094,4104,4102,4103,4105,3237,3824,3837,3844,3830,4241,4240,4244,4243,4093,4239}) One(h,id);} 
  /// <summary>
  /// A null state means the ledger declined the call; otherwise each route's arguments are compared
  /// with what the wave or save already recorded, and any mismatch fails the scope.
  /// </summary>
  static void Prefix(MethodBase __originalMethod,object __instance,object[] __args,out Scope __state){__state=Source==null?null:Source.Enter(routes[__originalMethod],__instance); if(__state==null||!Source.OnThread)return; var s=__state; var w=s.Wave; if((s.Route==2244||s.Route==2245)&&__args.Length==1)s.Subject=__args[0]; if(s.Route==4095&&w!=null&&(!(w.Read&&__args.Length==1)||!Raw.Same(__args[0],w.ReadBytes)))Source.Fail(s); if(s.Route==4097&&s.Save!=null&&(!(Raw.Same(__instance,s.Save.Data)&&Raw.Same(__args[0],s.Save.Bytes))||s.Save.Bytes==null))Source.Fail(s); if((s.Route==4196||s.Route==4200)&&w!=null&&(!(!w.Live&&!w.Bad&&(s.Route!=4196||w.File))||(s.Route==4200&&w.File)))Source.Fail(s); if((s.Route==4287||s.Route==4288)&&w!=null&&(!(Raw.Same(__instance,w.Loader)&&Raw.Same(__args[0],w.Map)&&Convert.ToInt32(Raw.Field(__instance,"Type"))==2)||!Raw.Same(Raw.Field(__instance,"LoaderInfo"),w.Map)))Source.Fail(s);}
  /// <summary>
  /// `Normal` tells `Final` that the original method reached a postfix, which means it returned
  /// instead of throwing.
  /// </summary>
  static void Post(Scope __state){if(__state!=null)__state.Normal=true;}
  /// <summary>
  /// A false result on a scope that saw mark 1 marks the tracked run for that owner as terminal.
  /// </summary>
  static void BoolPost(bool __result,Scope __state){Post(__state);if(__state==null||Source==null)return;IteratorRun a;if((Source.Starts.TryGetValue(__state.Owner,out a)||Source.Spawn.TryGetValue(__state.Owner,out a))&&!__result&&__state.Terminal)a.Terminal=true;}
  /// <summary>
  /// For route 4095, a result of 0 on a cached wave requests a restore; any other result retires
  /// the wave.
  /// </summary>
  static void IntPost(int __result,Scope __state){Post(__state);if(__state!=null&&__state.Route==4095&&__state.Wave!=null){if(__result==0&&__state.Wave.Cache)__state.Wave.Restore=true;else Source.Retire(__state.Wave);}}
  static void ObjectPost(object __result,Scope __state,object[] __args){Post(__state);if(!(__state!=null&&Source!=null)||!Source.OnThread)return;var w=__state.Wave;int route=__state.Route;
   // Records returned run objects under `Starts` (route 4236) or `Spawn` (route 2380). If the
   // object's `<>f__this` field is not the owner, the run is marked failed and the wave retired.
   if(route==4236||route==2380){if(__result==null)return;var item=new IteratorRun{Owner=__state.Owner,Wave=w,Factory=__state};if(!Raw.Same(Raw.Field(__result,"<>f__this"),__state.Owner)){item.Failed=true;Source.Retire(w);}if(route==4236){Source.Starts.Add(__result,item);Source.GameStarts[__state.Owner]=item;}else{Source.Spawn.Add(__result,item);if(w!=null)w.Spawns.Add(__result,item);}}
   // Needs the first argument to be 2 and the second to be non-null, and for file waves the same
   // map as before; otherwise the wave is retired.
   if(route==4281&&w!=null&&__result!=null){if(!(Convert.ToInt32(__args[0])==2&&__args[1]!=null)||(w.File&&!Raw.Same(__args[1],w.Map))){Source.Retire(w);return;}w.Loader=__result;w.Map=__args[1];Source.Loaders[__result]=w;}
   if(route==4280&&w!=null&&__result!=null)Source.Loaders[__result]=w;
   // Bytes are accepted only if `Readers` saw the same array fully read into and its stream closed
   // within this scope.
   if((route==4098||route==4099)&&w!=null){var bytes=__result as byte[];if(bytes!=null&&Readers.Accepted(__state,bytes)){w.Read=true;w.ReadBytes=bytes;}else Source.Retire(w);}
   // A null or empty byte array fails the save scope; otherwise it becomes the bytes that
   // `Writers` must see.
   if(route==4094&&__state.Save!=null){var bytes=__result as byte[];if(bytes==null||bytes.Length==0)Source.Fail(__state);else __state.Save.Bytes=bytes;}
   if(route==4194&&w!=null){if(!Raw.Same(Raw.Field(__result,"GameData"),w.Payload)||!Raw.Same(Raw.Field(__result,"Map"),w.Map))Source.Retire(w);} }
  /// <summary>
  /// Returning `__exception` unchanged means this finalizer never swallows or replaces the original
  /// exception.
  /// </summary>
  static Exception Final(Exception __exception,Scope __state){if(!(Source!=null&&__state!=null)||!Source.OnThread)return __exception;
   try{var w=__state.Wave;
    // Wave updates happen only on a clean return: the method reached a postfix, threw nothing, and
    // its catch handler did not run.
    if(__state.Normal&&__exception==null&&!__state.Caught&&w!=null){
     if(__state.Route==4288)w.LevelRestore=true;
     if(__state.Route==4247){if(!Raw.Same(__state.Owner,Source.CurrentGame))Source.Fail(__state);else{w.Game=__state.Owner;w.Data=Raw.Static(Ledger.DataType,"instance");w.Ai=Raw.Static(Ledger.AiType,"instance");w.Config=Raw.Field(w.Game,"CurrentConfig");w.Complete=true;}}
     if(__state.Route==2346&&__state.Owner!=null)w.Population.Add(__state.Owner);
     // Route 2244 adds the subject to the population and 2245 removes it. This applies only when
     // the owner is the wave's AI instance and the subject is exactly the resident type.
     if((__state.Route==2244||__state.Route==2245)&&w.Live&&Raw.Same(__state.Owner,w.Ai)&&Source.Pure(w,Source.Epoch)&&__state.Subject!=null&&__state.Subject.GetType()==Ledger.ResidentType){if(__state.Route==2244)w.Population.Add(__state.Subject);else w.Population.Remove(__state.Subject);Source.CaptureResidents(w);}
    }
    // `Leave` runs before `Pump`, so the pump gets the terminal result for the scope that has just
    // closed.
    var terminal=Source.Leave(__state,__exception);
    if(__state.Route==4239&&__state.Outer&&__state.Normal&&__exception==null&&Pump!=null)Pump(__state,terminal);
   }catch{Source.Retire(__state.Wave);}
   return __exception; }
  /// <summary>
  /// Marks come from injected IL. Mark 90 is a catch-handler entry, 1 sets terminal on the scope, 2
  /// is the final loader step, and 3 to 6 are the save stream steps.
  /// </summary>
  internal static void Witness(int mark){var s=Source==null?null:Source.Top;if(s==null||!Source.OnThread)return;if(mark==90){Source.Catch();return;}if(mark==1){s.Terminal=true;return;}var w=s.Wave;if(w==null)return;if(mark==2)w.LoaderFinal=true;if(mark==3&&s.Save!=null)s.Save.Write=true;if(mark==4&&s.Save!=null)s.Save.Flush=true;if(mark==5&&s.Save!=null)s.Save.Close=true;if(mark==6&&s.Save!=null)s.Save.Tail=true; }
  /// <summary>
  /// `file` is 1 for route 4196 and 0 for 4200; caching needs a read payload and map for files, or
  /// a non-null header otherwise.
  /// </summary>
  static void Cache(object value,int file){var s=Source.Top;var w=s==null?null:s.Wave;if(w==null||!Source.OnThread)return;if(file==1){w.Payload=Raw.Field(value,"GameData");w.Map=Raw.Field(value,"Map");w.Cache=w.File&&w.Read&&w.Payload!=null&&w.Map!=null;}else{w.NewHeader=value;w.Cache=!w.File&&value!=null;}}
  /// <summary>
  /// Only elements whose exact type is the resident type are added; subclasses and nulls are
  /// skipped.
  /// </summary>
  static void Population(object value){var s=Source.Top;var items=value as Array;if(!(s!=null&&s.Wave!=null&&items!=null)||!Source.OnThread)return;foreach(var item in items)if(item!=null&&item.GetType()==Ledger.ResidentType)s.Wave.Population.Add(item);}
 /// <summary>
 /// `Offsets[i]` is the original IL offset of `items[i]`. An injected `Witness` call goes before
 /// the instruction, and `Transfer` moves that instruction's labels and blocks onto it, so branches
 /// and handler starts reach the call first.
 /// </summary>
 static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod) { return Go(); IEnumerable<CodeInstruction> Go() { var items=Bindings.View(instructions,__originalMethod);var b=Bindings.Specs[__originalMethod];int id=b.Id;for(var i=0;i<items.Count;i++){var c=items[i];int off=b.Offsets[i];int mark=0;foreach(var x in __originalMethod.GetMethodBody().ExceptionHandlingClauses)if(x.Flags==ExceptionHandlingClauseOptions.Clause&&x.HandlerOffset==off)mark=90;if(id==13769&&off==969||(id==13539&&off==536))mark=1;if(id==4287&&off==2438)mark=2;if(mark!=0){var o=new CodeInstruction(OpCodes.Ldc_I4,mark);Bindings.Transfer(c,o);yield return o;yield return new CodeInstruction(OpCodes.Call,typeof(NativeHooks).GetMethod("Witness",BindingFlags.Static|BindingFlags.NonPublic));}
   // The wrappers are static methods whose first parameter is the stream, so swapping the instance
   // call for them leaves the stack unchanged.
   if(id==4098&&off==48||(id==4099&&off==40)){c.opcode=OpCodes.Call;c.operand=typeof(Readers).GetMethod("Read",BindingFlags.Static|BindingFlags.NonPublic);}if(id==4098&&off==55||(id==4099&&off==47)){c.opcode=OpCodes.Call;c.operand=typeof(Readers).GetMethod("Close",BindingFlags.Static|BindingFlags.NonPublic);}if(id==4097&&off==71){c.opcode=OpCodes.Call;c.operand=typeof(Writers).GetMethod("Write",BindingFlags.Static|BindingFlags.NonPublic);}if(id==4097&&off==77){c.opcode=OpCodes.Call;c.operand=typeof(Writers).GetMethod("Flush",BindingFlags.Static|BindingFlags.NonPublic);}if(id==4097&&off==83){c.opcode=OpCodes.Call;c.operand=typeof(Writers).GetMethod("Close",BindingFlags.Static|BindingFlags.NonPublic);}yield return c;
   // After offset 1, argument 0 is pushed, boxed if it is a value type, and passed with the file
   // flag to `Cache`.
   if((id==4196||id==4200)&&off==1){yield return new CodeInstruction(OpCodes.Ldarg_0);var type=__originalMethod.GetParameters()[0].ParameterType;if(type.IsValueType)yield return new CodeInstruction(OpCodes.Box,type);yield return new CodeInstruction(OpCodes.Ldc_I4,id==4196?1:0);yield return new CodeInstruction(OpCodes.Call,typeof(NativeHooks).GetMethod("Cache",BindingFlags.Static|BindingFlags.NonPublic));}
   // `Dup` gives `Population` a copy of the top value, so the original still reaches the next
   // instruction.
   if(id==2175&&off==26){yield return new CodeInstruction(OpCodes.Dup);yield return new CodeInstruction(OpCodes.Call,typeof(NativeHooks).GetMethod("Population",BindingFlags.Static|BindingFlags.NonPublic));}
   // After the write, flush and close calls, marks 3, 4 and 5 are raised; offset 93 raises 6.
   if(id==4097){int tail=off==71?3:(off==77?4:(off==83?5:(off==93?6:0)));if(tail!=0){yield return new CodeInstruction(OpCodes.Ldc_I4,tail);yield return new CodeInstruction(OpCodes.Call,typeof(NativeHooks).GetMethod("Witness",BindingFlags.Static|BindingFlags.NonPublic));}}
  }} }
 }
 /// <summary>
 /// `streams` pairs an open stream with its last read; `scopes` lets `Accepted` find that read by
 /// scope.
 /// </summary>
 static class Readers { static readonly Dictionary<System.IO.Stream,ReadRun>streams=new Dictionary<System.IO.Stream,ReadRun>();static readonly Dictionary<Scope,ReadRun>scopes=new Dictionary<Scope,ReadRun>();sealed class ReadRun{internal byte[]Bytes;internal Scope Scope;internal bool Exact,Closed;}
  /// <summary>
  /// A read is exact only for a full-buffer read. For example, a 512-byte array read with offset 0
  /// and count 512 that returns 512 counts; a short return of 300 does not.
  /// </summary>
  internal static int Read(System.IO.Stream s,byte[]bytes,int off,int count){int n=s.Read(bytes,off,count);var scope=NativeHooks.Source.Top;if(scope!=null&&NativeHooks.Source.OnThread){var r=new ReadRun{Bytes=bytes,Scope=scope,Exact=off==0&&count>0&&n==count&&bytes!=null&&bytes.Length==count};streams[s]=r;scopes[scope]=r;}return n;}
  internal static void Close(System.IO.Stream stream){stream.Close();ReadRun r;if(streams.TryGetValue(stream,out r)){r.Closed=true;streams.Remove(stream);}}
  /// <summary>
  /// The scope entry is removed whether or not it passes, so each read is checked at most once.
  /// </summary>
  internal static bool Accepted(Scope s,byte[]bytes){ReadRun r;bool ok=scopes.TryGetValue(s,out r)&&r.Exact&&r.Closed&&Raw.Same(r.Bytes,bytes);scopes.Remove(s);return ok;} }
 /// <summary>
 /// The write must be the whole save array from offset 0; any partial or different buffer fails the
 /// scope.
 /// </summary>
 static class Writers { internal static void Write(System.IO.Stream stream,byte[]bytes,int offset,int count){stream.Write(bytes,offset,count);var s=NativeHooks.Source.Top;var save=s==null?null:s.Save;if(save!=null&&NativeHooks.Source.OnThread){if(!(Raw.Same(bytes,save.Bytes)&&offset==0&&bytes!=null&&count==bytes.Length))NativeHooks.Source.Fail(s);else{save.Stream=stream;save.Write=true;}}}
  /// <summary>
  /// A flush counts only on the stream that was written, after a write; otherwise the scope fails.
  /// </summary>
  internal static void Flush(System.IO.Stream stream){stream.Flush();var s=NativeHooks.Source.Top;if(s!=null&&s.Save!=null){if(Raw.Same(stream,s.Save.Stream)&&s.Save.Write)s.Save.Flush=true;else NativeHooks.Source.Fail(s);}}
  /// <summary>
  /// A close counts only after a flush on the same stream, keeping the write, flush, close order.
  /// </summary>
  internal static void Close(System.IO.Stream stream){stream.Close();var s=NativeHooks.Source.Top;if(s!=null&&s.Save!=null){if(Raw.Same(stream,s.Save.Stream)&&s.Save.Flush)s.Save.Close=true;else NativeHooks.Source.Fail(s);}} }
}
