/*
 * Installs Harmony patches on a fixed set of methods in the loaded game, picked by metadata token.
 * For the main group, entry, exit and fault events go to Lifecycle; for the effect group they go
 * to Plugin. Each target's IL is also rewritten to insert tracing calls. Before any rewrite,
 * Offsets re-reads the method's original IL bytes and checks that the instruction list Harmony
 * supplies matches it one to one, so the byte offsets handed to Lifecycle.Mark refer to the
 * original body. Patch resolves each token through NativeContract, refuses targets
 * NativeContract.Clean rejects, and registers the chosen patch methods in NativeContract.Allowed
 * before applying them. The static constructor must fill the opcode table before Offsets can
 * decode anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;

namespace GarvaRel.AgeOfGladiatorsII;

internal static class Hooks
{
    /// <summary>
    /// Metadata tokens patched by Install, in array order. Four of them (0x60026DA, 0x60026E6,
    /// 0x60026FE, 0x600270A) get only a Dispose prefix; all others get the full Lifecycle set.
    /// </summary>
    internal static readonly int[] Targets =
    {
        0x6002452, 0x6002599, 0x6000758, 0x600075A, 0x6000762, 0x6000763, 0x6000766, 0x600075E,
        0x60026DB, 0x60026E7, 0x60026FF, 0x600270B,
        0x60026DA, 0x60026E6, 0x60026FE, 0x600270A, 0x600245C, 0x60026E1
    };
    /// <summary>
    /// Tokens whose postfix is GeneratorEnd, which receives an IEnumerator result. Witness also
    /// inserts a Born call after a newobj at offset 1 in these, and in 0x6000758 too.
    /// </summary>
    internal static bool Factory(int t) => t == 0x600075A || t == 0x6000763 || t == 0x6000766;

    /// <summary>
    /// Tokens whose postfix is BoolEnd; Install adds 0x60026E1 to this group.
    /// </summary>
    internal static bool Iterator(int t) => t == 0x60026DB || t == 0x60026E7 || t == 0x60026FF || t == 0x600270B;

    /// <summary>
    /// Maps OpCode.Value to its OpCode. A two-byte opcode's value is 0xFE00 plus its second byte,
    /// stored as a short, which is how Offsets rebuilds its lookup key.
    /// </summary>
    private static readonly Dictionary<short, OpCode> Ops = new Dictionary<short, OpCode>();
    /// <summary>
    /// Finds a private static method of Hooks by name, so Install can name patch methods as
    /// strings.
    /// </summary>
    private static MethodInfo Own(string name) => typeof(Hooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>
    /// pre, post, trans and final name Hooks methods used as prefix, postfix, transpiler and
    /// finalizer, in the same order as Harmony.Patch's parameters; a null name leaves that slot
    /// empty.
    /// </summary>
    internal static void Patch(Harmony h, int token, string pre, string post, string trans, string final)
    {
        MethodBase m = NativeContract.Method(token);
        MethodInfo[] methods = { pre == null ? null : Own(pre), post == null ? null : Own(post), trans == null ? null : Own(trans), final == null ? null : Own(final) };
        // Checked before registration, so a rejected target is never added to Allowed or patched.
        if (!NativeContract.Clean(m)) throw new InvalidOperationException("Foreign target patch.");
        // The array keeps null in unused slots, so each patch kind stays at a fixed index.
        NativeContract.Allowed.Add(m, methods);
        h.Patch(m, methods[0] == null ? null : new HarmonyMethod(methods[0]), methods[1] == null ? null : new HarmonyMethod(methods[1]), methods[2] == null ? null : new HarmonyMethod(methods[2]), methods[3] == null ? null : new HarmonyMethod(methods[3]));
    }

    internal static void Install(Harmony h)
    {
        foreach (int token in Targets)
        {
            // Chooses the postfix whose __result type fits the target. For example, 0x60026E1 is
            // not in Iterator but still gets BoolEnd, and 0x6000758 is not in Factory but still
            // gets GeneratorEnd. Any token in neither group gets VoidEnd, which reads no result.
            bool iterator = Iterator(token) || token == 0x60026E1, callable = Factory(token) || token == 0x6000758;
            switch (token)
            {
                case 0x60026DA:
                case 0x60026E6:
                case 0x60026FE:
                case 0x600270A:
                    // Only a prefix is installed, and continue skips the full patch set below.
                    Patch(h, token, "Dispose", null, null, null);
                    continue;
                default:
                    string final = iterator ? "BoolEnd" : (callable ? "GeneratorEnd" : "VoidEnd");
                    // Enter opens a Scope and the postfix closes it on normal return. Fault closes
                    // it when an exception escapes, because Harmony postfixes do not run in that
                    // case.
                    Patch(h, token, "Enter", final, "Witness", "Fault");
                    break;
            }
        }
        // Effect methods use the Plugin-based hooks, whose state is a bool rather than a Scope.
        foreach (int effect in new[] { 0x6000038, 0x600008E, 0x600008A, 0x600076C, 0x600076D })
        {
            Patch(h, effect, "EffectEnter", "EffectEnd", "EffectWitness", "EffectFault");
        }
    }

    /// <summary>
    /// Harmony keeps __state per call, so the Scope made here is the one the postfix or finalizer
    /// of the same invocation receives.
    /// </summary>
    private static void Enter(MethodBase __originalMethod, object __instance, object[] __args, out Scope __state)
    {
        __state = Lifecycle.Enter(__originalMethod.MetadataToken, __instance, __args);
    }

    /// <summary>
    /// Passes true as the second argument, which is what separates the postfix path from Fault's
    /// false, with no bool or enumerator result.
    /// </summary>
    private static void VoidEnd(Scope __state)
    {
        Lifecycle.Leave(__state, true, false, null);
    }

    /// <summary>
    /// Forwards the target's bool return value alongside the success flag.
    /// </summary>
    private static void BoolEnd(Scope __state, bool __result)
    {
        Lifecycle.Leave(__state, true, __result, null);
    }

    /// <summary>
    /// Forwards the enumerator the target returned, unread, to Lifecycle.
    /// </summary>
    private static void GeneratorEnd(Scope __state, IEnumerator __result)
    {
        Lifecycle.Leave(__state, true, false, __result);
    }

    /// <summary>
    /// A finalizer runs on every exit. With a null exception the postfix has already closed the
    /// Scope, so nothing is done here; this avoids leaving it twice.
    /// </summary>
    private static Exception Fault(Scope __state, Exception __exception)
    {
        if (__exception != null)
        {
            Lifecycle.Leave(__state, false, false, null);
        }
        // Returning the same exception lets it propagate unchanged; returning null would swallow
        // it.
        return __exception;
    }

    /// <summary>
    /// Prefix on the four dispose-group targets, passing only the instance to Lifecycle.Disposed.
    /// </summary>
    private static void Dispose(object __instance)
    {
        Lifecycle.Disposed(__instance);
    }

    /// <summary>
    /// The bool from Plugin.EffectEnter is carried through __state to EffectEnd or EffectFault of
    /// the same call.
    /// </summary>
    private static void EffectEnter(MethodBase __originalMethod, object __instance, out bool __state)
    {
        __state = Plugin.EffectEnter(__originalMethod.MetadataToken, __instance);
    }

    private static void EffectEnd(bool __state)
    {
        Plugin.EffectEnd(__state);
    }

    /// <summary>
    /// Mirrors Fault: EffectEnd runs here only when an exception escaped, because the postfix has
    /// already run on normal return.
    /// </summary>
    private static Exception EffectFault(bool __state, Exception __exception)
    {
        if (__exception != null)
        {
            Plugin.EffectEnd(__state);
        }
        return __exception;
    }

    /// <summary>
    /// Every public static field of OpCodes is an OpCode, so this covers the whole instruction set
    /// Offsets can meet. Dictionary.Add would throw if two fields shared a value.
    /// </summary>
    static Hooks()
    {
        foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            OpCode op = (OpCode)field.GetValue(null);
            Ops.Add(op.Value, op);
        }
    }

    /// <summary>
    /// Builds a string identity for a type so that types resolved from the original IL and the
    /// objects in Harmony's instructions can be compared as text. A rank-2 array adds "[,]" (rank
    /// minus one comma). A generic parameter becomes "!0" at type level or "!!0" at method level. A
    /// constructed generic type lists its arguments' keys inside angle brackets after the
    /// definition's name and assembly.
    /// </summary>
    internal static string TypeKey(Type t)
    {
        if (t.IsByRef) return TypeKey(t.GetElementType()) + "&";
        if (t.IsPointer) return TypeKey(t.GetElementType()) + "*";
        if (t.IsArray) return TypeKey(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        if (t.IsGenericParameter) return (t.DeclaringMethod == null ? "!" : "!!") + t.GenericParameterPosition;
        string key = (t.IsGenericType ? t.GetGenericTypeDefinition().FullName : t.FullName) + "@" + t.Assembly.GetName().Name;
        if (t.IsGenericType) key += "<" + string.Join(",", Array.ConvertAll(t.GetGenericArguments(), TypeKey)) + ">";
        return key;
    }

    /// <summary>
    /// Keys a method by declaring type, name, generic arguments, parameter types, return type and
    /// static flag. Constructors are not MethodInfo, so they take the fixed "System.Void@mscorlib"
    /// return key.
    /// </summary>
    internal static string Signature(MethodBase m)
    {
        MethodInfo mi = m as MethodInfo;
        string generic = m.IsGenericMethod ? "<" + string.Join(",", Array.ConvertAll(m.GetGenericArguments(), TypeKey)) + ">" : "";
        return TypeKey(m.DeclaringType) + "::" + m.Name + generic + "(" + string.Join(",", Array.ConvertAll(m.GetParameters(), p => TypeKey(p.ParameterType))) + "):" + (mi == null ? "System.Void@mscorlib" : TypeKey(mi.ReturnType)) + "#" + m.IsStatic;
    }

    /// <summary>
    /// Decodes the original IL bytes into instruction start offsets, then checks Harmony's list
    /// against them instruction by instruction. Any mismatch in count, opcode, operand, branch
    /// target or variable throws, so a transpiler never inserts marks with offsets that do not
    /// belong to the original body. The result has one offset per entry in codes.
    /// </summary>
    internal static List<int> Offsets(MethodBase method, List<CodeInstruction> codes, ILGenerator generator)
    {
        InstructionVerification verification = new InstructionVerification(method, generator);
        MethodBody body = method.GetMethodBody();
        if (body == null) throw new InvalidOperationException("Original body absent.");
        byte[] bytes = body.GetILAsByteArray();
        List<int> offsets = new List<int>(), operandOffsets = new List<int>(), sizes = new List<int>();
        List<OpCode> ops = new List<OpCode>();
        for (int i = 0; i < bytes.Length;)
        {
            offsets.Add(i);
            short value = bytes[i++];
            // 0xFE introduces a two-byte opcode; a trailing 0xFE with no second byte is rejected.
            if (value == 0xfe)
            {
                if (i == bytes.Length) throw new InvalidOperationException("Truncated original opcode.");
                value = (short)(0xfe00 | bytes[i++]);
            }
            if (!Ops.TryGetValue(value, out OpCode op)) throw new InvalidOperationException("Unknown original opcode.");
            ops.Add(op);
            operandOffsets.Add(i);
            int size;
            switch (op.OperandType)
            {
                case OperandType.ShortInlineI: case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineVar: size = 1; break;
                case OperandType.InlineVar: size = 2; break;
                case OperandType.InlineMethod: case OperandType.InlineField: case OperandType.InlineType: case OperandType.InlineTok:
                case OperandType.InlineString: case OperandType.InlineI: case OperandType.InlineBrTarget: case OperandType.InlinePhi:
                case OperandType.ShortInlineR: size = 4; break;
                case OperandType.InlineI8: case OperandType.InlineR: size = 8; break;
                // A switch operand is a 4-byte count followed by count 4-byte targets, so count 3
                // gives size 16. Bounding count by the remaining bytes keeps 4 * count from
                // overflowing or running past the end.
                case OperandType.InlineSwitch:
                    if (i + 4 > bytes.Length) throw new InvalidOperationException("Truncated original switch.");
                    int count = BitConverter.ToInt32(bytes, i);
                    if (count < 0 || count > (bytes.Length - i - 4) / 4) throw new InvalidOperationException("Invalid original switch.");
                    size = 4 + 4 * count; break;
                case OperandType.InlineNone: size = 0; break;
                // Remaining operand kinds, such as InlineSig, are taken as 4 bytes so decoding can
                // go on; the second pass rejects them.
                default: size = 4; break;
            }
            if (i + size > bytes.Length) throw new InvalidOperationException("Truncated original operand.");
            sizes.Add(size); i += size;
        }
        // Harmony's list must hold exactly one entry per original instruction, or the offsets
        // could not be paired up.
        if (codes.Count != offsets.Count) throw new InvalidOperationException("Original instruction correspondence changed.");
        for (int i = 0; i < codes.Count; i++)
        {
            OpCode op = ops[i], emitted = codes[i].opcode;
            // Harmony presents short branches in long form, so br.s against br is accepted when
            // the names differ only by ".s".
            bool shortBranch = op.OperandType == OperandType.ShortInlineBrTarget && emitted.OperandType == OperandType.InlineBrTarget && op.Name == emitted.Name + ".s";
            if (op != emitted && !shortBranch) throw new InvalidOperationException("Original opcode correspondence changed.");
            object operand = codes[i].operand; int pos = operandOffsets[i];
            switch (op.OperandType)
            {
                case OperandType.InlineNone:
                    if (operand != null) throw new InvalidOperationException("Unexpected original operand.");
                    break;
                case OperandType.InlineField: case OperandType.InlineMethod: case OperandType.InlineTok: case OperandType.InlineType:
                case OperandType.InlineString:
                    // Resolves the original token and compares its key with the key of Harmony's
                    // operand object.
                    if (MemberKey(method, BitConverter.ToInt32(bytes, pos), op.OperandType) != IncomingKey(operand)) throw new InvalidOperationException("Original member correspondence changed.");
                    break;
                case OperandType.ShortInlineBrTarget: case OperandType.InlineBrTarget:
                    // A branch target is the next instruction's offset plus the signed
                    // displacement. For example, br.s at 10 has its operand at 11 and size 1, so
                    // rel 5 targets 17, and the index of 17 in offsets must equal the index of the
                    // instruction carrying the label. IndexOf gives -1 for a non-start offset,
                    // which never equals LabelOrdinal's result.
                    int rel = op.OperandType == OperandType.ShortInlineBrTarget ? (sbyte)bytes[pos] : BitConverter.ToInt32(bytes, pos);
                    if (LabelOrdinal(codes, operand) != offsets.IndexOf(pos + sizes[i] + rel)) throw new InvalidOperationException("Original branch correspondence changed.");
                    break;
                case OperandType.InlineSwitch:
                    Label[] labels = operand as Label[]; int count = BitConverter.ToInt32(bytes, pos);
                    if (labels == null || labels.Length != count) throw new InvalidOperationException("Original switch correspondence changed.");
                    // Switch displacements are relative to the end of the whole switch, which
                    // includes the count and table, so pos + sizes[i] is the base for every entry.
                    for (int k = 0; k < count; k++)
                    {
                        int target = BitConverter.ToInt32(bytes, pos + 4 + 4 * k);
                        if (LabelOrdinal(codes, labels[k]) != offsets.IndexOf(pos + sizes[i] + target)) throw new InvalidOperationException("Original switch target changed.");
                    }
                    break;
                case OperandType.InlineVar: case OperandType.ShortInlineVar:
                    // Tells argument opcodes from local-variable opcodes so
                    // InstructionVerification can check the operand against the right kind of
                    // slot.
                    bool argument = op == OpCodes.Ldarg || op == OpCodes.Ldarg_S || op == OpCodes.Ldarga || op == OpCodes.Ldarga_S || op == OpCodes.Starg || op == OpCodes.Starg_S;
                    int ordinal = op.OperandType == OperandType.InlineVar ? BitConverter.ToUInt16(bytes, pos) : bytes[pos];
                    verification.Variable(op, operand, ordinal, argument);
                    break;
                case OperandType.ShortInlineI:
                    // ldc.i4.s must arrive as an sbyte with the same value; a widened int would
                    // fail here.
                    if (!(operand is sbyte) || (sbyte)operand != (sbyte)bytes[pos]) throw new InvalidOperationException("Original constant changed.");
                    break;
                case OperandType.InlineI:
                    if (!(operand is int) || (int)operand != BitConverter.ToInt32(bytes, pos)) throw new InvalidOperationException("Original constant changed.");
                    break;
                case OperandType.InlineI8:
                    if (!(operand is long) || (long)operand != BitConverter.ToInt64(bytes, pos)) throw new InvalidOperationException("Original constant changed.");
                    break;
                case OperandType.InlineR: case OperandType.ShortInlineR:
                    // Compared byte by byte rather than with ==, so NaN values, which never equal
                    // themselves, still match.
                    if (op.OperandType == OperandType.ShortInlineR ? !(operand is float) : !(operand is double)) throw new InvalidOperationException("Original float operand kind changed.");
                    byte[] raw = op.OperandType == OperandType.ShortInlineR ? BitConverter.GetBytes((float)operand) : BitConverter.GetBytes((double)operand);
                    for (int j = 0; j < raw.Length; j++) if (raw[j] != bytes[pos + j]) throw new InvalidOperationException("Original float changed.");
                    break;
                default:
                    // Reached by operand kinds that have no correspondence rule, such as InlineSig
                    // and InlinePhi.
                    throw new InvalidOperationException("Unsupported original correspondence operand.");
            }
        }
        return offsets;
    }

    /// <summary>
    /// Returns the index of the one instruction that carries the label, throwing if none or more
    /// than one does.
    /// </summary>
    private static int LabelOrdinal(IList<CodeInstruction> codes, object operand)
    {
        if (!(operand is Label)) throw new InvalidOperationException("Original branch label missing.");
        Label label = (Label)operand; int result = -1;
        for (int i = 0; i < codes.Count; i++) if (codes[i].labels.Contains(label))
        {
            if (result != -1) throw new InvalidOperationException("Ambiguous original branch label.");
            result = i;
        }
        if (result < 0) throw new InvalidOperationException("Unbound original branch label.");
        return result;
    }

    /// <summary>
    /// Uses the same key format as MemberKey. Strings are Base64 of UTF-8, so their content cannot
    /// clash with the other prefixes.
    /// </summary>
    private static string IncomingKey(object operand)
    {
        if (operand is string) return "str:" + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)operand));
        MethodBase method = operand as MethodBase;
        if (method != null) return "method:" + Signature(method);
        FieldInfo field = operand as FieldInfo;
        if (field != null) return "field:" + TypeKey(field.DeclaringType) + "::" + field.Name + ":" + TypeKey(field.FieldType);
        Type type = operand as Type;
        if (type != null) return "type:" + TypeKey(type);
        throw new InvalidOperationException("Unbound original member operand.");
    }

    /// <summary>
    /// Generic context for token resolution, null when the declaring type or the method is not
    /// generic.
    /// </summary>
    private static Type[] TypeArgs(MethodBase m) => m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
    private static Type[] MethodArgs(MethodBase m) => m.IsGenericMethod ? m.GetGenericArguments() : null;
    /// <summary>
    /// Resolves a token from the method's own module and formats it exactly as IncomingKey formats
    /// the matching operand object.
    /// </summary>
    private static string MemberKey(MethodBase context, int token, OperandType kind)
    {
        if (kind == OperandType.InlineString) return "str:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(context.Module.ResolveString(token)));
        if (kind == OperandType.InlineMethod) return "method:" + Signature(context.Module.ResolveMethod(token, TypeArgs(context), MethodArgs(context)));
        if (kind == OperandType.InlineField) { FieldInfo field = context.Module.ResolveField(token, TypeArgs(context), MethodArgs(context)); return "field:" + TypeKey(field.DeclaringType) + "::" + field.Name + ":" + TypeKey(field.FieldType); }
        if (kind == OperandType.InlineType) return "type:" + TypeKey(context.Module.ResolveType(token, TypeArgs(context), MethodArgs(context)));
        // An ldtoken operand may resolve to a type, method or field, and each one keeps that
        // kind's prefix.
        if (kind == OperandType.InlineTok)
        {
            MemberInfo member = context.Module.ResolveMember(token, TypeArgs(context), MethodArgs(context));
            if (member is Type) return "type:" + TypeKey((Type)member);
            if (member is MethodBase) return "method:" + Signature((MethodBase)member);
            FieldInfo field = member as FieldInfo; if (field != null) return "field:" + TypeKey(field.DeclaringType) + "::" + field.Name + ":" + TypeKey(field.FieldType);
        }
        throw new InvalidOperationException("Unsupported bound token operand.");
    }

    internal static void MoveBegins(CodeInstruction original, CodeInstruction first)
    {
        // Move the region beginnings to the new first instruction and leave ending boundaries behind.
        for (int i = 0; i < original.blocks.Count;)
        {
            // i advances only past end blocks; RemoveAt shifts the next block into slot i, so no
            // increment is needed then.
            ExceptionBlock block = original.blocks[i]; if (block.blockType == ExceptionBlockType.EndExceptionBlock) { i++; continue; }
            first.blocks.Add(block); original.blocks.RemoveAt(i);
        }
    }

    /// <summary>
    /// Finds private static Lifecycle methods by name for the call instructions Witness emits.
    /// </summary>
    private static MethodInfo Life(string name) => typeof(Lifecycle).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>
    /// True for a ret directly after a tail-prefixed call. For tail. call X; ret, the ret is at i,
    /// the call at i-1 and tail. at i-2. Nothing may be inserted between a tail call and its ret.
    /// </summary>
    private static bool TailReturn(List<CodeInstruction> c, int i)
    {
        if (c[i].opcode != OpCodes.Ret || i < 1) return false;
        for (int j = i - 2; j >= 0 && c[j].opcode.OpCodeType == OpCodeType.Prefix; j--) if (c[j].opcode == OpCodes.Tailcall) return true;
        return false;
    }

    /// <summary>
    /// Before most instructions, pushes the target's token and the original byte offset and calls
    /// Lifecycle.Mark. Incoming labels and region starts move onto the inserted first instruction,
    /// so branches and exception regions cover the mark too. Marks are skipped after a prefix
    /// opcode, which must stay next to the instruction it modifies, and before a tail-call ret.
    /// </summary>
    private static IEnumerable<CodeInstruction> Witness(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions); List<int> offsets = Offsets(__originalMethod, code, generator); int token = __originalMethod.MetadataToken;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction c = code[i]; int offset = offsets[i];
            if (!TailReturn(code, i) && (i == 0 || code[i - 1].opcode.OpCodeType != OpCodeType.Prefix)) { CodeInstruction mark = new CodeInstruction(OpCodes.Ldc_I4, token); mark.labels.AddRange(c.labels); c.labels.Clear(); MoveBegins(c, mark); yield return mark; yield return new CodeInstruction(OpCodes.Ldc_I4, offset); yield return new CodeInstruction(OpCodes.Call, Life("Mark")); }
            // At these two token and offset pairs, Dup copies the top stack value before the
            // original instruction so PathRead receives it as well.
            if ((token == 0x60026DB && offset == 0x147) || (token == 0x600075E && offset == 0x9C)) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Call, Life("PathRead")); }
            yield return c;
            // Only the newobj at offset 1 is tagged: the new object is copied and passed to Born
            // with the token.
            if (Factory(token) || token == 0x6000758) { if (offset == 1 && c.opcode == OpCodes.Newobj) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Ldc_I4, token); yield return new CodeInstruction(OpCodes.Call, Life("Born")); } }
            if (token == 0x600075E && offset == 0xA2) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Call, Life("Snapshot")); }
            // After a load of the static field HumanPlayer of type AgeOfGladiators, the loaded
            // value is copied to Human. GetType with true throws if that type cannot be found.
            FieldInfo f = c.operand as FieldInfo; if (c.opcode == OpCodes.Ldsfld && f != null && f.Name == "HumanPlayer" && f.DeclaringType == NativeContract.Game.GetType("AgeOfGladiators", true)) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Call, Life("Human")); }
            // Emitted after the instruction at offset 0x3B5, with no stack value passed.
            if (token == 0x60026E7 && offset == 0x3B5) yield return new CodeInstruction(OpCodes.Call, Life("Published"));
        }
    }

    /// <summary>
    /// Inserts a Plugin.EffectStep call before every call, callvirt, stfld, stsfld and prefix
    /// opcode, moving labels and region starts onto it. Nothing is inserted after a prefix. For
    /// constrained. callvirt, the step goes before constrained. and not before callvirt.
    /// </summary>
    private static IEnumerable<CodeInstruction> EffectWitness(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        // The offsets serve to verify the body and to find offset 2 in 0x6000038.
        List<int> offsets = Offsets(__originalMethod, code, generator);
        bool prefixed = false;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction c = code[i]; bool prefix = c.opcode.OpCodeType == OpCodeType.Prefix;
            if (!prefixed && (prefix || c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Stfld || c.opcode == OpCodes.Stsfld))
            {
                CodeInstruction witness = new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("EffectStep", BindingFlags.Static | BindingFlags.NonPublic));
                witness.labels.AddRange(c.labels); c.labels.Clear(); MoveBegins(c, witness); yield return witness;
            }
            yield return c;
            prefixed = prefix;
            // Plugin.GoldWritten is called after the instruction at offset 2 of 0x6000038 only.
            if (__originalMethod.MetadataToken == 0x6000038 && offsets[i] == 2) yield return new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("GoldWritten", BindingFlags.Static | BindingFlags.NonPublic));
        }
    }
}
