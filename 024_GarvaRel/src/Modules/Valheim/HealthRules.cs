/*
 * Checks player health values before and after a heal to the natural maximum.
 */
using System;

namespace GarvaRel.Modules.Valheim
{
    public static class HealthRules
    {
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Throws unless current is positive, maximum is in (0, 100000] and current is at most 0.01
        /// above maximum. For example, 80 of 100 gives 20.
        /// </summary>
        public static float Missing(float current, float maximum)
        {
            if (!Finite(current) || !Finite(maximum) || current <= 0 || maximum <= 0 || maximum > 100000 || current > maximum + 0.01f) throw new ArgumentException("Gesundheit oder natürliches Maximum ist noch nicht bereit.");
            return Math.Max(0, maximum - current);
        }
        /// <summary>
        /// after must not drop more than 0.01 below before and must end within 0.01 of maximum.
        /// </summary>
        public static bool Readback(float before, float after, float maximum)
        {
            return Finite(before) && Finite(after) && Finite(maximum) && before > 0 && after > 0 && maximum > 0 && maximum <= 100000 &&
                after + 0.01f >= before && after <= maximum + 0.01f && Math.Abs(after - maximum) <= 0.01f;
        }
    }
}
