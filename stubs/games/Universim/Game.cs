// Stand-in for The Universim's game roots that part 046 names: Game.Services.GameInfo (by type, and
// its SaveInProgress flag by its backing field's name) and Game.Planet.PlanetInfo (by name), found as
// the one live object of their type; and the Game.Settings namespace it imports without naming a
// type of it. Plain.
namespace Game.Services
{
    public class GameInfo : UnityEngine.MonoBehaviour
    {
        public bool SaveInProgress { get; set; }
    }
}

namespace Game.Planet
{
    public class PlanetInfo : UnityEngine.MonoBehaviour { }
}

namespace Game.Settings
{
    /// <summary>No game type: it only makes the namespace part 046 imports exist here.</summary>
    internal static class StandInNamespace { }
}
