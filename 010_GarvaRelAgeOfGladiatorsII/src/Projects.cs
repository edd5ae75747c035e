/*
 * Adds Harmony patches to a fixed set of game methods so that each IL instruction reports its
 * method token and offset as it runs, and can interpret a small part of that IL ahead of time to
 * forecast field stores. ProjectHooks builds a sorted target list from ProjectCode.Rows plus fixed
 * root tokens. It scans each target's IL bytes into lookup sets keyed by token and offset, and
 * Install patches every target with a prefix, postfix, transpiler and finalizer that all route to
 * Projects. ProjectMath parses the same rows into per-method instruction lists and runs them
 * against a forecast of field values, queuing writes that Stored later confirms one by one against
 * the real stores. Both Initialize methods need NativeContract.Verified and a loaded game
 * assembly, cache their tables for that assembly, and reset on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace GarvaRel.AgeOfGladiatorsII
{
    /// <summary>
    /// Holds per-instruction lookup tables for the patched methods and emits the IL that reports
    /// each instruction to Projects; every query returns false unless the tables were built for the
    /// current verified game assembly.
    /// </summary>
    internal static class ProjectHooks
    {
        /// <summary>
        /// Distinct, ascending method tokens to patch, filled only by Initialize.
        /// </summary>
        internal static readonly List<int> Targets = new List<int>();
        /// <summary>
        /// Game assembly the tables were built for; null means nothing is built yet.
        /// </summary>
        private static Assembly binding;
        /// <summary>
        /// Call sites keyed by Key(method, offset), mapped to the callee's token, kept only when
        /// the callee is declared in the game assembly.
        /// </summary>
        private static readonly Dictionary<long, int> calls
            = new Dictionary<long, int>();
        /// <summary>
        /// Keys of every ret instruction found in the targets.
        /// </summary>
        private static readonly HashSet<long> returns = new HashSet<long>();
        /// <summary>
        /// Keys of every stfld, stsfld, call, callvirt and prefix opcode found in the targets.
        /// </summary>
        private static readonly HashSet<long> guards = new HashSet<long>();
        /// <summary>
        /// Packs the token into the high 32 bits and the offset into the low 32; the uint cast
        /// stops a negative offset from sign-extending over the token, e.g. token 0x06000177 with
        /// offset 39 gives 0x0600017700000027.
        /// </summary>
        private static long Key(int token, int offset)
        {
            return ((long)token << 32) | (uint)offset;
        }
        /// <summary>
        /// Setting binding to null also makes Current false, so lookups fail until the next
        /// successful Initialize.
        /// </summary>
        internal static void Reset()
        {
            binding = null;
            Targets.Clear();
            calls.Clear();
            returns.Clear();
            guards.Clear();
        }
        internal static void Initialize()
        {
            if (!NativeContract.Verified || NativeContract.Game == null)
            {
                throw new InvalidOperationException(
                    "Verified project topology required.");
            }
            // Tables already match this assembly, so they are not rebuilt.
            if (ReferenceEquals(binding, NativeContract.Game))
            {
                return;
            }
            // Clears tables from any earlier assembly so old and new keys never mix.
            Reset();
            try
            {
                // A set, so a method named in several rows or also listed as a root is patched
                // once.
                HashSet<int> tokens = new HashSet<int>();
                foreach (string raw in ProjectCode.Rows)
                {
                    // Rows are pipe-separated, with a hex method token in field 0 and an opcode
                    // name in field 2; only methods that have a field-store row are added here.
                    string[] part = raw.Split('|');
                    int token = Convert.ToInt32(part[0], 16);
                    if (part[2] == "stfld" || part[2] == "stsfld")
                    {
                        tokens.Add(token);
                    }
                }
                // Methods patched even when no row lists a store for them.
                int[] roots = {
                    0x06000177, 0x06000178, 0x0600017A, 0x0600017B,
                    0x060002AB, 0x060006A5, 0x060006A6, 0x060006A7,
                    0x060006A8, 0x0600069E, 0x060006AB, 0x06000254,
                    0x06002302, 0x06002309, 0x06002511
                };
                foreach (int token in roots)
                {
                    tokens.Add(token);
                }
                // Sorting fixes the patch order independent of row order.
                Targets.AddRange(tokens); Targets.Sort();
                foreach (int token in Targets)
                {
                    MethodBase method = NativeContract.Method(token);
                    byte[] ir = method.GetMethodBody().GetILAsByteArray();
                    int offset = 0;
                    // Maps each OpCodes field's 16-bit Value to its OpCode so raw IL bytes can be
                    // decoded.
                    Dictionary<short, OpCode> ops = new Dictionary<short, OpCode>();
                    foreach (FieldInfo op in typeof(OpCodes).GetFields(
                        BindingFlags.Public | BindingFlags.Static))
                    {
                        OpCode value = (OpCode)op.GetValue(null);
                        ops[value.Value] = value;
                    }
                    while (offset < ir.Length)
                    {
                        int at = offset;
                        // One-byte opcodes are read as-is; 0xFE introduces a two-byte opcode whose
                        // value is 0xFE00 ORed with the next byte, and the short cast gives the
                        // same signed value OpCode.Value stores.
                        short raw = ir[offset++];
                        if (raw == 0xFE)
                        {
                            raw = (short)(0xFE00 | ir[offset++]);
                        }
                        // An unknown byte throws KeyNotFoundException, which the catch turns into
                        // a reset and rethrow.
                        OpCode code = ops[raw];
                        // Keys use the offset of the opcode's first byte, not of its operand,
                        // matching what Transform reports.
                        long key = Key(token, at);
                        if (code == OpCodes.Ret)
                        {
                            returns.Add(key);
                        }
                        if (code == OpCodes.Stfld || code == OpCodes.Stsfld
                            || code == OpCodes.Call || code == OpCodes.Callvirt
                            || code.OpCodeType == OpCodeType.Prefix)
                        {
                            guards.Add(key);
                        }
                        // Here offset points at the 4-byte method token operand, resolved in the
                        // scanned method's module.
                        if (code.OperandType == OperandType.InlineMethod)
                        {
                            MethodBase target = method.Module.ResolveMethod(
                                BitConverter.ToInt32(ir, offset));
                            if (target.DeclaringType.Assembly == NativeContract.Game)
                            {
                                calls[key] = target.MetadataToken;
                            }
                        }
                        // Skips the operand by its encoded size; all other kinds, including long
                        // branch targets, fields, strings and signatures, take 4 bytes. A switch
                        // with 3 cases skips 4 + 4 * 3 = 16 bytes.
                        switch (code.OperandType)
                        {
                            case OperandType.ShortInlineBrTarget:
                            case OperandType.ShortInlineI:
                            case OperandType.ShortInlineVar:
                                offset++; break;
                            case OperandType.InlineVar:
                                offset += 2; break;
                            case OperandType.InlineI8:
                            case OperandType.InlineR:
                                offset += 8; break;
                            case OperandType.InlineSwitch:
                                int count = BitConverter.ToInt32(ir, offset);
                                offset += 4 + 4 * count; break;
                            case OperandType.InlineNone:
                                break;
                            case OperandType.InlineMethod:
                            case OperandType.InlinePhi:
                            case OperandType.InlineTok:
                            case OperandType.InlineType:
                            case OperandType.ShortInlineR:
                            default:
                                offset += 4; break;
                        }
                    }
                }
                // Set only after every target scanned, so a failure part-way never leaves a
                // half-built table marked as current.
                binding = NativeContract.Game;
            }
            catch
            {
                // Drops partial tables before rethrowing, so Direct, Return and Guard answer
                // false.
                Reset(); throw;
            }
        }
        /// <summary>
        /// False after verification is lost or the game assembly changes, so the three queries
        /// below never answer from stale tables.
        /// </summary>
        private static bool Current()
        {
            return NativeContract.Verified && ReferenceEquals(binding, NativeContract.Game);
        }
        /// <summary>
        /// True when the instruction at offset at in parent is a call to the game method child.
        /// </summary>
        internal static bool Direct(int parent, int at, int child)
        {
            int token;
            return Current() && calls.TryGetValue(Key(parent, at), out token)
                && token == child;
        }
        internal static bool Return(int token, int at)
        {
            return Current() && returns.Contains(Key(token, at));
        }
        internal static bool Guard(int token, int at)
        {
            return Current() && guards.Contains(Key(token, at));
        }
        /// <summary>
        /// Finds a private static helper on this class by name; returns null if the name is absent.
        /// </summary>
        private static MethodInfo Own(string name)
        {
            return typeof(ProjectHooks).GetMethod(
                name, BindingFlags.Static | BindingFlags.NonPublic);
        }
        /// <summary>
        /// Same lookup on Projects, used for the calls Transform emits.
        /// </summary>
        private static MethodInfo P(string name)
        {
            return typeof(Projects).GetMethod(
                name, BindingFlags.Static | BindingFlags.NonPublic);
        }
        /// <summary>
        /// Builds both tables, then patches each target. Three tokens use the Start helper family
        /// with ProjectStart state; every other target uses the Enter family with bool state. A
        /// target that fails NativeContract.Clean throws and stops the loop, leaving earlier
        /// targets patched.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Initialize();
            ProjectMath.Initialize();
            foreach (int token in Targets)
            {
                bool start = token == 0x06002302 || token == 0x06002309
                    || token == 0x06002511;
                MethodBase original = NativeContract.Method(token);
                MethodInfo[] helpers = {
                    Own(start ? "Start" : "Enter"),
                    Own(start ? "StartEnd" : "End"),
                    Own(start ? "StartWitness" : "Witness"),
                    Own(start ? "StartFault" : "Fault")
                };
                if (!NativeContract.Clean(original))
                {
                    throw new InvalidOperationException(
                        "Foreign project source patch.");
                }
                // Registers the helper set for the original before Harmony patches it.
                NativeContract.Allowed.Add(original, helpers);
                harmony.Patch(original,
                    prefix: new HarmonyMethod(helpers[0]),
                    postfix: new HarmonyMethod(helpers[1]),
                    transpiler: new HarmonyMethod(helpers[2]),
                    finalizer: new HarmonyMethod(helpers[3]));
            }
        }
        /// <summary>
        /// Harmony fills __originalMethod, __instance and __args; the out __state carries the
        /// ProjectStart to this call's postfix and finalizer.
        /// </summary>
        private static void Start(MethodBase __originalMethod, object __instance,
            object[] __args, out ProjectStart __state)
        {
            __state = Projects.Start(__originalMethod.MetadataToken,
                __instance, __args);
        }
        /// <summary>
        /// Postfix, run by Harmony only when the original returns normally.
        /// </summary>
        private static void StartEnd(ProjectStart __state)
        {
            Projects.StartEnd(__state, true);
        }
        /// <summary>
        /// A Harmony finalizer runs on every exit; it reports failure only when an exception is
        /// present, since the postfix already reported success. Returning the exception rethrows it
        /// unchanged.
        /// </summary>
        private static Exception StartFault(ProjectStart __state,
            Exception __exception)
        {
            if (__exception != null) Projects.StartEnd(__state, false);
            return __exception;
        }
        /// <summary>
        /// Same pattern as Start, but the state passed on is only the bool from Projects.Enter.
        /// </summary>
        private static void Enter(MethodBase __originalMethod, object __instance,
            out bool __state)
        {
            __state = Projects.Enter(__originalMethod.MetadataToken,
                __instance);
        }
        private static void End(bool __state)
        {
            Projects.End(__state, true);
        }
        private static Exception Fault(bool __state, Exception __exception)
        {
            if (__exception != null) Projects.End(__state, false);
            return __exception;
        }
        /// <summary>
        /// Transpiler for the three start targets; start-only insertions apply.
        /// </summary>
        private static IEnumerable<CodeInstruction> StartWitness(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod, ILGenerator generator)
        {
            return Transform(instructions, __originalMethod, true, generator);
        }
        /// <summary>
        /// Transpiler for all other targets; mark, branch-override and store-report insertions
        /// apply.
        /// </summary>
        private static IEnumerable<CodeInstruction> Witness(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod, ILGenerator generator)
        {
            return Transform(instructions, __originalMethod, false, generator);
        }
        /// <summary>
        /// Before each instruction, emits its method token and original offset and calls Mark or
        /// StartMark. No mark is placed directly after a prefix opcode, because IL requires a
        /// prefix to immediately precede the instruction it modifies.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transform(
            IEnumerable<CodeInstruction> instructions, MethodBase method,
            bool start, ILGenerator generator)
        {
            List<CodeInstruction> code
                = new List<CodeInstruction>(instructions);
            // offsets[i] is taken as the original IL offset of code[i], the same offset used in
            // ProjectHooks keys.
            List<int> offsets = Hooks.Offsets(method, code, generator);
            int token = method.MetadataToken;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction current = code[i];
                int at = offsets[i];
                if (i <= 0
                    || code[i - 1].opcode.OpCodeType != OpCodeType.Prefix)
                {
                    CodeInstruction first = new CodeInstruction(
                        OpCodes.Ldc_I4, token);
                    // The labels move onto the first inserted instruction, so a jump to this
                    // instruction also runs its mark.
                    first.labels.AddRange(current.labels);
                    current.labels.Clear(); Hooks.MoveBegins(current, first);
                    yield return first;
                    yield return new CodeInstruction(OpCodes.Ldc_I4, at);
                    yield return new CodeInstruction(OpCodes.Call,
                        P(start ? "StartMark" : "Mark"));
                }
                // At these three sites the call to Branch1 or Branch2 goes before the original
                // instruction, and that instruction becomes brtrue with its original target, so
                // the helper's result decides the branch.
                if (!start
                    && ((token == 0x06000177 && at == 39)
                        || (token == 0x0600017A && at == 20)
                        || (token == 0x060002AB && at == 45)))
                {
                    yield return new CodeInstruction(OpCodes.Ldc_I4, token);
                    yield return new CodeInstruction(OpCodes.Ldc_I4, at);
                    yield return new CodeInstruction(OpCodes.Call,
                        P(token == 0x0600017A ? "Branch1" : "Branch2"));
                    current.opcode = OpCodes.Brtrue;
                }
                yield return current;
                // Inserted right after the instruction at offset 6 of this start method, so
                // SelectedIndex runs on what that instruction leaves behind.
                if (start && token == 0x06002309 && at == 6)
                {
                    yield return new CodeInstruction(OpCodes.Call,
                        P("SelectedIndex"));
                }
                if (!start)
                {
                    // After each real field store, passes the field's metadata token to
                    // Projects.Stored, so the store is checked right after it happens and in the
                    // order it happens.
                    if (current.opcode == OpCodes.Stfld
                        || current.opcode == OpCodes.Stsfld)
                    {
                        yield return new CodeInstruction(OpCodes.Ldc_I4,
                            ((FieldInfo)current.operand).MetadataToken);
                        yield return new CodeInstruction(OpCodes.Call,
                            P("Stored"));
                    }
                    // Calls Projects.Clear right after the instruction at offset 85 of this
                    // method.
                    if (token == 0x060002AB && at == 85)
                    {
                        yield return new CodeInstruction(OpCodes.Call,
                            P("Clear"));
                    }
                }
            }
        }
    }

    /// <summary>
    /// One tracked field slot: the field, its owner (null for static fields) and the last value
    /// confirmed in the game.
    /// </summary>
    internal sealed class ProjectValue
    {
        internal FieldInfo Field;
        internal object Owner;
        internal object Expected;
    }

    /// <summary>
    /// One forecast store, kept in the order the interpreter produced it.
    /// </summary>
    internal sealed class ProjectWrite
    {
        internal ProjectValue Value;
        internal object After;
    }

    /// <summary>
    /// A single forecast session: Run predicts stores, Writes queues them, and Stored must then see
    /// the real stores in the same order.
    /// </summary>
    internal sealed class ProjectMath
    {
        /// <summary>
        /// Slots touched during this session, searched linearly by field and owner reference.
        /// </summary>
        internal readonly List<ProjectValue> Values = new List<ProjectValue>();
        internal readonly List<ProjectWrite> Writes = new List<ProjectWrite>();
        /// <summary>
        /// Predicted value of each slot; Write updates it before the game does, and Read returns
        /// it.
        /// </summary>
        private readonly Dictionary<ProjectValue, object> forecast
            = new Dictionary<ProjectValue, object>();
        /// <summary>
        /// Number of queued writes already confirmed by Stored; it indexes the next expected write.
        /// </summary>
        internal int Done;
        private sealed class Ins
        {
            internal int At;
            internal string Op;
            internal string Arg;
        }
        /// <summary>
        /// Static and shared by all sessions: parsed rows per method token, kept in row order,
        /// which branch targets and the step loop depend on.
        /// </summary>
        private static readonly Dictionary<int, List<Ins>> code
            = new Dictionary<int, List<Ins>>();
        private static Assembly binding;
        internal static void Reset()
        {
            binding = null; code.Clear();
        }
        /// <summary>
        /// Follows the same per-assembly caching and reset-on-failure pattern as
        /// ProjectHooks.Initialize.
        /// </summary>
        internal static void Initialize()
        {
            if (!NativeContract.Verified || NativeContract.Game == null)
            {
                throw new InvalidOperationException(
                    "Verified project arithmetic topology required.");
            }
            if (ReferenceEquals(binding, NativeContract.Game)) return;
            Reset();
            try
            {
                foreach (string raw in ProjectCode.Rows)
                {
                    string[] part = raw.Split('|');
                    int token = Convert.ToInt32(part[0], 16);
                    List<Ins> method;
                    // Groups rows by token, appending so each method keeps its row order.
                    if (!code.TryGetValue(token, out method))
                    {
                        method = new List<Ins>(); code.Add(token, method);
                    }
                    // Field 1 is a decimal offset and field 3 the raw operand text; a row with
                    // fewer than four fields throws and resets.
                    method.Add(new Ins
                    {
                        At = int.Parse(part[1]), Op = part[2], Arg = part[3]
                    });
                }
                binding = NativeContract.Game;
            }
            catch
            {
                Reset(); throw;
            }
        }
        /// <summary>
        /// Static fields use a null owner, so one slot exists per static field whatever owner is
        /// passed. On first use it reads the live value as both Expected and the starting forecast.
        /// </summary>
        private ProjectValue Value(FieldInfo field, object owner)
        {
            if (field.IsStatic) owner = null;
            foreach (ProjectValue value in Values)
            {
                if (value.Field == field && value.Owner == owner)
                {
                    return value;
                }
            }
            ProjectValue result = new ProjectValue
            {
                Field = field, Owner = owner,
                Expected = field.GetValue(owner)
            };
            Values.Add(result);
            forecast.Add(result, result.Expected);
            return result;
        }
        /// <summary>
        /// Returns the forecast, not the live field, so reads see earlier forecast writes of the
        /// same session.
        /// </summary>
        internal object Read(int token, object owner)
        {
            return forecast[Value(NativeContract.Field(token), owner)];
        }
        /// <summary>
        /// IL stores bools as int32, so an int bound for a bool field becomes a bool; ldc.i4.1 then
        /// stfld of a bool queues true. Float results must be finite before they are queued.
        /// </summary>
        internal void Write(int token, object owner, object after)
        {
            ProjectValue value = Value(NativeContract.Field(token), owner);
            if (value.Field.FieldType == typeof(bool) && after is int)
                after = ((int)after) != 0;
            if (value.Field.FieldType == typeof(float)) Finite((float)after);
            forecast[value] = after;
            Writes.Add(new ProjectWrite { Value = value, After = after });
        }
        internal void NamedWrite(string type, string field, object owner,
            object after)
        {
            // GetType with throwOnError true throws when the type name is absent.
            Write(NativeContract.FieldToken(Raw.Field(
                NativeContract.Game.GetType(type, true), field)), owner, after);
        }
        internal object NamedRead(string type, string field, object owner)
        {
            return Read(NativeContract.FieldToken(Raw.Field(
                NativeContract.Game.GetType(type, true), field)), owner);
        }
        /// <summary>
        /// True when every tracked slot still holds its Expected value, meaning nothing outside the
        /// forecast changed them; true when no slots are tracked.
        /// </summary>
        internal bool Current()
        {
            foreach (ProjectValue value in Values)
            {
                if (!Same(value.Expected, value.Field.GetValue(value.Owner)))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Boxed values compare by reference with ==, so int, bool, float and string are unboxed
        /// first; a boxed 3 matches another boxed 3, but int 3 never matches float 3.
        /// </summary>
        private static bool Same(object a, object b)
        {
            if (a is int) return b is int && (int)a == (int)b;
            if (a is bool) return b is bool && (bool)a == (bool)b;
            if (a is float) return b is float && (float)a == (float)b;
            if (a is string) return b is string && string.Equals((string)a,
                (string)b, StringComparison.Ordinal);
            return a == b;
        }
        /// <summary>
        /// Each real store must match the next queued write in field token, owner for instance
        /// fields, and the value now in the field. A match makes that value the new Expected so
        /// Current stays true, and a store beyond the queue throws.
        /// </summary>
        internal void Stored(int field, object owner)
        {
            if (Done >= Writes.Count)
            {
                throw new InvalidOperationException("Unforecast native project store.");
            }
            ProjectWrite write = Writes[Done];
            if (NativeContract.FieldToken(write.Value.Field) != field
                || (!write.Value.Field.IsStatic && write.Value.Owner != owner)
                || !Same(write.After, write.Value.Field.GetValue(write.Value.Owner)))
            {
                throw new InvalidOperationException("Native project store differed from bounded forecast.");
            }
            write.Value.Expected = write.After; Done++;
        }
        private static float Finite(float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f))
            {
                throw new ArgumentException("Nonfinite native project arithmetic.");
            }
            return f;
        }
        /// <summary>
        /// Float math when either side is float, otherwise 64-bit math that must fit Int32. For
        /// example, int.MaxValue plus 1 gives 2147483648 and throws. Any op not add, sub or mul
        /// divides, so an integer divide by zero throws, and a float divide by zero becomes
        /// infinity and fails Finite.
        /// </summary>
        private static object Arithmetic(string op, object left, object right)
        {
            if (left is float || right is float)
            {
                float a = Convert.ToSingle(left);
                float b = Convert.ToSingle(right);
                return Finite(op == "add" ? a + b : op == "sub" ? a - b
                    : op == "mul" ? a * b : a / b);
            }
            long first = Convert.ToInt64(left);
            long second = Convert.ToInt64(right);
            long value = op == "add" ? first + second : op == "sub"
                ? first - second : op == "mul" ? checked(first * second)
                : first / second;
            if (value < int.MinValue || value > int.MaxValue)
            {
                throw new ArgumentException("Native project Int32 overflow.");
            }
            return (int)value;
        }
        /// <summary>
        /// Removes and returns the top item; an empty stack throws.
        /// </summary>
        private static object Pop(List<object> s)
        {
            object value = s[s.Count - 1]; s.RemoveAt(s.Count - 1); return value;
        }
        /// <summary>
        /// Converts a stack value to an int for tests: false and true become 0 and 1, and null
        /// becomes 0.
        /// </summary>
        private static int N(object value)
        {
            return value is bool b ? (b ? 1 : 0) : Convert.ToInt32(value);
        }
        /// <summary>
        /// Returns one less than the row index with the given offset, because the loop's i++ then
        /// lands on it; a target at index 5 returns 4. The offset must match a row exactly.
        /// </summary>
        private static int Target(List<Ins> method, int jump)
        {
            int index = method.FindIndex(x => x.At == jump);
            if (index < 0)
            {
                throw new InvalidOperationException("Missing numeric branch.");
            }
            return index - 1;
        }
        /// <summary>
        /// Interprets the method's rows on an object stack with 16 local slots. The budget of 4096
        /// steps per call stops runaway loops, and each nested Run gets its own budget.
        /// </summary>
        internal object Run(int token, object owner, params object[] args)
        {
            List<Ins> method;
            if (!code.TryGetValue(token, out method))
            {
                throw new InvalidOperationException("Unbound numeric source.");
            }
            MethodBase original = NativeContract.Method(token);
            List<object> stack = new List<object>();
            object[] locals = new object[16];
            int budget = 4096;
            for (int i = 0; i < method.Count; i++)
            {
                if (--budget == 0)
                {
                    throw new InvalidOperationException("Unexpected numeric loop.");
                }
                Ins ins = method[i];
                // Short forms such as brtrue.s map to their long form, since the operand is read
                // from Arg either way.
                string op = ins.Op.EndsWith(".s")
                    ? ins.Op.Substring(0, ins.Op.Length - 2) : ins.Op;
                int jump = -1;
                if (op == "nop") continue;
                if (op.StartsWith("ldarg"))
                {
                    // For instance methods, argument 0 is the owner and later indexes shift down
                    // by one; ldarg.2 reads its index from the text after "ldarg.".
                    int index = op == "ldarg" ? int.Parse(ins.Arg)
                        : int.Parse(op.Substring(6));
                    stack.Add(original.IsStatic ? args[index]
                        : index == 0 ? owner : args[index - 1]);
                    continue;
                }
                if (op.StartsWith("ldc.i4"))
                {
                    // ldc.i4.m1 is -1, ldc.i4.8 is read from the text after "ldc.i4.", and ldc.i4
                    // and ldc.i4.s use Arg.
                    int value = op == "ldc.i4" ? int.Parse(ins.Arg)
                        : op == "ldc.i4.m1" ? -1
                        : int.Parse(op.Substring(7));
                    stack.Add(value); continue;
                }
                if (op == "ldstr") { stack.Add(ins.Arg); continue; }
                if (op == "ldnull") { stack.Add(null); continue; }
                if (op == "dup") { stack.Add(stack[stack.Count - 1]); continue; }
                if (op == "pop") { Pop(stack); continue; }
                // ldfld pops its owner; both forms read the forecast, not the live field.
                if (op == "ldfld" || op == "ldsfld")
                {
                    stack.Add(Read(int.Parse(ins.Arg),
                        op == "ldfld" ? Pop(stack) : null));
                    continue;
                }
                if (op == "stfld" || op == "stsfld")
                {
                    // The value is popped before the owner because IL pushes the owner first.
                    object after = Pop(stack);
                    Write(int.Parse(ins.Arg), op == "stfld" ? Pop(stack) : null,
                        after);
                    continue;
                }
                if (op.StartsWith("ldloc"))
                {
                    int index = op == "ldloc" ? int.Parse(ins.Arg)
                        : int.Parse(op.Substring(6));
                    stack.Add(locals[index]); continue;
                }
                if (op.StartsWith("stloc"))
                {
                    int index = op == "stloc" ? int.Parse(ins.Arg)
                        : int.Parse(op.Substring(6));
                    locals[index] = Pop(stack); continue;
                }
                if (op == "conv.r4")
                {
                    stack.Add(Finite(Convert.ToSingle(Pop(stack)))); continue;
                }
                if (op == "add" || op == "sub" || op == "mul" || op == "div")
                {
                    // The right operand is on top, so it is popped first.
                    object right = Pop(stack), left = Pop(stack);
                    stack.Add(Arithmetic(op, left, right)); continue;
                }
                // An index outside the case list falls through to the next row, as a real switch
                // does.
                if (op == "switch")
                {
                    int index = N(Pop(stack));
                    string[] targets = ins.Arg.Split(',');
                    if (index >= 0 && index < targets.Length)
                    {
                        jump = int.Parse(targets[index]);
                    }
                    if (jump >= 0) i = Target(method, jump);
                    continue;
                }
                if (op == "br")
                {
                    jump = int.Parse(ins.Arg); i = Target(method, jump); continue;
                }
                if (op == "brtrue" || op == "brfalse")
                {
                    bool test = N(Pop(stack)) != 0;
                    // At this site the tested value is forced to false whatever the stack held.
                    if (token == 0x0600017A && ins.At == 20) test = false;
                    if (test == (op == "brtrue")) jump = int.Parse(ins.Arg);
                    if (jump >= 0) i = Target(method, jump);
                    continue;
                }
                if (op == "bgt" || op == "bge" || op == "blt" || op == "ble"
                    || op == "beq" || op == "bne.un")
                {
                    int right = N(Pop(stack)), left = N(Pop(stack));
                    bool test = op == "bgt" ? left > right : op == "bge"
                        ? left >= right : op == "blt" ? left < right
                        : op == "ble" ? left <= right : op == "beq"
                        ? left == right : left != right;
                    // At this site the comparison is always treated as false, so the branch is not
                    // taken.
                    if (token == 0x06000177 && ins.At == 39) test = false;
                    if (test) jump = int.Parse(ins.Arg);
                    if (jump >= 0) i = Target(method, jump);
                    continue;
                }
                // Arguments are popped last-first into place, then the owner for instance calls.
                // Game methods with rows are run recursively, a few known calls are modelled or
                // skipped, and any other callee throws.
                if (op == "call" || op == "callvirt")
                {
                    MethodBase callee = NativeContract.Method(int.Parse(ins.Arg));
                    object[] actual = new object[callee.GetParameters().Length];
                    for (int k = actual.Length - 1; k >= 0; k--)
                    {
                        actual[k] = Pop(stack);
                    }
                    object callOwner = callee.IsStatic ? null : Pop(stack);
                    object value = null;
                    if (callee.DeclaringType.Assembly == NativeContract.Game
                        && code.ContainsKey(NativeContract.Token(callee)))
                    {
                        value = Run(NativeContract.Token(callee), callOwner, actual);
                    }
                    else if (callee.DeclaringType.FullName == "ESI.MainMenuCanvas"
                        && callee.Name == "get_SteamStatsAndAchievements")
                    {
                        value = NamedRead("ESI.MainMenuCanvas",
                            "steamStatsAndAchievements", callOwner);
                    }
                    else if (callee.DeclaringType == typeof(string)
                        && callee.Name == "Concat")
                    {
                        value = (string)actual[0] + (string)actual[1];
                    }
                    else if (callee.DeclaringType.FullName == "UnityEngine.Mathf"
                        && callee.Name == "Clamp" && actual.Length == 3)
                    {
                        // Compares with integer conversion and returns the original boxed
                        // argument; Clamp(7, 0, 5) gives 5.
                        value = N(actual[0]) < N(actual[1]) ? actual[1]
                            : N(actual[0]) > N(actual[2]) ? actual[2]
                            : actual[0];
                    }
                    else if (callee.DeclaringType.FullName == "Journal"
                        && callee.Name == "researchComplete")
                    {
                        // Journal sampling has no arithmetic authority.
                    }
                    else if ((callee.DeclaringType.FullName == "SteamStatsAndAchievements"
                        && callee.Name == "UnlockAchievement")
                        || (callee.DeclaringType.FullName == "SlidingMessages"
                        && callee.Name == "activateSlidingMessage"))
                    {
                        // These calls cannot change the enqueue/group authority.
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown numeric forecast call: "
                            + callee);
                    }
                    // Only a MethodInfo with a non-void return pushes a result; skipped calls push
                    // null.
                    if (callee is MethodInfo call
                        && call.ReturnType != typeof(void))
                    {
                        stack.Add(value);
                    }
                    continue;
                }
                // Returns the top value, or null when the stack is empty.
                if (op == "ret") return stack.Count == 0 ? null : Pop(stack);
                throw new InvalidOperationException("Unknown numeric instruction: " + op);
            }
            // Reached only when rows run out without a ret.
            throw new InvalidOperationException("Missing numeric normal return.");
        }
    }

    /// <summary>
    /// Fields set by Projects for one proof; nothing here reads or writes them.
    /// </summary>
    internal sealed class ProjectProof
    {
        internal object Target;
        internal object Human;
        internal object List;
        internal string Kind;
        internal int Level;
        internal int Index;
        internal bool FailedZero;
        internal bool RecoveredZero;
    }

    /// <summary>
    /// Per-call state for the three start targets, created by Projects.Start and passed to its
    /// postfix and finalizer; Last and Index start at -1, not 0.
    /// </summary>
    internal sealed class ProjectStart
    {
        internal Source Source;
        internal World World;
        internal object Target;
        internal object List;
        internal object Owner;
        internal object Panel;
        internal object Footer;
        internal object Main;
        internal object Tabs;
        internal object Subs;
        internal int Token;
        internal int Gold;
        internal int Price;
        internal int Tab;
        internal int Sub;
        internal int Last = -1;
        internal int Index = -1;
        internal bool Invalid;
        internal readonly HashSet<int> Seen = new HashSet<int>();
    }

    /// <summary>
    /// Method token and owner of one frame, with Last starting at -1.
    /// </summary>
    internal sealed class ProjectFrame
    {
        internal int Token;
        internal object Owner;
        internal int Last = -1;
    }

    /// <summary>
    /// Fields describing one zero record, with no behaviour in this class.
    /// </summary>
    internal sealed class ProjectZero
    {
        internal object Controller;
        internal string Directory;
        internal string File;
        internal string Kind;
        internal int Index;
        internal int Level;
        internal int Type;
        internal int Cost;
    }
}
