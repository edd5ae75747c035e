using System;
using System.Collections.Generic;
using System.Reflection;

namespace GarvaRel.Modules.Dawn {
    /// <summary>
    /// Binds the metadata tokens of NativeHooks.Targets to the game's methods. The tokens are only
    /// meaningful for the assembly whose SHA-256 NativeFiles pins, so Bind runs after that check.
    /// </summary>
    internal static class NativeIdentity {
        internal static readonly Dictionary<int, MethodBase> Methods = new Dictionary<int, MethodBase>();
        /// <summary>
        /// Clears and refills Methods from the assembly's manifest module; a token that resolves to
        /// nothing throws.
        /// </summary>
        internal static void Bind(Assembly game) {
            Methods.Clear();
            foreach (var token in NativeHooks.Targets) Methods.Add(token, game.ManifestModule.ResolveMethod(token));
        }
        /// <summary>
        /// Throws when the method was never bound.
        /// </summary>
        internal static int Token(MethodBase method) {
            foreach (var pair in Methods) if (pair.Value == method) return pair.Key;
            throw new InvalidOperationException("Unbound original method identity.");
        }
    }
}
