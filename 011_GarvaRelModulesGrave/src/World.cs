using System;
using System.Collections.Generic;
using System.Reflection;
namespace GarvaRel.Modules.Grave {
 /// <summary>
 /// The ready game of one wave: its MainGame, the one live clock (EnvironmentEngine) and the one
 /// live time of day.
 /// </summary>
 internal sealed class World {
  internal Wave Wave; internal object Game; internal EnvironmentEngine Clock; internal TimeOfDay Time;
  /// <summary>
  /// Null unless the wave's game is still MainGame.me and exactly one clock and one time of day
  /// are live.
  /// </summary>
  internal static World Take(Wave w){if(w==null||w.Game==null||w.Game!=(object)MainGame.me)return null;EnvironmentEngine clock=One<EnvironmentEngine>();TimeOfDay time=One<TimeOfDay>();return clock==null||time==null?null:new World{Wave=w,Game=w.Game,Clock=clock,Time=time};}
  static T One<T>() where T:UnityEngine.Object{T found=null;foreach(UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(T))){if(!Raw.Alive(o))continue;if(found!=null)return null;found=(T)o;}return found;}
  internal bool Same(World w){return w!=null&&ReferenceEquals(Wave,w.Wave)&&ReferenceEquals(Game,w.Game)&&ReferenceEquals(Clock,w.Clock)&&ReferenceEquals(Time,w.Time);}
 }
 /// <summary>
 /// Reflection over the game's fields by name, cached per type.
 /// </summary>
 internal static class Raw {
  static readonly Dictionary<string,FieldInfo> fields=new Dictionary<string,FieldInfo>();
  static FieldInfo Find(Type type,string name){lock(fields){string key=type.AssemblyQualifiedName+"|"+name;FieldInfo f;if(fields.TryGetValue(key,out f))return f;for(Type t=type;t!=null;t=t.BaseType){f=t.GetField(name,BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);if(f!=null){fields.Add(key,f);return f;}}throw new MissingFieldException(type.FullName,name);}}
  internal static object Field(object target,string name){return Find(target.GetType(),name).GetValue(target);}
  internal static T Get<T>(object target,string name){return (T)Field(target,name);}
  /// <summary>
  /// A zero native pointer means the engine side of the object is gone.
  /// </summary>
  internal static bool Alive(UnityEngine.Object o){return (object)o!=null&&(IntPtr)Find(typeof(UnityEngine.Object),"m_CachedPtr").GetValue(o)!=IntPtr.Zero;}
 }
 /// <summary>
 /// Rows token|b64 type|b64 signature|hex IL|b64 operand map|b64 shape of the game methods
 /// NativeIdentity binds. The game build's rows are not pinned here, so nothing is bound and
 /// NativeHooks.Install refuses.
 /// </summary>
 internal static class NativeBindings { internal static readonly string[] Rows=new string[0]; }
}
