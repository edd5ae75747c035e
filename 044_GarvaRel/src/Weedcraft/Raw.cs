using System;
using System.Reflection;

namespace GarvaRel.Weedcraft
{
    /// <summary>
    /// Member access by name on the game's objects and types. Fields are searched through the base
    /// types; a missing member throws.
    /// </summary>
    internal static class Raw
    {
        private const BindingFlags Any = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static FieldInfo Field(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any);
                if (f != null) return f;
            }
            return null;
        }

        internal static object Get(object owner, string name)
        {
            if (owner == null) throw new ArgumentNullException("owner", name);
            FieldInfo f = Field(owner.GetType(), name);
            if (f == null) throw new MissingFieldException(owner.GetType().FullName, name);
            return f.GetValue(owner);
        }

        internal static bool Flag(object owner, string name) { return (bool)Get(owner, name); }

        /// <summary>
        /// A static field, or else a static property, of a type in the game assembly.
        /// </summary>
        internal static object Static(string type, string member)
        {
            Type t = NativeContract.Game.GetType(type, true);
            FieldInfo f = Field(t, member);
            if (f != null && f.IsStatic) return f.GetValue(null);
            PropertyInfo p = t.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (p == null) throw new MissingMemberException(t.FullName, member);
            return p.GetValue(null, null);
        }

        /// <summary>
        /// A destroyed Unity object counts as gone, like null.
        /// </summary>
        internal static bool Alive(object value)
        {
            UnityEngine.Object unity = value as UnityEngine.Object;
            return ReferenceEquals(unity, null) ? value != null : (bool)unity;
        }
    }
}
