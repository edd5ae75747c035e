// Stand-ins for Rise of Industry's ProjectAutomata.World (the module its hook tokens belong to, and
// the world object the start looks for), MainMenu and WorldLoadState (the item type of the world
// load iterator): plain, no members.
namespace ProjectAutomata
{
    public class World : UnityEngine.MonoBehaviour
    {
    }

    public class MainMenu : UnityEngine.MonoBehaviour
    {
    }

    public class WorldLoadState
    {
    }
}
