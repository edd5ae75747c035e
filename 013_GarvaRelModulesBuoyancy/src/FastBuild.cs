using System;

namespace GarvaRel.Modules.Buoyancy
{
 /// <summary>
 /// The fast-build intent an admitted action set: it scales build time only while its wave and
 /// action epoch are still pure. Retire(null) drops whatever intent is set; Retire(x) only x.
 /// </summary>
 sealed class FastBuild
 {
  internal const float Factor=10f;
  internal static FastBuild Intent;
  internal readonly Wave Wave;internal readonly long Epoch;
  internal FastBuild(Wave wave,long epoch){Wave=wave;Epoch=epoch;}
  internal static void Retire(FastBuild intent){if(intent==null||Intent==intent)Intent=null;}
  internal static bool Live(){FastBuild i=Intent;return i!=null&&Source.ActionPure(i.Wave,i.Epoch);}
  internal static float Scale(float delta,BuildBuilding task,Villager worker){return Live()?delta*Factor:delta;}
 }
 /// <summary>
 /// Called around every store and mutating call of the effect methods: an intent whose wave or
 /// epoch has moved on is retired there, so no further mutation runs under it.
 /// </summary>
 static class Effects
 {
  internal static void Before(int token,int offset,bool mutation){if(mutation&&FastBuild.Intent!=null&&!FastBuild.Live())FastBuild.Retire(FastBuild.Intent);}
  internal static void After(int token,int offset){if(FastBuild.Intent!=null&&!FastBuild.Live())FastBuild.Retire(FastBuild.Intent);}
 }
}
