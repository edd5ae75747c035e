/*
 * Tracks hooked method calls on the main thread as a stack of frames and groups them into waves,
 * each opened when the input-service or file-load token enters. Enter pushes a frame, Mark records
 * the offset a frame returns from, and Leave pops it and turns normal exits into witness flags on
 * the active wave, while an unexpected exit outside a save run poisons it. CanTake lets a wave
 * pass only when every witness is set, every recorded parent frame closed normally and one harvest
 * iterator finished its steps. A save coroutine marks the wave busy until FinishSave sees the
 * whole run succeed, and each epoch bump invalidates the published stamp.
 */
using System; using System.Collections.Generic;

namespace GarvaRel.Modules.Buoyancy
{
 /// <summary>
 /// A wave's ActionEpoch starts at 1, so it never equals the 0 that Publish stamps when no wave is
 /// active.
 /// </summary>
 sealed class Wave{internal readonly long Serial;internal readonly object Origin;internal readonly bool File;internal readonly MasterSave Profile;internal bool Bad,Admitted,InputNormal,LoadNormal,CityNormal,SaveAwakeNormal,StoreNormal,TaskAwakeNormal,TaskStartNormal,BeliefNormal,DelayNormal,Busy;internal CityMaster City;internal SaveManager Save;internal TaskAssigner Assigner;internal StoredResources Storage;internal BeliefManager Belief;internal long ActionEpoch;internal SaveRun Pending;internal readonly List<Frame> Parents=new List<Frame>();internal Wave(long serial,object origin,bool file,MasterSave profile){Serial=serial;Origin=origin;File=file;Profile=profile;ActionEpoch=1;}}
 /// <summary>
 /// Ret stays -1 until Mark records a return offset, and Leave treats a frame with no recorded
 /// offset as abnormal.
 /// </summary>
 sealed class Frame{internal int Token;internal object Owner,Result;internal Wave Wave;internal Frame Parent;internal bool Closed,Normal;internal SaveRun Save;internal long Epoch;internal int Ret=-1;}
 sealed class Birth{internal Wave Wave;internal object Owner;internal Frame Factory;internal int Kind,Step;internal bool Done;}
 sealed class SaveRun{internal Wave Wave;internal SaveManager Owner;internal MasterSaveProfiles Profiles;internal MasterSave Output;internal bool Writer,Result,Failed;internal readonly List<Frame> Parents=new List<Frame>();}
 /// <summary>
 /// Births is keyed by object identity through this comparer, so a type that overrides Equals or
 /// GetHashCode cannot make two iterator instances collide or make one instance miss its own entry.
 /// </summary>
 sealed class ReferenceComparer:IEqualityComparer<object>{internal static readonly ReferenceComparer Instance=new ReferenceComparer();public bool Equals(object a,object b){return a==b;}public int GetHashCode(object a){return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a);}}

 static class Source
 {
  /// <summary>
  /// Tokens compared against the value each hook passes to Enter and Mark; they decide which frames
  /// become witnesses, parents, save runs or iterator steps.
  /// </summary>
  const int InputService=100663503,Startup=100663505,HarvestFactory=100663510,FileLoad=100667130,ProfileLoad=100667144,SaveRetBool=100667148,CityAwake=100663367,SaveAwake=100667480,SaveCoroutine=100667486,ContinueRet=100667492,TaskAwake=100668279,TaskStart=100668280,WildfireFactory=100668281,PumpToken=100668282,StoredAwake=100664190,BeliefAwake=100663810,HarvestBirth=100672020,WildfireBirth=100673488;
  /// <summary>
  /// Return offsets a frame must report through Mark for Leave to count it as the expected exit;
  /// the three harvest offsets are iterator steps checked in order.
  /// </summary>
  const int InputServiceRet=115,ContinueOffset=3714,TaskStartRet=242,StoreAwakeRet=458,BeliefRet=481,SaveCoroutineRet=130,HarvestTakeBegin=84,HarvestTakenEnd=171,HarvestApplyEnd=193;
  /// <summary>
  /// Offsets the wildfire iterator must return at in exactly this order; the index of each offset
  /// is the step it must arrive at.
  /// </summary>
  static readonly int[] WildfireOffsets={64,87,110,133,149};
  internal static Wave Active;
  internal static Frame Head;
  static long serial;
  internal static volatile Stamp Published;
  /// <summary>
  /// Readers see one immutable Stamp; its gate is open only while the active wave is admitted, not
  /// poisoned and not saving.
  /// </summary>
  internal static void Publish(){Wave w=Active;long epoch=w==null?0:w.ActionEpoch;bool gate=w!=null&&w.Admitted&&!w.Bad&&!w.Busy;Published=new Stamp(w,epoch,gate);}
  internal static bool Identity(Wave w){return w==Active&&w!=null&&!w.Bad;}
  /// <summary>
  /// An action captured at some epoch stays valid only until the epoch moves, which happens on a
  /// new wave, a poison or RetireActions.
  /// </summary>
  internal static bool ActionPure(Wave w,long epoch){return Identity(w)&&w.Admitted&&!w.Busy&&w.ActionEpoch==epoch;}
  internal static void RetireActions(){FastBuild.Retire(null);Wave w=Active;if(w!=null){w.ActionEpoch++;Publish();}}
  internal static void Poison(Wave w,int reason=0,int token=0,int offset=-1)
  {if(w==null)return;AdmissionLog.Note(w,AdmissionStage.Poison,token!=0?token:Head!=null&&Head.Wave==w?Head.Token:0,token!=0?offset:Head!=null&&Head.Wave==w?Head.Ret:-1,reason);
   // Retiring the wave's pending build intent first keeps a poisoned wave from finishing it, and
   // the epoch bump voids every action stamped before.
   if(FastBuild.Intent!=null&&FastBuild.Intent.Wave==w)FastBuild.Retire(FastBuild.Intent);w.Bad=true;w.Admitted=false;w.ActionEpoch++;if(w==Active){Publish();Plugin.Instance?.SourceChanged();}}
  static Wave New(object owner,bool file,MasterSave profile)
  {
   FastBuild.Retire(null);
   // The previous wave loses admission and its epoch moves, so actions tied to it stop passing
   // ActionPure; its births are dropped on the next line.
   if(Active!=null){Active.Admitted=false;Active.ActionEpoch++;}
   Births.Clear();Wave w=new Wave(++serial,owner,file,profile);Active=w;AdmissionLog.State.Begin(w.Serial,file);Publish();Plugin.Instance?.SourceChanged();return w;
  }
  internal static Frame Enter(int token,object owner,object[] args)
  {
   // Calls off the main thread get no frame, and Leave ignores the null it is later handed.
   if(Plugin.Instance!=null&&System.Threading.Thread.CurrentThread.ManagedThreadId!=Plugin.Instance.MainThread)return null;
   Wave w=Active;
   // A file load without a profile-member save, or an input service whose owner is not the current
   // NewGame instance, opens a wave that is bad from the start, so later frames join it but it can
   // never pass CanTake.
   if(token==InputService||token==FileLoad){MasterSave file=token==FileLoad?Raw.Get<MasterSave>(owner,"mySave"):null;w=New(owner,token==FileLoad,file);if(token==FileLoad&&(file==null||!Raw.ProfileMember(file))||token==InputService&&owner!=NewGame.instance){AdmissionLog.Note(w,AdmissionStage.Poison,token,-1,1);w.Bad=true;}}
   Birth born;
   // A birth frame joins the wave that created its iterator; if the iterator's captured outer
   // instance no longer matches the factory owner, that wave is poisoned.
   if((token==HarvestBirth||token==WildfireBirth)&&Births.TryGetValue(owner,out born))
   {w=born.Wave;if(Raw.Value(owner,"<>4__this")!=born.Owner)Poison(w,10,token,-1);}
   else if(token==HarvestBirth||token==WildfireBirth){AdmissionLog.Note(w,AdmissionStage.Birth,token,0,-1);w=null;}
   Frame f=new Frame{Token=token,Owner=owner,Wave=w,Parent=Head,Epoch=w==null?0:w.ActionEpoch};Head=f;
   // Until admission, frames of these tokens become parents that CanTake requires to have closed
   // normally.
   if(w!=null&&!w.Admitted&&(token==InputService||token==FileLoad||token==ProfileLoad||token==Startup||token==HarvestFactory||token==CityAwake||token==SaveAwake||token==ContinueRet||token==TaskAwake||token==TaskStart||token==StoredAwake||token==BeliefAwake))w.Parents.Add(f);
   if(token==SaveCoroutine&&Identity(w)&&owner==w.Save)
   {
    // Starting a save voids outstanding actions and closes the gate; every open ancestor frame of
    // the same wave is recorded so FinishSave can require that each returned normally.
    RetireActions();w.Busy=true;Publish();SaveRun r=new SaveRun{Wave=w,Owner=(SaveManager)owner,Profiles=MasterSaveProfiles.instance};
    for(Frame p=f;p!=null;p=p.Parent)if(p.Wave==w)r.Parents.Add(p);w.Pending=r;f.Save=r;
   }
   else if(f.Parent!=null&&f.Parent.Wave==w)f.Save=f.Parent.Save;
   return f;
  }
  internal static void BirthObject(object instance)
  {
   if(Plugin.Instance!=null&&System.Threading.Thread.CurrentThread.ManagedThreadId!=Plugin.Instance.MainThread)return;
   Frame f=Head;if(f==null||!Identity(f.Wave))return;
   int kind=f.Token==HarvestFactory?1:f.Token==WildfireFactory?2:0;
   // Only frames under a harvest or wildfire factory record a birth; kind 1 is harvest and 2 is
   // wildfire, and registering the same instance twice throws.
   if(kind!=0){if(Births.ContainsKey(instance))throw new InvalidOperationException("Duplicate native iterator birth.");Births.Add(instance,new Birth{Wave=f.Wave,Owner=f.Owner,Factory=f,Kind=kind});AdmissionLog.Note(f.Wave,AdmissionStage.Birth,kind,1,f.Token);}
  }
  static readonly Dictionary<object,Birth> Births=new Dictionary<object,Birth>(ReferenceComparer.Instance);
  internal static void Mark(int token,int offset,bool ret)
  {
   if(Plugin.Instance!=null&&System.Threading.Thread.CurrentThread.ManagedThreadId!=Plugin.Instance.MainThread)return;
   Frame f=Head;if(f==null||f.Token!=token)return;
   if(ret)f.Ret=offset;
   // Reaching offset 41 inside the profile save call marks the run as the writer and captures the
   // SaveManager's masterSave as the output FinishSave later compares.
   if(token==SaveRetBool&&offset==41&&f.Save!=null&&f.Owner==f.Save.Profiles){f.Save.Writer=true;f.Save.Output=f.Save.Owner.masterSave;}
  }
  internal static void Leave(Frame f,object result,System.Exception error)
  {
   // If the popped frame is not the head, the stack is out of order and is discarded entirely;
   // such a frame counts as abnormal, as does one that threw or never got a return offset.
   if(f==null)return;f.Result=result;bool clean=Head==f;if(clean)Head=f.Parent;else Head=null;f.Closed=true;f.Normal=clean&&error==null&&f.Ret>=0;
   Wave w=f.Wave;if(w==null)return;
   // An abnormal exit inside a save run only fails that run; any other abnormal exit poisons the
   // wave with reason 20.
   if(!f.Normal){if(f.Save!=null)f.Save.Failed=true;else if(w.Pending!=null&&w.Pending.Parents.Contains(f))w.Pending.Failed=true;else Poison(w,20,f.Token,f.Ret);return;}
   if(!Identity(w))return;
   // Frames inside a save run give no witnesses; the coroutine succeeds only when it returned true
   // from its expected offset.
   if(f.Save!=null){if(f.Token==SaveCoroutine){f.Save.Result=result is bool x&&x&&f.Ret==SaveCoroutineRet;if(!f.Save.Result)f.Save.Failed=true;}return;}
   switch(f.Token)
   {
    case InputService:w.InputNormal=f.Ret==InputServiceRet;break;
    case FileLoad:w.InputNormal=ReferenceEquals(w.Profile,MasterSaveProfiles.instance.currentSave);break;
    case CityAwake:if(f.Owner==CityMaster.instance){w.City=(CityMaster)f.Owner;w.CityNormal=true;}break;
    case SaveAwake:if(f.Owner==SaveManager.instance){w.Save=(SaveManager)f.Owner;w.SaveAwakeNormal=true;}break;
    case ContinueRet:if(f.Owner==SaveManager.instance&&f.Ret==ContinueOffset){if(!w.File||ReferenceEquals(w.Profile,MasterSaveProfiles.instance.currentSave)&&ReferenceEquals(w.Profile,((SaveManager)f.Owner).masterSave))w.LoadNormal=true;}break;
    case TaskAwake:if(f.Owner==TaskAssigner.instance){w.Assigner=(TaskAssigner)f.Owner;w.TaskAwakeNormal=true;}break;
    case TaskStart:if(ReferenceEquals(f.Owner,w.Assigner)&&f.Ret==TaskStartRet)w.TaskStartNormal=true;break;
    case StoredAwake:if(f.Owner==ListOfBuildings.instance?.townCenterStorehouse&&f.Ret==StoreAwakeRet){w.Storage=(StoredResources)f.Owner;w.StoreNormal=true;}break;
    case BeliefAwake:if(f.Owner==BeliefManager.instance&&f.Ret==BeliefRet){w.Belief=(BeliefManager)f.Owner;w.BeliefNormal=true;}break;
   }
   if(f.Token==InputService||f.Token==FileLoad||f.Token==CityAwake||f.Token==SaveAwake||f.Token==ContinueRet||f.Token==TaskAwake||f.Token==TaskStart||f.Token==StoredAwake||f.Token==BeliefAwake)AdmissionLog.Note(w,AdmissionStage.Witness,f.Token,f.Ret,WitnessMask(w));
   // An iterator step counts only if its birth belongs to this wave and its factory frame already
   // closed normally.
   if(f.Token==HarvestBirth||f.Token==WildfireBirth){Birth b;if(!Births.TryGetValue(f.Owner,out b)||b.Wave!=w||!b.Factory.Closed||!b.Factory.Normal){Poison(w,21,f.Token,f.Ret);return;}
    // Harvest must first return at the take-begin offset (step 1); taken-end may repeat while at
    // step 1 or 2, and apply-end finishes. Any other offset, or one out of order, poisons the
    // wave.
    if(f.Token==HarvestBirth){if(f.Ret==HarvestTakeBegin)b.Step=1;else if(f.Ret==HarvestTakenEnd&&(b.Step==1||b.Step==2))b.Step=2;else if(f.Ret==HarvestApplyEnd&&(b.Step==1||b.Step==2))b.Done=true;else Poison(w,22,f.Token,f.Ret);}
    else{int order=Array.IndexOf(WildfireOffsets,f.Ret);if(order!=b.Step)Poison(w,23,f.Token,f.Ret);else if(order==WildfireOffsets.Length-1){b.Done=true;w.DelayNormal=true;}else b.Step++;}
    AdmissionLog.Note(w,b.Kind==1?AdmissionStage.Harvest:AdmissionStage.Wildfire,b.Step,b.Done?1:0,f.Ret);}
  }
  /// <summary>
  /// Each set bit is a missing witness: a wave lacking only city and belief gives 2|64=66, and a
  /// file wave not yet loaded adds 256.
  /// </summary>
  static int WitnessMask(Wave w){return(w.InputNormal?0:1)|(w.CityNormal?0:2)|(w.SaveAwakeNormal?0:4)|(w.TaskAwakeNormal?0:8)|(w.TaskStartNormal?0:16)|(w.StoreNormal?0:32)|(w.BeliefNormal?0:64)|(w.DelayNormal?0:128)|(w.File&&!w.LoadNormal?256:0);}
  internal static bool CanTake()
  {
   Wave w=Active;if(!Identity(w))return AdmissionLog.Reject(w,AdmissionStage.CanTake,1,-1,-1);
   // An already admitted or busy wave is refused here too, so a wave cannot pass twice or pass
   // mid-save.
   if(w.Admitted||w.Busy||!w.InputNormal||!w.CityNormal||!w.SaveAwakeNormal||!w.TaskAwakeNormal||!w.TaskStartNormal||!w.StoreNormal||!w.BeliefNormal||!w.DelayNormal||w.File&&!w.LoadNormal){AdmissionLog.Note(w,AdmissionStage.CanTake,2,WitnessMask(w),(w.Admitted?1:0)|(w.Busy?2:0));return false;}
   int seen=0;foreach(Frame p in w.Parents){if(!p.Closed||!p.Normal)return AdmissionLog.Reject(w,AdmissionStage.Parents,p.Closed?2:1,seen,-1);seen++;}
   // Passes as soon as any harvest birth of this wave is done; otherwise the count of unfinished
   // harvest births and the last one's step are logged.
   int births=0,step=-1;foreach(Birth b in Births.Values)if(b.Wave==w&&b.Kind==1&&b.Done)return AdmissionLog.Pass(w,AdmissionStage.CanTake);else if(b.Wave==w&&b.Kind==1){births++;step=b.Step;}
   AdmissionLog.Note(w,AdmissionStage.CanTake,3,births,step);return false;
 }
 internal static bool PumpEligible(Frame f)
 {
   // A pump frame is eligible only once it closed normally with no frame left open, its wave is
   // still the active good one at the epoch it entered with, and its owner is that wave's task
   // assigner.
   if(f==null)return AdmissionLog.Reject(null,AdmissionStage.Pump,1,-1,-1);if(f.Token!=PumpToken)return AdmissionLog.Reject(f.Wave,AdmissionStage.Pump,2,-1,-1);if(!f.Normal)return AdmissionLog.Reject(f.Wave,AdmissionStage.Pump,3,-1,-1);if(Head!=null)return AdmissionLog.Reject(f.Wave,AdmissionStage.Pump,4,-1,-1);if(!Identity(f.Wave))return AdmissionLog.Reject(f.Wave,AdmissionStage.Pump,f.Wave==null?5:(f.Wave==Active?6:7),-1,-1);if(f.Epoch!=f.Wave.ActionEpoch)return AdmissionLog.Reject(f.Wave,AdmissionStage.Pump,8,-1,-1);if(f.Owner!=f.Wave.Assigner)return AdmissionLog.Reject(f.Wave,AdmissionStage.Pump,f.Wave.Assigner==null?9:10,-1,-1);
   return AdmissionLog.Pass(f.Wave,AdmissionStage.Pump);
 }
  internal static void FinishSave()
  {
   // Busy clears only when the run wrote through the wave's own SaveManager and the current
   // profiles, returned true, and every recorded parent closed normally; otherwise the wave stays
   // busy and the gate closed.
   Wave w=Active;SaveRun r=w==null?null:w.Pending;if(r==null||!Identity(w)||r.Failed||!r.Writer||!r.Result||r.Owner!=w.Save||r.Profiles!=MasterSaveProfiles.instance||r.Output!=w.Save.masterSave||!Raw.ProfileMember(r.Output))return;foreach(Frame f in r.Parents)if(!f.Closed||!f.Normal)return;w.Pending=null;w.Busy=false;Publish();
  }
 }
}
