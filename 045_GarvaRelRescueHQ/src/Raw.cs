using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace GarvaRel.RescueHQ {
internal static class Raw{
const BindingFlags All=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
static readonly Dictionary<string,FieldInfo> fields=new Dictionary<string,FieldInfo>();
/// <summary>
/// The lookup walks base types, so a base class's private backing field is found. A missing field
/// throws.
/// </summary>
internal static FieldInfo Field(Type type,string name){lock(fields){string key=type.AssemblyQualifiedName+"|"+name;FieldInfo f;if(fields.TryGetValue(key,out f))return f;for(Type t=type;t!=null;t=t.BaseType){f=t.GetField(name,All);if(f!=null){fields.Add(key,f);return f;}}throw new MissingFieldException(type.FullName,name);}}
internal static object Get(object target,string name)=>Field(target.GetType(),name).GetValue(target);
/// <summary>
/// A Unity object counts while its native pointer is non-zero; any other object while not null.
/// </summary>
internal static bool Alive(object value){var u=value as UnityEngine.Object;if(u==null)return value!=null;return (IntPtr)Field(typeof(UnityEngine.Object),"m_CachedPtr").GetValue(u)!=IntPtr.Zero;}
/// <summary>
/// How many entries of the list are this very object.
/// </summary>
internal static int ListReferences(object list,object item){int n=0;foreach(object o in (IEnumerable)list)if(ReferenceEquals(o,item))n++;return n;}
static IEnumerable<FieldInfo> DelegateFields(Type type){for(Type t=type;t!=null;t=t.BaseType)foreach(FieldInfo f in t.GetFields(All&~BindingFlags.Static))if(typeof(Delegate).IsAssignableFrom(f.FieldType))yield return f;}
/// <summary>
/// Every callback in the objects' delegate fields (their events) must be declared in a game
/// assembly or the compiled MainMod script; a foreign subscriber fails.
/// </summary>
internal static bool Subscribers(params object[] targets){foreach(object o in targets){if(o==null)return false;foreach(FieldInfo f in DelegateFields(o.GetType())){var d=f.GetValue(o) as Delegate;if(d==null)continue;foreach(Delegate c in d.GetInvocationList()){var a=c.Method.Module.Assembly;if(!NativeContract.GameAssembly(a)&&!Owner.ScriptAssemblies.Contains(a))return false;}}}return true;}
/// <summary>
/// A snapshot of chosen fields: Current holds while each still has the value it had when watched
/// (references by identity, values by Equals).
/// </summary>
internal sealed class Capture{
readonly List<Tuple<object,FieldInfo,object>> watched=new List<Tuple<object,FieldInfo,object>>();
internal Capture Watch(object target,params string[] names){foreach(string n in names){var f=Field(target.GetType(),n);watched.Add(Tuple.Create(target,f,f.GetValue(target)));}return this;}
/// <summary>
/// Watches every delegate field of the object; subscribing or unsubscribing replaces the delegate,
/// so any change of subscribers reads as a change.
/// </summary>
internal Capture Delegates(object target){foreach(FieldInfo f in DelegateFields(target.GetType()))watched.Add(Tuple.Create(target,f,f.GetValue(target)));return this;}
internal bool Current(){foreach(var w in watched){object now=w.Item2.GetValue(w.Item1);if(w.Item2.FieldType.IsValueType?!Equals(now,w.Item3):!ReferenceEquals(now,w.Item3))return false;}return true;}
}
}
/// <summary>
/// The pinned game files: Files "name|SHA-256" under RHQ_Data/Managed, Scripts and CompilerFiles
/// "path|SHA-256" under the game root, Rows "assembly.dll|X8 token|IL SHA-256". The values of this
/// install are not pinned here, so binding finds no method and the hooks refuse.
/// </summary>
internal static class NativeHashes{
internal static readonly string[] Files=new string[0],Scripts=new string[0],CompilerFiles=new string[0],Rows=new string[0];
}
}
