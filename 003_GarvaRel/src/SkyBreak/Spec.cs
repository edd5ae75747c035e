using System.Reflection;
using HarmonyLib;

namespace GarvaRel.SkyBreak
{
    internal sealed class Spec
    {
        internal Spec(int r, string h, int[] o) { Rid = r; Hash = h; Offsets = o; }
        internal int Rid;
        internal string Hash;
        internal int[] Offsets;
        /// <summary>
        /// The constructor leaves Method null; only the other three fields are set.
        /// </summary>
        internal MethodBase Method;
    }
}
