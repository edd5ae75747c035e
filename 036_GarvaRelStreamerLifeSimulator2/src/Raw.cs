/*
 * Reads game fields by name through reflection, caching each FieldInfo by type and field name.
 * Info walks base types so inherited private fields are found, and throws MissingFieldException
 * when no level declares the name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GarvaRel.Access;

namespace GarvaRel.StreamerLifeSimulator2
{
    static class Raw
    {
        static readonly Dictionary<Type, Dictionary<string, FieldInfo>> fields = new Dictionary<Type, Dictionary<string, FieldInfo>>();
        internal static FieldInfo Info(Type t, string n)
        {
            Dictionary<string,FieldInfo> bag; if (!fields.TryGetValue(t, out bag)) { bag = new Dictionary<string,FieldInfo>(StringComparer.Ordinal); fields.Add(t,bag); }
            FieldInfo f; if (bag.TryGetValue(n, out f)) return f;
            // DeclaredOnly is used at each level while walking BaseType, because private fields of
            // a base type are not returned through the derived type.
            for (Type x = t; x != null && f == null; x = x.BaseType) f = x.GetField(n, BindingFlags.DeclaredOnly|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);
            // A missing field is not cached, so it is searched again and throws on every call.
            if (f == null) throw new MissingFieldException(t.FullName, n); bag.Add(n, f); return f;
        }
        /// <summary>
        /// A null object gives null instead of throwing, which lets chained reads such as
        /// moodController stop quietly.
        /// </summary>
        internal static object Field(object o, string n) { return o == null ? null : Info(o.GetType(), n).GetValue(o); }
        internal static object Static(string type, string name) { return Info(Bindings.Type(type), name).GetValue(null); }
        internal static bool Same(object a, object b) { return ReferenceEquals(a,b); }
        internal static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }
        /// <summary>
        /// Unboxing casts throw InvalidCastException unless the field holds exactly that type.
        /// </summary>
        internal static float Float(object o, string n) { return (float)Field(o,n); }
        internal static int Int(object o, string n) { return (int)Field(o,n); }
    }
}
