using System;
using System.Reflection;

namespace GarvaRel.SpaceStationAlpha {
 /// <summary>
 /// The live game of a ready wave: its GameMaster and the one object gm references that holds both
 /// dollars-earned counters. Credits and both counters must read as Int32.
 /// </summary>
 internal sealed class World{
  internal Wave Wave;internal object Gm,Stats;
  const BindingFlags All=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
  static FieldInfo Find(Type type,string name){ for(Type t=type;t!=null;t=t.BaseType){ var f=t.GetField(name,All); if(f!=null)return f; } return null; }
  /// <summary>
  /// Null unless exactly one object among gm's fields holds m_nTotalDollarsEarned and m_nSessionDollarsEarned.
  /// </summary>
  internal static object StatsOf(object gm){ object found=null; for(Type t=gm.GetType();t!=null;t=t.BaseType)foreach(FieldInfo f in t.GetFields(All)){ object v=f.IsStatic?f.GetValue(null):f.GetValue(gm); if(v==null||Find(v.GetType(),"m_nTotalDollarsEarned")==null||Find(v.GetType(),"m_nSessionDollarsEarned")==null)continue; if(found!=null&&!Raw.Same(found,v))return null; found=v; } return found; }
  internal static World Take(Wave w){
   if(w==null||w.Bad||!w.Live||w.Gm==null)return null; object stats=StatsOf(w.Gm);
   if(stats==null||!(Raw.Field(w.Gm,"credits") is int)||!(Raw.Field(stats,"m_nTotalDollarsEarned") is int)||!(Raw.Field(stats,"m_nSessionDollarsEarned") is int))return null;
   return new World{Wave=w,Gm=w.Gm,Stats=stats};
  }
  /// <summary>
  /// The wave is still live and good, and still names this gm, which still references these stats.
  /// </summary>
  internal bool Pure(){ return Wave.Live&&!Wave.Bad&&Raw.Same(Wave.Gm,Gm)&&Raw.Same(StatsOf(Gm),Stats); }
  /// <summary>
  /// On the game thread, with the engine side of gm and stats not destroyed (a Unity object's
  /// m_CachedPtr non-zero).
  /// </summary>
  internal bool EngineCurrent(){ return Hooks.Source!=null&&Hooks.Source.OnThread&&Alive(Gm)&&Alive(Stats)&&Pure(); }
  static bool Alive(object o){ var f=Find(o.GetType(),"m_CachedPtr"); return f==null||(IntPtr)f.GetValue(o)!=IntPtr.Zero; }
 }
}
