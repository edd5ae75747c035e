/*
 * Reflection helpers that read private fields by exact name, plus Capture, which snapshots field
 * and array values and later reports whether any of them changed. Raw.Same compares primitives,
 * enums and structs by value and other objects by reference, so Capture.Current notices both a
 * replaced object and a changed number.
 */
using System;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace GarvaRel.SeriesMakers;

internal static class Raw {
 /// <summary>
 /// Walks up the base types because DeclaredOnly hides inherited private fields; a missing name
 /// throws MissingFieldException instead of returning null.
 /// </summary>
 internal static FieldInfo Field(Type t,string name){for(;t!=null;t=t.BaseType){var f=t.GetField(name,BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);if(f!=null)return f;}throw new MissingFieldException(name);}
 internal static object Get(object o,string name)=>Field(o.GetType(),name).GetValue(o);
 internal static object Static(Type t,string name)=>Field(t,name).GetValue(null);
 /// <summary>
 /// A Unity object whose cached native pointer is zero has been destroyed, even though the managed
 /// reference is non-null.
 /// </summary>
 internal static bool Alive(object o)=>o!=null&&o is UnityEngine.Object u&&(IntPtr)Field(typeof(UnityEngine.Object),"m_CachedPtr").GetValue(u)!=IntPtr.Zero;
 /// <summary>
 /// Boxed values must have the same exact type, so int 1 and long 1 differ. Structs are compared
 /// field by field, and other reference types are equal only if identical. Floats use ==, so NaN
 /// never matches itself.
 /// </summary>
 internal static bool Same(object a,object b){ if(ReferenceEquals(a,b))return true; if(a==null||b==null||a.GetType()!=b.GetType())return false; if(a is int)return (int)a==(int)b;if(a is long)return (long)a==(long)b;if(a is float)return (float)a==(float)b;if(a is double)return (double)a==(double)b;if(a is bool)return (bool)a==(bool)b;if(a is IntPtr)return (IntPtr)a==(IntPtr)b;if(a.GetType().IsEnum)return Convert.ToInt64(a)==Convert.ToInt64(b);if(a is byte)return (byte)a==(byte)b;if(a is short)return (short)a==(short)b;if(a is uint)return (uint)a==(uint)b;if(a is ulong)return (ulong)a==(ulong)b;if(a is char)return (char)a==(char)b;if(a is ushort)return (ushort)a==(ushort)b;if(a is sbyte)return (sbyte)a==(sbyte)b; if(a.GetType().IsValueType){foreach(var f in a.GetType().GetFields(BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance))if(!Same(f.GetValue(a),f.GetValue(b)))return false;return true;} return false;}
}
internal sealed class Capture {
 private readonly System.Collections.Generic.List<Slot> slots=new(); private sealed class Slot{internal object Target;internal FieldInfo Field;internal Array Array;internal int Index;internal object Value;}
 internal object Field(object o,string name){var f=Raw.Field(o.GetType(),name);var value=f.GetValue(o);slots.Add(new Slot{Target=o,Field=f,Value=value});return value;}
 internal object Static(Type t,string name){var f=Raw.Field(t,name);var value=f.GetValue(null);slots.Add(new Slot{Field=f,Value=value});return value;}
 /// <summary>
 /// Arrays longer than 4096 elements are refused, and each element becomes its own slot.
 /// </summary>
 internal void Array(Array a){if(a==null||a.Length>4096)throw new InvalidOperationException("Missing or excessive array");for(int i=0;i<a.Length;i++)slots.Add(new Slot{Array=a,Index=i,Value=a.GetValue(i)});}
 /// <summary>
 /// Recording _size and _version together with every backing slot catches additions, removals and
 /// replaced elements.
 /// </summary>
 internal void List(object list){if(list==null)throw new InvalidOperationException("Missing list");var items=(Array)Field(list,"_items");Field(list,"_size");Field(list,"_version");Array(items);}
 internal void Fields(object o){foreach(var f in o.GetType().GetFields(BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance)){var v=Field(o,f.Name);if(v is Array a)Array(a);}}
 /// <summary>
 /// Reads every slot again and returns false at the first value that no longer matches.
 /// </summary>
 internal bool Current(){foreach(var s in slots){var now=s.Array!=null?s.Array.GetValue(s.Index):s.Field.GetValue(s.Target);if(!Raw.Same(s.Value,now))return false;}return true;}
}
