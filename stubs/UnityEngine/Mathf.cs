// Stand-in for Unity's UnityEngine.Mathf: plain, for running the parts outside the game (named by type only so far).
namespace UnityEngine
{
    public struct Mathf
    {
    }
}
