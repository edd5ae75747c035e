/*
 * Declared binding for one game method: Id is its MethodDef row, Assembly is the key into
 * Bindings.Assemblies, and Shape is checked against its instructions.
 */
using System;

namespace GarvaRel.SpaceStationAlpha
{
    internal sealed class BoundMethod
    {
        internal string Assembly, Type, Key, Shape, Mvid, Signature, EH;
        internal int Id; internal int[] Offsets;
        internal BoundMethod(string a, string t, string k, string s, int id, int[] o, string mv, string sig, string eh)
        { Assembly = a; Type = t; Key = k; Shape = s; Id = id; Offsets = o; Mvid = mv; Signature = sig; EH = eh; }
    }
}
