// Stand-in for House Flipper's Code.GameManagers.GameManager: part 033 names the type only to find
// the game's assembly (and so the game folder). Plain, no members.
namespace Code.GameManagers
{
    public class GameManager : UnityEngine.MonoBehaviour
    {
    }
}
