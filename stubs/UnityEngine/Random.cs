// Stand-in for Unity's UnityEngine.Random: plain, for running the parts outside the game (named by type only so far).
namespace UnityEngine
{
    public static class Random
    {
    }
}
