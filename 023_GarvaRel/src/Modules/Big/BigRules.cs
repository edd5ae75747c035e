/*
 * Validation and arithmetic rules for gameplay switches and numeric edits. Every method either
 * throws with a German message, or returns a derived value or a yes/no answer. Switch selection
 * edits a caller-owned HashSet<string> of active ids. Need levels are exclusive within their
 * family, the two movement modes exclude each other, and each vehicle factor excludes its "no-"
 * counterpart. Numeric edits accept only bounded whole, half-step or tenth-step amounts and
 * recheck the result. The collision-damage and movement checks also need a lease age of 0–3000 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarvaRel.Modules.Big
{
    public static class BigRules
    {
        public static readonly string[] VehicleIds = { "refuel-vehicle", "repair-vehicle" };
        public static readonly string[] ProtectionIds = { "no-vehicle-fuel", "no-vehicle-damage" };
        public static readonly string[] MovementIds = { "fast-movement-everywhere", "fast-movement-outside" };
        /// <summary>
        /// Nine need switches, three levels per family; Family and Target read meaning only from
        /// the prefix and the numeric suffix.
        /// </summary>
        public static readonly string[] ToggleIds =
        {
            "energy100","energy66","energy33","satiety100","satiety66","satiety33","happiness100","happiness66","happiness33"
        };
        /// <summary>
        /// Unknown ids throw first, so the prefix tests only ever see the nine known ids; anything
        /// not starting with energy or satiety falls through to happiness.
        /// </summary>
        public static string Family(string id)
        {
            if (!ToggleIds.Contains(id)) throw new ArgumentException("Unbekannter Bedürfnis-Schalter.");
            return id.StartsWith("energy", StringComparison.Ordinal) ? "energy" : id.StartsWith("satiety", StringComparison.Ordinal) ? "satiety" : "happiness";
        }
        public static float Target(string id, float current)
        {
            // Both calls only validate, and their results are discarded: an unknown id or a need
            // value outside 0–100 throws before any target is computed.
            Family(id); Need(current);
            if (id.EndsWith("100", StringComparison.Ordinal)) return 100f;
            // The 66 and 33 levels only cap downward: current 80 with "energy66" gives 66, while
            // current 20 stays 20.
            return Math.Min(current, id.EndsWith("66", StringComparison.Ordinal) ? 66 : 33);
        }
        public static void ClearFamily(HashSet<string> active, string family)
        {
            // ToArray snapshots the matches so the set is not changed while being enumerated; ids
            // outside ToggleIds are skipped before Family, so they cannot make it throw.
            foreach (var id in active.Where(x => ToggleIds.Contains(x) && Family(x) == family).ToArray()) active.Remove(id);
        }
        public static void Select(HashSet<string> active, string id, bool enabled)
        {
            // Family runs first so an unknown id throws before the set is touched; disabling
            // removes only this id, enabling clears its family so at most one level per family
            // stays active.
            var family = Family(id);
            if (!enabled) { active.Remove(id); return; }
            ClearFamily(active, family);
            active.Add(id);
        }
        public static void DemandWritable(bool saving)
        {
            // Any write-path check calling this fails while the game is saving; the message asks
            // for a manual repeat rather than a retry.
            if (saving) throw new InvalidOperationException("Das Spiel speichert gerade. Aktion danach erneut bewusst ausführen; keine automatische Wiederholung.");
        }
        public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        public static float Money(float current, string operation, double amount)
        {
            // Current balance must be finite and within 0–1,000,000,000; amount must be a whole
            // number within 0–1,000,000.
            if (!Finite(current) || current < 0 || current > 1000000000 || !Finite(amount) || amount < 0 || amount > 1000000 || amount != Math.Truncate(amount)) throw new ArgumentException("Ganze Beträge 0–1.000.000; nur plausible, nicht negative Kontostände.");
            float result;
            switch (operation)
            {
                case "Add": result=current+(float)amount; break;
                case "Subtract": result=current-(float)amount; break;
                // Set ignores the current balance apart from the validation above.
                case "Set": result=(float)amount; break;
                default: throw new ArgumentException("Unbekannte Zahlenaktion.");
            }
            // The float result is rechecked: floats hold every integer only up to 16,777,216, so
            // adding 1 to 16,777,216 leaves the result unchanged. The difference of 0 then misses
            // the amount of 1 by more than 0.01, and the call throws.
            if (!Finite(result) || result < 0 || result > 1000000000 || current+(result-current) != result || (operation!="Set" && Math.Abs(Math.Abs((double)result-(double)current)-amount)>0.01)) throw new ArgumentException("Betrag würde überziehen oder ist für diesen Kontostand nicht exakt genug darstellbar.");
            return result;
        }
        /// <summary>
        /// Need values are accepted from 0 to 100 inclusive; NaN and infinities are rejected by
        /// Finite.
        /// </summary>
        public static void Need(float value) { if (!Finite(value) || value < 0 || value > 100) throw new ArgumentException("Bedürfniswert liegt außerhalb 0–100. Keine Änderung."); }
        public static float EmployeeSatisfactionTarget(string operation, double amount, float current)
        {
            // Only "Set" with a whole value 0–100 is allowed; current is validated as a need value
            // but does not affect the returned target.
            if (operation != "Set" || !Finite(amount) || amount < 0 || amount > 100 || amount != Math.Truncate(amount)) throw new ArgumentException("Mitarbeiterzufriedenheit nur als ganzer Zielwert von 0 bis 100 setzen.");
            Need(current); return (float)amount;
        }
        public static void DemandEmployeeSelection(string id, int ownReferenceMatches, int ownIdMatches, int candidateReferenceMatches, int candidateIdMatches, bool isCandidate, bool dictionaryMatches, bool listsMatchCurrent, bool uiActive, bool menuOpen, bool paused, bool workPending)
        {
            // Passes only with a non-blank id and exactly one match for the own reference and id.
            // It also needs no candidate matches, the entry not marked as a candidate, and
            // consistent dictionary and lists. The UI must be active, the menu open, the game
            // paused and no work pending.
            if (string.IsNullOrWhiteSpace(id) || ownReferenceMatches != 1 || ownIdMatches != 1 || candidateReferenceMatches != 0 || candidateIdMatches != 0 || isCandidate || !dictionaryMatches || !listsMatchCurrent || !uiActive || !menuOpen || !paused || workPending) throw new InvalidOperationException("Zuerst im pausierten Spiel genau einen eigenen Angestellten im Reiter Mitarbeiter auswählen; bei laufender Arbeitsaktualisierung erneut versuchen.");
        }
        public static void DemandVehicleIdentity(string activeId, string instanceId, int registeredMatches, int controllerMatches, bool sameInstance, bool controlledByPlayer, bool activeAndEnabled)
        { if (string.IsNullOrWhiteSpace(activeId) || activeId != instanceId || registeredMatches != 1 || controllerMatches != 1 || !sameInstance || !controlledByPlayer || !activeAndEnabled) throw new InvalidOperationException("Kein eindeutig aktives eigenes Fahrzeug bestätigt. Zuerst selbst in ein Fahrzeug einsteigen."); }
        public static float FuelTarget(float currentFuel, float savedFuel, float capacity)
        {
            // Live and saved fuel must agree within 0.001 and lie within 0..capacity, with
            // capacity in (0, 100000]; the target is then always a full tank.
            if (!Finite(currentFuel) || !Finite(savedFuel) || !Finite(capacity) || capacity <= 0 || capacity > 100000 || currentFuel < 0 || savedFuel < 0 || currentFuel > capacity || savedFuel > capacity || Math.Abs(currentFuel-savedFuel) > 0.001f) throw new InvalidOperationException("Kraftstoffwerte sind nicht konsistent; keine Änderung.");
            return capacity;
        }
        /// <summary>
        /// True only when both the live and the saved fuel are within 0.001 of the target.
        /// </summary>
        public static bool FuelConfirmed(float actualFuel, float savedFuel, float target) => Finite(actualFuel) && Finite(savedFuel) && Finite(target) && Math.Abs(actualFuel-target) <= 0.001f && Math.Abs(savedFuel-target) <= 0.001f;
        /// <summary>
        /// Condition and saved damage must both lie in 0–1 and agree within 0.001; the deformation
        /// count must be 0–20.
        /// </summary>
        public static void DemandRepairState(float condition, float savedDamage, int deformationCount)
        { if (!Finite(condition) || !Finite(savedDamage) || condition < 0 || condition > 1 || savedDamage < 0 || savedDamage > 1 || Math.Abs(condition-savedDamage) > 0.001f || deformationCount < 0 || deformationCount > 20) throw new InvalidOperationException("Fahrzeugschaden ist nicht konsistent; keine Änderung."); }
        /// <summary>
        /// Repair counts as confirmed only when both damage values are within 0.001 of zero and no
        /// deformations remain.
        /// </summary>
        public static bool RepairConfirmed(float condition, float savedDamage, int deformationCount) => Finite(condition) && Finite(savedDamage) && Math.Abs(condition) <= 0.001f && Math.Abs(savedDamage) <= 0.001f && deformationCount == 0;
        public static float VehicleFuelFactor(string operation, double amount)
        {
            // Half steps are checked by doubling: 2.5 gives 5 and passes, 2.3 gives 4.6 and is
            // rejected.
            if (operation != "Set" || !Finite(amount) || amount < 0.5 || amount > 5 || amount*2 != Math.Truncate(amount*2)) throw new ArgumentException("Fahrzeugverbrauch nur auf 0,5–5 in halben Schritten setzen; 1 ist normal.");
            return (float)amount;
        }
        public static void SelectVehicleFuel(HashSet<string> active, string id, float factor)
        {
            // "no-vehicle-fuel" and "vehicle-fuel-factor" exclude each other; choosing the no-fuel
            // mode skips factor validation.
            if (id == "no-vehicle-fuel") { active.Remove("vehicle-fuel-factor"); active.Add(id); return; }
            if (id != "vehicle-fuel-factor") throw new ArgumentException("Unbekannter Kraftstoffmodus.");
            VehicleFuelFactor("Set", factor);
            // Factor 1 is the normal rate, so it removes the factor id instead of storing it.
            if (factor == 1f) { active.Remove(id); return; }
            active.Remove("no-vehicle-fuel"); active.Add(id);
        }
        public static float ScaledFuelConsumption(float nativeMultiplier, float factor)
        {
            // Native multiplier must be in (0, 10] and the factor a half step in 0.5–5, so for
            // example 2 × 1.5 gives 3.
            if (!Finite(nativeMultiplier) || nativeMultiplier <= 0 || nativeMultiplier > 10 || !Finite(factor) || factor < .5f || factor > 5 || factor*2 != Math.Truncate(factor*2)) throw new InvalidOperationException("Nativer Fahrzeugverbrauch ist nicht plausibel; Faktor beendet.");
            var result = nativeMultiplier*factor;
            if (!Finite(result) || result <= 0 || result > 50) throw new InvalidOperationException("Skalierter Fahrzeugverbrauch ist nicht plausibel; Faktor beendet.");
            return result;
        }
        public static void DemandFuelAvailable(bool saving, bool modulePresent, bool nativeUseFuel, bool gameDisablesFuel)
        { DemandWritable(saving); if (!modulePresent || !nativeUseFuel || gameDisablesFuel) throw new InvalidOperationException("Nativer Treibstoffverbrauch ist deaktiviert oder ein Treibstoffmodul fehlt."); }
        public static float VehicleDamageFactor(string operation, double amount)
        {
            if (operation != "Set" || !Finite(amount) || amount < 0.5 || amount > 5 || amount*2 != Math.Truncate(amount*2))
                throw new ArgumentException("Fahrzeugschaden nur auf 0,5–5 in halben Schritten setzen; 1 ist normal.");
            return (float)amount;
        }
        public static void SelectVehicleDamage(HashSet<string> active, string id, float factor)
        {
            // Mirrors SelectVehicleFuel for damage: the no-damage mode drops the factor id, and
            // factor 1 removes the factor id.
            if (id == "no-vehicle-damage") { active.Remove("vehicle-damage-factor"); active.Add(id); return; }
            if (id != "vehicle-damage-factor") throw new ArgumentException("Unbekannter Fahrzeugschadenmodus.");
            VehicleDamageFactor("Set",factor);
            if (factor == 1f) { active.Remove(id); return; }
            active.Remove("no-vehicle-damage"); active.Add(id);
        }
        public static bool CollisionDamageEligible(bool selected, bool noDamage, bool saving, bool ownActiveVehicle, bool exactHandler, bool nativeDamageEnabled, long ageMilliseconds)
            => selected && !noDamage && !saving && ownActiveVehicle && exactHandler && nativeDamageEnabled && ProtectionLease(true, ageMilliseconds);
        public static void DemandCollisionDamageAvailable(bool saving, bool exactHandler, bool nativeDamageEnabled)
        { DemandWritable(saving); if (!exactHandler || !nativeDamageEnabled) throw new InvalidOperationException("Nativer Schadenpfad des eigenen Fahrzeugs ist nicht eindeutig aktiv."); }
        public static float ScaledCollisionDamage(float nativeDelta, float factor)
        {
            // Native delta must be finite and non-negative with no upper bound; the factor is
            // validated by VehicleDamageFactor, so for example 0.2 × 2.5 gives 0.5.
            if (!Finite(nativeDelta) || nativeDelta < 0) throw new InvalidOperationException("Nativer Kollisionsschaden ist nicht plausibel; Faktor beendet.");
            VehicleDamageFactor("Set",factor);
            var result=nativeDelta*factor;
            if (!Finite(result) || result < 0) throw new InvalidOperationException("Skalierter Kollisionsschaden ist nicht endlich; Faktor beendet.");
            return result;
        }
        /// <summary>
        /// Inclusive window of 0–3000 ms; a disabled lease always fails.
        /// </summary>
        public static bool ProtectionLease(bool enabled, long ageMilliseconds) => enabled && ageMilliseconds >= 0 && ageMilliseconds <= 3000;
        public static void SelectMovement(HashSet<string> active,string id,bool enabled)
        { if (!MovementIds.Contains(id)) throw new ArgumentException("Unbekannter Bewegungsmodus."); if (!enabled) { active.Remove(id); return; } foreach (var other in MovementIds) active.Remove(other); active.Add(id); }
        public static bool MovementApplies(HashSet<string> active,bool outside,bool ownOnFoot,bool saving,long ageMilliseconds)
            => ownOnFoot && !saving && ProtectionLease(true,ageMilliseconds) && (active.Contains("fast-movement-everywhere") || (outside && active.Contains("fast-movement-outside")));
        public static bool CanAttemptMovementRestore(bool mainThread,bool sameBoundOwnCharacter,bool playerCharacter,bool agentPresent)
            => mainThread && sameBoundOwnCharacter && playerCharacter && agentPresent;
        public static float ScaleMovementSpeed(float nativeSpeed)
        { if (!Finite(nativeSpeed) || nativeSpeed <= 0f || nativeSpeed > 20f) throw new InvalidOperationException("Native Gehgeschwindigkeit ist nicht plausibel; Bewegungsmodus beendet."); var result=nativeSpeed*2f; if (!Finite(result) || result > 40f) throw new InvalidOperationException("Skalierte Gehgeschwindigkeit ist nicht plausibel; Bewegungsmodus beendet."); return result; }
        public static float TimeFactor(string operation, double amount)
        {
            // Tenth steps are checked by scaling by 10 with a 1e-9 tolerance: 1.5 gives 15 and
            // passes, 1.25 gives 12.5 and is rejected.
            if (operation != "Set" || !Finite(amount) || amount < 0 || amount > 100 || Math.Abs(amount*10-Math.Round(amount*10)) > 1e-9) throw new ArgumentException("Zeitfaktor nur in Zehntelschritten von 0 bis 100 setzen.");
            return (float)amount;
        }
        public static float ScaleTime(float nativeDelta, float factor)
        {
            // The factor is range-checked but not step-checked here; nativeDelta has no upper
            // bound, so the product is checked for overflow to infinity.
            if (!Finite(nativeDelta) || nativeDelta < 0 || !Finite(factor) || factor < 0 || factor > 100) throw new InvalidOperationException("Zeitwerte sind nicht plausibel; nativer Takt bleibt unverändert.");
            var result=nativeDelta*factor;
            if (!Finite(nativeDelta*factor)) throw new InvalidOperationException("Skalierter Zeitwert ist nicht endlich; nativer Takt bleibt unverändert.");
            return result;
        }
    }
}
