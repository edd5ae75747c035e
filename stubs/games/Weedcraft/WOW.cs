// Stand-in for Weedcraft Inc's WOW.WOWManager, WOW.WOWGameState and WOW.Map.MapPoint: only the
// members part 044 names (typed, or by name through Raw and Hooks), plain.
namespace WOW
{
    public class WOWGameState
    {
        public float Money;
        public int ResearchPoints;
    }

    public class WOWManager : UnityEngine.MonoBehaviour
    {
        public WOWGameState _GameState = new WOWGameState();

        public int ResearchPoints { get { return _GameState.ResearchPoints; } set { _GameState.ResearchPoints = value; } }

        public void OnProfit(float amount, bool notify) { _GameState.Money += amount; }

        public void LoadMainMenu() { }

        private void LateUpdate() { }

        private void OnDestroy() { }
    }
}

namespace WOW.Map
{
    public class MapPoint
    {
        public enum EMapPointType { }
    }
}
