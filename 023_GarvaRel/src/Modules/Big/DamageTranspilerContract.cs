/*
 * Harmony transpiler step that routes a float held in local slot 4 of a damage method through a
 * static helper. It finds the only store to local 4 and checks the instructions around it against
 * an expected shape. It throws instead of patching on any deviation. If the shape matches, it
 * inserts a call to the helper right after that store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
namespace GarvaRel.Modules.Big
{
    internal static class DamageTranspilerContract
    {
        static int LocalOperandIndex(object operand)
        {
            // Operands can be a LocalBuilder, a LocalVariableInfo or a raw byte, short or int
            // index; anything else gives -1, which never matches slot 4.
            var local=operand as LocalBuilder; if (local!=null) return local.LocalIndex;
            var info=operand as LocalVariableInfo; if (info!=null) return info.LocalIndex;
            if (operand is byte b) return b; if (operand is short s) return s; if (operand is int i) return i;
            return -1;
        }
        static bool LocalFour(CodeInstruction instruction,bool store)
        { return (store ? instruction.opcode==OpCodes.Stloc_S || instruction.opcode==OpCodes.Stloc
            : instruction.opcode==OpCodes.Ldloc_S || instruction.opcode==OpCodes.Ldloc) && LocalOperandIndex(instruction.operand)==4; }
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,MethodInfo helper)
        {
            // The helper must be static, return float and take a class-typed first argument and a
            // float, matching the inserted ldarg.0 and the loaded local.
            if (instructions==null || helper==null || !helper.IsStatic || helper.ReturnType!=typeof(float)) throw new InvalidOperationException("Schadens-Gate fehlt.");
            var parameters=helper.GetParameters();
            if (parameters.Length!=2 || !parameters[0].ParameterType.IsClass || parameters[1].ParameterType!=typeof(float)) throw new InvalidOperationException("Schadens-Gate hat eine unerwartete Signatur.");
            var code=instructions.ToList();
            var matches=Enumerable.Range(0,code.Count).Where(i=>LocalFour(code[i],true)).ToArray();
            if (matches.Length!=1) throw new InvalidOperationException("Nativer Schadenswert nicht eindeutig.");
            int pos=matches[0];
            // Expected shape: the value is multiplied by 0.005f just before the store, ldarg.0
            // follows with no labels or exception blocks on either instruction, and local 4 is
            // loaded exactly four times afterwards.
            if (!(pos >= 2 && pos+1 < code.Count && code[pos-2].opcode==OpCodes.Ldc_R4 && code[pos-2].operand is float scale
                && scale==0.005f && code[pos-1].opcode==OpCodes.Mul && code[pos+1].opcode==OpCodes.Ldarg_0
                && code[pos].labels.Count==0 && code[pos].blocks.Count==0 && code[pos+1].labels.Count==0
                && code[pos+1].blocks.Count==0 && code.Skip(pos+1).Count(i=>LocalFour(i,false))==4))
                throw new InvalidOperationException("Native Schadens-IL-Struktur weicht ab.");
            // Reusing the original operand makes the inserted load and store address the same
            // local.
            var native=code[pos].operand;
            // Inserted before the unlabeled ldarg.0, so no branch skips it; the stack stays
            // balanced because the two pushes are consumed by the call and its result is stored
            // back.
            code.InsertRange(pos+1,new[]{new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldloc_S,native),new CodeInstruction(OpCodes.Call,helper),
                new CodeInstruction(OpCodes.Stloc_S,native)});
            return code;
        }
    }
}
