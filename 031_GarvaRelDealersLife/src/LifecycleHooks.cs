using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.DealersLife
{
    /// <summary>
    /// Feeds Lifecycle from the game's methods: a prefix enters a scope, a finalizer leaves it, and
    /// a transpiler marks the offsets Lifecycle asks about, the fader's birth and the save paths.
    /// </summary>
    internal static class LifecycleHooks
    {
        /// <summary>
        /// Every token Lifecycle names, with the IL offsets its Has and Mark rules read.
        /// </summary>
        internal static readonly Dictionary<int, int[]> Marks = new Dictionary<int, int[]>
        {
            { 100663901, new[] { 452, 454, 566 } }, { 100665614, new[] { 65, 67, 95 } }, { 100665616, new[] { 21, 23, 51 } },
            { 100665631, new[] { 62, 67, 69, 71, 136 } }, { 100665615, new[] { 47, 49, 81 } }, { 100663886, new[] { 27, 38, 44 } },
            { 100664435, new[] { 37, 86 } }, { 100663852, new[] { 170 } }, { 100663847, new[] { 46, 51 } }, { 100664826, new[] { 103 } },
            { 100664825, new[] { 100 } }, { 100663911, new[] { 117, 122 } }, { 100663819, new[] { 2, 7 } }, { 100663898, new[] { 20, 27, 32 } },
            { 100663888, new[] { 3, 8 } }, { 100663500, new[] { 13 } }, { 100663498, new[] { 13, 18, 24 } }, { 100663505, new[] { 19 } },
            { 100665688, new[] { 43, 48, 55, 61, 74, 79, 80 } }, { 100663887, new[] { 5, 10 } }, { 100663501, new[] { 12, 17 } },
            { 100663650, new[] { 45, 50 } }, { 100663655, new[] { 1, 23, 28 } }, { 100663642, new[] { 80, 85 } }, { 100663564, new[] { 26, 31 } },
            { 100665610, new[] { 57, 101 } }, { 100663820, new[] { 62, 67 } },
            { 100663818, new int[0] }, { 100663910, new int[0] }, { 100663461, new int[0] }, { 100665687, new int[0] },
            { 100663499, new int[0] }, { 100665611, new int[0] },
        };
        internal const int FaderToken = 100663886, ReadToken = 100665616, WriteToken = 100665631;
        private static readonly Dictionary<MethodBase, int> tokens = new Dictionary<MethodBase, int>();

        private static MethodInfo Hook(string name) { return typeof(LifecycleHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic); }

        /// <summary>
        /// Runs after NativeContract.Verify: each target gets its allowance before it is patched.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            tokens.Clear();
            foreach (KeyValuePair<int, int[]> entry in Marks)
            {
                MethodBase target = NativeContract.Method(entry.Key);
                MethodInfo info = target as MethodInfo;
                bool transform = entry.Value.Length != 0 || entry.Key == FaderToken || entry.Key == ReadToken || entry.Key == WriteToken;
                MethodInfo[] allowed = { Hook("Prefix"), null, transform ? Hook("Transform") : null, Hook(info != null && info.ReturnType != typeof(void) ? "Result" : "Normal") };
                tokens.Add(target, entry.Key);
                NativeContract.Allowed[target] = allowed;
                NativeContract.AddTarget(target);
                harmony.Patch(target, new HarmonyMethod(allowed[0]), null, allowed[2] == null ? null : new HarmonyMethod(allowed[2]), new HarmonyMethod(allowed[3]));
            }
        }

        private static int Token(MethodBase method)
        {
            int token;
            if (!tokens.TryGetValue(method, out token)) throw new InvalidOperationException("Unbound lifecycle method.");
            return token;
        }

        /// <summary>
        /// A failure inside a hook fails the attempt instead of reaching the game.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out Scope __state)
        {
            __state = null;
            try { __state = Lifecycle.Enter(Token(__originalMethod), __instance, __args); }
            catch { Lifecycle.ObserverFault(); }
        }

        private static Exception Result(Exception __exception, object __result, Scope __state)
        {
            try { Lifecycle.Leave(__state, __exception == null, __exception == null ? __result : null); }
            catch { Lifecycle.ObserverFault(); }
            return __exception;
        }

        private static Exception Normal(Exception __exception, Scope __state)
        {
            try { Lifecycle.Leave(__state, __exception == null, null); }
            catch { Lifecycle.ObserverFault(); }
            return __exception;
        }

        private static void Mark(int token, int offset)
        {
            try { Lifecycle.Mark(token, offset); } catch { Lifecycle.ObserverFault(); }
        }

        private static void Born(object value)
        {
            try { Lifecycle.FaderBorn(value); } catch { Lifecycle.ObserverFault(); }
        }

        private static void Read(string path)
        {
            try { Lifecycle.ReadPath(path); } catch { Lifecycle.ObserverFault(); }
        }

        private static void Write(string path)
        {
            try { Lifecycle.WritePath(path); } catch { Lifecycle.ObserverFault(); }
        }

        /// <summary>
        /// The generator must be the one InstructionVerification accepts; the rewrite itself is
        /// Rewrite.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            new InstructionVerification(__originalMethod, generator);
            int token = Token(__originalMethod);
            return Rewrite(token, new List<CodeInstruction>(instructions), Offsets(__originalMethod), generator);
        }

        /// <summary>
        /// The byte offset of each instruction of the original body, by list index.
        /// </summary>
        internal static int[] Offsets(MethodBase method)
        {
            Dictionary<short, OpCode> codes = new Dictionary<short, OpCode>();
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) { OpCode code = (OpCode)field.GetValue(null); codes[code.Value] = code; }
            byte[] il = method.GetMethodBody().GetILAsByteArray();
            List<int> found = new List<int>();
            for (int p = 0; p < il.Length;)
            {
                found.Add(p);
                short value = il[p++]; if (value == 0xFE) value = (short)(0xFE00 | il[p++]);
                switch (codes[value].OperandType)
                {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: p += 1; break;
                    case OperandType.InlineVar: p += 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: p += 8; break;
                    case OperandType.InlineSwitch: p += 4 + 4 * BitConverter.ToInt32(il, p); break;
                    default: p += 4; break;
                }
            }
            return found.ToArray();
        }

        private static bool PathCall(CodeInstruction instruction)
        {
            MethodBase callee = instruction.operand as MethodBase;
            if (callee == null || (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt && instruction.opcode != OpCodes.Newobj)) return false;
            ParameterInfo[] parameters = callee.GetParameters();
            return callee.DeclaringType.Namespace == "System.IO" && (callee.IsStatic || callee.IsConstructor) && parameters.Length != 0 && parameters[0].ParameterType == typeof(string) && parameters[0].Name == "path";
        }

        private static bool MakesGameObject(CodeInstruction instruction)
        {
            MethodInfo method = instruction.operand as MethodInfo; ConstructorInfo ctor = instruction.operand as ConstructorInfo;
            return (method != null && (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && method.ReturnType == typeof(UnityEngine.GameObject)) ||
                (ctor != null && instruction.opcode == OpCodes.Newobj && ctor.DeclaringType == typeof(UnityEngine.GameObject));
        }

        /// <summary>
        /// Before each listed offset: Mark(token, offset), taking over the instruction's labels and
        /// block starts. In the level request, the first GameObject made after offset 38 is handed
        /// to Born. In the read and write calls, the path given to a System.IO call is handed to
        /// Read or Write before that call. Every listed offset must start an instruction, and the
        /// list must have one instruction per original one.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(int token, List<CodeInstruction> source, int[] offsets, ILGenerator generator)
        {
            if (source.Count != offsets.Length) throw new InvalidOperationException("Instruction count changed.");
            foreach (int wanted in Marks[token]) if (Array.IndexOf(offsets, wanted) < 0) throw new InvalidOperationException("Lifecycle offset absent: " + wanted);
            List<CodeInstruction> output = new List<CodeInstruction>();
            bool born = false;
            for (int i = 0; i < source.Count; i++)
            {
                CodeInstruction current = source[i]; int offset = offsets[i];
                // Inserted code can push a short branch out of its range, so each takes its long
                // form ("bge.un.s" becomes Bge_Un).
                if (current.opcode.OperandType == OperandType.ShortInlineBrTarget) current.opcode = (OpCode)typeof(OpCodes).GetField(current.opcode.Name.Replace(".s", "").Replace('.', '_'), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null);
                List<CodeInstruction> before = new List<CodeInstruction>();
                if (Array.IndexOf(Marks[token], offset) >= 0)
                    before.AddRange(new[] { new CodeInstruction(OpCodes.Ldc_I4, token), new CodeInstruction(OpCodes.Ldc_I4, offset), new CodeInstruction(OpCodes.Call, Hook("Mark")) });
                if ((token == ReadToken || token == WriteToken) && PathCall(current))
                {
                    // The arguments are kept in new locals, the path is reported, and the
                    // arguments are pushed again for the original call.
                    ParameterInfo[] parameters = ((MethodBase)current.operand).GetParameters();
                    LocalBuilder[] kept = new LocalBuilder[parameters.Length];
                    for (int a = parameters.Length - 1; a >= 0; a--) { kept[a] = generator.DeclareLocal(parameters[a].ParameterType); before.Add(new CodeInstruction(OpCodes.Stloc, kept[a])); }
                    before.Add(new CodeInstruction(OpCodes.Ldloc, kept[0])); before.Add(new CodeInstruction(OpCodes.Call, Hook(token == ReadToken ? "Read" : "Write")));
                    for (int a = 0; a < parameters.Length; a++) before.Add(new CodeInstruction(OpCodes.Ldloc, kept[a]));
                }
                if (before.Count != 0)
                {
                    before[0].labels.AddRange(current.labels); current.labels.Clear();
                    foreach (ExceptionBlock block in current.blocks.ToArray()) if (block.blockType != ExceptionBlockType.EndExceptionBlock) { before[0].blocks.Add(block); current.blocks.Remove(block); }
                    output.AddRange(before);
                }
                output.Add(current);
                if (token == FaderToken && !born && offset > 38 && MakesGameObject(current))
                {
                    born = true;
                    output.Add(new CodeInstruction(OpCodes.Dup)); output.Add(new CodeInstruction(OpCodes.Call, Hook("Born")));
                }
            }
            return output;
        }
    }
}
