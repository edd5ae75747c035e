/*
 * Harmony transpiler that routes the delta time passed to UnderConstruction.setBuildTime in the
 * patched code through a replaceable scaling function. It checks that the call site is unique and
 * has the expected shape, throwing instead of patching otherwise, then inserts a call to
 * ScaleDelta with the method's first two arguments.
 */
using System;

namespace GarvaRel.Modules.Buoyancy
{
 public static class FastBuildTranspiler
 {
  public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transform(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source)
  {
   var code=System.Linq.Enumerable.ToList(source);
   var setter=typeof(UnderConstruction).GetMethod("setBuildTime",new[]{typeof(float)});
   var scrap=typeof(UnderConstruction).GetMethod("SetScrapTime",new[]{typeof(float)});
   var getter=typeof(UnityEngine.Time).GetProperty("deltaTime")?.GetGetMethod();
   var uc=typeof(BuildBuilding).GetField("underConstruction");
   var scale=typeof(FastBuildTranspiler).GetMethod(nameof(ScaleDelta));
   var hits=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0,code.Count),i=>Matches(code[i],setter)));
   // Exactly one setBuildTime call and exactly one SetScrapTime call must exist, else the patch is
   // refused.
   if(setter==null||scrap==null||getter==null||uc==null||scale==null||hits.Length!=1||System.Linq.Enumerable.Count(code,x=>Matches(x,scrap))!=1)throw new InvalidOperationException("Bau-Callsite nicht eindeutig; Patch gesperrt.");
   int i=hits[0];
   // The setter must receive this.underConstruction and Time.deltaTime pushed right before it; a
   // label or exception block on the call would let jumps bypass the inserted code.
   if(i<3||code[i-3].opcode!=System.Reflection.Emit.OpCodes.Ldarg_0||code[i-2].opcode!=System.Reflection.Emit.OpCodes.Ldfld||!Equals(code[i-2].operand,uc)||!Matches(code[i-1],getter)||code[i].opcode!=System.Reflection.Emit.OpCodes.Callvirt||code[i].labels.Count!=0||code[i].blocks.Count!=0)
    throw new InvalidOperationException("Bau-IL-Muster geändert; Patch gesperrt.");
   // With the delta on the stack, pushing arguments 0 and 1 and calling ScaleDelta replaces it by
   // the scaled value before setBuildTime consumes it.
   code.InsertRange(i,new[]{new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1),new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,scale)});
   return code;
  }
  public static Func<float,BuildBuilding,Villager,float> Scale=(delta,task,worker)=>delta;
  /// <summary>
  /// A throwing scale function falls back to the unscaled delta, so building still progresses.
  /// </summary>
  public static float ScaleDelta(float delta,BuildBuilding task,Villager worker){try{return Scale(delta,task,worker);}catch{return delta;}}
  internal static bool Matches(HarmonyLib.CodeInstruction x,System.Reflection.MethodInfo m){return m!=null&&(x.opcode==System.Reflection.Emit.OpCodes.Call||x.opcode==System.Reflection.Emit.OpCodes.Callvirt)&&Equals(x.operand,m);}
 }
}
