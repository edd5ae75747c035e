using System;
using System.Reflection;

namespace GarvaRel.Modules.CarTrader
{
    /// <summary>
    /// Field access by name. A Type in place of an object reads that type's static field. Base types
    /// are walked; a missing field throws.
    /// </summary>
    internal static class Raw
    {
        private const BindingFlags Any = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static FieldInfo Field(object target, string name)
        {
            if (target == null) throw new ArgumentNullException("target", name);
            for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType) { FieldInfo f = t.GetField(name, Any); if (f != null) return f; }
            throw new MissingFieldException((target as Type ?? target.GetType()).FullName, name);
        }
        internal static object Get(object target, string name) { return Field(target, name).GetValue(target is Type ? null : target); }
        /// <summary>
        /// Convert.ToInt32 turns null into 0.
        /// </summary>
        internal static int Int(object target, string name) { return Convert.ToInt32(Get(target, name)); }
        internal static void Set(object target, string name, object value) { FieldInfo f = Field(target, name); f.SetValue(target is Type ? null : target, Convert.ChangeType(value, f.FieldType)); }
        /// <summary>
        /// A destroyed Unity object counts as gone, like null.
        /// </summary>
        internal static bool Alive(object value) { UnityEngine.Object unity = value as UnityEngine.Object; return unity is null ? value != null : (bool)unity; }
    }
}
