/*
 * Runs a BepInEx plugin that offers single-player-only player tweaks in Valheim: refilling or
 * lowering stamina and eitr, scaling walk, run and jump values, cutting carried weight, and
 * healing. Awake confirms the game build by hashing the game assembly and the IL of each method it
 * relies on, then enables only the feature groups whose hashes match and installs Harmony patches
 * for them. Each frame, Update checks the play mode through ProbeMode, lets the EngineBridge
 * handle requests through Execute, and re-applies the continuous effects. State shared with the
 * static Harmony hooks goes through the static live instance and is guarded by healthGate. Any
 * change of scene, player, network or world, or any mode other than single player, calls Stop,
 * which clears every effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GarvaRel.Access;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarvaRel.Modules.Valheim {
    /// <summary>
    /// BepInEx loads this plugin only into a process named valheim.exe; the Guid constant is also
    /// the Harmony owner id used to tell this plugin's own patches from any others.
    /// </summary>
    [BepInPlugin(Guid, "Lanrenix Valheim Singleplayer", "0.2.5")]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Guid = "lanrenix.valheim.singleplayer";
        /// <summary>
        /// Cached identity of the session. Update compares all four of these with the live game
        /// objects every frame, and any difference resets all effects.
        /// </summary>
        private int sceneHandle = -1;
        /// <summary>
        /// Starts true so that ProbeMode reports Unknown until the first discovery pass in Update
        /// has shown that no other plugin or patch is present.
        /// </summary>
        private bool foreign = true;
        /// <summary>
        /// Multipliers used by the movement hooks. A value of exactly 1 means no change, and the
        /// hooks skip their work in that case.
        /// </summary>
        private float walkFactor = 1f;
        private float runFactor = 1f;
        private float jumpFactor = 1f;
        /// <summary>
        /// Ids of the continuous features that are on. A feature id that fails is moved into the
        /// failed set, which removes it from Capabilities until the plugin reloads.
        /// </summary>
        private readonly HashSet<string> active = new HashSet<string>();
        private readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Single monotonic clock for the lease checks, the discovery interval and the heal pulse.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Time of the last accepted command. Starting at -10000 means that the elapsed time passed
        /// to ValheimRules.Lease is at least 10000 ms larger than the clock reading until a command
        /// arrives.
        /// </summary>
        private long lastCommand = -10000;
        /// <summary>
        /// Lock shared by the Update loop, the Harmony hooks and the bridge. It is passed into
        /// EngineBridge so that request handling serialises with this plugin's own state changes.
        /// </summary>
        private readonly object healthGate = new object();
        /// <summary>
        /// Admission tickets that authorised each continuous feature. The per-frame refill and the
        /// weight hook check the stored ticket again before they act.
        /// </summary>
        private readonly Dictionary<string, AdmissionTicket> continuousTickets =
            new Dictionary<string, AdmissionTicket>();
        /// <summary>
        /// Hex SHA-256 of the game assembly file. It is set only when ValheimProfiles accepts it,
        /// and it picks which expected method hashes apply.
        /// </summary>
        private static string gameAssemblyHash;
        /// <summary>
        /// Thrown when healthRevision moves while health work is in progress. The callers treat it
        /// as a deliberate cancellation and not as a failure of the health feature.
        /// </summary>
        private sealed class HealthSelectionChangedException : InvalidOperationException {
            internal HealthSelectionChangedException()
                : base("Gesundheitsauswahl wurde geändert.") {
            }
        }
        private const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// Instance that the static Harmony hooks use. It is cleared in OnDestroy only if it still
        /// points to this instance.
        /// </summary>
        private static Plugin live;
        private EngineBridge bridge;
        private HarmonyLib.Harmony harmony;
        private Player player;
        private ZNet network;
        private World world;
        /// <summary>
        /// Managed thread id seen in Awake. The hooks act only on this thread, and a save or load
        /// on any other thread sets lifecycleFault.
        /// </summary>
        private int mainThread;
        private bool assemblyReady;
        private bool schema;
        private bool staminaReady;
        private bool eitrReady;
        private bool movementReady, weightReady;
        /// <summary>
        /// Next clock time at which Update scans again for other plugins and patches; the scan runs
        /// every 500 ms.
        /// </summary>
        private long nextDiscovery;
        private bool healthReady;
        private bool healthFailed;
        private System.Reflection.FieldInfo loadingField;
        /// <summary>
        /// Ticket, player and revision for continuous healing. healthRevision is bumped on every
        /// start or stop, so work captured under an older revision is rejected.
        /// </summary>
        private AdmissionTicket healthTicket;
        private Player healthOwner;
        private long nextHealthPulse;
        private long healthRevision;
        private System.Reflection.MethodInfo[] healthMethods;
        /// <summary>
        /// lifecycleDepth counts nested Player.Save and Player.Load calls in progress.
        /// lifecycleFault latches after an unexpected hook state and forces ProbeMode to return
        /// Unknown from then on.
        /// </summary>
        private bool lifecycleHooksReady;
        private bool lifecycleFault;
        private int lifecycleDepth;
        /// <summary>
        /// Order matters: each readiness flag builds on the one before it (assembly, then schema,
        /// then the feature groups), Harmony patches are made only for groups that matched, and the
        /// bridge is created last so it never calls into an unprepared plugin.
        /// </summary>
        private void Awake() {
            mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            assemblyReady = MatchGameAssembly();
            // schema gates everything else. The ZNet, Game, Character and Player methods that the
            // mode probe calls must all hash to the values expected for this game build, and the
            // && chain stops at the first mismatch.
            schema=assemblyReady&&Match<ZNet>("get_IsSinglePlayer","20ED7B7E343154AA86DBE7C0ED5956A194FF8BD178BF7D4608F4C883845071FA")&&
              Match<ZNet>("IsServer","DA545F19EB4CA164EF3762063AECE8ED38F9D0C6F2EB213AE36793BE24641F27")&&
              Match<ZNet>("IsOpenServer","222B118C2B056488AC9F2D8181708349322DE59EC0E42677236F7A274C020035")&&
              Match<ZNet>("GetPeers","8A851B89AC899A5FA9E9B942AD70438F6D69A29BF9F72D7407249FD070D0A15A")&&
              Match<ZNet>("GetNrOfPlayers","98B7A0710BAB2BF208E7D5516D6B4DF48528E166CC144035B7964B5243350AC8")&&
              Match<ZNet>("get_LocalPlayerCharacterID","DE793BE8C7E01A04ED6B53FDC7F5E6F0C5060BC68E8E13E794227066A29D7181")&&
              Match<ZNet>("get_HaveStopped","08A141F12A141A69E88526E5C7BDCF0AF923590198722F55D79C5E4772F78F61")&&
              Match<ZNet>("get_World","00FF847B389EFA6738AD29325AE8ECD747B0D2F32F75449A3F04CE62D25898E9")&&
              Match<ZNet>("IsSaving","5AB52F195084E8CD48E9ACCE112764A5545B9E032B46C6DC8BA0EC82270B503F")&&
              Match<Game>("IsShuttingDown","9D0FFD2C468659E731B6369C98DFBBA88A7BDAD3A99256653170C9277511C2A4")&&
              Match<Character>("GetZDOID","CC66CB66C18988B62E8014AEE0377385F8617C044EC3291991235ECAB27221AA")&&
              Match<Character>("IsOwner","1C74EECA1F7AAA3926E860D35B56E5BE2D5EB24525B99F945C97A3E28CC81698")&&
              Match<Player>("IsDead","99D8F21BAB2B5351D091524675CF66C7D362E658FE560B25F51BC2E756F47ED3")&&
              Match<Player>("IsTeleporting","3A07A92D812C47A95412FFF37F8FF900A18183563F8CAC88A4D8C818A22AB53F")&&
              Match<Player>("InIntro","8908A0C546B86F598E0FE17ECBBFC989B7F48B32224630BE3DDC9C564FDA4B66")&&
              Match<Player>("InCutscene","A238A95763E037D79A36052F8ABC921D93C96E48E73C4B1A1190C021A82B63DE");
            // The stamina and eitr groups each need their getter, max getter and add method to
            // match. A mismatch disables only that group.
            staminaReady=schema&&Match<Player>("GetStamina","C8AE8948270A03883A2FD05FF57D3290535E68B8B3157BB6D207CBE779E487C7")&&
              Match<Player>("GetMaxStamina","19780F8447ACF5BF3C85A6356D9241C23565303E06EE946A571A7E4850FD23A6")&&
              Match<Player>("AddStamina","E18B2F96BF0A32BDF394114CA33AB0F7D71178139D044C2591E3EB8AB3A355E0");
            eitrReady=schema&&Match<Player>("GetEitr","67756F13A4E8DAE08AE15927F355310FA3AD38F1E8CB0D4A68E4C925EA157C06")&&
              Match<Player>("GetMaxEitr","4F55D2173B5CB8C6A4D6247BB16E9C65B17813324D15F5438AB6A9D00B4F2E85")&&
              Match<Player>("AddEitr","ED81DE1D4B18C7BD2344579418356822DC3F526D0E56461D1DA37E01E9A7ABA0");
            // Movement needs the four speed and jump fields to exist as well as matching hashes
            // for the methods that get patched, because the prefixes write those fields directly.
            movementReady=schema &&
              typeof(Character).GetField("m_speed",Flags)!=null &&
              typeof(Character).GetField("m_walkSpeed",Flags)!=null &&
              typeof(Character).GetField("m_runSpeed",Flags)!=null &&
              typeof(Character).GetField("m_jumpForce",Flags)!=null &&
              Match<Character>("UpdateWalking","406FA66F37957E7B847A793BF7A94073E52A35B8F1C89A45257EA04471D4C511") &&
              Match<Character>("Jump","BF9378AF8BB14F879786DF16BFBB914FE43453908DAE9BE58ED961F848F9B27C") &&
              Match<Character>("ForceJump","1D6AE7394288F21E4FF27EC8DD2AE9AB5F36F3A1DAB170C4DB29CF5880CF45F0");
            // Weight also depends on Humanoid.GetInventory, because OwnInventory compares the
            // patched inventory with the player's own inventory.
            weightReady=schema &&
              Match<Inventory>("GetTotalWeight","5883CC847885720CB88B1A6F7858228E2408BF1C344EB816F6235DFDE33C66B5") &&
              Match<Inventory>("UpdateTotalWeight","EF7E6107068D30105C8A42406D3979170D1AAA102C15C684C599C4122913D0B2") &&
              Match<Humanoid>("GetInventory","627B6885069D03A85FF051BCE62B28FB8545C5AA5C49058C5D8BECAE7FBDC5B5");
            live=this; harmony=new Harmony(Guid);
            // If either movement patch fails, UnpatchSelf removes every patch owned by this Guid,
            // so no half-installed prefix or finalizer is left behind. No other patches exist at
            // this point.
            if(movementReady) {
                try {
                    harmony.Patch(typeof(Character).GetMethod("UpdateWalking",Flags),
                        prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FilterWalking",Flags)),
                        finalizer: new HarmonyMethod(typeof(Plugin).GetMethod("RestoreWalking",Flags)));
                    harmony.Patch(typeof(Character).GetMethod("Jump",Flags,null,new[]{typeof(bool)},null),
                        prefix: new HarmonyMethod(typeof(Plugin).GetMethod("FilterJump",Flags)),
                        finalizer: new HarmonyMethod(typeof(Plugin).GetMethod("RestoreJump",Flags)));
                } catch(Exception ex) { movementReady=false; harmony.UnpatchSelf(); Logger.LogWarning("Bewegungshooks nicht bereit: "+ex.GetType().Name); }
            }
            // Declared outside the try so that the catch can undo a postfix that might already be
            // installed on this exact method.
            System.Reflection.MethodInfo totalWeight = null;
            if(weightReady) {
                try {
                    totalWeight=typeof(Inventory).GetMethod("GetTotalWeight",Flags,null,
                        Type.EmptyTypes,null);
                    // The postfix takes ref float __result, so the patch target must return float.
                    // Any other signature is treated as a failed weight setup.
                    if(totalWeight==null || totalWeight.ReturnType!=typeof(float)) {
                        throw new MissingMethodException("Inventory.GetTotalWeight():float");
                    }
                    harmony.Patch(totalWeight,
                        postfix: new HarmonyMethod(typeof(Plugin).GetMethod("FilterWeight",Flags)));
                } catch(Exception ex) {
                    weightReady=false;
                    // Removes only this plugin's postfix from GetTotalWeight and keeps the
                    // movement patches. An error during removal is ignored so that the warning is
                    // still logged.
                    try { if(totalWeight!=null) harmony.Unpatch(totalWeight,HarmonyLib.HarmonyPatchType.Postfix,Guid); }
                    catch { }
                    Logger.LogWarning("Gewichtshook nicht bereit: "+ex.GetType().Name);
                }
            }
            // Health setup runs after the other patches. It also installs the Save and Load
            // lifecycle hooks that OrdinarySaveContext and ProbeMode rely on.
            InitializeHealth();
            // The bridge calls back into Execute for requests, Stop to reset, Mode for the play
            // mode, CanWaitForSave to decide which requests may wait through a save, and
            // OrdinarySaveContext for the save-time check. It shares healthGate as its lock.
            bridge = new EngineBridge("valheim", Execute, Stop, Mode, null, true, healthGate,
                null, null, CanWaitForSave, OrdinarySaveContext);
            Logger.LogInfo("Experimental0.2.5 / Steam25527674 or25909357; assembly=" + assemblyReady+"; mode="+schema+
                "; stamina="+staminaReady+"; eitr="+eitrReady+"; movement="+movementReady+
                "; weight="+weightReady+"; no startup actions.");
        }
        /// <summary>
        /// Returns true only if the method named name on T exists and the SHA-256 of its IL equals
        /// the hash that ValheimProfiles gives for the current assembly. An overloaded name makes
        /// GetMethod throw AmbiguousMatchException, and the catch turns that into false.
        /// </summary>
        private static bool Match<T>(string name,string expected){
            try{string hash;
                // Maps the expected hash to the one for this assembly profile. It fails if no
                // profile was recorded, which happens whenever MatchGameAssembly returned false.
                if(!ValheimProfiles.TryExpected(gameAssemblyHash,expected,out hash)) return false;
                var m=typeof(T).GetMethod(name,Flags);
                using(var sha=System.Security.Cryptography.SHA256.Create())
                    return m!=null&&BitConverter.ToString(
                        sha.ComputeHash(m.GetMethodBody().GetILAsByteArray())).Replace("-","")==hash;
            }catch{return false;}
        }
        /// <summary>
        /// Hashes the file behind the assembly that holds Player, and records the hash only when
        /// ValheimProfiles supports it. An empty or relative location, such as an assembly loaded
        /// from memory, yields false.
        /// </summary>
        private static bool MatchGameAssembly(){
            try{
                string path=typeof(Player).Assembly.Location;
                // gameAssemblyHash is cleared only after the path checks pass, so a path rejected
                // here leaves the previous value in place.
                if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)) return false;
                gameAssemblyHash=null;
                string hash;
                using(var fs=File.OpenRead(path))
                using(var sha=System.Security.Cryptography.SHA256.Create())
                    hash=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","");
                if(!ValheimProfiles.Supported(hash)) return false;
                gameAssemblyHash=hash;
                return true;
            }catch{return false;}
        }
        /// <summary>
        /// Per-frame driver. It detects a session change, refreshes the scan for other plugins and
        /// patches, syncs the bridge with the play mode, and applies continuous effects. Any
        /// exception stops all effects and invalidates the bridge session.
        /// </summary>
        private void Update(){
            try{int handle=SceneManager.GetActiveScene().handle;
                // A new scene, player, ZNet or world means any earlier authorisation refers to
                // another session. Effects are stopped and the session invalidated before the
                // cached references are replaced.
                if(sceneHandle!=handle||player!=Player.m_localPlayer||network!=ZNet.instance||
                    world!=ZNet.World){Stop();bridge.InvalidateSession();sceneHandle=handle;player=Player.m_localPlayer;
                    network=ZNet.instance;world=ZNet.World;}
                // The plugin counts as sharing the game when any other BepInEx plugin is loaded or
                // any patched method carries a patch that ForeignPatches reports.
                if(clock.ElapsedMilliseconds>=nextDiscovery){nextDiscovery=clock.ElapsedMilliseconds+500;
                    foreign=Chainloader.PluginInfos.Keys.Any(x=>x!=Guid)||
                        Harmony.GetAllPatchedMethods().Any(m=>ForeignPatches(Harmony.GetPatchInfo(m)));}
                // Admission opens only in single player. Otherwise an open admission is suspended,
                // and a save context, when available, lets the bridge resume once that save
                // finishes.
                if(Mode()==PlayMode.SinglePlayer) {
                    if(!bridge.AdmissionReady) bridge.TryMarkReady(bridge.AdmissionEpoch);
                } else if(bridge.AdmissionReady) {
                    Func<bool> saveContext=OrdinarySaveContext();
                    if(saveContext!=null) bridge.SuspendForSave(Stop,saveContext);
                    else bridge.SuspendUntilReady(Stop);
                }
                bridge.Pump();
                // The bridge pump runs first so that it can still answer, for example with a
                // refusal, while the effects themselves are shut off in any other mode.
                if(Mode()!=PlayMode.SinglePlayer) {Stop();return;}
                // While any effect is on, the lease must still hold for the time since the last
                // command. When it lapses, every effect is cleared.
                if(active.Count!=0 || walkFactor!=1 || runFactor!=1 || jumpFactor!=1)
                    if(!ValheimRules.Lease(true,clock.ElapsedMilliseconds-lastCommand)){
                        Stop();return;
                    }
                TickHealth();
                // Weight features are skipped because FilterWeight applies them on each
                // GetTotalWeight call. Ids that are not refill resources are dropped as failed,
                // and eitr is dropped without failing while the player has no eitr pool (max <=
                // 0).
                foreach(string id in active.ToArray()) if(!ValheimRules.IsWeightFeature(id)){
                    if(!ValheimRules.IsRefillResource(id)){active.Remove(id);failed.Add(id);}
                    else if(id=="eitr" && player.GetMaxEitr()<=0f){ active.Remove(id);}
                    else try{FillContinuous(id);}
                    catch(Exception ex){active.Remove(id);failed.Add(id);Logger.LogWarning($"Nur {id} deaktiviert: "+ex.Message);}}}
            catch(Exception ex){Stop();bridge?.InvalidateSession();Logger.LogWarning(ex.Message);}}
        /// <summary>
        /// Reports whether a patch set holds any patch that is not this plugin's own and is not a
        /// loader patch that ValheimRules recognises. A patch with no declaring type counts as
        /// foreign. A null set has no patches and yields false.
        /// </summary>
        private static bool ForeignPatches(HarmonyLib.Patches p){
            if(p==null)return false;
            return p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers).Any(x=>{Type declaring=x.PatchMethod.DeclaringType;
                return (x.owner!=Guid || declaring!=typeof(Plugin)) && (declaring==null ||
                    !ValheimRules.KnownLoaderPatch(declaring.Assembly.GetName().Name,declaring.FullName));});
        }
        /// <summary>
        /// Movement changes apply only on the main thread, to the cached local player, while the
        /// lease holds and the mode is single player. Other characters calling UpdateWalking or
        /// Jump are left alone.
        /// </summary>
        private bool Own(Character target){return movementReady && System.Threading.Thread.CurrentThread.ManagedThreadId==mainThread &&
            target!=null && target==player && player==Player.m_localPlayer &&
            ValheimRules.Lease(true,clock.ElapsedMilliseconds-lastCommand) &&
            Mode()==PlayMode.SinglePlayer;}
        /// <summary>
        /// Like Own but for inventories, and without a lease check, so that SetContinuous can use
        /// it to confirm the inventory before a command refreshes the lease.
        /// </summary>
        private bool OwnInventory(Inventory target){
            return weightReady && System.Threading.Thread.CurrentThread.ManagedThreadId==mainThread &&
                player!=null && player==Player.m_localPlayer &&
                ValheimRules.IsOwnInventory(target,player.GetInventory()) &&
                Mode()==PlayMode.SinglePlayer;
        }
        private bool LeasedOwnInventory(Inventory target){
            return OwnInventory(target) && ValheimRules.Lease(true,clock.ElapsedMilliseconds-lastCommand);
        }
        /// <summary>
        /// Harmony postfix on Inventory.GetTotalWeight. It rewrites the result only for the
        /// player's own inventory and only while a weight feature is on and authorised. Any
        /// exception disables both weight features.
        /// </summary>
        private static void FilterWeight(Inventory __instance,ref float __result){
            Plugin p=live;
            // Checked before taking the lock so that calls from other threads or after unload
            // return without waiting.
            if(p==null||!p.weightReady||System.Threading.Thread.CurrentThread.ManagedThreadId!=p.mainThread) return;
            lock(p.healthGate){
                bool zero=p.active.Contains("zero-weight"),low=p.active.Contains("low-weight");
                if(!zero&&!low)return;
                try{
                    // ValheimRules chooses which of the two features applies if both are set;
                    // EnsureWeightExclusive later fails both features in that state.
                    string selected=ValheimRules.SelectedWeightFeature(zero,low);
                    if(p.LeasedOwnInventory(__instance)&&p.ContinuousWeight(selected))
                        __result = selected=="zero-weight"?ValheimRules.ZeroWeight(__result):
                            ValheimRules.LowWeight(__result);
                }catch(Exception ex){p.FailWeight(ex);}
            }
        }
        /// <summary>
        /// The two weight features fail together because they share one hook.
        /// </summary>
        private void FailWeight(Exception error){
            active.Remove("zero-weight");active.Remove("low-weight");
            failed.Add("zero-weight");failed.Add("low-weight");
            Logger.LogWarning("Gewichtsprojektion deaktiviert: "+error.Message);
        }
        private void EnsureWeightExclusive(){
            if(active.Contains("zero-weight")&&active.Contains("low-weight"))
                FailWeight(new InvalidOperationException("Beide Gewichtsschalter waren gleichzeitig aktiv."));
        }
        /// <summary>
        /// Resets all factors to 1 so that the prefixes stop scaling, and marks the movement ids as
        /// failed. Capabilities checks only walk-speed to hide the whole group.
        /// </summary>
        private void FailMovement(){
            walkFactor = runFactor = jumpFactor = 1f;
            failed.Add("walk-speed"); failed.Add("run-speed"); failed.Add("jump-force");
        }
        /// <summary>
        /// Harmony prefix on Character.UpdateWalking. It saves the three speed fields in __state
        /// and writes scaled values for the length of the original call. RestoreWalking writes the
        /// saved values back, so the fields hold the game's values between calls.
        /// </summary>
        private static void FilterWalking(Character __instance,ref WalkingState __state){
            Plugin p=live;__state=default;if(p==null)return;
            try{
                // With both factors at 1 the prefix leaves __state unapplied, and the finalizer
                // then does nothing.
                if(!p.Own(__instance)||(p.walkFactor==1f&&p.runFactor==1f))return;
                __state=new WalkingState{Applied=true,Speed=__instance.m_speed,Walk=__instance.m_walkSpeed,Run=__instance.m_runSpeed};
                __instance.m_speed=ValheimRules.Scale(__state.Speed,p.walkFactor);
                __instance.m_walkSpeed=ValheimRules.Scale(__state.Walk,p.walkFactor);
                __instance.m_runSpeed=ValheimRules.Scale(__state.Run,p.runFactor);
            }catch{
                if(__state.Applied){__instance.m_speed=__state.Speed;
                    __instance.m_walkSpeed=__state.Walk;__instance.m_runSpeed=__state.Run;__state.Applied=false;}
                p.FailMovement();
            }
        }
        /// <summary>
        /// Harmony finalizer. It runs even if UpdateWalking throws, restores the saved speeds, and
        /// returns the incoming exception unchanged so that the game's own error behaviour is kept.
        /// </summary>
        private static Exception RestoreWalking(Character __instance,WalkingState __state,
            Exception __exception){
            if(__state.Applied && __instance!=null){
                __instance.m_speed=__state.Speed;
                __instance.m_walkSpeed=__state.Walk;__instance.m_runSpeed=__state.Run;
            }
            return __exception;
        }
        /// <summary>
        /// Same save, scale and restore pattern as FilterWalking, for m_jumpForce during
        /// Character.Jump(bool).
        /// </summary>
        private static void FilterJump(Character __instance,ref JumpState __state){
            Plugin p=live;
            __state=default;
            if(p==null)return;
            try{
                if(!p.Own(__instance)||p.jumpFactor==1f)return;
                __state=new JumpState{Applied=true,Force=__instance.m_jumpForce};
                __instance.m_jumpForce=ValheimRules.Scale(__state.Force,p.jumpFactor);}
            catch{
                if(__state.Applied){__instance.m_jumpForce=__state.Force;__state.Applied=false;}
                p.FailMovement();}
        }
        private static Exception RestoreJump(Character __instance,JumpState __state,
            Exception __exception){
            if(__state.Applied && __instance!=null) __instance.m_jumpForce=__state.Force;
            return __exception;
        }
        /// <summary>
        /// State passed from each prefix to its finalizer. Applied is false by default, so a
        /// skipped prefix leads to no restore.
        /// </summary>
        private struct WalkingState{public bool Applied;
            public float Speed,Walk,Run;}
        private struct JumpState{public bool Applied;public float Force;}
        /// <summary>
        /// Strict mode probe; a save or load in progress keeps the result away from SinglePlayer.
        /// </summary>
        private PlayMode Mode(){return ProbeMode(false);}
        /// <summary>
        /// Classifies the session in two passes through ValheimRules.Mode. The first pass, with
        /// identity set to false, settles the host type; the second adds whether the local player
        /// is fully present and owned. tolerateSaving lets the save-time checks accept a save or
        /// load that is running.
        /// </summary>
        private PlayMode ProbeMode(bool tolerateSaving) {
            // Missing schema, a foreign plugin or patch, a lifecycle fault, or lifecycle hooks
            // that have been removed or joined by others all report Unknown before any game object
            // is read.
            if(!schema || foreign || lifecycleFault ||
                (healthReady && !LifecycleHooksIntact())) return PlayMode.Unknown;
            // Loading covers both no session yet and a ZNet instance that no longer matches the
            // cached one before Update refreshes it.
            if(network==null||Game.instance==null||network!=ZNet.instance)return PlayMode.Loading;
            bool sessionReady=!network.HaveStopped && !Game.instance.IsShuttingDown();
            PlayMode host=ValheimRules.Mode(schema,foreign,sessionReady,ZNet.IsSinglePlayer,
                network.IsServer(),ZNet.IsOpenServer(),network.GetPeers()?.Count??-1,
                network.GetNrOfPlayers(),false);
            // An online or undetermined host, or a session that is stopping, is returned as is,
            // and the player checks are skipped.
            if(host==PlayMode.Online||host==PlayMode.Unknown||!sessionReady)return host;
            // A fully loaded, live local player whose ids are set but who is not the owner, or
            // whose ZDOID differs from the network's local character id, is treated as a mismatch
            // and reported as Unknown rather than as still loading.
            if(healthReady && player!=null && player==Player.m_localPlayer && !player.IsDead() &&
                !player.InIntro() && !player.IsTeleporting() && !player.InCutscene() &&
                !(bool)loadingField.GetValue(player) && !player.GetZDOID().IsNone() &&
                !network.LocalPlayerCharacterID.IsNone() &&
                (!player.IsOwner() || player.GetZDOID()!=network.LocalPlayerCharacterID))
                return PlayMode.Unknown;
            // Identity needs the same world, no save, lifecycle call or player load in progress
            // (unless tolerated), and an active, living, owned local player outside intro,
            // teleport and cutscene whose ZDOID matches the network's local character id.
            bool identity=world!=null&&world==ZNet.World && (tolerateSaving ||
                (!network.IsSaving() && lifecycleDepth==0 && (!healthReady || player==null ||
                !(bool)loadingField.GetValue(player))))&&
                player!=null&&player==Player.m_localPlayer&&player.isActiveAndEnabled&&
                !player.IsDead()&&!player.InIntro()&&!player.IsTeleporting()&&
                !player.InCutscene() && player.IsOwner() && !player.GetZDOID().IsNone()
                && player.GetZDOID()==network.LocalPlayerCharacterID;
            return ValheimRules.Mode(schema,foreign,sessionReady,ZNet.IsSinglePlayer,
                network.IsServer(),ZNet.IsOpenServer(),network.GetPeers()?.Count??-1,
                network.GetNrOfPlayers(),identity);
        }
        /// <summary>
        /// Returns a save-time validity check only while a save or a Save/Load lifecycle call is
        /// running and the session would otherwise count as single player. It returns null in every
        /// other case, and the caller then suspends without a save context.
        /// </summary>
        private Func<bool> OrdinarySaveContext() {
            if(!HealthBindingsCurrent()||network==null||(!network.IsSaving() && lifecycleDepth<=0)||
                player==null || (bool)loadingField.GetValue(player) ||
                ProbeMode(true)!=PlayMode.SinglePlayer)return null;
            return CaptureLifecycleContext();
        }
        /// <summary>
        /// Lets the bridge accept a request while a save is running only if it is a valid hello, a
        /// read or stop, or one of the listed actions, toggles or factor changes for a capability
        /// that is currently offered.
        /// </summary>
        private bool CanWaitForSave(Request request) {
            if (request.Type=="hello") return request.Game=="valheim" && request.Protocol==2;
            if (request.Type=="read" || request.Type=="stop") return true;
            // Anything not currently offered is refused before its type is checked.
            if (!Capabilities().Contains(request.Id)) return false;
            if (request.Type=="action") return request.Id=="heal" || request.Id=="fill-stamina" ||
                request.Id=="low-stamina" || request.Id=="fill-eitr";
            if (request.Type=="toggle") return request.Id=="health-care" || request.Id=="stamina" ||
                request.Id=="eitr" || ValheimRules.IsWeightFeature(request.Id);
            // A factor change qualifies only if ValheimRules.Factor accepts its operation and
            // amount; a throw there means the request would fail anyway.
            if (request.Type=="change" && (request.Id=="walk-speed" || request.Id=="run-speed" ||
                request.Id=="jump-force")) {
                try { ValheimRules.Factor(request.Operation,request.Amount); return true; }
                catch { return false; }
            }
            return false;
        }
        /// <summary>
        /// Lists the ids offered now. Each group needs its readiness flag from Awake and no failure
        /// record. Stamina, eitr and movement are each gated by a single id in the failed set.
        /// </summary>
        private string[] Capabilities(){var values=new List<string>();
            if(staminaReady&&!failed.Contains("stamina"))values.AddRange(new[]{
                "fill-stamina","low-stamina","stamina"});
            if(eitrReady&&!failed.Contains("eitr"))values.AddRange(new[]{"eitr","fill-eitr"});
            if(movementReady && !failed.Contains("walk-speed")) values.AddRange(new[]{
                "walk-speed","run-speed","jump-force"});
            if(weightReady && !failed.Contains("zero-weight")) values.Add("zero-weight");
            if(weightReady && !failed.Contains("low-weight")) values.Add("low-weight");
            if(healthReady && !healthFailed) values.AddRange(new[]{"heal","health-care"});
            return values.ToArray();}
        /// <summary>
        /// Builds the reply for every request. Health-care counts as active only while HealthActive
        /// holds, and each movement id counts as active only while its factor differs from 1.
        /// </summary>
        private Reply Snapshot(){EnsureWeightExclusive();var active=this.active.Concat(HealthActive()?new[]{"health-care"}:new string[0])
                .Concat(new[]{walkFactor!=1f?"walk-speed":null,runFactor!=1f?"run-speed":null,
                    jumpFactor!=1f?"jump-force":null}).Where(x=>x!=null).ToArray();
            var reply=new Reply{Version="0.2.5",Capabilities=Capabilities(),
                Active=active};reply.Values["valheim-resume"]=CurrentContinuityProfile()?1:0;try{
                    ReadHealth(reply);
                }catch(OfflineOnlyException){
                    throw;
                }catch(Exception){
                    StopHealth();healthFailed=true;reply.Capabilities=Capabilities();
                    reply.Active=reply.Active.Where(id=>id!="health-care").ToArray();
                }
            // Stamina and eitr values are read directly whenever their group matched at startup,
            // even if that feature has since failed.
            if(staminaReady){reply.Values["stamina"]=player.GetStamina();
                reply.Values["max-stamina"]=player.GetMaxStamina();}
            if(eitrReady){reply.Values["eitr"]=player.GetEitr();
                reply.Values["max-eitr"]=player.GetMaxEitr();}
            reply.Values["walk-speed"]=walkFactor;reply.Values["run-speed"]=runFactor;
            reply.Values["jump-force"]=jumpFactor;return reply;}
        /// <summary>
        /// Sets stamina or eitr to the target that ValheimRules.Target gives for the current value
        /// and maximum, optionally low, by adding the difference. When a ticket is given, the
        /// authorisation is checked again before, between and after each game call. Any failure
        /// marks the resource failed and rethrows.
        /// </summary>
        private void Fill(string resource,bool low,AdmissionTicket ticket=null,
            long revision=0L){if(!ValheimRules.IsRefillResource(resource))throw new ArgumentException(
                "Unbekannte Auffüllressource.");OfflinePolicy.Demand(Mode());
            Player owner=player;int frame=UnityEngine.Time.frameCount;
            if(ticket!=null)DemandContinuous(resource,ticket,owner,frame,revision);
            bool isEitr=resource=="eitr";
            if(failed.Contains(resource)||!(isEitr?eitrReady:staminaReady))throw new InvalidOperationException(
                "Diese Fähigkeit ist nicht bestätigt.");
            // Example: current 30, limit 100, and a target of 100 would add 70. A target equal to
            // the current value returns before anything is written.
            float current=isEitr?player.GetEitr():player.GetStamina();
            float limit=isEitr?player.GetMaxEitr():player.GetMaxStamina();
            float target=ValheimRules.Target(current,limit,low);if(target==current)return;
            try{if(ticket!=null)DemandContinuous(resource,ticket,owner,frame,revision);
                if(isEitr)player.AddEitr(target-current);
                else player.AddStamina(target-current);
                float after=isEitr?player.GetEitr():player.GetStamina();
                if(ticket!=null)DemandContinuous(resource,ticket,owner,frame,revision);
                // Readback must be a number within 0.01 of the target. With a target of 100,
                // 99.995 passes and 99.98 fails, and the feature is then disabled.
                if(float.IsNaN(after)||Math.Abs(after-target)>.01f)throw new InvalidOperationException(
                    "Rücklesung nicht bestätigt.");
            }catch{active.Remove(resource);failed.Add(resource);throw;}}
        /// <summary>
        /// Bridge request handler. Hello and read only refresh the lease and take a snapshot. All
        /// other requests must name an offered capability, are dispatched by type and id, and on
        /// success refresh the lease and return a new snapshot.
        /// </summary>
        private Reply Execute(Request r){if(r.Type=="hello"||r.Type=="read")
            {lastCommand=clock.ElapsedMilliseconds;return Snapshot();}
            // Unknown ids and ids from failed or unmatched groups are refused before any dispatch.
            if(!Capabilities().Contains(r.Id))throw new InvalidOperationException(
                "Einzelne Funktion für diese Spielversion nicht bestätigt.");
            if(r.Type=="action"&&r.Id=="heal")HealOnce(r);
            else if(r.Type=="toggle"&&r.Id=="health-care")SetHealthCare(r);else
            if(r.Type=="change" && (r.Id=="walk-speed"||r.Id=="run-speed"||r.Id=="jump-force")){
                OfflinePolicy.Demand(Mode());
                float factor=ValheimRules.Factor(r.Operation,r.Amount);
                if(r.Id=="walk-speed")walkFactor=factor;else if(r.Id=="run-speed")runFactor=factor;
                else jumpFactor=factor;
            }else if(r.Type=="toggle"&&(r.Id=="stamina"||r.Id=="eitr"||
                ValheimRules.IsWeightFeature(r.Id))){SetContinuous(r);}
            else if(r.Type=="action"&&(r.Id=="fill-stamina"||r.Id=="low-stamina")) {
                // Turning off continuous stamina first stops the next Update refill from undoing
                // the lowered value.
                if(r.Id=="low-stamina") ForgetContinuous("stamina");
                Fill("stamina",r.Id=="low-stamina");
            }else if(r.Type=="action"&&r.Id=="fill-eitr")Fill("eitr",false);
            else throw new ArgumentException("Unbekannte Aktion.");
            lastCommand=clock.ElapsedMilliseconds;return Snapshot();}
        /// <summary>
        /// Clears every effect under the shared lock. Resetting lastCommand means that a later
        /// lease check measures from the initial value and not from the last command.
        /// </summary>
        private void Stop(){
            lock(healthGate){StopHealth();continuousTickets.Clear();active.Clear();
                walkFactor=runFactor=jumpFactor=1f;lastCommand=-10000;}
        }
        /// <summary>
        /// Disabling resets effects but keeps the bridge, which only loses its session; OnDestroy
        /// disposes the bridge and removes all patches.
        /// </summary>
        private void OnDisable(){Stop();bridge?.InvalidateSession();}
        private void OnDestroy(){Stop();bridge?.Dispose();harmony?.UnpatchSelf();if(live==this)live=null;}
        /// <summary>
        /// Same IL hash comparison as Match but against a fixed hash, without a profile lookup;
        /// health also requires one specific assembly hash.
        /// </summary>
        private static bool HealthMethod<T>(string name,string hash){
            try{
                var m=typeof(T).GetMethod(name,Flags);
                using(var sha=System.Security.Cryptography.SHA256.Create())
                    return m!=null&&BitConverter.ToString(
                        sha.ComputeHash(m.GetMethodBody().GetILAsByteArray())).Replace("-","")==hash;
            }catch{return false;}
        }
        /// <summary>
        /// Health needs the bool instance field m_isLoading on Player, five Character health
        /// methods and Player.Save/Load, all hashed against exact values, plus a single accepted
        /// assembly hash. healthMethods holds all seven so that HealthBindingsCurrent can keep
        /// checking them for foreign patches.
        /// </summary>
        private void InitializeHealth() {
            loadingField=typeof(Player).GetField("m_isLoading",Flags);
            healthMethods=new[]{"Heal","RPC_Heal","GetHealth","GetMaxHealth","SetHealth"}
                .Select(name=>typeof(Character).GetMethod(name,Flags))
                .Concat(new[]{typeof(Player).GetMethod("Save",Flags),
                    typeof(Player).GetMethod("Load",Flags)}).ToArray();
            healthReady=schema && gameAssemblyHash=="94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A" && loadingField!=null && loadingField.FieldType==typeof(bool) &&
                !loadingField.IsStatic &&
                HealthMethod<Character>("Heal","0B9ACAE7FD2141DB3D131F3DA23EBFF20C1881DE73FEDAD853D6F1D3061CDBDF") &&
                HealthMethod<Character>("RPC_Heal","A19A0E3D8199E26CC5C2BE3FC9AFFFA1C55F2CE91BEF31C58E6933243BF9F1CE") &&
                HealthMethod<Character>("GetHealth","3F023FFADF6BE51DAD56019068791E240104D0ACEA3E0A25B6FDDCDE929E5E04") &&
                HealthMethod<Character>("GetMaxHealth","4686623013CF6A04B198ED7518EC497BCF7121C8E81FEBDE586529FA079AF743") &&
                HealthMethod<Character>("SetHealth","5CF7AD51858346F991F6E7B2386E631A3E60A86B07061186B561596C8647D2AA") &&
                HealthMethod<Player>("Load","ACF856698C9827644E061CB4614E579880CAC1E7F98F2F384D1EC0C31BB2DD61") &&
                HealthMethod<Player>("Save","98398612626631F8B94199231DF958A04BDB6D0C8FCA99AD694347E5575319C4");
            InitializeLifecycle();
        }
        /// <summary>
        /// Bumping the revision invalidates every health or continuous operation captured earlier,
        /// including a heal pulse still running.
        /// </summary>
        private void StopHealth(){lock(healthGate){healthRevision++;healthTicket=null;healthOwner=null;nextHealthPulse=0;}}
        /// <summary>
        /// Continuous healing stays live only for the same local player, while its bridge ticket is
        /// current and the lease holds.
        /// </summary>
        private bool HealthActive(){lock(healthGate)return healthTicket!=null&&healthOwner!=null&&
            healthOwner==player&&player==Player.m_localPlayer&&bridge.IsAdmissionCurrent(healthTicket)&&
            ValheimRules.Lease(true,clock.ElapsedMilliseconds-lastCommand);}
        /// <summary>
        /// Checked before any health or ticketed continuous work: health matched, no lifecycle
        /// fault, both lifecycle hooks still ours alone, main thread, no other plugin loaded
        /// (checked live here rather than through the 500 ms cache), and none of the seven health
        /// methods patched by anyone else.
        /// </summary>
        private bool HealthBindingsCurrent(){
            return healthReady && !lifecycleFault && lifecycleHooksReady && LifecycleHooksIntact() &&
                System.Threading.Thread.CurrentThread.ManagedThreadId==mainThread && !foreign &&
                !Chainloader.PluginInfos.Keys.Any(id=>id!=Guid) && healthMethods!=null &&
                !healthMethods.Any(method=>method==null ||
                    ForeignPatches(Harmony.GetPatchInfo(method)));}
        private bool HealthSourcesCurrent(){return !healthFailed && HealthBindingsCurrent();}
        /// <summary>
        /// Throws unless the health request is still valid: the same revision, health bindings
        /// current, single-player mode, player not loading, the same player and frame, and a
        /// current ticket. The revision is tested first and last so that a change made by the calls
        /// in between is still caught.
        /// </summary>
        private void DemandHealth(Player expected,AdmissionTicket ticket,int frame,long revision) {
            if(revision!=healthRevision)throw new HealthSelectionChangedException();
            if(!HealthSourcesCurrent())throw new InvalidOperationException(
                "Gesundheitspflege ist nicht freigegeben.");
            OfflinePolicy.Demand(Mode());
            // The loading check runs before the null test of expected, which comes on the next
            // condition.
            if (loadingField==null || (bool)loadingField.GetValue(expected))
                throw new OfflineOnlyException(PlayMode.Loading,"Eigene Figur wird geladen.");
            if(expected==null||expected!=player||player!=Player.m_localPlayer||
                UnityEngine.Time.frameCount!=frame||!bridge.IsAdmissionCurrent(ticket))
                throw new InvalidOperationException("Veralteter Gesundheitsauftrag verworfen.");
            if(revision!=healthRevision)throw new HealthSelectionChangedException();
        }
        /// <summary>
        /// One-shot heal. TryCommitGuarded with an empty action only consumes the ticket, so each
        /// accepted ticket heals at most once, and that one heal happens inside the same lock and
        /// frame.
        /// </summary>
        private void HealOnce(Request request) {
            lock(healthGate){Player own=player;int frame=UnityEngine.Time.frameCount;
                long revision=healthRevision;
                DemandHealth(own,request.AcceptedTicket,frame,revision);
                if(!bridge.TryCommitGuarded(request.AcceptedTicket,delegate{}))
                    throw new InvalidOperationException("Gesundheitsauftrag ist bereits verbraucht oder abgelaufen.");
                HealCurrent(own,request.AcceptedTicket,frame,revision);}
        }
        /// <summary>
        /// Turning health-care off needs no ticket. Turning it on records the ticket, player and a
        /// new revision inside the bridge commit, so the switch happens only if the ticket is still
        /// valid.
        /// </summary>
        private void SetHealthCare(Request request) {
            Player own;
            lock(healthGate){
                if(!request.Enabled){StopHealth();return;}own=player;int frame=UnityEngine.Time.frameCount;
                long revision=healthRevision;
                DemandHealth(own,request.AcceptedTicket,frame,revision);
                if(!bridge.TryCommitGuarded(request.AcceptedTicket,delegate{healthRevision++;healthTicket=
                    request.AcceptedTicket;healthOwner=own;nextHealthPulse=0;}))
                    throw new InvalidOperationException("Gesundheitsauftrag ist bereits verbraucht oder abgelaufen.");
            }
        }
        /// <summary>
        /// Heals by the missing amount that HealthRules reports, checking the request again after
        /// each read and after the heal. The readback must satisfy HealthRules.Readback for the
        /// before value, after value and maximum.
        /// </summary>
        private void HealCurrent(Player own,AdmissionTicket ticket,int frame,long revision) {
            DemandHealth(own,ticket,frame,revision);
            float before=own.GetHealth(),maximum=own.GetMaxHealth();
            float missing=HealthRules.Missing(before,maximum);
            DemandHealth(own,ticket,frame,revision);
            // Nothing missing means no heal call, so a full-health player is never touched.
            if(missing<=0)return;bool attempted=false;
            try{attempted=true;own.Heal(missing,false);
                float after=own.GetHealth(),currentMaximum=own.GetMaxHealth();
                DemandHealth(own,ticket,frame,revision);
                if(!HealthRules.Readback(before,after,currentMaximum))
                    throw new InvalidOperationException("Heilung konnte nicht bestätigt werden.");
            }catch{bool current=revision==healthRevision;StopHealth();
                if(attempted&&current)healthFailed=true;throw;}
        }
        /// <summary>
        /// Runs continuous healing at most every 100 ms while its authorisation holds. A selection
        /// change or a mode refusal only stops it; any other error also disables health.
        /// </summary>
        private void TickHealth() {
            lock(healthGate){
                if(healthTicket==null)return;
                if(!HealthActive()){StopHealth();return;}
                if(clock.ElapsedMilliseconds<nextHealthPulse)return;
                nextHealthPulse=clock.ElapsedMilliseconds+100;
                try{HealCurrent(healthOwner,healthTicket,UnityEngine.Time.frameCount,healthRevision);}
                catch(HealthSelectionChangedException){StopHealth();}
                catch(OfflineOnlyException){StopHealth();}
                catch(Exception){StopHealth();healthFailed=true;}
            }
        }
        /// <summary>
        /// Adds current and maximum health to the reply after the same binding and mode checks as
        /// healing. Mode is demanded again after the reads, and the player and frame must be
        /// unchanged, so a stale value is never reported.
        /// </summary>
        private void ReadHealth(Reply reply) {
            if(!healthReady || healthFailed)return;
            if(!HealthSourcesCurrent())throw new InvalidOperationException(
                "Gesundheitspflege ist nicht freigegeben.");
            Player own=player;int frame=UnityEngine.Time.frameCount;
            OfflinePolicy.Demand(Mode());
            if(own==null || (bool)loadingField.GetValue(own))
                throw new OfflineOnlyException(PlayMode.Loading,"Eigene Figur wird geladen.");
            float value=own.GetHealth(),maximum=own.GetMaxHealth();
            // The result is discarded; any exception it throws reaches Snapshot, which then
            // disables health.
            HealthRules.Missing(value,maximum);
            OfflinePolicy.Demand(Mode());
            if(own!=player||own!=Player.m_localPlayer||frame!=UnityEngine.Time.frameCount)
                throw new InvalidOperationException("Veraltete Gesundheitsaufnahme verworfen.");
            reply.Values["health"]=value;reply.Values["max-health"]=maximum;
        }

        /// <summary>
        /// Carried from BeginLifecycle to EndLifecycle so that the finalizer undoes only a depth
        /// increase that its own prefix made, on the same plugin and player.
        /// </summary>
        private sealed class LifecycleState {
            internal Plugin Owner;
            internal global::Player Player;
            internal bool Entered;
        }

        /// <summary>
        /// Wraps Player.Save and Player.Load with a prefix and finalizer and confirms afterwards
        /// that both are in place. Any problem turns health off.
        /// </summary>
        private void InitializeLifecycle() {
            if(!healthReady)return;
            try {
                foreach(string operation in new[]{"Save","Load"})
                    harmony.Patch(typeof(Player).GetMethod(operation,Flags),
                        prefix:new HarmonyMethod(typeof(Plugin).GetMethod(
                            "BeginLifecycle",Flags)),
                        finalizer:new HarmonyMethod(typeof(Plugin).GetMethod(
                            "EndLifecycle",Flags)));
                lifecycleHooksReady=LifecycleHooksIntact();
                if(!lifecycleHooksReady)healthReady=false;
            } catch {healthReady=false;lifecycleHooksReady=false;}
        }
        /// <summary>
        /// True only when both Save and Load carry this plugin's BeginLifecycle prefix and
        /// EndLifecycle finalizer and no foreign patch.
        /// </summary>
        private bool LifecycleHooksIntact(){
            foreach(string operation in new[]{"Save","Load"}) {
                var patches=Harmony.GetPatchInfo(typeof(Player).GetMethod(operation,Flags));
                if(patches==null||ForeignPatches(patches)||
                    !patches.Prefixes.Any(p=>p.owner==Guid &&
                        p.PatchMethod==typeof(Plugin).GetMethod(
                            "BeginLifecycle",Flags)) ||
                    !patches.Finalizers.Any(p=>p.owner==Guid &&
                        p.PatchMethod==typeof(Plugin).GetMethod(
                            "EndLifecycle",Flags)))return false;
            }
            return true;
        }
        /// <summary>
        /// Harmony prefix on Player.Save and Player.Load for the cached player. It raises
        /// lifecycleDepth and suspends the bridge, handing it a save context when one can be
        /// captured. A call off the main thread, or any error, latches lifecycleFault.
        /// </summary>
        private static void BeginLifecycle(Player __instance,ref LifecycleState __state) {
            __state=null;Plugin p=live;
            // Other players, or a plugin without health support, leave __state null, so the
            // finalizer does nothing.
            if(p==null||!p.healthReady||__instance!=p.player)return;
            lock(p.healthGate){
                __state=new LifecycleState{Owner=p,Player=__instance,Entered=true};
                p.lifecycleDepth++;
                try{
                    Func<bool> context=null;
                    if(System.Threading.Thread.CurrentThread.ManagedThreadId==p.mainThread)
                        context=p.CaptureLifecycleContext();
                    else p.lifecycleFault=true;
                    if(p.bridge!=null){
                        if(context!=null) p.bridge.SuspendForSave(p.Stop,context);
                        else p.bridge.SuspendUntilReady(p.Stop);
                    }else p.Stop();
                }catch{p.lifecycleFault=true;p.Stop();}
            }
        }
        /// <summary>
        /// Harmony finalizer paired with BeginLifecycle. It lowers the depth and treats an
        /// exception thrown by the save or load as a lifecycle fault, then passes that exception
        /// through unchanged.
        /// </summary>
        private static Exception EndLifecycle(Player __instance,LifecycleState __state,
            Exception __exception) {
            if(__state==null||!__state.Entered)return __exception;
            Plugin p=__state.Owner;
            lock(p.healthGate){
                // After a reload the depth belongs to another instance, so a stale state must not
                // change it.
                if(p!=live||__state.Player!=__instance)return __exception;
                // Clamped at zero so that an unmatched exit cannot make the depth negative.
                p.lifecycleDepth=Math.Max(0,p.lifecycleDepth-1);
                if(__exception!=null){p.lifecycleFault=true;p.Stop();}
            }
            return __exception;
        }
        /// <summary>
        /// Captures the current player, network, world and scene and returns a check that stays
        /// true only while all of them are unchanged and the tolerant probe still gives
        /// SinglePlayer. Returns null if the bindings or player are not ready.
        /// </summary>
        private Func<bool> CaptureLifecycleContext() {
            if(!HealthBindingsCurrent()||player==null||(bool)loadingField.GetValue(player)||
                ProbeMode(true)!=PlayMode.SinglePlayer)return null;
            Player own=player;ZNet net=network;World ownWorld=world;int scene=sceneHandle;
            // The frame is read at the start and compared at the end, so a true result means that
            // every check ran within one frame.
            return delegate{int frame=UnityEngine.Time.frameCount;
                if(!HealthBindingsCurrent()||player!=own||network!=net||world!=ownWorld||
                    sceneHandle!=scene||ProbeMode(true)!=PlayMode.SinglePlayer)return false;
                return frame==UnityEngine.Time.frameCount &&
                    player==Player.m_localPlayer && network==ZNet.instance && world==ZNet.World;};
        }
        /// <summary>
        /// The ticket-based continuous path is used exactly when the health bindings are current;
        /// otherwise SetContinuous falls back to the path without tickets.
        /// </summary>
        private bool CurrentContinuityProfile() {
            return HealthBindingsCurrent();
        }
        private void ForgetContinuous(string id) {
            continuousTickets.Remove(id);
            active.Remove(id);
        }
        /// <summary>
        /// Throws unless a continuous operation is still valid: the same revision, bindings
        /// current, the same player and frame, a current ticket and a live lease, then
        /// single-player mode. Revision and frame are checked again after the mode probe.
        /// </summary>
        private void DemandContinuous(string id,AdmissionTicket ticket,Player own,int frame,
            long revision) {
            if(revision!=healthRevision||!CurrentContinuityProfile()||own==null||own!=player||
                own!=Player.m_localPlayer||UnityEngine.Time.frameCount!=frame||
                !bridge.IsAdmissionCurrent(ticket)||
                !ValheimRules.Lease(true,clock.ElapsedMilliseconds-lastCommand))
                throw new InvalidOperationException("Veralteter Dauerauftrag verworfen.");
            OfflinePolicy.Demand(Mode());
            if(revision!=healthRevision||frame!=UnityEngine.Time.frameCount)
                throw new InvalidOperationException("Veralteter Dauerauftrag verworfen.");
        }
        /// <summary>
        /// Turns a continuous feature on or off. Without current bindings it applies directly,
        /// refusing if health is ready but its bindings have lapsed. Otherwise the ticket is
        /// committed through the bridge, which records it and sets the feature active atomically.
        /// </summary>
        private void SetContinuous(Request request) {
            lock(healthGate){
                if(!request.Enabled){ForgetContinuous(request.Id);return;}
                OfflinePolicy.Demand(Mode());
                // For the weight features, the player's inventory is confirmed as its own before
                // anything changes.
                if(ValheimRules.IsWeightFeature(request.Id) && !OwnInventory(player.GetInventory()))
                    throw new InvalidOperationException("Eigenes Inventar nicht eindeutig bereit.");
                if(!CurrentContinuityProfile()) {
                    if(healthReady) throw new InvalidOperationException("Dauerauftrag ist nicht freigegeben.");
                    // Without tickets, a refill feature fills once right away, and a weight
                    // feature switches off its counterpart so that only one is active.
                    if(ValheimRules.IsRefillResource(request.Id)) Fill(request.Id,false);
                    else ForgetContinuous(request.Id=="zero-weight"?"low-weight":"zero-weight");
                    active.Add(request.Id);return;
                }
                Player own=player;int frame=UnityEngine.Time.frameCount;
                long revision=healthRevision;
                // The lease is refreshed before DemandContinuous so that its lease check measures
                // from this command.
                lastCommand=clock.ElapsedMilliseconds;
                DemandContinuous(request.Id,request.AcceptedTicket,own,frame,revision);
                // The commit action runs only if the ticket is still unused and current; it clears
                // the opposite weight feature and stores the ticket together with the active flag.
                if(!bridge.TryCommitGuarded(request.AcceptedTicket,delegate{
                    if(ValheimRules.IsWeightFeature(request.Id))
                        ForgetContinuous(request.Id=="zero-weight"?"low-weight":"zero-weight");
                    continuousTickets[request.Id]=request.AcceptedTicket;
                    active.Add(request.Id);}))
                    throw new InvalidOperationException("Dauerauftrag ist bereits verbraucht oder abgelaufen.");
                // The first refill uses the just-committed ticket and captured revision, so a stop
                // between commit and fill makes it fail.
                if(ValheimRules.IsRefillResource(request.Id))
                    Fill(request.Id,false,request.AcceptedTicket,revision);
            }
        }
        /// <summary>
        /// Per-frame refill for one resource. When health is not ready it fills without a ticket.
        /// Otherwise it needs a stored ticket; without one the feature is dropped.
        /// </summary>
        private void FillContinuous(string id) {
            lock(healthGate){
                if(!healthReady){Fill(id,false,null,0L);return;}
                AdmissionTicket ticket;
                if(!continuousTickets.TryGetValue(id,out ticket)){ForgetContinuous(id);return;}
                Fill(id,false,ticket,healthRevision);
            }
        }
        /// <summary>
        /// Confirms that a weight feature is still authorised before FilterWeight alters the
        /// weight. With health not ready there is no ticket to check, and a missing ticket gives
        /// false. A stale ticket throws, and FilterWeight then disables both weight features.
        /// </summary>
        private bool ContinuousWeight(string id) {
            if(!healthReady) return true;
            AdmissionTicket ticket;
            if(!continuousTickets.TryGetValue(id,out ticket)) return false;
            DemandContinuous(id,ticket,player,UnityEngine.Time.frameCount,healthRevision);
            return true;
        }
    }
}
