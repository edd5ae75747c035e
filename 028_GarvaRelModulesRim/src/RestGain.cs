/*
 * Raises the positive increase written to a Need's CurLevel by routing it through a replaceable
 * selection. Transform finds the single add-and-store of the level and replaces it with
 * ApplyRestGain. ApplyRestGain stores what Select returns, and Select defaults to the native sum.
 * RestGainLease supplies a five-fold gain only while an enabled admission ticket is still current
 * and nothing has failed; otherwise it returns the native result. RestGainDispatch joins the lease
 * to the food-rate dispatch and keeps it exclusive with the "rest" toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;

namespace GarvaRel.Modules.Rim {
    public static class RestGain {
        public const string Id = "rest-gain-500";
        public const string Owner = "lanrenix.rimworld.singleplayer.rest-gain";
        /// <summary>
        /// If Select throws, the failure callback runs with its own exceptions discarded, and the
        /// native sum is stored, so the level is written exactly once.
        /// </summary>
        public static void ApplyRestGain(Need_Rest need, float current, float nativeDelta) { lock (EffectGate) { float value = current + nativeDelta; try { value = Select(current, nativeDelta, need); } catch { try { SelectionFailed(); } catch { } } need.CurLevel = value; } }
        /// <summary>
        /// Reports whether any patch on target is rejected by RimRules.KnownRestPatch. The check is
        /// given whether the target is interval, whether the patch is ownTransform, the patch kind
        /// and its owner. A null target counts as foreign, and a missing patch record counts as
        /// none.
        /// </summary>
        public static bool HasForeignAt(MethodBase target, MethodBase interval, MethodBase ownTransform) { if (target == null) return true; var info = Harmony.GetPatchInfo(target); if (info == null) return false; return info.Prefixes.Any(p => !RimRules.KnownRestPatch(object.Equals(target, interval), object.Equals(p.PatchMethod, ownTransform), "prefix", p.owner)) || info.Postfixes.Any(p => !RimRules.KnownRestPatch(object.Equals(target, interval), object.Equals(p.PatchMethod, ownTransform), "postfix", p.owner)) || info.Transpilers.Any(p => !RimRules.KnownRestPatch(object.Equals(target, interval), object.Equals(p.PatchMethod, ownTransform), "transpiler", p.owner)) || info.Finalizers.Any(p => !RimRules.KnownRestPatch(object.Equals(target, interval), object.Equals(p.PatchMethod, ownTransform), "finalizer", p.owner)) || info.ILManipulators.Any(p => !RimRules.KnownRestPatch(object.Equals(target, interval), object.Equals(p.PatchMethod, ownTransform), "ilmanipulator", p.owner)); }
        public static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> source) {
            var code = source.ToList(); var getter = typeof(Need).GetMethod("get_CurLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null); var setter = typeof(Need).GetMethod("set_CurLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float) }, null); var ownApply = typeof(RestGain).GetMethod("ApplyRestGain"); if (getter == null || setter == null || ownApply == null) throw new InvalidOperationException("Ruhegewinn-Signatur fehlt.");
            // Matches this, this.CurLevel, the fixed constant times local 0, add, and the setter.
            // Indices stop at Count - 8 so i + 7 stays in range, and Math.Max yields an empty
            // range for short bodies.
            int[] anchors = Enumerable.Range(0, Math.Max(0, code.Count - 7)).Where(i => code[i].opcode == OpCodes.Ldarg_0 && code[i + 1].opcode == OpCodes.Ldarg_0 && code[i + 2].opcode == OpCodes.Callvirt && object.Equals(code[i + 2].operand, getter) && code[i + 3].opcode == OpCodes.Ldc_R4 && code[i + 3].operand is float amount && amount == 0.005714286f && code[i + 4].opcode == OpCodes.Ldloc_0 && code[i + 5].opcode == OpCodes.Mul && code[i + 6].opcode == OpCodes.Add && code[i + 7].opcode == OpCodes.Callvirt && object.Equals(code[i + 7].operand, setter)).ToArray();
            // Requires exactly one match, no exception blocks anywhere in the method, and no
            // labels among the eight matched instructions, so no jump can land inside.
            if (anchors.Length != 1 || code.Any(x => x.blocks.Count != 0) || Enumerable.Range(anchors[0], 8).Any(i => code[i].labels.Count != 0)) throw new InvalidOperationException("Positiver Ruhegewinn-Anker nicht eindeutig; Patch gesperrt.");
            // At the add, the stack holds the instance, the current level and the delta, exactly
            // ApplyRestGain's parameters. The add therefore becomes that call, and the setter is
            // dropped because ApplyRestGain writes the level itself.
            int setIndex = anchors[0] + 6; code[setIndex] = new CodeInstruction(OpCodes.Call, ownApply); code.RemoveAt(setIndex + 1); return code;
        }
        public static Func<float, float, Need_Rest, float> Select = (current, delta, need) => current + delta;
        public static Action SelectionFailed = () => { };
        public static object EffectGate = new object();
    }
    public sealed class RestGainLease {
        /// <summary>
        /// Each Enable creates a new wrapper, so reference comparisons detect any re-enable between
        /// two checks.
        /// </summary>
        sealed class Selection { public readonly AdmissionTicket Ticket; public Selection(AdmissionTicket ticket) { Ticket = ticket; } }
        /// <summary>
        /// float.Epsilon is 2^-149; times 2^23 this gives 2^-126, the smallest normal float.
        /// </summary>
        const float SmallestNormal = float.Epsilon * (1 << 23);
        volatile Selection selection;
        volatile bool failed;
        public bool Enabled { get { return selection != null; } }
        public bool Failed { get { return failed; } }
        /// <summary>
        /// Refuses a null ticket, a failed lease, or a second enable without Disable in between.
        /// </summary>
        public void Enable(AdmissionTicket ticket) { if (failed || ticket == null) throw new InvalidOperationException("Ruhegewinn-Sitzung nicht bestätigt."); if (selection != null) throw new InvalidOperationException("Ruhegewinn bereits aktiv."); selection = new Selection(ticket); }
        public void Disable() { selection = null; }
        /// <summary>
        /// Failure is sticky: Disable does not clear it, so a failed lease can never be enabled
        /// again.
        /// </summary>
        public void Fail() { failed = true; Disable(); }
        /// <summary>
        /// Returns true only while a selection exists, no failure is recorded, currentTicket
        /// accepts the captured ticket and the selection is still the same one. A rejected ticket
        /// or a changed selection disables the lease; an exception from currentTicket marks it
        /// failed.
        /// </summary>
        public bool Current(Func<AdmissionTicket, bool> currentTicket) { var captured = selection; if (captured == null || failed || captured.Ticket == null) return false; try { if (currentTicket(captured.Ticket) && selection == captured) return true; } catch { Fail(); return false; } Disable(); return false; }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        // Eine fehlende positive Rate bedeutet vollständig vanilla; Fehler des bestätigten Bedienpfads ebenso.
        public float Select(float current, float nativeDelta, Func<bool> inspect, Func<AdmissionTicket, bool> currentTicket) { float native = current + nativeDelta; if (!Current(currentTicket)) return native; var captured = selection; try { bool applies = inspect(); if (!Current(currentTicket) || selection != captured) return native; if (!applies || !Finite(current) || current < 0f || current > 1f || !Finite(nativeDelta) || nativeDelta < SmallestNormal || !Finite(native) || native <= current) return native; float selected = nativeDelta * 5f, result = current + selected; if (!Finite(selected) || selected <= nativeDelta || !Finite(result) || result <= current) return native;
                if (!Current(currentTicket) || selection != captured) return native; return result; } catch { Fail(); return native; } }
    }
    public static class RestGainDispatch {
        public static void Fail(HashSet<string> failed, RestGainLease lease) { lease.Fail(); failed.Add(RestGain.Id); }
        /// <summary>
        /// Drops RestGain.Id unless rest is ready, not failed, and coreOnly holds; &amp;&amp; binds
        /// tighter than ||.
        /// </summary>
        public static string[] Capabilities(HashSet<string> ready, HashSet<string> failed, bool rateReady, bool rateFailed, bool restReady, bool restFailed, bool coreOnly) { return FoodRateDispatch.Capabilities(ready, failed, rateReady, rateFailed, coreOnly).Where(id => id != RestGain.Id || restReady && !restFailed && coreOnly).ToArray(); }
        /// <summary>
        /// Calling Current here can disable the lease as a side effect.
        /// </summary>
        public static string[] ActiveIds(HashSet<string> active, FoodRateLease rate, RestGainLease rest, Func<int> generation, Func<AdmissionTicket, bool> currentTicket) { return FoodRateDispatch.ActiveIds(active, rate, generation).Concat(rest.Current(currentTicket) ? new[] { RestGain.Id } : new string[0]).ToArray(); }
        /// <summary>
        /// Disabling always succeeds. Enabling is refused while "rest" is active or the lease is
        /// already current. validate runs first, and the lease is enabled only when commit invokes
        /// the callback it receives.
        /// </summary>
        public static void ToggleGain(HashSet<string> active, RestGainLease lease, bool enabled, AdmissionTicket ticket, Func<AdmissionTicket, bool> currentTicket, Action validate, Action<AdmissionTicket, Action> commit) { if (!enabled) { lease.Disable(); return; } if (active.Contains("rest")) throw new InvalidOperationException("Ruhe vollhalten und schneller Ruhegewinn schließen sich aus."); if (lease.Current(currentTicket)) throw new InvalidOperationException("Ruhegewinn bereits aktiv; zuerst ausschalten."); validate(); commit(ticket, () => lease.Enable(ticket)); }
        /// <summary>
        /// Enforces the same exclusion from the "rest" side before delegating.
        /// </summary>
        public static void ToggleOther(HashSet<string> active, FoodRateLease rate, RestGainLease rest, string id, bool enabled, Func<int> generation, Func<AdmissionTicket, bool> currentTicket, Action validate, Action<string> apply) { if (id == "rest" && enabled && rest.Current(currentTicket)) throw new InvalidOperationException("Ruhe vollhalten und schneller Ruhegewinn schließen sich aus."); FoodRateDispatch.ToggleOther(active, rate, id, enabled, generation, validate, apply); }
        public static void PumpNeeds(HashSet<string> active, Action<string> apply) { FoodRateDispatch.PumpNeeds(active, apply); }
        /// <summary>
        /// This does not clear a failed lease.
        /// </summary>
        public static void StopAll(HashSet<string> active, FoodRateLease rate, RestGainLease rest) { FoodRateDispatch.StopAll(active, rate); rest.Disable(); }
    }
}
