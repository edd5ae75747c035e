/*
 * Pure checks and arithmetic for money, prestige, research points and write gating. The money and
 * prestige helpers throw ArgumentException on out-of-range input instead of correcting it. Money
 * helpers accept only the 10000 or 100000 floor or ceiling and the 9999999 maximum. Prestige
 * helpers require the current value to equal base plus point prestige, stay between 0 and 1000000,
 * and change by at most 10000 per request. Sums are computed in long, so int overflow is detected
 * rather than wrapped.
 */
using GarvaRel.Access;
using System;
using System.Diagnostics;

namespace GarvaRel.Modules.Mega
{
    public static class MegaRules
    {
        public const int Maximum = 9999999;
        public const int Unlimited = 10000000;
        public const int MaximumPrestige = 1000000;
        public const int MaximumPrestigeChange = 10000;

        public static int FloorTopUp(int current, int floor)
        {
            if (floor != 10000 && floor != 100000) throw new ArgumentException("Unbekannte Gelduntergrenze.");
            // Sandbox, negative and out-of-range money profiles fail closed
            // instead of being guessed at.
            if (current < 0 || current > Maximum)
                throw new ArgumentException("Sandbox- oder unbekanntes Geldprofil; keine Untergrenze.");
            // Returns the credit needed to reach the floor, or 0 if money is already there.
            // Example: current 4000, floor 10000 gives 6000.
            return Math.Max(0, floor - current);
        }

        public static int FloorDebit(int current, int debit, int floor)
        {
            if (floor != 10000 && floor != 100000) throw new ArgumentException("Unbekannte Gelduntergrenze.");
            if (current < floor || current > Maximum)
                throw new ArgumentException("Geldprofil unterhalb der aktiven Grenze oder Sandbox; Schalter sperren.");
            // A debit that would cross the floor is shrunk to land exactly on it, and a credit
            // passes unchanged. Example: current 12000, debit -5000, floor 10000 gives -2000.
            return debit < 0 && (long)current + debit < floor ? floor - current : debit;
        }

        public static int CeilingTrim(int current, int ceiling)
        {
            if (ceiling != 10000 && ceiling != 100000) throw new ArgumentException("Unbekannte Geldobergrenze.");
            if (current < 0 || current > Maximum)
                throw new ArgumentException("Sandbox- oder unbekanntes Geldprofil; keine Obergrenze.");
            // Returns a zero or negative delta. Example: current 150000, ceiling 100000 gives
            // -50000; at or under the ceiling it gives 0.
            return Math.Min(0, ceiling - current);
        }

        public static int CeilingCredit(int current, int credit, int ceiling)
        {
            if (ceiling != 10000 && ceiling != 100000) throw new ArgumentException("Unbekannte Geldobergrenze.");
            if (current < 0 || current > ceiling)
                throw new ArgumentException("Geldprofil oberhalb der aktiven Grenze oder Sandbox; Schalter sperren.");
            // A credit that would cross the ceiling is cut to land on it. Example: current 90000,
            // credit 20000, ceiling 100000 gives 10000.
            return credit > 0 && (long)current + credit > ceiling ? ceiling - current : credit;
        }

        public static int Target(int current, string operation, double amount)
        {
            // Refuse an out-of-range profile as a whole rather than
            // repairing it.
            if (current < -Maximum || current > Maximum)
                throw new ArgumentException("Unbegrenztes oder unbekanntes Geldprofil; keine Änderung.");
            // Amounts must be whole numbers from 0 to 1000000.
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0
                || amount > 1000000 || amount != Math.Truncate(amount))
                throw new ArgumentException("Ganze Beträge von 0 bis 1.000.000 verwenden.");
            long value;
            switch (operation)
            {
                case "Set": value = (long)amount; break;
                case "Add": value = (long)current + (long)amount; break;
                case "Subtract": value = (long)current - (long)amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            // A negative current down to -Maximum is accepted as input, but every result must land
            // between 0 and Maximum. Example: -500 Add 1000 gives 500.
            if (value < 0 || value > Maximum)
                throw new ArgumentException("Ergebnis muss zwischen 0 und 9.999.999 liegen.");
            return (int)value;
        }

        public static int History(int current, int delta)
        {
            // Checks only int overflow; no money range applies here.
            long value = (long)current + delta;
            if (value < int.MinValue || value > int.MaxValue)
                throw new ArgumentException("Buchung würde die Geldhistorie überlaufen lassen.");
            return (int)value;
        }

        public static int RawPrestige(int basePrestige, int pointPrestige)
        {
            long value = (long)basePrestige + pointPrestige;
            if (value < int.MinValue || value > int.MaxValue)
                throw new ArgumentException("Prestigewerte sind nicht sicher addierbar.");
            return (int)value;
        }

        public static int PrestigeTarget(int current, int raw, string operation, double amount)
        {
            // Raw is base plus point prestige from RawPrestige. Any mismatch with current, a
            // negative raw, or a value above the maximum refuses the change.
            if (raw < 0 || current != raw || current > MaximumPrestige)
                throw new ArgumentException("Negatives, verdecktes oder unbekanntes Prestigeprofil; keine Änderung.");
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0
                || amount > MaximumPrestigeChange || amount != Math.Truncate(amount))
                throw new ArgumentException("Ganze Prestigebeträge von 0 bis 10.000 verwenden.");
            long value;
            switch (operation)
            {
                case "Set": value = (long)amount; break;
                case "Add": value = (long)current + (long)amount; break;
                case "Subtract": value = (long)current - (long)amount; break;
                default: throw new ArgumentException("Unbekannte Rechenart.");
            }
            if (value < 0 || value > MaximumPrestige)
                throw new ArgumentException("Prestige muss zwischen 0 und 1.000.000 liegen.");
            return (int)value;
        }

        public static int PrestigeBase(int currentBase, int delta)
        {
            long value = (long)currentBase + delta;
            if (value < int.MinValue || value > int.MaxValue)
                throw new ArgumentException("Prestigebuchung würde überlaufen.");
            return (int)value;
        }

        public static int ProjectPrestigeGrace(int current)
        {
            if (current < 0) throw new ArgumentException("Unbekannter negativer Prestige-Schutzwert.");
            // Values 0 and 1 map to int.MaxValue; larger values pass through unchanged.
            return current <= 1 ? int.MaxValue : current;
        }

        public static int DeathPrestigeRecovery(int before, int after)
        {
            // Loss is before minus after. A gain or no change returns 0, and a loss over 10000 is
            // refused.
            long loss = (long)before - after;
            if (loss <= 0) return 0;
            if (loss > MaximumPrestigeChange) throw new ArgumentException("Tierverlust liegt außerhalb der sicheren Prestigegrenze.");
            return (int)loss;
        }

        public static int ResearchPoints(int original, int factor)
        {
            // Only positive originals with a factor of exactly 10 or 100 are scaled.
            if (original <= 0 || factor != 10 && factor != 100) return original;
            long value = (long)original * factor;
            // Products over 100000 fall back to the unscaled value. Example: 2000 times 100 is
            // 200000, so 2000 is returned.
            return value > 100000 ? original : (int)value;
        }

        public static bool Lease(bool active, long elapsedTicks)
        {
            if (!active) return false;
            long limit = Stopwatch.Frequency * 3;
            // A negative elapsed time fails, and exactly three seconds still counts as live.
            return elapsedTicks >= 0 && elapsedTicks <= limit;
        }

        public static bool CanWrite(
            bool sameModel, bool correctThread, bool uiReady, bool foreignMods,
            bool inMenu, bool saving, long proofAgeMs)
        {
            // Every condition must hold, and the proof age must be under 500 ms.
            return sameModel && correctThread && uiReady && !foreignMods
                && !inMenu && !saving && proofAgeMs >= 0 && proofAgeMs < 500;
        }

        // Only these exact BepInEx preloader patches are ignored; every
        // other foreign patch still fails the probe closed.
        public static bool KnownLoaderPatch(string assembly, string type)
        {
            return assembly == "BepInEx.Preloader" && (
                type == "BepInEx.Preloader.RuntimeFixes.UnityPatches" ||
                type == "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix" ||
                type == "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix");
        }
    }
}
