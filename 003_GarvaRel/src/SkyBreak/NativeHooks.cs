using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.SkyBreak
{
    /// <summary>
    /// The lease of the endurance protection and the one admitted action in flight. Clear ends the lease; the
    /// action is dropped by Execute itself when it ends.
    /// </summary>
    internal static class Effects
    {
        internal static EngineBridge Bridge;
        internal static SourceGraph.Wave Lease;
        internal static AdmissionTicket LeaseTicket;
        internal static Action Pending;
        internal sealed class Action { internal World World; internal Request Request; internal object Owner, Target; internal int Rid; internal double Before, Offered; internal bool Stored, Potential; }
        internal static void Clear() { Lease = null; LeaseTicket = null; }
        /// <summary>The lease holds for its own live wave only, and only while its ticket is still admitted.</summary>
        internal static bool Leased(SourceGraph.Wave w) { var t = LeaseTicket; return w != null && Lease == w && t != null && Bridge != null && Bridge.IsAdmissionCurrent(t); }
    }

    /// <summary>
    /// Patches every bound method (Bindings.Specs): each call is a SourceGraph scope, entered in the prefix and
    /// left in the finalizer with the call's exception. Rid 2395 hands its result to ReadValue, rid 3019 its
    /// loaded value to TypedValue. The transpiler refuses a body whose instruction count differs from the Spec's
    /// offsets, raises the Spec's marks at their offsets, rechecks the save job's writer (WriterPhase) before each
    /// read of a SavingThread's path or data, and routes the stores an action or the endurance lease answers for
    /// through Store/Endurance.
    /// </summary>
    internal static class NativeHooks
    {
        internal static Harmony Harmony;
        internal static void Install()
        {
            Harmony = new Harmony("lanrenix.skybreak");
            foreach (var spec in Bindings.Specs)
                Harmony.Patch(spec.Method, new HarmonyMethod(typeof(NativeHooks), "Prefix"), spec.Rid == 2395 ? new HarmonyMethod(typeof(NativeHooks), "Read") : null,
                    new HarmonyMethod(typeof(NativeHooks), "Transpiler"), new HarmonyMethod(typeof(NativeHooks), "Final"));
        }
        static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out SourceGraph.Scope __state)
        {
            int rid = Bindings.Methods[__originalMethod].Rid; __state = SourceGraph.Enter(rid, __instance, __args);
            if (rid == 3019 && __args.Length == 1) SourceGraph.TypedValue(__args[0]);
            // The endurance the consuming call starts from: what the lease keeps it at.
            var w = Plugin.CurrentWorld; if ((rid == 3082 || rid == 3107) && w != null && w.Wave == __state.Wave) { __state.EnduranceSample = Raw.Float(w.State, "endurance"); __state.EnduranceSampled = true; }
        }
        static void Read(object __result) { SourceGraph.ReadValue(__result); }
        static Exception Final(Exception __exception, SourceGraph.Scope __state) { SourceGraph.Leave(__state, __exception); return __exception; }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            var spec = Bindings.Methods[__originalMethod]; var code = new List<CodeInstruction>(input);
            if (code.Count != spec.Offsets.Length) throw new InvalidOperationException("native_shape");
            var worker = Bindings.Type("SavingThread");
            for (int n = 0; n < code.Count; n++)
            {
                var i = code[n]; var f = i.operand as FieldInfo; string hook = null;
                for (int k = 0; k + 1 < spec.Marks.Length; k += 2)
                    if (spec.Marks[k] == spec.Offsets[n]) { var load = new CodeInstruction(OpCodes.Ldc_I4, spec.Marks[k + 1]); Transfer(i, load); yield return load; yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SourceGraph), "Mark")); }
                if (i.opcode == OpCodes.Ldfld && f != null && f.DeclaringType == worker && (f.Name == "path" || f.Name == "data")) { var phase = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SourceGraph), "WriterPhase")); Transfer(i, phase); yield return phase; }
                if (i.opcode == OpCodes.Stfld && f != null)
                {
                    if (spec.Rid == 3034 && f.Name == "nbOfChips" && f.FieldType == typeof(int)) hook = "Chips";
                    else if (spec.Rid == 3097 && f.Name == "armorHealOffset" && f.FieldType == typeof(float)) hook = "Heal";
                    else if ((spec.Rid == 3082 || spec.Rid == 3107) && f.Name == "endurance" && f.FieldType == typeof(float)) hook = "Endurance";
                }
                // The hook takes the value about to be stored and gives the value to store.
                if (hook != null) { var call = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeHooks), hook)); call.labels.AddRange(i.labels); i.labels.Clear(); yield return call; }
                yield return i;
            }
        }
        /// <summary>
        /// Labels and exception-block starts move to the inserted instruction, so jumps and try entries run it too;
        /// block ends stay on the original.
        /// </summary>
        static void Transfer(CodeInstruction original, CodeInstruction first)
        {
            first.labels.AddRange(original.labels); original.labels.Clear();
            for (int i = original.blocks.Count - 1; i >= 0; i--) if (original.blocks[i].blockType != ExceptionBlockType.EndExceptionBlock) { first.blocks.Insert(0, original.blocks[i]); original.blocks.RemoveAt(i); }
        }
        static int Chips(int offered) { return (int)Store(offered); }
        static float Heal(float offered) { return (float)Store(offered); }
        /// <summary>
        /// A store outside the pending action's own scope passes unchanged. Inside it, the world must still be
        /// pure, the ticket current and the value exactly the one offered; anything else throws.
        /// </summary>
        static double Store(double offered)
        {
            var a = Effects.Pending; var s = SourceGraph.Current;
            if (a == null || s == null || s.Rid != a.Rid || !Raw.Same(s.Owner, a.Owner)) return offered;
            a.Potential = true;
            if (!a.World.Pure(true) || !Effects.Bridge.IsActionCurrent(a.Request.AcceptedTicket) || offered != a.Offered) throw new InvalidOperationException("Effect store admission lost");
            a.Stored = true; return offered;
        }
        /// <summary>Under a current lease a consuming call cannot lower the endurance below where it started.</summary>
        static float Endurance(float offered)
        {
            var s = SourceGraph.Current;
            return s != null && s.EnduranceSampled && offered < s.EnduranceSample && Effects.Leased(s.Wave) ? s.EnduranceSample : offered;
        }
    }
}
