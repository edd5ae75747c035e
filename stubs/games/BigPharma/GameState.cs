// Stand-in for Big Pharma's GameState, CompanyData and the player's research record: plain, only
// the members part 030 names. The type names of gameSettings and playerResearch are the stand-in's own.
using System.Collections.Generic;

public class GameState
{
    public CompanyData playerData;
    public Dictionary<string, CompanyData> companyByPlayer;
    public int money;
    public GameSettings gameSettings;
    public string challengeId;
    public int challengeComplete;
    public bool isMapEditor;
    public string playerFace;
    public string scenarioId;
    public PlayerResearch playerResearch;
    public Dictionary<int, DrugSpec> ingredientsByNumber;
}

public class GameSettings
{
    public bool freeBuild;
    public bool upgradesDisabled;
}

public class PlayerResearch
{
    public ResearchProgress GetProgressBySpec(ResearchSpec spec) { return null; }

    public IngredientProgress GetIngredientProgressByNumber(int ingredientNumber) { return null; }

    public bool GetLocationUnlocked(string locationType) { return false; }
}

public class CompanyData
{
    public class UpgradeData
    {
        public int availableUpgradePoints;
        public double progress;

        public void AddProgress(double amount) { }
    }

    public string player;
    public string displayName;
    public string face;
    public int money;
    public UpgradeData researchUpgrades;
    public UpgradeData explorationUpgrades;
    public PlayerResearch research;
}
