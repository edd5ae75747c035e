using System; using System.Collections.Generic;

namespace GarvaRel.Modules.Buoyancy
{
 enum AdmissionStage{Poison,Birth,Witness,Harvest,Wildfire,CanTake,Parents,Pump}
 /// <summary>
 /// The snapshot Source.Publish hands to other threads: the wave, its action epoch and whether the
 /// gate is open. It is never changed after it is built.
 /// </summary>
 sealed class Stamp{internal readonly Wave Wave;internal readonly long Epoch;internal readonly bool Gate;internal Stamp(Wave wave,long epoch,bool gate){Wave=wave;Epoch=epoch;Gate=gate;}}
 /// <summary>
 /// Admission notes are gathered per wave and written to the plugin's log on Flush. A note already
 /// held is not repeated, so checks refused on every frame are logged once.
 /// </summary>
 static class AdmissionLog
 {
  static readonly List<string> Lines=new List<string>();
  internal static void Note(Wave w,AdmissionStage stage,int a,int b,int c){string line=(w==null?"-":w.Serial.ToString())+" "+stage+" "+a+" "+b+" "+c;if(Lines.Contains(line))return;Lines.Add(line);}
  internal static bool Reject(Wave w,AdmissionStage stage,int a,int b,int c){Note(w,stage,a,b,c);return false;}
  internal static bool Pass(Wave w,AdmissionStage stage){Note(w,stage,0,-1,-1);return true;}
  internal static class State
  {
   internal static void Begin(long serial,bool file){Flush();Note(null,AdmissionStage.Witness,(int)serial,file?1:0,-1);}
   internal static void Flush(){if(Lines.Count==0)return;string text="admission: "+string.Join("; ",Lines);Lines.Clear();Plugin.Instance?.Log(text);}
  }
 }
}
