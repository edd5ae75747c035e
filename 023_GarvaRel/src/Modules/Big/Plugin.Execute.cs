using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using GarvaRel.Access;
using UnityEngine;

namespace GarvaRel.Modules.Big
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Runs on the main thread from the bridge's Pump. Every admitted request renews the lease
        /// the protections, factors, needs and movement run under. An id is served only while it is
        /// ready and not failed.
        /// </summary>
        internal Reply Execute(Request request)
        {
            lastCommand = clock.ElapsedMilliseconds;
            if (request.Type == "hello" || request.Type == "read") return Snapshot();
            string id = request.Id;
            if (!ready.Contains(id) || failed.Contains(id)) throw new InvalidOperationException("Funktion ist für diese Spielversion nicht bestätigt.");
            if (request.Type == "action" && id.StartsWith("fill-", StringComparison.Ordinal)) return Fill(id);
            if (request.Type == "action" && BigRules.VehicleIds.Contains(id)) { BigRules.DemandWritable(SaveGameManager.SavingGameInProgress); return ApplyVehicle(id); }
            if (request.Type == "change" && id == "money") return ChangeMoney(request);
            if (id == "employee-satisfaction-set") return SetSelectedEmployeeSatisfaction(request);
            // A need toggle is applied by the needs pass in Update.
            if (request.Type == "toggle" && BigRules.ToggleIds.Contains(id)) { BigRules.Select(active, id, request.Enabled); return Snapshot(); }
            if (request.Type == "toggle" && BigRules.ProtectionIds.Contains(id)) return ToggleProtection(id, request.Enabled);
            if (request.Type == "change" && (id == "vehicle-fuel-factor" || id == "vehicle-damage-factor")) return ChangeVehicleFactor(request);
            if (request.Type == "change" && id == "time-factor") { timeFactor = BigRules.TimeFactor(request.Operation, request.Amount); Reply reply = Snapshot(); reply.Result = timeFactor; return reply; }
            if (request.Type == "toggle" && BigRules.MovementIds.Contains(id)) return ToggleMovement(id, request.Enabled);
            throw new ArgumentException("Unbekannte Anfrage.");
        }

        /// <summary>
        /// The balance changes by the difference through the game's own money command; Money has
        /// already checked that the difference lands exactly on the target.
        /// </summary>
        private Reply ChangeMoney(Request request)
        {
            float original = current.Money; float target = BigRules.Money(original, request.Operation, request.Amount);
            BigRules.DemandWritable(SaveGameManager.SavingGameInProgress);
            if (target != original) { manager.Command_ChangeMoney(target - original); SaveGameManager.MarkChange(); }
            Reply reply = Snapshot(); reply.Result = current.Money; return reply;
        }

        /// <summary>
        /// Fills one need to 100 through the game's own setter (the hashed MethodInfo). An active 66
        /// or 33 toggle of the same family would lower it again, so the family's toggles leave first.
        /// </summary>
        private Reply Fill(string id)
        {
            string family = id == "fill-energy" ? "energy" : id == "fill-satiety" ? "satiety" : "happiness";
            float original = ReadNeed(family); BigRules.Need(original);
            BigRules.DemandWritable(SaveGameManager.SavingGameInProgress);
            BigRules.ClearFamily(active, family);
            if (original != 100f)
            {
                MethodInfo setter = family == "energy" ? energy : family == "satiety" ? hunger : happiness;
                try { setter.Invoke(null, new object[] { 100f }); if (ReadNeed(family) != 100f) throw new InvalidOperationException("Bedürfnis-Zielwert nicht bestätigt."); }
                catch (Exception exception) { failed.Add(id); throw new InvalidOperationException("Nur diese Funktion gesperrt; nicht automatisch wiederholen. " + exception.GetBaseException().Message); }
                SaveGameManager.MarkChange();
            }
            Reply reply = Snapshot(); reply.Result = ReadNeed(family); return reply;
        }

        /// <summary>
        /// Switching a protection on binds it to the active own vehicle after the native path was
        /// confirmed; switching it off needs no vehicle.
        /// </summary>
        private Reply ToggleProtection(string id, bool enabled)
        {
            if (!enabled) { active.Remove(id); return Snapshot(); }
            CarController car = ActiveVehicle();
            DemandNative(id, car); BindProtection(car);
            if (id == "no-vehicle-fuel") { BigRules.SelectVehicleFuel(active, id, 1f); fuelFactor = 1f; }
            else { BigRules.SelectVehicleDamage(active, id, 1f); damageFactor = 1f; }
            return Snapshot();
        }

        /// <summary>
        /// Factor 1 is normal: it removes the factor without a vehicle. Any other factor binds to the
        /// active own vehicle like the protections.
        /// </summary>
        private Reply ChangeVehicleFactor(Request request)
        {
            bool fuel = request.Id == "vehicle-fuel-factor";
            float factor = fuel ? BigRules.VehicleFuelFactor(request.Operation, request.Amount) : BigRules.VehicleDamageFactor(request.Operation, request.Amount);
            if (factor != 1f) { CarController car = ActiveVehicle(); DemandNative(request.Id, car); BindProtection(car); }
            if (fuel) { BigRules.SelectVehicleFuel(active, request.Id, factor); fuelFactor = factor; }
            else { BigRules.SelectVehicleDamage(active, request.Id, factor); damageFactor = factor; }
            Reply reply = Snapshot(); reply.Result = factor; return reply;
        }

        private void DemandNative(string id, CarController car)
        {
            if (id == "no-vehicle-fuel" || id == "vehicle-fuel-factor")
                BigRules.DemandFuelAvailable(SaveGameManager.SavingGameInProgress, car.fuelModule != null, car.fuelModule != null && car.fuelModule.useFuel, current.gameVariables == null || current.gameVariables.disableVehicleFuel);
            else BigRules.DemandCollisionDamageAvailable(SaveGameManager.SavingGameInProgress, DamageHandlerField != null && DamageHandlerField.GetValue(car) is NWH.VehiclePhysics2.Damage.DamageHandler, NativeDamageAvailable(car));
        }

        /// <summary>
        /// Switching on binds the own character and re-applies its walking speed, which must come
        /// back scaled; switching the last mode off restores the native speed.
        /// </summary>
        private Reply ToggleMovement(string id, bool enabled)
        {
            if (!enabled)
            {
                BigRules.SelectMovement(active, id, false);
                if (!BigRules.MovementIds.Any(active.Contains) && movementCharacter != null && !ClearMovement()) throw new InvalidOperationException("Native Gehgeschwindigkeit nicht bestätigt; Bewegungsmodus gesperrt.");
                return Snapshot();
            }
            if (movementRestorePending) throw new InvalidOperationException("Frühere Gehgeschwindigkeit ist noch nicht zurückgesetzt.");
            ThirdPersonCharacter character = OwnMovementCharacter();
            if (movementCharacter != null && movementCharacter != character && !ClearMovement()) throw new InvalidOperationException("Frühere Spielfigur ist noch nicht zurückgesetzt.");
            BigRules.SelectMovement(active, id, true); movementCharacter = character;
            try { RefreshMovement(); }
            catch { FailMovement(); throw; }
            return Snapshot();
        }

        /// <summary>
        /// Postfix of ThirdPersonCharacter.GetSpeed. Only the bound own character is touched: the
        /// native speed is recorded, and doubled while a movement mode applies. On any doubt the
        /// native speed stands and the movement ids fail.
        /// </summary>
        private static void ScaleMovement(ThirdPersonCharacter __instance, ref float __result)
        {
            Plugin game = live;
            if (game == null || __instance == null || __instance != game.movementCharacter || Thread.CurrentThread.ManagedThreadId != game.mainThread) return;
            try
            {
                game.movementNativeSpeed = __result;
                bool scaled = game.MovementShouldScale(__instance);
                if (scaled) __result = BigRules.ScaleMovementSpeed(__result);
                game.movementScaled = scaled;
            }
            catch { game.movementScaled = false; foreach (string id in BigRules.MovementIds) { game.active.Remove(id); game.failed.Add(id); } }
        }

        /// <summary>
        /// Records where the character is, for Update to notice a change.
        /// </summary>
        private bool MovementShouldScale(ThirdPersonCharacter character)
        {
            movementLastOnFoot = MovementOnFoot(character);
            movementLastOutside = movementLastOnFoot && !BuildingManager.IsInsideBuilding;
            return BigRules.MovementApplies(active, movementLastOutside, movementLastOnFoot, SaveGameManager.SavingGameInProgress, clock.ElapsedMilliseconds - lastCommand);
        }

        private void ClearFuelFactor() { active.Remove("vehicle-fuel-factor"); fuelFactor = 1f; }

        /// <summary>
        /// Called from the patches when a protection or factor cannot act safely: it ends and stays
        /// unavailable.
        /// </summary>
        private void FailProtection(string id)
        {
            if (id == "vehicle-fuel-factor") ClearFuelFactor(); else if (id == "vehicle-damage-factor") { active.Remove(id); damageFactor = 1f; } else active.Remove(id);
            failed.Add(id);
        }

        /// <summary>
        /// Once a second it finds the save, the single GameManager and its player; a change of any of
        /// them ends every effect bound to the old ones. Every frame it pumps the bridge and looks
        /// after the bound character; once a second it applies the active need toggles.
        /// </summary>
        private void Update()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread) return;
            float now = Time.unscaledTime;
            if (now >= nextDiscovery) { nextDiscovery = now + 1f; Discover(); }
            bridge?.Pump();
            if (movementCharacter != null) UpdateMovement(now);
            if (now >= nextNeeds)
            {
                nextNeeds = now + 1f;
                if (Mode() == PlayMode.SinglePlayer && !SaveGameManager.SavingGameInProgress && BigRules.ProtectionLease(true, clock.ElapsedMilliseconds - lastCommand))
                    foreach (string id in active.Where(x => BigRules.ToggleIds.Contains(x)).ToArray()) ApplyNeed(id);
            }
        }

        private void Discover()
        {
            GameManager[] managers = UnityEngine.Object.FindObjectsOfType<GameManager>();
            GameManager found = managers.Length == 1 ? managers[0] : null;
            GameInstance save = SaveGameManager.Current; PlayerController own = found?.playerController;
            if (save == current && found == manager && own == player) return;
            if (current != null || manager != null || player != null) Stop();
            current = save; manager = found; player = own;
        }

        /// <summary>
        /// A pending restore is retried once a second. Otherwise the walking speed is re-applied when
        /// the character is on foot and the mode's effect changed (lease, inside or outside, back
        /// from a vehicle).
        /// </summary>
        private void UpdateMovement(float now)
        {
            if (movementRestorePending) { if (now >= nextMovementRestore) { nextMovementRestore = now + 1f; ClearMovement(); } return; }
            bool wasOnFoot = movementLastOnFoot, wasOutside = movementLastOutside;
            try { bool scaled = MovementShouldScale(movementCharacter); if (movementLastOnFoot && (scaled != movementScaled || !wasOnFoot || wasOutside != movementLastOutside)) RefreshMovement(); }
            catch (Exception exception) { FailMovement(); UnityEngine.Debug.LogWarning("Lanrenix: schnelle Bewegung gesperrt: " + exception.GetType().Name); }
        }
    }
}
