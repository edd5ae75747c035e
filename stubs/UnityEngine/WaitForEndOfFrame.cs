// Stand-in for Unity's UnityEngine.WaitForEndOfFrame: plain, for running the parts outside the game.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame { }
}
