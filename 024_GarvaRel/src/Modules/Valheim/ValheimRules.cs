using System;
using GarvaRel.Access;

namespace GarvaRel.Modules.Valheim
{
    /// <summary>
    /// Rules with no game access. A check that fails throws before the caller writes anything.
    /// </summary>
    public static class ValheimRules
    {
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// An unknown schema, a foreign environment or an unreadable peer or player count gives
        /// Unknown; any sign of another participant gives Online. Single player also needs a ready
        /// session, exactly one player and the player's identity; until then it is Loading.
        /// </summary>
        public static PlayMode Mode(bool schema, bool foreign, bool sessionReady, bool isSinglePlayer, bool isServer,
            bool isOpenServer, int peers, int players, bool identity)
        {
            if (!schema || foreign || peers < 0 || players < 0) return PlayMode.Unknown;
            if (!isSinglePlayer || !isServer || isOpenServer || peers > 0 || players > 1) return PlayMode.Online;
            return sessionReady && identity && players == 1 ? PlayMode.SinglePlayer : PlayMode.Loading;
        }
        /// <summary>
        /// Valid from 0 to 3000 ms inclusive; a negative age is rejected.
        /// </summary>
        public static bool Lease(bool active, long age) { return active && age >= 0 && age <= 3000; }
        public static bool IsWeightFeature(string id) { return id == "zero-weight" || id == "low-weight"; }
        public static bool IsRefillResource(string id) { return id == "stamina" || id == "eitr"; }
        public static bool KnownLoaderPatch(string assembly, string type)
        {
            return assembly == "BepInEx.Preloader" && (type == "BepInEx.Preloader.RuntimeFixes.UnityPatches" ||
                type == "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix" || type == "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix");
        }
        /// <summary>
        /// Exactly one of the two weight features must be active.
        /// </summary>
        public static string SelectedWeightFeature(bool zero, bool low)
        {
            if (zero == low) throw new InvalidOperationException("Genau ein Gewichtsschalter muss aktiv sein.");
            return zero ? "zero-weight" : "low-weight";
        }
        private static void Weight(float weight)
        {
            if (!Finite(weight) || weight < 0) throw new InvalidOperationException("Natives Gewicht ist nicht plausibel.");
        }
        public static float ZeroWeight(float weight) { Weight(weight); return 0f; }
        /// <summary>
        /// A tenth of the native weight, e.g. 250 gives 25.
        /// </summary>
        public static float LowWeight(float weight) { Weight(weight); return weight * 0.1f; }
        /// <summary>
        /// Both values must be finite and the native value not negative; the factor must be one Factor
        /// accepts. Example: 5 × 1.5 = 7.5.
        /// </summary>
        public static float Scale(float value, float factor)
        {
            if (!Finite(value) || value < 0) throw new InvalidOperationException("Nativer Bewegungswert ist nicht plausibel.");
            Factor("Set", factor);
            float result = value * factor;
            if (!Finite(result)) throw new InvalidOperationException("Skalierter Bewegungswert ist nicht endlich.");
            return result;
        }
        /// <summary>
        /// Only Set, from 0.5 to 5 in half steps; 1 is normal.
        /// </summary>
        public static float Factor(string op, double amount)
        {
            if (op != "Set" || double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0.5 || amount > 5 || amount * 2 != Math.Truncate(amount * 2))
                throw new ArgumentException("Faktor nur auf 0,5–5 in halben Schritten setzen; 1 ist normal.");
            return (float)amount;
        }
        /// <summary>
        /// Fill gives the maximum; low gives a tenth of the maximum and only ever lowers: with maximum
        /// 100, current 50 gives 10 and current 5 stays 5. Current may exceed the maximum by up to 0.01.
        /// </summary>
        public static float Target(float current, float limit, bool low)
        {
            if (!Finite(current) || !Finite(limit) || current < 0 || limit <= 0 || limit > 100000 || current > limit + 0.01f)
                throw new ArgumentException("Wert oder Maximum ist noch nicht bereit.");
            return low ? Math.Min(current, limit * 0.1f) : limit;
        }
        /// <summary>
        /// By reference: an equal but separate inventory is not the own one.
        /// </summary>
        public static bool IsOwnInventory(Inventory target, Inventory own) { return target != null && own != null && ReferenceEquals(target, own); }
    }
}
