// Stand-in for Big Pharma's research screen types (ResearchBox, ResearchSpec, ResearchProgress,
// ResearchMap): plain, only the members part 030 names.
using System.Collections.Generic;
using UnityEngine;

public class ResearchBox : MonoBehaviour
{
    private ResearchMap researchMap;
    public ResearchSpec spec;
    public ResearchProgress researchProgress;
    public WorkforceBox workforceBox;
    public Component upgradeButton;

    public static int GetProgressPerTick(string player) { return 0; }

    private void IncrementProgress() { }

    public void OnUpgradeClick() { }
}

public class ResearchSpec
{
    public object[] upgrades;

    public int GetAdjustedDuration() { return 0; }

    public int GetUpgradeCost(int level) { return 0; }
}

public class ResearchProgress
{
    public int progress;
    public int upgradeLevel;

    public static int GetPrecision() { return 0; }

    public bool IsResearched() { return false; }
}

public class ResearchMap
{
    private List<ResearchBox> researchBoxes;
}
