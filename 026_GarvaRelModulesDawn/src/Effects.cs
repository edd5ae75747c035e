using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using DawnOfMan;

namespace GarvaRel.Modules.Dawn {
    /// <summary>
    /// The effects the hooks hand their stores to: a knowledge grant added to the next knowledge
    /// store, and "stats", which keeps Stat stores from falling and decay at zero.
    /// </summary>
    internal static class Effects {
        /// <summary>
        /// Held from a store hook until StoreEnd (or Final) releases it, so that no command changes
        /// an effect between a hook's result and the store that uses it. The bridge's effect gate.
        /// </summary>
        internal static readonly object Gate = new object();
        [ThreadStatic] private static bool held;
        internal static int Knowledge;
        internal static bool Stats;
        /// <summary>
        /// The call that the two Decay sites replace, resolved from 100666349 offset 14 by Plugin.
        /// </summary>
        internal static MethodInfo DecayCall;
        private static readonly ConditionalWeakTable<object, Dictionary<long, float>> last = new ConditionalWeakTable<object, Dictionary<long, float>>();
        private static void Hold() { if (!held) { Monitor.Enter(Gate); held = true; } }
        internal static void ReleaseStore() { if (held) { held = false; Monitor.Exit(Gate); } }
        /// <summary>
        /// The hooks mark these calls; no effect of this part acts before them.
        /// </summary>
        internal static void Before(int token, int offset, bool mutation) { }
        /// <summary>
        /// A pending grant is added once, to the next knowledge store.
        /// </summary>
        internal static int KnowledgeStore(object state, int value) {
            Hold();
            if (Knowledge == 0) return value;
            var grant = Knowledge; Knowledge = 0;
            return value + grant;
        }
        /// <summary>
        /// With Stats on, a store at a site never lowers the value that site last stored on the same
        /// object.
        /// </summary>
        internal static float FloatStore(object state, float value, Stat stat, int token, int offset) {
            Hold();
            var seen = last.GetOrCreateValue(state); long site = (long)token << 32 | (uint)offset; float before;
            if (Stats && seen.TryGetValue(site, out before) && value < before) value = before;
            seen[site] = value; return value;
        }
        /// <summary>
        /// Calls the replaced game call, with a zero amount while Stats is on.
        /// </summary>
        internal static bool Decay(Stat stat, float amount) {
            var call = DecayCall; if (call == null) throw new InvalidOperationException("Decay call unbound.");
            if (Stats) amount = 0f;
            return (bool)(call.IsStatic ? call.Invoke(null, new object[] { stat, amount }) : call.Invoke(stat, new object[] { amount }));
        }
        /// <summary>
        /// The call instruction at offset in the bound method: call or callvirt, then its token.
        /// </summary>
        internal static MethodInfo Callee(int token, int offset) {
            var method = NativeIdentity.Methods[token]; var il = method.GetMethodBody().GetILAsByteArray();
            if (offset + 5 > il.Length || (il[offset] != 0x28 && il[offset] != 0x6F)) throw new InvalidOperationException("Decay call moved.");
            var callee = method.Module.ResolveMethod(BitConverter.ToInt32(il, offset + 1)) as MethodInfo;
            if (callee == null || callee.ReturnType != typeof(bool)) throw new InvalidOperationException("Decay call changed.");
            return callee;
        }
        internal static void Stop() { lock (Gate) { Knowledge = 0; Stats = false; } }
    }
}
