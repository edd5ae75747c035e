/*
 * This BepInEx plugin waits for startup readiness on the game thread, then checks the game against
 * fixed SHA-256 hashes, installs Harmony hooks and serves EngineBridge requests. Those requests
 * either report state or apply a fixed set of career changes: cash, kudos, star rating and
 * inventory. Update drives the deferred startup and then re-checks hook integrity every frame
 * before pumping the bridge; any failure retires the bridge and clears the progress hooks. Execute
 * and Stop share the EffectGate lock, so a career change never overlaps a clear. Raw supplies
 * cached reflection field access and IL-emitted field setters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
namespace GarvaRel.PCBS {
    [BepInPlugin("lanrenix.pcbuildingsimulator.singleplayer","Lanrenix PC Building Simulator Singleplayer","0.1.4"),
     BepInProcess("PCBS.exe")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// GameThread is recorded in Awake, and Update, Mode and Execute's callers compare against
        /// it; Mode reports Unknown off that thread and Update does nothing.
        /// </summary>
        internal static EngineBridge Bridge;internal static int GameThread;internal static Plugin Live;
        /// <summary>
        /// Handed to EngineBridge and taken by Execute and Stop, so career changes, toggles and
        /// ProgressHooks.Clear run one at a time.
        /// </summary>
        internal static readonly object EffectGate = new object();
        /// <summary>
        /// Whitelist for "action" requests and the first entries of the advertised capabilities in
        /// Snapshot.
        /// </summary>
        internal static readonly string[] ActionIds = new[]{"cash-add-500","cash-zero","xp-add-500","rating-set-5","inventory-new","inventory-repair"};
        /// <summary>
        /// installed becomes true only at the end of InitializeNative; StartupFailure and OnDestroy
        /// clear it, and Mode, Execute and Snapshot all gate on it.
        /// </summary>
        private static bool installed;private Harmony harmony;private DeferredInitialization startup;
        /// <summary>
        /// Touches no game code here; native verification and patching wait until Update sees
        /// readiness.
        /// </summary>
        void Awake() {
            ReadinessDiagnostic.Write=(m)=>Log(m,false);
            GameThread=Thread.CurrentThread.ManagedThreadId;Live=this;installed=false;
            startup=new DeferredInitialization();
            Bridge=new EngineBridge("pcbuildingsimulator",Execute,Stop,Mode,null,true,EffectGate);
            Log("PCBS0.1.1 waiting for native menu/input readiness; 0 capabilities, no native patches.",false);
        }
        /// <summary>
        /// Verification runs before any patch, so an unrecognised game fails before Harmony changes
        /// it. SealHooks must follow every Install call so its snapshot holds all of this plugin's
        /// hooks, and Intact then rejects any foreign patch.
        /// </summary>
        private void InitializeNative() {
            if(!NativeContract.Verified)NativeContract.Verify();
            InventoryActions.Initialize();
            harmony=new Harmony("lanrenix.pcbuildingsimulator.singleplayer");
            CareerLifecycle.Install(harmony);CareerActions.Install(harmony);ProgressHooks.Install(harmony);
            NativeContract.SealHooks();
            if(!NativeContract.Intact())throw new InvalidOperationException("Unknown native patch present.");
            installed=true;
            Log("PCBS0.1.1 native hooks initialized once; waiting for a fresh CAREER load.",false);
        }
        /// <summary>
        /// Records the failure with the last patch target, so a throwing patch is named in the log.
        /// </summary>
        private void StartupFailure(Exception error) {
            installed=false;
            NativeContract.Failure=error.GetType().Name+": "+error.Message+"; target="+NativeContract.LastPatchTarget;
            Retire();
            Log("PCBS0.1.1 terminal startup/cleanup failure; no retry; "+NativeContract.Failure,true);
        }
        /// <summary>
        /// UnpatchSelf removes only patches registered under this Harmony id.
        /// </summary>
        private void CleanupHooks() { if (harmony!=null) harmony.UnpatchSelf(); }
        /// <summary>
        /// Exceptions from the logger are swallowed so logging can never break Update or the
        /// startup callbacks.
        /// </summary>
        private void Log(string message,bool error) { try{if(error)Logger.LogError(message);else Logger.LogInfo(message);}catch{} }
        void Update() {
            if(Thread.CurrentThread.ManagedThreadId!=GameThread||Bridge==null)return;
            try {
            // Returns until Advance reports startup as ready, passing the install, cleanup and
            // failure callbacks it may run.
            if(startup==null||!startup.Advance(StartupReadiness.Ready,InitializeNative,CleanupHooks,StartupFailure))return;
            try {
            // Re-checked every frame, so a missing own hook or a new foreign patch suspends the
            // bridge before it is pumped.
            if(!installed||!NativeContract.Intact()){Retire();return;}
            CareerLifecycle.UpdateReady();Bridge.Pump();
            } catch(Exception error) {
                // Any exception from the lifecycle update or the pump retires the bridge instead
                // of propagating into Unity.
                Retire();Log("PCBS suspended: "+error.GetType().Name,true);
            } } finally { ReadinessDiagnostic.Observe(startup==null?-1:(int)startup.State,StartupReadiness.DiagnosticStage,CareerLifecycle.DiagnosticFlags); }
        }
        /// <summary>
        /// With a bridge, Stop is handed to SuspendUntilReady; without one it runs at once.
        /// </summary>
        internal static void Retire(){ if(Bridge!=null)Bridge.SuspendUntilReady(Stop);else Stop(); }
        internal static void Stop() { lock(EffectGate)ProgressHooks.Clear(); }
        /// <summary>
        /// SinglePlayer is reported only on the game thread, after install, while the lifecycle is
        /// idle and its career proof is still current; otherwise Loading.
        /// </summary>
        private static PlayMode Mode() {
            if(Thread.CurrentThread.ManagedThreadId!=GameThread)return PlayMode.Unknown;
            if(!installed) return PlayMode.Loading;
            CareerOwner c=CareerLifecycle.Proof;
            if(!CareerLifecycle.Idle||c==null||!c.Current()) return PlayMode.Loading;
            return PlayMode.SinglePlayer;
        }
        /// <summary>
        /// Read-only types return a snapshot at once. Effects pass ever-narrower checks: known type
        /// and action id, intact contract, a captured owner matching the lifecycle proof with only
        /// allowed callbacks, then a current owner and admission ticket under the lock.
        /// </summary>
        internal Reply Execute(Request request) {
            if(request.Type=="stop"){Stop();return Snapshot();}
            if(request.Type=="hello"||request.Type=="state"||request.Type=="read")return Snapshot();
            if(request.Type!="action"&&request.Type!="toggle")throw new ArgumentException("Unknown request type.");
            if(request.Type=="action"&&Array.IndexOf(ActionIds,request.Id)<0)throw new ArgumentException("Unknown action.");
            if(!installed||!NativeContract.Intact()){Stop();throw new InvalidOperationException("Native contract changed.");}
            CareerOwner owner=CareerOwner.Capture(true);
            if(owner==null||!owner.Same(CareerLifecycle.Proof)||!CareerLifecycle.Idle||!NativeContract.Subscribers(owner.Career))throw new InvalidOperationException("A freshly loaded CAREER save with known native callbacks is required.");
            lock(EffectGate){
                // Repeated under the lock, because the owner or connection may have been retired
                // between the checks above and taking EffectGate.
                if(!owner.Current()||!Bridge.IsAdmissionCurrent(request.AcceptedTicket))throw new InvalidOperationException("Retired target or connection.");
                if(request.Type=="toggle"){ProgressHooks.Select(request,owner);return Snapshot();}
                // Validation and inventory preparation happen before the ticket is committed, so
                // if either throws the action is not consumed.
                CareerActions.Validate(request.Id,owner);InventoryActions.Batch batch=request.Id.StartsWith("inventory-",StringComparison.Ordinal)?InventoryActions.Prepare(owner):null;
                bool admitted=false;
                // TryCommitGuarded consumes the ticket; admitted is set only if its callback
                // actually ran.
                if(!Bridge.TryCommitGuarded(request.AcceptedTicket,()=>admitted=true))throw new InvalidOperationException("Action already consumed or retired.");
                // From here a failure still counts as consumed, because the ticket was already
                // committed above.
                if(!admitted||!owner.Current()||!NativeContract.Intact()||!NativeContract.Subscribers(owner.Career))throw new InvalidOperationException("Target changed after admission; action consumed.");
                // Each effect runs inside the scope returned by CareerActions.Begin for this owner
                // and ticket.
                using(CareerActions.Begin(owner,request.AcceptedTicket)){
                    // The repair flag separates inventory-repair (true) from inventory-new
                    // (false).
                    if(batch!=null)InventoryActions.Apply(batch,request.Id=="inventory-repair");
                    else if(request.Id=="cash-add-500")owner.Career.AddCash(500);
                    else if(request.Id=="cash-zero")owner.Career.ResetCash();
                    else if(request.Id=="xp-add-500")owner.Career.AddKudos(500);
                    else if(request.Id=="rating-set-5")owner.Career.SetStarRating(5f);
                }
                return Snapshot();
            }
        }
        /// <summary>
        /// Capabilities and active hooks are empty until installed, and cash, xp and rating are
        /// filled only while the career proof is current.
        /// </summary>
        internal static Reply Snapshot() {
            Reply reply=new Reply{Version="0.1.4",Capabilities=installed?Join(ActionIds,ProgressHooks.Ids):new string[0],Active=installed?ProgressHooks.Active():new string[0]};
            var owner=CareerLifecycle.Proof;
            if(owner!=null&&owner.Current()){reply.Values["cash"]=owner.State.m_cash;reply.Values["xp"]=owner.State.m_kudos;reply.Values["rating"]=owner.State.m_starRating;}
            return reply;
        }
        /// <summary>
        /// With the 6 action ids and, for example, 2 hook ids, the result has 8 entries, with the
        /// hook ids at indexes 6 and 7.
        /// </summary>
        private static string[] Join(string[] first,string[] second){string[] joined=new string[first.Length+second.Length];Array.Copy(first,joined,first.Length);Array.Copy(second,0,joined,first.Length,second.Length);return joined;}
        /// <summary>
        /// installed is cleared first so Mode and Execute refuse work while the bridge is disposed,
        /// hooks are stopped and startup shuts down with CleanupHooks.
        /// </summary>
        void OnDestroy() { installed=false;if(Bridge!=null){Bridge.Dispose();Bridge=null;}Stop();if(startup!=null)startup.Shutdown(CleanupHooks,StartupFailure);Live=null; }
    }
    internal static class NativeContract {
        internal const string PatchId="lanrenix.pcbuildingsimulator.singleplayer";
        internal static readonly Assembly GameAssembly=typeof(CareerStatus).Assembly;
        /// <summary>
        /// Maps each metadata token to the method whose IL passed Verify.
        /// </summary>
        internal static readonly Dictionary<int,MethodBase> Bound=new Dictionary<int,MethodBase>();
        /// <summary>
        /// Snapshot from SealHooks of this plugin's own patches for each patched method, compared
        /// by Intact.
        /// </summary>
        private static readonly Dictionary<MethodBase,List<HarmonyLib.Patch>> ownHooks=new Dictionary<MethodBase,List<HarmonyLib.Patch>>();
        internal static string Failure="Native contract has not been verified.";
        internal static string LastPatchTarget="no patch attempted";
        internal static bool Verified;
        private static bool hooksSealed;
        /// <summary>
        /// The target is recorded before patching, so if harmony.Patch throws, StartupFailure names
        /// the method.
        /// </summary>
        internal static void Patch(Harmony harmony,MethodBase method,HarmonyMethod prefix=null,HarmonyMethod postfix=null,HarmonyMethod transpiler=null,HarmonyMethod finalizer=null){LastPatchTarget=method.DeclaringType.FullName+"::"+method.Name+" 0x"+method.MetadataToken.ToString("X8");harmony.Patch(method,prefix,postfix,transpiler,finalizer);}
        /// <summary>
        /// Returns the digest as uppercase hex without dashes, the form compared in Verify.
        /// </summary>
        internal static string Hash(byte[] bytes){using(SHA256 hash=SHA256.Create()){return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","");}}
        internal static void Verify(){
            // Requires a 64-bit process whose core library reports major version 2.
            if(IntPtr.Size!=8||typeof(object).Assembly.GetName().Version.Major!=2)throw new InvalidOperationException("PCBS requires the x64 CLR2/Mono legacy profile.");
            string executable=System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            if(!string.Equals(Path.GetFileName(executable),"PCBS.exe",StringComparison.OrdinalIgnoreCase)||
                Hash(File.ReadAllBytes(executable))!="132D1F0BE39677710F5F4966C1F0696C706F09254C15809D5EE5DCD323059646"||
                Hash(File.ReadAllBytes(GameAssembly.Location))!="13CE41685892F0A98C1E2EC4B4210194DA45FC68AD1B0732BBCE813B8C6292AF")
                throw new InvalidOperationException("Unsupported PCBS executable or game assembly.");
            // A row "0x0600002A|hash|Type::Name" yields token 0x0600002A. The resolved method's
            // name must equal the text after the last "::", and it must have a body whose IL hash
            // matches. A duplicate token makes Bound.Add throw.
            foreach(string row in NativeHashes.Rows){string[] pair=row.Split('|');int token=Convert.ToInt32(pair[0].Substring(2),16);MethodBase method=GameAssembly.ManifestModule.ResolveMethod(token);if(method.Name!=pair[2].Substring(pair[2].LastIndexOf("::",StringComparison.Ordinal)+2)||method.GetMethodBody()==null||Hash(method.GetMethodBody().GetILAsByteArray())!=pair[1])throw new InvalidOperationException("Changed native IL: "+pair[2]);Bound.Add(token,method);}
            Verified=true;Failure="";
        }
        internal static MethodBase Method(int token) { return Bound[token]; }
        /// <summary>
        /// Clears and rebuilds the snapshot, keeping only patches with this plugin's id whose patch
        /// method lives in this assembly.
        /// </summary>
        internal static void SealHooks() {
            ownHooks.Clear();
            foreach(MethodBase method in Harmony.GetAllPatchedMethods()) {
                var all=All(Harmony.GetPatchInfo(method));var mine=new List<HarmonyLib.Patch>();
                foreach(var patch in all)if(patch.owner==PatchId&&patch.PatchMethod.Module.Assembly==typeof(Plugin).Assembly)mine.Add(patch);
                if(mine.Count>0)ownHooks.Add(method,mine);
            }
            hooksSealed=true;
        }
        private static List<HarmonyLib.Patch> All(HarmonyLib.Patches info) {
            var all=new List<HarmonyLib.Patch>();
            if(info==null)return all;
            all.AddRange(info.Prefixes);all.AddRange(info.Postfixes);all.AddRange(info.Transpilers);all.AddRange(info.Finalizers);all.AddRange(info.ILManipulators);
            return all;
        }
        /// <summary>
        /// Fails if any sealed patch is missing (matched by module, token, owner and index). It
        /// also fails if a method in the game assembly or the listed Unity types carries any
        /// foreign patch; patches elsewhere are ignored.
        /// </summary>
        internal static bool Intact() {
            if(!Verified)return false;
            if(hooksSealed)
                foreach(var group in ownHooks) {
                    var patches=All(Harmony.GetPatchInfo(group.Key));
                    foreach(var expected in group.Value) {
                        bool present=false;
                        foreach(var patch in patches)
                            if(patch.PatchMethod.Module==expected.PatchMethod.Module&&patch.PatchMethod.MetadataToken==expected.PatchMethod.MetadataToken&&patch.owner==expected.owner&&patch.index==expected.index){present=true;break;}
                        if(!present)return false;
                    }
                }
            foreach(MethodBase method in Harmony.GetAllPatchedMethods()) {
                if(method.Module.Assembly!=GameAssembly&&method.DeclaringType!=typeof(UnityEngine.Mathf)&&method.DeclaringType!=typeof(UnityEngine.GameObject)&&method.DeclaringType!=typeof(UnityEngine.Component)&&method.DeclaringType!=typeof(UnityEngine.Object)&&method.DeclaringType!=typeof(Time)&&method.DeclaringType!=typeof(UnityEngine.Random)&&method.DeclaringType!=typeof(VideoPlayer))continue;
                HarmonyLib.Patches info=Harmony.GetPatchInfo(method);if(info==null)continue;
                if(Foreign(info.Prefixes)||Foreign(info.Postfixes)||Foreign(info.Transpilers)||Foreign(info.Finalizers)||Foreign(info.ILManipulators))return false;
            }
            return true;
        }
        /// <summary>
        /// A patch is foreign if either its owner id or its defining assembly differs.
        /// </summary>
        private static bool Foreign(IEnumerable<HarmonyLib.Patch> patches){foreach(HarmonyLib.Patch patch in patches)if(patch.owner!=PatchId||patch.PatchMethod.Module.Assembly!=typeof(Plugin).Assembly)return true;return false;}
        /// <summary>
        /// The level-up list is empty, so any subscriber to s_onLevelUp fails the check; the email
        /// event is read from the given career instance.
        /// </summary>
        internal static bool Subscribers(CareerStatus career) {
            return Event(typeof(CareerStatus),null,"s_onLevelUp",new string[0])&&
                Event(typeof(CareerStatus),null,"s_onStockChange",new[]{"Shop::OnStockChange","WorkshopController::UpdatePCBayPostItVisibility"})&&
                Event(typeof(CareerStatus),null,"s_onNewReview",new[]{"ReviewApp::UpdateReviews"})&&
                Event(typeof(CareerStatus),career,"m_emailAdded",new[]{"OS::OnNewEmail","EmailApp::CreateRowForEmail","EmailApp::UpdateStatus"});
        }
        /// <summary>
        /// A null or non-delegate field passes. Each callback must be a game-assembly method on the
        /// allow list, and a UnityEngine.Object target must not be destroyed.
        /// </summary>
        private static bool Event(Type type,object target,string field,string[] allowed) {
            object raw=Raw.Get(type,field,target);Delegate value=raw as Delegate;if(value==null)return true;
            foreach(Delegate callback in value.GetInvocationList()){MethodInfo method=callback.Method;if(method.Module.Assembly!=GameAssembly||Array.IndexOf(allowed,method.DeclaringType.FullName+"::"+method.Name)<0)return false;UnityEngine.Object unity=callback.Target as UnityEngine.Object;if(unity!=null&&!Raw.Alive(unity))return false;}
            return true;
        }
    }
    internal static class Raw {
        private static readonly Dictionary<string,FieldInfo> fields=new Dictionary<string,FieldInfo>();
        /// <summary>
        /// Keyed by assembly-qualified type name plus field name, and the lock serialises cache
        /// use. It walks base types with DeclaredOnly so private fields of a base class are found,
        /// and throws MissingFieldException when none match.
        /// </summary>
        internal static FieldInfo Field(Type type,string name) { lock(fields){ string key=type.AssemblyQualifiedName+"|"+name;FieldInfo info;if(fields.TryGetValue(key,out info))return info;for(Type current=type;current!=null;current=current.BaseType){info=current.GetField(name,BindingFlags.Instance|BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.DeclaredOnly);if(info!=null){fields.Add(key,info);return info;}}throw new MissingFieldException(type.FullName,name);} }
        internal static object Get(Type type,string name,object target) { return Field(type,name).GetValue(target); }
        internal static object Get(object target,string name) { return Get(target.GetType(),name,target); }
        /// <summary>
        /// Treats a zero m_CachedPtr as a destroyed native object.
        /// </summary>
        internal static bool Alive(UnityEngine.Object target) { return target!=null&&(IntPtr)Get(typeof(UnityEngine.Object),"m_CachedPtr",target)!=IntPtr.Zero; }
        /// <summary>
        /// The field type must equal V exactly. The emitted method is owned by T with visibility
        /// checks skipped, so it can store into non-public fields.
        /// </summary>
        internal static Action<T,V> Setter<T,V>(string name) {
            FieldInfo info=Field(typeof(T),name);if(info.FieldType!=typeof(V))throw new InvalidOperationException("Field type mismatch "+name);
            DynamicMethod method=new DynamicMethod("pcbs_set_"+name,typeof(void),new[]{typeof(T),typeof(V)},typeof(T),true);
            ILGenerator il=method.GetILGenerator();il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Ldarg_1);il.Emit(OpCodes.Stfld,info);il.Emit(OpCodes.Ret);
            return (Action<T,V>)method.CreateDelegate(typeof(Action<T,V>));
        }
    }
}
