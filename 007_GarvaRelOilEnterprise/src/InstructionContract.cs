/*
 * Builds stable text keys for types, methods and fields from reflection, renders a Harmony
 * instruction list as one normalized line per instruction, and compares a SHA-256 of that text, or
 * of a method body's metadata, with an expected value. Shape turns branch labels into instruction
 * indices and folds short and numbered opcode forms into one name, so different encodings of the
 * same body give the same text. Demand and DemandMetadata throw InvalidOperationException on any
 * mismatch and return quietly otherwise, so callers can use them as guards before relying on a
 * body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;

namespace GarvaRel.OilEnterprise
{
    internal static class InstructionContract
    {
        /// <summary>
        /// Recurses through by-ref and array element types and generic arguments; a generic
        /// parameter becomes "!" or, when declared on a method, "!!" plus its position, so the key
        /// does not depend on an instantiation. Example: a two-dimensional int array gives
        /// System.Int32[,], one comma per rank above one, and nested types use "/" in place of "+".
        /// </summary>
        internal static string TypeKey(Type t) {
            if (t.IsByRef) return TypeKey(t.GetElementType()) + "&";
            if (t.IsArray) return TypeKey(t.GetElementType()) + "[" + new string(',', t.GetArrayRank()-1) + "]";
            if (t.IsGenericParameter) return (t.DeclaringMethod != null ? "!!" : "!") + t.GenericParameterPosition;
            if (!t.IsGenericType) return t.FullName.Replace('+', '/');
            Type[] args = t.GetGenericArguments();
            string key = t.GetGenericTypeDefinition().FullName.Replace('+', '/') + "<";
            for (int i=0;i<args.Length;i++) { if(i>0)key += ","; key += TypeKey(args[i]); }
            return key + ">";
        }
        /// <summary>
        /// On a constructed generic type the member is swapped for the definition's member with the
        /// same metadata token, so parameters show as generic parameters rather than concrete
        /// arguments.
        /// </summary>
        internal static string MethodKey(MethodBase m) {
            Type dt = m.DeclaringType;
            if (dt.IsGenericType && !dt.IsGenericTypeDefinition) {
                var td = dt.GetGenericTypeDefinition();
                foreach (var cand in td.GetConstructors(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic))
                    if (cand.MetadataToken == m.MetadataToken) { m = cand; break; }
                foreach (var cand in td.GetMethods(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic))
                    if (cand.MetadataToken == m.MetadataToken) { m = cand; break; }
            }
            // Generic methods are reduced to their definition so their own type parameters print
            // as "!!n".
            if (m is MethodInfo && ((MethodInfo)m).IsGenericMethod && !((MethodInfo)m).IsGenericMethodDefinition) m = ((MethodInfo)m).GetGenericMethodDefinition();
            // The key is declaring type, "::", name and parameter keys; the return type is left
            // out. Example: Foo(int, string) on A.B gives A.B::Foo(System.Int32,System.String).
            string key = (dt.IsGenericType ? dt.GetGenericTypeDefinition().FullName.Replace('+','/') : dt.FullName.Replace('+','/')) + "::" + m.Name + "(";
            var ps = m.GetParameters();
            for(int i=0;i<ps.Length;i++){ if(i>0)key+=","; key += TypeKey(ps[i].ParameterType); }
            return key + ")";
        }
        internal static string Shape(List<CodeInstruction> code) {
            // Each label maps to the index of the instruction carrying it; Add throws if one label
            // sits on two instructions, and a branch to a label not in the list throws at the
            // lookup below.
            var labels = new Dictionary<Label,int>();
            for(int i=0;i<code.Count;i++) foreach(var l in code[i].labels) labels.Add(l,i);
            var rows = new List<string>();
            foreach (var ci in code) {
                OpCode op = ci.opcode; object n = ci.operand; string opn = op.Name;
                // Dropping ".s" makes short and long branch forms render alike, e.g. br.s as "br".
                if (opn.EndsWith(".s", StringComparison.Ordinal)) opn = opn.Substring(0, opn.Length-2);
                // Numbered forms become the generic name plus an index, so ldarg.2 renders as
                // "ldarg 2".
                if (op == OpCodes.Ldarg_0 || op == OpCodes.Ldarg_1 || op == OpCodes.Ldarg_2 || op == OpCodes.Ldarg_3) { n = op.Value - OpCodes.Ldarg_0.Value; opn = "ldarg"; }
                if (op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3) { n = op.Value - OpCodes.Ldloc_0.Value; opn = "ldloc"; }
                if (op == OpCodes.Stloc_0 || op == OpCodes.Stloc_1 || op == OpCodes.Stloc_2 || op == OpCodes.Stloc_3) { n = op.Value - OpCodes.Stloc_0.Value; opn = "stloc"; }
                // The range test relies on ldc.i4.0 through ldc.i4.8 having consecutive opcode
                // values; ldc.i4.5 renders as "ldc.i4 5".
                if (op.Value >= OpCodes.Ldc_I4_0.Value && op.Value <= OpCodes.Ldc_I4_8.Value) { n = op.Value - OpCodes.Ldc_I4_0.Value; opn = "ldc.i4"; }
                if (op == OpCodes.Ldc_I4_M1) { n = -1; opn = "ldc.i4"; }
                string operand;
                if (n is MethodBase) operand = MethodKey((MethodBase)n);
                else if (n is FieldInfo) { FieldInfo f=(FieldInfo)n; Type dt=f.DeclaringType; if(dt.IsGenericType&&!dt.IsGenericTypeDefinition){ foreach(var c in dt.GetGenericTypeDefinition().GetFields(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)) if(c.MetadataToken==f.MetadataToken){ f=c; break; } } operand=(dt.IsGenericType ? dt.GetGenericTypeDefinition().FullName : dt.FullName).Replace('+','/') + "::" + f.Name + ":" + TypeKey(f.FieldType); }
                else if (n is Type) operand = TypeKey((Type)n);
                else if (n is Label) operand = "@" + labels[(Label)n];
                else if (n is Label[]) { var ls=(Label[])n; var ts=new string[ls.Length]; for(int i=0;i<ls.Length;i++)ts[i]="@"+labels[ls[i]]; operand=string.Join(",", ts); }
                else if (n is LocalBuilder) operand = ((LocalBuilder)n).LocalIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else operand = n == null ? "" : Convert.ToString(n, System.Globalization.CultureInfo.InvariantCulture);
                rows.Add(opn + " " + operand);
            }
            return string.Join("\n", rows.ToArray());
        }
        /// <summary>
        /// Gives 64 uppercase hex characters: BitConverter emits dash-separated uppercase pairs and
        /// the dashes are removed.
        /// </summary>
        internal static string Hash(string value) { using (SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-",""); }
        internal static void Demand(MethodBase method, IEnumerable<CodeInstruction> body, string expected) {
            // The comparison is ordinal, so the expected hash must be uppercase hex.
            string actual = Hash(Shape(new List<CodeInstruction>(body)));
            if (actual != expected) throw new InvalidOperationException("Originalmethodenkörper/Operand-/Sprungbindung weicht ab: " + MethodKey(method));
        }
        internal static void DemandMetadata(MethodBase method, BoundMethod spec) {
            var body = method.GetMethodBody();
            if (body == null) throw new InvalidOperationException("Methodenkörper fehlt.");
            var locals = new List<string>();
            foreach (var l in body.LocalVariables) locals.Add(TypeKey(l.LocalType));
            // Example signature: "instance|System.Void|True|8|System.Int32,System.String", with
            // local types in declaration order.
            string signature = (method.IsStatic ? "static" : "instance") + "|" + (method is MethodInfo ? TypeKey(((MethodInfo)method).ReturnType) : "System.Void") + "|" + body.InitLocals + "|" + body.MaxStackSize + "|" + string.Join(",", locals.ToArray());
            var clauses = new List<string>();
            foreach (var c in body.ExceptionHandlingClauses) {
                // A plain catch clause is written as "Catch"; other kinds use their flag name, the
                // filter offset is read only for filter clauses with -1 written otherwise, and the
                // catch type only for catch clauses.
                string kind = c.Flags == ExceptionHandlingClauseOptions.Clause ? "Catch" : c.Flags.ToString();
                clauses.Add(kind + ";" + c.TryOffset + ";" + c.TryLength + ";" + c.HandlerOffset + ";" + c.HandlerLength + ";" + (c.Flags == ExceptionHandlingClauseOptions.Filter ? c.FilterOffset : -1) + ";" + (c.Flags == ExceptionHandlingClauseOptions.Clause ? TypeKey(c.CatchType) : ""));
            }
            // Matching the module version id ties the check to one specific build of the module,
            // in addition to the signature and the exception-clause list.
            if (method.Module.ModuleVersionId.ToString() != spec.Mvid || signature != spec.Signature || string.Join("\n", clauses.ToArray()) != spec.EH) throw new InvalidOperationException("Originalmodul-/Signatur-/Local-/EH-Bindung weicht ab.");
        }
    }
}
