/*
 * A BepInEx plugin for a single-player game that adds money and upgrade points, speeds up one
 * running research or exploration job, and makes research and ingredient upgrades free. Awake
 * checks the executable and game assembly hashes and the reflected members, then installs Harmony
 * patches and registers Execute, Stop and Mode with an EngineBridge. Every Update pumps that
 * bridge, and at least every 250 ms Discover re-reads the live game objects, the mod folder and
 * the save file into cached gate flags. A toggle captures a stamp ("lease") that pins the exact
 * objects and save file, and each patched call re-checks it through LiveContinuousGate. Any failed
 * check calls FailLease, which switches every effect off and invalidates the bridge session.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using GarvaRel.Access;
using Newtonsoft.Json;
using UnityEngine;

namespace GarvaRel.Modules.BigPharma
{
    /// <summary>
    /// BepInEx loads this plugin only inside the named game process; Guid is also the Harmony owner
    /// id that ForeignPatch uses to tell this plugin's patches from anyone else's.
    /// </summary>
    [BepInPlugin(Guid, "Lanrenix Big Pharma Singleplayer", "0.4.1")]
    [BepInProcess("Big Pharma.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lanrenix.bigpharma.singleplayer";
        /// <summary>
        /// Reflection needs NonPublic here because most of the hooked game members are private;
        /// Public is included so the lookups still match if a member is public.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Upper-case hex SHA-256 digests, compared with the output of FileMatches; if either file
        /// differs, schema stays false and no hooks are installed.
        /// </summary>
        private const string ExecutableHash = "7900DCAA38658737C3A21CD5C42C1B43CD2F270622A0E5B442AE09ED25EA1660";
        private const string AssemblyHash = "08B6150753218F9E39EA99BA3F9123E2B3012231809820A933ED6A455305E964";
        /// <summary>
        /// The Harmony patch methods are static, so they reach the running instance through this
        /// field; OnDestroy clears it only when it still points at this instance.
        /// </summary>
        private static Plugin live;
        private EngineBridge bridge;
        private Harmony harmony;
        private MethodInfo researchTickMethod;
        private MethodInfo researchProgressMethod;  // exact (string)->int signature
        private MethodInfo explorationTickMethod;
        private MethodInfo explorationProgressMethod;
        private MethodInfo researchUpgradeClickMethod;       // parameterless void
        private MethodInfo researchUpgradeCostMethod;        // exact (int)->int
        private MethodInfo ingredientUpgradeClickMethod;      // parameterless void
        private MethodInfo ingredientUpgradeCostMethod;       // exact (int)->int
        private MethodInfo indicatorRefreshMethod;            // GameGUI indicator refresh
        private MethodInfo pointCircleUpdateMethod;           // UpgradePointCircle display
        private MethodInfo accumulatorUpdateMethod;           // UpgradeAccumulator display
        private Backbone backbone;
        private GameState game;
        private CompanyData player;
        private Money money;
        /// <summary>
        /// Backbone.paused is read by reflection in IsPaused, and Awake treats a missing field as a
        /// schema failure.
        /// </summary>
        private FieldInfo pausedField;
        private FieldInfo researchBoxesField;
        private FieldInfo researchMapField;
        private FieldInfo indicatorHiddenField;
        /// <summary>
        /// This monotonic clock is the time base for every age passed to BigPharmaRules: proof age,
        /// owner age and command age, all in milliseconds.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Holds the state of the pending native point-display redraw: queued, begun and ended
        /// across Update frames.
        /// </summary>
        private readonly PointDisplayRefresh pointDisplayRefresh = new PointDisplayRefresh();
        /// <summary>
        /// Managed id of the Unity main thread, taken in Awake; gates and hooks refuse to act on
        /// any other thread.
        /// </summary>
        private int mainThread;
        private int backboneCount;
        /// <summary>
        /// Point-circle and accumulator prefixes raise this and EndPointDisplayUpdate lowers it, so
        /// a non-zero value means a native display update is still on the stack and a queued redraw
        /// must wait.
        /// </summary>
        private int uiHookDepth; // depth counter for nested UI patches (research/ingredient points only)
        /// <summary>
        /// Stamp for pointDisplayRefresh.Queue and Begin, so the redraw can be placed relative to
        /// the frame in which it was requested.
        /// </summary>
        private long uiUpdateOrdinal; // increments once per Unity Update frame
        /// <summary>
        /// Snapshot of backbone, game and GUI at queue time; RefreshPointDisplays redraws only if
        /// the live objects are still these same instances.
        /// </summary>
        private Backbone refreshBackbone;
        private GameState refreshGame;
        private GameGUI refreshGui;
        /// <summary>
        /// Running totals of money and points this plugin added since the last save. SaveMatches
        /// adds them to the saved values to explain the live values, and sets each back to zero
        /// once a save holds the same value.
        /// </summary>
        private int ownMoneyDelta;
        private int ownResearchDelta;
        private int ownExplorationDelta;
        /// <summary>
        /// Starting these timestamps at -10000 makes every age look at least ten seconds old before
        /// the first Discover, command or owner change.
        /// </summary>
        private long proofAt = -10000;
        private long ownerSince = -10000;
        private long lastCommand = -10000;
        private long nextDiscovery;
        /// <summary>
        /// Starts true so nothing counts as owned until the first Discover has checked the loaded
        /// plugins and patches.
        /// </summary>
        private bool foreign = true;
        /// <summary>
        /// Cached results of the checks Discover runs every 250 ms; ActionMode and BridgeLeaseValid
        /// read them instead of recomputing.
        /// </summary>
        private bool schema;
        private bool achievementGate;
        private bool activeGameplay;
        private bool paused;
        private bool ownPlayer;
        private bool saveMatches;
        private bool autosaveOff;
        private bool dialogsClosed;
        /// <summary>
        /// Each ready flag is true only when its group of Harmony patches installed; a failed
        /// upgrade group also clears the research and exploration flags because UnpatchSelf removes
        /// both groups.
        /// </summary>
        private bool researchReady;
        private bool explorationReady;
        private bool upgradeReady;
        private bool fastResearchOn;
        private bool fastExplorationOn;
        private bool freeResearchOn;
        private bool freeIngredientOn;
        /// <summary>
        /// At most one of fastResearch and fastExploration is held at a time, because Execute
        /// clears the other stamp whenever one is enabled. freeUpgrades is shared by both
        /// free-upgrade toggles.
        /// </summary>
        private FastResearchStamp fastResearch;
        private FastExplorationStamp fastExploration;
        private FastSessionStamp freeUpgrades;
        /// <summary>
        /// Set only between a tick prefix and its finalizer for the leased object, so the static
        /// progress postfixes boost a value only inside that object's own IncrementProgress.
        /// </summary>
        private ResearchBox activeResearchBox;
        private DrugListItem activeExplorationItem;
        /// <summary>
        /// The upgrade click in progress, from its prefix to its finalizer. A second click starting
        /// while one is set fails the lease.
        /// </summary>
        private UpgradeClick researchClick;
        private UpgradeClick ingredientClick;
        /// <summary>
        /// How many times GetProgressPerTick ran during the current leased research tick;
        /// BoostResearchProgress passes the count to FirstOwnResearchCall before incrementing it.
        /// </summary>
        private int progressCalls;

        /// <summary>
        /// Unity calls Awake once. Everything that could later be patched is verified here first,
        /// and the bridge is created even when no hooks installed, so the money and point actions
        /// can still be checked against the live mode.
        /// </summary>
        private void Awake()
        {
            // Compared later with the current thread id, so work done on any other thread never
            // counts as active gameplay.
            mainThread = Thread.CurrentThread.ManagedThreadId;
            pausedField = typeof(Backbone).GetField("paused", InstanceFlags);
            // Verify the exact exe, assembly, and every private/public type, method,
            // and field used by the feature before hooking anything.
            schema = FileMatches(Process.GetCurrentProcess().MainModule.FileName, ExecutableHash) &&
                FileMatches(typeof(Backbone).Assembly.Location, AssemblyHash) &&
                pausedField != null &&
                typeof(Money).GetMethod("AddMoneyGUI", InstanceFlags, null, new[] { typeof(int) }, null) != null &&
                typeof(CompanyData.UpgradeData).GetMethod("AddProgress", InstanceFlags, null, new[] { typeof(double) }, null) != null &&
                typeof(GameGUI).GetMethod("UpdateUpgradePointIndicators", InstanceFlags, null, Type.EmptyTypes, null) != null &&
                typeof(BPSteamWorks).GetMethod("OnGameStart", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null) != null;
            // Each target is looked up with an exact parameter list. The return type is checked in
            // the if statements below, so a member with the same name but a different signature
            // gives null or fails the check instead of being patched.
            researchTickMethod = typeof(ResearchBox).GetMethod("IncrementProgress", InstanceFlags, null, Type.EmptyTypes, null);
            researchProgressMethod = typeof(ResearchBox).GetMethod("GetProgressPerTick", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
            explorationTickMethod = typeof(DrugListItem).GetMethod("IncrementProgress", InstanceFlags, null, Type.EmptyTypes, null);
            explorationProgressMethod = typeof(DrugListItem).GetMethod("GetExplorationProgress", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(string) }, null);
            researchUpgradeClickMethod = typeof(ResearchBox).GetMethod("OnUpgradeClick", InstanceFlags, null, Type.EmptyTypes, null);
            researchUpgradeCostMethod = typeof(ResearchSpec).GetMethod("GetUpgradeCost", InstanceFlags, null, new[] { typeof(int) }, null);
            ingredientUpgradeClickMethod = typeof(DrugListItem).GetMethod("UpgradeDrug", InstanceFlags, null, Type.EmptyTypes, null);
            ingredientUpgradeCostMethod = typeof(DrugSpec).GetMethod("GetUpgradeCost", InstanceFlags, null, new[] { typeof(int) }, null);
            indicatorRefreshMethod = typeof(GameGUI).GetMethod("UpdateUpgradePointIndicators", InstanceFlags, null, Type.EmptyTypes, null);
            pointCircleUpdateMethod = typeof(UpgradePointCircle).GetMethod("UpdatePoints", InstanceFlags, null, new[] { typeof(int) }, null);
            accumulatorUpdateMethod = typeof(UpgradeAccumulator).GetMethod("UpdateInfo", InstanceFlags, null, new[] { typeof(bool) }, null);
            indicatorHiddenField = typeof(GameGUI).GetField("upgradePointIndicatorsDisabled", InstanceFlags);
            researchBoxesField = typeof(ResearchMap).GetField("researchBoxes", InstanceFlags);
            researchMapField = typeof(ResearchBox).GetField("researchMap", InstanceFlags);
            // live is set before patching because a patched method can run as soon as Harmony
            // installs it.
            live = this;
            // Research and exploration are patched as one group: all four targets must resolve
            // with the expected return types and carry no patch from another owner.
            if (schema && researchTickMethod != null && researchTickMethod.ReturnType == typeof(void) &&
                researchProgressMethod != null && researchProgressMethod.ReturnType == typeof(int) &&
                explorationTickMethod != null && explorationTickMethod.ReturnType == typeof(void) &&
                explorationProgressMethod != null && explorationProgressMethod.ReturnType == typeof(int) &&
                // Abort if any foreign patch already owns any target.
                !ForeignPatch(Harmony.GetPatchInfo(researchTickMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(researchProgressMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(explorationTickMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(explorationProgressMethod)))
            {
                try
                {
                    // Tick methods get a prefix plus a finalizer, so cleanup runs even when the
                    // game's IncrementProgress throws; the static progress getters get postfixes
                    // that can rewrite __result.
                    harmony = new Harmony(Guid);
                    harmony.Patch(researchTickMethod,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BeginResearchTick", BindingFlags.NonPublic | BindingFlags.Static)),
                        null, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("EndResearchTick", BindingFlags.NonPublic | BindingFlags.Static)));
                    harmony.Patch(researchProgressMethod, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BoostResearchProgress", BindingFlags.NonPublic | BindingFlags.Static)));
                    harmony.Patch(explorationTickMethod,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BeginExplorationTick", BindingFlags.NonPublic | BindingFlags.Static)),
                        null, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("EndExplorationTick", BindingFlags.NonPublic | BindingFlags.Static)));
                    harmony.Patch(explorationProgressMethod, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BoostExplorationProgress", BindingFlags.NonPublic | BindingFlags.Static)));
                    researchReady = explorationReady = true;
                }
                catch (Exception exception)
                {
                    // Any failure undoes every patch this Harmony id made, so no partial group
                    // stays active.
                    harmony?.UnpatchSelf();
                    researchReady = explorationReady = false;
                    Logger.LogWarning("Forschungs-/Erkundungs-Hooks nicht bereit: " + exception.GetType().Name);
                }
            }
            // The upgrade group also needs the GUI indicator method, the hidden-indicators flag
            // and the research map fields to have the expected types. UpdateUpgradePointIndicators
            // is checked here for foreign patches but is not itself patched.
            if (schema && researchUpgradeClickMethod != null && researchUpgradeClickMethod.ReturnType == typeof(void) &&
                researchUpgradeCostMethod != null && researchUpgradeCostMethod.ReturnType == typeof(int) &&
                ingredientUpgradeClickMethod != null && ingredientUpgradeClickMethod.ReturnType == typeof(void) &&
                ingredientUpgradeCostMethod != null && ingredientUpgradeCostMethod.ReturnType == typeof(int) &&
                indicatorRefreshMethod != null && indicatorRefreshMethod.ReturnType == typeof(void) &&
                pointCircleUpdateMethod != null && pointCircleUpdateMethod.ReturnType == typeof(void) &&
                accumulatorUpdateMethod != null && accumulatorUpdateMethod.ReturnType == typeof(void) &&
                indicatorHiddenField != null && indicatorHiddenField.FieldType == typeof(bool) &&
                researchBoxesField != null && researchBoxesField.FieldType == typeof(System.Collections.Generic.List<ResearchBox>) &&
                researchMapField != null && researchMapField.FieldType == typeof(ResearchMap) &&
                !ForeignPatch(Harmony.GetPatchInfo(researchUpgradeClickMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(researchUpgradeCostMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(ingredientUpgradeClickMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(ingredientUpgradeCostMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(indicatorRefreshMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(pointCircleUpdateMethod)) &&
                !ForeignPatch(Harmony.GetPatchInfo(accumulatorUpdateMethod)))
            {
                try
                {
                    // Reuses the Harmony instance from the first group when one exists, so a
                    // single UnpatchSelf removes both groups.
                    harmony = harmony ?? new Harmony(Guid);
                    harmony.Patch(researchUpgradeClickMethod,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BeginResearchUpgrade", BindingFlags.NonPublic | BindingFlags.Static)),
                        null, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("EndResearchUpgrade", BindingFlags.NonPublic | BindingFlags.Static)));
                    harmony.Patch(researchUpgradeCostMethod, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("FreeResearchUpgradeCost", BindingFlags.NonPublic | BindingFlags.Static)));
                    harmony.Patch(ingredientUpgradeClickMethod,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BeginIngredientUpgrade", BindingFlags.NonPublic | BindingFlags.Static)),
                        null, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("EndIngredientUpgrade", BindingFlags.NonPublic | BindingFlags.Static)));
                    harmony.Patch(ingredientUpgradeCostMethod, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("FreeIngredientUpgradeCost", BindingFlags.NonPublic | BindingFlags.Static)));
                    // Both display hooks share the EndPointDisplayUpdate finalizer, which pairs
                    // with the uiHookDepth increment made in each prefix.
                    harmony.Patch(pointCircleUpdateMethod,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BeginPointCircleUpdate", BindingFlags.NonPublic | BindingFlags.Static)),
                        null, null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("EndPointDisplayUpdate", BindingFlags.NonPublic | BindingFlags.Static)));
                    // The accumulator is the only target that also gets a postfix:
                    // ProjectAccumulatorText overwrites the label after the native UpdateInfo has
                    // written it.
                    harmony.Patch(accumulatorUpdateMethod,
                        new HarmonyMethod(typeof(Plugin).GetMethod("BeginAccumulatorUpdate", BindingFlags.NonPublic | BindingFlags.Static)),
                        new HarmonyMethod(typeof(Plugin).GetMethod("ProjectAccumulatorText", BindingFlags.NonPublic | BindingFlags.Static)),
                        null,
                        new HarmonyMethod(typeof(Plugin).GetMethod("EndPointDisplayUpdate", BindingFlags.NonPublic | BindingFlags.Static)));
                    upgradeReady = true;
                }
                catch (Exception exception)
                {
                    // This UnpatchSelf also removes the research and exploration patches from the
                    // first block, which is why all three ready flags are cleared here.
                    harmony?.UnpatchSelf();
                    researchReady = explorationReady = upgradeReady = false;
                    Logger.LogWarning("Upgrade-Hooks nicht bereit: " + exception.GetType().Name);
                }
            }
            // The bridge calls Execute for requests, Stop when it ends a session and Mode to ask
            // which actions are currently allowed.
            bridge = new EngineBridge("bigpharma", Execute, Stop, Mode);
            Logger.LogInfo("Experimental0.4.1 / Steam4279322 / 1.08.12 / Unity4.7 x86; schema=" + schema + "; research=" + researchReady + "; exploration=" + explorationReady + "; upgrades=" + upgradeReady + "; keine Startaktionen.");
        }

        /// <summary>
        /// Runs every frame on the main thread. Work happens in a fixed order: the pending display
        /// redraw, then discovery at most every 250 ms, then the bridge pump, so requests see the
        /// freshest cached gates.
        /// </summary>
        private void Update()
        {
            if (bridge == null) { return; }
            try
            {
                // Counted before RefreshPointDisplays so the redraw compares against this frame's
                // number.
                uiUpdateOrdinal++;
                RefreshPointDisplays();
                // Discovery scans the scene and reads files, so it is rate-limited; with 250, the
                // first Discover runs at clock 0 and the next at 250 ms or later.
                if (clock.ElapsedMilliseconds >= nextDiscovery)
                {
                    nextDiscovery = clock.ElapsedMilliseconds + 250;
                    Discover();
                }
                bridge.Pump();
            }
            catch (Exception exception)
            {
                // Any exception from discovery or the bridge turns off all effects and invalidates
                // the session before logging, so nothing keeps running on stale state.
                Invalidate();
                Logger.LogWarning(exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Refreshes the cached objects and gate flags from the live scene and files, and revokes
        /// any held lease that no longer passes its save and target checks.
        /// </summary>
        private void Discover()
        {
            UnityEngine.Object[] active = UnityEngine.Object.FindObjectsOfType(typeof(Backbone));
            // With zero or several Backbone objects nothing is adopted; every reference becomes
            // null and the gates that depend on them fail.
            Backbone first = active.Length == 1 ? active[0] as Backbone : null;
            GameState activeGame = first == null ? null : first.currentGame;
            CompanyData activePlayer = activeGame == null ? null : activeGame.playerData;
            // Money is taken only while a game scene exists; in menus it stays null, which
            // OwnPlayer and BridgeLeaseValid reject.
            Money activeMoney = first == null || first.gameScene == null ? null : first.money;
            // If any of the four identities changes, for example after a new game loads, the old
            // session is torn down, the own-change deltas are zeroed because they described the
            // previous game, and ownerSince restarts the owner age.
            if (backbone != first || game != activeGame || player != activePlayer || money != activeMoney) { Invalidate(); backbone = first; game = activeGame; player = activePlayer; money = activeMoney; ownMoneyDelta = ownResearchDelta = ownExplorationDelta = 0; ownerSince = clock.ElapsedMilliseconds; }
            backboneCount = active.Length;
            // Counts as foreign if any other BepInEx plugin is loaded or any hooked target carries
            // a patch not made by this plugin.
            foreign = BepInEx.Bootstrap.Chainloader.PluginInfos.Keys.Any(key => key != Guid) ||
                (researchTickMethod != null && ForeignPatch(Harmony.GetPatchInfo(researchTickMethod))) ||
                (researchProgressMethod != null && ForeignPatch(Harmony.GetPatchInfo(researchProgressMethod))) ||
                (explorationTickMethod != null && ForeignPatch(Harmony.GetPatchInfo(explorationTickMethod))) ||
                (explorationProgressMethod != null && ForeignPatch(Harmony.GetPatchInfo(explorationProgressMethod))) ||
                (researchUpgradeClickMethod != null && ForeignPatch(Harmony.GetPatchInfo(researchUpgradeClickMethod))) ||
                (researchUpgradeCostMethod != null && ForeignPatch(Harmony.GetPatchInfo(researchUpgradeCostMethod))) ||
                (ingredientUpgradeClickMethod != null && ForeignPatch(Harmony.GetPatchInfo(ingredientUpgradeClickMethod))) ||
                (ingredientUpgradeCostMethod != null && ForeignPatch(Harmony.GetPatchInfo(ingredientUpgradeCostMethod))) ||
                (indicatorRefreshMethod != null && ForeignPatch(Harmony.GetPatchInfo(indicatorRefreshMethod))) ||
                (pointCircleUpdateMethod != null && ForeignPatch(Harmony.GetPatchInfo(pointCircleUpdateMethod))) ||
                (accumulatorUpdateMethod != null && ForeignPatch(Harmony.GetPatchInfo(accumulatorUpdateMethod)));
            // Order matters: OwnPlayer reads activeGameplay, and SaveMatches reads ownPlayer and
            // achievementGate, so those are computed first.
            activeGameplay = ActiveGameplay(); paused = IsPaused(); ownPlayer = OwnPlayer(); achievementGate = AchievementGate();
            autosaveOff = backbone != null && backbone.store != null && backbone.store.globalSave != null && string.Equals(backbone.store.globalSave.autosave, "off", StringComparison.OrdinalIgnoreCase);
            dialogsClosed = DialogsClosed();
            saveMatches = SaveMatches();
            // proofAt marks when these cached flags were last proven, and ActionMode passes their
            // age to BigPharmaRules.Mode.
            proofAt = clock.ElapsedMilliseconds;
            // The eligibility checks also advance each stamp's lastTick, so a tick counter that
            // moved backwards since the last check, as after reloading an earlier state, revokes
            // the lease.
            if ((fastResearch != null && (!FastSaveIdentity(fastResearch) || !ResearchTargetEligible())) ||
                (fastExploration != null && (!FastSaveIdentity(fastExploration) || !ExplorationTargetEligible())) ||
                (freeUpgrades != null && (!FastSaveIdentity(freeUpgrades) || !UpgradeSessionEligible()))) { Stop(); bridge.InvalidateSession(); }
        }

        /// <summary>
        /// True only on the main thread with exactly one Backbone in Game mode, with GUI and scene
        /// present and outside the map editor. Any exception, for example from a destroyed object,
        /// gives false.
        /// </summary>
        private bool ActiveGameplay()
        {
            try
            {
                return Thread.CurrentThread.ManagedThreadId == mainThread && backbone != null && backboneCount == 1 &&
                       backbone.mode == Backbone.Mode.Game && backbone.currentGame != null &&
                       backbone.gameGUI != null && backbone.gameScene != null && !backbone.currentGame.isMapEditor;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the private paused flag; if the field cannot be read, the game counts as not
        /// paused rather than failing discovery.
        /// </summary>
        private bool IsPaused()
        {
            try { return backbone != null && (bool)pausedField.GetValue(backbone); }
            catch { return false; }
        }

        /// <summary>
        /// Requires that the cached player is the company keyed "player", that all three money
        /// copies (Money, GameState, CompanyData) agree, and that the game is a normal run without
        /// free build or challenge.
        /// </summary>
        private bool OwnPlayer()
        {
            try
            {
                CompanyData keyed;
                return activeGameplay && game != null && player != null && money != null &&
                    string.Equals(player.player, "player", StringComparison.Ordinal) &&
                    game.companyByPlayer != null && game.companyByPlayer.TryGetValue("player", out keyed) && keyed == player &&
                    game.playerData == player && money.money == game.money && game.money == player.money &&
                    game.gameSettings != null && !game.gameSettings.freeBuild &&
                    string.IsNullOrEmpty(game.challengeId) && game.challengeComplete == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts only a session running under the expected mod: the store's mod path and the
        /// global save's mod path must both resolve to the same folder under the user's documents,
        /// and its manifest must name that mod.
        /// </summary>
        private bool AchievementGate()
        {
            if (backbone == null || backbone.store == null || backbone.store.globalSave == null || backbone.store.modInfo == null) { return false; }
            try
            {
                // The trailing separator matches the form NormalPath returns, so the
                // case-insensitive string comparisons line up.
                string root = Path.GetFullPath(JoinPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "Big Pharma", "Mods", "Lanrenix")) + Path.DirectorySeparatorChar;
                string expected = NormalPath(backbone.store.modPath), saveMod = NormalPath(backbone.store.globalSave.modPath);
                if (!string.Equals(expected, root, StringComparison.OrdinalIgnoreCase) || !string.Equals(saveMod, root, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(backbone.store.modInfo.modName, "Lanrenix", StringComparison.Ordinal)) { return false; }
                string manifest = Path.Combine(root, "modinfo.data");
                FileInfo info = new FileInfo(manifest);
                // Files under 10 bytes or over 4096 bytes are rejected before they are read or
                // parsed.
                if (!info.Exists || info.Length < 10 || info.Length > 4096) { return false; }
                ModMarker marker = JsonConvert.DeserializeObject<ModMarker>(File.ReadAllText(manifest));
                // Besides the manifest's name and description, exactly one folder in the Mods
                // directory may contain a modinfo.data, so any second installed mod fails the
                // gate.
                return marker != null && marker.modName == "Lanrenix" && marker.modDescription == "Lanrenix Singleplayer-Teststand" &&
                    Directory.GetDirectories(Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))).Count(path => File.Exists(Path.Combine(path, "modinfo.data"))) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// False while any save, load, yes/no or mods dialog exists in the scene.
        /// </summary>
        private bool DialogsClosed()
        {
            try
            {
                return UnityEngine.Object.FindObjectsOfType(typeof(SaveDialog)).Length == 0 &&
                    UnityEngine.Object.FindObjectsOfType(typeof(LoadDialog)).Length == 0 &&
                    UnityEngine.Object.FindObjectsOfType(typeof(YesNoDialog)).Length == 0 &&
                    UnityEngine.Object.FindObjectsOfType(typeof(ModsDialog)).Length == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the single top-level .sav in the saves folder whose name contains the marker, or
        /// null when there are none or several, or when the file is under 100 bytes or over 64 MiB.
        /// IO exceptions are not caught here; every caller wraps this in a try.
        /// </summary>
        private static FileInfo FindOneLanrenixSave()
        {
            string directory = Path.GetFullPath(JoinPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "Big Pharma", "Saves"));
            FileInfo[] candidates = new DirectoryInfo(directory)
                .GetFiles("*.sav", SearchOption.TopDirectoryOnly)
                .Where(file => file.Name.IndexOf("Lanrenix", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            if (candidates.Length != 1 || candidates[0].Length < 100 || candidates[0].Length > 64 * 1024 * 1024) { return null; }
            string full = Path.GetFullPath(candidates[0].FullName);
            // The resolved full path must lie inside the saves directory, with the separator
            // appended so a sibling folder whose name merely starts with the same text does not
            // match.
            return full.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? candidates[0] : null;
        }

        /// <summary>
        /// A lease stays valid only while that same save file has the path, length and last-write
        /// time recorded at capture, so any re-save or replacement of the file ends it.
        /// </summary>
        private bool FastSaveIdentity(FastSessionStamp lease)
        {
            try
            {
                FileInfo info = FindOneLanrenixSave();
                return lease != null && info != null && string.Equals(info.FullName, lease.savePath, StringComparison.OrdinalIgnoreCase) &&
                    info.Length == lease.saveLength && info.LastWriteTimeUtc == lease.saveWriteUtc;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks that the live game is the one on disk: the single marked save must agree on mod,
        /// scenario, face and DLC flag, and its tick may be at most one behind the live tick. Money
        /// and points must equal the saved values plus this plugin's own deltas.
        /// </summary>
        private bool SaveMatches()
        {
            if (!ownPlayer || !achievementGate || player.researchUpgrades == null || player.explorationUpgrades == null) { return false; }
            try
            {
                FileInfo info = FindOneLanrenixSave();
                if (info == null) { return false; }
                string path = Path.GetFullPath(info.FullName);
                SaveStamp save = JsonConvert.DeserializeObject<SaveStamp>(File.ReadAllText(path));
                // Example: with a saved tickNumber of 500, live ticks 500 and 501 pass; 502 or 499
                // fail.
                if (save == null || save.editor || save.challengeComplete != 0 || !string.IsNullOrEmpty(save.challengeId) ||
                    save.mod != "Lanrenix" || save.filename != Path.GetFileNameWithoutExtension(path) ||
                    save.mmDLCEnabled != backbone.mmDLCEnabled || save.playerFace != game.playerFace || save.scenarioId != game.scenarioId ||
                    save.tickNumber > backbone.tickManager.tickNumber || backbone.tickManager.tickNumber - save.tickNumber > 1 || save.companyDatas == null) { return false; }
                // The save must hold exactly one company for "player", with the same display name
                // and face as the live one.
                CompanyStamp[] companies = save.companyDatas.Where(item => item != null && item.player == "player").ToArray();
                if (companies.Length != 1 || companies[0].researchUpgrades == null || companies[0].explorationUpgrades == null ||
                    companies[0].displayName != player.displayName || companies[0].face != player.face) { return false; }
                CompanyStamp stamp = companies[0];
                // A delta is cleared once a newer save already holds the live value, so changes
                // captured by the save are not counted twice.
                if (stamp.money == player.money) { ownMoneyDelta = 0; }
                if (stamp.researchUpgrades.availableUpgradePoints == player.researchUpgrades.availableUpgradePoints) { ownResearchDelta = 0; }
                if (stamp.explorationUpgrades.availableUpgradePoints == player.explorationUpgrades.availableUpgradePoints) { ownExplorationDelta = 0; }
                // Example: saved money 1000, then AddMoney with a step of 10000 gives
                // ownMoneyDelta 10000 and live money 11000, and 1000 + 10000 matches. If the game
                // then spends money, the sum no longer matches and the result is false.
                return stamp.money + ownMoneyDelta == player.money &&
                    stamp.researchUpgrades.availableUpgradePoints + ownResearchDelta == player.researchUpgrades.availableUpgradePoints &&
                    stamp.explorationUpgrades.availableUpgradePoints + ownExplorationDelta == player.explorationUpgrades.availableUpgradePoints &&
                    BigPharmaRules.Same(stamp.researchUpgrades.progress, player.researchUpgrades.progress) &&
                    BigPharmaRules.Same(stamp.explorationUpgrades.progress, player.explorationUpgrades.progress);
            }
            catch { return false; }
        }

        /// <summary>
        /// Combines the cached flags with the ages since the last proof and the last owner change;
        /// all judging is done in BigPharmaRules.Mode.
        /// </summary>
        private PlayMode ActionMode() { return BigPharmaRules.Mode(schema, foreign, achievementGate, activeGameplay, paused, ownPlayer, saveMatches, autosaveOff, dialogsClosed, backboneCount, clock.ElapsedMilliseconds - proofAt, clock.ElapsedMilliseconds - ownerSince); }
        /// <summary>
        /// Used before any command that changes state, so the mode is judged on a Discover run just
        /// now rather than on cached flags.
        /// </summary>
        private PlayMode FreshActionMode()
        {
            bool owned = fastResearch != null || fastExploration != null || freeUpgrades != null;
            Discover();
            // If this Discover revoked every held stamp, the command gets PlayMode.Loading instead
            // of a mode computed after the teardown.
            if (owned && fastResearch == null && fastExploration == null && freeUpgrades == null) { return PlayMode.Loading; }
            return ActionMode();
        }
        /// <summary>
        /// The bridge's mode callback: the present action mode plus whether any held stamp still
        /// passes BridgeLeaseValid, merged by BigPharmaRules.BridgeMode.
        /// </summary>
        private PlayMode Mode()
        {
            PlayMode present = ActionMode();
            bool ownedTarget = BridgeLeaseValid(fastResearch, researchReady && ResearchTargetEligible()) ||
                BridgeLeaseValid(fastExploration, explorationReady && ExplorationTargetEligible()) ||
                BridgeLeaseValid(freeUpgrades, upgradeReady && UpgradeSessionEligible());
            return BigPharmaRules.BridgeMode(present, ownedTarget);
        }
        /// <summary>
        /// Confirms the research stamp still points at a live, staffed, unfinished job. On success
        /// it records the current tick as lastTick.
        /// </summary>
        private bool ResearchTargetEligible()
        {
            try
            {
                FastResearchStamp lease = fastResearch;
                if (lease == null || lease.box == null || !lease.box.isActiveAndEnabled || lease.spec == null || lease.progress == null ||
                    game == null || game.playerResearch == null || backbone == null || backbone.tickManager == null ||
                    backbone.gameGUI == null || backbone.gameGUI.workforceManager == null || backbone.gameGUI.workforceManager.dudesByBox == null) { return false; }
                // The box must still show the same spec and the same progress object, and the
                // game's own lookup for that spec must return that object too.
                if (lease.box.spec != lease.spec || lease.box.researchProgress != lease.progress || game.playerResearch.GetProgressBySpec(lease.spec) != lease.progress) { return false; }
                int staff;
                // The workforce manager must list between 1 and 100 staff for the box's workforce
                // box.
                if (lease.box.workforceBox == null || !backbone.gameGUI.workforceManager.dudesByBox.TryGetValue(lease.box.workforceBox, out staff) || staff <= 0 || staff > 100) { return false; }
                // The target is recomputed as adjusted duration times precision in long
                // arithmetic, and must equal the value captured at toggle time.
                long target = (long)lease.spec.GetAdjustedDuration() * ResearchProgress.GetPrecision();
                // Fails when progress has reached the target (the job is done) or the tick number
                // is lower than at the last check.
                if (target != lease.target || target <= 0 || target > BigPharmaRules.MaximumResearchTarget || lease.progress.progress < 0 || lease.progress.progress >= target || backbone.tickManager.tickNumber < lease.lastTick) { return false; }
                lease.lastTick = backbone.tickManager.tickNumber;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Same idea for exploration: the stamped list item must still be in the ingredient list,
        /// map to the same spec and progress object, and its location must be unlocked.
        /// </summary>
        private bool ExplorationTargetEligible()
        {
            try
            {
                FastExplorationStamp lease = fastExploration;
                if (lease == null || lease.item == null || !lease.item.isActiveAndEnabled || lease.spec == null || lease.spec.location == null || string.IsNullOrEmpty(lease.spec.location.type) ||
                    lease.progress == null || game == null || game.playerResearch == null || backbone == null || backbone.tickManager == null ||
                    backbone.gameGUI == null || backbone.gameGUI.ingredientsGUI == null || backbone.gameGUI.ingredientsGUI.drugList == null || backbone.gameGUI.workforceManager == null ||
                    backbone.gameGUI.workforceManager.dudesByBox == null || backbone.gameGUI.ingredientsGUI.drugList.drugList == null || !backbone.gameGUI.ingredientsGUI.drugList.drugList.Contains(lease.item) ||
                    lease.item.drugSpec != lease.spec || lease.item.ingredientProgress != lease.progress ||
                    game.playerResearch.GetIngredientProgressByNumber(lease.spec.ingredientNumber) != lease.progress || !game.playerResearch.GetLocationUnlocked(lease.spec.location.type)) { return false; }
                DrugSpec mapped;
                // The ingredient number must map back to exactly this spec in the game's table.
                if (game.ingredientsByNumber == null || !game.ingredientsByNumber.TryGetValue(lease.spec.ingredientNumber, out mapped) || mapped != lease.spec) { return false; }
                WorkforceBox collector = lease.item.workforceBox;
                int staff;
                if (collector == null || collector.type != WorkforceType.Ingredients || !collector.gameObject.activeSelf ||
                    !backbone.gameGUI.workforceManager.dudesByBox.TryGetValue(collector, out staff) || staff <= 0 || staff > 100) { return false; }
                // Exploration progress is treated as a 0–9999 scale, so the lease is held only
                // while the precision is exactly 10000 and progress is below it.
                if (IngredientProgress.GetPrecision() != 10000 || lease.progress.progress < 0 || lease.progress.progress >= 10000 || backbone.tickManager.tickNumber < lease.lastTick) { return false; }
                lease.lastTick = backbone.tickManager.tickNumber;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// The free-upgrade stamp has no single target; it needs the player's research link and
        /// both point counts within 0..MaximumPoints, finite progress values and a tick that has
        /// not moved backwards.
        /// </summary>
        private bool UpgradeSessionEligible()
        {
            try
            {
                FastSessionStamp lease = freeUpgrades;
                if (lease == null || game == null || player == null || backbone == null || backbone.tickManager == null || player.research == null || game.playerResearch != player.research ||
                    player.researchUpgrades == null || player.explorationUpgrades == null || player.researchUpgrades.availableUpgradePoints < 0 || player.researchUpgrades.availableUpgradePoints > BigPharmaRules.MaximumPoints ||
                    player.explorationUpgrades.availableUpgradePoints < 0 || player.explorationUpgrades.availableUpgradePoints > BigPharmaRules.MaximumPoints || double.IsNaN(player.researchUpgrades.progress) ||
                    double.IsInfinity(player.researchUpgrades.progress) || double.IsNaN(player.explorationUpgrades.progress) || double.IsInfinity(player.explorationUpgrades.progress) ||
                    backbone.tickManager.tickNumber < lease.lastTick) { return false; }
                lease.lastTick = backbone.tickManager.tickNumber;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Used for every stamp type despite the rule's name. runtime is true only when the cached
        /// objects are the very instances in the stamp and are still linked to each other in the
        /// live game.
        /// </summary>
        private bool BridgeLeaseValid(FastSessionStamp lease, bool targetEligible)
        {
            try
            {
                // All checks use ReferenceEquals, so an equal-looking object from a reloaded game
                // does not count.
                bool runtime = lease != null && backbone != null && game != null && player != null && money != null && Thread.CurrentThread.ManagedThreadId == mainThread &&
                    ReferenceEquals(backbone, lease.backbone) && ReferenceEquals(game, lease.game) && ReferenceEquals(player, lease.player) && ReferenceEquals(money, lease.money) &&
                    ReferenceEquals(backbone.currentGame, lease.game) && ReferenceEquals(game.playerData, lease.player) && ReferenceEquals(backbone.money, lease.money);
                // Passes the three ages, including time since the last command, so
                // BigPharmaRules.ResearchLease can expire a stamp that the cached proof no longer
                // covers.
                return BigPharmaRules.ResearchLease(schema, foreign, achievementGate, activeGameplay, ownPlayer, autosaveOff, dialogsClosed, runtime, FastSaveIdentity(lease),
                    targetEligible, backbone != null && backbone.mmDLCEnabled, backboneCount,
                    clock.ElapsedMilliseconds - proofAt, clock.ElapsedMilliseconds - ownerSince, clock.ElapsedMilliseconds - lastCommand);
            }
            catch { return false; }
        }
        /// <summary>
        /// Called from inside the patched game methods on each use. It recomputes the scene count,
        /// ownership, foreign patches, mod gate, autosave and dialogs live instead of trusting
        /// Discover's cache, and so passes a proof age of 0.
        /// </summary>
        private bool LiveContinuousGate(FastSessionStamp lease, bool ready, Func<bool> targetEligible)
        {
            try
            {
                if (lease == null || !ready || Thread.CurrentThread.ManagedThreadId != mainThread) { return false; }
                UnityEngine.Object[] backbones = UnityEngine.Object.FindObjectsOfType(typeof(Backbone));
                if (backbones.Length != 1 || !ReferenceEquals(backbones[0], lease.backbone) || !ReferenceEquals(backbone, lease.backbone) ||
                    !ReferenceEquals(backbone.currentGame, lease.game) || !ReferenceEquals(game, lease.game) || !ReferenceEquals(game.playerData, lease.player) ||
                    !ReferenceEquals(player, lease.player) || !ReferenceEquals(backbone.money, lease.money) || !ReferenceEquals(money, lease.money)) { return false; }
                // Unlike ActiveGameplay, this live check also requires the DLC flag to be off.
                bool activeNow = backbone.mode == Backbone.Mode.Game && backbone.gameGUI != null && backbone.gameScene != null && !game.isMapEditor && !backbone.mmDLCEnabled;
                CompanyData freshPlayer;
                bool ownNow = activeNow && string.Equals(player.player, "player", StringComparison.Ordinal) && game.companyByPlayer != null &&
                    game.companyByPlayer.TryGetValue("player", out freshPlayer) && ReferenceEquals(freshPlayer, player) && money.money == game.money && game.money == player.money &&
                    game.gameSettings != null && !game.gameSettings.freeBuild && string.IsNullOrEmpty(game.challengeId) && game.challengeComplete == 0;
                bool foreignNow = BepInEx.Bootstrap.Chainloader.PluginInfos.Keys.Any(key => key != Guid) ||
                    ForeignPatch(Harmony.GetPatchInfo(researchTickMethod)) || ForeignPatch(Harmony.GetPatchInfo(researchProgressMethod)) ||
                    ForeignPatch(Harmony.GetPatchInfo(explorationTickMethod)) || ForeignPatch(Harmony.GetPatchInfo(explorationProgressMethod)) ||
                    ForeignPatch(Harmony.GetPatchInfo(researchUpgradeClickMethod)) || ForeignPatch(Harmony.GetPatchInfo(researchUpgradeCostMethod)) ||
                    ForeignPatch(Harmony.GetPatchInfo(ingredientUpgradeClickMethod)) || ForeignPatch(Harmony.GetPatchInfo(ingredientUpgradeCostMethod)) ||
                    ForeignPatch(Harmony.GetPatchInfo(indicatorRefreshMethod)) || ForeignPatch(Harmony.GetPatchInfo(pointCircleUpdateMethod)) ||
                    ForeignPatch(Harmony.GetPatchInfo(accumulatorUpdateMethod));
                bool autosaveNow = backbone.store != null && backbone.store.globalSave != null && string.Equals(backbone.store.globalSave.autosave, "off", StringComparison.OrdinalIgnoreCase);
                // Any exception during these checks gives false, which the hooks turn into
                // FailLease.
                return BigPharmaRules.ResearchLease(schema, foreignNow, AchievementGate(), activeNow, ownNow, autosaveNow, DialogsClosed(), true, FastSaveIdentity(lease), targetEligible(),
                    backbone.mmDLCEnabled, backbones.Length, 0, clock.ElapsedMilliseconds - ownerSince, clock.ElapsedMilliseconds - lastCommand);
            }
            catch { return false; }
        }
        private bool LiveResearchGate() { return LiveContinuousGate(fastResearch, researchReady, ResearchTargetEligible); }
        private bool LiveExplorationGate() { return LiveContinuousGate(fastExploration, explorationReady, ExplorationTargetEligible); }
        private bool LiveUpgradeGate() { return LiveContinuousGate(freeUpgrades, upgradeReady, UpgradeSessionEligible); }

        /// <summary>
        /// Decides whether a research upgrade click may be made free, and captures the level, cost
        /// and point count that EndResearchUpgrade later compares against.
        /// </summary>
        private bool ResearchUpgradeTarget(ResearchBox box, out UpgradeClick click)
        {
            click = null;
            try
            {
                if (box == null || !box.isActiveAndEnabled || !box.gameObject.activeInHierarchy || box.spec == null || box.spec.upgrades == null || box.researchProgress == null ||
                    box.upgradeButton == null || !box.upgradeButton.gameObject.activeInHierarchy || game == null || game.gameSettings == null || game.gameSettings.upgradesDisabled ||
                    game.playerResearch == null || backbone == null || backbone.gameGUI == null || backbone.gameGUI.researchGUI == null || player.researchUpgrades == null) { return false; }
                ResearchMap map = backbone.gameGUI.researchGUI.researchMap;
                List<ResearchBox> boxes = map == null ? null : researchBoxesField.GetValue(map) as List<ResearchBox>;
                // The box must appear exactly once in the research map's private list of 1–256
                // boxes, and its private researchMap field must point back to that same map.
                if (boxes == null || boxes.Count < 1 || boxes.Count > 256 || boxes.Count(item => ReferenceEquals(item, box)) != 1 || researchMapField.GetValue(box) != map) { return false; }
                ResearchProgress progress = box.researchProgress;
                if (!ReferenceEquals(game.playerResearch.GetProgressBySpec(box.spec), progress) || !progress.IsResearched()) { return false; }
                int originalLevel = progress.upgradeLevel, points = player.researchUpgrades.availableUpgradePoints;
                // The level is limited to 0–15 so the shift below stays small.
                if (originalLevel < 0 || originalLevel >= 16) { return false; }
                // nativeCost is computed as 1 shifted left by the level: level 0 costs 1, level 3
                // costs 8, level 15 costs 32768.
                int nativeCost = 1 << originalLevel;
                // BigPharmaRules.UpgradeTarget receives the number of upgrades the spec defines,
                // so it can reject a box with no level left.
                if (!BigPharmaRules.UpgradeTarget(originalLevel, box.spec.upgrades.Length, points, nativeCost)) { return false; }
                click = new UpgradeClick { owner = box, spec = box.spec, progress = progress, level = originalLevel, nativeCost = nativeCost, points = points };
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// The ingredient counterpart of ResearchUpgradeTarget. The item must appear once in a
        /// 1–256 entry drug list and map back to its spec, and the ingredient must already be
        /// discovered.
        /// </summary>
        private bool IngredientUpgradeTarget(DrugListItem item, out UpgradeClick click)
        {
            click = null;
            try
            {
                if (item == null || !item.isActiveAndEnabled || !item.gameObject.activeInHierarchy || item.drugSpec == null || item.ingredientProgress == null ||
                    item.upgradeButton == null || !item.upgradeButton.gameObject.activeInHierarchy || game == null || game.gameSettings == null || game.gameSettings.upgradesDisabled ||
                    game.playerResearch == null || game.ingredientsByNumber == null || backbone == null || backbone.gameGUI == null || backbone.gameGUI.ingredientsGUI == null ||
                    backbone.gameGUI.ingredientsGUI.drugList == null || player.explorationUpgrades == null) { return false; }
                List<DrugListItem> items = backbone.gameGUI.ingredientsGUI.drugList.drugList;
                if (items == null || items.Count < 1 || items.Count > 256 || items.Count(entry => ReferenceEquals(entry, item)) != 1) { return false; }
                DrugSpec mapped;
                if (!game.ingredientsByNumber.TryGetValue(item.drugSpec.ingredientNumber, out mapped) || mapped != item.drugSpec) { return false; }
                IngredientProgress progress = item.ingredientProgress;
                if (!ReferenceEquals(game.playerResearch.GetIngredientProgressByNumber(item.drugSpec.ingredientNumber), progress) || !progress.IsDiscovered()) { return false; }
                int originalLevel = progress.upgradeLevel, points = player.explorationUpgrades.availableUpgradePoints;
                if (originalLevel < 0 || originalLevel >= 16) { return false; }
                int nativeCost = 1 << originalLevel;
                // Ingredients pass a fixed 5 where research passes its spec's upgrade count.
                if (!BigPharmaRules.UpgradeTarget(originalLevel, 5, points, nativeCost)) { return false; }
                click = new UpgradeClick { owner = item, spec = item.drugSpec, progress = progress, level = originalLevel, nativeCost = nativeCost, points = points };
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Builds the shared free-upgrade stamp. It throws with a user-facing message instead of
        /// returning null, so Execute reports the failure through the bridge.
        /// </summary>
        private FastSessionStamp CaptureUpgradeSession()
        {
            if (!upgradeReady || backbone == null || backbone.mmDLCEnabled || game == null || game.playerResearch == null || player == null || player.researchUpgrades == null || player.explorationUpgrades == null || backbone.tickManager == null)
            { throw new InvalidOperationException("Upgrade-Sitzung ist nicht bereit oder DLC-Perks könnten verändert werden."); }
            FileInfo info = FindOneLanrenixSave();
            if (info == null) { throw new InvalidOperationException("Der bestätigte Lanrenix-Testspielstand fehlt."); }
            return new FastSessionStamp { backbone = backbone, game = game, player = player, money = money, savePath = info.FullName, saveLength = info.Length, saveWriteUtc = info.LastWriteTimeUtc, lastTick = backbone.tickManager.tickNumber };
        }
        /// <summary>
        /// Captures the single running, staffed research job. It throws when zero or several
        /// qualify, so fast research never has to choose between jobs.
        /// </summary>
        private FastResearchStamp CaptureResearch()
        {
            if (!researchReady || backbone.mmDLCEnabled || game.playerResearch == null || backbone.gameGUI == null || backbone.gameGUI.workforceManager == null) { throw new InvalidOperationException("Forschung ist in dieser Sitzung nicht bereit oder DLC-Perks könnten verändert werden."); }
            List<ResearchBox> active = new List<ResearchBox>();
            foreach (ResearchBox box in UnityEngine.Object.FindObjectsOfType(typeof(ResearchBox)))
            {
                int staff;
                // A box qualifies when it is active, not yet researched, has non-negative progress
                // and at least one assigned worker.
                if (box != null && box.isActiveAndEnabled && box.spec != null && box.researchProgress != null && box.researchProgress.progress >= 0 && !box.researchProgress.IsResearched() && box.workforceBox != null && backbone.gameGUI.workforceManager.dudesByBox.TryGetValue(box.workforceBox, out staff) && staff > 0)
                { active.Add(box); }
            }
            if (active.Count != 1) { throw new InvalidOperationException("Genau einen laufenden eigenen Forschungsauftrag mit Personal wählen."); }
            ResearchBox chosen = active[0];
            ResearchProgress progress = chosen.researchProgress;
            // Example: an adjusted duration of 30 with a precision of 1000 gives a target of 30000
            // progress units.
            long target = (long)chosen.spec.GetAdjustedDuration() * ResearchProgress.GetPrecision();
            // The game's native per-tick progress for "player" must be positive; with zero speed
            // the job would never advance.
            if (target <= 0 || target > BigPharmaRules.MaximumResearchTarget || progress.progress >= target || ResearchBox.GetProgressPerTick("player") <= 0)
            { throw new InvalidOperationException("Forschungsfortschritt liegt außerhalb der geprüften Grenze."); }
            FileInfo info = FindOneLanrenixSave();
            if (info == null) { throw new InvalidOperationException("Der bestätigte Lanrenix-Testspielstand fehlt."); }
            return new FastResearchStamp { backbone = backbone, game = game, player = player, money = money, box = chosen, spec = chosen.spec, progress = progress, savePath = info.FullName, saveLength = info.Length, saveWriteUtc = info.LastWriteTimeUtc, target = (int)target, lastTick = backbone.tickManager.tickNumber };
        }
        /// <summary>
        /// Captures the single running, staffed exploration job, using the same checks that
        /// ExplorationTargetEligible repeats on later ticks.
        /// </summary>
        private FastExplorationStamp CaptureExploration()
        {
            if (!explorationReady || backbone.mmDLCEnabled || game.playerResearch == null || game.ingredientsByNumber == null || backbone.gameGUI == null || backbone.gameGUI.ingredientsGUI == null ||
                backbone.gameGUI.ingredientsGUI.drugList == null || backbone.gameGUI.workforceManager == null || backbone.gameGUI.workforceManager.dudesByBox == null || IngredientProgress.GetPrecision() != 10000)
            { throw new InvalidOperationException("Erkundung ist in dieser Sitzung nicht bereit oder DLC-Perks könnten verändert werden."); }
            List<DrugListItem> active = new List<DrugListItem>();
            foreach (DrugListItem item in backbone.gameGUI.ingredientsGUI.drugList.drugList)
            {
                int staff;
                DrugSpec mapped;
                if (item != null && item.isActiveAndEnabled && item.drugSpec != null && item.drugSpec.location != null && !string.IsNullOrEmpty(item.drugSpec.location.type) && item.ingredientProgress != null &&
                    item.ingredientProgress.progress >= 0 && item.ingredientProgress.progress < 10000 && item.workforceBox != null && item.workforceBox.type == WorkforceType.Ingredients &&
                    item.workforceBox.gameObject.activeSelf && game.playerResearch.GetLocationUnlocked(item.drugSpec.location.type) && game.ingredientsByNumber.TryGetValue(item.drugSpec.ingredientNumber, out mapped) && mapped == item.drugSpec &&
                    ReferenceEquals(game.playerResearch.GetIngredientProgressByNumber(item.drugSpec.ingredientNumber), item.ingredientProgress) && backbone.gameGUI.workforceManager.dudesByBox.TryGetValue(item.workforceBox, out staff) && staff > 0 && staff <= 100)
                { active.Add(item); }
            }
            if (active.Count != 1) { throw new InvalidOperationException("Genau einen laufenden eigenen Erkundungsauftrag mit Personal wählen."); }
            DrugListItem chosen = active[0];
            // The native exploration rate for this location and "player" must be positive before
            // the stamp is taken.
            if (DrugListItem.GetExplorationProgress(chosen.drugSpec.location.type, "player") <= 0) { throw new InvalidOperationException("Erkundungsfortschritt liegt außerhalb der geprüften Grenze."); }
            FileInfo info = FindOneLanrenixSave();
            if (info == null) { throw new InvalidOperationException("Der bestätigte Lanrenix-Testspielstand fehlt."); }
            return new FastExplorationStamp { backbone = backbone, game = game, player = player, money = money, item = chosen, spec = chosen.drugSpec, progress = chosen.ingredientProgress, savePath = info.FullName, saveLength = info.Length, saveWriteUtc = info.LastWriteTimeUtc, lastTick = backbone.tickManager.tickNumber };
        }
        /// <summary>
        /// Counts any prefix, postfix, transpiler or finalizer as foreign if its owner is not this
        /// Guid or its method is not declared in Plugin. A null patch set means the target is
        /// unpatched and returns false.
        /// </summary>
        private static bool ForeignPatch(Patches patches) { return patches != null && patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers).Any(p => p.owner != Guid || p.PatchMethod.DeclaringType != typeof(Plugin)); }

        // Hooks stay passive unless the user command set the progress flag.
        // Parameter order exactly matches each private target.
        private static void BeginResearchTick(ResearchBox __instance, ref bool __state)
        {
            // This runs for every research box's tick, so it always clears the per-tick state
            // first. Only the stamped box, while fast research is on and the live gate passes,
            // arms the boost and sets __state so the finalizer knows it was armed.
            __state = false; Plugin p = Plugin.live; if (p == null) { return; } p.activeResearchBox = null; p.progressCalls = 0;
            try { if (!p.fastResearchOn || p.fastResearch == null || !ReferenceEquals(__instance, p.fastResearch.box)) { return; }
                if (!p.LiveResearchGate()) { p.FailLease(); return; } p.activeResearchBox = __instance; __state = true; }
            catch { p.FailLease(); }
        }
        /// <summary>
        /// Postfix on the static per-tick getter. It acts only while a stamped tick is running and
        /// only for "player", so calls made for rivals or outside that tick keep the native value.
        /// </summary>
        private static void BoostResearchProgress(string player, ref int __result)
        {
            Plugin p = Plugin.live; if (p == null || p.activeResearchBox == null || p.fastResearch == null || !p.fastResearchOn || !string.Equals(player, "player", StringComparison.Ordinal)) { return; }
            // The post-increment gives FirstOwnResearchCall 0 on the first getter call in this
            // tick and 1, 2, … on later ones.
            if (!BigPharmaRules.FirstOwnResearchCall(player, p.progressCalls++)) { return; }
            try { if (!p.LiveResearchGate()) { p.FailLease(); return; }
                // The accelerated value is derived from the native result, the current progress
                // and the captured target.
                __result = BigPharmaRules.AcceleratedResearch(__result, p.fastResearch.progress.progress, p.fastResearch.target); }
            catch { p.FailLease(); }
        }
        /// <summary>
        /// Finalizer: clears the armed state whether or not the game threw. It fails the lease only
        /// if this prefix armed the tick, and returns the exception unchanged so the game still
        /// sees it.
        /// </summary>
        private static Exception EndResearchTick(bool __state, Exception __exception)
        {
            Plugin p = Plugin.live; if (p != null) { p.activeResearchBox = null; p.progressCalls = 0; if (__state && __exception != null) { p.FailLease(); } } return __exception;
        }
        /// <summary>
        /// Same flow as BeginResearchTick for ingredient items, without a call counter.
        /// </summary>
        private static void BeginExplorationTick(DrugListItem __instance, ref bool __state)
        {
            __state = false; Plugin p = Plugin.live; if (p == null) { return; } p.activeExplorationItem = null;
            try { if (!p.fastExplorationOn || p.fastExploration == null || !ReferenceEquals(__instance, p.fastExploration.item)) { return; }
                if (!p.LiveExplorationGate()) { p.FailLease(); return; } p.activeExplorationItem = __instance; __state = true; }
            catch { p.FailLease(); }
        }
        /// <summary>
        /// OwnExplorationCall checks that the getter was called for "player" and for the stamped
        /// spec's location type before the value is changed.
        /// </summary>
        private static void BoostExplorationProgress(string locationType, string player, ref int __result)
        {
            Plugin p = Plugin.live; if (p == null || p.activeExplorationItem == null || p.fastExploration == null || !p.fastExplorationOn || !BigPharmaRules.OwnExplorationCall(locationType, player, p.fastExploration.spec.location.type)) { return; }
            try { if (!p.LiveExplorationGate()) { p.FailLease(); return; } __result = BigPharmaRules.AcceleratedExploration(__result, p.fastExploration.progress.progress); }
            catch { p.FailLease(); }
        }
        /// <summary>
        /// Mirrors EndResearchTick for exploration ticks.
        /// </summary>
        private static Exception EndExplorationTick(bool __state, Exception __exception)
        {
            Plugin p = Plugin.live; if (p != null) { p.activeExplorationItem = null; if (__state && __exception != null) { p.FailLease(); } } return __exception;
        }
        /// <summary>
        /// Prefix on the research upgrade click. A click already in progress of either kind, or a
        /// failed live gate or target check, ends every effect instead of charging normally.
        /// </summary>
        private static void BeginResearchUpgrade(ResearchBox __instance, ref UpgradeClick __state)
        {
            __state = null; Plugin p = Plugin.live; if (p == null || !p.freeResearchOn) { return; }
            // FailLease turns freeResearchOn off, so the click then proceeds under native cost
            // rules.
            try { if (p.researchClick != null || p.ingredientClick != null || !p.LiveUpgradeGate()) { p.FailLease(); return; }
                UpgradeClick target; if (!p.ResearchUpgradeTarget(__instance, out target)) { p.FailLease(); return; }
                p.researchClick = __state = target; }
            catch { p.FailLease(); }
        }
        /// <summary>
        /// Postfix on the upgrade cost getter. __0 is the requested level and __result the game's
        /// cost. It handles at most two calls per click; later calls keep the native cost.
        /// </summary>
        private static void FreeResearchUpgradeCost(ResearchSpec __instance, int __0, ref int __result)
        {
            Plugin p = Plugin.live; if (p == null || p.researchClick == null) { return; } UpgradeClick click = p.researchClick;
            if (click.costCalls >= 2) { return; }
            // exact requires that the queried spec is the clicked one and that the box still holds
            // the captured progress object.
            try { bool exact = ReferenceEquals(__instance, click.spec) && ReferenceEquals(((ResearchBox)click.owner).researchProgress, click.progress);
                UpgradeCostDisposition disposition = BigPharmaRules.BoundUpgradeCost(p.freeResearchOn && p.LiveUpgradeGate(), exact, click.costCalls, __0, click.level, __result, click.nativeCost);
                // Abort throws an exception that leaves the click unfinished. Deny ends every
                // effect and keeps the native cost. Native leaves the cost as is. The remaining
                // case zeroes the cost and counts the call.
                if (disposition == UpgradeCostDisposition.Abort) { throw new UpgradeAbortException(); }
                if (disposition == UpgradeCostDisposition.Deny) { p.FailLease(); return; }
                if (disposition == UpgradeCostDisposition.Native) { return; }
                // costCalls grows only on a zeroed cost, so a value of 1 means the click was
                // already partly made free.
                __result = 0; click.costCalls++; }
            catch (UpgradeAbortException) { throw; }
            catch { if (click.costCalls == 1) { throw new UpgradeAbortException(); } p.FailLease(); }
        }
        /// <summary>
        /// Finalizer for the research click: always clears researchClick. It then either swallows
        /// this plugin's own abort or verifies that the click raised the level and left the points
        /// as expected.
        /// </summary>
        private static Exception EndResearchUpgrade(UpgradeClick __state, Exception __exception)
        {
            Plugin p = Plugin.live; if (p == null) { return __exception; } p.researchClick = null;
            if (__state == null) { return __exception; }
            // An abort after exactly one zeroed cost means the click was stopped on purpose. The
            // lease is failed and null is returned, so the exception does not reach the game.
            if (__exception != null && __exception.GetType() == typeof(UpgradeAbortException) && __state.costCalls == 1) { p.FailLease(); return null; }
            try { ResearchProgress progress = __state.progress as ResearchProgress;
                // CompletedFreeUpgrade compares the zeroed call count, the old and new level, and
                // the points before and after. Any mismatch, or any other exception, ends all
                // effects.
                if (__exception != null || progress == null || !BigPharmaRules.CompletedFreeUpgrade(__state.costCalls, __state.level, progress.upgradeLevel, __state.points, p.player.researchUpgrades.availableUpgradePoints)) { p.FailLease(); } }
            catch { p.FailLease(); }
            return __exception;
        }
        /// <summary>
        /// The ingredient counterpart of BeginResearchUpgrade, guarded by freeIngredientOn.
        /// </summary>
        private static void BeginIngredientUpgrade(DrugListItem __instance, ref UpgradeClick __state)
        {
            __state = null; Plugin p = Plugin.live; if (p == null || !p.freeIngredientOn) { return; }
            try { if (p.ingredientClick != null || p.researchClick != null || !p.LiveUpgradeGate()) { p.FailLease(); return; }
                UpgradeClick target; if (!p.IngredientUpgradeTarget(__instance, out target)) { p.FailLease(); return; }
                p.ingredientClick = __state = target; }
            catch { p.FailLease(); }
        }
        /// <summary>
        /// Same cost handling as FreeResearchUpgradeCost, for DrugSpec and the ingredient click.
        /// </summary>
        private static void FreeIngredientUpgradeCost(DrugSpec __instance, int __0, ref int __result)
        {
            Plugin p = Plugin.live; if (p == null || p.ingredientClick == null) { return; } UpgradeClick click = p.ingredientClick;
            if (click.costCalls >= 2) { return; }
            try { bool exact = ReferenceEquals(__instance, click.spec) && ReferenceEquals(((DrugListItem)click.owner).ingredientProgress, click.progress);
                UpgradeCostDisposition disposition = BigPharmaRules.BoundUpgradeCost(p.freeIngredientOn && p.LiveUpgradeGate(), exact, click.costCalls, __0, click.level, __result, click.nativeCost);
                if (disposition == UpgradeCostDisposition.Abort) { throw new UpgradeAbortException(); }
                if (disposition == UpgradeCostDisposition.Deny) { p.FailLease(); return; }
                if (disposition == UpgradeCostDisposition.Native) { return; }
                __result = 0; click.costCalls++; }
            catch (UpgradeAbortException) { throw; }
            catch { if (click.costCalls == 1) { throw new UpgradeAbortException(); } p.FailLease(); }
        }
        /// <summary>
        /// Mirrors EndResearchUpgrade, checking against the exploration point count.
        /// </summary>
        private static Exception EndIngredientUpgrade(UpgradeClick __state, Exception __exception)
        {
            Plugin p = Plugin.live; if (p == null) { return __exception; } p.ingredientClick = null;
            if (__state == null) { return __exception; }
            if (__exception != null && __exception.GetType() == typeof(UpgradeAbortException) && __state.costCalls == 1) { p.FailLease(); return null; }
            try { IngredientProgress progress = __state.progress as IngredientProgress;
                if (__exception != null || progress == null || !BigPharmaRules.CompletedFreeUpgrade(__state.costCalls, __state.level, progress.upgradeLevel, __state.points, p.player.explorationUpgrades.availableUpgradePoints)) { p.FailLease(); } }
            catch { p.FailLease(); }
            return __exception;
        }

        /// <summary>
        /// Prefix on the point circle's update. __0 is the point count being shown, and it can be
        /// replaced with BigPharmaRules.VisualPointArgument while a free-upgrade toggle is on. The
        /// depth counter rises before anything else, so the shared finalizer can always pair with
        /// it.
        /// </summary>
        private static void BeginPointCircleUpdate(UpgradePointCircle __instance, ref int __0, ref Plugin __state)
        {
            __state = Plugin.live;
            Plugin p = __state; if (p == null) { return; }
            p.uiHookDepth++;
            try {
                GameGUI gui = p.backbone == null ? null : p.backbone.gameGUI;
                if (gui == null || __instance == null) { return; }
                bool researchCircle = ReferenceEquals(__instance, gui.researchPointCircle), ingredientCircle = ReferenceEquals(__instance, gui.ingredientPointCircle);
                // If the instance matches both GUI circles at once, the lease fails; if it matches
                // neither, the circle is left alone.
                if (researchCircle == ingredientCircle) { if (researchCircle) { p.FailLease(); } return; }
                if ((researchCircle && !p.freeResearchOn) || (ingredientCircle && !p.freeIngredientOn)) { return; }
                if (__instance.type != (researchCircle ? UpgradePointIndicator.IndicatorType.Science : UpgradePointIndicator.IndicatorType.Exploration) || p.game == null ||
                    p.player == null || p.game.gameSettings == null) { p.FailLease(); return; }
                if (p.game.gameSettings.upgradesDisabled || (bool)p.indicatorHiddenField.GetValue(gui)) { return; }
                if (!p.LiveUpgradeGate()) { p.FailLease(); return; }
                int points = researchCircle ? p.player.researchUpgrades.availableUpgradePoints : p.player.explorationUpgrades.availableUpgradePoints;
                // The argument must equal the live point count; any other value means the call did
                // not come from the normal indicator update, so the effect is ended.
                if (__0 != points) { p.FailLease(); return; }
                // The four true arguments mean every precondition was already checked above; only
                // the point count still goes to ProjectPointDisplay.
                if (BigPharmaRules.ProjectPointDisplay(true, true, true, true, points)) { __0 = BigPharmaRules.VisualPointArgument; } else { p.FailLease(); }
            } catch { p.FailLease(); }
        }
        /// <summary>
        /// The prefix only raises the depth counter; the text is changed in the postfix, after the
        /// native UpdateInfo has written its own value.
        /// </summary>
        private static void BeginAccumulatorUpdate(ref Plugin __state)
        {
            __state = Plugin.live;
            if (__state != null) { __state.uiHookDepth++; }
        }
        /// <summary>
        /// Postfix on the accumulator. It identifies the research or ingredient hirer's accumulator
        /// and, while the matching free toggle is on and the live gate holds, overwrites the shown
        /// points with "99".
        /// </summary>
        private static void ProjectAccumulatorText(UpgradeAccumulator __instance, Plugin __state)
        {
            Plugin p = __state; if (p == null || !ReferenceEquals(Plugin.live, p) || __instance == null) { return; }
            try { GameGUI gui = p.backbone == null ? null : p.backbone.gameGUI;
                if (gui == null || p.game == null || p.player == null || p.game.gameSettings == null) { return; }
                bool researchBox = gui.researchGUI != null && gui.researchGUI.workforceHirer != null && ReferenceEquals(__instance, gui.researchGUI.workforceHirer.upgradeAccumulator);
                bool ingredientBox = gui.ingredientsGUI != null && gui.ingredientsGUI.workforceHirer != null && ReferenceEquals(__instance, gui.ingredientsGUI.workforceHirer.upgradeAccumulator);
                if (researchBox == ingredientBox) { if (researchBox) { p.FailLease(); } return; }
                if ((researchBox && !p.freeResearchOn) || (ingredientBox && !p.freeIngredientOn) || p.game.gameSettings.upgradesDisabled) { return; }
                if (!p.LiveUpgradeGate()) { p.FailLease(); return; }
                int points = researchBox ? p.player.researchUpgrades.availableUpgradePoints : p.player.explorationUpgrades.availableUpgradePoints;
                // Only the label text changes; the player's stored point count is never written
                // here.
                if (BigPharmaRules.ProjectPointDisplay(true, true, true, true, points)) { __instance.upgradePoints.text = "99"; } else { p.FailLease(); }
            } catch { p.FailLease(); }
        }
        /// <summary>
        /// Shared finalizer for both display hooks. A depth that is already 0 means the prefix and
        /// finalizer got out of step, and that also fails the lease. The exception is returned
        /// unchanged.
        /// </summary>
        private static Exception EndPointDisplayUpdate(Plugin __state, Exception __exception)
        {
            if (__state != null) {
                if (__state.uiHookDepth > 0) { __state.uiHookDepth--; }
                else { __state.FailLease(); }
                if (__exception != null) { __state.FailLease(); } }
            return __exception;
        }

        /// <summary>
        /// Builds the bridge reply. Values always include money and both point counts (0 without a
        /// player), but toggle entries and capabilities appear only for hook groups that installed.
        /// </summary>
        private Reply Snapshot()
        {
            Dictionary<string, double> values = new Dictionary<string, double>();
            // Both money actions report the same current money value under their own ids.
            values.Add("money10k", player == null ? 0 : player.money);
            values.Add("money500k", player == null ? 0 : player.money);
            values.Add("research-point1", player == null || player.researchUpgrades == null ? 0 : player.researchUpgrades.availableUpgradePoints);
            values.Add("ingredient-point1", player == null || player.explorationUpgrades == null ? 0 : player.explorationUpgrades.availableUpgradePoints);
            if (researchReady) { values.Add("fast-research", fastResearchOn ? 1 : 0); }
            if (explorationReady) { values.Add("fast-exploration", fastExplorationOn ? 1 : 0); }
            if (upgradeReady) { values.Add("free-research-upgrades", freeResearchOn ? 1 : 0); values.Add("free-ingredient-upgrades", freeIngredientOn ? 1 : 0); }
            List<string> capabilities = new List<string>(new[] { "money10k", "money500k", "research-point1", "ingredient-point1" });
            if (researchReady) { capabilities.Add("fast-research"); }
            if (explorationReady) { capabilities.Add("fast-exploration"); }
            if (upgradeReady) { capabilities.Add("free-research-upgrades"); capabilities.Add("free-ingredient-upgrades"); }
            List<string> active = new List<string>();
            if (fastResearchOn) { active.Add("fast-research"); }
            if (fastExplorationOn) { active.Add("fast-exploration"); }
            if (freeResearchOn) { active.Add("free-research-upgrades"); }
            if (freeIngredientOn) { active.Add("free-ingredient-upgrades"); }
            return new Reply { Version = "gebaut für Steam4279322 / 1.08.12 · experimentell · offizieller Lanrenix-Teststand",
                Capabilities = capabilities.ToArray(), Active = active.ToArray(), Values = values };
        }
        /// <summary>
        /// Dispatches bridge requests. Every command except an unknown one updates lastCommand,
        /// which sets the command age that BridgeLeaseValid and LiveContinuousGate pass on.
        /// </summary>
        private Reply Execute(Request request)
        {
            // Safe shared commands may arrive while a plugin currently has no
            // available action mode.  They cannot enable an effect, so answer from
            // the live snapshot instead of treating an empty bridge mode as an error.
            if (request.Type == "hello" || request.Type == "read") { lastCommand = clock.ElapsedMilliseconds; return Snapshot(); }
            // Fast research and fast exploration are mutually exclusive: enabling one captures a
            // fresh stamp, confirms it with the live gate and clears the other. Disabling only
            // clears the flag and keeps the stamp until Stop or a new capture.
            if (request.Type == "toggle" && (request.Id == "fast-research" || request.Id == "fast-exploration")) { lastCommand = clock.ElapsedMilliseconds; if (request.Id == "fast-research") { if (request.Enabled && !fastResearchOn) { OfflinePolicy.Demand(FreshActionMode()); fastResearch = CaptureResearch(); fastResearchOn = LiveResearchGate(); if (!fastResearchOn) { fastResearch = null; throw new InvalidOperationException("Forschungssitzung konnte nicht eindeutig bestätigt werden."); } fastExplorationOn = false; fastExploration = null; } else if (!request.Enabled) { fastResearchOn = false; } } else if (request.Enabled && !fastExplorationOn) { OfflinePolicy.Demand(FreshActionMode()); fastExploration = CaptureExploration(); fastExplorationOn = LiveExplorationGate(); if (!fastExplorationOn) { fastExploration = null; throw new InvalidOperationException("Erkundungssitzung konnte nicht eindeutig bestätigt werden."); } fastResearchOn = false; fastResearch = null; } else if (!request.Enabled) { fastExplorationOn = false; } return Snapshot(); }
            // Both free-upgrade toggles share one session stamp, which is captured only if none is
            // held.
            if (request.Type == "toggle" && (request.Id == "free-research-upgrades" || request.Id == "free-ingredient-upgrades"))
            {
                lastCommand = clock.ElapsedMilliseconds;
                if (request.Enabled) {
                    OfflinePolicy.Demand(FreshActionMode());
                    // Enabling the second toggle reuses the stamp from the first, but it must
                    // still pass the live gate now.
                    if (freeUpgrades == null) { freeUpgrades = CaptureUpgradeSession(); }
                    if (!LiveUpgradeGate()) { freeUpgrades = null; throw new InvalidOperationException("Upgrade-Sitzung konnte nicht eindeutig bestätigt werden."); }
                }
                if (request.Id == "free-research-upgrades") {
                    bool old = freeResearchOn;
                    // A redraw is queued on each real on/off change, so the circles and
                    // accumulators are redrawn natively and the "99" projection is added or
                    // removed right away.
                    if (freeResearchOn && !request.Enabled) { QueuePointDisplayRefresh(); }
                    freeResearchOn = request.Enabled;
                    if (!old && request.Enabled) { QueuePointDisplayRefresh(); }
                }
                else {
                    bool old = freeIngredientOn;
                    if (freeIngredientOn && !request.Enabled) { QueuePointDisplayRefresh(); }
                    freeIngredientOn = request.Enabled;
                    if (!old && request.Enabled) { QueuePointDisplayRefresh(); }
                }
                return Snapshot(); }
            // Only the four named actions are accepted; anything else throws before any state
            // changes.
            if (request.Type != "action" || (request.Id != "money10k" && request.Id != "money500k" && request.Id != "research-point1" && request.Id != "ingredient-point1"))
            { throw new ArgumentException("Unbekannte Big-Pharma-Funktion."); }
            OfflinePolicy.Demand(FreshActionMode());
            lastCommand = clock.ElapsedMilliseconds;
            if (request.Id == "money10k" || request.Id == "money500k") { return AddMoney(request.Id == "money10k" ? BigPharmaRules.SmallMoneyStep : BigPharmaRules.LargeMoneyStep); }
            return AddPoint(request.Id == "research-point1");
        }

        /// <summary>
        /// Adds money through the game's own GUI method and confirms that all three money copies
        /// moved to the same expected amount.
        /// </summary>
        private Reply AddMoney(int step)
        {
            // The expected amount after adding is checked against all three money copies and
            // returned as Result.
            int expected = BigPharmaRules.AddedMoney(player.money, step);
            // AddMoneyGUI is the game's own routine, so whatever it updates besides the three
            // copies checked here happens just as in normal play.
            money.AddMoneyGUI(step);
            if (player.money != expected || game.money != expected || money.money != expected) { throw new InvalidOperationException("Native Geld-Rücklesung ist unbestätigt."); }
            // checked makes the own-change total throw on int overflow instead of wrapping, which
            // would break the SaveMatches sum.
            ownMoneyDelta = checked(ownMoneyDelta + step);
            Reply reply = Snapshot(); reply.Result = expected; return reply;
        }
        /// <summary>
        /// Adds one upgrade point by feeding progress through the game's AddProgress. The result is
        /// accepted only if the count equals BigPharmaRules.AddedPoint and the leftover progress is
        /// unchanged.
        /// </summary>
        private Reply AddPoint(bool research)
        {
            CompanyData.UpgradeData data = research ? player.researchUpgrades : player.explorationUpgrades;
            int beforePoints = data.availableUpgradePoints; double beforeProgress = data.progress;
            int expected = BigPharmaRules.AddedPoint(beforePoints);
            // After this call, the check below requires the progress value to be back where it
            // was, with only the point count changed.
            data.AddProgress(60.0);
            backbone.gameGUI.UpdateUpgradePointIndicators();
            // If the 60.0 of progress did not come back as exactly the expected points with the
            // old remainder, the action is reported as failed even though the game state has
            // already changed.
            if (data.availableUpgradePoints != expected || !BigPharmaRules.Same(data.progress, beforeProgress))
            { throw new InvalidOperationException("Native Upgradepunkt-Rücklesung ist unbestätigt."); }
            if (research) { ownResearchDelta = checked(ownResearchDelta + 1); }
            else { ownExplorationDelta = checked(ownExplorationDelta + 1); }
            Reply reply = Snapshot(); reply.Result = expected; return reply;
        }
        /// <summary>
        /// Records the objects the redraw must still match and queues it for this frame's ordinal.
        /// On any exception the queue is cleared instead of left half-set.
        /// </summary>
        private void QueuePointDisplayRefresh()
        {
            try
            {
                refreshBackbone = backbone;
                refreshGame = game;
                refreshGui = backbone == null ? null : backbone.gameGUI;
                // Queue receives the current frame number, so RefreshPointDisplays can tell which
                // frame the request came from.
                pointDisplayRefresh.Queue(uiUpdateOrdinal);
            }
            catch
            {
                refreshBackbone = null;
                refreshGame = null;
                refreshGui = null;
                pointDisplayRefresh.Cancel();
            }
        }

        /// <summary>
        /// Runs at the start of each Update. It performs a queued native redraw of the point
        /// indicators and accumulators once the same game is still loaded and no patched display or
        /// click is in progress.
        /// </summary>
        private void RefreshPointDisplays()
        {
            if (!pointDisplayRefresh.Pending) { return; }
            bool upgradeProjectionOwned;
            // Ownership for the redraw means the same backbone, game and GUI as at queue time,
            // Game mode, no other plugin and no foreign patch on the three display methods.
            try { upgradeProjectionOwned = refreshBackbone != null && !ReferenceEquals(refreshGame, null) && refreshGui != null && ReferenceEquals(backbone, refreshBackbone) && ReferenceEquals(game, refreshGame) && ReferenceEquals(backbone.currentGame, refreshGame) && ReferenceEquals(backbone.gameGUI, refreshGui) && backbone.mode == Backbone.Mode.Game && !BepInEx.Bootstrap.Chainloader.PluginInfos.Keys.Any(key => key != Guid) && indicatorRefreshMethod != null && pointCircleUpdateMethod != null && accumulatorUpdateMethod != null && !ForeignPatch(Harmony.GetPatchInfo(indicatorRefreshMethod)) && !ForeignPatch(Harmony.GetPatchInfo(pointCircleUpdateMethod)) && !ForeignPatch(Harmony.GetPatchInfo(accumulatorUpdateMethod)); }
            catch { upgradeProjectionOwned = false; }
            if (!upgradeProjectionOwned)
            {
                pointDisplayRefresh.Cancel();
                refreshBackbone = null;
                refreshGame = null;
                refreshGui = null;
                return;
            }
            // The redraw must not run inside a display hook or an upgrade click, because it would
            // re-enter the patched methods mid-call.
            bool logicComplete = Thread.CurrentThread.ManagedThreadId == mainThread && uiHookDepth == 0 && researchClick == null && ingredientClick == null;
            // Begin decides from the frame ordinal and logicComplete whether to redraw now or
            // wait; when it returns false the request stays pending.
            if (!pointDisplayRefresh.Begin(uiUpdateOrdinal, logicComplete)) { return; }
            try
            {
                UnityEngine.Object[] backbones = UnityEngine.Object.FindObjectsOfType(typeof(Backbone));
                if (backbones.Length != 1 || !ReferenceEquals(backbones[0], refreshBackbone)) { return; }
                // These native calls go through this plugin's display patches, so they show either
                // the projected or the true values depending on the toggles at this moment.
                refreshGui.UpdateUpgradePointIndicators();
                if (refreshGui.researchGUI != null && refreshGui.researchGUI.workforceHirer != null) {
                    UpgradeAccumulator researchBox = refreshGui.researchGUI.workforceHirer.upgradeAccumulator;
                    if (researchBox != null) { researchBox.UpdateInfo(true); }
                }
                if (refreshGui.ingredientsGUI != null && refreshGui.ingredientsGUI.workforceHirer != null) {
                    UpgradeAccumulator ingredientBox = refreshGui.ingredientsGUI.workforceHirer.upgradeAccumulator;
                    if (ingredientBox != null) { ingredientBox.UpdateInfo(true); }
                }
            }
            catch (Exception exception) { Logger.LogWarning("Punktanzeige konnte nicht nativ erneuert werden: " + exception.GetType().Name); }
            finally
            {
                // End always runs, even after a failed redraw. The captured references are
                // released only when nothing is left pending.
                pointDisplayRefresh.End();
                if (!pointDisplayRefresh.Pending)
                {
                    refreshBackbone = null;
                    refreshGame = null;
                    refreshGui = null;
                }
            }
        }

        /// <summary>
        /// Turns every effect off and drops all stamps. It first queues a display redraw if free
        /// upgrades were on, so the screen stops showing projected values.
        /// </summary>
        private void Stop()
        {
            if (freeResearchOn || freeIngredientOn) { QueuePointDisplayRefresh(); }
            fastResearchOn = false; fastResearch = null; activeResearchBox = null; progressCalls = 0;
            fastExplorationOn = false; fastExploration = null; activeExplorationItem = null;
            // A click that has already zeroed one cost keeps its record, so that click's remaining
            // cost call still reaches BoundUpgradeCost, now with the toggle off.
            freeResearchOn = freeIngredientOn = false; freeUpgrades = null; if (researchClick == null || researchClick.costCalls != 1) { researchClick = null; }
            if (ingredientClick == null || ingredientClick.costCalls != 1) { ingredientClick = null; }
            // Resetting lastCommand makes the command age large again, as at startup.
            lastCommand = -10000;
        }
        /// <summary>
        /// Used by every hook on a failed check: ends all effects and tells the bridge the session
        /// is no longer valid.
        /// </summary>
        private void FailLease()
        {
            Stop();
            if (bridge != null) { bridge.InvalidateSession(); }
        }
        /// <summary>
        /// Same steps as FailLease; used for scene changes, Update errors and disabling.
        /// </summary>
        private void Invalidate() { Stop(); if (bridge != null) { bridge.InvalidateSession(); } }
        private void OnDisable() { Invalidate(); }
        /// <summary>
        /// Disposes the bridge, removes all of this plugin's patches and releases the static
        /// pointer, so the static hooks see null and do nothing.
        /// </summary>
        private void OnDestroy() { if (bridge != null) { bridge.Dispose(); } if (harmony != null) { harmony.UnpatchSelf(); } if (ReferenceEquals(live, this)) { live = null; } }
        /// <summary>
        /// Converts slashes, resolves the full path and ensures exactly one trailing separator;
        /// null or empty input returns null, which never equals the root in AchievementGate.
        /// </summary>
        private static string NormalPath(string value)
        {
            if (string.IsNullOrEmpty(value)) { return null; }
            // Example: "C:/Docs/Mods/X/" becomes "C:\Docs\Mods\X\"; without the trailing slash the
            // result is the same.
            string full = Path.GetFullPath(value.Replace('/', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
            return full + Path.DirectorySeparatorChar;
        }
        /// <summary>
        /// Path.Combine applied left to right; callers always pass at least two parts, and parts[0]
        /// is read without a length check.
        /// </summary>
        private static string JoinPath(params string[] parts)
        {
            string result = parts[0];
            for (int index = 1; index < parts.Length; index++) { result = Path.Combine(result, parts[index]); }
            return result;
        }
        /// <summary>
        /// Hashes the whole file with SHA-256 and compares it to an expected hex digest; an
        /// unreadable file gives false.
        /// </summary>
        private static bool FileMatches(string path, string expected)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    // BitConverter writes upper-case pairs joined by dashes, so removing the
                    // dashes gives the same upper-case form as the constants.
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == expected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Newtonsoft.Json fills these fields by name from the save file; fields the save does not
        /// have keep their default values.
        /// </summary>
        private sealed class UpgradeStamp { public int availableUpgradePoints; public double progress; }
        private sealed class CompanyStamp { public string player; public string displayName; public string face; public int money; public UpgradeStamp researchUpgrades; public UpgradeStamp explorationUpgrades; }
        /// <summary>
        /// tickNumber, companyDatas and the identity fields are what SaveMatches compares against
        /// the live game.
        /// </summary>
        private sealed class SaveStamp { public string mod; public string scenarioId; public string challengeId; public string filename; public string playerFace; public bool mmDLCEnabled; public bool editor; public int tickNumber; public int challengeComplete; public List<CompanyStamp> companyDatas; }
        /// <summary>
        /// Shape of the mod manifest, read only for its name and description.
        /// </summary>
        private sealed class ModMarker { public string modName; public string modDescription; }
        /// <summary>
        /// Base stamp: the four object identities, the save file's path, length and write time, and
        /// the last tick at which the stamp was confirmed.
        /// </summary>
        private class FastSessionStamp
        {
            public Backbone backbone;
            public GameState game;
            public CompanyData player;
            public Money money;
            public string savePath;
            public long saveLength;
            public DateTime saveWriteUtc;
            /// <summary>
            /// Raised on every successful eligibility check; a later check that sees a lower tick
            /// rejects the stamp.
            /// </summary>
            public int lastTick;
        }
        /// <summary>
        /// Adds the research box, spec, progress object and target in progress units; the target is
        /// captured once and compared on every later check.
        /// </summary>
        private sealed class FastResearchStamp : FastSessionStamp
        {
            public ResearchBox box;
            public ResearchSpec spec;
            public ResearchProgress progress;
            /// <summary>
            /// Stored as int after CaptureResearch has bounded the long value by
            /// BigPharmaRules.MaximumResearchTarget.
            /// </summary>
            public int target;
        }
        /// <summary>
        /// Adds the ingredient item, spec and progress object pinned when fast exploration was
        /// enabled.
        /// </summary>
        private sealed class FastExplorationStamp : FastSessionStamp
        {
            public DrugListItem item;
            public DrugSpec spec;
            public IngredientProgress progress;
        }
        /// <summary>
        /// Per-click record shared by the prefix, cost postfix and finalizer. owner, spec and
        /// progress are typed object so one class serves both research and ingredient clicks, and
        /// costCalls counts only zeroed costs.
        /// </summary>
        private sealed class UpgradeClick { public object owner; public object spec; public object progress; public int level; public int nativeCost; public int points; public int costCalls; }
        /// <summary>
        /// A dedicated type, so EndResearchUpgrade and EndIngredientUpgrade can tell this plugin's
        /// own deliberate abort apart from an exception thrown by the game.
        /// </summary>
        private sealed class UpgradeAbortException : Exception { }
    }
}
