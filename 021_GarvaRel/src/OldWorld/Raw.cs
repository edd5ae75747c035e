/*
 * Raw reads private fields by reflection, caching the lookups, and derives collection counts,
 * object liveness and native handles from them. SourceLedger uses these readings to follow nested
 * calls on each thread as a stack of scopes, each tied to a Wave that Enter creates when a new
 * source starts. Objects built inside factory scopes are recorded as Births, and later calls on
 * those objects are accepted only in the expected order and state. Leave sets the completion flags
 * that PumpComplete checks. BeginSave, SaveEnter, SaveLeave and FinishSaveAtPump track one pending
 * save against the same wave. Any mismatch calls Retire, which poisons the current wave and
 * retires the fence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace GarvaRel.OldWorld {
    /// <summary>
    /// Lookups are cached per type under the Gate lock. A name that is never found is not cached,
    /// so it is searched again and throws on every call.
    /// </summary>
    internal static class Raw {
        private static readonly object Gate = new object();
        private static readonly Dictionary<Type,Dictionary<string,FieldInfo>> Fields = new Dictionary<Type,Dictionary<string,FieldInfo>>();
        /// <summary>
        /// The search walks the BaseType chain with DeclaredOnly, so private fields declared on
        /// base classes are found. The match in the most-derived class wins.
        /// </summary>
        internal static FieldInfo Field(Type type,string name){
            lock(Gate){
                Dictionary<string,FieldInfo> bound;
                if(!Fields.TryGetValue(type,out bound)){bound=new Dictionary<string,FieldInfo>();Fields.Add(type,bound);}
                FieldInfo exact;
                if(bound.TryGetValue(name,out exact))return exact;
                for(Type current=type;current!=null;current=current.BaseType){
                    exact=current.GetField(name,BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
                    if(exact!=null){bound.Add(name,exact);return exact;}
                }
                throw new InvalidOperationException("Gebundenes Eigentümerfeld fehlt: "+type.FullName+"."+name);
            }
        }
        /// <summary>
        /// A null owner yields null rather than throwing, and Int then turns that null into 0
        /// through Convert.ToInt32.
        /// </summary>
        internal static object Get(object owner,string name){return owner==null?null:Field(owner.GetType(),name).GetValue(owner);}
        internal static object Static(Type type,string name){return Field(type,name).GetValue(null);}
        internal static int Int(object owner,string name){return Convert.ToInt32(Get(owner,name));}
        internal static bool Bool(object owner,string name){return (bool)Get(owner,name);}
        /// <summary>
        /// These read the state and owning-instance fields of an iterator object by their stored
        /// names.
        /// </summary>
        internal static int State(object owner){return Int(owner,"<>1__state");}
        internal static object IteratorOwner(object owner){return Get(owner,"<>4__this");}
        // Struktur-, keine Längenheuristik — != 0 / >= N / > X gilt für jeden n < 0.
        internal static int Count(object collection){
            if(collection==null)return -1;
            Type type=collection.GetType();
            string d=type.IsGenericType?type.GetGenericTypeDefinition().FullName:type.FullName;
            if(d=="Mohawk.SystemCore.ArrayDeque`1")return Int(collection,"size");
            if(d=="System.Collections.Generic.List`1")return Int(collection,"_size");
            if(d=="System.Collections.Generic.HashSet`1")return Int(collection,"_count");
            if(d=="System.Collections.Generic.Dictionary`2")return Int(collection,"_count")-Int(collection,"_freeCount");
            return -1;
        }
        /// <summary>
        /// Only an exact count of 0 is empty. A null field or an unknown collection type gives -1,
        /// which reads as not empty.
        /// </summary>
        internal static bool Empty(object owner,string name){return Count(Get(owner,name))==0;}
        // Gibt es noch aktive lokale Queues? Zerstörte sind nur nach EXAKTER Prüfung
        // (einzige Ausnahme: der Primärschlüssel int.MaxValue). Alles andere bleibt aktiv.
        internal static bool LocalQueues(object owner,string name){
            object dictionary=Get(owner,name);
            // The lock is tried without waiting. If another thread holds it, the answer is false
            // instead of blocking.
            if(dictionary==null||!Monitor.TryEnter(dictionary))return false;
            try{
                IDictionary typed=dictionary as IDictionary;
                if(typed==null)return false;
                foreach(DictionaryEntry pair in typed){
                    // Keys are unique, so true means the dictionary is empty or holds only the
                    // int.MaxValue entry, and that entry's collection has a count of exactly 0.
                    if(pair.Key is int&&(int)pair.Key==int.MaxValue&&Count(pair.Value)==0)continue;
                    return false;
                }
                return true;
            }finally{Monitor.Exit(dictionary);}
        }
        /// <summary>
        /// An owner counts as alive when it is non-null and its m_CachedPtr field is non-zero.
        /// </summary>
        internal static bool Alive(object owner){return owner!=null&&(IntPtr)Get(owner,"m_CachedPtr")!=IntPtr.Zero;}
        /// <summary>
        /// Get returns null for a null owner, so a null link anywhere in the chain ends in
        /// IntPtr.Zero. The final boxed pointer is unboxed into an IntPtr.
        /// </summary>
        internal static unsafe IntPtr Driver(object transport){
            object state=Get(Get(Get(transport,"driver"),"m_InternalState"),"m_Data");
            return state==null?IntPtr.Zero:(IntPtr)Pointer.Unbox(state);
        }
    }
    /// <summary>
    /// Per-thread state (head, saveHead, callbackWave) is thread-static. current and pendingSave
    /// are shared by the instance, and most transitions also require the main thread.
    /// </summary>
    internal sealed class SourceLedger {
        /// <summary>
        /// Active counts the open scopes bound to the wave. Normal holds the ids of scopes that
        /// left without an exception. The Done flags are all required by PumpComplete.
        /// </summary>
        internal sealed class Wave { internal readonly object Root;internal readonly bool File;internal readonly long Epoch;internal readonly int Thread;internal object Controller,Server,Client,Loading,Network,Listener,ServerGame,ClientGame;internal volatile bool Poison;internal bool RootDone,ServerDone,JoinDone,SceneDone,InitDone,ListenerDone,Admitted;internal nint Driver;internal int Active;internal readonly HashSet<int> Normal=new HashSet<int>();internal Wave(object root,bool file,long epoch,int thread){Root=root;File=file;Epoch=epoch;Thread=thread;} }
        /// <summary>
        /// Factory holds the id of the scope that produced the object. Expected holds the id
        /// allowed to enter later with it, and State is the last accepted state value.
        /// </summary>
        internal sealed class Birth { internal readonly Wave Wave;internal readonly int Factory,Expected;internal readonly object Owner;internal int State;internal bool Done;internal Birth(Wave wave,int factory,int expected,object owner,int state){Wave=wave;Factory=factory;Expected=expected;Owner=owner;State=state;} }
        /// <summary>
        /// Marks collects the offsets reported through Mark while this scope is the head.
        /// SaveFailure and SaveError pass a tolerated save failure up to the parent scope.
        /// </summary>
        internal sealed class Scope { internal readonly int Id;internal readonly object Instance;internal readonly object[] Args;internal Wave Wave;internal readonly Scope Parent;internal readonly Birth Birth;internal readonly HashSet<int> Marks=new HashSet<int>();internal bool Ended;internal Save SaveFailure;internal Exception SaveError;internal bool DetachedSave;internal Scope(int id,object instance,object[] args,Wave wave,Scope parent,Birth birth=null){Id=id;Instance=instance;Args=args;Wave=wave;Parent=parent;Birth=birth;} }
        /// <summary>
        /// The thread is captured at construction, so SaveEnter and SaveLeave ignore the save on
        /// any other thread.
        /// </summary>
        internal sealed class Save { internal readonly Wave Wave;internal readonly long Epoch;internal readonly int Thread;internal readonly Scope Parent;internal int Active;internal bool Snapshot,Physical,Callback,Outer,Failed;internal Save(Wave wave,long epoch,Scope parent){Wave=wave;Epoch=epoch;Parent=parent;Thread=System.Threading.Thread.CurrentThread.ManagedThreadId;} }
        private readonly ClaimFence fence;private readonly int mainThread;private Wave current;private Save pendingSave;
        [ThreadStatic] private static Save saveHead;
        [ThreadStatic] private static Scope head;
        [ThreadStatic] private static Wave callbackWave;
        /// <summary>
        /// The weak tables key on the tracked objects, so entries do not keep those objects alive.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,Birth> births=new System.Runtime.CompilerServices.ConditionalWeakTable<object,Birth>();
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,object> permanent=new System.Runtime.CompilerServices.ConditionalWeakTable<object,object>();
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,Save> saveCallbacks=new System.Runtime.CompilerServices.ConditionalWeakTable<object,Save>();
        internal SourceLedger(ClaimFence fence,int thread){this.fence=fence;mainThread=thread;}
        internal Wave Current{get{return current;}}
        internal Save PendingSave{get{return pendingSave;}}
        internal Save SaveHead{get{return saveHead;}}
        internal bool DetachedSave{get{return head!=null&&head.DetachedSave;}}
        internal void RestoreSaveHead(Save previous){saveHead=previous;}
        /// <summary>
        /// A wave is usable only while it is unpoisoned, is still the current wave, and the fence
        /// still reports its root as current.
        /// </summary>
        internal bool Pure(Wave w){return w!=null&&!w.Poison&&ReferenceEquals(w,current)&&fence.SourceCurrent(w.Root);}
        /// <summary>
        /// Ancestors are checked only while they share the head's wave, so scopes belonging to an
        /// earlier wave are never matched.
        /// </summary>
        internal bool Inside(int id){var s=head;while(s!=null&&ReferenceEquals(s.Wave,head==null?null:head.Wave)){if(s.Id==id)return true;s=s.Parent;}return false;}
        internal Scope Head{get{return head;}}
        /// <summary>
        /// Registration happens only on the main thread, and the first owner registered for an
        /// iterator is kept.
        /// </summary>
        internal void RegisterPermanent(object iterator,object owner){object existing;if(iterator!=null&&owner!=null&&OnMain()&&!permanent.TryGetValue(iterator,out existing))permanent.Add(iterator,owner);}
        internal object PermanentOwner(object iterator){object owner;return iterator!=null&&permanent.TryGetValue(iterator,out owner)?owner:null;}
        private bool OnMain(){return Thread.CurrentThread.ManagedThreadId==mainThread;}
        internal void Retire(){if(current!=null)current.Poison=true;fence.Retire();}
        /// <summary>
        /// A save starts only for a pure current wave whose Server or ServerGame is the argument.
        /// The scope open at that moment becomes the save's parent.
        /// </summary>
        internal void BeginSave(object gameOrServer){Wave w=current;if(!Pure(w)||(!ReferenceEquals(gameOrServer,w.Server)&&!ReferenceEquals(gameOrServer,w.ServerGame)))return;fence.BeginSave();pendingSave=new Save(w,fence.Epoch,head);}
        internal void RegisterSaveCallback(Save save,object target){Save existing;if(save!=null&&ReferenceEquals(save,pendingSave)&&target!=null&&!saveCallbacks.TryGetValue(target,out existing))saveCallbacks.Add(target,save);}
        /// <summary>
        /// The candidate is null when detached, pendingSave for id 203, the registered callback
        /// save for id 13944, and saveHead otherwise. A candidate that is not the pending,
        /// unfailed, pure, same-epoch, same-thread save clears saveHead and returns null.
        /// </summary>
        internal Save SaveEnter(int id,object callbackTarget){var s=DetachedSave?null:id==203?pendingSave:saveHead;Save target;if(id==13944&&!DetachedSave)s=callbackTarget!=null&&saveCallbacks.TryGetValue(callbackTarget,out target)?target:null;if(s==null||!ReferenceEquals(s,pendingSave)||s.Failed||!Pure(s.Wave)||s.Epoch!=fence.Epoch||s.Thread!=Thread.CurrentThread.ManagedThreadId){saveHead=null;return null;}s.Active++;saveHead=s;return s;}
        /// <summary>
        /// A leave with no matching enter marks the save failed. Example: leaving 576 sets
        /// Snapshot, leaving 578 with a non-empty string sets Physical, leaving 13944 copies
        /// Physical into Callback, and leaving 203 with mark 84 then sets Outer.
        /// </summary>
        internal void SaveLeave(Save save,int id,object result,Exception exception,HashSet<int> marks){if(save==null||save.Thread!=Thread.CurrentThread.ManagedThreadId)return;if(id==203&&ReferenceEquals(saveHead,save))saveHead=null;if(save.Active<=0){save.Failed=true;return;}save.Active--;if(!ReferenceEquals(save,pendingSave))return;if(exception!=null){save.Failed=true;return;}if(id==576)save.Snapshot=true;if(id==578)save.Physical=result is string&&((string)result).Length>0;if(id==13944)save.Callback=save.Physical;if(id==203)save.Outer=marks.Contains(84)&&save.Snapshot&&save.Physical&&save.Callback;}
        /// <summary>
        /// Pure is checked again after currentOwner runs, so a wave retired during that call is
        /// refused. pendingSave is cleared only when the fence accepts the finish.
        /// </summary>
        internal bool FinishSaveAtPump(Func<Wave,bool> currentOwner){Save save=pendingSave;if(save==null||save.Failed||save.Active!=0||head!=null||!save.Outer||!OnMain()||!Pure(save.Wave)||save.Epoch!=fence.Epoch||currentOwner==null||!currentOwner(save.Wave)||!Pure(save.Wave))return false;bool done=fence.FinishSave(save.Wave.Root,save.Epoch);if(done)pendingSave=null;return done;}
        /// <summary>
        /// The walk stays within the wave of the starting scope, as Inside does.
        /// </summary>
        private static bool Has(Scope s,int id){var born=s==null?null:s.Wave;while(s!=null&&ReferenceEquals(s.Wave,born)){if(s.Id==id)return true;s=s.Parent;}return false;}
        internal Scope Enter(int id,object instance,object[] args,Func<object,int> state,bool detachedSaveCallback=false){
            // Detached scopes carry no wave, so they change no Active count and no flags. They
            // stay detached until popped.
            if(detachedSaveCallback||DetachedSave){Scope detached=new Scope(id,instance,args,null,head){DetachedSave=true};head=detached;return detached;}
            // A wave set by a wrapped server callback takes precedence over the parent scope's
            // wave.
            Wave inherited=callbackWave??(head==null?null:head.Wave);Birth expected=null;
            Wave w=inherited;
            // Id 6442, or id 210 directly under a 462 scope, starts a new wave. Ended scopes are
            // popped first. For 210 the parent scope is moved onto the new wave, and the Active
            // counts of both waves are adjusted.
            if(id==6442||id==210&&head!=null&&head.Id==462){
                while(head!=null&&head.Ended)head=head.Parent;
                if(!OnMain()){Retire();w=null;}
                else{object root=new object();long epoch=fence.NewSource(root);w=new Wave(root,id==210,epoch,mainThread){Controller=instance};current=w;if(id==210){if(head.Wave!=null)head.Wave.Active--;head.Wave=w;w.Active++;}}
            }
            else if(id==14165||id==16788||id==12195||id==12202){if(instance==null||!births.TryGetValue(instance,out expected)||expected.Done||expected.Expected!=id||!Pure(expected.Wave)||!OnMain()||state(instance)!=expected.State){if(expected!=null&&ReferenceEquals(expected.Wave,current))Retire();w=null;}else w=expected.Wave;}
            else if(id==14196||id==461){w=current;object owner=id==14196?PermanentOwner(instance):instance;if(!Pure(w)||!OnMain()||!ReferenceEquals(owner,w.Client))w=null;}
            else if(w!=null&&(!Pure(w)||!OnMain()))w=null;
            // These ids retire the source whenever they run without a usable wave.
            if(w==null&&(id==197||id==418||id==12606||id==12603||id==557||id==563))Retire();
            // The new scope becomes the head, and it must later be passed to Leave in stack order.
            Scope scope=new Scope(id,instance,args,w,head,expected);head=scope;if(w!=null)w.Active++;
            if(w!=null&&(id==557||id==563))w.Server=instance;
            if(w!=null&&id==468&&Has(scope.Parent,14165))w.Client=instance;
            return scope;
        }
        /// <summary>
        /// Offsets are recorded only on the head scope, and only when its id matches.
        /// </summary>
        internal void Mark(int id,int offset){Scope scope=head;if(scope==null||scope.Id!=id)return;scope.Marks.Add(offset);if(scope.Wave==null||!Pure(scope.Wave))return;if(id==14196&&offset==1248)scope.Marks.Add(1248);}
        internal bool InInit(){return head!=null&&head.Wave!=null&&HasInit(head);}
        private static bool HasInit(Scope scope){Wave born=scope==null?null:scope.Wave;while(scope!=null&&ReferenceEquals(scope.Wave,born)){if(scope.Id==14196&&scope.Marks.Contains(1248))return true;scope=scope.Parent;}return false;}
        /// <summary>
        /// The factory id is derived from the scope id and its ancestors. Example: 423 under both
        /// 418 and 197 gives 14165, stored as a Birth with Factory 423, Expected 14165 and State 0.
        /// </summary>
        internal void RegisterFactory(Scope scope,object result,Func<object,int> state,Func<object,object> owner){if(result==null||scope==null||!Pure(scope.Wave)||!OnMain())return;int factory=0,expected=0;
            if(scope.Id==423&&Has(scope.Parent,418)&&Has(scope.Parent,197))factory=14165;
            else if(scope.Id==12544&&Has(scope.Parent,12542)&&(Has(scope.Parent,12606)||Has(scope.Parent,12603)))factory=16788;
            else if(scope.Id==3008&&HasInit(scope.Parent))factory=12195;
            else if(scope.Id==3082&&Has(scope.Parent,12195)&&HasInit(scope.Parent)){factory=12202;expected=-2;}
            else{Birth startBirth;if(scope.Id==12208&&births.TryGetValue(scope.Instance,out startBirth)&&startBirth.Factory==3082&&Pure(startBirth.Wave)&&ReferenceEquals(startBirth.Wave,scope.Wave)&&Has(scope.Parent,12195))factory=12202;}
            // The new object's state must equal expected, which is 0, or -2 for 3082. Anything
            // else retires.
            if(factory==0)return;if(state(result)!=expected){Retire();return;}
            object resultOwner=owner(result);if(resultOwner==null){Retire();return;}
            Birth existing;
            // A repeat registration is allowed only when 12208 re-registers a 3082 birth still at
            // -2 in the same wave. That resets its State to 0, and any other duplicate retires.
            if(births.TryGetValue(result,out existing)){if(scope.Id!=12208||existing.Factory!=3082||!ReferenceEquals(existing.Wave,scope.Wave)||existing.State!=-2){Retire();return;}existing.State=0;return;}
            births.Add(result,new Birth(scope.Wave,scope.Id,factory,resultOwner,expected));if(factory==14165)scope.Wave.Loading=resultOwner;if(factory==16788)scope.Wave.Listener=resultOwner;
        }
        /// <summary>
        /// A scope that is not the head retires the source. Active is decreased before the purity
        /// check, so the count stays balanced even for impure waves.
        /// </summary>
        internal void Leave(Scope scope,object result,Exception exception,Func<object,int> state,Save save=null){if(scope==null||scope.Ended)return;scope.Ended=true;if(!ReferenceEquals(scope,head)){Retire();return;}head=scope.Parent;Wave w=scope.Wave;if(w==null)return;w.Active--;Save saveFailure=null;if(!Pure(w))return;
            if(exception!=null){
                // An exception is tolerated only as a failure of a save in this admitted wave on
                // the main thread. The exception must either come with the save or be the one a
                // child already recorded.
                saveFailure=save??scope.SaveFailure;bool safeThreadSave=saveFailure!=null&&ReferenceEquals(saveFailure.Wave,w)&&w.Admitted&&OnMain()&&saveFailure.Thread==Thread.CurrentThread.ManagedThreadId&&saveFailure.Epoch<=fence.Epoch&&(save!=null||ReferenceEquals(scope.SaveError,exception));
                // The pending save also fails when this scope is among its parents. Recording the
                // failure on a same-wave parent lets that parent's leave with the same exception
                // pass.
                if(!safeThreadSave){Retire();return;}saveFailure.Failed=true;for(var pending=pendingSave==null?null:pendingSave.Parent;pending!=null;pending=pending.Parent)if(ReferenceEquals(pending,scope)){pendingSave.Failed=true;break;}if(scope.Parent!=null&&ReferenceEquals(scope.Parent.Wave,w)){scope.Parent.SaveFailure=saveFailure;scope.Parent.SaveError=exception;}return;
            }
            // Only scopes that leave without an exception reach this point.
            w.Normal.Add(scope.Id);
            if(scope.Id==6442)w.RootDone=result is bool&&(bool)result&&scope.Marks.Contains(342);
            if(scope.Id==210)w.RootDone=result!=null&&scope.Marks.Contains(517)&&ReferenceEquals(result,w.Server)&&w.JoinDone;
            // Leaving 2846 without mark 592 retires the source.
            if(scope.Id==2846&&!scope.Marks.Contains(592)){Retire();return;}
            if(scope.Id==557)w.ServerDone=result is bool&&(bool)result&&w.Normal.Contains(561);
            if(scope.Id==563)w.ServerDone=result is bool&&(bool)result&&scope.Marks.Contains(700);
            if(scope.Id==197)w.JoinDone=scope.Marks.Contains(374);
            // A true result is one step: the new state must be positive and match a
            // NativePhase.Rows row of scope id, required mark and state. A false result finishes
            // the birth, and needs the id's mark plus State 9 for 14165.
            if(scope.Birth!=null){Birth birth=scope.Birth;if(!(result is bool)){Retire();return;}if((bool)result){int current=state(scope.Instance);bool success=false;for(int index=0;index<NativePhase.Rows.GetLength(0);index++)if(NativePhase.Rows[index,0]==scope.Id&&NativePhase.Rows[index,2]==current&&scope.Marks.Contains(NativePhase.Rows[index,1]))success=true;if(current<=0||!success){Retire();return;}birth.State=current;}
                else{int needed=scope.Id==14165?1206:scope.Id==16788?186:scope.Id==12195?363:2491;if(!scope.Marks.Contains(needed)||scope.Id==14165&&birth.State!=9){Retire();return;}birth.Done=true;if(scope.Id==14165)w.SceneDone=true;if(scope.Id==16788)w.ListenerDone=scope.Marks.Contains(152);}
            }
            // InitDone needs mark 1352 and prior normal leaves of 2846, 12202 and 12195 in this
            // wave.
            if(scope.Id==14196&&scope.Marks.Contains(1352)&&w.Normal.Contains(2846)&&w.Normal.Contains(12202)&&w.Normal.Contains(12195))w.InitDone=true;
        }
        /// <summary>
        /// The wave is captured when the callback is wrapped. During the call it applies only on
        /// the main thread, while still pure, and when the delegate target is that wave's
        /// Controller. It is restored afterwards so nested callbacks unwind.
        /// </summary>
        internal Action<bool> WrapServerCallback(Action<bool> original){if(original==null)return null;Wave born=head==null?null:head.Wave;var target=original.Target;return value=>{Wave previous=callbackWave;callbackWave=OnMain()&&Pure(born)&&ReferenceEquals(target,born.Controller)?born:null;try{original(value);}finally{callbackWave=previous;}};}
        /// <summary>
        /// Completion needs the main thread, an empty stack, no active scopes, the wave's own
        /// client, every Done flag, and the five normal leaves set for file or non-file waves.
        /// </summary>
        internal bool PumpComplete(object client,Func<Wave,bool> ownerNoPeer){Wave w=current;if(!OnMain()||!Pure(w)||head!=null||w.Active!=0||!ReferenceEquals(client,w.Client)||!w.RootDone||!w.ServerDone||!w.JoinDone||!w.SceneDone||!w.InitDone||!w.ListenerDone)return false;if(w.File&&(!w.Normal.Contains(13946)||!w.Normal.Contains(13949)||!w.Normal.Contains(13947)||!w.Normal.Contains(206)||!w.Normal.Contains(462)))return false;if(!w.File&&(!w.Normal.Contains(6540)||!w.Normal.Contains(6491)||!w.Normal.Contains(6492)||!w.Normal.Contains(546)||!w.Normal.Contains(15971)))return false;
            // An admitted wave is not submitted again. The fence's readiness is reported instead.
            if(w.Admitted)return fence.Ready;
            // Admission is recorded only when the fence accepts the source for the current epoch.
            if(ownerNoPeer==null||!ownerNoPeer(w)||!Pure(w))return false;bool ready=fence.CompleteSource(w.Root,fence.Epoch);if(ready)w.Admitted=true;return ready;
        }
    }
}
