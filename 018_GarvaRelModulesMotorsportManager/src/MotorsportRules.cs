/*
 * Validates values read from a running game and computes the target values for its edits: the
 * play-mode gate, money increments, fuel, tyre and part refills, part-improvement targets,
 * workshop progress, and +1 stat raises for drivers, engineers and mechanics. Every method is
 * static and shares no state. Each target method throws ArgumentException on implausible input
 * rather than clamping it. The ...ResultMatches methods and Same then let a caller confirm
 * afterwards that only the intended value changed. TestSave separately decides whether a save file
 * qualifies by its flags, owner names and path.
 */
using System;
using System.IO;
using GarvaRel.Access;

namespace GarvaRel.Modules.MotorsportManager
{
    public static class MotorsportRules
    {
        /// <summary>
        /// Default increment used by the single-argument AddedFunds overload.
        /// </summary>
        public const long MoneyStep = 500000L;
        public const long MoneyLargeStep = 10000000L;
        public const long HighestStartingBudget = 99499999L;

        /// <summary>
        /// Returns Unknown before considering Loading, so two apps report Unknown even when every
        /// readiness flag is true. An appCount of 0 passes the first check but fails the appCount
        /// != 1 test and yields Loading. SinglePlayer requires all seven readiness flags, exactly
        /// one app, proofAge within 0..1000 and ownerAge of at least 500.
        /// </summary>
        public static PlayMode Mode(bool schema,
                                    bool foreign,
                                    bool steamStateKnown,
                                    bool appReady,
                                    bool gameActive,
                                    bool career,
                                    bool validContext,
                                    bool saveIdle,
                                    bool saveMatches,
                                    bool ownFinance,
                                    int appCount,
                                    long proofAge,
                                    long ownerAge)
        {
            if (!schema || foreign || appCount > 1) return PlayMode.Unknown;
            if (!steamStateKnown)
            {
                return PlayMode.Unknown;
            }
            // Any unmet readiness flag, or an age outside its window, means the state is known but
            // not yet usable.
            if (!(appReady && gameActive && career && validContext && saveIdle && saveMatches && ownFinance) ||
                appCount != 1 || proofAge < 0L || proofAge > 1000L || ownerAge < 500L) return PlayMode.Loading;
            return PlayMode.SinglePlayer;
        }

        public static long AddedFunds(long current)
        {
            return AddedFunds(current, MoneyStep);
        }

        /// <summary>
        /// The bound check happens before adding, so the result stays below 100,000,000. For
        /// example, current 99,400,000 with step 500,000 gives 99,900,000, while current 99,500,000
        /// throws. The lower bound rejects balances under -1,000,000,000.
        /// </summary>
        public static long AddedFunds(long current, long step)
        {
            if (step != MoneyStep && step != MoneyLargeStep)
                throw new ArgumentException("Unbekannte Geldaktion.");
            if (current < -1000000000L || current >= 100000000L - step)
                throw new ArgumentException("Kontostand liegt außerhalb der bestätigten Grenze.");
            // checked throws OverflowException instead of wrapping if the sum ever exceeded long
            // range.
            long target = checked(current + step);
            // Second guard on the computed value, matching the threshold named in the message.
            if (target >= 100000000L)
                throw new ArgumentException("Aktion würde die native 100-Millionen-Achievement-Schwelle erreichen.");
            return target;
        }

        /// <summary>
        /// Returns the tank capacity as the refill target. The current level may exceed capacity by
        /// up to 0.01 to absorb float rounding, and capacity must lie in 1..1000.
        /// </summary>
        public static int FullFuel(float currentLaps, int capacity)
        {
            if (!Finite(currentLaps) || capacity <= 0 || capacity > 1000 ||
                currentLaps < 0f || currentLaps > capacity + 0.01f)
                throw new ArgumentException("Kraftstoffwerte sind nicht plausibel.");
            return capacity;
        }

        /// <summary>
        /// Condition is treated as a 0..1 fraction with a 0.0001 tolerance on top, and a full set
        /// is always 1.
        /// </summary>
        public static float FullTyres(float condition)
        {
            if (!Finite(condition) || condition < 0f || condition > 1.0001f)
                throw new ArgumentException("Reifenzustand ist nicht plausibel.");
            return 1f;
        }

        /// <summary>
        /// A part is refilled to its reliability, not to 1. For example, reliability 0.8 and
        /// condition 0.5 return 0.8. A condition above reliability beyond the 0.0001 tolerance is
        /// rejected.
        /// </summary>
        public static float FullPart(float condition, float reliability)
        {
            if (!Finite(condition) || !Finite(reliability) ||
                reliability <= 0f || reliability > 1.0001f || condition < 0f ||
                condition > reliability + 0.0001f)
                throw new ArgumentException("Bauteilzustand ist nicht plausibel.");
            return reliability;
        }

        /// <summary>
        /// Reliability targets are capped near 1, while other part values may go up to 100000. A
        /// part already within 0.0001 of its target counts as finished and throws. For example,
        /// current 0.99995 with target 1 throws.
        /// </summary>
        public static float PartImprovementTarget(float current, float target, bool reliability)
        {
            float ceiling = reliability ? 1.0001f : 100000f;
            if (!Finite(current) || !Finite(target) || current < 0f || target <= 0f ||
                target > ceiling || current >= target - 0.0001f)
                throw new ArgumentException("Eingereihter Bauteilwert ist nicht plausibel oder bereits fertig.");
            return target;
        }

        /// <summary>
        /// Progress is the combined rate times elapsed time, with elapsed capped at 1. For example,
        /// rate 2, chiefRate 0.5 and elapsed 0.1 give 0.25.
        /// </summary>
        public static float PartWorkDelta(float rate, float chiefRate, float elapsed)
        {
            if (!Finite(rate) || !Finite(chiefRate) || !Finite(elapsed) ||
                rate < 0f || chiefRate < 0f || elapsed < 0f || elapsed > 1f ||
                rate > 100000f || chiefRate > 100000f)
                throw new ArgumentException("Werkstattrate oder Spielzeit ist nicht plausibel.");
            return (rate + chiefRate) * elapsed;
        }

        /// <summary>
        /// Marketability and balance are only range-checked and do not affect the result. Requiring
        /// the chosen stat to be at most 19 and the total at most 179 keeps the raised stat at 20
        /// or less and the total at 180 or less. For example, a stat of 12 yields 13.
        /// </summary>
        public static float DriverStatTarget(float[] baseStats, int index,
                                              float marketability, float balance)
        {
            if (baseStats == null || baseStats.Length != 9 || index < 0 || index >= baseStats.Length)
                throw new ArgumentException("Die neun Basiswerte des Fahrers fehlen.");
            if (!Finite(marketability) || marketability < 0f || marketability > 1f ||
                !Finite(balance) || balance < 0f || balance > 1f)
                throw new ArgumentException("Die normalisierten Fahrerwerte sind nicht plausibel.");
            float total = 0f;
            for (int i = 0; i < baseStats.Length; i++)
            {
                if (!Finite(baseStats[i]) || baseStats[i] < 0f || baseStats[i] > 20f)
                    throw new ArgumentException("Ein Fahrerwert liegt außerhalb der normalen Grenze.");
                total += baseStats[i];
            }
            if (baseStats[index] > 19f || total > 179f)
                throw new ArgumentException("+1 Fahrerwert würde die Fahrergrenze überschreiten.");
            return baseStats[index] + 1f;
        }

        /// <summary>
        /// Malformed input returns false instead of throwing. Every slot must match: the indexed
        /// one must equal expected, and all others must equal their before value within Same's
        /// tolerance.
        /// </summary>
        public static bool DriverStatResultMatches(float[] before, float[] after, int index, float expected)
        {
            if (before == null || after == null || before.Length != 9 || after.Length != 9 ||
                index < 0 || index >= 9) return false;
            for (int i = 0; i < 9; i++)
            {
                if (!Same(after[i], i == index ? expected : before[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Displayed marketability must equal min(1, currentBase + traitModifier) within tolerance,
        /// so an ambiguous bonus is rejected. The target is always 1.
        /// </summary>
        public static float DriverMarketabilityTarget(float currentBase, float traitModifier,
                                                       float displayed, float balance,
                                                       float[] baseStats)
        {
            if (baseStats == null || baseStats.Length != 9 || !Finite(currentBase) ||
                !Finite(traitModifier) || !Finite(displayed) || !Finite(balance) ||
                currentBase < 0f || currentBase >= 1f || traitModifier < 0f ||
                traitModifier > 1f || displayed < 0f || displayed >= 1f ||
                balance < 0f || balance > 1f ||
                !Same(displayed, Math.Min(1f, currentBase + traitModifier)))
                throw new ArgumentException("Fahrer-Marktfähigkeit oder Eigenschaftsbonus ist nicht eindeutig.");
            // Base stats are validated here but do not affect the returned target.
            for (int i = 0; i < baseStats.Length; i++)
            {
                if (!Finite(baseStats[i]) || baseStats[i] < 0f || baseStats[i] > 20f)
                    throw new ArgumentException("Ein Fahrer-Grundwert ist nicht plausibel.");
            }
            return 1f;
        }

        /// <summary>
        /// Same +1 rule as drivers but over six stats, so the total may be at most 119 before the
        /// raise.
        /// </summary>
        public static float EngineerStatTarget(float[] baseStats, int index)
        {
            if (baseStats == null || baseStats.Length != 6 || index < 0 || index >= baseStats.Length)
                throw new ArgumentException("Die sechs Basiswerte des Ingenieurs fehlen.");
            float total = 0f;
            for (int i = 0; i < baseStats.Length; i++)
            {
                if (!Finite(baseStats[i]) || baseStats[i] < 0f || baseStats[i] > 20f)
                    throw new ArgumentException("Ein Ingenieurwert liegt außerhalb der normalen Grenze.");
                total += baseStats[i];
            }
            if (baseStats[index] > 19f || total > 119f)
                throw new ArgumentException("+1 Ingenieurwert würde die Ingenieurgrenze überschreiten.");
            return baseStats[index] + 1f;
        }

        /// <summary>
        /// Same slot-by-slot comparison as the driver check, over six values.
        /// </summary>
        public static bool EngineerStatResultMatches(float[] before, float[] after, int index, float expected)
        {
            if (before == null || after == null || before.Length != 6 || after.Length != 6 ||
                index < 0 || index >= 6) return false;
            for (int i = 0; i < 6; i++)
            {
                if (!Same(after[i], i == index ? expected : before[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Throws unless after is not lower than before, keeps the same integer part and does not
        /// cross 4.5 upward. For example, 3.9 to 4.1 fails on the integer part, and 4.2 to 4.6
        /// fails on the 4.5 crossing.
        /// </summary>
        public static void RequireEngineerAbilityStable(float before, float after)
        {
            if (!Finite(before) || !Finite(after) || before < 0f || after < before ||
                (int)after != (int)before || (before < 4.5f && after >= 4.5f))
                throw new ArgumentException(
                    "Ingenieurwert würde eine zusätzliche Fähigkeits-/Bauteilfreischaltung auslösen.");
        }

        /// <summary>
        /// Identical limits to the engineer check: six stats, each at most 19 before raising and a
        /// total of at most 119.
        /// </summary>
        public static float MechanicStatTarget(float[] baseStats, int index)
        {
            if (baseStats == null || baseStats.Length != 6 || index < 0 || index >= baseStats.Length)
                throw new ArgumentException("Die sechs Basiswerte des Mechanikers fehlen.");
            float total = 0f;
            for (int i = 0; i < baseStats.Length; i++)
            {
                if (!Finite(baseStats[i]) || baseStats[i] < 0f || baseStats[i] > 20f)
                    throw new ArgumentException("Ein Mechanikerwert liegt außerhalb der normalen Grenze.");
                total += baseStats[i];
            }
            if (baseStats[index] > 19f || total > 119f)
                throw new ArgumentException("+1 Mechanikerwert würde die Mechanikergrenze überschreiten.");
            return baseStats[index] + 1f;
        }

        /// <summary>
        /// Same slot-by-slot comparison as the engineer check.
        /// </summary>
        public static bool MechanicStatResultMatches(float[] before, float[] after, int index, float expected)
        {
            if (before == null || after == null || before.Length != 6 || after.Length != 6 ||
                index < 0 || index >= 6) return false;
            for (int i = 0; i < 6; i++)
            {
                if (!Same(after[i], i == index ? expected : before[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Tolerant equality within 0.0001. NaN or infinity never compares equal, not even to
        /// itself.
        /// </summary>
        public static bool Same(float left, float right)
        {
            return Finite(left) && Finite(right) && Math.Abs(left - right) <= 0.0001f;
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// A save qualifies only if it exists, is neither broken nor a challenge, has both owner
        /// names matching exactly (case-sensitive) and is a .sav file under the cloud root.
        /// </summary>
        public static bool TestSave(string displayName,
                                    string fullPath,
                                    string cloudRoot,
                                    bool exists,
                                    bool broken,
                                    bool challenge,
                                    string savedPlayer,
                                    string player,
                                    string savedTeam,
                                    string team)
        {
            if (!exists || broken || challenge || string.IsNullOrEmpty(displayName) ||
                string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(cloudRoot) ||
                !string.Equals(savedPlayer, player, StringComparison.Ordinal) ||
                !string.Equals(savedTeam, team, StringComparison.Ordinal)) return false;
            // Normalising to exactly one trailing separator makes a root given with or without a
            // trailing slash behave the same. It also stops a sibling folder whose name merely
            // starts with the root name from matching the prefix.
            string root = cloudRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                          Path.DirectorySeparatorChar;
            // Both the prefix and the extension are compared case-insensitively.
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                   fullPath.EndsWith(".sav", StringComparison.OrdinalIgnoreCase);
        }
    }
}
