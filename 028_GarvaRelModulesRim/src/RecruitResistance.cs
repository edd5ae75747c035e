/*
 * Rewrites the recruit-attempt interaction so that its debug-only step, which zeroes a prisoner's
 * resistance, goes through Apply instead. Transpile checks Contract, finds the single read of the
 * debug flag and the fixed six-instruction write after it, and replaces that write with a call.
 * The call passes the flag value, the worker and both pawns. Apply keeps the debug behaviour, and
 * otherwise zeroes resistance only when the replaceable Select delegate agrees and Intact still
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;
using Verse;

namespace GarvaRel.Modules.Rim {
    public static class RecruitResistance {
        public const string Id = "prisoner-recruit-resistance";
        public const string Owner = "lanrenix.rimworld.singleplayer.recruit-resistance";
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Resolves the instance overload taking two pawns, a rule-pack list and four by-ref
        /// outputs; a null result makes Contract and Intact fail.
        /// </summary>
        public static MethodInfo Target { get { return typeof(InteractionWorker_RecruitAttempt).GetMethod("Interacted", Any, null, new[] { typeof(Pawn), typeof(Pawn), typeof(List<RulePackDef>), typeof(string).MakeByRefType(), typeof(string).MakeByRefType(), typeof(LetterDef).MakeByRefType(), typeof(LookTargets).MakeByRefType() }, null); } }
        public static MethodInfo Transform { get { return typeof(RecruitResistance).GetMethod("Transpile"); } }
        public static MethodInfo Commit { get { return typeof(RecruitResistance).GetMethod("Apply"); } }
        /// <summary>
        /// This property and the next are read by metadata token from the module that defines Pawn;
        /// here they are only checked, never called.
        /// </summary>
        public static MethodInfo DoRecruit { get { return typeof(Pawn).Module.ResolveMethod(100714608) as MethodInfo; } }
        public static MethodInfo RecruitUtilityMethod { get { return typeof(Pawn).Module.ResolveMethod(100714613) as MethodInfo; } }
        public static FieldInfo DebugFlag { get { return typeof(DebugSettings).GetField("instantRecruit", Any); } }
        public static FieldInfo GuestField { get { return typeof(Pawn).GetField("guest", Any); } }
        public static FieldInfo ResistanceField { get { return typeof(Pawn_GuestTracker).GetField("resistance", Any); } }
        /// <summary>
        /// Checks the target's shape, passes the target and both token-resolved methods to
        /// DamageProtection.Match with fixed strings, and checks each field's type and whether it
        /// is static or instance.
        /// </summary>
        public static bool Contract() { return Target != null && Target.DeclaringType == typeof(InteractionWorker_RecruitAttempt) && Target.ReturnType == typeof(void) && DamageProtection.Match(Target, "6FD89EC6D4F6102F9B081A64B87CF7A45CB91AC48BDC714C223F9B47BA1CC57E") && DamageProtection.Match(DoRecruit, "86FD6306379BA40BE60E29767803B407D1EE4B009ED2C076533019C803023DA8") && DamageProtection.Match(RecruitUtilityMethod, "9D2196594EF6D6741DFD53B33CE3A2E6934A4CBDD018F2F47CFD55F83CA753B8") && DebugFlag != null && DebugFlag.IsStatic && DebugFlag.FieldType == typeof(bool) && GuestField != null && GuestField.FieldType == typeof(Pawn_GuestTracker) && !GuestField.IsStatic && ResistanceField != null && ResistanceField.FieldType == typeof(float) && !ResistanceField.IsStatic; }
        /// <summary>
        /// A null method is never clean; a method with no patch record, or with every patch list
        /// empty, is clean.
        /// </summary>
        static bool Clean(MethodBase method) { if (method == null) return false; var info = Harmony.GetPatchInfo(method); return info == null || info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count + info.ILManipulators.Count == 0; }
        /// <summary>
        /// With requireOwn the target needs exactly one transpiler, Transform under Owner, and no
        /// other patch kind; without it the target must be unpatched. In both cases Apply,
        /// Transpile and the two token-resolved methods must be unpatched.
        /// </summary>
        public static bool Intact(bool requireOwn) { if (Target == null) return false; var info = Harmony.GetPatchInfo(Target); if (info == null) { if (requireOwn) return false; } else if (info.Transpilers.Count != (requireOwn ? 1 : 0) || info.Transpilers.Any(x => x.owner != Owner || !object.Equals(x.PatchMethod, Transform)) || info.Prefixes.Count + info.Postfixes.Count + info.Finalizers.Count + info.ILManipulators.Count != 0) return false; return Clean(Commit) && Clean(Transform) && Clean(DoRecruit) && Clean(RecruitUtilityMethod); }
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions) {
            var code = instructions.Select(x => new CodeInstruction(x)).ToList();
            var anchors = code.Select((c, i) => new { c, i }).Where(x => x.c.opcode == OpCodes.Ldsfld && object.Equals(x.c.operand, DebugFlag)).ToArray();
            // Zero or several reads of the flag make the rewrite ambiguous, so patching aborts.
            if (!Contract() || anchors.Length != 1) throw new InvalidOperationException("Rekrutierungsvertrag stimmt nicht.");
            int a = anchors[0].i, e = a + 6;
            // Expected shape: flag read, branch-if-false to a label on the ldloc.0 at a+6,
            // recipient (argument 2), its guest field, 0, then a store to resistance. No labels
            // may sit on a+1..a+5, so nothing else jumps into the removed range, and no
            // exception-block markers may appear.
            if (e >= code.Count || (code[a + 1].opcode != OpCodes.Brfalse_S && code[a + 1].opcode != OpCodes.Brfalse) || !(code[a + 1].operand is Label end) || !code[e].labels.Contains(end) || code[a + 2].opcode != OpCodes.Ldarg_2 || code[a + 3].opcode != OpCodes.Ldfld || !object.Equals(code[a + 3].operand, GuestField) || code[a + 4].opcode != OpCodes.Ldc_R4 || !(code[a + 4].operand is float zero) || zero != 0 || code[a + 5].opcode != OpCodes.Stfld || !object.Equals(code[a + 5].operand, ResistanceField) || code[e].opcode != OpCodes.Ldloc_0 || code.Skip(a + 1).Take(5).Any(c => c.labels.Count != 0) || code.Skip(a).Take(6).Any(c => c.blocks.Count != 0)) throw new InvalidOperationException("Rekrutierungs-Schreibgrenze ist nicht eindeutig.");
            // Reusing the original flag read keeps any labels on it. With the branch gone, the
            // flag value stays on the stack as Apply's first argument, followed by this, initiator
            // and recipient.
            var replacement = new[] { code[a], new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Call, Commit) };
            code.RemoveRange(a, 6); code.InsertRange(a, replacement); return code;
        }
        public static object EffectGate = new object();
        /// <summary>
        /// The default refuses everything, so resistance stays untouched until this delegate is
        /// replaced.
        /// </summary>
        public static Func<InteractionWorker_RecruitAttempt, Pawn, Pawn, bool> Select = (worker, initiator, recipient) => false;
        public static Action SelectionFailed = () => { };
        static void Fail() { try { SelectionFailed(); } catch { } }
        /// <summary>
        /// A true flag reproduces the removed debug write. Otherwise, under the lock, resistance
        /// becomes 0 only if the patch is intact and the worker, pawns and tracker have their exact
        /// types. Resistance must also be finite and above 0, Select must return true, and the
        /// tracker and resistance must still be unchanged afterwards. For example, 12.5 with Select
        /// true becomes 0, while 0 or NaN returns before Select. Exceptions report failure and
        /// leave resistance unchanged.
        /// </summary>
        public static void Apply(bool originalDebug, InteractionWorker_RecruitAttempt worker, Pawn initiator, Pawn recipient) { if (originalDebug) { recipient.guest.resistance = 0f; return; } lock (EffectGate) { Pawn_GuestTracker guest = null; float original = 0f; bool selected = false; try { if (!Intact(true)) { Fail(); return; } if (worker == null || worker.GetType() != typeof(InteractionWorker_RecruitAttempt) || initiator == null || initiator.GetType() != typeof(Pawn) || recipient == null || recipient.GetType() != typeof(Pawn)) return; guest = recipient.guest; if (guest == null || guest.GetType() != typeof(Pawn_GuestTracker)) return; original = guest.resistance; if (float.IsNaN(original) || float.IsInfinity(original) || original <= 0f) return; selected = Select(worker, initiator, recipient) && recipient.guest == guest && guest.resistance == original && Intact(true); } catch { Fail(); return; } if (selected) guest.resistance = 0f; } }
    }
}
