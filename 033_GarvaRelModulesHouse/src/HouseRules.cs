/*
 * Validation rules for a single-player money and fuel edit. They classify the game state into a
 * play mode, compute a bounded money target, and check that a written value took effect. None of
 * the methods keep state, so they can be called in any order. The class also recognizes three
 * named BepInEx preloader patch types.
 */
using System; using System.Collections.Generic; using System.Reflection;
using GarvaRel.Access;
namespace GarvaRel.Modules.House {
 public static class HouseRules {
  /// <summary>
  /// The early exit returns Unknown when the schema is absent, the foreign flag is set, or there is
  /// more than one manager or player. SinglePlayer needs every remaining flag plus exactly one
  /// manager and one player and an age of 0 to 1000. Anything else is Loading, so zero managers
  /// gives Loading.
  /// </summary>
  public static PlayMode Mode(bool schema,bool foreign,bool mainThread,bool sameProfile,bool started,bool loading,bool menu,bool ownBudget,bool mailOrder,int managers,int players,long age){ if(!schema||foreign||managers>1||players>1)return PlayMode.Unknown; return mainThread&&sameProfile&&started&&!loading&&!menu&&ownBudget&&!mailOrder&&managers==1&&players==1&&age>=0&&age<=1000?PlayMode.SinglePlayer:PlayMode.Loading;}
  /// <summary>
  /// Example: current 500 with "Subtract" and 200 gives 300, but "Subtract" 600 gives -100 and
  /// throws. An unknown operation yields NaN and throws. Amounts must be whole numbers.
  /// </summary>
  public static double Target(double current,string operation,double amount){if(!Finite(current)||current<0||current>1000000000d)throw new ArgumentException("Profilgeld nicht plausibel.");if(!Finite(amount)||amount<0||amount>1000000d||amount!=Math.Truncate(amount))throw new ArgumentException("Ganze interne Geldbeträge von 0 bis 1.000.000 verwenden.");double target=operation=="Add"?current+amount:operation=="Subtract"?current-amount:operation=="Set"?amount:double.NaN;if(double.IsNaN(target))throw new ArgumentException("Unbekannte Rechenart.");if(!Finite(target)||target<0||target>1000000000d)throw new ArgumentException("Ergebnis außerhalb 0 bis 1.000.000.000.");return target;}
  /// <summary>
  /// Uses an absolute tolerance of 1e-6. A NaN or infinite value on either side is never confirmed.
  /// </summary>
  public static bool Confirmed(double actual,double target){return Finite(actual)&&Finite(target)&&Math.Abs(actual-target)<=0.000001;}
  public static bool FuelValid(float current){return float.IsNaN(current)==false&&float.IsInfinity(current)==false&&current>=0&&current<=1;}
  /// <summary>
  /// The fuel value must lie in the valid 0 to 1 range and within 1e-6 of 1.
  /// </summary>
  public static bool FuelFull(float actual){return FuelValid(actual)&&Math.Abs(actual-1f)<=0.000001f;}
  static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
  public static bool KnownLoaderPatch(string assembly,string type){return assembly=="BepInEx.Preloader"&&(type=="BepInEx.Preloader.RuntimeFixes.UnityPatches"||type=="BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix"||type=="BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix");}
 }
}
