// Stand-in for RimWorld's Verse namespace (Assembly-CSharp): the types and members part 028 names, with
// plain bodies, for running the part outside the game. Field names are the game's where the part reads
// them by reflection. It passes no identity check: no method here has the game's IL.
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse.AI;

namespace Verse
{
    public static class Log
    {
        public static void Message(string text) { Console.Out.WriteLine("[RimWorld] " + text); }
        public static void Warning(string text) { Console.Out.WriteLine("[RimWorld] Warning: " + text); }
        public static void Error(string text) { Console.Out.WriteLine("[RimWorld] Error: " + text); }
    }

    public class ModContentPack
    {
        private readonly string rootDirInt, packageIdInt, nameInt;
        public ModContentPack(string rootDir, string packageId, string name) { rootDirInt = rootDir; packageIdInt = packageId; nameInt = name; }
        public string RootDir { get { return rootDirInt; } }
        public string PackageId { get { return packageIdInt; } }
        public string Name { get { return nameInt; } }
    }

    public abstract class Mod
    {
        private readonly ModContentPack intContent;
        public Mod(ModContentPack content) { intContent = content; }
        public ModContentPack Content { get { return intContent; } }
    }

    /// <summary>
    /// Long events wait in eventQueue; actions passed to ExecuteWhenFinished wait until the queue has
    /// run. RunQueuedStandIn (no such member in the game, where LongEventsUpdate does this frame by
    /// frame) runs both, for a host.
    /// </summary>
    public static class LongEventHandler
    {
        private sealed class QueuedLongEvent { public Action eventAction; public string levelToLoad, eventTextKey; public bool doAsynchronously; public Action<Exception> exceptionHandler; }
        private static QueuedLongEvent currentEvent;
        private static readonly Queue<QueuedLongEvent> eventQueue = new Queue<QueuedLongEvent>();
        private static readonly List<Action> toExecuteWhenFinished = new List<Action>();
        private static bool executingToExecuteWhenFinished;

        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler)
        { eventQueue.Enqueue(new QueuedLongEvent { eventAction = action, eventTextKey = textKey, doAsynchronously = doAsynchronously, exceptionHandler = exceptionHandler }); }
        public static void QueueLongEvent(Action action, string sceneToLoad, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler)
        { eventQueue.Enqueue(new QueuedLongEvent { eventAction = action, levelToLoad = sceneToLoad, eventTextKey = textKey, doAsynchronously = doAsynchronously, exceptionHandler = exceptionHandler }); }
        public static void ExecuteWhenFinished(Action action) { toExecuteWhenFinished.Add(action); }

        public static void RunQueuedStandIn()
        {
            while (eventQueue.Count > 0)
            {
                currentEvent = eventQueue.Dequeue();
                try { currentEvent.eventAction?.Invoke(); }
                catch (Exception e) { if (currentEvent.exceptionHandler != null) currentEvent.exceptionHandler(e); else Log.Error("Exception in long event: " + e); }
                finally { currentEvent = null; }
            }
            executingToExecuteWhenFinished = true;
            try
            {
                while (toExecuteWhenFinished.Count > 0)
                {
                    Action next = toExecuteWhenFinished[0];
                    toExecuteWhenFinished.RemoveAt(0);
                    try { next(); } catch (Exception e) { Log.Error("Exception executing when finished: " + e); }
                }
            }
            finally { executingToExecuteWhenFinished = false; }
        }
    }

    public enum ProgramState { Entry, Playing, MapInitializing }

    public static class Current
    {
        private static Game gameInt;
        private static ProgramState programStateInt;
        public static Game Game { get { return gameInt; } set { gameInt = value; } }
        public static ProgramState ProgramState { get { return programStateInt; } set { programStateInt = value; } }
    }

    public static class Find
    {
        public static TickManager TickManager { get { return Current.Game?.tickManager; } }
    }

    public sealed class TickManager
    {
        private int ticksGameInt;
        public int TicksGame { get { return ticksGameInt; } }
        public void DoSingleTick() { ticksGameInt++; }
    }

    public class GameInitData { public string gameToLoad; }

    public class Game
    {
        private List<Map> maps = new List<Map>();
        private sbyte currentMapIndex = -1;
        private World worldInt;
        private GameInitData initData;
        public TickManager tickManager = new TickManager();
        public List<Map> Maps { get { return maps; } }
        public GameInitData InitData { get { return initData; } set { initData = value; } }
        public Map CurrentMap { get { return currentMapIndex < 0 || currentMapIndex >= maps.Count ? null : maps[currentMapIndex]; } set { currentMapIndex = (sbyte)maps.IndexOf(value); } }
        public World World { get { return worldInt; } set { worldInt = value; } }
    }

    public static class GameDataSaveLoader
    {
        public static void LoadGame(string saveFileName)
        {
            LongEventHandler.QueueLongEvent(delegate { Current.Game = new Game { InitData = new GameInitData { gameToLoad = saveFileName } }; }, "Play", "LoadingLongEvent", true, null);
        }
        public static void SaveGame(string fileName) { Scribe.saver.InitSaving(fileName, "savegame"); Scribe.saver.FinalizeSaving(); }
    }

    public static class SavedGameLoaderNow
    {
        public static void LoadGameFromSaveFileNow(string fileName) { Scribe.loader.InitLoading(fileName); Scribe.loader.FinalizeLoading(); }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public static class Scribe
    {
        public static ScribeSaver saver = new ScribeSaver();
        public static ScribeLoader loader = new ScribeLoader();
        public static LoadSaveMode mode;
    }

    public class ScribeSaver
    {
        private string savingFile;
        public void InitSaving(string filePath, string documentElementName) { savingFile = filePath; Scribe.mode = LoadSaveMode.Saving; }
        public void FinalizeSaving() { savingFile = null; Scribe.mode = LoadSaveMode.Inactive; }
        public void ForceStop() { savingFile = null; Scribe.mode = LoadSaveMode.Inactive; }
    }

    public class ScribeLoader
    {
        private string loadingFile;
        public void InitLoading(string filePath) { loadingFile = filePath; Scribe.mode = LoadSaveMode.LoadingVars; }
        public void InitLoadingMetaHeaderOnly(string filePath) { loadingFile = filePath; Scribe.mode = LoadSaveMode.LoadingVars; }
        public void FinalizeLoading() { loadingFile = null; Scribe.mode = LoadSaveMode.Inactive; }
        public void ForceStop() { loadingFile = null; Scribe.mode = LoadSaveMode.Inactive; }
    }

    public static class ModsConfig
    {
        private static bool royalty, ideology, biotech, anomaly, odyssey;
        public static bool RoyaltyActive { get { return royalty; } }
        public static bool IdeologyActive { get { return ideology; } }
        public static bool BiotechActive { get { return biotech; } }
        public static bool AnomalyActive { get { return anomaly; } }
        public static bool OdysseyActive { get { return odyssey; } }
    }

    public static class DeepProfiler { public static bool enabled; }

    public static class DebugSettings { public static bool instantRecruit; }

    public struct IntVec3 { public int x, y, z; public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; } }

    public struct LocalTargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = default(IntVec3); }
        public Thing Thing { get { return thingInt; } }
    }

    public class Def { public string defName; public ushort index; }
    public class ThingDef : Def { public RaceProperties race; public PlantProperties plant; }
    public class PlantProperties { public float growDays; }
    public class PawnKindDef : Def { public float alternateGraphicChance; }
    public class PawnCapacityDef : Def { }
    public class LifeStageDef : Def { }
    public class NeedDef : Def { public bool freezeWhileSleeping; }
    public class JobDef : Def { }
    public class RulePackDef : Def { }
    public class LetterDef : Def { }
    public class LookTargets { }
    public enum PawnIntelligence { Animal, ToolUser, Humanlike }
    public class LifeStageAge { public LifeStageDef def; }
    public class RaceProperties { public PawnIntelligence intelligence; public bool alwaysAwake; public List<LifeStageAge> lifeStageAges = new List<LifeStageAge>(); }

    /// <summary>
    /// Add gives each def the next index, as the game's database does.
    /// </summary>
    public static class DefDatabase<T> where T : Def
    {
        private static List<T> defsList = new List<T>();
        public static List<T> AllDefsListForReading { get { return defsList; } }
        public static void Add(T def) { def.index = (ushort)defsList.Count; defsList.Add(def); }
    }

    public class DefMap<D, V> where D : Def
    {
        private List<V> values = new List<V>();
        public DefMap() { for (int i = 0; i < DefDatabase<D>.AllDefsListForReading.Count; i++) values.Add(default(V)); }
        public V this[D def] { get { return values[def.index]; } set { values[def.index] = value; } }
    }

    public class Thing
    {
        public ThingDef def;
        public sbyte mapIndexOrState = -1;
        private Faction factionInt;
        private int hitPointsInt;
        private int maxHitPointsInt;
        private IntVec3 positionInt;
        public virtual int HitPoints { get { return hitPointsInt; } set { hitPointsInt = value; } }
        public int MaxHitPoints { get { return maxHitPointsInt; } }
        public Faction Faction { get { return factionInt; } }
        public void SetFaction(Faction newFaction) { factionInt = newFaction; }
        public bool Spawned { get { return mapIndexOrState >= 0; } }
        public bool Destroyed { get { return mapIndexOrState == -2; } }
        public Map Map { get { return Spawned && Current.Game != null && mapIndexOrState < Current.Game.Maps.Count ? Current.Game.Maps[mapIndexOrState] : null; } }
        public IntVec3 Position { get { return positionInt; } }
        public virtual void SpawnSetup(Map map) { mapIndexOrState = (sbyte)Current.Game.Maps.IndexOf(map); }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public virtual void Notify_ColorChanged() { }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps;
        public virtual void Notify_ColorChanged() { if (comps != null) foreach (ThingComp comp in comps) comp.Notify_ColorChanged(); }
    }

    public class ThingOwner<T> where T : Thing
    {
        private IThingHolder owner;
        private List<T> innerList = new List<T>();
        public ThingOwner(IThingHolder owner) { this.owner = owner; }
        public List<T> InnerListForReading { get { return innerList; } }
    }
    public interface IThingHolder { }

    public class Map
    {
        public MapInfo info = new MapInfo();
        public MapPawns mapPawns = new MapPawns();
        public ListerThings listerThings = new ListerThings();
        public bool wasSpawnedViaGravShipLanding;
    }
    public class MapInfo { public MapParent parent; private IntVec3 sizeInt; }
    public class MapPawns
    {
        private readonly List<Pawn> freeColonists = new List<Pawn>();
        public List<Pawn> FreeColonists { get { return freeColonists; } }
    }
    public sealed class ListerThings { private Dictionary<ThingDef, List<Thing>> listsByDef = new Dictionary<ThingDef, List<Thing>>(); }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Pawn_GuestTracker guest;
        public Pawn_JobTracker jobs;
        public Pawn_HealthTracker health;
        public Pawn_NeedsTracker needs;
        public Pawn_ApparelTracker apparel;
        public Pawn_EquipmentTracker equipment;
        public Pawn_AgeTracker ageTracker;
        public Pawn_AbilityTracker abilities;
        public Pawn_MindState mindState;
        public Pawn_DrawTracker drawer;
        public Pawn_MutantTracker mutant;
        public bool IsColonist { get { return Faction != null && Faction.IsPlayer; } }
    }
    public class Pawn_MutantTracker { }
    public enum PawnHealthState { Down, Mobile, Dead }
    public class Pawn_HealthTracker { private Pawn pawn; public PawnHealthState healthState = PawnHealthState.Mobile; public PawnCapacitiesHandler capacities; }
    public class PawnCapacitiesHandler
    {
        private Pawn pawn;
        private DefMap<PawnCapacityDef, CacheElement> cachedCapacityLevels;
        private enum CacheStatus { Uncached, Caching, Cached }
        private class CacheElement { public CacheStatus status; public float value; }
    }
    public class Pawn_AgeTracker { private Pawn pawn; private int cachedLifeStageIndex = -1; }
    public class Pawn_EquipmentTracker
    {
        private ThingWithComps primary;
        public ThingWithComps Primary { get { return primary; } }
        public void AddEquipment(ThingWithComps newEq) { primary = newEq; }
    }
    public class Pawn_DrawTracker { public PawnRenderer renderer; }
    public class PawnRenderer { private Pawn pawn; public PawnRenderTree renderTree; private PawnWoundDrawer woundOverlays; public void SetAllGraphicsDirty() { } }
    public class PawnRenderTree { private Pawn pawn; }
    public class PawnWoundDrawer { }
    public class PawnTextureAtlasFrameSet { }

    public class DesignatorManager
    {
        private Designator selectedDesignator;
        public Designator SelectedDesignator { get { return selectedDesignator; } }
        public void Select(Designator des) { selectedDesignator = des; }
        public void Deselect() { selectedDesignator = null; }
    }
    public abstract class Designator { }
}
