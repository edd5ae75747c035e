// Stand-in for Big Pharma's upgrade point displays (UpgradePointCircle, UpgradePointIndicator,
// UpgradeAccumulator): plain, only the members part 030 names.
using UnityEngine.UI;

public class UpgradePointIndicator
{
    public enum IndicatorType { Science, Exploration }
}

public class UpgradePointCircle
{
    public UpgradePointIndicator.IndicatorType type;

    public void UpdatePoints(int points) { }
}

public class UpgradeAccumulator
{
    public Text upgradePoints;

    public void UpdateInfo(bool force) { }
}
