// Stand-in for Big Pharma's GameGUI and the GUI parts part 030 reads through it: plain, only the
// members the part names. The type names of researchGUI, ingredientsGUI, workforceHirer, drugList and
// workforceManager are the stand-in's own.
using System.Collections.Generic;
using UnityEngine;

public class GameGUI
{
    private bool upgradePointIndicatorsDisabled;
    public ResearchGUI researchGUI;
    public IngredientsGUI ingredientsGUI;
    public WorkforceManager workforceManager;
    public UpgradePointCircle researchPointCircle;
    public UpgradePointCircle ingredientPointCircle;

    public void UpdateUpgradePointIndicators() { }
}

public class ResearchGUI
{
    public WorkforceHirer workforceHirer;
    public ResearchMap researchMap;
}

public class IngredientsGUI
{
    public WorkforceHirer workforceHirer;
    public DrugList drugList;
}

public class WorkforceHirer
{
    public UpgradeAccumulator upgradeAccumulator;
}

public class DrugList
{
    public List<DrugListItem> drugList;
}

public class WorkforceManager
{
    public Dictionary<WorkforceBox, int> dudesByBox;
}

public class WorkforceBox : MonoBehaviour
{
    public WorkforceType type;
}

public enum WorkforceType { Ingredients }
