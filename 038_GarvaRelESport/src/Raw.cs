using System;
using System.Reflection;

namespace GarvaRel.ESport
{
    /// <summary>
    /// Field access by name on the game's objects and types. A missing field or type throws.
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
            throw new MissingFieldException(type.FullName, name);
        }

        /// <summary>
        /// A static field of a type in the game assembly.
        /// </summary>
        internal static object Static(string type, string name)
        {
            return Field(NativeContract.Type(type), name).GetValue(null);
        }

        internal static object Get(object owner, string name)
        {
            if (owner == null) throw new ArgumentNullException("owner", name);
            return Field(owner.GetType(), name).GetValue(owner);
        }

        /// <summary>
        /// Exactly this type of the game assembly (a nested type as "Outer+Inner"), not a subtype.
        /// </summary>
        internal static bool Typed(object value, string type)
        {
            return value != null && value.GetType().FullName == type && value.GetType().Assembly == NativeContract.Game;
        }

        /// <summary>
        /// A destroyed Unity object counts as gone, like null.
        /// </summary>
        internal static bool Alive(object value)
        {
            UnityEngine.Object unity = value as UnityEngine.Object;
            return unity is null ? value != null : (bool)unity;
        }
    }
}
