using System; using System.Collections; using System.Reflection;

namespace GarvaRel.Modules.Buoyancy
{
 /// <summary>Field reads by name, walking up the declaring types (iterator fields such as "&lt;&gt;4__this" are private).</summary>
 static class Raw
 {
  const BindingFlags All=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly;
  static FieldInfo Field(Type t,string name){for(;t!=null;t=t.BaseType){FieldInfo f=t.GetField(name,All);if(f!=null)return f;}throw new MissingFieldException(name);}
  internal static object Value(object owner,string field){if(owner==null)return null;return Field(owner.GetType(),field).GetValue(owner);}
  internal static T Get<T>(object owner,string field){return Value(owner,field) is T x?x:default(T);}
  /// <summary>True if the save is held, by reference, in a collection field of the profiles object.</summary>
  internal static bool ProfileMember(MasterSave save)
  {
   MasterSaveProfiles profiles=MasterSaveProfiles.instance;if(save==null||profiles==null)return false;
   for(Type t=profiles.GetType();t!=null;t=t.BaseType)foreach(FieldInfo f in t.GetFields(All))if(f.GetValue(profiles) is IEnumerable e&&!(e is string))foreach(object x in e)if(ReferenceEquals(x,save))return true;
   return false;
  }
 }
}
