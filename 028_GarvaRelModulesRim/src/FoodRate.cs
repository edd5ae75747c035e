using System;
using System.Collections.Generic;
using System.Linq;

namespace GarvaRel.Modules.Rim {
    /// <summary>
    /// The food-rate selection, bound to the session generation that switched it on.
    /// </summary>
    public sealed class FoodRateLease {
        public const string Id = "food-rate";
        volatile object selection;
        public void Enable(int generation) { selection = generation; }
        public void Disable() { selection = null; }
        public bool Current(int generation) { var captured = selection; return captured != null && (int)captured == generation; }
    }
    /// <summary>
    /// The features other than rest gain: the ready ones, the food rate, and the plain toggles kept
    /// in the active set.
    /// </summary>
    public static class FoodRateDispatch {
        /// <summary>
        /// Ready and not failed; the food rate only when ready, not failed, and coreOnly is set.
        /// </summary>
        public static string[] Capabilities(HashSet<string> ready, HashSet<string> failed, bool rateReady, bool rateFailed, bool coreOnly) { return ready.Where(id => !failed.Contains(id)).Concat(rateReady && !rateFailed && coreOnly ? new[] { FoodRateLease.Id } : new string[0]).ToArray(); }
        public static string[] ActiveIds(HashSet<string> active, FoodRateLease rate, Func<int> generation) { return active.Concat(rate.Current(generation()) ? new[] { FoodRateLease.Id } : new string[0]).ToArray(); }
        /// <summary>
        /// Switching on validates first; apply then sees the changed active set.
        /// </summary>
        public static void ToggleOther(HashSet<string> active, FoodRateLease rate, string id, bool enabled, Func<int> generation, Action validate, Action<string> apply) { if (id == FoodRateLease.Id) { if (!enabled) { rate.Disable(); return; } validate(); rate.Enable(generation()); return; } if (enabled) { validate(); active.Add(id); } else active.Remove(id); apply(id); }
        public static void PumpNeeds(HashSet<string> active, Action<string> apply) { foreach (var id in active.ToArray()) apply(id); }
        public static void StopAll(HashSet<string> active, FoodRateLease rate) { active.Clear(); rate.Disable(); }
    }
}
