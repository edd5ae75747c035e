/*
 * Runs a set of in-game actions (money, player needs, employee satisfaction, refuel and repair,
 * vehicle fuel and damage protection, time scaling, faster walking) only where the game's own code
 * still hashes to known values. Initialize fingerprints each target method's IL, whole assembly
 * files and field layouts, then adds a capability id to ready and installs Harmony patches one
 * feature at a time, so one failed check does not block the others. The static patch methods reach
 * the instance through live and act only while the matching id sits in active, the call is on the
 * main thread and Mode reports single player. A feature that errors at runtime goes into failed
 * and drops out of the advertised capabilities. Stop, OnDisable and OnDestroy return every factor
 * to neutral, and OnDestroy also removes this instance's patches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using BigAmbitions.ModsInternal;
using GarvaRel.Access;
using HarmonyLib;
using UnityEngine;

namespace GarvaRel.Modules.Big
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Owner id for every patch installed here; the movement and damage checks compare patch
        /// owners against it to tell this instance's patches from foreign ones.
        /// </summary>
        private const string HarmonyId = "lanrenix.bigambitions.singleplayer";
        /// <summary>
        /// Broad lookup flags used by Method and Field, covering both static and instance members
        /// of any visibility.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// The static Harmony patch methods have no Plugin argument and read the running instance
        /// from here; it is set before any patch is installed and cleared in OnDestroy only by the
        /// instance that owns it.
        /// </summary>
        private static Plugin live;
        /// <summary>
        /// Monotonic time source for the protection lease; ElapsedMilliseconds minus lastCommand
        /// gives the milliseconds since the last command.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private EngineBridge bridge;
        private Harmony harmony;
        private string modId;
        /// <summary>
        /// Starts far in the past, so the first lease check sees a large gap: at clock 500 ms the
        /// difference is 500 - (-10000) = 10500 ms. Stop resets it to this value.
        /// </summary>
        private long lastCommand = -10000;
        /// <summary>
        /// Capability ids whose fingerprints matched and whose patches installed during Initialize.
        /// </summary>
        private readonly HashSet<string> ready = new HashSet<string>();
        /// <summary>
        /// Ids disabled after a runtime error; Snapshot reports ready minus failed, so an id in
        /// here disappears from the capabilities without leaving ready.
        /// </summary>
        private readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Ids the user has switched on; the patch prefixes and postfixes act only while their id
        /// is present.
        /// </summary>
        private readonly HashSet<string> active = new HashSet<string>();
        private GameInstance current;
        private GameManager manager;
        private PlayerController player;
        /// <summary>
        /// Cached reflection handle for the car's damage handler; Initialize checks its type and
        /// that it is an instance field before the damage factor is offered.
        /// </summary>
        private static readonly FieldInfo DamageHandlerField = typeof(CarController).GetField("damageHandler", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        /// <summary>
        /// The car, its save-data instance and its id captured by BindProtection; ProtectionExact
        /// requires all three to still agree with the live game before any vehicle patch acts.
        /// </summary>
        private CarController protectedVehicle;
        private VehicleInstance protectedInstance;
        private string protectedId;
        /// <summary>
        /// A factor of exactly 1 counts as off: the patches skip their work, and Snapshot leaves
        /// the factor ids out of Active.
        /// </summary>
        private float fuelFactor = 1f;
        private float damageFactor = 1f;
        private float timeFactor = 1f;
        private ThirdPersonCharacter movementCharacter;
        private bool movementScaled;
        private bool movementLastOnFoot;
        private bool movementLastOutside;
        private bool movementRestorePending;
        /// <summary>
        /// NaN means no native walking speed has been recorded; RefreshMovement and ClearMovement
        /// reset it to NaN before SetWalkingSpeed and treat a value that is still non-finite
        /// afterwards as a failure.
        /// </summary>
        private float movementNativeSpeed = float.NaN;
        private float nextMovementRestore;
        /// <summary>
        /// Managed thread id captured in Initialize; every game-state action compares against it
        /// and refuses to run on any other thread.
        /// </summary>
        private int mainThread;
        private float nextDiscovery;
        private float nextNeeds;
        private MethodInfo energy, hunger, happiness;

        /// <summary>
        /// State Harmony carries from FilterDamage to RestoreDamage for one collision call; Applied
        /// stays false unless the prefix actually changed the game flag.
        /// </summary>
        private struct DamageState
        {
            public bool Applied;
            public bool Previous;
            /// <summary>
            /// The game instance whose flag was set, so the restore writes back to that same
            /// instance even if current has since changed.
            /// </summary>
            public GameInstance Game;
        }

        /// <summary>
        /// State Harmony carries from FilterFuel to RestoreFuel for one fuel update; each Applied
        /// flag records which change the finalizer must undo.
        /// </summary>
        private struct FuelState
        {
            public bool NoFuelApplied;
            public bool PreviousUseFuel;
            public bool FactorApplied;
            public float PreviousFactor;
        }

        /// <summary>
        /// Returns null when no member matches; Match then treats null as a mismatch.
        /// </summary>
        private static MethodInfo Method(Type type, string name) { return type.GetMethod(name, Flags); }
        /// <summary>
        /// Compares the SHA-256 of a method's IL bytes with an expected uppercase hex string;
        /// BitConverter.ToString gives dash-separated uppercase pairs, so the dashes are removed
        /// first. A null method, a missing body or any reflection error yields false.
        /// </summary>
        private static bool Match(MethodInfo method, string expected)
        {
            try { using (SHA256 sha = SHA256.Create()) return method != null && BitConverter.ToString(sha.ComputeHash(method.GetMethodBody().GetILAsByteArray())).Replace("-", "") == expected; }
            catch { return false; }
        }
        /// <summary>
        /// Hashes the entire assembly file on disk rather than one method, so any change anywhere
        /// in that file fails the check; an unreadable location also yields false.
        /// </summary>
        private static bool MatchAssembly(Type type, string expected)
        {
            try { using (FileStream stream = File.OpenRead(type.Assembly.Location)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == expected; }
            catch { return false; }
        }
        /// <summary>
        /// True only if the field exists with exactly the given type and the given static or
        /// instance kind; a subtype or a static field with a matching name does not pass.
        /// </summary>
        private static bool Field(Type type, string name, Type fieldType, bool isStatic = false) { FieldInfo field = type.GetField(name, Flags); return field != null && field.FieldType == fieldType && field.IsStatic == isStatic; }

        /// <summary>
        /// Must run once on the main thread before the bridge exists, because the captured thread
        /// id guards every later action. It runs one gate per feature, and each gate can only add
        /// ids to ready.
        /// </summary>
        public void Initialize(string ownModId)
        {
            modId = ownModId;
            mainThread = Thread.CurrentThread.ManagedThreadId;
            // Save-manager fingerprint that every capability writing to game state requires, since
            // those actions call SaveGameManager.Current and MarkChange.
            bool saveBase = Match(Method(typeof(SaveGameManager), "get_Current"), "12A9161981A6F4F436F9B511A8560FB4DCA423DF2AF06CED20D0FCCA27BDC894") && Match(Method(typeof(SaveGameManager), "MarkChange"), "6C476646536580901D6E3C88101B88CCE3E6E4372D4A859DD413BE7BB5D392D9");
            if (saveBase && Match(typeof(GameManager).GetMethod("Command_ChangeMoney", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(float) }, null), "24CA7489EC4DD7CFCD314AC049479EAA47D0696D58D280407753A7E4A10E8F46")
                && Match(Method(typeof(GameManager), "ChangeMoney"), "2C9453EDE99578B8AE81585E97883FA317CC693C66C809630FA39D1EAA2E1408") && Match(Method(typeof(GameManager), "ReduceTransactionQueue"), "676C0AAEE8A1F6E7333563B04D589B3562B750543D03A77ED0ACF24C0901E62A"))
                ready.Add("money");
            // These three handles are kept as fields and hashed below; fill-energy and
            // fill-satiety also require the expression helper to match, while fill-happiness needs
            // only the save base and its own setter.
            energy = Method(typeof(Helpers.EnergyHelper), "SetCurrentEnergy");
            hunger = Method(typeof(Helpers.EnergyHelper), "SetCurrentHunger");
            happiness = Method(typeof(Helpers.HappinessHelper), "set_Happiness");
            bool comfort = Match(Method(typeof(Helpers.EnergyHelper), "ShowPlayerExpression"), "53F575E7F5D875B025A85F9DB4BC87972B309253A2EC99FCBEAD1F448269D361");
            if (saveBase && comfort && Match(energy, "C168B7E94C33C35EAB8C46ACC569ABC408A23C51483AAEEAACF74BB7BDB49E73") && Match(Method(typeof(Helpers.EnergyHelper), "ShowEnergyEmojis"), "A8A1FF84839BC94CDCF64D0871F8267E5116069594CEBB618412BCE83FE34222")) ready.Add("fill-energy");
            if (saveBase && comfort && Match(hunger, "0580958B7C8B2F3B59231E66E1501A8D76E6CC18B7F77D09651AA7AE4E129F17") && Match(Method(typeof(Helpers.EnergyHelper), "ShowHungerEmojis"), "339508E1B5378ACBCAFBBE65612D0B8528E8DCB8DE44849B89A8DB828937A0A8")) ready.Add("fill-satiety");
            if (saveBase && Match(happiness, "031AA52C2F61DB45C9A4DD26D1153A377C7012DB3627B09F15795EE180EAFCC4")) ready.Add("fill-happiness");
            if (saveBase && MatchAssembly(typeof(Entities.EmployeeInstance), "9427561B81AAAB2ADA09C22A3C98DD9A4017A65225B389513885BF336852E911")
                && Match(Method(typeof(UI.Smartphone.Apps.MyEmployees.MyEmployees), "get_SelectedEmployeeInstance"), "B3A3D7CC7B45B9E8D17AD3A9975A45D182A3683BB9304D83AEB795E944B5CE14")
                && Match(Method(typeof(UI.Smartphone.Apps.MyEmployees.MyEmployees), "get_CurrentTab"), "15708A5C372FBB823C647DF670466D4B0278C19A74E555C1D7CEFE303D39F5BD")
                && Match(Method(typeof(UI.Smartphone.Apps.MyEmployees.MyEmployees), "UpdateCurrentEmployeeBox"), "B2FAF6E36B51C7EF57438B16C007C2B032282C36A87FFEEB805FEB6FFE09BCAF")
                && Match(Method(typeof(UI.Smartphone.Apps.MyEmployees.MyEmployees), "ShowEmployee"), "3613A3D6A9B3C94D05119A72D2B164361BCD9D8794FC8CD4555596F81EF7A3FA")
                && Match(Method(typeof(UI.Smartphone.Apps.MyEmployees.MyEmployees), "ReorderCurrentScroller"), "32FA3C7C9B252B7B68EA824266166B1BFD2B7CD5C6409552E930A217015F8405")
                && Match(Method(typeof(UI.Smartphone.Apps.MyEmployees.EmployeeScrollerController), "RefreshEmployeeModel"), "F0BA5A53247AD53329540769CFDAE5734B4F7601A3588602729DDE049EF7F1DE")
                && Match(typeof(Helpers.EmployeeHelper).GetMethod("GetEmployeeInstances", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null), "2960E439DED83531C0CA2A97079E315ABB8DC77781792A8A9D097F8B5D9949D0")
                && Match(Method(typeof(Entities.EmployeeInstance), "get_IsCandidate"), "D7867BAC553075B1BEAE92C73692071CF345DEADE8FCEFDC4682E425DC21320F")
                && Match(Method(typeof(Entities.EmployeeInstance), "UpdateSatisfaction"), "0E3007EF6E40C51EA50BF462BFEB94967F859349D6632B0EAE6684929AD606D1")
                && Match(Method(typeof(Helpers.DistributedWork<Entities.EmployeeInstance>), "get_HasPendingWork"), "34ACA6A4CCC3E6753DA695FF8DF09FFAA0C9952C4AA7C96EE20AAE51824F37AE")
                && Match(Method(typeof(UI.Smartphone.FullMenu), "get_IsOpen"), "209C31209F8C377E2256FC266EEDB58C83BDD1055929D1F9E20501466357D610")
                && Match(Method(typeof(GameSpeedController), "get_Paused"), "E9D3EF72CA5C5A555DCA1CB1BBDFAF315961B4E542CEDA8C9A3BF5B227C460AE")
                && Field(typeof(GameInstance), "EmployeeInstances", typeof(List<Entities.EmployeeInstance>), false) && Field(typeof(GameInstance), "CandidateEmployeeInstances", typeof(List<Entities.EmployeeInstance>), false)
                && Field(typeof(Entities.EmployeeInstance), "id", typeof(string), false) && Field(typeof(Entities.EmployeeInstance), "satisfaction", typeof(float), false) && Field(typeof(Entities.EmployeeInstance), "UpdateSatisfactionWork", typeof(Helpers.DistributedWork<Entities.EmployeeInstance>), true)
                && Field(typeof(Helpers.EmployeeHelper), "EmployeeInstancesDictionary", typeof(Dictionary<string, Entities.EmployeeInstance>), true) && Field(typeof(Helpers.EmployeeHelper), "IsInitialized", typeof(bool), true)
                && Field(typeof(UI.UIs), "fullMenu", typeof(UI.Smartphone.FullMenu), false) && Field(typeof(UI.UIs), "gameSpeed", typeof(GameSpeedController), false)
                && Field(typeof(UI.Smartphone.FullMenu), "myEmployees", typeof(UI.Smartphone.Apps.MyEmployees.MyEmployees), false) && Field(typeof(UI.Smartphone.Apps.MyEmployees.MyEmployees), "employeeScrollerController", typeof(UI.Smartphone.Apps.MyEmployees.EmployeeScrollerController), false))
                ready.Add("employee-satisfaction-set");
            // Shared precondition for refuel, repair and both vehicle protections. The fuel patch
            // itself does not require it.
            bool vehicleFrame = saveBase && Match(typeof(CarController).GetMethod("GetCurrentFuel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "FCFEA7C4089DD2BCC8AF4FE8192AF9242ED0AAFC8D980770B21DAFD05C25470D")
                && Match(typeof(CarController).GetMethod("SetFuel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(float) }, null), "989B4F58BF72B4CA6C5FB75C6A99A055BB251C27836C851F4DA5D3A18DE15536")
                && Match(typeof(CarController).GetMethod("GetCurrentCondition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "0BFE3D6C0B03BB0337C8B5591B1776F09CEEFF2EB939CB770B05BCC46047FA1A")
                && Match(typeof(CarController).GetMethod("Repair", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "D86B7733417FC803D9811A21E85D4ED65A0DE62D357BC2435BA488646E051FAC")
                && Match(typeof(VehicleController).GetMethod("Repair", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "19EF60AD56773832F20E952FE8413E1ED83BF9B629E25BC9981D4A5C2BE0434B");
            // Vehicle actions share the vehicleFrame gate, so the ids in VehicleIds become ready
            // together.
            if (vehicleFrame) foreach (string id in BigRules.VehicleIds) ready.Add(id);
            // A toggle becomes ready only when its fill action is ready; for example a toggle
            // whose Family is "energy" needs "fill-energy" in ready.
            foreach (string id in BigRules.ToggleIds) if (ready.Contains("fill-" + BigRules.Family(id))) ready.Add(id);
            // Set before any patch is installed, so a patched game method that runs during or
            // right after patching already finds this instance.
            live = this;
            harmony = new Harmony(HarmonyId);
            // The fuel patch needs only its own fingerprint; the fuel factor additionally needs
            // vehicleFrame, both assembly hashes and the three field layouts, so no-vehicle-fuel
            // can be ready while vehicle-fuel-factor is not.
            try
            {
                MethodInfo t = typeof(NWH.VehiclePhysics2.Modules.Fuel.FuelModule).GetMethod("VC_FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (Match(t, "05D1933DB5B5600DE7705339C82B025714ABE249D4AAE9A87DF9B5F10F1831F2"))
                {
                    // The prefix changes the fuel module and the finalizer undoes it; a finalizer
                    // runs even when the original method throws, so the module is never left in
                    // its changed state.
                    harmony.Patch(t, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FilterFuel", BindingFlags.Static | BindingFlags.NonPublic)), postfix: null, finalizer: new HarmonyMethod(typeof(Plugin).GetMethod("RestoreFuel", BindingFlags.Static | BindingFlags.NonPublic)));
                    ready.Add("no-vehicle-fuel");
                    if (vehicleFrame && MatchAssembly(typeof(CarController), "9427561B81AAAB2ADA09C22A3C98DD9A4017A65225B389513885BF336852E911") && MatchAssembly(typeof(NWH.VehiclePhysics2.Modules.Fuel.FuelModule), "7D43E9D42D2F464674CFF045BCB048C48E0F87AEC0A987BAA34122AC6E3415D1")
                        && Field(typeof(CarController), "fuelModule", typeof(NWH.VehiclePhysics2.Modules.Fuel.FuelModule), false) && Field(typeof(NWH.VehiclePhysics2.Modules.Fuel.FuelModule), "consumptionMultiplier", typeof(float), false) && Field(typeof(NWH.VehiclePhysics2.Modules.Fuel.FuelModule), "useFuel", typeof(bool), false)
                        && Field(typeof(GameVariables), "disableVehicleFuel", typeof(bool), false)) ready.Add("vehicle-fuel-factor");
                }
            }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("Lanrenix: Kraftstoffschutz nicht bereit: " + exception.GetType().Name); }
            // The collision toggle is patched only when vehicleFrame holds and the collision
            // method's IL matches.
            try
            {
                MethodInfo damage = typeof(CarController).GetMethod("OnVehicleCollision", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (vehicleFrame && Match(damage, "7631AF345E5CCF5DB60F68C6D127AE5FF70047785D80BA8E04F591C45C884E0D"))
                {
                    harmony.Patch(damage, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FilterDamage", BindingFlags.Static | BindingFlags.NonPublic)), postfix: null, finalizer: new HarmonyMethod(typeof(Plugin).GetMethod("RestoreDamage", BindingFlags.Static | BindingFlags.NonPublic)));
                    ready.Add("no-vehicle-damage");
                }
            }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("Lanrenix: Fahrzeugschutz nicht bereit: " + exception.GetType().Name); }
            // Declared outside the try so the catch can unpatch the transpiler if it was installed
            // before a later check threw.
            MethodInfo impact = null;
            try
            {
                impact = typeof(NWH.VehiclePhysics2.Damage.DamageHandler).GetMethod("Enqueue", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(Collision), typeof(float) }, null);
                if (vehicleFrame && MatchAssembly(typeof(CarController), "9427561B81AAAB2ADA09C22A3C98DD9A4017A65225B389513885BF336852E911") && MatchAssembly(typeof(NWH.VehiclePhysics2.Damage.DamageHandler), "7D43E9D42D2F464674CFF045BCB048C48E0F87AEC0A987BAA34122AC6E3415D1")
                    && Match(impact, "40BF37E2D4A757C57BDA7B35DF37F9E6843DE0AB28744440BF99F64CBFF802E6")
                    && Match(typeof(CarController).GetMethod("OnVehicleCollision", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "7631AF345E5CCF5DB60F68C6D127AE5FF70047785D80BA8E04F591C45C884E0D")
                    && DamageHandlerField != null && DamageHandlerField.FieldType == typeof(NWH.VehiclePhysics2.Damage.DamageHandler) && !DamageHandlerField.IsStatic
                    && Field(typeof(NWH.VehiclePhysics2.Damage.DamageHandler), "damageIntensity", typeof(float), false) && Field(typeof(NWH.VehiclePhysics2.Damage.DamageHandler), "visualOnly", typeof(bool), false)
                    && Field(typeof(GameVariables), "disableVehicleDamage", typeof(bool), false))
                {
                    // Refuses to share the damage method with any other patch of any kind, because
                    // the transpiler rewrites its IL and relies on the fingerprint above.
                    HarmonyLib.Patches existing = Harmony.GetPatchInfo(impact);
                    if (existing != null && (existing.Prefixes.Count != 0 || existing.Postfixes.Count != 0 || existing.Transpilers.Count != 0 || existing.Finalizers.Count != 0)) throw new InvalidOperationException("Fremder Kollisionspatch vorhanden.");
                    harmony.Patch(impact, transpiler: new HarmonyMethod(typeof(Plugin).GetMethod("ScaleDamageTranspiler", BindingFlags.Static | BindingFlags.NonPublic)));
                    // After patching, exactly one transpiler owned by this HarmonyId must be
                    // registered; anything else throws and the catch removes this instance's
                    // transpiler.
                    HarmonyLib.Patches ownDamage = Harmony.GetPatchInfo(impact);
                    if (ownDamage == null || ownDamage.Transpilers.Count(patch => patch.owner == HarmonyId) != 1) throw new InvalidOperationException("Kollisions-Transpiler nicht eindeutig registriert.");
                    ready.Add("vehicle-damage-factor");
                }
            }
            catch (Exception exception) { try { if (impact != null) harmony.Unpatch(impact, HarmonyPatchType.Transpiler, HarmonyId); } catch { } UnityEngine.Debug.LogWarning("Lanrenix: Fahrzeugschadenfaktor nicht bereit: " + exception.GetType().Name); }
            // The time tick is patched only when the tick, the mini-game check and the casino-boat
            // check all match, because FilterTime calls the latter two on every tick.
            try
            {
                MethodInfo timeTick = typeof(GameManager).GetMethod("RunMainGameTick", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(float) }, null);
                MethodInfo miniGames = typeof(GameManager).GetMethod("IsAnyMiniGameActive", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                MethodInfo casinoBoat = typeof(CasinoBoatManager).GetMethod("get_IsOnCasinoBoat", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (Match(timeTick, "83C8134EBFBC353762C362FBBA5ED669D7677ED6C728B512B1CF3B9A76395548") && Match(miniGames, "840E1258247E380CFBB3DFB04DE59141D84B7F6EEC41887F7EB3FEF4B9BA89E4") && Match(casinoBoat, "782EE664E8D17848BBE57AEE637503A9205D0A117C9717157219870583EE162E"))
                {
                    harmony.Patch(timeTick, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FilterTime", BindingFlags.Static | BindingFlags.NonPublic)));
                    ready.Add("time-factor");
                }
            }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("Lanrenix: Zeitfaktor nicht bereit: " + exception.GetType().Name); }
            // Walking speed needs the save base, the whole-assembly hash, four method hashes and
            // five field layouts; the postfix on GetSpeed is the only patch this feature installs.
            try
            {
                MethodInfo speed = typeof(ThirdPersonCharacter).GetMethod("GetSpeed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(ThirdPersonCharacter.WalkingSpeed) }, null);
                MethodInfo set = typeof(ThirdPersonCharacter).GetMethod("SetWalkingSpeed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(ThirdPersonCharacter.WalkingSpeed) }, null);
                if (saveBase && MatchAssembly(typeof(ThirdPersonCharacter), "9427561B81AAAB2ADA09C22A3C98DD9A4017A65225B389513885BF336852E911")
                    && Match(speed, "D0F1195B565FD58B2414063B36C6DC8704E68B67E2B1B09D73C24AA877F02F6D")
                    && Match(set, "52D98478E01546F2A01752972E163B794213E3853414351FA1B581B45DD73BCC")
                    && Match(Method(typeof(PlayerController), "HandleWasdNavigation"), "0951C883BC00B898DE2000CC521B842163A1DFF67081B954A70D923DF730D8E2")
                    && Match(Method(typeof(BuildingManager), "get_IsInsideBuilding"), "B480983B9BE4F1D35B0BD3205CF8CF64D492345EA551AB25302F760BD3C14AB7")
                    && Field(typeof(ThirdPersonCharacter), "isPlayer", typeof(bool), false) && Field(typeof(ThirdPersonCharacter), "walkingSpeed", typeof(ThirdPersonCharacter.WalkingSpeed), false) && Field(typeof(ThirdPersonCharacter), "navmeshAgent", typeof(UnityEngine.AI.NavMeshAgent), false)
                    && Field(typeof(PlayerController), "Character", typeof(ThirdPersonCharacter), false) && Field(typeof(GameManager), "playerController", typeof(PlayerController), false))
                {
                    // Any existing patch on GetSpeed aborts the feature before patching; after
                    // patching, MovementPatchExact must see exactly one postfix owned here.
                    var existing = Harmony.GetPatchInfo(speed);
                    if (existing != null && (existing.Prefixes.Count != 0 || existing.Postfixes.Count != 0 || existing.Transpilers.Count != 0 || existing.Finalizers.Count != 0)) throw new InvalidOperationException("Fremder Bewegungs-Patch vorhanden.");
                    harmony.Patch(speed, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("ScaleMovement", BindingFlags.Static | BindingFlags.NonPublic)));
                    if (!MovementPatchExact()) throw new InvalidOperationException("Bewegungs-Patch nicht eindeutig registriert.");
                    foreach (string id in BigRules.MovementIds) ready.Add(id);
                }
            }
            catch (Exception exception) { try { harmony.Unpatch(typeof(ThirdPersonCharacter).GetMethod("GetSpeed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static), HarmonyPatchType.Postfix, HarmonyId); } catch { } UnityEngine.Debug.LogWarning("Lanrenix: schnelle Bewegung nicht bereit: " + exception.GetType().Name); }
            // Created after every check and patch attempt, so ready already holds its full
            // starting set when the bridge receives Execute, Stop and Mode.
            bridge = new EngineBridge("bigambitions", Execute, Stop, Mode, null);
        }

        /// <summary>
        /// Loading while the save, city or scene is in transition; Unknown while the player or
        /// manager is missing, inactive, mismatched, dead or waiting to be repositioned, or while
        /// anything but this single mod is active; SinglePlayer only when every check passes.
        /// </summary>
        private PlayMode Mode()
        {
            if (current == null || current != SaveGameManager.Current || !current.CityInitialized || UI.Load.LoadScene.isLoading || GameManager.isCitySceneBeingUnloaded) return PlayMode.Loading;
            if (manager == null || player == null || !player.isActiveAndEnabled || !manager.isActiveAndEnabled || manager.playerController != player || player.awaitingRepositioning || Helpers.FuneralHelper.PlayerDead) return PlayMode.Unknown;
            List<ValueTuple<string, string>> mods = ModLifecycleLoader.GetActiveMods();
            // Accepts exactly one active mod whose id equals modId, and rejects any loaded
            // assembly whose name begins with either of the two listed mod-loader prefixes,
            // compared without case.
            if (mods.Count != 1 || mods[0].Item1 != modId || AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase) || a.GetName().Name.StartsWith("MelonLoader", StringComparison.OrdinalIgnoreCase))) return PlayMode.Unknown;
            return PlayMode.SinglePlayer;
        }

        /// <summary>
        /// Builds the reply for every command, reading the values straight from current.
        /// </summary>
        private Reply Snapshot()
        {
            Reply result = new Reply
            {
                Version = "gebaut für Steam 25482473 · native ModAPI · experimentell 0.5.6",
                Capabilities = ready.Except(failed).ToArray(),
                Active = active.Where(x => !(movementRestorePending && BigRules.MovementIds.Contains(x)) && !(x == "vehicle-fuel-factor" && fuelFactor == 1f) && !(x == "vehicle-damage-factor" && damageFactor == 1f)).Concat(timeFactor != 1f ? new[] { "time-factor" } : Array.Empty<string>()).ToArray(),
                Values = new Dictionary<string, double>
                {
                    ["money"] = current.Money,
                    ["fill-energy"] = current.Energy,
                    ["fill-satiety"] = current.Hunger,
                    ["fill-happiness"] = current.Happiness,
                    ["time-factor"] = timeFactor,
                    ["vehicle-fuel-factor"] = fuelFactor,
                    ["vehicle-damage-factor"] = damageFactor,
                    ["day"] = current.Day,
                    ["hour"] = current.Hour,
                    ["minute"] = current.Minute
                }
            };
            // Reading the selected employee can throw whenever the employee screen is not in a
            // valid state; the catch simply leaves the value out of this reply.
            if (ready.Contains("employee-satisfaction-set") && !failed.Contains("employee-satisfaction-set"))
                try { result.Values["employee-satisfaction-set"] = SelectedOwnEmployee().satisfaction; } catch { }
            return result;
        }

        /// <summary>
        /// Resolves the employee selected in the phone's employee app and throws unless BigRules
        /// accepts that selection. The counts passed in let it require that the object and its id
        /// each occur the expected number of times in the own and candidate lists.
        /// </summary>
        private Entities.EmployeeInstance SelectedOwnEmployee()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread || Mode() != PlayMode.SinglePlayer) throw new InvalidOperationException("Mitarbeiteraktion nur im aktuellen Einzelspieler-Stadtthread erlaubt.");
            UI.UIs ui = UI.UIs.Instance; UI.Smartphone.FullMenu menu = ui?.fullMenu; UI.Smartphone.Apps.MyEmployees.MyEmployees my = menu?.myEmployees;
            Entities.EmployeeInstance selected = my?.SelectedEmployeeInstance; var own = current?.EmployeeInstances; var candidates = current?.CandidateEmployeeInstances;
            if (selected == null || own == null || candidates == null) throw new InvalidOperationException("Im Mitarbeiter-Reiter einen eigenen Angestellten auswählen.");
            // Registered only if the id is non-blank, the helper is initialized and its dictionary
            // maps the id to this exact object, not just to an equal id.
            string id = selected.id; bool registered = !string.IsNullOrWhiteSpace(id) && Helpers.EmployeeHelper.IsInitialized && Helpers.EmployeeHelper.EmployeeInstancesDictionary.TryGetValue(id, out var listed) && listed == selected;
            BigRules.DemandEmployeeSelection(id, own.Count(e => e == selected), own.Count(e => e != null && e.id == id), candidates.Count(e => e == selected), candidates.Count(e => e != null && e.id == id), selected.IsCandidate, registered, own == Helpers.EmployeeHelper.GetEmployeeInstances(), my.isActiveAndEnabled && my.gameObject.activeInHierarchy && my.CurrentTab == "Employees" && my.employeeScrollerController != null && my.employeeScrollerController.isActiveAndEnabled, UI.Smartphone.FullMenu.IsOpen && menu.isActiveAndEnabled, ui.gameSpeed != null && ui.gameSpeed.Paused, Entities.EmployeeInstance.UpdateSatisfactionWork == null || Entities.EmployeeInstance.UpdateSatisfactionWork.HasPendingWork);
            BigRules.Need(selected.satisfaction);
            return selected;
        }

        /// <summary>
        /// Only the "change" request type is accepted. The target is computed from the current
        /// satisfaction, so an operation that yields the same value returns a snapshot without
        /// writing or marking the save.
        /// </summary>
        private Reply SetSelectedEmployeeSatisfaction(Request request)
        {
            if (request.Type != "change") throw new ArgumentException("Unbekannte Mitarbeiteraktion.");
            Entities.EmployeeInstance employee = SelectedOwnEmployee(); float target = BigRules.EmployeeSatisfactionTarget(request.Operation, request.Amount, employee.satisfaction), original = employee.satisfaction;
            if (original == target) { Reply unchanged = Snapshot(); unchanged.Result = original; return unchanged; }
            // The checks run in this order: save not in progress, then the selection and value
            // re-read and compared with the originals, then the save checked again immediately
            // before the write.
            BigRules.DemandWritable(SaveGameManager.SavingGameInProgress);
            if (employee != SelectedOwnEmployee() || employee.satisfaction != original) throw new InvalidOperationException("Mitarbeiterauswahl oder Zufriedenheit hat sich geändert; keine Aktion ausgeführt.");
            BigRules.DemandWritable(SaveGameManager.SavingGameInProgress);
            try
            {
                employee.satisfaction = target;
                // Read back after the write; a mismatch counts as failure like any other
                // exception.
                if (employee.satisfaction != target) throw new InvalidOperationException("Zufriedenheit nicht bestätigt.");
                SaveGameManager.MarkChange(); UI.Smartphone.Apps.MyEmployees.MyEmployees my = UI.UIs.Instance.fullMenu.myEmployees;
                // Refreshes the model, the visible cells, the order and the detail box so the
                // phone UI shows the new value.
                my.employeeScrollerController.RefreshEmployeeModel(employee); my.employeeScrollerController.scroller.RefreshActiveCellViews(); my.ReorderCurrentScroller(); my.UpdateCurrentEmployeeBox();
                Reply reply = Snapshot(); reply.Result = employee.satisfaction; return reply;
            }
            catch (Exception exception) { failed.Add("employee-satisfaction-set"); throw new InvalidOperationException("Nur diese Funktion gesperrt; Mitarbeiteraktion nicht automatisch wiederholen. " + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// Finds the player's active vehicle by id in both the save data and the scene. For
        /// example, two CarControllers sharing the id give vehicles.Length 2 and result null;
        /// BigRules.DemandVehicleIdentity receives the counts and flags and decides whether to
        /// throw.
        /// </summary>
        private CarController ActiveVehicle()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread || Mode() != PlayMode.SinglePlayer) throw new InvalidOperationException("Fahrzeugaktion ist nur im aktuellen Einzelspieler-Stadtthread erlaubt.");
            string activeId = current.ActiveVehicleId;
            VehicleInstance[] instances = current.VehicleInstances == null ? Array.Empty<VehicleInstance>() : current.VehicleInstances.Where(v => v != null && v.id == activeId).ToArray();
            CarController[] vehicles = UnityEngine.Object.FindObjectsOfType<CarController>().Where(c => c != null && c.vehicleInstance != null && c.vehicleInstance.id == activeId).ToArray();
            CarController result = vehicles.Length == 1 ? vehicles[0] : null;
            VehicleInstance activeInstance = instances.Length == 1 ? instances[0] : null;
            BigRules.DemandVehicleIdentity(activeId, result?.vehicleInstance?.id, instances.Length, vehicles.Length, result != null && result.vehicleInstance == activeInstance, result != null && result.controlledByPlayer, result != null && result.isActiveAndEnabled);
            return result;
        }

        /// <summary>
        /// Confirms the car still matches the bound car, instance and id, that it is
        /// player-controlled and enabled, and that the save lists the id exactly once alongside the
        /// same instance object. Any exception counts as no match.
        /// </summary>
        private bool ProtectionExact(CarController car)
        {
            try
            {
                if (Thread.CurrentThread.ManagedThreadId != mainThread || car == null || car != protectedVehicle || protectedInstance == null || string.IsNullOrWhiteSpace(protectedId) || Mode() != PlayMode.SinglePlayer || !car.controlledByPlayer || !car.isActiveAndEnabled
                    || car.vehicleInstance != protectedInstance || car.vehicleInstance.id != protectedId || current.ActiveVehicleId != protectedId || current.VehicleInstances == null)
                    return false;
                return current.VehicleInstances.Count(v => v != null && v.id == protectedId) == 1 && current.VehicleInstances.Any(v => v == protectedInstance);
            }
            catch { return false; }
        }

        /// <summary>
        /// Switching to another car first clears every protection and both factors, so settings
        /// never move from one car to another.
        /// </summary>
        private void BindProtection(CarController car)
        {
            if (protectedVehicle != null && protectedVehicle != car) ClearProtection();
            protectedVehicle = car; protectedInstance = car.vehicleInstance; protectedId = car.vehicleInstance.id;
        }

        /// <summary>
        /// Removes every vehicle-protection id and returns both factors to 1 before dropping the
        /// binding.
        /// </summary>
        private void ClearProtection()
        {
            foreach (string id in BigRules.ProtectionIds) active.Remove(id);
            active.Remove("vehicle-fuel-factor"); fuelFactor = 1f;
            active.Remove("vehicle-damage-factor"); damageFactor = 1f;
            protectedVehicle = null; protectedInstance = null; protectedId = null;
        }

        /// <summary>
        /// True only when the car's damage handler is enabled, not visual-only, has a finite
        /// positive intensity, and the game's vehicle-damage switch is off.
        /// </summary>
        private bool NativeDamageAvailable(CarController car)
        {
            try { var handler = car == null || DamageHandlerField == null ? null : DamageHandlerField.GetValue(car) as NWH.VehiclePhysics2.Damage.DamageHandler; return handler != null && handler.isActiveAndEnabled && !handler.visualOnly && BigRules.Finite(handler.damageIntensity) && handler.damageIntensity > 0f && current?.gameVariables != null && !current.gameVariables.disableVehicleDamage; }
            catch { return false; }
        }

        /// <summary>
        /// All three must hold: the id is switched on, BigRules.ProtectionLease accepts the
        /// milliseconds since the last command, and the bound car still passes ProtectionExact.
        /// </summary>
        private bool Protects(string id, CarController car) { return active.Contains(id) && BigRules.ProtectionLease(true, clock.ElapsedMilliseconds - lastCommand) && ProtectionExact(car); }

        /// <summary>
        /// Prefix on the fuel update. Turning fuel off takes priority; only when that toggle does
        /// not apply is the consumption factor tried, and id tracks which of the two an exception
        /// should disable.
        /// </summary>
        private static void FilterFuel(NWH.VehiclePhysics2.Modules.Fuel.FuelModule __instance, ref FuelState __state)
        {
            __state = default(FuelState); Plugin game = live; string id = "no-vehicle-fuel";
            try
            {
                CarController car = game?.protectedVehicle;
                // Acts only on the bound car's own fuel module; other vehicles' updates pass
                // through unchanged.
                if (game == null || car == null || car.fuelModule != __instance) return;
                // If fuel use is already off there is nothing to undo, so __state stays default
                // and the finalizer does nothing.
                if (game.Protects("no-vehicle-fuel", car)) { if (!__instance.useFuel) return; __state = new FuelState { NoFuelApplied = true, PreviousUseFuel = __instance.useFuel }; __instance.useFuel = false; return; }
                id = "vehicle-fuel-factor";
                if (!game.Protects(id, car) || SaveGameManager.SavingGameInProgress) return;
                // When the game has fuel disabled or the module does not use fuel, the factor is
                // dropped instead of applied.
                if (game.current?.gameVariables == null || game.current.gameVariables.disableVehicleFuel || !__instance.useFuel) { game.ClearFuelFactor(); return; }
                float scaled = BigRules.ScaledFuelConsumption(__instance.consumptionMultiplier, game.fuelFactor);
                // The old multiplier is stored before it is replaced, so RestoreFuel can put it
                // back after this one update.
                __state = new FuelState { FactorApplied = true, PreviousFactor = __instance.consumptionMultiplier };
                __instance.consumptionMultiplier = scaled;
            }
            catch { game?.FailProtection(id); }
        }
        /// <summary>
        /// Finalizer: undoes only what FilterFuel recorded. Returning __exception passes on the
        /// original method's error unchanged; a restore error is returned only when the original
        /// did not throw.
        /// </summary>
        private static Exception RestoreFuel(NWH.VehiclePhysics2.Modules.Fuel.FuelModule __instance, FuelState __state, Exception __exception)
        {
            try { if (__state.FactorApplied) __instance.consumptionMultiplier = __state.PreviousFactor; if (__state.NoFuelApplied) __instance.useFuel = __state.PreviousUseFuel; }
            catch (Exception restoreException) { live?.FailProtection(__state.FactorApplied ? "vehicle-fuel-factor" : "no-vehicle-fuel"); return __exception ?? restoreException; }
            return __exception;
        }

        /// <summary>
        /// Hands the original IL and the ScaleDamageDelta handle to
        /// DamageTranspilerContract.Rewrite, which produces the instructions of the patched method.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> ScaleDamageTranspiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var method = typeof(Plugin).GetMethod("ScaleDamageDelta", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            return DamageTranspilerContract.Rewrite(instructions, method);
        }
        /// <summary>
        /// Called from the rewritten damage method with the game's computed damage delta, and
        /// returns either that value or a scaled one.
        /// </summary>
        private static float ScaleDamageDelta(NWH.VehiclePhysics2.Damage.DamageHandler handler, float nativeDelta)
        {
            Plugin game = live;
            // Fast path: with a factor of 1, no live instance, or a foreign thread, the native
            // value passes through without further checks.
            if (game == null || game.damageFactor == 1f || Thread.CurrentThread.ManagedThreadId != game.mainThread) return nativeDelta;
            try
            {
                CarController car = game.protectedVehicle;
                // The handler must be the exact object stored in the bound car's damage field, so
                // collisions on other vehicles are never scaled.
                bool retainedHandler = car != null && handler != null && DamageHandlerField != null && DamageHandlerField.GetValue(car) == handler;
                bool handlerEligible = handler != null && handler.isActiveAndEnabled && !handler.visualOnly && BigRules.Finite(handler.damageIntensity) && handler.damageIntensity > 0f
                    && game.current?.gameVariables != null && !game.current.gameVariables.disableVehicleDamage;
                // ActiveVehicle throws rather than returning false when the identity check fails;
                // that lands in the catch below, which disables the factor and returns the native
                // value.
                if (!BigRules.CollisionDamageEligible(game.active.Contains("vehicle-damage-factor"), game.active.Contains("no-vehicle-damage"), SaveGameManager.SavingGameInProgress,
                    car != null && game.ProtectionExact(car) && game.ActiveVehicle() == car, retainedHandler, handlerEligible, game.clock.ElapsedMilliseconds - game.lastCommand))
                    return nativeDelta;
                return BigRules.ScaledCollisionDamage(nativeDelta, game.damageFactor);
            }
            catch { game.FailProtection("vehicle-damage-factor"); return nativeDelta; }
        }
        /// <summary>
        /// Prefix on the collision method: while no-vehicle-damage is protected, sets the game's
        /// vehicle-damage switch for this one call.
        /// </summary>
        private static void FilterDamage(CarController __instance, ref DamageState __state)
        {
            __state = default(DamageState); Plugin game = live;
            try
            {
                if (game == null || !game.Protects("no-vehicle-damage", __instance)) return;
                GameInstance instance = game.current;
                // If damage is already disabled the prefix leaves __state unset, so the finalizer
                // does not write the flag.
                if (instance?.gameVariables == null || instance.gameVariables.disableVehicleDamage) return;
                // Previous is recorded as false because the line above returns whenever the flag
                // was already true.
                __state = new DamageState { Applied = true, Previous = false, Game = instance };
                instance.gameVariables.disableVehicleDamage = true;
            }
            catch { game?.FailProtection("no-vehicle-damage"); }
        }
        /// <summary>
        /// Finalizer: resets the flag on the recorded game instance whether or not the collision
        /// method threw, then passes on any original exception unchanged.
        /// </summary>
        private static Exception RestoreDamage(DamageState __state, Exception __exception)
        {
            if (__state.Applied && __state.Game?.gameVariables != null) __state.Game.gameVariables.disableVehicleDamage = __state.Previous;
            return __exception;
        }
        private void ClearTime() { timeFactor = 1f; }
        /// <summary>
        /// Drops the time factor and removes time-factor from the reported capabilities.
        /// </summary>
        private void FailTime() { ClearTime(); failed.Add("time-factor"); }
        /// <summary>
        /// Prefix on the main tick that rewrites the delta argument by reference; the original tick
        /// always runs afterwards.
        /// </summary>
        private static void FilterTime(GameManager __instance, ref float deltaTimeWithMultiplier)
        {
            Plugin game = live;
            if (game == null || game.timeFactor == 1f) return;
            try
            {
                // Leaves the delta unchanged outside the bound manager, outside single player,
                // while saving, during mini-games or on the casino boat.
                if (Thread.CurrentThread.ManagedThreadId != game.mainThread || __instance != game.manager || game.Mode() != PlayMode.SinglePlayer || SaveGameManager.SavingGameInProgress || GameManager.IsAnyMiniGameActive() || CasinoBoatManager.IsOnCasinoBoat)
                    return;
                // An expired lease turns the factor off entirely instead of skipping one tick, so
                // time returns to normal when commands stop arriving.
                if (!BigRules.ProtectionLease(true, game.clock.ElapsedMilliseconds - game.lastCommand)) { game.ClearTime(); return; }
                deltaTimeWithMultiplier = BigRules.ScaleTime(deltaTimeWithMultiplier, game.timeFactor);
            }
            catch { game.FailTime(); }
        }

        /// <summary>
        /// True only when GetSpeed carries exactly one patch, a postfix owned by this HarmonyId,
        /// and no other kind.
        /// </summary>
        private bool MovementPatchExact()
        {
            MethodInfo speed = typeof(ThirdPersonCharacter).GetMethod("GetSpeed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(ThirdPersonCharacter.WalkingSpeed) }, null);
            HarmonyLib.Patches info = speed == null ? null : Harmony.GetPatchInfo(speed);
            return info != null && info.Prefixes.Count == 0 && info.Transpilers.Count == 0 && info.Finalizers.Count == 0 && info.Postfixes.Count == 1 && info.Postfixes[0].owner == HarmonyId;
        }
        /// <summary>
        /// Requires the player on foot, in single player, on the main thread, and exactly one
        /// active player character in the scene, that character being the controller's own and on
        /// the navmesh.
        /// </summary>
        private ThirdPersonCharacter OwnMovementCharacter()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread || Mode() != PlayMode.SinglePlayer || manager?.selectedVehicle != null || !BuildingManager.IsInitialized)
                throw new InvalidOperationException("Schnelle Bewegung nur zu Fuß im aktuellen Einzelspieler-Stadtthread einschalten.");
            ThirdPersonCharacter character = player?.Character;
            ThirdPersonCharacter[] players = UnityEngine.Object.FindObjectsOfType<ThirdPersonCharacter>().Where(c => c != null && c.isPlayer && c.isActiveAndEnabled).ToArray();
            if (character == null || !character.isPlayer || !character.isActiveAndEnabled || character.navmeshAgent == null || !character.navmeshAgent.isActiveAndEnabled || !character.navmeshAgent.isOnNavMesh || players.Length != 1 || players[0] != character)
                throw new InvalidOperationException("Eigene Spielfigur auf dem Navigationsnetz ist nicht eindeutig.");
            return character;
        }
        /// <summary>
        /// Returns false instead of throwing; also false while the walking speed is in its Special
        /// mode or a vehicle is selected.
        /// </summary>
        private bool MovementOnFoot(ThirdPersonCharacter character)
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread || Mode() != PlayMode.SinglePlayer || character == null || character != movementCharacter) return false;
            if (player?.Character != character || !character.isPlayer || !character.isActiveAndEnabled || character.navmeshAgent == null || !character.navmeshAgent.isActiveAndEnabled || !character.navmeshAgent.isOnNavMesh) return false;
            return manager?.selectedVehicle == null && character.walkingSpeed != ThirdPersonCharacter.WalkingSpeed.Special;
        }
        /// <summary>
        /// Looser than MovementOnFoot: only thread, identity, player flag and navmesh agent are
        /// passed to BigRules, so a restore can be tried even when the character is inactive or off
        /// the navmesh.
        /// </summary>
        private bool MovementRestoreSafe(ThirdPersonCharacter character)
        {
            try { return character != null && BigRules.CanAttemptMovementRestore(Thread.CurrentThread.ManagedThreadId == mainThread, player?.Character == character, character.isPlayer, character.navmeshAgent != null); }
            catch { return false; }
        }
        /// <summary>
        /// Re-applies the character's current walking speed and confirms the agent now runs at the
        /// native speed, scaled or not, to within 0.001.
        /// </summary>
        private void RefreshMovement()
        {
            ThirdPersonCharacter character = movementCharacter;
            if (Thread.CurrentThread.ManagedThreadId != mainThread || character == null || player?.Character != character || !character.isPlayer || !character.isActiveAndEnabled || character.navmeshAgent == null || !character.navmeshAgent.isActiveAndEnabled)
                throw new InvalidOperationException("Spielfigur ist beim Auffrischen nicht mehr eindeutig aktiv.");
            // The NaN reset means the finite check below can pass only if movementNativeSpeed
            // receives a value again during SetWalkingSpeed.
            movementNativeSpeed = float.NaN; character.SetWalkingSpeed(character.walkingSpeed);
            bool scaled = MovementShouldScale(character);
            float expected = scaled ? BigRules.ScaleMovementSpeed(movementNativeSpeed) : movementNativeSpeed;
            if (movementScaled != scaled || !BigRules.Finite(expected) || Math.Abs(character.navmeshAgent.speed - expected) > 0.001f)
                throw new InvalidOperationException("Native Gehgeschwindigkeit wurde nicht eindeutig übernommen.");
        }
        /// <summary>
        /// Turns fast walking off and tries to return the agent to its native speed; returns
        /// whether that was confirmed.
        /// </summary>
        private bool ClearMovement()
        {
            bool confirmed = true; foreach (string id in BigRules.MovementIds) active.Remove(id);
            ThirdPersonCharacter character = movementCharacter;
            if (character != null && MovementRestoreSafe(character))
            {
                // Confirmation needs the postfix still exactly registered, a finite recorded
                // native speed, and the agent speed within 0.001 of it.
                try { movementNativeSpeed = float.NaN; character.SetWalkingSpeed(character.walkingSpeed); if (!MovementPatchExact() || !BigRules.Finite(movementNativeSpeed) || Math.Abs(character.navmeshAgent.speed - movementNativeSpeed) > 0.001f) throw new InvalidOperationException("Native Gehgeschwindigkeit nach Abschaltung nicht bestätigt."); }
                catch (Exception restore) { confirmed = false; foreach (string id in BigRules.MovementIds) failed.Add(id); UnityEngine.Debug.LogWarning("Lanrenix: Bewegung nicht vollständig zurückgesetzt: " + restore.GetType().Name); }
            }
            else if (character != null) { confirmed = false; foreach (string id in BigRules.MovementIds) failed.Add(id); UnityEngine.Debug.LogWarning("Lanrenix: gebundene Spielfigur kann nicht sicher zurückgesetzt werden; späterer Versuch vorgemerkt."); }
            movementRestorePending = !confirmed;
            // The character binding is released only after a confirmed restore; otherwise it is
            // kept so a later restore can target the same character.
            if (confirmed) { movementCharacter = null; movementScaled = false; movementNativeSpeed = float.NaN; movementLastOnFoot = false; movementLastOutside = false; }
            return confirmed;
        }
        /// <summary>
        /// The ids are added to failed even when ClearMovement confirmed the restore.
        /// </summary>
        private void FailMovement() { ClearMovement(); foreach (string id in BigRules.MovementIds) failed.Add(id); }

        /// <summary>
        /// Handles refuel-vehicle and, for any other id, repair. The target is written only when
        /// the read-back does not already confirm it, and the save is marked only after a change.
        /// </summary>
        private Reply ApplyVehicle(string id)
        {
            CarController car = ActiveVehicle(); VehicleInstance instance = car.vehicleInstance;
            try
            {
                float result;
                bool changed;
                if (id == "refuel-vehicle")
                {
                    if (car.fuelModule == null) throw new InvalidOperationException("Aktives Fahrzeug besitzt kein bestätigtes Kraftstoffmodul.");
                    // The target is derived from the controller's fuel, the saved fuel and the
                    // module capacity, and must then be confirmed against both the read-back and
                    // the saved value.
                    float original = car.GetCurrentFuel(); float target = BigRules.FuelTarget(original, instance.fuel, car.fuelModule.capacity);
                    changed = !BigRules.FuelConfirmed(original, instance.fuel, target); if (changed) car.SetFuel(target); result = car.GetCurrentFuel();
                    if (!BigRules.FuelConfirmed(result, instance.fuel, target)) throw new InvalidOperationException("Kraftstoff-Rücklesung bestätigt das Ziel nicht.");
                }
                else
                {
                    // -1 stands for a missing deformation list, so BigRules still receives a
                    // count.
                    int originalDeformations = instance.deformations?.Count ?? -1;
                    float before = car.GetCurrentCondition(); BigRules.DemandRepairState(before, instance.damage, originalDeformations);
                    changed = !BigRules.RepairConfirmed(before, instance.damage, originalDeformations); if (changed) car.Repair(); result = car.GetCurrentCondition();
                    if (!BigRules.RepairConfirmed(result, instance.damage, instance.deformations?.Count ?? -1)) throw new InvalidOperationException("Reparatur-Rücklesung bestätigt das Ziel nicht.");
                }
                // Skipping MarkChange when nothing changed keeps a no-op command from marking the
                // save as modified.
                if (changed) SaveGameManager.MarkChange(); Reply reply = Snapshot(); reply.Result = result; return reply;
            }
            catch (Exception exception) { failed.Add(id); throw new InvalidOperationException("Nur diese Funktion gesperrt; Fahrzeugaktion nicht automatisch wiederholen. " + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// "energy" reads Energy and "satiety" reads Hunger; any other family falls through to
        /// Happiness.
        /// </summary>
        private float ReadNeed(string family) { if (family == "energy") return current.Energy; if (family == "satiety") return current.Hunger; return current.Happiness; }
        /// <summary>
        /// Moves one need toward the target BigRules computes for this id; the value is read back,
        /// and the save is marked only after a confirmed change.
        /// </summary>
        private void ApplyNeed(string id)
        {
            try
            {
                string family = BigRules.Family(id); float original = ReadNeed(family); float target = BigRules.Target(id, original);
                if (target == original) return;
                if (family == "energy") current.Energy = target; else if (family == "satiety") current.Hunger = target; else current.Happiness = target;
                if (ReadNeed(family) != target) throw new InvalidOperationException("Bedürfnis-Zielwert nicht bestätigt.");
                SaveGameManager.MarkChange();
            }
            catch (Exception exception) { active.Remove(id); failed.Add(id); UnityEngine.Debug.LogWarning("Lanrenix: nur " + id + " gesperrt: " + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// Movement is restored first, while its ids are still tracked, then all ids are cleared,
        /// the vehicle and time factors are reset, and the lease start is pushed back to its
        /// initial value.
        /// </summary>
        private void Stop() { ClearMovement(); active.Clear(); ClearProtection(); ClearTime(); lastCommand = -10000; }
        public void Shutdown() { Stop(); bridge?.Dispose(); bridge = null; }
        /// <summary>
        /// Resets state when the component is disabled and invalidates the bridge session without
        /// disposing the bridge.
        /// </summary>
        private void OnDisable() { Stop(); bridge?.InvalidateSession(); }
        /// <summary>
        /// Removes every patch owned by this HarmonyId and clears live only if it still points to
        /// this instance, leaving any newer instance untouched.
        /// </summary>
        private void OnDestroy() { Shutdown(); harmony?.UnpatchSelf(); if (live == this) live = null; }
    }
}
