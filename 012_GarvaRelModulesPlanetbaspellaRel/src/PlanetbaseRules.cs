/*
 * Holds stateless gate checks that decide whether the single-player module may act. Each check
 * combines caller-supplied flags, counts, ages and references into a yes or no answer, and Missing
 * throws on bad input. Several checks share the colonist-count bound and the finite-float test.
 */
using System; using GarvaRel.Access;

namespace GarvaRel.Modules.PlanetbaspellaRel {
    public static class PlanetbaseRules {
        public const float DaylightValue = .25f;

        /// <summary>
        /// Any exception thrown by the log action is swallowed, and a null action does nothing.
        /// </summary>
        public static void SafeDiagnostic(Action log) {
            try { log?.Invoke(); }
            catch { }
        }

        /// <summary>
        /// A false offlineInterface returns Online before any other argument is looked at.
        /// Otherwise every flag must hold, proofAge must lie within 0..500 and ownerAge must be at
        /// least 500. For example, proofAge 600 gives Unknown.
        /// </summary>
        public static PlayMode Mode(bool schema, bool foreign, bool gameReady,
            bool savedTestGame, bool offlineInterface, bool thread, long proofAge, long ownerAge) {
            if (!offlineInterface) return PlayMode.Online;
            if (!schema || foreign || !gameReady || !savedTestGame || !thread || proofAge < 0 ||
                proofAge > 500 || ownerAge < 500) return PlayMode.Unknown;
            return PlayMode.SinglePlayer;
        }

        /// <summary>
        /// Throws unless both values are finite, maximum lies within 0.5..1.1 and current lies
        /// within 0..maximum+0.0001. The result is clamped at zero: current 1.00005 with maximum 1
        /// gives 0, and 0.3 gives 0.7.
        /// </summary>
        public static float Missing(float current, float maximum) {
            if (!Finite(current) || !Finite(maximum) || maximum < .5f || maximum > 1.1f ||
                current < 0 || current > maximum + .0001f)
                throw new ArgumentException("Kolonistenstatus liegt außerhalb der bestätigten Grenze.");
            return Math.Max(0, maximum - current);
        }

        /// <summary>
        /// Equality within ±0.0001, and NaN or infinity always fails.
        /// </summary>
        public static bool Confirmed(float actual, float maximum)
            => Finite(actual) && Finite(maximum) && actual >= maximum - .0001f && actual <= maximum + .0001f;

        /// <summary>
        /// Age is inclusive on both ends, so 0 and 3000 pass.
        /// </summary>
        public static bool Lease(bool enabled, long age) => enabled && age >= 0 && age <= 3000;

        /// <summary>
        /// The parameters are typed object, so == compares references. All four bound objects must
        /// be non-null and identical to their current counterparts, and the invoked environment
        /// must also be the bound one.
        /// </summary>
        public static bool SameDaySession(object boundManager, object boundState, object boundColony,
            object boundEnvironment, object currentManager, object currentState, object currentColony,
            object currentEnvironment, object invokedEnvironment)
            => boundManager != null && boundState != null && boundColony != null && boundEnvironment != null
               && boundManager == currentManager && boundState == currentState && boundColony == currentColony
               && boundEnvironment == currentEnvironment && boundEnvironment == invokedEnvironment;

        public static bool NewSelection(bool enabled, bool hookReady, bool newEvent,
            bool sameCurrentSelection, bool exactTargetType)
            => enabled && hookReady && newEvent && sameCurrentSelection && exactTargetType;

        public static bool SelectedOwnWorkingMine(bool exactModule, bool exactMineType,
            bool selected, bool ownConstructionOnce, bool ownModuleOnce, bool idResolvesToSame,
            bool linkTargetClear, bool built, bool operational, bool destroyed,
            bool firstInteractionWorking, bool liveWorker, int colonists)
            => exactModule && exactMineType && selected && ownConstructionOnce && ownModuleOnce &&
               idResolvesToSame && linkTargetClear && built && operational && !destroyed &&
               firstInteractionWorking && liveWorker && SmallTestColony(colonists);

        /// <summary>
        /// GetType() is compared exactly, so subclasses fail. Only a colonist with the worker
        /// specialization or a bot with the driller specialization counts, and only when the mine
        /// is the interaction target itself.
        /// </summary>
        public static bool OwnMineWorker(object worker, Type colonistType, Type botType, object specialization,
            Type workerType, Type drillerType, object mine, object interactionTarget)
            => worker != null && specialization != null && mine != null && mine == interactionTarget &&
               ((worker.GetType() == colonistType && specialization.GetType() == workerType) ||
                (worker.GetType() == botType && specialization.GetType() == drillerType));

        /// <summary>
        /// Maximum must be exactly 1, and current 1 is rejected because the upper bound is strict.
        /// </summary>
        public static bool MineProgress(float current, float maximum)
            => Finite(current) && maximum == 1 && current >= 0 && current < 1;

        public static bool OwnMedicinalWorker(object worker, Type colonistType, object specialization,
            Type biologistType, object pad, object interactionTarget)
            => worker != null && worker.GetType() == colonistType && specialization != null &&
               specialization.GetType() == biologistType && pad != null && pad == interactionTarget;

        public static bool SelectedOwnMedicinalPad(bool exactComponent, bool exactPadType,
            bool selected, bool ownComponentOnce, bool ownParentOnce, bool ownModuleOnce,
            bool idsResolve, bool parentMatches, bool bioDome, bool linkTargetClear, bool built,
            bool operational, bool parentOperational, bool parentEnabled, bool destroyed,
            bool workingInteraction, bool liveWorker, bool singleOutput, bool safeOutput, int colonists)
            => exactComponent && exactPadType && selected && ownComponentOnce && ownParentOnce &&
               ownModuleOnce && idsResolve && parentMatches && bioDome && linkTargetClear && built &&
               operational && parentOperational && parentEnabled && !destroyed && workingInteraction &&
               liveWorker && singleOutput && safeOutput && SmallTestColony(colonists);

        public static bool MedicinalProgress(float current, float maximum)
            => MineProgress(current, maximum);

        /// <summary>
        /// Radius 4 allows distances below 3. A floor below the pad gives a negative difference,
        /// which passes.
        /// </summary>
        public static bool SafeMedicinalPosition(float distance, float radius,
            float floorHeight, float padHeight)
            => Finite(distance) && Finite(radius) && Finite(floorHeight) && Finite(padHeight) &&
               radius > 0 && distance < radius * .75f && floorHeight - padHeight < 2;

        /// <summary>
        /// Accepts 1..256 positions and 1..positions eligible ones.
        /// </summary>
        public static bool MedicinalOutputReady(int positions, int eligible, bool allSafe)
            => positions > 0 && positions <= 256 && eligible > 0 && eligible <= positions && allSafe;

        public static bool SmallTestColony(int colonists) => colonists > 0 && colonists <= 5000;

        /// <summary>
        /// Colonists and bots together must not exceed 5000. For example, 1200 colonists allow up
        /// to 3800 bots.
        /// </summary>
        public static bool GlobalStatsScope(int colonists, int bots)
            => SmallTestColony(colonists) && bots >= 0 && bots <= 5000 - colonists;

        public static bool SelectedOwnColonist(bool exactType, bool selected, bool inCurrentListOnce,
            bool linkTargetClear, bool destroyed, bool dead, bool knockedOut, int colonists)
            => exactType && selected && inCurrentListOnce && linkTargetClear && !destroyed && !dead &&
               !knockedOut && SmallTestColony(colonists);

        /// <summary>
        /// Unlike GlobalStatsScope, bots are bounded separately at 1..5000 and not combined with
        /// colonists.
        /// </summary>
        public static bool SelectedOwnBot(bool exactType, bool ownBotSpecialization,
            bool selected, bool inCurrentListOnce, bool linkTargetClear, bool destroyed, bool dead,
            bool knockedOut, int colonists, int bots)
            => exactType && ownBotSpecialization && selected && inCurrentListOnce && linkTargetClear &&
               !destroyed && !dead && !knockedOut && SmallTestColony(colonists) && bots > 0 &&
               bots <= 5000;

        /// <summary>
        /// On failure total keeps previous. Testing amount against 10000 - previous keeps the sum
        /// within 10000 without overflow: with previous 9500, an amount of 600 fails and 500 gives
        /// 10000.
        /// </summary>
        public static bool TryAddUnitPrice(int previous, int amount, out int total) {
            total = previous;
            if (previous < 0 || previous > 10000 || amount <= 0 || amount > 10000 - previous) return false;
            total = previous + amount;
            return true;
        }

        /// <summary>
        /// Rejects NaN and both infinities, as every float check above relies on.
        /// </summary>
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
