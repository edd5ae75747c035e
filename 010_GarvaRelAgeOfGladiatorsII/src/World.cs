using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
namespace GarvaRel.AgeOfGladiatorsII {
 /// <summary>
 /// The running game as one observation: the human player, the save controller, the main menu that
 /// holds it and the save directory.
 /// </summary>
 internal sealed class World{
  internal object Human;internal object Controller;internal object Menu;internal string Directory;
  /// <summary>
  /// How far the last reported Take got: 1 human, 2 controller, 3 menu, 4 directory, 5 taken.
  /// </summary>
  internal static int DiagnosticStage;
  /// <summary>
  /// Null unless human is the live human-owned Player that AgeOfGladiators.HumanPlayer names and
  /// controller is the live SaveLoadController of the live main menu.
  /// </summary>
  internal static World Take(object human,object controller,bool report){int stage=1;World w=null;
   try{if(Raw.Exact(human,"Player")&&Raw.Flag(human,"humanOwned")&&Raw.Static("AgeOfGladiators","HumanPlayer")==human){stage=2;
     if(Raw.Exact(controller,"SaveLoadController")&&Raw.Alive(controller)){stage=3;object menu=Raw.Static("ESI.MainMenuCanvas","inst");
      if(Raw.Alive(menu)&&Raw.Get(menu,"saveLoad")==controller){stage=4;string location=(string)Raw.Get(controller,"savedGameLocation");
       if(!string.IsNullOrEmpty(location)){w=new World{Human=human,Controller=controller,Menu=menu,Directory=Path.GetFullPath(location)};stage=5;}}}}}
   catch{w=null;}
   if(report)DiagnosticStage=stage;return w;}
  internal bool Same(World w){return w!=null&&Human==w.Human&&Controller==w.Controller&&Menu==w.Menu&&Directory==w.Directory;}
  /// <summary>
  /// Every reference the world was taken from still holds as it was.
  /// </summary>
  internal bool Primitive(){try{return Raw.Alive(Controller)&&Raw.Alive(Menu)&&Raw.Flag(Human,"humanOwned")&&Raw.Static("AgeOfGladiators","HumanPlayer")==Human&&Raw.Static("ESI.MainMenuCanvas","inst")==Menu&&Raw.Get(Menu,"saveLoad")==Controller;}catch{return false;}}
 }
 /// <summary>
 /// Reflection over the game's fields by name, cached per type.
 /// </summary>
 internal static class Raw{
  static readonly Dictionary<string,FieldInfo> fields=new Dictionary<string,FieldInfo>();
  internal static FieldInfo Field(Type type,string name){lock(fields){string key=type.AssemblyQualifiedName+"|"+name;FieldInfo f;if(fields.TryGetValue(key,out f))return f;for(Type t=type;t!=null;t=t.BaseType){f=t.GetField(name,BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);if(f!=null){fields.Add(key,f);return f;}}throw new MissingFieldException(type.FullName,name);}}
  internal static object Get(object target,string name){return Field(target.GetType(),name).GetValue(target);}
  internal static bool Flag(object target,string name){return (bool)Get(target,name);}
  internal static object Static(string type,string name){return Field(NativeContract.Game.GetType(type,true),name).GetValue(null);}
  /// <summary>
  /// The object's type is exactly the game type of that name, not a derived one.
  /// </summary>
  internal static bool Exact(object value,string type){return value!=null&&value.GetType()==NativeContract.Game.GetType(type,true);}
  /// <summary>
  /// A Unity object counts while its native pointer is non-zero; any other object while not null.
  /// </summary>
  internal static bool Alive(object value){UnityEngine.Object u=value as UnityEngine.Object;if(u==null)return value!=null;return (IntPtr)Field(typeof(UnityEngine.Object),"m_CachedPtr").GetValue(u)!=IntPtr.Zero;}
 }
 /// <summary>
 /// Collects where readiness got to and writes one line each time the picture changes.
 /// </summary>
 internal static class ReadinessDiagnostic{
  static int sources,failures,token,offset,failedToken=-1,failedAt=-1;static string last;
  internal static void BeginSource(){sources++;}
  internal static void Failure(Source source,Scope site){failures++;failedToken=site==null?-1:site.Token;failedAt=site==null?-1:site.Last;}
  internal static void Enter(int t){token=t;offset=-1;}
  internal static void Mark(int t,int at){token=t;offset=at;}
  internal static void Observe(int stage,int worldStage){string line="AoGII readiness: stage="+stage+" world="+worldStage+" sources="+sources+" failures="+failures+" failed=0x"+failedToken.ToString("X")+"@"+failedAt+" last=0x"+token.ToString("X")+"@"+offset;if(line==last)return;last=line;Plugin.Diagnostic(line);}
 }
}
