// Stand-in for Rescue HQ's EMT.Application.Game and SimulationTicker: plain, only what part 045 names
// (it reads their fields by name).
namespace EMT.Application
{
    public class Game : UnityEngine.MonoBehaviour
    {
        private EMT.Core.Simulation __simulation;
    }

    public class SimulationTicker : UnityEngine.MonoBehaviour
    {
        private Game game;
        private EMT.Core.Simulation simulation;
    }
}
