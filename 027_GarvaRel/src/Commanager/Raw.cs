using System;
using System.Reflection;

namespace GarvaRel.Commanager
{
    // Reads the game's private fields and the compiler's iterator fields by name.
    internal static class Raw
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        // The field is looked up along the base types; a missing field throws.
        internal static object Get(object instance, string field)
        {
            if (instance == null) return null;
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, Flags);
                if (f != null) return f.GetValue(instance);
            }
            throw new MissingFieldException(instance.GetType().FullName, field);
        }
        // An iterator's state: 0 before its first MoveNext, -1 once finished.
        internal static int PC(object iterator) { return (int)Get(iterator, "<>1__state"); }
        // The instance whose method created the iterator.
        internal static object Owner(object iterator) { return Get(iterator, "<>4__this"); }
    }
}
