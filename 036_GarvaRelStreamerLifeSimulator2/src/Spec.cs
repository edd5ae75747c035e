/*
 * Holds one entry's integer id, three strings, two integer arrays, a flag and a reflected
 * MethodBase as plain mutable fields.
 */
using System.Reflection;

namespace GarvaRel.StreamerLifeSimulator2 {
    internal sealed class Spec {
        internal int Rid;
        internal string AssemblyName;
        internal string Signature;
        internal string ILHash;
        internal int[] Offsets;
        internal int[] Catches;
        internal bool Callback;
        /// <summary>
        /// Stays null after construction, because the constructor never assigns it.
        /// </summary>
        internal MethodBase Method;
        /// <summary>
        /// The hash comes last here, though ILHash is declared before the arrays.
        /// </summary>
        internal Spec(int id, string a, string s, int[] o, int[] c, bool cb, string hash) {
            Rid=id;AssemblyName=a;Signature=s;Offsets=o;Catches=c;Callback=cb;ILHash=hash;
        }
    }
}
