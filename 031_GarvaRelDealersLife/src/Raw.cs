using System;
using System.Reflection;

namespace GarvaRel.DealersLife
{
    /// <summary>
    /// Reflection over the game's objects. Game types are named, never referenced, and resolved in
    /// NativeContract.Game.
    /// </summary>
    internal static class Raw
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The named instance field of the object's type or a base type; null for a null object.
        /// A missing field throws.
        /// </summary>
        internal static object Get(object value, string field)
        {
            if (value == null) return null;
            for (Type type = value.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, Any | BindingFlags.Instance);
                if (info != null) return info.GetValue(value);
            }
            throw new MissingFieldException(value.GetType().FullName, field);
        }

        internal static object Static(string typeName, string field)
        {
            FieldInfo info = NativeContract.Game.GetType(typeName, true).GetField(field, Any | BindingFlags.Static);
            if (info == null) throw new MissingFieldException(typeName, field);
            return info.GetValue(null);
        }

        /// <summary>
        /// Exactly the named game type, not a derived one.
        /// </summary>
        internal static bool Typed(object value, string typeName)
        {
            return value != null && NativeContract.Game != null && value.GetType() == NativeContract.Game.GetType(typeName, false);
        }

        /// <summary>
        /// A Unity object must not be destroyed; any other object must not be null.
        /// </summary>
        internal static bool Alive(object value)
        {
            UnityEngine.Object unity = value as UnityEngine.Object;
            return unity != null ? (bool)unity : value != null;
        }
    }
}
