/*
 * Reads static or instance game fields by name through reflection, searching a type and then each
 * base type, and throws MissingFieldException when none declares the field.
 */
using System;
using System.Reflection;

namespace GarvaRel.RiseOfIndustry {
/// <summary>
/// Reads game fields by name, walking base types. A missing field throws.
/// </summary>
internal static class Raw {
/// <summary>
/// DeclaredOnly limits each lookup to one type, so the loop in Field is what reaches private fields
/// declared on base types.
/// </summary>
private const BindingFlags Any = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic;

internal static object Get(Type type, string name) { return Field(type, name, BindingFlags.Static).GetValue(null); }

internal static object Get(object instance, string name) { return Field(instance.GetType(), name, BindingFlags.Instance).GetValue(instance); }

private static FieldInfo Field(Type type, string name, BindingFlags kind) {
    for (Type t = type; t != null; t = t.BaseType) {
        FieldInfo field = t.GetField(name, Any | kind);
        if (field != null) return field;
    }
    throw new MissingFieldException(type.FullName, name);
}
}
}
