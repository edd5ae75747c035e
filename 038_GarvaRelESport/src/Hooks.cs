/*
 * Installs Harmony hooks on game methods identified by metadata token, adding prefixes, postfixes,
 * finalizers and IL transpilers. Each patched method's raw IL is decoded first and checked
 * one-to-one against the instruction list Harmony hands the transpiler. That check also yields
 * each instruction's byte offset, which the transpilers pass into the calls they weave in. Witness
 * reports every reachable instruction to Lifecycle.Mark, while EffectWitness puts a
 * Plugin.EffectStep call before calls, field stores and prefix runs. Install must run once with a
 * Harmony instance; NativeContract must resolve each token and accept the target before it is
 * patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;

namespace GarvaRel.ESport
{
    internal static class Hooks
    {
        /// <summary>
        /// Metadata tokens of the methods given the lifecycle hooks; NativeContract.Method resolves
        /// each one at install time.
        /// </summary>
        internal static readonly int[] Targets = {
            100663858,100665558,100665998,100664261,100664263,100664264,100664266,100664281,
            100663888,100664009,100664013,100663620,100663621,100663665,100663672,100663887,
            100664279,100663622,100663669,100666612,100666615,
        };
        /// <summary>
        /// Maps OpCode.Value to its OpCode. Two-byte opcodes have values such as 0xfe01, which are
        /// negative as a short, so the parser below must build the same short to find them.
        /// </summary>
        private static readonly Dictionary<short, OpCode> Ops = new Dictionary<short, OpCode>();
        static Hooks()
        {
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                OpCode code = (OpCode)field.GetValue(null);
                Ops.Add(code.Value, code);
            }
        }
        /// <summary>
        /// Builds a string identity for a type, so that a member resolved from raw IL and one taken
        /// from Harmony's operand can be compared as strings. A rank-2 array gets "[,]". A type's
        /// generic parameter gives "!n", a method's gives "!!n", and a closed generic adds its
        /// arguments recursively inside angle brackets.
        /// </summary>
        internal static string TypeKey(Type t)
        {
            if (t.IsByRef) return TypeKey(t.GetElementType()) + "&";
            if (t.IsPointer) return TypeKey(t.GetElementType()) + "*";
            if (t.IsArray) return TypeKey(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsGenericParameter) return (t.DeclaringMethod == null ? "!" : "!!") + t.GenericParameterPosition;
            string definition = (t.IsGenericType ? t.GetGenericTypeDefinition().FullName : t.FullName) + "@" + t.Assembly.GetName().Name;
            if (!t.IsGenericType) return definition;
            return definition + "<" + string.Join(",", Array.ConvertAll(t.GetGenericArguments(), TypeKey)) + ">";
        }
        /// <summary>
        /// Yields "Type::Name&lt;typeArgs&gt;(params):return#IsStatic". A constructor is not a
        /// MethodInfo, so it gets the fixed return key System.Void@mscorlib.
        /// </summary>
        internal static string Signature(MethodBase m)
        {
            MethodInfo info = m as MethodInfo;
            string typeArgs = m.IsGenericMethod ? "<" + string.Join(",", Array.ConvertAll(m.GetGenericArguments(), TypeKey)) + ">" : "";
            return TypeKey(m.DeclaringType) + "::" + m.Name + typeArgs + "(" + string.Join(",", Array.ConvertAll(m.GetParameters(), p => TypeKey(p.ParameterType))) + "):" + (info == null ? "System.Void@mscorlib" : TypeKey(info.ReturnType)) + "#" + m.IsStatic;
        }
        /// <summary>
        /// Decodes the original method body and checks that each instruction in codes matches the
        /// one at the same position in the raw IL: opcode, member, constant, branch target and
        /// variable. Returns the byte offset where each instruction starts. It throws on any
        /// mismatch, so a transpiler never tags instructions with wrong offsets.
        /// </summary>
        internal static List<int> Offsets(MethodBase method, List<CodeInstruction> codes, ILGenerator generator)
        {
            InstructionVerification verifier = new InstructionVerification(method, generator);
            MethodBody body = method.GetMethodBody();
            if (body == null) throw new InvalidOperationException("Original body absent.");
            byte[] il = body.GetILAsByteArray();
            List<int> starts = new List<int>();
            List<int> operands = new List<int>();
            List<int> sizes = new List<int>();
            List<OpCode> parsed = new List<OpCode>();
            for (int i = 0; i < il.Length;)
            {
                starts.Add(i);
                // A 0xfe byte opens a two-byte opcode; any other byte is a full one-byte opcode.
                short value = il[i++];
                if (value == 0xfe)
                {
                    if (i == il.Length) throw new InvalidOperationException("Truncated original opcode.");
                    value = (short)(0xfe00 | il[i++]);
                }
                OpCode opcode;
                if (!Ops.TryGetValue(value, out opcode)) throw new InvalidOperationException("Unknown original opcode.");
                parsed.Add(opcode);
                operands.Add(i);
                int size;
                switch(opcode.OperandType)
                {
                    case OperandType.InlineNone: size = 0; break;
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                    case OperandType.ShortInlineBrTarget: size = 1; break;
                    case OperandType.InlineVar: size = 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR: size = 8; break;
                    case OperandType.InlineSwitch:
                        if (i+4 > il.Length) throw new InvalidOperationException("Truncated original switch.");
                        // The count must fit in the bytes left after the count field. A forged
                        // count cannot then overflow 4*count or read past the end; for example,
                        // count 3 needs 12 bytes and gives size 16.
                        int count=BitConverter.ToInt32(il,i); if(count<0||count>(il.Length-i-4)/4) throw new InvalidOperationException("Invalid original switch.");
                        size=4+4*count; break;
                    // Covers the 4-byte operands, ShortInlineR included. InlineSig also lands here
                    // and is rejected later by the correspondence switch.
                    default: size = 4; break;
                }
                if (i+size > il.Length) throw new InvalidOperationException("Truncated original operand.");
                sizes.Add(size); i+=size;
            }
            // Harmony must have produced exactly one instruction per decoded opcode. Otherwise
            // index n would not line up with starts, operands and sizes.
            if (codes.Count != starts.Count) throw new InvalidOperationException("Original instruction correspondence changed.");
            for (int n=0;n<codes.Count;n++)
            {
                // Harmony may widen a short branch to its long form. br.s against br is accepted
                // because "br" + ".s" equals the original name.
                OpCode o=parsed[n], i=codes[n].opcode; bool macro=o.OperandType==OperandType.ShortInlineBrTarget&&i.OperandType==OperandType.InlineBrTarget&&o.Name==i.Name+".s";
                if(o!=i&&!macro) throw new InvalidOperationException("Original opcode correspondence changed.");
                object op=codes[n].operand; int at=operands[n];
                switch(o.OperandType)
                {
                    case OperandType.InlineNone: if(op!=null) throw new InvalidOperationException("Unexpected original operand."); break;
                    case OperandType.InlineField: case OperandType.InlineMethod: case OperandType.InlineType: case OperandType.InlineTok: case OperandType.InlineString:
                        // The raw token is resolved in the original module and keyed in the same
                        // format IncomingKey uses for Harmony's already-resolved operand.
                        if(MemberKey(method,BitConverter.ToInt32(il,at),o.OperandType)!=IncomingKey(op)) throw new InvalidOperationException("Original member correspondence changed."); break;
                    case OperandType.InlineBrTarget: case OperandType.ShortInlineBrTarget:
                        // A branch target is relative to the end of the branch instruction (at +
                        // size). For example, a br.s starting at 10 with operand 5 targets offset
                        // 10+1+1+5 = 17. IndexOf returns -1 for an offset that starts no
                        // instruction, and LabelOrdinal never returns -1, so that case fails too.
                        int bytes=o.OperandType==OperandType.ShortInlineBrTarget?(sbyte)il[at]:BitConverter.ToInt32(il,at); if(LabelOrdinal(codes,op)!=starts.IndexOf(at+sizes[n]+bytes)) throw new InvalidOperationException("Original branch correspondence changed."); break;
                    case OperandType.InlineSwitch:
                        Label[] targets=op as Label[]; int expected=BitConverter.ToInt32(il,at);
                        if(targets==null||targets.Length!=expected) throw new InvalidOperationException("Original switch correspondence changed.");
                        // Switch displacements count from the end of the whole switch instruction,
                        // table included, which is at + sizes[n].
                        for(int s=0;s<expected;s++) if(LabelOrdinal(codes,targets[s])!=starts.IndexOf(at+sizes[n]+BitConverter.ToInt32(il,at+4+4*s))) throw new InvalidOperationException("Original switch target changed.");
                        break;
                    case OperandType.InlineVar: case OperandType.ShortInlineVar:
                        // The flag is true for the argument forms (ldarg, ldarga, starg and their
                        // short forms) and false for the local-variable forms. The verifier
                        // receives it along with the decoded ordinal.
                        bool writes=o==OpCodes.Ldarg||o==OpCodes.Ldarg_S||o==OpCodes.Ldarga||o==OpCodes.Ldarga_S||o==OpCodes.Starg||o==OpCodes.Starg_S;
                        int ordinal=o.OperandType==OperandType.InlineVar?BitConverter.ToUInt16(il,at):il[at];
                        verifier.Variable(o,op,ordinal,writes);
                        break;
                    case OperandType.ShortInlineI:
                        // The ldc.i4.s operand is a signed byte, so 0xff compares as -1.
                        if(Convert.ToInt32(op)!=(sbyte)il[at]) throw new InvalidOperationException("Original constant changed.");
                        break;
                    case OperandType.InlineI:
                        if(Convert.ToInt32(op)!=BitConverter.ToInt32(il,at)) throw new InvalidOperationException("Original constant changed.");
                        break;
                    case OperandType.InlineI8:
                        if(Convert.ToInt64(op)!=BitConverter.ToInt64(il,at)) throw new InvalidOperationException("Original constant changed.");
                        break;
                    case OperandType.InlineR: case OperandType.ShortInlineR:
                        // The float operand is compared bit for bit, not by value, so NaN payloads
                        // and the sign of zero must also match.
                        byte[] bits=o.OperandType==OperandType.ShortInlineR?BitConverter.GetBytes((float)op):BitConverter.GetBytes((double)op);
                        for(int b=0;b<bits.Length;b++) if(bits[b]!=il[at+b]) throw new InvalidOperationException("Original float changed.");
                        break;
                    // Every other operand type, such as InlineSig for calli, rejects the method.
                    default: throw new InvalidOperationException("Unsupported original correspondence operand.");
                }
            }
            return starts;
        }
        /// <summary>
        /// Finds the single instruction that carries the label. A label carried by no instruction,
        /// or by more than one, throws.
        /// </summary>
        private static int LabelOrdinal(IList<CodeInstruction> codes, object operand)
        {
            if (!(operand is Label)) throw new InvalidOperationException("Original branch label missing.");
            Label label=(Label)operand; int found=-1;
            for(int n=0;n<codes.Count;n++) if(codes[n].labels.Contains(label)) { if(found!=-1) throw new InvalidOperationException("Ambiguous original branch label."); found=n; }
            if(found<0) throw new InvalidOperationException("Unbound original branch label.");
            return found;
        }
        private static string IncomingKey(object operand)
        {
            // The UTF-8 text is Base64-encoded, so a literal cannot contain the ':' or ','
            // delimiters used by the other keys.
            if (operand is string) return "str:"+Convert.ToBase64String(Encoding.UTF8.GetBytes((string)operand));
            MethodBase method = operand as MethodBase;
            if (method != null) return "method:" + Signature(method);
            FieldInfo field = operand as FieldInfo;
            if (field != null) return "field:" + TypeKey(field.DeclaringType) + "::" + field.Name + ":" + TypeKey(field.FieldType);
            Type type = operand as Type;
            if (type != null) return "type:" + TypeKey(type);
            throw new InvalidOperationException("Unbound original member operand.");
        }
        /// <summary>
        /// The declaring type's generic arguments are the context for resolving tokens in a generic
        /// method body. For a non-generic type this is null, which the Module.Resolve calls accept.
        /// </summary>
        private static Type[] TypeArgs(MethodBase m)
        {
            return m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
        }
        private static Type[] MethodArgs(MethodBase m)
        {
            return m.IsGenericMethod ? m.GetGenericArguments() : null;
        }
        private static string MemberKey(MethodBase context, int token, OperandType kind)
        {
            if (kind == OperandType.InlineString) return "str:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(context.Module.ResolveString(token)));
            if (kind == OperandType.InlineMethod) return "method:" + Signature(context.Module.ResolveMethod(token, TypeArgs(context), MethodArgs(context)));
            if (kind == OperandType.InlineField){FieldInfo field=context.Module.ResolveField(token,TypeArgs(context),MethodArgs(context));return "field:"+TypeKey(field.DeclaringType)+"::"+field.Name+":"+TypeKey(field.FieldType);}
            if (kind == OperandType.InlineType) return "type:" + TypeKey(context.Module.ResolveType(token, TypeArgs(context), MethodArgs(context)));
            // An ldtoken operand may name a type, a method or a field, so the member is resolved
            // first and keyed by its actual kind.
            if (kind == OperandType.InlineTok)
            {
                MemberInfo target = context.Module.ResolveMember(token, TypeArgs(context), MethodArgs(context));
                if (target is Type) return "type:" + TypeKey((Type)target);
                if (target is MethodBase) return "method:" + Signature((MethodBase)target);
                FieldInfo field = target as FieldInfo;
                if (field != null) return "field:" + TypeKey(field.DeclaringType) + "::" + field.Name + ":" + TypeKey(field.FieldType);
            }
            throw new InvalidOperationException("Unsupported bound token operand.");
        }
        /// <summary>
        /// Moves every exception-block start marker, but not end markers, from the original
        /// instruction to the instruction inserted before it. The inserted code then runs inside
        /// the same try or handler region. End markers stay put so the region still closes after
        /// the original instruction.
        /// </summary>
        private static void MoveBegins(CodeInstruction original, CodeInstruction first)
        {
            for(int n=0;n<original.blocks.Count;)
            {
                ExceptionBlock b=original.blocks[n]; if(b.blockType==ExceptionBlockType.EndExceptionBlock){n++;continue;}
                first.blocks.Add(b); original.blocks.RemoveAt(n);
            }
        }
        /// <summary>
        /// Transpiler that puts Lifecycle.Mark(token, offset) before each instruction. Jump labels
        /// move onto the first inserted instruction, so branches also pass through the mark.
        /// </summary>
        private static IEnumerable<CodeInstruction> Witness(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            List<int> offsets = Offsets(__originalMethod, codes, generator); int token = __originalMethod.MetadataToken;
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction code = codes[i];
                bool tail = false;
                if (code.opcode == OpCodes.Ret && i > 0)
                {
                    // For a ret, codes[i-1] is the instruction before it. The loop walks the
                    // prefix run before that instruction, if any, and looks for a tail. prefix.
                    for (int p = i - 2; p >= 0 && codes[p].opcode.OpCodeType == OpCodeType.Prefix; p--)
                        if (codes[p].opcode == OpCodes.Tailcall) tail = true;
                }
                // Nothing may go between a prefix and the instruction it modifies. A ret after a
                // tail. call must follow that call directly, so it gets no mark.
                if (!tail && (i == 0 || codes[i - 1].opcode.OpCodeType != OpCodeType.Prefix))
                {
                    CodeInstruction mark = new CodeInstruction(OpCodes.Ldc_I4, token);
                    mark.labels.AddRange(code.labels); code.labels.Clear(); MoveBegins(code, mark); yield return mark;
                    yield return new CodeInstruction(OpCodes.Ldc_I4, offsets[i]);
                    yield return new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("Mark", BindingFlags.NonPublic | BindingFlags.Static));
                }
                yield return code;
                // For this one method, the value left by the instruction at byte 186 is duplicated
                // so that BornTeam consumes the copy and the original stack stays unchanged.
                if (token == 100664013 && offsets[i] == 186) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("BornTeam", BindingFlags.NonPublic | BindingFlags.Static)); }
            }
        }
        /// <summary>
        /// Transpiler that puts a Plugin.EffectStep call before each call, callvirt, stfld and
        /// stsfld, and before the first prefix of a run. A call behind a constrained. or tail.
        /// prefix is therefore stepped before its prefix. Fixed token and offset pairs also get
        /// Progress and Plugin notifications around single instructions.
        /// </summary>
        private static IEnumerable<CodeInstruction> EffectWitness(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            List<int> offsets = Offsets(__originalMethod, codes, generator);
            int token = __originalMethod.MetadataToken;
            bool afterPrefix = false;
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction code = codes[i];
                bool isPrefix = code.opcode.OpCodeType == OpCodeType.Prefix;
                // afterPrefix blocks insertion between a prefix and its instruction and between
                // consecutive prefixes.
                if (!afterPrefix && (isPrefix || code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Stfld || code.opcode == OpCodes.Stsfld))
                {
                    CodeInstruction step = new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("EffectStep", BindingFlags.NonPublic | BindingFlags.Static));
                    step.labels.AddRange(code.labels); code.labels.Clear(); MoveBegins(code, step); yield return step;
                }
                // BeforeStore is called with the byte offset and a null second argument, just
                // before the selected instruction.
                if ((token == 100663879 || token == 100663880 || token == 100663882) && offsets[i] == 7 || token == 100663881 && (offsets[i] == 26 || offsets[i] == 38))
                { yield return new CodeInstruction(OpCodes.Ldc_I4, offsets[i]); yield return new CodeInstruction(OpCodes.Ldnull); yield return new CodeInstruction(OpCodes.Call, typeof(Progress).GetMethod("BeforeStore", BindingFlags.NonPublic | BindingFlags.Static)); }
                // Pushes the instance (ldarg.0) for CounterOwner before the instruction at byte 2
                // of this method.
                if (token == 100663637 && offsets[i] == 2) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("CounterOwner", BindingFlags.NonPublic | BindingFlags.Static)); }
                yield return code;
                // Afterwards EffectWritten gets 1 for method 100663637 and 0 for 100663879. Method
                // 100663879 thus ends with EffectWritten rather than Progress.Written.
                if ((token == 100663637 && offsets[i] == 2) || (token == 100663879 && offsets[i] == 7)) { yield return new CodeInstruction(token == 100663637 ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0); yield return new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("EffectWritten", BindingFlags.NonPublic | BindingFlags.Static)); }
                if ((token == 100663880 || token == 100663882) && offsets[i] == 7 || token == 100663881 && (offsets[i] == 26 || offsets[i] == 38))
                    yield return new CodeInstruction(OpCodes.Call, typeof(Progress).GetMethod("Written", BindingFlags.NonPublic | BindingFlags.Static));
                afterPrefix = isPrefix;
            }
        }
        /// <summary>
        /// Resolves the token and looks up the named hooks on this class, in prefix, postfix,
        /// transpiler, finalizer order. A null name leaves that slot empty. The hook array is
        /// registered in NativeContract.Allowed before Harmony.Patch is called.
        /// </summary>
        private static void Patch(Harmony h, int t, string pre, string post, string trans, string fault)
        {
            MethodBase target = NativeContract.Method(t);
            if (!NativeContract.Clean(target)) throw new InvalidOperationException("Foreign original target.");
            MethodInfo[] m = { pre == null ? null : Own(pre), post == null ? null : Own(post), trans == null ? null : Own(trans), fault == null ? null : Own(fault) };
            NativeContract.Allowed.Add(target, m);
            h.Patch(target, m[0] == null ? null : new HarmonyMethod(m[0]), m[1] == null ? null : new HarmonyMethod(m[1]), m[2] == null ? null : new HarmonyMethod(m[2]), m[3] == null ? null : new HarmonyMethod(m[3]));
        }
        /// <summary>
        /// Returns null when no private static method of that name exists.
        /// </summary>
        private static MethodInfo Own(string name){ return typeof(Hooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic); }
        internal static void Install(Harmony h)
        {
            // Every lifecycle target gets the Enter prefix, the Witness transpiler and the Fault
            // finalizer. The postfix is ResultEnd for one token, BoolEnd for two and VoidEnd for
            // the rest.
            foreach (int t in Targets) Patch(h, t, "Enter", t==100664264?"ResultEnd":(t==100663665||t==100666612?"BoolEnd":"VoidEnd"), "Witness", "Fault");
            int[] effectTargets = {100663879,100663625,100663637,100666104,100663626,100663636,100663641,
                100663880,100663881,100663882,100663942,100663623};
            // Only method 100663879 gets the debit prefix, postfix and finalizer; the other
            // methods get only the EffectWitness transpiler.
            foreach (int t in effectTargets) Patch(h, t, t==100663879?"DebitBegin":null, t==100663879?"DebitEnd":null, "EffectWitness", t==100663879?"DebitFault":null);
        }
        /// <summary>
        /// __0 binds the original's first argument by reference, so CashProtection.Begin can read
        /// or replace it before the body runs. The scope reaches the postfix and the finalizer
        /// through __state.
        /// </summary>
        private static void DebitBegin(ref int __0, out DebitScope __state){ __state=CashProtection.Begin(ref __0); }
        private static void DebitEnd(DebitScope __state){ CashProtection.End(__state); }
        /// <summary>
        /// Harmony runs the finalizer whether or not the original threw. Disarm happens only on an
        /// exception, while End is reached in both cases. Returning the exception unchanged lets it
        /// propagate.
        /// </summary>
        private static Exception DebitFault(DebitScope __state, Exception __exception)
        {
            if (__exception != null) CashProtection.Disarm();
            CashProtection.End(__state);
            return __exception;
        }
        /// <summary>
        /// Captures the method token, instance and arguments in a Scope that the matching postfix
        /// or finalizer hands back to Lifecycle.Leave.
        /// </summary>
        private static void Enter(MethodBase __originalMethod, object __instance, object[] __args, out Scope __state){ __state=Lifecycle.Enter(__originalMethod.MetadataToken,__instance,__args); }
        private static void VoidEnd(Scope __state){ Lifecycle.Leave(__state,true,null); }
        private static void ResultEnd(Scope __state, object __result){ Lifecycle.Leave(__state,true,__result); }
        /// <summary>
        /// The bool result is boxed into Leave's object parameter.
        /// </summary>
        private static void BoolEnd(Scope __state, bool __result){ Lifecycle.Leave(__state,true,__result); }
        /// <summary>
        /// On success the postfix has already called Leave, so Leave(false) runs only for an
        /// exception. Leave is thus reached once per call.
        /// </summary>
        private static Exception Fault(Scope __state, Exception __exception){ if(__exception!=null) Lifecycle.Leave(__state,false,null); return __exception; }
    }
}
