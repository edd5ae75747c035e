using System.Reflection;
using HarmonyLib;

namespace GarvaRel.SkyBreak
{
    internal sealed class Spec
    {
        internal Spec(int r, string h, int[] o, params int[] m) { Rid = r; Hash = h; Offsets = o; Marks = m; }
        internal int Rid;
        internal string Hash;
        internal int[] Offsets;
        /// <summary>
        /// (IL offset, marker) pairs: the transpiler raises SourceGraph.Mark(marker) before the instruction at
        /// that offset.
        /// </summary>
        internal int[] Marks;
        /// <summary>
        /// The constructor leaves Method null; only the other four fields are set.
        /// </summary>
        internal MethodBase Method;
    }
}
