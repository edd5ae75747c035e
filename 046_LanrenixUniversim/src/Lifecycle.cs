/*
 * Follows one world-load attempt through patched game methods and admits the world only when every
 * observed step matches what is expected. A loader method opens an Intent. Scene requests, scene
 * callbacks and coroutine factories then each check that Intent against CurrentIntent and record
 * progress on it: scene records, coroutine kinds already taken, and the planet actor. Any mismatch
 * calls Retire, which drops the admitted world and usually marks the Intent invalid. Coroutines
 * become Scopes keyed by their iterator, and the MoveNext prefix and finalizer push and pop them.
 * NativeUpdate admits the world once nothing is open and all steps are done, then pumps the
 * bridge.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Lanrenix.Universim {
 static class Lifecycle {
  /// <summary>
  /// Incremented under the gate by each Prepare, so every Intent gets a distinct Serial.
  /// </summary>
  static long serial;
  /// <summary>
  /// open counts scopes not yet closed, and methodOpen counts patched methods between prefix and
  /// finalizer. Idle needs both to be zero.
  /// </summary>
  static int open,methodOpen;
  /// <summary>
  /// Entries are added but never removed, so an iterator object that was seen once fails the
  /// ContainsKey check in Factory if it comes back.
  /// </summary>
  static readonly Dictionary<object,Scope> scopes=new Dictionary<object,Scope>();
  internal static Intent CurrentIntent;
  internal static OwnerProof World;
  /// <summary>
  /// The scope whose MoveNext is executing on this thread. MoveEnter saves the outer value and
  /// MoveExit restores it, so nesting behaves like a stack.
  /// </summary>
  [ThreadStatic] static Scope running;
  /// <summary>
  /// action is the Intent admitted by the scene callback or intro method now running on this
  /// thread. introCaller is set by EndIntro only for the length of its call.
  /// </summary>
  [ThreadStatic] static Intent action,introCaller;
  [ThreadStatic] static bool loadingScene;
  [ThreadStatic] static int saving;
  [ThreadStatic] static SaveClaim saveClaim;
  /// <summary>
  /// Values below Save also index Intent.Taken, so each of Loader, Load, Generate and Intro can
  /// open at most one scope per Intent.
  /// </summary>
  static class Kind{internal const int Loader=0,Load=1,Generate=2,Intro=3,Save=4;}
  internal static bool Idle { get { return open==0 && methodOpen==0; } }
  internal static bool ThreadOK { get { return Thread.CurrentThread.ManagedThreadId==Plugin.GameThread; } }
  /// <summary>
  /// SaveEnter passes false, which drops World but leaves the Intent usable for the save it guards.
  /// </summary>
  internal static void Retire(bool invalidate=true){
   lock(Plugin.EffectGate){
    Plugin.Retire(); World=null;
    if(invalidate && CurrentIntent!=null) CurrentIntent.Invalid=true;
   }
  }
  /// <summary>
  /// Judging by the handler signatures, the four names are prefix, postfix, transpiler and
  /// finalizer, in that order, and null skips a slot.
  /// </summary>
  internal static void Install(Harmony h){
   NativeContract.Patch(h,0x06001270,typeof(Lifecycle),"Prepare","Prepared",null,"PrepareFault");
   NativeContract.Patch(h,0x06001271,typeof(Lifecycle),"Prepare","Prepared",null,"PrepareFault");
   NativeContract.Patch(h,0x0600126F,typeof(Lifecycle),"ActionEnter",null,"Scenes","ActionExit");
   NativeContract.Patch(h,0x06001273,typeof(Lifecycle),null,"Factory",null,null);
   NativeContract.Patch(h,0x06003324,typeof(Lifecycle),null,"Factory",null,null);
   NativeContract.Patch(h,0x06003328,typeof(Lifecycle),null,"Factory",null,null);
   NativeContract.Patch(h,0x0600332D,typeof(Lifecycle),"IntroEnter",null,null,"IntroExit");
   NativeContract.Patch(h,0x0600332E,typeof(Lifecycle),null,"Factory",null,null);
   NativeContract.Patch(h,0x060012EC,typeof(Lifecycle),"SaveEnter",null,null,"SaveExit");
   NativeContract.Patch(h,0x060012ED,typeof(Lifecycle),"SaveFactoryEnter","Factory",null,"SaveExit");
   // These five iterator methods take bool results and carry the transpiled terminal anchor.
   // Factory's want tokens name the same five, so each scope Factory opens is driven here.
   foreach(int token in new[]{0x060076DB,0x06007B93,0x06007B99,0x06007B9F,0x060076E5})
     NativeContract.Patch(h,token,typeof(Lifecycle),"MoveEnter",null,"Terminals","MoveExit");
   foreach(int token in new[]{0x060076DB,0x06007B93,0x06007B99,0x06007B9F,0x060076E5})
    foreach(MethodInfo m in NativeContract.Method(token).DeclaringType.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly))
     if(m.Name=="System.IDisposable.Dispose") h.Patch(m,new HarmonyMethod(typeof(Lifecycle),"Disposed"));
   foreach(int token in new[]{0x06001274,0x06001254,0x06001255}) NativeContract.Patch(h,token,typeof(Lifecycle),"EarlyRetire",null,null,null);
   // Every method with one of these names on the two root types retires the world. RootRetire
   // keeps the Intent valid only when the call comes from inside a valid action or
   // Load/Generate/Intro scope.
   foreach(Type type in NativeContract.Game.GetTypes()) if(type.FullName=="Game.Planet.PlanetInfo" || type.FullName=="Game.Services.GameInfo")
    foreach(MethodInfo m in type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly))
     if(m.Name=="SetCurrentPlanet" || m.Name=="Release" || m.Name=="OnDisable" || m.Name=="OnDestroy") h.Patch(m,new HarmonyMethod(typeof(Lifecycle),"RootRetire"));
   foreach(int token in NativeHashes.TwitchRetires) NativeContract.Patch(h,token,typeof(Lifecycle),"EarlyRetire",null,null,null);
   NativeContract.Patch(h,0x060012D5,typeof(Lifecycle),null,"NativeUpdate",null,null);
   // Every public static overload is prefixed, so any scene load that RequestScene did not issue
   // retires.
   foreach(MethodInfo m in typeof(SceneManager).GetMethods(BindingFlags.Public|BindingFlags.Static))
    if(m.Name=="LoadSceneAsync" || m.Name=="LoadScene") h.Patch(m,new HarmonyMethod(typeof(Lifecycle),"SceneRequest"));
  }
  /// <summary>
  /// Opens a new Intent after retiring the previous one. Mode is 0 for the first token and 1 for
  /// the other. The Intent is born invalid off the game thread or while any scope is still open.
  /// </summary>
  static void Prepare(object __instance,MethodBase __originalMethod,out Intent __state){
   lock(Plugin.EffectGate){
    Retire(true);
    __state=new Intent{Serial=++serial,Loader=__instance,Mode=__originalMethod.MetadataToken==0x06001270?0:1};
    CurrentIntent=__state; methodOpen++;
    if(!ThreadOK || open!=0) __state.Invalid=true;
   }
  }
  static void Prepared(object __instance,Intent __state){
   lock(Plugin.EffectGate){
    // A nested Prepare may have replaced the Intent, and then this call's snapshot would describe
    // the wrong attempt.
    if(CurrentIntent!=__state)return;
    try{
     __state.Prepared=new Raw.Capture();
     // Prepared covers more values than Stable. Prepared must stay unchanged until the planet
     // scene (phases 0 and 1, plus the Loader factory). Stable must hold for the whole attempt.
     __state.Prepared.Add(__instance,new[]{67113007,67113008,67113009,67113010,67113011,67113012,67113013,67113014,67113015,67113016,67113017,67113019});
     __state.Stable=new Raw.Capture();
     __state.Stable.Add(__instance,new[]{67113007,67113008,67113009,67113011,67113012,67113014,67113015,67113016,67113017,67113019});
     // The first captured value must equal Mode. Mode 0 also requires inheritedGlobalData to be
     // null, and any exception while reading invalidates the Intent.
     if(Raw.Int(__instance,67113007)!=__state.Mode || (__state.Mode==0 && Raw.Named(__instance,"inheritedGlobalData")!=null)) __state.Invalid=true;
    }catch{__state.Invalid=true;}
   }
  }
  /// <summary>
  /// Runs whether or not the method threw, which keeps methodOpen balanced with Prepare.
  /// </summary>
  static Exception PrepareFault(Exception __exception,Intent __state){
   lock(Plugin.EffectGate){methodOpen--; if(__exception!=null)__state.Invalid=true;}
   return __exception;
  }
  /// <summary>
  /// __state keeps the outer action so ActionExit can restore it. The callback is matched to the
  /// oldest scene record that has not yet been called back, so callbacks must arrive in request
  /// order.
  /// </summary>
  static void ActionEnter(object __instance,Scene scene,LoadSceneMode mode,out Intent __state){
   __state=action; Intent intent=CurrentIntent; string name=scene.name; int handle=scene.handle;
   lock(Plugin.EffectGate){
    methodOpen++; action=null;
    SceneRecord done=null;
    if(intent!=null) foreach(SceneRecord record in intent.Scenes) if(!record.Callback){done=record;break;}
    bool valid=ThreadOK && intent!=null && !intent.Invalid && intent.Loader==__instance && done!=null && done.Operation!=null &&
     done.Name==name && done.Mode==(int)mode && intent.Stable!=null && intent.Stable.Current() && NativeContract.Intact();
    // Only the intro record (phase 2) may be called back after the Prepared snapshot has changed.
    if(valid && done.Phase<2) valid=intent.Prepared.Current();
    if(!valid){Retire(true);return;}
    done.Callback=true;
    done.Handle=handle;
    // The phase 0 callback moves ScenePhase to 1 and the phase 1 callback moves it to 2. The intro
    // callback leaves it at 2.
    if(done.Phase<2) intent.ScenePhase=done.Phase+1;
    action=intent;
   }
  }
  static Exception ActionExit(Exception __exception,Intent __state){
   lock(Plugin.EffectGate){
    // A throwing callback retires but still restores methodOpen and the outer action.
    if(__exception!=null)Retire(true);
    methodOpen--;action=__state;
   }
   return __exception;
  }
  /// <summary>
  /// loadingScene is true only while RequestScene issues a load it has recorded, so every other
  /// SceneManager load retires here.
  /// </summary>
  static void SceneRequest(){if(!loadingScene)Retire(true);}
  internal static AsyncOperation LoadScene(string name){return RequestScene(name,LoadSceneMode.Single,false);}
  internal static AsyncOperation LoadIntro(string name,LoadSceneMode mode){return RequestScene(name,mode,true);}
  /// <summary>
  /// The Intent comes from the active callback or, failing that, the running scope. Phase 0 must be
  /// requested from the Loader coroutine and phase 1 from the callback that admitted the Intent.
  /// The intro (phase 2) must come from the Generate coroutine in mode 0 and load additively.
  /// </summary>
  static AsyncOperation RequestScene(string name,LoadSceneMode mode,bool intro){
   Intent intent=action ?? (running==null?null:running.Intent); SceneRecord record=null;
   lock(Plugin.EffectGate){
    int phase=intro?2:(intent==null?-1:intent.ScenePhase);
    bool valid=ThreadOK && intent!=null && intent==CurrentIntent && !intent.Invalid && phase>=0 && phase<3 && intent.Stable.Current() &&
     (intro?(running!=null && running.Kind==Kind.Generate && running.Intent==intent && intent.Mode==0 && phase==2 && mode==LoadSceneMode.Additive)
      :((phase==0?(running!=null && running.Kind==Kind.Loader):(phase==1 && action==intent))));
    if(valid){
     string expected=phase==1?"planetSceneName":(phase==0?"loadingBufferSceneName":"introSceneName");
     // Scenes.Count must equal the phase. For example, the planet scene is phase 1 and needs
     // exactly one existing record, so records stay strictly 0, 1, 2.
     valid=(string)Raw.Named(intent.Loader,expected)==name && intent.Scenes.Count==phase;
    }
    // A rejected request still loads, but with loadingScene false the SceneRequest prefix retires
    // once more.
    if(!valid){Retire(true);intent=null;}
    else{record=new SceneRecord{Phase=phase,Name=name,Mode=(int)mode};intent.Scenes.Add(record);}
   }
   bool previous=loadingScene;
   loadingScene=record!=null;
   try{
    AsyncOperation operation=intro?SceneManager.LoadSceneAsync(name,mode):SceneManager.LoadSceneAsync(name);
    lock(Plugin.EffectGate)
     if(record!=null && intent==CurrentIntent && !intent.Invalid && operation!=null && !record.Callback) record.Operation=operation;
     else if(record!=null)Retire(true);
    return operation;
   }catch{Retire(true);throw;}
   finally{loadingScene=previous;}
  }
  /// <summary>
  /// Copies records and operations first because readDone is external code. It then re-checks that
  /// the list, the current Intent and every operation are unchanged. Two or three records with
  /// phases 0, 1 and 2 in order are accepted.
  /// </summary>
  internal static bool OperationsDone(Intent intent,Func<AsyncOperation,bool> readDone){
   SceneRecord[] records=intent.Scenes.ToArray();
   AsyncOperation[] operations=new AsyncOperation[records.Length];
   if(records.Length<2 || records.Length>3) return false;
   for(int i=0;i<records.Length;i++){
    SceneRecord record=records[i]; operations[i]=record.Operation;
    if(record.Phase!=i || !record.Callback || record.Operation==null || !readDone(record.Operation)) return false;
   }
   if(intent.Invalid || intent!=CurrentIntent || intent.Scenes.Count!=records.Length) return false;
   for(int i=0;i<records.Length;i++) if(records[i]!=intent.Scenes[i] || operations[i]!=records[i].Operation) return false;
   return true;
  }
  /// <summary>
  /// Stands in for the intro call inside the Generate iterator. It sets introCaller only when the
  /// call comes from the valid Generate scope of a mode 0 Intent whose intro is not yet taken, then
  /// calls the original so that IntroEnter can check it.
  /// </summary>
  internal static void EndIntro(object planetInfo){
   Intent previous=introCaller;
   lock(Plugin.EffectGate){
    Intent intent=CurrentIntent;
    introCaller=ThreadOK && running!=null && running.Kind==Kind.Generate && running.Intent==intent && intent!=null && !intent.Invalid && intent.Mode==0 && intent.PlanetInfo==planetInfo && !intent.Taken[3]?intent:null;
   }
   try{Raw.Call(0x0600332D,planetInfo);}finally{introCaller=previous;}
  }
  static void IntroEnter(object __instance,out Intent __state){
   __state=action;
   lock(Plugin.EffectGate){
    Intent intent=CurrentIntent;
    // action is null unless EndIntro vouched for this Intent. Factory's Intro check needs both
    // action and introCaller.
    action=ThreadOK && intent!=null && introCaller==intent && !intent.Invalid && intent.Mode==0 && intent.PlanetInfo==__instance && intent.ScenePhase==2 && !intent.Taken[3]?intent:null;
    methodOpen++;
   }
  }
  static Exception IntroExit(Exception __exception,Intent __state){
   lock(Plugin.EffectGate){
    if(__exception!=null)Retire(true);
    methodOpen--;action=__state;
   }
   return __exception;
  }
  /// <summary>
  /// Drops World without invalidating the Intent. saving is raised even for an invalid claim so
  /// that SaveExit balances it. A claim is valid only with no other save in progress, no open Save
  /// scope, and the instance equal to both the Intent's Game and the GameInfo singleton.
  /// </summary>
  static void SaveEnter(object __instance,out SaveClaim __state){
   lock(Plugin.EffectGate){
    Retire(false);
    methodOpen++;
    __state=new SaveClaim{Intent=CurrentIntent,Game=__instance,Previous=saveClaim};
    bool busy=false;
    foreach(Scope s in scopes.Values) if(!s.Closed && s.Kind==Kind.Save) busy=true;
    __state.Valid=ThreadOK && saving==0 && !busy && CurrentIntent!=null && !CurrentIntent.Invalid &&
     __instance==CurrentIntent.Game && __instance==Raw.Singleton("Game.Services.GameInfo");
    if(!__state.Valid)Retire(true);
    saving++;saveClaim=__state;
   }
  }
  static void SaveFactoryEnter(object __instance,out SaveClaim __state){
   __state=null;
   // A factory called inside a save already claimed for the same game reuses that claim. A null
   // __state makes SaveExit do nothing.
   if(saving>0 && saveClaim!=null && saveClaim.Game==__instance)return;
   SaveEnter(__instance,out __state);
  }
  static Exception SaveExit(Exception __exception,SaveClaim __state){
   if(__state!=null)lock(Plugin.EffectGate){saving--;methodOpen--;saveClaim=__state.Previous;if(__exception!=null)Retire(true);}
   return __exception;
  }
  /// <summary>
  /// Postfix on each coroutine factory. Kind comes from the method token. The returned iterator
  /// must be the exact compiler type declaring the matching MoveNext, and its &lt;&gt;4__this must
  /// be the caller. Only the Loader factory may fall back to CurrentIntent when no action or scope
  /// is active.
  /// </summary>
  static void Factory(object __instance,object __result,object[] __args,MethodBase __originalMethod){
   lock(Plugin.EffectGate){
    int token=__originalMethod.MetadataToken;
    Intent intent=action ?? (running==null?null:running.Intent) ?? (token==0x06001273?CurrentIntent:null);
    int kind=token==0x06003324?Kind.Load:token==0x06003328?Kind.Generate:token==0x0600332E?Kind.Intro:token==0x06001273?Kind.Loader:Kind.Save;
    bool ok=ThreadOK && __result is IEnumerator && !scopes.ContainsKey(__result) && intent!=null && !intent.Invalid && intent==CurrentIntent;
    // Save scopes take their Intent from the save claim and need World to be null, which
    // SaveEnter's Retire(false) ensures unless NativeUpdate admitted the world again in between.
    if(kind==Kind.Save){intent=saveClaim==null?null:saveClaim.Intent;ok=ThreadOK && __result is IEnumerator && !scopes.ContainsKey(__result) && saving>0 && World==null && saveClaim!=null && saveClaim.Valid && intent!=null && !intent.Invalid && intent==CurrentIntent && saveClaim.Game==__instance && intent.Game==__instance;}
    int want=kind==Kind.Load?0x06007B93:kind==Kind.Generate?0x06007B99:kind==Kind.Intro?0x06007B9F:kind==Kind.Loader?0x060076DB:0x060076E5;
    if(ok)ok=__result.GetType()==NativeContract.Method(want).DeclaringType && Raw.Named(__result,"<>4__this")==__instance;
    if(kind<4 && ok && intent.Taken[kind])ok=false;
    if(kind==Kind.Loader)ok&=intent!=null && intent.Loader==__instance && intent.ScenePhase==0 && intent.Prepared.Current();
    if(kind==Kind.Load || kind==Kind.Generate){
     // Load (mode 1) or Generate (mode 0) may only start inside a scene callback after the planet
     // scene, at ScenePhase 2. The first one to pass pins PlanetInfo and Game.
     ok&=action!=null && intent!=null && intent.ScenePhase==2 && intent.Mode==(kind==Kind.Load?1:0);
     if(ok && intent.PlanetInfo==null) intent.PlanetInfo=__instance;
     if(ok && intent.Game==null) intent.Game=Raw.Singleton("Game.Services.GameInfo");
     if(ok)ok=intent.Game!=null && intent.Game==Raw.Singleton("Game.Services.GameInfo");
     ok&=intent!=null && intent.PlanetInfo==__instance;
     // Load arguments must match the loader's file name fields. Generate needs a non-null first
     // argument and a third argument that is a false bool.
     if(kind==Kind.Load && ok)ok=Raw.Same(__args[0],Raw.Named(intent.Loader,"saveFileName")) && Raw.Same(__args[1],Raw.Named(intent.Loader,"overridePlanetFileName"));
     if(kind==Kind.Generate && ok)ok=__args[0]!=null && __args[2] is bool skip && !skip;
    }
    if(kind==Kind.Intro)ok&=intent!=null && action==intent && introCaller==intent && intent.PlanetInfo==__instance && intent.Mode==0;
    if(!ok){Retire(true);return;}
    // Recorded only after every check has passed, so a rejected factory call never uses up the
    // kind.
    if(kind<4)intent.Taken[kind]=true;
    Scope scope=new Scope{Intent=intent,Iterator=__result,Root=__instance,Kind=kind};
    scopes.Add(__result,scope);open++;
   }
  }
  /// <summary>
  /// On failure running becomes null, so a Terminal call or factory inside this MoveNext finds no
  /// scope.
  /// </summary>
  static void MoveEnter(object __instance,out Scope __state){
   __state=running;
   lock(Plugin.EffectGate){
    Scope scope;
    if(!ThreadOK || !scopes.TryGetValue(__instance,out scope) || scope.Closed || scope.Intent==null || scope.Intent.Invalid || scope.Intent!=CurrentIntent){
     Retire(true);running=null;return;
    }
    scope.Previous=running;running=scope;
   }
  }
  /// <summary>
  /// Reached only through the call the Terminals transpiler injects. It marks the scope only when
  /// that scope is the one running for this iterator.
  /// </summary>
  internal static void Terminal(object iterator){
   lock(Plugin.EffectGate){Scope scope;if(running!=null && running.Iterator==iterator && scopes.TryGetValue(iterator,out scope) && !scope.Closed && !scope.Intent.Invalid)scope.Terminal=true;}
  }
  static Exception MoveExit(object __instance,bool __result,Exception __exception,Scope __state){
   lock(Plugin.EffectGate){
    Scope scope;
    if(scopes.TryGetValue(__instance,out scope) && !scope.Closed){
     // A true result keeps the scope open. A false result or an exception closes it, and it counts
     // as success only without an exception and after Terminal was reached.
     if(__exception!=null || !__result)Close(scope,__exception==null && scope.Terminal);
    }
    running=__state;
   }
   return __exception;
  }
  /// <summary>
  /// Load, Generate and Intro must all read the same non-null value from their root. The first
  /// close stores it as PlanetActor, and a later mismatch retires.
  /// </summary>
  static void Close(Scope s,bool success){
   s.Closed=true;open--;
   if(!success || s.Intent==null || s.Intent.Invalid || s.Intent!=CurrentIntent){Retire(true);return;}
   if(s.Kind>0 && s.Kind<4){
    object actual=Raw.Get(s.Root,67121994);
    if(actual==null || (s.Intent.PlanetActor!=null && s.Intent.PlanetActor!=actual)){Retire(true);return;}
    s.Intent.PlanetActor=actual;
   }
   if(s.Kind==Kind.Load)s.Intent.LoadDone=true;
   if(s.Kind==Kind.Generate)s.Intent.GenerateDone=true;
   if(s.Kind==Kind.Intro)s.Intent.IntroDone=true;
  }
  static void Disposed(object __instance){
   lock(Plugin.EffectGate){
    Scope scope;
    if(scopes.TryGetValue(__instance,out scope) && !scope.Closed)Close(scope,false);
   }
  }
  static void EarlyRetire(){Retire(true);}
  /// <summary>
  /// Passes false (keep the Intent) only on the game thread inside the current Intent's action or a
  /// Load/Generate/Intro scope.
  /// </summary>
  static void RootRetire(){Retire(!(ThreadOK && ((action!=null && action==CurrentIntent) || (running!=null && running.Kind>=Kind.Load && running.Kind<=Kind.Intro && running.Intent==CurrentIntent))));}
  /// <summary>
  /// Admission needs an idle, valid Intent: LoadDone for mode 1, or GenerateDone and IntroDone for
  /// mode 0. It also needs all scene operations done and an OwnerProof whose objects match those
  /// the Intent recorded.
  /// </summary>
  static void NativeUpdate(object __instance){
   if(!Plugin.Installed || !ThreadOK)return;
   try{
    lock(Plugin.EffectGate){
     // The epoch is read before OwnerProof.Prepare. If it changes meanwhile, the method returns
     // without retiring and tries again on a later call.
     Intent intent=CurrentIntent; long epoch=Plugin.Bridge.AdmissionEpoch;
     if(intent==null || intent.Invalid || !Idle || !(intent.Mode==1?intent.LoadDone:(intent.GenerateDone && intent.IntroDone)))return;
     if(!OperationsDone(intent,op=>op.isDone))return;
     OwnerProof proof=OwnerProof.Prepare();
     if(proof.Game!=intent.Game || proof.Game!=__instance || proof.PlanetInfo!=intent.PlanetInfo || proof.Planet!=intent.PlanetActor || !proof.Current() || !NativeContract.Intact()){Retire(true);return;}
     if(Plugin.Bridge.AdmissionEpoch!=epoch || intent!=CurrentIntent || intent.Invalid || !intent.Stable.Current())return;
     // The first ready call stores the proof as World. After that, a stale World retires.
     if(!Plugin.Bridge.AdmissionReady){if(Plugin.Bridge.TryMarkReady(epoch))World=proof;}
     else if(World==null || !World.Current()){Retire(true);return;}
    }
    // Pump runs outside the gate, and only when admission did not return early.
    Plugin.Bridge.Pump();
   }catch(Exception e){Retire(true);Plugin.Log("Suspended native world: "+e.GetType().Name);}
  }
  /// <summary>
  /// Sends one-string LoadSceneAsync calls in the scene callback through LoadScene, so they are
  /// checked and recorded.
  /// </summary>
  static IEnumerable<CodeInstruction> Scenes(IEnumerable<CodeInstruction> instructions){
   foreach(CodeInstruction instruction in instructions){
    MethodInfo method=instruction.operand as MethodInfo;
    if(instruction.opcode==OpCodes.Call && method!=null && method.DeclaringType==typeof(SceneManager) && method.Name=="LoadSceneAsync" && method.GetParameters().Length==1 && method.GetParameters()[0].ParameterType==typeof(string))
     instruction.operand=AccessTools.Method(typeof(Lifecycle),"LoadScene");
    yield return instruction;
   }
  }
  /// <summary>
  /// Each normalized instruction is paired with its original offset, and a count mismatch throws.
  /// Before the ldc.i4.0 at the token's anchor offset it inserts ldarg.0 and a call to Terminal.
  /// The labels and blocks move to the inserted ldarg.0 so that jumps to the anchor run it.
  /// </summary>
  internal static IEnumerable<CodeInstruction> Terminals(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod){
   int token=__originalMethod.MetadataToken;
   int at=token==0x060076DB?0xc8:token==0x06007B93?0xbb8:token==0x06007B99?0xa2c:token==0x06007B9F?0xf1:0x4a2;
   int ordinal=0,hits=0;
   int[] offsets=Joints.OriginalOffsets(__originalMethod);
   foreach(CodeInstruction instruction in instructions){
    if(ordinal>=offsets.Length)throw new InvalidOperationException("Extra normalized instruction");int offset=offsets[ordinal++];
    if(offset==at){
      if(instruction.opcode!=OpCodes.Ldc_I4_0)throw new InvalidOperationException("Terminal anchor changed");
      CodeInstruction owner=new CodeInstruction(OpCodes.Ldarg_0);
      owner.labels.AddRange(instruction.labels);instruction.labels.Clear();
      owner.blocks.AddRange(instruction.blocks);instruction.blocks.Clear();
      yield return owner;
      yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Lifecycle),"Terminal"));
      hits++;
     }
     // In the Generate iterator, the intro call goes through EndIntro and the two-argument scene
     // load goes through LoadIntro. Any change at either offset throws instead of patching.
     if(token==0x06007B99 && offset==0x9fa){if(instruction.opcode!=OpCodes.Call || !(instruction.operand is MethodInfo m && m.MetadataToken==0x0600332D && m.Module.Assembly==NativeContract.Game))throw new InvalidOperationException("Skip intro origin changed");instruction.operand=AccessTools.Method(typeof(Lifecycle),"EndIntro");}
     if(token==0x06007B99 && offset==0x9bf){if(instruction.opcode!=OpCodes.Call || !(instruction.operand is MethodInfo m && m.DeclaringType==typeof(SceneManager) && m.Name=="LoadSceneAsync" && m.GetParameters().Length==2))throw new InvalidOperationException("Intro child anchor changed");instruction.operand=AccessTools.Method(typeof(Lifecycle),"LoadIntro");}
     if(token==0x060076DB && instruction.opcode==OpCodes.Call && instruction.operand is MethodInfo g && g.DeclaringType==typeof(SceneManager) && g.Name=="LoadSceneAsync" && g.GetParameters().Length==1)instruction.operand=AccessTools.Method(typeof(Lifecycle),"LoadScene");
     yield return instruction;
   }
   // Exactly one anchor must be found, and every offset must be used.
   if(ordinal!=offsets.Length || hits!=1)throw new InvalidOperationException("Missing unique successful terminal/instruction");
  }
  /// <summary>
  /// One load attempt. It is invalid once Invalid is set or once another Intent replaces
  /// CurrentIntent.
  /// </summary>
  internal sealed class Intent{
   internal long Serial;internal object Loader,PlanetInfo,PlanetActor,Game;
   internal int Mode,ScenePhase;internal bool Invalid,LoadDone,GenerateDone,IntroDone;
   internal Raw.Capture Prepared,Stable;
   internal readonly bool[] Taken=new bool[5];
   internal readonly List<SceneRecord> Scenes=new List<SceneRecord>();
  }
  internal sealed class SceneRecord{
   /// <summary>
   /// Phase equals the record's index in Intent.Scenes. Callback is set by ActionEnter and
   /// Operation by RequestScene.
   /// </summary>
   internal int Phase,Mode,Handle;internal string Name;internal AsyncOperation Operation;internal bool Callback;
  }
  internal sealed class Scope{
   /// <summary>
   /// Iterator is the dictionary key, and Root is the object whose factory produced it. Previous
   /// holds the outer running scope.
   /// </summary>
   internal Intent Intent;internal object Iterator,Root;internal int Kind;
   internal bool Terminal,Closed;internal Scope Previous;
  }
  internal sealed class SaveClaim{
   /// <summary>
   /// Previous restores the outer claim when a nested save exits. Valid is fixed at entry.
   /// </summary>
   internal Intent Intent;internal object Game;internal SaveClaim Previous;internal bool Valid;
  }
 }
}
