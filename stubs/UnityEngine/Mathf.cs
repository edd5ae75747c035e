// Stand-in for Unity's UnityEngine.Mathf: plain, for running the parts outside the game. Only what the parts call.
using System;

namespace UnityEngine
{
    public struct Mathf
    {
        /// <summary>Rounds to the nearest integer, halves to even, as Unity's Math.Round-based RoundToInt.</summary>
        public static int RoundToInt(float f) { return (int)Math.Round(f); }

        public static int Max(int a, int b) { return a > b ? a : b; }
    }
}
