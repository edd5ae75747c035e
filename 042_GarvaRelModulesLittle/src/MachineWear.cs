/*
 * Replaces two direct calls to Machine.Damage(float) in a patched method with a guard, and uses a
 * lease to decide when that guard may cancel the damage. Transform rewrites the IL only when it
 * finds exactly two call sites of the expected shape. GuardDamage goes through RunDamage, which
 * runs a replaceable selector and a final lease check before calling the real Damage.
 * MachineWearLease returns 0 from Select only while its generation still matches the current
 * generation and every input passes validation. Any exception during selection falls back to the
 * unmodified amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.Modules.Little
{
    public static class MachineWear
    {
        /// <summary>
        /// True only when every flag has its required value and target occurs exactly once by
        /// reference in registered; a duplicate registration gives a count of 2 and returns false.
        /// </summary>
        public static bool OwnCurrent<T>(T target, IEnumerable<T> registered, bool currentContext, bool active, bool ready, bool sameScene, bool working, bool moving, bool migrating, bool waitingToDisassemble, bool foreign) where T : class
            => currentContext && active && ready && sameScene && working && !moving && !migrating && !waitingToDisassemble && !foreign && target != null && registered != null && registered.Count(item => ReferenceEquals(item, target)) == 1;
        public static void ToggleOff(string feature, ref bool workerEnergyEnabled, MachineWearLease wear)
        {
            // Only two keys are accepted; any other string, including null, throws.
            if (feature == "worker-energy") workerEnergyEnabled = false;
            else if (feature == "machine-work-wear") wear.Disable();
            else throw new ArgumentException("Unbekannter Dauerschalter.", nameof(feature));
        }
        /// <summary>
        /// Disables the lease without calling Fail, so a later Enable can still succeed.
        /// </summary>
        public static void StopAll(ref bool workerEnergyEnabled, ref int employeeCap, MachineWearLease wear){workerEnergyEnabled=false;employeeCap=0;wear.Disable();}
        /// <summary>
        /// The instance becomes the first parameter, so replacing the instance call with this
        /// static call keeps the same stack layout.
        /// </summary>
        public static void GuardDamage(Mirage.Machine machine, float amount)
            => RunDamage(machine, amount, SelectAmount, FinalLeaseCheck, (target, value) => target.Damage(value), SelectionFailed);
        public static void RunDamage<T>(T target, float amount, Func<T,float,float> select, Func<bool> finalLeaseCheck, Action<T,float> nativeDamage, Action selectionFailed)
        {
            // Starting from amount means every failure path applies the original damage.
            float result = amount;
            try
            {
                result = select(target, amount);
                // A changed amount survives only if the final check passes. For example, if the
                // selector returns 0 for 5 and the check is false, 5 is applied.
                if (result != amount && !finalLeaseCheck()) result = amount;
            }
            catch
            {
                // An exception from the failure callback is swallowed so that native damage still
                // runs.
                try { selectionFailed(); } catch { }
                result = amount;
            }
            nativeDamage(target, result);
        }
        /// <summary>
        /// With these defaults the guard passes every amount through unchanged.
        /// </summary>
        public static Func<Mirage.Machine, float, float> SelectAmount = (machine, amount) => amount;
        public static Func<bool> FinalLeaseCheck = () => false;
        public static Action SelectionFailed = () => {};
        public static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            var damage = typeof(Mirage.Machine).GetMethod("Damage", new[] { typeof(float) });
            var guard = typeof(MachineWear).GetMethod(nameof(GuardDamage));
            if (damage == null || guard == null) throw new InvalidOperationException("Maschinenverschleiß-Methoden fehlen.");
            var calls = Enumerable.Range(0, code.Count)
                .Where(i => (code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt) && Equals(code[i].operand, damage))
                .ToArray();
            // Requires exactly two calls at least three instructions apart, neither carrying
            // labels or exception blocks, and the first followed by a short branch. Otherwise it
            // throws instead of rewriting only part of the method.
            if (calls.Length != 2 || calls[0] + 2 >= calls[1] || code[calls[0]].labels.Count != 0 || code[calls[1]].labels.Count != 0 || code[calls[0]].blocks.Count != 0 || code[calls[1]].blocks.Count != 0 ||
                code[calls[0] + 1].opcode != OpCodes.Br_S)
                throw new InvalidOperationException("Maschinenverschleiß-Callsites nicht eindeutig; Patch gesperrt.");
            // The opcode becomes call because GuardDamage is static, and existing labels stay on
            // the instruction.
            foreach (int i in calls) { code[i].opcode = OpCodes.Call; code[i].operand = guard; }
            return code;
        }
    }

    public sealed class MachineWearLease
    {
        int generation;
        bool enabled;
        bool failed;
        public bool Enabled => enabled;
        public bool Failed => failed;
        public int Generation => generation;
        public void Enable(int acceptedGeneration, Func<int> currentGeneration)
        {
            // Rejects a failed lease, a generation of 0 or below, or a generation that no longer
            // matches the current one.
            if (failed || acceptedGeneration <= 0 || currentGeneration() != acceptedGeneration) throw new InvalidOperationException("Maschinenverschleiß-Sitzung nicht bestätigt.");
            generation = acceptedGeneration;
            enabled = true;
        }
        /// <summary>
        /// A generation of 0 makes Current report false; failed is left set.
        /// </summary>
        public void Disable(){enabled=false;generation=0;}
        public void Fail()
        {
            // No member of this class clears failed.
            failed = true;
            Disable();
        }
        public bool Current(Func<int> currentGeneration)
        {
            if (!enabled || failed || generation <= 0) return false;
            // A mismatched generation only disables the lease, so it can be re-enabled, while a
            // throwing generation source fails it permanently.
            try { if (currentGeneration() == generation) return true; }
            catch { Fail(); return false; }
            Disable();
            return false;
        }
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        public float Select(float amount, float degradationFactor, float health, float maxHealth, float brokenThreshold, float severeThreshold, int healthState, Func<bool> inspect, Func<int> currentGeneration)
        {
            if (!Current(currentGeneration)) return amount;
            try
            {
                bool inspectionPassed = inspect();
                // Generation is checked again after inspect and before returning 0, since either
                // step may run while the session changes.
                if (!Current(currentGeneration)) return amount;
                var expected = amount * degradationFactor;
                var norm = health / maxHealth;
                // With health 30 of 100, norm is 0.3; with thresholds 0.5 and 0.2, only state 1
                // matches. States other than 0, 1 and 2 never match.
                bool stateMatches = healthState == 0 ? norm > brokenThreshold
                    : healthState == 1 ? norm <= brokenThreshold && norm > severeThreshold
                    : healthState == 2 && norm <= severeThreshold;
                // The thresholds must satisfy 0 <= severe < broken < 1, and expected is validated
                // but never returned.
                if (!inspectionPassed || !Finite(amount) || amount <= 0f || !Finite(degradationFactor) || degradationFactor <= 0f ||
                    !Finite(expected) || expected <= 0f || !Finite(health) || health <= 0f || !Finite(maxHealth) || maxHealth <= 0f ||
                    health > maxHealth || !Finite(brokenThreshold) || !Finite(severeThreshold) || severeThreshold < 0f || brokenThreshold <= severeThreshold ||
                    brokenThreshold >= 1f || !Finite(norm) || !stateMatches)
                    return amount;
                if (!Current(currentGeneration)) return amount;
                return 0f;
            }
            catch
            {
                // An exception from inspect or from the generation source fails the lease
                // permanently.
                Fail();
                return amount;
            }
        }
    }
}
