/*
 * Checks that specific game methods still have exactly the expected IL, then invokes two of them
 * from queued requests inside a BepInEx plugin. NativeIdentity binds each table row to a method
 * found by a string signature and compares its IL bytes, metadata operands, locals and exception
 * clauses against recorded values; it can also map a Harmony instruction list back onto IL
 * offsets. Plugin builds the shared ClaimFence, SourceLedger, World and DeferredBridge in Awake
 * and installs hooks before sealing the contract. Dispatch publishes a ClaimFence.Claim in
 * NativeHooks.Offered only while the bound method runs. Any startup exception sets a flag that
 * makes Update and Pump return at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using HarmonyLib;

namespace GarvaRel.OldWorld
{
    static class NativeIdentity
    {
        /// <summary>
        /// Bound methods keyed by the token written in their table row. Bind clears and refills it;
        /// Token and Plugin.Dispatch read it. Find returns declared methods, which are generic
        /// definitions, so Token normalizes closed generic methods before searching.
        /// </summary>
        internal static readonly Dictionary<int, MethodBase> Methods = new Dictionary<int, MethodBase>();
        /// <summary>
        /// Every public static OpCodes field keyed by its 16-bit value, so one-byte opcodes and the
        /// two-byte 0xFE-prefixed ones share one lookup.
        /// </summary>
        static readonly Dictionary<short, OpCode> Ops = new Dictionary<short, OpCode>();
        static NativeIdentity()
        {
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var op = (OpCode)f.GetValue(null);
                Ops.Add(op.Value, op);
            }
        }
        /// <summary>
        /// Builds a name that is stable across loads: element types recurse with a suffix, generic
        /// parameters become "!n" for a type parameter or "!!n" for a method parameter, and other
        /// types become full name plus "@" plus assembly simple name. Generic types use the
        /// definition's name followed by "&lt;args&gt;". For example, a two-dimensional array gives
        /// the element key followed by "[,]", because the rank 2 yields one comma.
        /// </summary>
        internal static string TypeKey(Type t)
        {
            if (t.IsByRef) return TypeKey(t.GetElementType()) + "&";
            if (t.IsPointer) return TypeKey(t.GetElementType()) + "*";
            if (t.IsArray) return TypeKey(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsGenericParameter) return (t.DeclaringMethod == null ? "!" : "!!") + t.GenericParameterPosition;
            string k = (t.IsGenericType ? t.GetGenericTypeDefinition().FullName : t.FullName) + "@" + t.Assembly.GetName().Name;
            if (t.IsGenericType) k += "<" + string.Join(",", Array.ConvertAll(t.GetGenericArguments(), TypeKey)) + ">";
            return k;
        }
        /// <summary>
        /// Key format: type key, "::", name, method generic arguments, parameter keys in
        /// parentheses, ":" and return key, then "#True" or "#False" for IsStatic. Constructors
        /// have no MethodInfo, so they take the fixed return text "System.Void@mscorlib".
        /// </summary>
        internal static string Signature(MethodBase m)
        {
            var r = m as MethodInfo;
            string gen = m.IsGenericMethod ? "<" + string.Join(",", Array.ConvertAll(m.GetGenericArguments(), TypeKey)) + ">" : "";
            return TypeKey(m.DeclaringType) + "::" + m.Name + gen + "(" + string.Join(",", Array.ConvertAll(m.GetParameters(), p => TypeKey(p.ParameterType))) + "):" + (r == null ? "System.Void@mscorlib" : TypeKey(r.ReturnType)) + "#" + m.IsStatic;
        }
        /// <summary>
        /// Reverse lookup by linear scan over Methods. It throws rather than returning a default,
        /// so a caller can never act on an unbound method.
        /// </summary>
        internal static int Token(MethodBase m)
        {
            var r = m as MethodInfo;
            if (r != null && r.IsGenericMethod && !r.IsGenericMethodDefinition) m = r.GetGenericMethodDefinition();
            foreach (var e in Methods) if (e.Value == m) return e.Key;
            throw new InvalidOperationException("Unbound original method identity.");
        }
        /// <summary>
        /// Fields in the binding rows are Base64 UTF-8 text, which keeps "|", ";" and ":"
        /// separators out of names and signatures.
        /// </summary>
        internal static string Decode(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        /// <summary>
        /// The type lookup throws if the type is missing. Both declared methods and constructors
        /// are compared by Signature, and a second match throws, so the result is unique within the
        /// type.
        /// </summary>
        internal static MethodBase Find(Assembly assembly, string type, string signature)
        {
            Type t = assembly.GetType(type, true);
            MethodBase found = null;
            foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) if (Signature(m) == signature) { if (found != null) throw new InvalidOperationException("Ambiguous body identity."); found = m; }
            foreach (var c in t.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) if (Signature(c) == signature) { if (found != null) throw new InvalidOperationException("Ambiguous ctor identity."); found = c; }
            if (found == null) throw new InvalidOperationException("Bound signature missing: " + signature);
            return found;
        }
        /// <summary>
        /// Two hex digits per byte. An odd trailing character is ignored because the length is
        /// halved with integer division.
        /// </summary>
        static byte[] Hex(string s) { var r = new byte[s.Length / 2]; for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(s.Substring(i * 2, 2), 16); return r; }
        /// <summary>
        /// Each row is "assemblyKey|hexToken|b64Type|b64Signature|hexIL|b64OperandMap|b64Shape".
        /// The assembly key must exist in the dictionary, and a duplicate token makes Methods.Add
        /// throw. Methods is cleared first, so after an exception it holds only the rows bound
        /// before it.
        /// </summary>
        internal static void Bind(Dictionary<string, Assembly> assemblies)
        {
            Methods.Clear();
            foreach (var row in NativeBindings.Rows)
            {
                string[] f = row.Split('|'); var asm = assemblies[f[0]]; string[] rest = new string[f.Length - 1]; Array.Copy(f, 1, rest, 0, rest.Length);
                int token = Convert.ToInt32(rest[0], 16); var m = Find(asm, Decode(rest[1]), Decode(rest[2]));
                // Verify runs before Add, so a method whose body no longer matches is never
                // stored. Only the row with token 0x060000A4 is checked with the startup prefix
                // skipped.
                Verify(m, Hex(rest[3]), Decode(rest[4]), Decode(rest[5]), token == 0x060000A4); Methods.Add(token, m);
            }
        }
        /// <summary>
        /// Decodes the method's IL and requires Harmony's instruction list to match it one for one:
        /// opcode, member identity, branch and switch targets, variables and constants. It returns
        /// the byte offset of each instruction, indexed like codes.
        /// </summary>
        internal static int[] OriginalOffsets(MethodBase method, IList<CodeInstruction> codes)
        {
            var body = method.GetMethodBody(); if (body == null) throw new InvalidOperationException("Original body absent.");
            byte[] il = body.GetILAsByteArray();
            var offsets = new List<int>(); var operands = new List<int>(); var sizes = new List<int>(); var kinds = new List<OpCode>();
            // The first pass records each instruction's start offset, opcode, operand start and
            // operand size. It throws on truncation or an opcode missing from Ops.
            for (int i = 0; i < il.Length; )
            {
                offsets.Add(i); short raw = il[i++];
                // 0xFE introduces a two-byte opcode; the second byte is combined into 0xFExx to
                // match OpCode.Value.
                if (raw == 0xfe) { if (i == il.Length) throw new InvalidOperationException("Truncated original opcode."); raw = (short)(0xfe00 | il[i++]); }
                OpCode op; if (!Ops.TryGetValue(raw, out op)) throw new InvalidOperationException("Unknown original opcode.");
                kinds.Add(op); operands.Add(i); int sz;
                switch (op.OperandType)
                {
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: sz = 1; break;
                    case OperandType.InlineVar: sz = 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: sz = 8; break;
                    case OperandType.InlineSwitch:
                        if (i + 4 > il.Length) throw new InvalidOperationException("Truncated original switch.");
                        // The count must be non-negative and must fit its 4-byte targets in the
                        // remaining bytes. This keeps 4 + 4 * count from overflowing or reading
                        // past the end.
                        int count = BitConverter.ToInt32(il, i); if (count < 0 || count > (il.Length - i - 4) / 4) throw new InvalidOperationException("Invalid original switch.");
                        sz = 4 + 4 * count; break;
                    case OperandType.InlineNone: sz = 0; break;
                    default: sz = 4; break;
                }
                if (i + sz > il.Length) throw new InvalidOperationException("Truncated original operand.");
                sizes.Add(sz); i += sz;
            }
            // The second pass compares instruction i of the IL with codes[i]. A different count
            // means instructions were added or removed.
            if (codes.Count != offsets.Count) throw new InvalidOperationException("Original instruction correspondence changed.");
            for (int i = 0; i < codes.Count; i++)
            {
                OpCode op = kinds[i], expected = codes[i].opcode;
                // The IL may hold a short branch such as "br.s" where the instruction list holds
                // the long form "br". That pair alone is accepted as the same opcode.
                bool shortBranch = op.OperandType == OperandType.ShortInlineBrTarget && expected.OperandType == OperandType.InlineBrTarget && op.Name == expected.Name + ".s";
                if (op != expected && !shortBranch) throw new InvalidOperationException("Original opcode correspondence changed.");
                object code = codes[i].operand; int operand = operands[i];
                switch (op.OperandType)
                {
                    case OperandType.InlineNone: if (code != null) throw new InvalidOperationException("Unexpected original operand."); break;
                    case OperandType.InlineField: case OperandType.InlineMethod: case OperandType.InlineString: case OperandType.InlineTok: case OperandType.InlineType:
                        if (MemberKey(method, BitConverter.ToInt32(il, operand), op.OperandType) != IncomingKey(code)) throw new InvalidOperationException("Original member correspondence changed."); break;
                    case OperandType.InlineBrTarget: case OperandType.ShortInlineBrTarget:
                        {
                            // Branch displacement is relative to the end of the operand. For
                            // example, br.s at offset 10 has its operand at 11 with size 1, so rel
                            // 5 targets 17. The target instruction's index must equal the index of
                            // the instruction carrying the label.
                            int rel = op.OperandType == OperandType.ShortInlineBrTarget ? (sbyte)il[operand] : BitConverter.ToInt32(il, operand);
                            if (LabelOrdinal(codes, code) != offsets.IndexOf(operand + sizes[i] + rel)) throw new InvalidOperationException("Original branch correspondence changed."); break;
                        }
                    case OperandType.InlineSwitch:
                        {
                            Label[] labels = code as Label[]; int count = BitConverter.ToInt32(il, operand);
                            if (labels == null || labels.Length != count) throw new InvalidOperationException("Original switch correspondence changed.");
                            // Switch targets are relative to the end of the whole table, operand +
                            // 4 + 4 * count, which is what operand + sizes[i] gives here.
                            for (int j = 0; j < count; j++) if (LabelOrdinal(codes, labels[j]) != offsets.IndexOf(operand + sizes[i] + BitConverter.ToInt32(il, operand + 4 + 4 * j))) throw new InvalidOperationException("Original switch target changed."); break;
                        }
                    case OperandType.InlineVar: case OperandType.ShortInlineVar:
                        {
                            LocalBuilder local = code as LocalBuilder;
                            bool arg = op == OpCodes.Ldarg || op == OpCodes.Ldarg_S || op == OpCodes.Ldarga || op == OpCodes.Ldarga_S || op == OpCodes.Starg || op == OpCodes.Starg_S;
                            int expectedOperand = op.OperandType == OperandType.InlineVar ? BitConverter.ToUInt16(il, operand) : il[operand];
                            // For instance methods the IL argument index counts `this` as 0, and
                            // the expected operand is one lower, cast back to the operand width.
                            // IL ldarg.s 2 therefore expects byte 1, and IL index 0 becomes byte
                            // 255 or short -1.
                            if (arg && !method.IsStatic) expectedOperand = op.OperandType == OperandType.InlineVar ? (short)(expectedOperand - 1) : (byte)(expectedOperand - 1);
                            // Argument opcodes must carry a boxed short (long form) or byte (short
                            // form). Local opcodes must carry a LocalBuilder, whose LocalIndex is
                            // then compared.
                            if (arg ? op.OperandType == OperandType.InlineVar ? !(code is short) : !(code is byte) : local == null) throw new InvalidOperationException("Original variable operand kind changed.");
                            int actual = arg ? Convert.ToInt32(code) : local.LocalIndex; if (actual != expectedOperand) throw new InvalidOperationException("Original variable correspondence changed."); break;
                        }
                    // ShortInlineI operands are signed bytes, so 0xFF compares as -1.
                    case OperandType.ShortInlineI: if (Convert.ToInt32(code) != (sbyte)il[operand]) throw new InvalidOperationException("Original constant changed."); break;
                    case OperandType.InlineI: if (Convert.ToInt32(code) != BitConverter.ToInt32(il, operand)) throw new InvalidOperationException("Original constant changed."); break;
                    case OperandType.InlineI8: if (Convert.ToInt64(code) != BitConverter.ToInt64(il, operand)) throw new InvalidOperationException("Original constant changed."); break;
                    case OperandType.InlineR: case OperandType.ShortInlineR:
                        // Floats are compared byte for byte with the IL rather than by value, so
                        // NaN payloads and -0.0 must match exactly.
                        byte[] v = op.OperandType == OperandType.ShortInlineR ? BitConverter.GetBytes((float)code) : BitConverter.GetBytes((double)code);
                        for (int j = 0; j < v.Length; j++) if (v[j] != il[operand + j]) throw new InvalidOperationException("Original float changed."); break;
                    // Any other operand kind, including InlineSig, ends the correspondence with an
                    // exception.
                    default: throw new InvalidOperationException("Unsupported original correspondence operand.");
                }
            }
            return offsets.ToArray();
        }
        /// <summary>
        /// A label counts only if exactly one instruction carries it. A missing or duplicated label
        /// throws.
        /// </summary>
        static int LabelOrdinal(IList<CodeInstruction> codes, object operand)
        {
            if (!(operand is Label)) throw new InvalidOperationException("Original branch label missing.");
            Label label = (Label)operand; int found = -1;
            for (int i = 0; i < codes.Count; i++) if (codes[i].labels.Contains(label)) { if (found != -1) throw new InvalidOperationException("Ambiguous original branch label."); found = i; }
            if (found < 0) throw new InvalidOperationException("Unbound original branch label.");
            return found;
        }
        /// <summary>
        /// Produces the same key text as MemberKey, so an operand from the instruction list can be
        /// compared with a token resolved from raw IL.
        /// </summary>
        static string IncomingKey(object operand)
        {
            if (operand is string) return "str:" + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)operand));
            MethodBase m = operand as MethodBase; if (m != null) return "method:" + Signature(m);
            FieldInfo f = operand as FieldInfo; if (f != null) return "field:" + TypeKey(f.DeclaringType) + "::" + f.Name + ":" + TypeKey(f.FieldType);
            Type t = operand as Type; if (t != null) return "type:" + TypeKey(t);
            throw new InvalidOperationException("Unbound original member operand.");
        }
        /// <summary>
        /// Generic context for token resolution; null when the declaring type or method is not
        /// generic.
        /// </summary>
        static Type[] TypeArgs(MethodBase m) { return m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null; }
        static Type[] MethodArgs(MethodBase m) { return m.IsGenericMethod ? m.GetGenericArguments() : null; }
        /// <summary>
        /// Resolves a metadata token in the context method's module and formats it as a "str:",
        /// "method:", "field:" or "type:" key.
        /// </summary>
        static string MemberKey(MethodBase context, int token, OperandType kind)
        {
            if (kind == OperandType.InlineString) return "str:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(context.Module.ResolveString(token)));
            if (kind == OperandType.InlineMethod) return "method:" + Signature(context.Module.ResolveMethod(token, TypeArgs(context), MethodArgs(context)));
            if (kind == OperandType.InlineField) { var f = context.Module.ResolveField(token, TypeArgs(context), MethodArgs(context)); return "field:" + TypeKey(f.DeclaringType) + "::" + f.Name + ":" + TypeKey(f.FieldType); }
            if (kind == OperandType.InlineType) return "type:" + TypeKey(context.Module.ResolveType(token, TypeArgs(context), MethodArgs(context)));
            // An ldtoken operand can be a type, method or field. Anything else falls through to
            // the exception below.
            if (kind == OperandType.InlineTok) { var m = context.Module.ResolveMember(token, TypeArgs(context), MethodArgs(context)); var ty = m as Type; if (ty != null) return "type:" + TypeKey(ty); var me = m as MethodBase; if (me != null) return "method:" + Signature(me); var f = m as FieldInfo; if (f != null) return "field:" + TypeKey(f.DeclaringType) + "::" + f.Name + ":" + TypeKey(f.FieldType); }
            throw new InvalidOperationException("Unsupported bound token operand.");
        }
        /// <summary>
        /// Accepts a fixed 17-byte start of the startup body and returns its length for Verify to
        /// skip.
        /// </summary>
        static int Prefix(MethodBase m, byte[] code)
        {
            // The expected layout is ldnull (0x14), ldc.i4.0 (0x16), then three call instructions
            // (0x28) at offsets 2, 7 and 12. Each call takes a 4-byte token, which gives 2 + 3 * 5
            // = 17 bytes.
            if (code.Length < 17 || code[0] != 0x14 || code[1] != 0x16 || code[2] != 0x28 || code[7] != 0x28 || code[12] != 0x28) throw new InvalidOperationException("Official startup prefix absent.");
            string[] types = { "BepInEx.Preloader.PreloaderConsoleListener", "BepInEx.Bootstrap.Chainloader", "BepInEx.Bootstrap.Chainloader" };
            string[] names = { "get_LogEvents", "Initialize", "Start" }; string[] assemblies = { "BepInEx.Preloader", "BepInEx", "BepInEx" }; int[] counts = { 0, 3, 0 };
            MethodInfo[] found = new MethodInfo[3];
            // The token for call i sits at 3 + 5 * i. Its target must have the listed declaring
            // type, name, assembly, static flag and parameter count.
            for (int i = 0; i < 3; i++) { var token = m.Module.ResolveMethod(BitConverter.ToInt32(code, 3 + 5 * i)) as MethodInfo; if (token == null || token.DeclaringType.FullName != types[i] || token.Name != names[i] || token.DeclaringType.Assembly.GetName().Name != assemblies[i] || !token.IsStatic || token.GetParameters().Length != counts[i]) throw new InvalidOperationException("Foreign startup prefix."); found[i] = token; }
            // Parameter counts alone would accept overloads. This line also pins Initialize's
            // parameter types and all three return types.
            var p = found[1].GetParameters(); if (p[0].ParameterType != typeof(string) || p[1].ParameterType != typeof(bool) || p[2].ParameterType != typeof(System.Collections.Generic.ICollection<BepInEx.Logging.LogEventArgs>) || found[0].ReturnType != typeof(System.Collections.Generic.List<BepInEx.Logging.LogEventArgs>) || found[1].ReturnType != typeof(void) || found[2].ReturnType != typeof(void)) throw new InvalidOperationException("Foreign startup signature.");
            return 17;
        }
        /// <summary>
        /// Compares a bound body with the recorded IL. Metadata tokens are checked by resolved
        /// identity instead of by raw value. Every other byte, then the locals and exception
        /// clauses, must match exactly.
        /// </summary>
        internal static void Verify(MethodBase m, byte[] expected, string operandMap, string shape, bool startup)
        {
            var body = m.GetMethodBody(); if (body == null) throw new InvalidOperationException("Bound body absent.");
            // With the startup prefix skipped, all offsets below, including operand-map keys and
            // exception clause offsets, are relative to the first byte after the prefix.
            byte[] code = body.GetILAsByteArray(); int skip = startup ? Prefix(m, code) : 0;
            if (code.Length - skip != expected.Length) throw new InvalidOperationException("Native body length changed.");
            var need = new Dictionary<int, string>();
            // The map is "operandOffset:b64Key" entries joined by ";". An empty string gives an
            // empty map, so a body with no metadata operands passes.
            if (operandMap.Length != 0) foreach (string e in operandMap.Split(';')) { var f = e.Split(new[] { ':' }, 2); need.Add(int.Parse(f[0]), Decode(f[1])); }
            byte[] body2 = new byte[expected.Length]; Array.Copy(code, skip, body2, 0, body2.Length); int p = 0;
            while (p < body2.Length)
            {
                short raw = body2[p++]; if (raw == 0xfe) raw = (short)(0xfe00 | body2[p++]);
                OpCode op; if (!Ops.TryGetValue(raw, out op)) throw new InvalidOperationException("Unknown IL opcode.");
                int size;
                switch (op.OperandType)
                {
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: size = 1; break;
                    case OperandType.InlineVar: size = 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: size = 8; break;
                    case OperandType.InlineSwitch: size = 4 + 4 * BitConverter.ToInt32(body2, p); break;
                    case OperandType.InlineNone: size = 0; break;
                    default: size = 4; break;
                }
                if (p + size > body2.Length) throw new InvalidOperationException("Truncated bound body.");
                if (op.OperandType == OperandType.InlineString || op.OperandType == OperandType.InlineMethod || op.OperandType == OperandType.InlineField || op.OperandType == OperandType.InlineType || op.OperandType == OperandType.InlineTok)
                {
                    // Map keys are operand offsets, not instruction offsets. The token is read
                    // from body2 before the overwrite on the next line, so its real identity is
                    // what gets checked.
                    string key; if (!need.TryGetValue(p, out key) || MemberKey(m, BitConverter.ToInt32(body2, p), op.OperandType) != key) throw new InvalidOperationException("Native operand identity changed: " + Signature(m) + " offset " + p);
                    // The expected bytes are copied over the token so the final byte comparison
                    // ignores token values. Removing the entry means each recorded operand is used
                    // only once.
                    Array.Copy(expected, p, body2, p, 4); need.Remove(p);
                }
                if (op.OperandType == OperandType.InlineSig) throw new InvalidOperationException("Unbound calli signature.");
                p += size;
            }
            // Leftover entries mean the body has fewer metadata operands than were recorded.
            if (need.Count != 0) throw new InvalidOperationException("Missing metadata operand.");
            for (int i = 0; i < expected.Length; i++) if (expected[i] != body2[i]) throw new InvalidOperationException("Native opcode/value/branch changed.");
            // Shape text: "1" or "0" for InitLocals, then ";L:type:pinned" per local, then per
            // clause ";E:flags,tryOffset,tryLength,handlerOffset,handlerLength,filterOffset or
            // -1,catch type key or empty".
            var lv = new StringBuilder(); lv.Append(body.InitLocals ? "1" : "0");
            foreach (LocalVariableInfo l in body.LocalVariables) lv.Append(";L:").Append(TypeKey(l.LocalType)).Append(":").Append(l.IsPinned ? "1" : "0");
            foreach (ExceptionHandlingClause c in body.ExceptionHandlingClauses) lv.Append(";E:").Append((int)c.Flags).Append(',').Append(c.TryOffset - skip).Append(',').Append(c.TryLength).Append(',').Append(c.HandlerOffset - skip).Append(',').Append(c.HandlerLength).Append(',').Append(c.Flags == ExceptionHandlingClauseOptions.Filter ? c.FilterOffset - skip : -1).Append(',').Append((int)c.Flags == (int)ExceptionHandlingClauseOptions.Clause ? TypeKey(c.CatchType) : "");
            if (lv.ToString() != shape) throw new InvalidOperationException("Native locals/EH changed.");
        }
    }
    static class NativePhase
    {
        /// <summary>
        /// Fifteen rows of three integers. Within each group sharing a first value, the third
        /// column counts up from 1.
        /// </summary>
        internal static readonly int[,] Rows = {
{14165, 190, 1},{14165, 275, 2},{14165, 385, 3},{14165, 497, 4},{14165, 666, 5},{14165, 782, 6},{14165, 966, 7},{14165, 1093, 8},{14165, 1138, 9},{16788, 98, 1},
{12195, 195, 1},{12195, 283, 2},{12195, 314, 3},
{12202, 2113, 1},{12202, 2447, 2}
}; }
    [BepInPlugin("lanrenix.oldworld.0.1.1", "Lanrenix Old World", "0.1.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal ClaimFence Fence;
        internal SourceLedger Source;
        internal World World;
        internal DeferredBridge Bridge;
        Harmony harmony;
        /// <summary>
        /// Thread id taken in Awake. Pump returns on any other thread, and the id is also passed to
        /// SourceLedger and World.
        /// </summary>
        int mainThread;
        /// <summary>
        /// Set by a failed Awake or by OnDestroy. Update and Pump check it first.
        /// </summary>
        bool failed;
        void Awake()
        {
            mainThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                // The contract starts from the directory three levels above this plugin's
                // assembly.
                NativeContract.Startup(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../../..")));
                // Fence is created first so the catch block can retire it if a later step throws.
                // Host is set before Install.
                Fence = new ClaimFence(); Source = new SourceLedger(Fence, mainThread); World = new World(Fence, Source, mainThread); NativeHooks.Host = this;
                harmony = new Harmony("lanrenix.oldworld.0.1.1"); NativeHooks.Install(harmony);
                // Seal runs only after the hooks are installed. Bridge is created last, so it
                // stays null after any earlier failure.
                NativeContract.Seal(); Bridge = new DeferredBridge(Fence, Read, Dispatch, Stop, s => Logger.LogInfo(s));
            }
            catch (Exception e) { failed = true; if (Fence != null) Fence.Retire(); Logger.LogError("Old-World-Aufnahme gesperrt: " + e.GetType().Name + ": " + e.Message); }
        }
        void Update()
        {
            if (failed || Source == null) return;
            var wave = Source.Current;
            // Retires the fence whenever the current wave fails the purity check. This runs every
            // frame.
            if (wave != null && !Source.Pure(wave)) Fence.Retire();
        }
        internal void Pump()
        {
            // Only the recorded main thread may advance the ledger and bridge.
            if (failed || Thread.CurrentThread.ManagedThreadId != mainThread) return;
            // Completes the pending pump for the current wave's client, or for null when there is
            // no wave, then finishes any save. Each step captures through World.Capture before the
            // bridge is pumped.
            Source.PumpComplete(Source.Current == null ? null : Source.Current.Client, w => World.Capture(w));
            Source.FinishSaveAtPump(w => World.Capture(w)); if (Bridge != null) Bridge.Pump();
        }
        GarvaRel.Modules.Reply Read(GarvaRel.Modules.Request request)
        {
            // If the contract is no longer intact, the source is retired and an error reply with
            // Mode "unknown" is returned instead of reading the world.
            if (!NativeContract.Intact()) { Source.Retire(); return new GarvaRel.Modules.Reply { Ok = false, Error = "Die eigene Spielanbindung hat sich geändert.", Mode = "unknown" }; }
            return World.Read(request);
        }
        void Dispatch(DeferredBridge.Work work)
        {
            ClaimFence.Claim claim = null;
            try
            {
                // The feature index is the request id's position in World.Keys. Index 0 and the
                // others take different bound methods and amounts below.
                int feature = Array.IndexOf(World.Keys, work.Request.Id); if (feature < 0) throw new ArgumentException("Diese Funktion ist nicht unterstützt.");
                // Both the contract check and a fresh capture of the current wave must succeed
                // before the cached view is used.
                if (!NativeContract.Intact() || !World.Capture(Source.Current)) throw new RetiredClaimException();
                var view = World.Cached; if (!World.Available(view, feature)) throw new InvalidOperationException("Diese nationale Ressource ist momentan nicht sicher verfügbar.");
                // The bound method 0x06002792 is called on the manager with no arguments and must
                // return true before any claim is made.
                if (!(bool)NativeIdentity.Methods[0x06002792].Invoke(view.Manager, new object[0])) throw new InvalidOperationException("Die eigene Runde ist momentan nicht für eine Aktion verfügbar.");
                // Feature 1 starts from 50 and every other feature from 5000. RawAddition also
                // receives the global, stockpile and subtract flags read from the feature's info
                // object.
                int amount = YieldUnits.RawAddition(view.Array[view.Index[feature]], feature == 1 ? 50 : 5000, Raw.Bool(view.Info[feature], "mbGlobal"), Raw.Bool(view.Info[feature], "mbStockpile"), Raw.Int(view.Info[feature], "meSubtractFromYield") != -1, view.Index[feature], view.Array.Length, (string)Raw.Get(view.Info[feature], "mzType"), World.Names[feature]);
                // The last argument is 179 for feature 0 and 178 otherwise.
                claim = new ClaimFence.Claim(work.Ticket, view.Server, view.ServerGame, view.Player, view.PlayerData, view.Array, view.Index[feature], amount, view.Sender, view.Turn, feature == 0 ? 179 : 178);
                // A successful reply reports the base 50 or 5000, not the computed amount. Mode is
                // "loading" until the fence is ready.
                claim.Complete = ok => Bridge.Complete(work, new GarvaRel.Modules.Reply { Ok = ok, Mode = Fence.Ready ? "singleplayer" : "loading", Version = "0.1.2", Result = ok ? (feature == 1 ? 50 : 5000) : 0, Error = ok ? "" : "Native Aktion nicht vollständig bestätigt; nicht wiederholen." });
                // The ticket is checked on both sides of World.Pure, so a ticket retired during
                // that check still aborts the action.
                if (!Fence.Current(work.Ticket, false) || !World.Pure(view, claim, true) || !Fence.Current(work.Ticket, false)) throw new RetiredClaimException();
                // The claim is visible to hooks only during the invoke below; the finally block
                // clears it.
                NativeHooks.Offered = claim;
                // The sender is converted to the enum type of the method's first parameter, since
                // reflection needs the exact parameter type.
                var method = (MethodInfo)NativeIdentity.Methods[feature == 0 ? 0x0600286C : 0x0600286B]; var ps = method.GetParameters(); object player = Enum.ToObject(ps[0].ParameterType, view.Sender);
                // Feature 0 passes the literal 5000. Other features pass the yield enum built from
                // the feature index and the computed amount.
                object[] args = feature == 0 ? new[] { player, 5000 } : new[] { player, Enum.ToObject(ps[1].ParameterType, view.Index[feature]), amount };
                // The claim fails if the call returns false or if no packet was attached to the
                // claim during the call.
                if (!(bool)method.Invoke(view.Manager, args) || claim.Packet == null) Fence.Fail(claim);
            }
            catch (Exception e)
            {
                // Once a claim exists, it is failed through the fence instead of receiving a
                // direct reply here.
                if (claim != null) Fence.Fail(claim);
                else
                {
                    // Without a claim, the ticket is marked terminal and an error reply is sent at
                    // once. The inner exception's message is used because reflection invoke wraps
                    // exceptions thrown by the target.
                    if (work.Ticket != null) work.Ticket.Terminal = true;
                    Bridge.Complete(work, new GarvaRel.Modules.Reply { Ok = false, Mode = "singleplayer", Error = ((e.InnerException == null ? e : e.InnerException).Message) });
                }
            }
            finally { NativeHooks.Offered = null; }
        }
        void Stop() { Fence.CancelIntents(); }
        /// <summary>
        /// Host is cleared only if it still points at this instance, so a newer Plugin that set
        /// itself as host is not detached.
        /// </summary>
        void OnDestroy() { failed = true; if (Bridge != null) Bridge.Dispose(); if (ReferenceEquals(NativeHooks.Host, this)) NativeHooks.Host = null; if (harmony != null) harmony.UnpatchSelf(); }
    }
}
