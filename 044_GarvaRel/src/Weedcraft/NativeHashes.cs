using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.Weedcraft
{
    /// <summary>
    /// "assembly|hex token (X8)|uppercase SHA-256 of the IL" for each bound game method, and the two
    /// UnityEngine.CoreModule.dll startup leaves (0600074E, 060013D0). Pinned for the supported
    /// game build and not known here, so there are none.
    /// </summary>
    internal static class NativeHashes
    {
        internal static readonly string[] Rows = new string[0];
    }

    internal static class StartupInstructionIdentity
    {
        /// <summary>
        /// The original IL offset of each instruction Harmony hands the transpiler. The row's hash
        /// (the first field of ascii) must match the body, and the raw instruction count must equal
        /// Harmony's; an unpinned method (ascii null) is refused.
        /// </summary>
        internal static List<int> Offsets(MethodBase method, List<CodeInstruction> code, string ascii)
        {
            if (ascii == null) throw new InvalidOperationException("Unpinned witness target.");
            byte[] il = method.GetMethodBody().GetILAsByteArray();
            if (NativeContract.Hash(il) != ascii.Split('|')[0]) throw new InvalidOperationException("Witness target IL changed.");
            var ops = new Dictionary<short, OpCode>();
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) { OpCode o = (OpCode)f.GetValue(null); ops[o.Value] = o; }
            var result = new List<int>();
            for (int i = 0; i < il.Length;)
            {
                result.Add(i);
                short value = il[i++];
                if (value == 0xfe) value = (short)(0xfe00 | il[i++]);
                OpCode op;
                if (!ops.TryGetValue(value, out op)) throw new InvalidOperationException("Unknown original opcode.");
                switch (op.OperandType)
                {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: i += 1; break;
                    case OperandType.InlineVar: i += 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: i += 8; break;
                    case OperandType.InlineSwitch: i += 4 + 4 * BitConverter.ToInt32(il, i); break;
                    default: i += 4; break;
                }
                if (i > il.Length) throw new InvalidOperationException("Truncated original operand.");
            }
            if (result.Count != code.Count) throw new InvalidOperationException("Original instruction correspondence changed.");
            return result;
        }
    }
}
