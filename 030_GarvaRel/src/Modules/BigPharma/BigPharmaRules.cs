/*
 * Holds stateless rules for the BigPharma module. It derives a play mode from observed game-state
 * flags, checks money and upgrade-point increments against fixed limits, and scales research and
 * exploration progress. It also recognises which native calls and upgrade-cost queries belong to
 * the player's own action. Callers pass in observed values and get back a mode, a value or a
 * decision; input outside the accepted ranges throws ArgumentException.
 */
using System;
using GarvaRel.Access;

namespace GarvaRel.Modules.BigPharma
{
    public static class BigPharmaRules
    {
        public const int SmallMoneyStep = 10000, LargeMoneyStep = 500000;
        public const int PointStep = 1;
        public const int MaximumMoney = 2000000000, MaximumPoints = 1000000;
        /// <summary>
        /// ResearchFactor multiplies each native progress step; MaximumResearchTarget bounds both
        /// the target and the native step accepted by AcceleratedResearch.
        /// </summary>
        public const int ResearchFactor = 10, MaximumResearchTarget = 10000000;
        public const int ExplorationTarget = 10000;
        public const int MaximumUpgradeLevels = 16;
        public const int VisualPointArgument = 100;
        public const string VisualPointText = "99";

        public static PlayMode Mode(bool schema, bool foreignPlugin, bool achievementGate,
            bool activeGameplay, bool paused, bool ownPlayer, bool saveMatches,
            bool autosaveOff, bool dialogsClosed, int backboneCount,
            long proofAge, long ownerAge)
        {
            // The order of checks matters. An unknown schema, a foreign plugin or several
            // backbones give Unknown before the achievement gate is even looked at.
            if (!schema || foreignPlugin || backboneCount > 1)
                return PlayMode.Unknown;
            // With the schema accepted, a closed achievement gate is read as Online.
            if (!achievementGate)
                return PlayMode.Online;
            // Every readiness condition must hold, with proofAge in 0..1000 and ownerAge at least
            // 500. Anything short of that is Loading, not a hard block.
            return activeGameplay && paused && ownPlayer && saveMatches && autosaveOff &&
                dialogsClosed && backboneCount == 1 && proofAge >= 0 && proofAge <= 1000 &&
                ownerAge >= 500 ? PlayMode.SinglePlayer : PlayMode.Loading;
        }

        public static int AddedMoney(int current, int step)
        {
            // Only the two fixed step sizes are accepted.
            if (step != SmallMoneyStep && step != LargeMoneyStep)
                throw new ArgumentException("Unbestätigte Geldänderung.");
            // The upper bound MaximumMoney - step keeps the sum at or below MaximumMoney. For
            // example, current 1,999,600,000 with step 500,000 exceeds 1,999,500,000 and throws.
            if (current >= -1000000000 && current <= MaximumMoney - step)
                return checked(current + step);
            throw new ArgumentException("Geldwert liegt außerhalb der bestätigten Grenze.");
        }

        public static int AddedPoint(int current)
        {
            // Accepts current in 0..999,999, so the result never passes MaximumPoints.
            if (current < 0 || current >= MaximumPoints)
                throw new ArgumentException("Upgradepunkte liegen außerhalb der bestätigten Grenze.");
            return checked(current + 1);
        }

        public static PlayMode BridgeMode(PlayMode actionMode, bool continuousLease)
        {
            // Only Loading is lifted to SinglePlayer, and only while the continuous lease holds;
            // every other mode passes through unchanged.
            return actionMode == PlayMode.Loading && continuousLease
                ? PlayMode.SinglePlayer : actionMode;
        }

        public static bool ResearchLease(bool schema, bool foreignPlugin, bool achievementGate,
            bool activeGameplay, bool ownPlayer, bool autosaveOff, bool dialogsClosed,
            bool sameOwners, bool sameSave, bool researchEligible, bool dlcEnabled,
            int backboneCount, long proofAge, long ownerAge, long clientAge)
        {
            // This is stricter than Mode in places (proofAge at most 500, same owners and save,
            // DLC disabled, clientAge in 0..3000) and does not require the game to be paused.
            return schema && !foreignPlugin && achievementGate && activeGameplay && ownPlayer &&
                autosaveOff && dialogsClosed && sameOwners && sameSave && researchEligible && !dlcEnabled &&
                backboneCount == 1 && proofAge >= 0 && proofAge <= 500 &&
                ownerAge >= 500 && clientAge >= 0 && clientAge <= 3000;
        }

        public static int AcceleratedResearch(int nativeProgress, int currentProgress, int targetProgress)
        {
            // Current progress must already be below the target, so a finished item is rejected
            // rather than returning 0.
            if (nativeProgress < 0 || targetProgress <= 0 || targetProgress > MaximumResearchTarget ||
                currentProgress < 0 || currentProgress >= targetProgress ||
                nativeProgress > MaximumResearchTarget)
                throw new ArgumentException("Forschungsfortschritt ist nicht plausibel.");
            // A zero native step stays zero, so nothing is accelerated when the game itself made
            // no progress.
            if (nativeProgress == 0) return 0;
            // The product is taken in long and then capped at what remains. For example, native
            // 30, current 9,900, target 10,000 gives desired 300 and remaining 100, so the result
            // is 100.
            long desired = (long)nativeProgress * ResearchFactor;
            long remaining = (long)targetProgress - currentProgress;
            return (int)Math.Min(desired, remaining);
        }

        public static bool FirstOwnResearchCall(string player, int ownCallOrdinal)
        {
            // The match is exact and ordinal on "player", and only the first own call (ordinal 0)
            // counts.
            return string.Equals(player, "player", StringComparison.Ordinal) && ownCallOrdinal == 0;
        }

        public static int AcceleratedExploration(int nativeProgress, int currentProgress)
        {
            // Exploration uses the same rule against the fixed target of 10,000.
            return AcceleratedResearch(nativeProgress, currentProgress, ExplorationTarget);
        }

        public static bool OwnExplorationCall(string locationType, string player, string boundLocation)
        {
            // An empty or null bound location never matches, even if locationType is also empty.
            return string.Equals(player, "player", StringComparison.Ordinal) &&
                !string.IsNullOrEmpty(boundLocation) &&
                string.Equals(locationType, boundLocation, StringComparison.Ordinal);
        }

        public static bool UpgradeTarget(int level, int levels, int points, int nativeCost)
        {
            // The native cost must equal 2^level, e.g. level 3 costs 8. Limiting levels to 16
            // keeps the shift well inside int.
            return level >= 0 && level < levels && levels > 0 && levels <= MaximumUpgradeLevels &&
                points >= 0 && points <= MaximumPoints &&
                nativeCost == (1 << level);
        }

        public static UpgradeCostDisposition BoundUpgradeCost(bool live, bool sameSpec, int ordinal,
            int level, int boundLevel, int nativeCost, int boundCost)
        {
            // Only the first two cost queries (ordinals 0 and 1) are considered; any other ordinal
            // keeps the native cost.
            if (ordinal < 0 || ordinal > 1) return UpgradeCostDisposition.Native;
            // Free requires the live, matching upgrade at the bound level with an unchanged
            // positive cost.
            if (live && sameSpec && level == boundLevel && nativeCost == boundCost && boundCost > 0)
                return UpgradeCostDisposition.Free;
            // A mismatch on the first query falls back to Native, but on the second query it
            // aborts.
            return ordinal == 1 ? UpgradeCostDisposition.Abort : UpgradeCostDisposition.Native;
        }

        public static bool CompletedFreeUpgrade(int costCalls, int beforeLevel, int afterLevel,
            int beforePoints, int afterPoints)
        {
            // A free upgrade counts as completed only after exactly two cost queries, a one-level
            // rise and unchanged points.
            return costCalls == 2 && beforeLevel >= 0 && afterLevel == beforeLevel + 1 &&
                beforePoints == afterPoints;
        }

        public static bool ProjectPointDisplay(bool enabled, bool live, bool exactOwnUi,
            bool uiAllowed, int actualPoints)
        {
            return enabled && live && exactOwnUi && uiAllowed &&
                actualPoints >= 0 && actualPoints <= MaximumPoints;
        }

        public static bool Same(double left, double right)
        {
            // Returns false if either side is NaN or infinite, even when both are the same;
            // otherwise it compares with an absolute tolerance of 1e-7.
            return !double.IsNaN(left) && !double.IsInfinity(left) &&
                !double.IsNaN(right) && !double.IsInfinity(right) &&
                Math.Abs(left - right) <= 0.0000001;
        }
    }

    public enum UpgradeCostDisposition { Native, Free, Abort, Deny }
}
