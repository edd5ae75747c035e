/*
 * Turns types, methods and IL instruction lists into culture-invariant text and compares their
 * SHA-256 digests with expected values, throwing when they differ. Shape normalizes short and
 * macro opcodes and writes branch targets as instruction indexes, so equal code yields equal text.
 * DemandMetadata also pins the module version id, signature, locals, stack size and exception
 * clauses.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;

namespace GarvaRel.SpaceStationAlpha {
 internal static class InstructionContract {
  /// <summary>
  /// Examples: int[,] gives "System.Int32[,]", a ref int gives "System.Int32&amp;", a
  /// List&lt;int&gt; gives "System.Collections.Generic.List`1&lt;System.Int32&gt;". Type parameters
  /// become "!0" and method parameters "!!0"; nested types use '/' instead of '+'.
  /// </summary>
  internal static string TypeKey(Type t){ if(t.IsByRef)return TypeKey(t.GetElementType())+"&"; if(t.IsArray)return TypeKey(t.GetElementType())+"["+new string(',',t.GetArrayRank()-1)+"]"; if(t.IsGenericParameter)return (t.DeclaringMethod==null?"!":"!!")+t.GenericParameterPosition; if(t.IsGenericType){ var a=t.GetGenericArguments(); string s=t.GetGenericTypeDefinition().FullName.Replace('+','/')+"<"; for(int i=0;i<a.Length;i++){if(i>0)s+=","; s+=TypeKey(a[i]);} return s+">";} return t.FullName.Replace('+','/'); }
  /// <summary>
  /// Members of constructed generic types are mapped back to their definition by MetadataToken, so
  /// parameters print as "!0" and List&lt;int&gt;.Add gives
  /// "System.Collections.Generic.List`1::Add(!0)".
  /// </summary>
  internal static string MethodKey(MethodBase m){ var d=m.DeclaringType; if(d.IsGenericType&&!d.IsGenericTypeDefinition){ var gt=d.GetGenericTypeDefinition(); foreach(var c in gt.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static)) if(c.MetadataToken==m.MetadataToken){ m=c; break; } foreach(var mi in gt.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static)) if(mi.MetadataToken==m.MetadataToken){ m=mi; break; } } if(m is MethodInfo){var g=(MethodInfo)m; if(g.IsGenericMethod&&!g.IsGenericMethodDefinition)m=g.GetGenericMethodDefinition();} string s=(d.IsGenericType?d.GetGenericTypeDefinition().FullName:d.FullName).Replace('+','/')+"::"+m.Name+"("; var ps=m.GetParameters(); for(int i=0;i<ps.Length;i++){if(i>0)s+=","; s+=TypeKey(ps[i].ParameterType);} return s+")"; }
  /// <summary>
  /// Each line is "opcode operand". ".s" is stripped and macro forms are unfolded, so both ldc.i4.3
  /// and ldc.i4.s 3 give "ldc.i4 3". Labels become "@" plus their instruction index, and locals
  /// their index. A label attached twice makes index.Add throw.
  /// </summary>
  internal static string Shape(List<CodeInstruction> code){ var index=new Dictionary<Label,int>(); for(int i=0;i<code.Count;i++)foreach(var l in code[i].labels)index.Add(l,i); var items=new List<string>(); foreach(var i in code){ var op=i.opcode; object operand=i.operand; string name=op.Name; if(name.EndsWith(".s",StringComparison.Ordinal))name=name.Substring(0,name.Length-2); if(op==OpCodes.Ldarg_0||op==OpCodes.Ldarg_1||op==OpCodes.Ldarg_2||op==OpCodes.Ldarg_3){operand=(int)op.Value-(int)OpCodes.Ldarg_0.Value;name="ldarg";} if(op==OpCodes.Ldloc_0||op==OpCodes.Ldloc_1||op==OpCodes.Ldloc_2||op==OpCodes.Ldloc_3){operand=(int)op.Value-(int)OpCodes.Ldloc_0.Value;name="ldloc";} if(op==OpCodes.Stloc_0||op==OpCodes.Stloc_1||op==OpCodes.Stloc_2||op==OpCodes.Stloc_3){operand=(int)op.Value-(int)OpCodes.Stloc_0.Value;name="stloc";} if(op.Value>=OpCodes.Ldc_I4_0.Value&&op.Value<=OpCodes.Ldc_I4_8.Value){operand=(int)op.Value-(int)OpCodes.Ldc_I4_0.Value;name="ldc.i4";} if(op==OpCodes.Ldc_I4_M1){operand=-1;name="ldc.i4";} string key; if(operand is MethodBase)key=MethodKey((MethodBase)operand); else if(operand is FieldInfo){var f=(FieldInfo)operand; var d=f.DeclaringType; if(d.IsGenericType&&!d.IsGenericTypeDefinition){foreach(var g in d.GetGenericTypeDefinition().GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static)) if(g.MetadataToken==f.MetadataToken){f=g;break;}} key=(d.IsGenericType?d.GetGenericTypeDefinition().FullName:d.FullName).Replace('+','/')+"::"+f.Name+":"+TypeKey(f.FieldType);} else if(operand is Type)key=TypeKey((Type)operand); else if(operand is Label)key="@"+index[(Label)operand]; else if(operand is Label[]){var labels=(Label[])operand; var a=new string[labels.Length]; for(int x=0;x<labels.Length;x++)a[x]="@"+index[labels[x]]; key=string.Join(",",a);} else if(operand is LocalBuilder)key=((LocalBuilder)operand).LocalIndex.ToString(System.Globalization.CultureInfo.InvariantCulture); else key=operand==null?"":Convert.ToString(operand,System.Globalization.CultureInfo.InvariantCulture); items.Add(name+" "+key);} return string.Join("\n",items.ToArray()); }
  /// <summary>
  /// The result is 64 uppercase hex digits.
  /// </summary>
  internal static string Hash(string value){ using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-",""); }
  internal static void Demand(MethodBase method,IEnumerable<CodeInstruction> body,string expected){ if(Hash(Shape(new List<CodeInstruction>(body)))!=expected)throw new InvalidOperationException("Originalmethodenkörper/Operand-/Sprungbindung weicht ab: "+MethodKey(method)); }
  /// <summary>
  /// A method with no body throws at once. The signature reads static or instance, then return
  /// type, InitLocals, MaxStackSize and local types, joined by '|'. Each exception clause adds its
  /// kind, offsets, lengths, filter offset or -1, and its catch type. A different module build
  /// changes the module version id and fails here even when the IL is identical.
  /// </summary>
  internal static void DemandMetadata(MethodBase method,BoundMethod spec){ var b=method.GetMethodBody(); if(b==null)throw new InvalidOperationException("Methodenkörper fehlt."); var locals=new List<string>(); foreach(var l in b.LocalVariables)locals.Add(TypeKey(l.LocalType)); string sig=(method.IsStatic?"static":"instance")+"|"+((method is MethodInfo)?TypeKey(((MethodInfo)method).ReturnType):"System.Void")+"|"+b.InitLocals+"|"+b.MaxStackSize+"|"+string.Join(",",locals.ToArray()); var eh=new List<string>(); foreach(var c in b.ExceptionHandlingClauses){ string flags=c.Flags==ExceptionHandlingClauseOptions.Clause?"Catch":c.Flags.ToString(); eh.Add(flags+";"+c.TryOffset+";"+c.TryLength+";"+c.HandlerOffset+";"+c.HandlerLength+";"+(c.Flags==ExceptionHandlingClauseOptions.Filter?c.FilterOffset:-1)+";"+(c.Flags==ExceptionHandlingClauseOptions.Clause?TypeKey(c.CatchType):"")); } if(method.Module.ModuleVersionId.ToString()!=spec.Mvid||sig!=spec.Signature||string.Join("\n",eh.ToArray())!=spec.EH)throw new InvalidOperationException("Originalmodul-/Signatur-/Local-/EH-Bindung weicht ab."); }
 }
}
