/*
 * Makes the game's time-stopped check report true while a lease is armed and the time of day lies
 * in a morning band. Install rewrites one method so the IsTimeStopped result passes through
 * Decide, and prefixes five other methods with Disarm. Decide keeps answering true only while the
 * lease's world, clock, epoch, session and exact time values still match. Any mismatch or pause
 * clears the shared static Lease and returns the game's own answer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GarvaRel.Modules.Grave
{
    /// <summary>
    /// Decide compares Value and Clock by exact float equality, so any advance of either ends the
    /// lease.
    /// </summary>
    internal sealed class MorningLease
    {
        internal World Owner;
        internal long Epoch, Admission;
        internal int Session;
        internal float Value, Clock;
        internal bool On;
    }
    internal static class Morning
    {
        internal static MorningLease Lease;
        internal static void Install(Harmony h)
        {
            NativeHooks.Patch(h, NativeIdentity.Methods[100665930], null, null,
                typeof(Morning).GetMethod("Transform", BindingFlags.Static | BindingFlags.NonPublic), null);
            foreach (int m in new int[]{100665936, 100665937, 100665961, 100670976,
                100670983})
                NativeHooks.Patch(h, NativeIdentity.Methods[m],
                    typeof(Morning).GetMethod("Disarm", BindingFlags.Static | BindingFlags.NonPublic), null, null, null);
        }
        internal static void Disarm() { Lease = null; }
        /// <summary>
        /// Maps v from [-1, 1] to [0, 1]. For example, v = -0.6 gives p = 0.2, which is inside the
        /// band, while v = -0.3 gives p = 0.35, which is excluded.
        /// </summary>
        internal static bool InMorning(float v)
        {
            float p = (v + 1f) / 2f;
            return !float.IsNaN(v) && !float.IsInfinity(v) && p >= 0.15f && p < 0.35f;
        }
        /// <summary>
        /// An original result of true passes straight through and disarms the lease. Only a false
        /// result can be turned into true.
        /// </summary>
        internal static bool Decide(bool original, EnvironmentEngine clock)
        {
            Plugin p = Plugin.Instance; MorningLease l = Lease;
            if ((object)p == null || l == null) return original;
            if (original || MainGame.paused || (object)clock != (object)l.Owner.Clock
                || !p.LeasePure(l.Owner, l.Epoch, l.Admission, l.Session) || l.Owner.Time.time_of_day != l.Value
                || Raw.Get<float>(clock, "_cur_time") != l.Clock || !InMorning(l.Value))
            { Disarm(); return original; }
            return true;
        }
        /// <summary>
        /// The call at byte offset 29 must be IsTimeStopped. Right after it, ldarg_0 pushes the
        /// instance, and the call to Decide consumes the bool and the instance as its arguments. A
        /// different opcode or anything other than exactly one hit throws, so patching fails
        /// instead of landing elsewhere.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            OriginalView.View view = OriginalView.Read(input, __originalMethod, 100665930,
                __originalMethod.GetMethodBody().GetILAsByteArray().Length);
            int hits = 0;
            for (int n = 0; n < view.Instructions.Count; n++)
            {
                CodeInstruction i = view.Instructions[n];
                yield return i;
                if (view.Offsets[n] == 29)
                {
                    if (i.opcode != System.Reflection.Emit.OpCodes.Call || ((MethodInfo)i.operand).Name != "IsTimeStopped")
                        throw new System.InvalidOperationException("Clock predicate changed.");
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        typeof(Morning).GetMethod("Decide", BindingFlags.Static | BindingFlags.NonPublic));
                    hits++;
                }
            }
            if (hits != 1) throw new System.InvalidOperationException("Clock witness missing.");
        }
    }
}
