// Stand-in for Buoyancy's game types that part 013 names (global namespace, as the part writes them):
// the singletons its admission witnesses, the save objects and the construction task. Plain fields,
// for running the part outside the game.
public class MasterSave { }

public class MasterSaveProfiles { public static MasterSaveProfiles instance; public MasterSave currentSave; }

public class SaveManager { public static SaveManager instance; public MasterSave masterSave; }

public class CityMaster { public static CityMaster instance; }

public class TaskAssigner { public static TaskAssigner instance; }

public class BeliefManager { public static BeliefManager instance; }

public class NewGame { public static NewGame instance; }

public class StoredResources { }

public class ListOfBuildings { public static ListOfBuildings instance; public StoredResources townCenterStorehouse; }

public class Villager { }

public class UnderConstruction
{
    public float buildTime, scrapTime;
    public void setBuildTime(float delta) { buildTime += delta; }
    public void SetScrapTime(float delta) { scrapTime += delta; }
}

public class BuildBuilding { public UnderConstruction underConstruction; }
