/*
 * Checks a gold value that one patched game method stores and records whether the call finished
 * cleanly, and provides text keys and hashes for matching method bodies against recorded
 * expectations. Install adds a prefix, an IL rewrite and a finalizer to the target. The prefix
 * pushes a per-thread frame and claims the pending Gold action on first entry, the rewritten store
 * calls BeforeGold then GoldStored against that frame, and the finalizer sets Completed and pops
 * the frame. InstructionContract turns instructions, types and members into stable strings for
 * hashing and comparison.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace GarvaRel.Villagers {
    /// <summary>
    /// Expectation for one gold store: Prefix claims it once through Entered, BeforeGold checks
    /// Owner, Offered, Expected and Guard, GoldStored sets Stored and Final sets Completed.
    /// </summary>
    internal sealed class GoldAction {
        internal Wave Wave;
        internal long Epoch;
        internal object Owner;
        internal int Expected;
        internal int Offered;
        internal bool Stored;
        internal bool Entered;
        internal bool Completed;
        internal Func<bool> Guard;
    }

    internal sealed class GoldFrame {
        internal GoldFrame Parent;
        internal GoldAction Action;
    }

    internal static class Effects {
        /// <summary>
        /// Top of this thread's frame stack, null outside any patched call.
        /// </summary>
        [ThreadStatic] internal static GoldFrame Frame;
        [ThreadStatic] internal static GoldAction Gold;

        static HarmonyMethod H(string n) {
            return new HarmonyMethod(typeof(Effects).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));
        }

        internal static void Install(Harmony h) {
            MethodBase target = Bindings.Get("Assembly-CSharp.dll", 4249);
            // The array follows Harmony's patch order of prefix, postfix, transpiler and
            // finalizer, with no postfix.
            Bindings.Allowed.Add(target, new MethodInfo[] { H("Prefix").method, null, H("GoldCode").method, H("Final").method });
            h.Patch(target, H("Prefix"), null, H("GoldCode"), H("Final"));
        }

        /// <summary>
        /// Every call pushes a frame, so nested calls pop in order, but only a call that finds an
        /// unentered action takes it: an outer call claims action A and a recursive inner call gets
        /// a frame without one.
        /// </summary>
        static void Prefix(out GoldFrame __state) {
            __state = new GoldFrame { Parent = Frame };
            GoldAction action = Gold;
            if (action != null && !action.Entered) {
                action.Entered = true;
                __state.Action = action;
            }
            Frame = __state;
        }

        /// <summary>
        /// Returning __exception unchanged lets any exception propagate. Completed is true only
        /// when there was no exception and Frame is back at this call's frame; finally restores the
        /// parent even if that check throws.
        /// </summary>
        static Exception Final(Exception __exception, GoldFrame __state) {
            if (__state == null) return __exception;
            try {
                if (__state.Action != null) __state.Action.Completed = (__exception == null && Raw.Same(Frame, __state));
            } finally {
                Frame = __state.Parent;
            }
            return __exception;
        }

        /// <summary>
        /// Runs just before the marked store with the target object and the int to be stored, and
        /// acts only inside a frame holding an action. With Offered 50, storing 60 throws, the
        /// exception reaches Final and Completed stays false.
        /// </summary>
        internal static void BeforeGold(object owner, int value) {
            GoldAction action = Frame == null ? null : Frame.Action;
            if (action == null) return;
            bool current = Raw.Same(owner, action.Owner) && value == action.Offered && Raw.Int(owner, "goldCount") == action.Expected &&
                action.Guard != null && action.Guard();
            if (!current) throw new InvalidOperationException("Gold source/value changed before store");
        }

        /// <summary>
        /// Marks only the current frame's action, so a nested frame without one records nothing.
        /// </summary>
        internal static void GoldStored() {
            if (Frame != null && Frame.Action != null) Frame.Action.Stored = true;
        }

        /// <summary>
        /// Around each instruction marked 2 in spec.Offsets, with owner and value on the stack:
        /// stloc saves value, dup gives owner twice, ldloc and BeforeGold consume owner and value,
        /// ldloc restores the pair, the original instruction stores, then GoldStored runs.
        /// </summary>
        static IEnumerable<CodeInstruction> GoldCode(IEnumerable<CodeInstruction> source, MethodBase __originalMethod, ILGenerator generator) {
            List<CodeInstruction> code = Bindings.View(source, __originalMethod);
            BoundMethod spec = Bindings.Specs[__originalMethod];
            // One int local serves every marked store, since each use ends before the next begins.
            LocalBuilder value = generator.DeclareLocal(typeof(int));
            for (int i = 0; i < code.Count; i++) {
                CodeInstruction instruction = code[i];
                if (spec.Offsets[i] == 2) {
                    CodeInstruction save = new CodeInstruction(OpCodes.Stloc, value);
                    // Bindings.Transfer goes from the original instruction to the stloc, which now
                    // comes first.
                    Bindings.Transfer(instruction, save);
                    yield return save;
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldloc, value);
                    yield return new CodeInstruction(OpCodes.Call, typeof(Effects).GetMethod("BeforeGold", BindingFlags.Static | BindingFlags.NonPublic));
                    yield return new CodeInstruction(OpCodes.Ldloc, value);
                }
                yield return instruction;
                if (spec.Offsets[i] == 2) yield return new CodeInstruction(OpCodes.Call, typeof(Effects).GetMethod("GoldStored", BindingFlags.Static | BindingFlags.NonPublic));
            }
        }
    }

    internal static class InstructionContract {
        /// <summary>
        /// Keys follow IL disassembly style: nested '+' becomes '/', byrefs end in '&amp;', int[,]
        /// gives System.Int32[,], generic parameters give !n or !!n, and List&lt;int&gt; gives
        /// System.Collections.Generic.List`1&lt;System.Int32&gt;.
        /// </summary>
        internal static string TypeKey(Type t) {
            if (t.IsByRef) return TypeKey(t.GetElementType()) + "&";
            if (t.IsArray) return TypeKey(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsGenericParameter) return (t.DeclaringMethod != null ? "!!" : "!") + t.GenericParameterPosition;
            if (t.IsGenericType) {
                Type[] args = t.GetGenericArguments();
                string key = t.GetGenericTypeDefinition().FullName.Replace('+', '/') + "<";
                for (int i = 0; i < args.Length; i++) { if (i != 0) key += ","; key += TypeKey(args[i]); }
                return key + ">";
            }
            return t.FullName.Replace('+', '/');
        }

        internal static string MethodKey(MethodBase m) {
            Type declaring = m.DeclaringType;
            if (declaring.IsGenericType && !declaring.IsGenericTypeDefinition) {
                Type definition = declaring.GetGenericTypeDefinition();
                // Members of a constructed generic type are swapped for the member with the same
                // token on its definition, so List<int>.Add keys as
                // System.Collections.Generic.List`1::Add(!0).
                foreach (ConstructorInfo c in definition.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)) if (c.MetadataToken == m.MetadataToken) { m = c; break; }
                foreach (MethodInfo candidate in definition.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)) if (candidate.MetadataToken == m.MetadataToken) { m = candidate; break; }
            }
            // Generic method instances likewise reduce to their definition, giving !!n parameters.
            if (m is MethodInfo && ((MethodInfo)m).IsGenericMethod && !((MethodInfo)m).IsGenericMethodDefinition) m = ((MethodInfo)m).GetGenericMethodDefinition();
            string key = (declaring.IsGenericType ? declaring.GetGenericTypeDefinition().FullName : declaring.FullName).Replace('+', '/') + "::" + m.Name + "(";
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++) { if (i != 0) key += ","; key += TypeKey(ps[i].ParameterType); }
            return key + ")";
        }

        internal static string Shape(List<CodeInstruction> code) {
            Dictionary<Label, int> offsets = new Dictionary<Label, int>();
            // Maps each label to its instruction index so branches print by position;
            // Dictionary.Add throws if one label sits on two instructions.
            for (int i = 0; i < code.Count; i++) foreach (Label label in code[i].labels) offsets.Add(label, i);
            List<string> lines = new List<string>();
            foreach (CodeInstruction instruction in code) {
                OpCode op = instruction.opcode;
                object value = instruction.operand;
                string name = op.Name;
                // Short and numbered encodings fold into one form: br.s becomes br, ldarg.0
                // becomes ldarg 0, ldc.i4.3 becomes ldc.i4 3 and ldc.i4.m1 becomes ldc.i4 -1.
                if (name.EndsWith(".s", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 2);
                if (op == OpCodes.Ldarg_0 || op == OpCodes.Ldarg_1 || op == OpCodes.Ldarg_2 || op == OpCodes.Ldarg_3) { value = op.Value - OpCodes.Ldarg_0.Value; name = "ldarg"; }
                if (op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3) { value = op.Value - OpCodes.Ldloc_0.Value; name = "ldloc"; }
                if (op == OpCodes.Stloc_0 || op == OpCodes.Stloc_1 || op == OpCodes.Stloc_2 || op == OpCodes.Stloc_3) { value = op.Value - OpCodes.Stloc_0.Value; name = "stloc"; }
                if (op.Value >= OpCodes.Ldc_I4_0.Value && op.Value <= OpCodes.Ldc_I4_8.Value) { value = op.Value - OpCodes.Ldc_I4_0.Value; name = "ldc.i4"; }
                if (op == OpCodes.Ldc_I4_M1) { value = -1; name = "ldc.i4"; }
                string token;
                // Operands print independent of runtime objects: members and types by key, labels
                // as @index, locals by index, and other values in invariant culture.
                if (value is MethodBase) token = MethodKey((MethodBase)value);
                else if (value is FieldInfo) {
                    FieldInfo field = (FieldInfo)value; Type declaring = field.DeclaringType;
                    if (declaring.IsGenericType && !declaring.IsGenericTypeDefinition) foreach (FieldInfo candidate in declaring.GetGenericTypeDefinition().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)) if (candidate.MetadataToken == field.MetadataToken) { field = candidate; break; }
                    token = (declaring.IsGenericType ? declaring.GetGenericTypeDefinition().FullName : declaring.FullName).Replace('+', '/') + "::" + field.Name + ":" + TypeKey(field.FieldType);
                }
                else if (value is Type) token = TypeKey((Type)value);
                else if (value is Label) token = "@" + offsets[(Label)value];
                else if (value is Label[]) { Label[] labels = (Label[])value; string[] owner = new string[labels.Length]; for (int i = 0; i < labels.Length; i++) owner[i] = "@" + offsets[labels[i]]; token = string.Join(",", owner); }
                else if (value is LocalBuilder) token = ((LocalBuilder)value).LocalIndex.ToString(CultureInfo.InvariantCulture);
                else token = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                lines.Add(name + " " + token);
            }
            return string.Join("\n", lines.ToArray());
        }

        internal static string Hash(string value) {
            // Gives the SHA-256 of the UTF-8 text as 64 uppercase hex digits once BitConverter's
            // dashes are removed.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        internal static void Demand(MethodBase method, IEnumerable<CodeInstruction> body, string expected) {
            if (Hash(Shape(new List<CodeInstruction>(body))) != expected) throw new InvalidOperationException("Originalmethodenkörper/Operand-/Sprungbindung weicht ab: " + MethodKey(method));
        }

        /// <summary>
        /// Signature text looks like instance|System.Void|True|8|System.Int32, with constructors as
        /// System.Void, and each exception clause adds kind, offsets, filter offset or -1, and
        /// catch type. A differing module version id, signature or clause list throws, and a method
        /// without an IL body throws first.
        /// </summary>
        internal static void DemandMetadata(MethodBase method, BoundMethod spec) {
            MethodBody body = method.GetMethodBody();
            if (body == null) throw new InvalidOperationException("Methodenkörper fehlt.");
            List<string> locals = new List<string>();
            foreach (LocalVariableInfo local in body.LocalVariables) locals.Add(TypeKey(local.LocalType));
            string signature = (method.IsStatic ? "static" : "instance") + "|" + (method is MethodInfo ? TypeKey(((MethodInfo)method).ReturnType) : "System.Void") +
                "|" + body.InitLocals + "|" + body.MaxStackSize + "|" + string.Join(",", locals.ToArray());
            List<string> handlers = new List<string>();
            foreach (ExceptionHandlingClause clause in body.ExceptionHandlingClauses) {
                // Clause flags print as Catch instead of the enum name Clause.
                string flags = clause.Flags == ExceptionHandlingClauseOptions.Clause ? "Catch" : clause.Flags.ToString();
                handlers.Add(flags + ";" + clause.TryOffset + ";" + clause.TryLength + ";" + clause.HandlerOffset + ";" + clause.HandlerLength + ";" +
                    (clause.Flags == ExceptionHandlingClauseOptions.Filter ? clause.FilterOffset : -1) + ";" + (clause.Flags == ExceptionHandlingClauseOptions.Clause ? TypeKey(clause.CatchType) : ""));
            }
            if (method.Module.ModuleVersionId.ToString() != spec.Mvid || signature != spec.Signature || string.Join("\n", handlers.ToArray()) != spec.EH)
                throw new InvalidOperationException("Originalmodul-/Signatur-/Local-/EH-Bindung weicht ab.");
        }
    }
}
