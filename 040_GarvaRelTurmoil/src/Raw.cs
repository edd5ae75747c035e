using System;
using System.Reflection;

namespace GarvaRel.Turmoil
{
    /// <summary>
    /// Reads private and compiler-generated fields by name; a missing field throws.
    /// </summary>
    internal static class Raw
    {
        internal static object Get(object owner,string name)
        {
            for(Type type=owner.GetType();type!=null;type=type.BaseType)
            {
                FieldInfo field=type.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
                if(field!=null)return field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().FullName,name);
        }
        internal static object Static(Type type,string name)
        {
            FieldInfo field=type.GetField(name,BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
            if(field==null)throw new MissingFieldException(type.FullName,name);
            return field.GetValue(null);
        }
        /// <summary>
        /// A Unity object counts as alive until destroyed; any other object while not null.
        /// </summary>
        internal static bool Alive(object value)
        {
            UnityEngine.Object unity=value as UnityEngine.Object;
            return (object)unity!=null?unity!=null:value!=null;
        }
    }
}
