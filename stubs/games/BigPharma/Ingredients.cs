// Stand-in for Big Pharma's ingredient exploration types (DrugListItem, DrugSpec, IngredientProgress):
// plain, only the members part 030 names. The type name of DrugSpec.location is the stand-in's own.
using UnityEngine;

public class DrugListItem : MonoBehaviour
{
    public DrugSpec drugSpec;
    public IngredientProgress ingredientProgress;
    public WorkforceBox workforceBox;
    public Component upgradeButton;

    public static int GetExplorationProgress(string locationType, string player) { return 0; }

    private void IncrementProgress() { }

    public void UpgradeDrug() { }
}

public class DrugSpec
{
    public Location location;
    public int ingredientNumber;

    public int GetUpgradeCost(int level) { return 0; }
}

public class Location
{
    public string type;
}

public class IngredientProgress
{
    public int progress;
    public int upgradeLevel;

    public static int GetPrecision() { return 0; }

    public bool IsDiscovered() { return false; }
}
