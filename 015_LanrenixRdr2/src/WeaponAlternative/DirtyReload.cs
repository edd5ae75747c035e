/*
 * Runs a throttled, non-reentrant sweep over the player's current hand weapon. It first records a
 * baseline. When the clip count falls below it, or a reserve weapon sits under its maximum, it
 * takes one permit from the IReloadContext, refills the clip or sets the reserve to the maximum,
 * and confirms the effect with two matching reads. Arm and Off replace the Choice object and raise
 * the revision. Every step rechecks that the same Choice is still installed, so an Off or re-Arm
 * mid-sweep stops further publishing. Once the permit is consumed, any failure ends the choice as
 * outcome_unknown_no_retry instead of retrying.
 */
using System;
using System.Threading;
namespace Lanrenix.Rdr2.WeaponAlternative
{
public sealed class ReloadState{
 /// <summary>
 /// Immutable snapshot swapped in whole, so readers never see a half-updated state; Revision ties
 /// it to the Arm or Off that produced it.
 /// </summary>
 public readonly bool Selected,Active,Terminal;public readonly long Revision;public readonly string Code,Detail;
 internal ReloadState(bool s,bool a,bool t,string c,string d,long rev=0){Selected=s;Active=a;Terminal=t;Code=c;Detail=d;Revision=rev;}
}
public sealed class DirtyReload{
 readonly ICurrentReloadNative native;readonly InstantReload reader;readonly long step;
 /// <summary>
 /// Per-arm sweep data. Due is the earliest stamp that does work, Stamp the last accepted stamp,
 /// and Baseline the last trusted hand reading. Phase, Counts, Refill and Reserve feed only the
 /// diagnostic text.
 /// </summary>
 sealed class Choice{public long Revision;public InstantReload.Hand? Baseline;public long Due;public bool Confirmed;public int Refill,Reserve;public long Stamp=-1;public string Phase="armed",Counts="";}
 readonly object gate=new object();Choice choice;int entered;ReloadState state=new ReloadState(false,false,false,"off","");long choiceRevision;
 /// <summary>
 /// The step is a quarter of the clock frequency, rounded up and at least 1; for example, a
 /// frequency of 10 gives (10+3)/4 = 3.
 /// </summary>
 public DirtyReload(ICurrentReloadNative native,long clockFrequency){if(clockFrequency<=0||clockFrequency>0x1fffffffffffffffL)throw new ArgumentOutOfRangeException("clockFrequency");this.native=native??throw new ArgumentNullException("native");reader=new InstantReload(native);step=Math.Max(1,(clockFrequency+3)/4);}
 public ReloadState State{get{return Volatile.Read(ref state);}}
 public void Arm(){lock(gate){long rev=checked(choiceRevision+1);choiceRevision=rev;Volatile.Write(ref choice,new Choice{Revision=rev});Volatile.Write(ref state,new ReloadState(true,false,false,"waiting","Wartet auf aktuelle Handwaffe und neuen Clipabfall.",rev));}}
 public void Off(){lock(gate){Volatile.Write(ref choice,null);long rev=checked(choiceRevision+1);choiceRevision=rev;Volatile.Write(ref state,new ReloadState(false,false,false,"off","",rev));}}
 bool Current(Choice wanted){return Volatile.Read(ref choice)==wanted;}
 string Diagnostic(Choice wanted,string detail){
  try{string obs=reader.Observation;return detail+" [diag:phase="+wanted.Phase+";refill="+wanted.Refill+";reserve="+wanted.Reserve+";"+wanted.Counts+obs+"]";}catch{return detail;}
 }
 void Publish(Choice wanted,string code,string detail,bool active){lock(gate)if(Current(wanted))Volatile.Write(ref state,new ReloadState(true,active,false,code,Diagnostic(wanted,detail),wanted.Revision));}
 void Terminal(Choice wanted,string code,string detail){lock(gate){if(!Current(wanted))return;Volatile.Write(ref choice,null);Volatile.Write(ref state,new ReloadState(false,false,true,code,"Waffenautomatik beendet; Auswahl auch im Client verwerfen. "+Diagnostic(wanted,detail),wanted.Revision));}}
 void Wait(Choice wanted,string detail){wanted.Baseline=null;wanted.Confirmed=false;Publish(wanted,"waiting",detail,false);}
 public ReloadState Sweep(long stamp,Func<IReloadContext> freshAttempt){
  // The entered flag makes the sweep single-entry: a concurrent or nested call just returns the
  // current State.
  Choice wanted=Volatile.Read(ref choice);if(wanted==null||Interlocked.Exchange(ref entered,1)!=0)return State;bool consumed=false;
  try{
   wanted.Phase="clock";wanted.Refill=wanted.Reserve=0;wanted.Counts="";reader.ResetObservation();
   // A negative stamp, or one earlier than the last accepted stamp, ends the choice. The initial
   // Stamp of -1 lets the first stamp through.
   if(stamp<0||(wanted.Stamp>=0&&stamp<wanted.Stamp)){Terminal(wanted,"clock_invalid","Monotone Zeit ungültig.");return State;}
   wanted.Stamp=stamp;
   // Due starts at 0, so the first sweep works. With stamp 100 and step 3, Due becomes 103, and
   // stamps 101 and 102 return early.
   if(stamp<wanted.Due)return State;wanted.Due=checked(stamp+step);
   wanted.Phase="scope";wanted.Refill=wanted.Reserve=0;wanted.Counts="";reader.ResetObservation();
   IReloadContext ctx=freshAttempt();
   // If the choice was replaced during freshAttempt, nothing is published for the old one.
   if(!Current(wanted))return State;
   if(ctx==null||!ctx.PureCurrent){Terminal(wanted,"scope_ended","Aktuelle Freigabe beendet.");return State;}
   int ped=ctx.CapturedPed;if(ped<=0){Terminal(wanted,"scope_ended","Kein aktueller eigener Spieler.");return State;}
   ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"scope_ended","Aktuelle Freigabe beendet.");return State;}
   // Two reads separated by own-story checks must agree before anything is acted on.
   wanted.Phase="first";InstantReload.Hand first=reader.Read(ped);wanted.Counts=wanted.Counts+"first="+first.Count+";";
   ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"scope_ended","Aktuelle Freigabe beendet.");return State;}
   wanted.Phase="final";InstantReload.Hand read=reader.Read(ped);wanted.Counts=wanted.Counts+"final="+read.Count+";";
   ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"scope_ended","Aktuelle Freigabe beendet.");return State;}
   // A changed weapon source clears the baseline, while a count change on the same source just
   // skips this round.
   if(!first.Same(read)){if(!first.SameSource(read)){wanted.Phase="source_changed";Wait(wanted,"Handwaffe/Typ gewechselt; neue Baseline nötig.");}else{wanted.Phase="count_changed";Publish(wanted,"waiting","Clipwert im Sweep geändert; diesmal kein Aufruf.",false);}return State;}
   // Reserve weapons get a third read that must match, because the reserve write relies on this
   // reading.
   if(read.HasReserve){wanted.Phase="reserve_terminal_target";InstantReload.Hand third=reader.Read(ped);ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"scope_ended","Aktuelle Freigabe beendet.");return State;}if(!read.Same(third)){Wait(wanted,"Waffen-/Vorratsquelle nach Spielerprüfung geändert; wartet.");return State;}read=third;}
   // The first sighting, or a new weapon source, only records a baseline and never triggers an
   // effect.
   if(!wanted.Baseline.HasValue||!wanted.Baseline.Value.SameSource(read)){wanted.Phase="baseline";wanted.Baseline=read;wanted.Confirmed=false;Publish(wanted,"waiting","Frische Baseline; wartet auf neuen Clipabfall.",false);return State;}
   bool needsReserve=read.HasReserve&&read.Total<read.Maximum;
   // Example: a baseline of 6 and a read of 5 is a drop. With a reserve of 40 under a maximum of
   // 100, needsReserve is true, and an empty clip also counts as a drop.
   bool drop=read.Count<wanted.Baseline.Value.Count||(needsReserve&&read.Count==0);
   // Moving the baseline forward here means a count that rose by itself becomes the new reference.
   if(!drop&&!needsReserve){wanted.Phase="no_drop";wanted.Baseline=read;Publish(wanted,wanted.Confirmed?"monitoring":"waiting","Kein neuer Clipabfall.",wanted.Confirmed);return State;}
   // The consumed flag is set only by the permit callback. A failure after it ran reports
   // outcome_unknown_no_retry; otherwise it reports scope_ended.
   if(!ctx.PureCurrent||!ctx.TryConsume(()=>consumed=true)||!consumed||!Current(wanted)||!ctx.PureCurrent){Terminal(wanted,consumed?"outcome_unknown_no_retry":"scope_ended","Commit/Freigabe beendet; keine Wiederholung.");return State;}
   // The reserve is set to the maximum, then read back. It must show the same source with a total
   // equal to the maximum, and a second read must match before the refill.
   if(needsReserve){wanted.Phase="reserve";wanted.Reserve=1;((ICurrentReserveNative)native).SetAmmoTotal(ped,read.Type,read.Maximum);if(!Current(wanted))return State;ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"outcome_unknown_no_retry","Freigabe nach Vorratsänderung beendet.");return State;}InstantReload.Hand reserveAfter=reader.Read(ped);if(!Current(wanted))return State;if(!ctx.PureCurrent||!read.SameSource(reserveAfter)||reserveAfter.Total!=read.Maximum){Terminal(wanted,"outcome_unknown_no_retry","Vorratsänderung oder ihre aktuelle Quelle unbestätigt.");return State;}ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"outcome_unknown_no_retry","Freigabe vor Magazinauffüllung beendet.");return State;}InstantReload.Hand refillAfter=reader.Read(ped);ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent||!reserveAfter.Same(refillAfter)){Terminal(wanted,"outcome_unknown_no_retry","Waffenquelle nach Vorratsänderung instabil.");return State;}}
   if(drop){wanted.Phase="refill";wanted.Refill=1;native.RefillCurrent(ped);}
   if(!Current(wanted))return State;ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"outcome_unknown_no_retry","Freigabe nach möglichem Effekt beendet.");return State;}
   wanted.Phase="after";InstantReload.Hand after=reader.Read(ped);wanted.Counts=wanted.Counts+"after="+after.Count+";";
   ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent){Terminal(wanted,"outcome_unknown_no_retry","Freigabe im Readback beendet.");return State;}
   // Success needs two equal reads of the same source, a clip higher than before if refilled, and
   // a reserve at the maximum if set.
   wanted.Phase="stable_after";InstantReload.Hand verified=reader.Read(ped);wanted.Counts=wanted.Counts+"stable_after="+verified.Count+";";ctx.DemandOwnStory();if(!Current(wanted))return State;if(!ctx.PureCurrent||!after.Same(verified)||!read.SameSource(verified)||(drop&&verified.Count<=read.Count)||(needsReserve&&verified.Total!=read.Maximum)){wanted.Phase="readback_unconfirmed";Terminal(wanted,"outcome_unknown_no_retry","Kein stabiler positiver Rücklauf derselben Waffen-/Vorratsquelle.");return State;}
   // A context that also implements IReloadCompletion can still reject a readback whose attempt it
   // no longer recognises.
   var completion=ctx as IReloadCompletion;if(completion!=null&&!completion.PositiveReadback()){Terminal(wanted,"outcome_unknown_no_retry","Positiver Rücklauf gehört zu pensioniertem Versuch.");return State;}
   // The verified reading becomes the baseline, so the next drop is measured from the refilled
   // count.
   wanted.Baseline=verified;wanted.Confirmed=true;Publish(wanted,"monitoring","Positiver Waffen-/Vorratsrücklauf; weitere Wirkung nur bei frischem Bedarf.",true);
  }catch(HandNotReady ex){if(consumed)Terminal(wanted,"outcome_unknown_no_retry",ex.Message);else Wait(wanted,ex.Message);}
  catch(Exception ex){Terminal(wanted,consumed?"outcome_unknown_no_retry":"weapon_fault",ex.Message);}
  finally{Volatile.Write(ref entered,0);}
  return State;
 }
}
}
