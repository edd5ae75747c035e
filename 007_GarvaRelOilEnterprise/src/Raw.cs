/*
 * Reflection helpers that read instance or static fields by name and compare values. FieldOf
 * caches each lookup under the assembly-qualified type name and field name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
namespace GarvaRel.OilEnterprise {
internal static class Raw {
    static readonly Dictionary<string,FieldInfo> fields = new Dictionary<string,FieldInfo>();
    internal static object Field(object owner, string name) { if (owner == null) return null; return FieldOf(owner.GetType(),name).GetValue(owner); }
    internal static object Static(Type type,string name) { return FieldOf(type,name).GetValue(null); }
    internal static FieldInfo FieldOf(Type type,string name) {
        string key=type.AssemblyQualifiedName+"/"+name; FieldInfo field; if(fields.TryGetValue(key,out field)) return field;
        // Searches declared members from the most derived type upward, so private fields of base
        // types are found and the first match wins.
        for(Type current=type;current!=null;current=current.BaseType) {
            field=current.GetField(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly);
            if(field!=null){fields.Add(key,field);return field;}
        }
        // A failed lookup is not cached, so it throws again on every call.
        throw new MissingFieldException(type.FullName,name);
    }
    /// <summary>
    /// Reads the backing field that C# creates for an auto-property with this name.
    /// </summary>
    internal static object Auto(object owner,string name) { return Field(owner,"<"+name+">k__BackingField"); }
    /// <summary>
    /// Reference identity, so two separately boxed values are never the same.
    /// </summary>
    internal static bool Same(object a,object b) { return ReferenceEquals(a,b); }
    internal static bool Finite(double x) { return !double.IsNaN(x)&&!double.IsInfinity(x); }
}
}
