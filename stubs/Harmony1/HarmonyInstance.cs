// Stand-in for Harmony 1.x's Harmony.HarmonyInstance, HarmonyMethod, Patches and Patch: plain, for
// running part 047 outside the game. Patching hands on to Lib.Harmony (HarmonyLib.Harmony with the
// same id). A Harmony 1 transpiler works on Harmony.CodeInstruction, so Lib.Harmony is given one
// adapter transpiler that converts the instructions both ways and calls it; GetPatchInfo names the
// Harmony 1 transpiler again in the adapter's place.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Harmony.ILCopying;

namespace Harmony
{
    public class HarmonyMethod
    {
        public MethodInfo method;

        public HarmonyMethod(MethodInfo method) { this.method = method; }
    }

    public class Patch
    {
        /// <summary>
        /// This Patch holds only the owner and the patch method, while Harmony 1's Patch also
        /// carries the index, priority, before and after.
        /// </summary>
        public readonly string owner;
        public readonly MethodInfo patch;

        public Patch(MethodInfo patch, string owner) { this.patch = patch; this.owner = owner; }
    }

    public class Patches
    {
        public readonly ReadOnlyCollection<Patch> Prefixes, Postfixes, Transpilers;

        public Patches(Patch[] prefixes, Patch[] postfixes, Patch[] transpilers)
        {
            Prefixes = new ReadOnlyCollection<Patch>(prefixes); Postfixes = new ReadOnlyCollection<Patch>(postfixes); Transpilers = new ReadOnlyCollection<Patch>(transpilers);
        }
    }

    public class HarmonyInstance
    {
        private static readonly Dictionary<MethodBase, MethodInfo> s_Transpilers = new Dictionary<MethodBase, MethodInfo>();
        private static readonly MethodInfo s_Adapter = typeof(HarmonyInstance).GetMethod(nameof(Adapter), BindingFlags.Static | BindingFlags.NonPublic);
        private readonly HarmonyLib.Harmony m_Harmony;

        private HarmonyInstance(string id) { m_Harmony = new HarmonyLib.Harmony(id); }

        public string Id { get { return m_Harmony.Id; } }

        public static HarmonyInstance Create(string id) { return new HarmonyInstance(id); }

        /// <summary>Harmony 1.2's Patch: one original, optional prefix, postfix and transpiler.</summary>
        public MethodInfo Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null)
        {
            HarmonyLib.HarmonyMethod adapter = null;
            if (transpiler != null)
            {
                lock (s_Transpilers)
                {
                    // Harmony 1 lets one method hold several transpilers, but this stub keeps only
                    // one Harmony 1 transpiler per original method across all instances and throws
                    // on a second.
                    if (s_Transpilers.ContainsKey(original)) throw new NotSupportedException("The Harmony 1 stand-in holds one Harmony 1 transpiler per method.");
                    s_Transpilers.Add(original, transpiler.method);
                }
                adapter = new HarmonyLib.HarmonyMethod(s_Adapter);
            }
            try { return m_Harmony.Patch(original, Lib(prefix), Lib(postfix), adapter); }
            catch { if (transpiler != null) lock (s_Transpilers) s_Transpilers.Remove(original); throw; }
        }

        /// <summary>Removes every patch of this instance's id (Harmony 1's UnpatchAll(id)).</summary>
        public void UnpatchAll(string harmonyID = null)
        {
            // Here a null id means this instance's own id, so only its patches are removed,
            // whereas Harmony 1 treats a null id as every owner's patches.
            string id = harmonyID ?? Id;
            foreach (MethodBase method in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
            {
                HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(method);
                if (info != null && info.Transpilers.Any(p => p.owner == id && p.PatchMethod == s_Adapter)) lock (s_Transpilers) s_Transpilers.Remove(method);
            }
            m_Harmony.UnpatchAll(id);
        }

        public Patches GetPatchInfo(MethodBase method)
        {
            HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(method);
            if (info == null) return null;
            return new Patches(Own(info.Prefixes, method), Own(info.Postfixes, method), Own(info.Transpilers, method));
        }

        private static HarmonyLib.HarmonyMethod Lib(HarmonyMethod method) { return method == null ? null : new HarmonyLib.HarmonyMethod(method.method); }

        private static Patch[] Own(IEnumerable<HarmonyLib.Patch> patches, MethodBase original)
        {
            return patches.Select(p => new Patch(p.PatchMethod == s_Adapter ? Registered(original) : p.PatchMethod, p.owner)).ToArray();
        }

        private static MethodInfo Registered(MethodBase original) { lock (s_Transpilers) { MethodInfo m; return s_Transpilers.TryGetValue(original, out m) ? m : s_Adapter; } }

        /// <summary>
        /// Lib.Harmony's transpiler: converts the instructions, calls the Harmony 1 transpiler with its
        /// parameters by type (instructions, ILGenerator, MethodBase), converts the result back.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction> Adapter(IEnumerable<HarmonyLib.CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            MethodInfo transpiler = Registered(__originalMethod);
            List<CodeInstruction> input = instructions.Select(i => new CodeInstruction(i.opcode, i.operand) { labels = new List<Label>(i.labels), blocks = i.blocks.Select(b => new ExceptionBlock((ExceptionBlockType)Enum.Parse(typeof(ExceptionBlockType), b.blockType.ToString()), b.catchType)).ToList() }).ToList();
            object[] arguments = transpiler.GetParameters().Select(p => p.ParameterType == typeof(ILGenerator) ? generator : typeof(MethodBase).IsAssignableFrom(p.ParameterType) ? (object)__originalMethod : input).ToArray();
            IEnumerable<CodeInstruction> output;
            try { output = (IEnumerable<CodeInstruction>)transpiler.Invoke(null, arguments); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            return output.Select(i => new HarmonyLib.CodeInstruction(i.opcode, i.operand) { labels = new List<Label>(i.labels), blocks = i.blocks.Select(b => new HarmonyLib.ExceptionBlock((HarmonyLib.ExceptionBlockType)Enum.Parse(typeof(HarmonyLib.ExceptionBlockType), b.blockType.ToString()), b.catchType)).ToList() }).ToList();
        }
    }
}
