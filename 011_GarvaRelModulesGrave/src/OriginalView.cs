/*
 * Checks that an instruction list passed in for a bound method matches Harmony's unpatched
 * instructions for it, and pairs each instruction with its raw IL byte offset. Read needs
 * NativeIdentity.Bind to have bound the token; BranchForm, Target and SameOperand are its
 * comparison helpers, and any difference throws instead of returning a partial view.
 */
using System;
namespace GarvaRel.Modules.Grave {
 internal static class OriginalView {
  /// <summary>
  /// Offsets[i] is the byte offset in the raw body where Instructions[i] starts; both have the same
  /// count.
  /// </summary>
  internal sealed class View { internal System.Collections.Generic.List<HarmonyLib.CodeInstruction> Instructions; internal int[] Offsets; }
  /// <summary>
  /// The method must be the one bound to token, and its raw IL must be exactly size bytes.
  /// Instruction start offsets are collected by walking the bytes the same way Verify does.
  /// GetOriginalInstructions needs an ILGenerator to create labels, so a throwaway DynamicMethod
  /// supplies one. Source, unpatched and raw instruction counts must agree, and then each pair must
  /// match in opcode (short branches normalized), operand and exception-block markers.
  /// </summary>
  internal static View Read(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source,System.Reflection.MethodBase method,int token,int size){if(method==null||method!=NativeIdentity.Methods[token])throw new InvalidOperationException("Wrong lifecycle target.");byte[] raw=method.GetMethodBody().GetILAsByteArray();if(raw.Length!=size)throw new InvalidOperationException("Lifecycle raw body size changed.");var ops=new System.Collections.Generic.Dictionary<ushort,System.Reflection.Emit.OpCode>();foreach(var f in typeof(System.Reflection.Emit.OpCodes).GetFields(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)){if(f.FieldType==typeof(System.Reflection.Emit.OpCode)){var o=(System.Reflection.Emit.OpCode)f.GetValue(null);ops.Add((ushort)o.Value,o);}}var raw0=new System.Collections.Generic.List<int>();for(int i=0;i<raw.Length;){raw0.Add(i);ushort op=raw[i++];if(op==0xFE)op=(ushort)(0xFE00|raw[i++]);var o=ops[op];switch(o.OperandType){case System.Reflection.Emit.OperandType.InlineNone:break;case System.Reflection.Emit.OperandType.ShortInlineBrTarget:case System.Reflection.Emit.OperandType.ShortInlineI:case System.Reflection.Emit.OperandType.ShortInlineVar:i++;break;case System.Reflection.Emit.OperandType.InlineVar:i+=2;break;case System.Reflection.Emit.OperandType.InlineI8:case System.Reflection.Emit.OperandType.InlineR:i+=8;break;case System.Reflection.Emit.OperandType.InlineSwitch:i+=4+System.BitConverter.ToInt32(raw,i)*4;break;default:i+=4;break;}if(i>raw.Length)throw new InvalidOperationException("Truncated lifecycle IL.");}var source0=new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(source);var gen=new System.Reflection.Emit.DynamicMethod("turmoil_original_view",typeof(void),Type.EmptyTypes).GetILGenerator();var original0=HarmonyLib.PatchProcessor.GetOriginalInstructions(method,gen);if(source0.Count!=raw0.Count||original0.Count!=raw0.Count)throw new InvalidOperationException("Lifecycle instruction count changed.");for(int i=0;i<source0.Count;i++){var a=source0[i];var b=original0[i];if(BranchForm(a.opcode)!=BranchForm(b.opcode)||!SameOperand(a.operand,b.operand,source0,original0))throw new InvalidOperationException("Lifecycle instruction/target changed.");if(a.blocks.Count!=b.blocks.Count)throw new InvalidOperationException("Lifecycle EH changed.");for(int j=0;j<a.blocks.Count;j++)if(a.blocks[j].blockType!=b.blocks[j].blockType||a.blocks[j].catchType!=b.blocks[j].catchType)throw new InvalidOperationException("Lifecycle EH boundary changed.");}return new View{Instructions=source0,Offsets=raw0.ToArray()};}
  /// <summary>
  /// Maps a short branch to its long form by name: bge.un.s becomes bge.un, then the field Bge_Un
  /// via IgnoreCase. Other opcodes pass unchanged, so br.s and br compare equal.
  /// </summary>
  private static System.Reflection.Emit.OpCode BranchForm(System.Reflection.Emit.OpCode op){if(op.OperandType!=System.Reflection.Emit.OperandType.ShortInlineBrTarget)return op;return (System.Reflection.Emit.OpCode)typeof(System.Reflection.Emit.OpCodes).GetField(op.Name.Replace(".s","").Replace('.','_'),System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.IgnoreCase).GetValue(null);}
  /// <summary>
  /// Returns the index of the single instruction carrying the label; none or more than one throws.
  /// </summary>
  private static int Target(System.Reflection.Emit.Label label,System.Collections.Generic.List<HarmonyLib.CodeInstruction> instructions){int target=-1;for(int i=0;i<instructions.Count;i++)if(instructions[i].labels.Contains(label)){if(target!=-1)throw new InvalidOperationException("Duplicate lifecycle label.");target=i;}if(target==-1)throw new InvalidOperationException("Missing lifecycle branch label.");return target;}
  /// <summary>
  /// Labels compare by the index of the instruction they mark, label arrays element by element, and
  /// locals by index and type; other operands use object.Equals. Each list has its own labels, so
  /// only positions can be compared.
  /// </summary>
  private static bool SameOperand(object a,object b,System.Collections.Generic.List<HarmonyLib.CodeInstruction> actual,System.Collections.Generic.List<HarmonyLib.CodeInstruction> original){if(a is System.Reflection.Emit.Label && b is System.Reflection.Emit.Label)return Target((System.Reflection.Emit.Label)a,actual)==Target((System.Reflection.Emit.Label)b,original);var aa=a as System.Reflection.Emit.Label[];var bb=b as System.Reflection.Emit.Label[];if(aa!=null||bb!=null){if(aa==null||bb==null||aa.Length!=bb.Length)return false;for(int i=0;i<aa.Length;i++)if(Target(aa[i],actual)!=Target(bb[i],original))return false;return true;}var la=a as System.Reflection.Emit.LocalBuilder;var lb=b as System.Reflection.Emit.LocalBuilder;if(la!=null||lb!=null)return la!=null&&lb!=null&&la.LocalIndex==lb.LocalIndex&&la.LocalType==lb.LocalType;return object.Equals(a,b);}
 }
}
