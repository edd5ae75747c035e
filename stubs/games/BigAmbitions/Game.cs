// Stand-in for Big Ambitions' own game types in the global namespace: plain, only the members part 023
// names (some only by name, for its IL hashes and patches). Methods change the fields they name;
// nothing here passes the part's identity checks.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class GameVariables
{
    public bool disableVehicleFuel;
    public bool disableVehicleDamage;
}

public class VehicleInstance
{
    public string id;
    public float fuel;
    public float damage;
    public List<object> deformations;
}

public class GameInstance
{
    public float Money, Energy, Hunger, Happiness;
    public int Day, Hour, Minute;
    public bool CityInitialized;
    public GameVariables gameVariables;
    public string ActiveVehicleId;
    public List<VehicleInstance> VehicleInstances;
    public List<Entities.EmployeeInstance> EmployeeInstances;
    public List<Entities.EmployeeInstance> CandidateEmployeeInstances;
}

public static class SaveGameManager
{
    public static GameInstance Current { get; set; }

    public static bool SavingGameInProgress;

    public static void MarkChange() { }
}

public class GameManager : MonoBehaviour
{
    public static bool isCitySceneBeingUnloaded;
    public PlayerController playerController;
    public CarController selectedVehicle;

    public void Command_ChangeMoney(float amount) { ChangeMoney(amount); }

    public void ChangeMoney(float amount) { SaveGameManager.Current.Money += amount; ReduceTransactionQueue(); }

    public void ReduceTransactionQueue() { }

    public void RunMainGameTick(float deltaTimeWithMultiplier) { }

    public static bool IsAnyMiniGameActive() { return false; }
}

public class PlayerController : MonoBehaviour
{
    public ThirdPersonCharacter Character;
    public bool awaitingRepositioning;

    public void HandleWasdNavigation() { }
}

public class ThirdPersonCharacter : MonoBehaviour
{
    public enum WalkingSpeed { Walk, Run, Special }

    public bool isPlayer;
    public WalkingSpeed walkingSpeed;
    public NavMeshAgent navmeshAgent;
    public float walkSpeed, runSpeed, specialSpeed;

    public float GetSpeed(WalkingSpeed speed) { return speed == WalkingSpeed.Walk ? walkSpeed : speed == WalkingSpeed.Run ? runSpeed : specialSpeed; }

    public void SetWalkingSpeed(WalkingSpeed speed) { walkingSpeed = speed; if (navmeshAgent != null) navmeshAgent.speed = GetSpeed(speed); }
}

public class VehicleController : MonoBehaviour
{
    public void Repair() { }
}

public class CarController : MonoBehaviour
{
    public VehicleInstance vehicleInstance;
    public NWH.VehiclePhysics2.Modules.Fuel.FuelModule fuelModule;
    public NWH.VehiclePhysics2.Damage.DamageHandler damageHandler;
    public bool controlledByPlayer;
    public float condition;

    public float GetCurrentFuel() { return vehicleInstance.fuel; }

    public void SetFuel(float fuel) { vehicleInstance.fuel = fuel; }

    public float GetCurrentCondition() { return condition; }

    public void Repair() { condition = 0f; vehicleInstance.damage = 0f; vehicleInstance.deformations?.Clear(); }

    public void OnVehicleCollision() { }
}

public class GameSpeedController : MonoBehaviour
{
    public bool Paused { get; set; }
}

public static class CasinoBoatManager
{
    public static bool IsOnCasinoBoat { get; set; }
}

public static class BuildingManager
{
    public static bool IsInitialized;

    public static bool IsInsideBuilding { get; set; }
}
