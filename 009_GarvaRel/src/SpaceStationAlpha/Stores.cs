using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace GarvaRel.SpaceStationAlpha {
 /// <summary>
 /// Follows the three counter writes of game method 501 for the one admitted change: Phase 1 after
 /// credits, 2 after m_nTotalDollarsEarned, 3 after m_nSessionDollarsEarned, 4 when the method
 /// returns normally. The game's own calls (no Current) are left alone.
 /// </summary>
 internal static class Stores {
  internal static EffectContext Current;
  static readonly string[] Fields={"credits","m_nTotalDollarsEarned","m_nSessionDollarsEarned"};
  private static HarmonyMethod H(string name){ return new HarmonyMethod(typeof(Stores).GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic)); }
  internal static void Install(Harmony h){
   var m=Bindings.Get("Assembly-CSharp.dll",501);
   Bindings.Allowed.Add(m,new MethodInfo[]{null,H("Post").method,H("Transform").method,null});
   h.Patch(m,null,H("Post"),H("Transform"),null,null);
  }
  /// <summary>
  /// A phase advances only from the one before it, so writes out of order leave Phase short of 4.
  /// </summary>
  private static void Stored(int phase){ var c=Current; if(c!=null&&c.Phase==phase-1)c.Phase=phase; }
  private static void Post(){ var c=Current; if(c!=null&&c.Phase==3)c.Phase=4; }
  /// <summary>
  /// Each counter must be stored exactly once; Stored(n) follows the store of Fields[n-1].
  /// </summary>
  internal static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> input,MethodBase __originalMethod){
   var code=Bindings.View(input,__originalMethod); var hits=new int[3];
   foreach(var ins in code){ yield return ins; var f=ins.operand as FieldInfo; int n=ins.opcode==OpCodes.Stfld&&f!=null?Array.IndexOf(Fields,f.Name):-1;
    if(n>=0){ hits[n]++; yield return new CodeInstruction(OpCodes.Ldc_I4,n+1); yield return new CodeInstruction(OpCodes.Call,typeof(Stores).GetMethod("Stored",BindingFlags.Static|BindingFlags.NonPublic)); } }
   if(hits[0]!=1||hits[1]!=1||hits[2]!=1)throw new InvalidOperationException("Store anchors missing");
  }
 }
}
