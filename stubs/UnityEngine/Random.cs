// Stand-in for Unity's UnityEngine.Random: plain, for running the parts outside the game.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random s_Random = new System.Random();

        /// <summary>An int in [minInclusive, maxExclusive), or minInclusive when the range is empty, as Unity's.</summary>
        public static int Range(int minInclusive, int maxExclusive) { return maxExclusive <= minInclusive ? minInclusive : s_Random.Next(minInclusive, maxExclusive); }
    }
}
