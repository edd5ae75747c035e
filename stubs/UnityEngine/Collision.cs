// Stand-in for Unity's UnityEngine.Collision: plain, for running the parts outside the game (no physics here).
namespace UnityEngine
{
    public class Collision
    {
    }
}
