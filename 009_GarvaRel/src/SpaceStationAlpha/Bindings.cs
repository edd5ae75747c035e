/*
 * Finds game methods by metadata token, checks them against declared bindings and polices the
 * Harmony patches on them. Initialize must run once first, because it fills Assemblies, Specs and
 * Methods, which Type, Get, Invoke, Intact and View read. Allowed lists the only patches Clean
 * accepts for each method.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using GarvaRel.Modules;

namespace GarvaRel.SpaceStationAlpha
{
    internal static class Bindings
    {
        internal const string Id = "lanrenix.spacestationalpha.singleplayer";
        internal static readonly Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>();
        internal static readonly Dictionary<MethodBase, BoundMethod> Specs = new Dictionary<MethodBase, BoundMethod>();
        internal static readonly Dictionary<string, MethodBase> Methods = new Dictionary<string, MethodBase>();
        internal static readonly Dictionary<MethodBase, MethodInfo[]> Allowed = new Dictionary<MethodBase, MethodInfo[]>();
        /// <summary>
        /// Throws if the assembly was not collected or the type is missing.
        /// </summary>
        internal static Type Type(string assembly, string type) { return Assemblies[assembly].GetType(type, true); }
        /// <summary>
        /// Keys have the form "assembly/row", as built in Initialize.
        /// </summary>
        internal static MethodBase Get(string asm, int rid) { return Methods[asm + "/" + rid]; }
        internal static object Invoke(string asm, int rid, object owner, params object[] args) { return ((MethodInfo)Get(asm, rid)).Invoke(owner, args); }

        internal static void Initialize()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string f = a.GetName().Name + ".dll";
                // Only these two assemblies are collected, and a second copy of either aborts
                // initialization.
                if (f == "Assembly-CSharp.dll" || f == "Assembly-CSharp-firstpass.dll")
                {
                    if (Assemblies.ContainsKey(f)) throw new InvalidOperationException("Duplicate native assembly");
                    Assemblies.Add(f, a);
                }
            }
            foreach (var b in Declarations.Methods)
            {
                // Adds the row to the MethodDef table prefix, so row 0x12 gives token 0x06000012.
                MethodBase m = Assemblies[b.Assembly].ManifestModule.ResolveMethod(0x06000000 + b.Id);
                InstructionContract.DemandMetadata(m, b);
                InstructionContract.Demand(m, PatchProcessor.GetOriginalInstructions(m), b.Shape);
                // Any failing check throws before registration, so Specs holds only methods that
                // passed.
                if (!Clean(m)) throw new InvalidOperationException("Foreign patch");
                Specs.Add(m, b); Methods.Add(b.Assembly + "/" + b.Id, m);
            }
        }
        internal static bool Clean(MethodBase m)
        {
            Patches p = Harmony.GetPatchInfo(m);
            MethodInfo[] allowed;
            // The slots are prefix, postfix, transpiler and finalizer, in the order of groups
            // below.
            Allowed.TryGetValue(m, out allowed);
            // An unpatched method is clean only when no patches are expected for it.
            if (p == null) return allowed == null;
            if (p.ILManipulators.Count != 0) return false;
            ReadOnlyCollection<Patch>[] groups = { p.Prefixes, p.Postfixes, p.Transpilers, p.Finalizers };
            for (int i = 0; i < 4; i++)
            {
                // Each slot needs exactly one patch if allowed and none otherwise, owned by Id and
                // equal to the listed method.
                if (groups[i].Count != (allowed != null && allowed[i] != null ? 1 : 0)) return false;
                foreach (Patch q in groups[i]) if (q.owner != Id || q.PatchMethod != allowed[i]) return false;
            }
            return true;
        }
        internal static bool Intact()
        {
            foreach (var b in Specs) if (!Clean(b.Key)) return false;
            return true;
        }
        internal static List<CodeInstruction> View(IEnumerable<CodeInstruction> source, MethodBase m)
        {
            // Copies what a transpiler received and rechecks it against the binding before any
            // edit.
            List<CodeInstruction> ilist = new List<CodeInstruction>(source);
            BoundMethod b;
            if (!Specs.TryGetValue(m, out b))
                throw new InvalidOperationException("Unbound method");
            InstructionContract.DemandMetadata(m, b);
            InstructionContract.Demand(m, ilist, b.Shape);
            List<CodeInstruction> original = PatchProcessor.GetOriginalInstructions(m);
            // Requires the same count and the same exception-block markers at each index as the
            // unpatched body.
            if (ilist.Count != original.Count) throw new InvalidOperationException("Instruction count");
            for (int i = 0; i < ilist.Count; i++)
            {
                if (ilist[i].blocks.Count != original[i].blocks.Count)
                    throw new InvalidOperationException("EH boundary");
                for (int j = 0; j < ilist[i].blocks.Count; j++) if (ilist[i].blocks[j].blockType != original[i].blocks[j].blockType || ilist[i].blocks[j].catchType != original[i].blocks[j].catchType) throw new InvalidOperationException("EH type");
            }
            return ilist;
        }
        /// <summary>
        /// When an instruction is replaced, its labels and non-ending block markers move to the
        /// replacement's first instruction, so branches and try regions start there.
        /// EndExceptionBlock markers stay behind.
        /// </summary>
        internal static void Transfer(CodeInstruction original, CodeInstruction first)
        {
            first.labels.AddRange(original.labels);
            original.labels.Clear();
            // Walking backwards while inserting at index 0 keeps the moved markers in their
            // original order.
            for (int i = original.blocks.Count - 1; i >= 0; i--) if (original.blocks[i].blockType != ExceptionBlockType.EndExceptionBlock) { first.blocks.Insert(0, original.blocks[i]); original.blocks.RemoveAt(i); }
        }
    }
}
