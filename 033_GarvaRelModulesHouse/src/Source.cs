using System; using System.Collections.Generic;
namespace GarvaRel.Modules.House {
 /// <summary>
 /// One call of a hooked method, from its prefix to its finalizer.
 /// </summary>
 internal sealed class Frame { internal int Token; internal object Owner, Result; internal Frame Parent; internal int Offset = -1; internal bool Ret; }
 /// <summary>
 /// The hooked calls of each thread as a stack, and what they show of the running game: the
 /// manager whose call pumps, the profile the watched constructors made, and the owners of the
 /// store sites.
 /// </summary>
 internal static class Source {
  internal const int PumpToken = 100805720;
  [ThreadStatic] internal static Frame Head;
  internal static object Profile, Budget, Fuel;
  internal static readonly List<object> Managers = new List<object>();
  internal static bool Started;
  internal static Frame Enter(int token, object instance, object[] args){var f=new Frame{Token=token,Owner=instance,Parent=Head};Head=f;return f;}
  /// <summary>
  /// Pops the frame. A pump call records its owner as a manager (each distinct one once) and marks
  /// the profile started.
  /// </summary>
  internal static void Leave(Frame f, object result, Exception error){if(f==null)return;if(Head==f)Head=f.Parent;if(error!=null||f.Token!=PumpToken||!Plugin.OnThread)return;bool known=false;foreach(var m in Managers)if(ReferenceEquals(m,f.Owner))known=true;if(!known)Managers.Add(f.Owner);if(Profile!=null)Started=true;}
  internal static void Mark(int token, int offset, bool ret){if(Head!=null&&Head.Token==token){Head.Offset=offset;Head.Ret=ret;}}
  /// <summary>
  /// A new profile starts over: no budget, no fuel owner, not started.
  /// </summary>
  internal static void BirthObject(object instance){Profile=instance;Budget=null;Fuel=null;Started=false;}
  /// <summary>
  /// Live managers: a destroyed Unity object no longer counts.
  /// </summary>
  internal static int LiveManagers(){int n=0;foreach(var m in Managers){var u=m as UnityEngine.Object;if(u!=null?(bool)u:m!=null)n++;}return n;}
  internal static void Reset(){Head=null;Profile=Budget=Fuel=null;Managers.Clear();Started=false;}
 }
}
