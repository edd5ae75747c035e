/*
 * Pure checks for the Airborne module: Mode grades game-state facts into a PlayMode, the other
 * members test leases, ownership, construction state and float inputs, and Efficiency computes a
 * raised efficiency value.
 */
using System;
using System.Collections.Generic;
using GarvaRel.Access;
namespace GarvaRel.Modules.Airborne;
public static class AirborneRules {
 /// <summary>
 /// Any doubt about the schema or about uniqueness gives Unknown. Zero managers passes that test
 /// but fails the full check, so an incomplete state yields Loading rather than SinglePlayer.
 /// </summary>
 public static PlayMode Mode(bool schema,bool foreign,bool inGame,bool loading,bool saving,bool ownCity,int managers,int carriers,int state,long proofAge,long stableAge)=>!schema||foreign||managers>1||carriers>1?PlayMode.Unknown:inGame&&!loading&&!saving&&ownCity&&managers==1&&carriers==1&&state>=1&&state<=8&&proofAge>=0&&proofAge<=1000&&stableAge>=1000?PlayMode.SinglePlayer:PlayMode.Loading;
 public static bool Lease(bool active,long age)=>active&&age>=0&&age<=3000;
 public static bool OwnConstruction(bool started,bool pendingRemoval,bool complete,bool sameNavMesh,bool enabled,bool loadedScene)=>started&&!pendingRemoval&&!complete&&sameNavMesh&&enabled&&loadedScene;
 /// <summary>
 /// Matches by reference identity, so an equal object that is not in the library is rejected.
 /// </summary>
 public static bool OwnResource<T>(IEnumerable<T> activeLibrary,T candidate,bool ownCity) where T:class{if(!ownCity||activeLibrary==null||candidate==null)return false;foreach(var resource in activeLibrary)if(ReferenceEquals(resource,candidate))return true;return false;}
 public static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
 /// <summary>
 /// Invalid input throws. Otherwise the rate needed to finish is clamped between the current value
 /// and twenty times that value: efficiency 2, progress 0.5, duration 10, secondsPerHour 60 and
 /// delta 0.02 give 15000, which is capped to 40.
 /// </summary>
 public static float Efficiency(float efficiency,float progress,float duration,float secondsPerHour,float delta){if(!Finite(efficiency)||efficiency<0||efficiency>10_000f||!Finite(progress)||progress<0||progress>=1||!Finite(duration)||duration<=0||duration>1e6f||!Finite(secondsPerHour)||secondsPerHour<=0||secondsPerHour>1e6f||!Finite(delta)||delta<0||delta>1)throw new ArgumentException("Forschungswerte nicht bestätigt.");if(efficiency==0||delta==0)return efficiency;double desired=(1-progress)*duration*secondsPerHour/delta;return(float)Math.Max(efficiency,Math.Min(efficiency*20,desired));}
 public static bool KnownLoaderPatch(string assembly,string type)=>assembly=="BepInEx.Preloader"&&(type=="BepInEx.Preloader.RuntimeFixes.UnityPatches"||type=="BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix"||type=="BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix");
}
