/*
 * Installs Harmony hooks on game methods, which are looked up by metadata token among the bodies
 * that NativeContract.Verify has hash-checked, so Verify must run before Install. Each prefix
 * pushes a Lifecycle.Scope keyed by its method token and each finalizer pops it. Later hooks
 * therefore read the calling scope (Lifecycle.Executing) and the current Intent, and force
 * Lifecycle.Retire(true) when a step arrives out of order. Transpilers redirect exact native call
 * sites to wrappers that push a negated-token scope before calling the original, so InnerPrefix
 * can tell a wrapped call from a direct one. NativeContract refuses to patch when the binaries, IL
 * or existing Harmony patches differ from what it expects, and it records its own patch entries
 * for later comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Reflection.Emit;

namespace GarvaRel.Spinnortality{internal static class LifecycleHooks{internal static void Install(Harmony h){
			// Each call throws if NativeContract.Patch finds foreign patches or a call-site count
			// differs, so installation stops at the first failure.
			P(h,100664282,"NewPrefix",null,"NewTransform","OuterFinal");
			// No finalizer is given here, which is why SelectionPrefix opens no scope.
			P(h,100666943,"SelectionPrefix",null,null,null);
			P(h,100666942,"ListPrefix",null,null,"ScopeFinal");
			P(h,100666974,"LoadButtonPrefix",null,"LoadButtonTransform","OuterFinal");
			P(h,100666958,"BeginLoadPrefix",null,"PublishTransform","ScopeFinal");
			// This is the only hook with a postfix, and CatchTransform inserts CatchMarker calls
			// into this body.
			P(h,100666955,"LoadPrefix","LoadPostfix","CatchTransform","ScopeFinal");
			P(h,100664271,"UiPrefix",null,"UiTransform","UiFinal");
			// Both UI methods share hooks; UiPrefix and UiTransform tell them apart through
			// __originalMethod.
			P(h,100664276,"UiPrefix",null,"UiTransform","UiFinal");
			P(h,100664147,"LatePrefix",null,"LateTransform","LateFinal");
			P(h,100664144,"RootPrefix",null,null,"ScopeFinal");
			// These targets are the originals the wrappers call, and InnerPrefix expects the
			// enclosing scope to carry the negated token.
			foreach(int t in new int[]{100664273,100664274,100666959,100666960})P(h,t,"InnerPrefix",null,null,"ScopeFinal");
			foreach(int t in new int[]{100666956,100666954,100666957,100664031})P(h,t,"SavePrefix",null,null,"ScopeFinal");
		}
		/// <summary>
		/// Method reads Bodies, so a token missing from the verified list throws a
		/// KeyNotFoundException here.
		/// </summary>
		static void P(Harmony h,int token,string pre,string post,string trans,string final){NativeContract.Patch(h,NativeContract.Method(token),pre,post,trans,final);}static int Token(MethodBase m){return m.MetadataToken;}
		/// <summary>
		/// Raising SelectionSerial makes a load intent captured under an older selection fail the
		/// SelectionEpoch check in BeginLoadPrefix. The retirement is forced only for a load intent
		/// that has no Proof.
		/// </summary>
		internal static void SelectionPrefix(){lock(Plugin.EffectGate){LifecycleDiagnostic.Event("selection");Lifecycle.SelectionSerial++;Lifecycle.Retire(Lifecycle.Current!=null&&Lifecycle.Current.Load&&Lifecycle.Proof==null);}}
		/// <summary>
		/// A whatIsThis of "start" begins a new-game intent, while "newGame" and "mainMenu" force
		/// retirement; other values leave the intent as it is. The scope is entered in every case,
		/// so OuterFinal always receives a state.
		/// </summary>
		internal static void NewPrefix(mainMenuButton __instance,out Lifecycle.Scope __state){if((string)Raw.Get(__instance,"whatIsThis")=="start")Lifecycle.BeginNew();else if((string)Raw.Get(__instance,"whatIsThis")=="newGame"||(string)Raw.Get(__instance,"whatIsThis")=="mainMenu")Lifecycle.Retire(true);__state=Lifecycle.Enter(100664282);}
		/// <summary>
		/// Saving retires without force. Loading retires with force and then rebuilds the intent
		/// from a Capture of the selected index, saveObjList and savedGames. The index must fall
		/// inside both lists; for example, 2 passes with savedGames.Count 3 and _size 3. The
		/// Capture must still be Current before BeginLoad runs, and any exception retires.
		/// </summary>
		internal static void LoadButtonPrefix(saveLoadForRealsiesButton __instance,out Lifecycle.Scope __state){LifecycleDiagnostic.Event((bool)Raw.Get(__instance,"saves")?"save-button":"load-button");Lifecycle.Retire(!(bool)Raw.Get(__instance,"saves"));if(!(bool)Raw.Get(__instance,"saves")){try{saveGameContainer c=World.Find<saveGameContainer>("saveGameContainer");Capture k=new Capture();if(Raw.Alive(c)){int i=(int)k.Field(c,"selectedSaveGame");object l=k.Field(c,"saveObjList");k.List(l);List<savedGame_latest> g=(List<savedGame_latest>)k.Static(typeof(saveLoad),"savedGames");k.List(g);if(i>=0&&i<g.Count&&i<(int)Raw.Get(l,"_size")&&g[i]!=null){savedGame_latest v=g[i];k.Field(v,"saveName");k.Field(v,"myDate");k.Field(v,"year");if(k.Current())Lifecycle.BeginLoad(c,i,v,k);}}}catch{Lifecycle.Retire(true);}}__state=Lifecycle.Enter(100666974);}
		/// <summary>
		/// The call must come straight from the load-button scope, for the same index and selection
		/// epoch, with the selection capture still current. Otherwise retirement is forced, though
		/// the scope is still entered.
		/// </summary>
		internal static void BeginLoadPrefix(int __0,out Lifecycle.Scope __state){LifecycleDiagnostic.Event("begin-load-entry");Lifecycle.Scope p=Lifecycle.Executing;Lifecycle.Intent i=Lifecycle.Current;if(p==null||p.Token!=100666974||!Lifecycle.Matches(i)||!i.Load||i.Index!=__0||i.SelectionEpoch!=Lifecycle.SelectionSerial||i.SelectionCapture==null||!i.SelectionCapture.Current())Lifecycle.Retire(true);__state=Lifecycle.Enter(100666958);}
		internal static void ListPrefix(out Lifecycle.Scope __state){SelectionPrefix();__state=Lifecycle.Enter(100666942);}
		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, this forces retirement when there is no scope
		/// or when the parent token is none of the four accepted callers.
		/// </summary>
		internal static void LoadPrefix(out Lifecycle.Scope __state){LifecycleDiagnostic.Event("deserialize-entry");Lifecycle.Scope p=Lifecycle.Executing;if(p==null||p.Token!=100666958&&p.Token!=100666956&&p.Token!=100666957&&p.Token!=100666942)Lifecycle.Retire(true);__state=Lifecycle.Enter(100666955);}
		/// <summary>
		/// Only a deserialize called from the begin-load scope changes the intent: true marks it
		/// Deserialized and false forces retirement. Calls from the save or list scopes leave it
		/// untouched.
		/// </summary>
		internal static void LoadPostfix(bool __result,Lifecycle.Scope __state){lock(Plugin.EffectGate){LifecycleDiagnostic.Event(__result?"deserialize-true":"deserialize-false");Lifecycle.Intent i=__state.Intent;if(Lifecycle.Matches(i)&&i.Load&&__state.Previous!=null&&__state.Previous.Token==100666958){if(__result)i.Deserialized=true;else Lifecycle.Retire(true);}}}
		/// <summary>
		/// The menu stored on the scope is what Start passes on to BindStart.
		/// </summary>
		internal static void UiPrefix(mainMenu __instance,MethodBase __originalMethod,out Lifecycle.Scope __state){__state=Lifecycle.Enter(Token(__originalMethod));__state.Menu=__instance;}
		/// <summary>
		/// Once a load intent is bound to a root globals, a late update on a different instance
		/// forces retirement.
		/// </summary>
		internal static void LatePrefix(globals __instance,out Lifecycle.Scope __state){Lifecycle.Intent i=Lifecycle.Current;if(Lifecycle.Matches(i)&&(UnityEngine.Object)i.Root!=(UnityEngine.Object)null&&(object)i.Root!=(object)__instance)Lifecycle.Retire(true);__state=Lifecycle.Enter(100664147);}
		/// <summary>
		/// Only the first live globals seen while a load intent has no Root gets bound. A second
		/// root, or no load intent, forces retirement.
		/// </summary>
		internal static void RootPrefix(globals __instance,out Lifecycle.Scope __state){LifecycleDiagnostic.Event("root-awake-entry");Lifecycle.Intent i=Lifecycle.Current;if(i==null||!i.Load||(UnityEngine.Object)i.Root!=(UnityEngine.Object)null||!Raw.Alive(__instance))Lifecycle.Retire(true);else{Lifecycle.Retire(false);i.Root=__instance;LifecycleDiagnostic.Event("root-awake-bound");}__state=Lifecycle.Enter(100664144);}
		/// <summary>
		/// Example: StepUi enters -100664274, so the original's prefix sees t=100664274 and
		/// p.Token==-t. A direct native call finds some other parent and forces retirement.
		/// </summary>
		internal static void InnerPrefix(MethodBase __originalMethod,out Lifecycle.Scope __state){int t=Token(__originalMethod);Lifecycle.Scope p=Lifecycle.Executing;if(p==null||p.Token!=-t)Lifecycle.Retire(true);__state=Lifecycle.Enter(t);}
		internal static void SavePrefix(MethodBase __originalMethod,out Lifecycle.Scope __state){Lifecycle.Retire(false);__state=Lifecycle.Enter(Token(__originalMethod));}
		/// <summary>
		/// The exception is returned unchanged, so this finalizer observes failures without
		/// swallowing them.
		/// </summary>
		internal static Exception ScopeFinal(Exception __exception,Lifecycle.Scope __state){Lifecycle.Exit(__state,__exception);return __exception;}
		/// <summary>
		/// The intent is read before Exit. Outer is set only after a successful return, either for
		/// the new-game scope with a started non-load intent or for the load-button scope with a
		/// load intent whose Save is set.
		/// </summary>
		internal static Exception OuterFinal(Exception __exception,Lifecycle.Scope __state){Lifecycle.Intent i=__state==null?null:__state.Intent;Lifecycle.Exit(__state,__exception);lock(Plugin.EffectGate){if(__exception==null&&Lifecycle.Matches(i)){if(__state.Token==100664282&&i.Started&&!i.Load)i.Outer=true;else if(__state.Token==100666974&&i.Load&&i.Save!=null)i.Outer=true;}}return __exception;}
		internal static Exception UiFinal(Exception __exception,Lifecycle.Scope __state){Lifecycle.Exit(__state,__exception);return __exception;}
		/// <summary>
		/// Cleared needs a completed info step with globals.loadThis null and loadWait 0.
		/// NativeUpdate runs after any successful call, whatever the intent.
		/// </summary>
		internal static Exception LateFinal(Exception __exception,Lifecycle.Scope __state,globals __instance){Lifecycle.Intent i=__state==null?null:__state.Intent;Lifecycle.Exit(__state,__exception);lock(Plugin.EffectGate){if(__exception==null&&Lifecycle.Matches(i)&&i.Load&&i.Info&&Raw.Static(typeof(globals),"loadThis")==null&&(int)Raw.Static(typeof(globals),"loadWait")==0)i.Cleared=true;}if(__exception==null)Plugin.NativeUpdate(__instance);return __exception;}
		/// <summary>
		/// The native body is invoked through ActionOwner by token instead of through the
		/// redirected call site.
		/// </summary>
		static void Original(int token,object target,params object[] args){ActionOwner.Call(token,target,args);} 
		internal static void StartNew(bool value){Start(value,100664282);}internal static void StartLoad(bool value){Start(value,100664271);}
		/// <summary>
		/// valid needs the expected outer scope, a matching unstarted intent, and a value that
		/// differs from Load (a load intent requires value false). An invalid call still runs the
		/// original after forcing retirement. The negated scope lets InnerPrefix accept the call,
		/// and finally pops it even when the call throws.
		/// </summary>
		static void Start(bool value,int caller){LifecycleDiagnostic.Event(value?"start-new-entry":"start-load-entry");Lifecycle.Scope r=Lifecycle.Executing;Lifecycle.Intent i=Lifecycle.Current;bool valid=r!=null&&r.Token==caller&&Lifecycle.Matches(i)&&value!=i.Load&&!i.Started;if(!valid)Lifecycle.Retire(true);Lifecycle.Scope p=Lifecycle.Enter(-100664273);try{Original(100664273,null,value);if(valid)Lifecycle.BindStart(i,value,r.Menu);}catch{Lifecycle.Retire(true);throw;}finally{Lifecycle.Exit(p,null);}}
		/// <summary>
		/// The intent must already be started and bound to this same menu, and the outer scope must
		/// be one of the two UI methods.
		/// </summary>
		internal static void StepUi(mainMenu menu){Lifecycle.Scope r=Lifecycle.Executing;Lifecycle.Intent i=Lifecycle.Current;bool valid=r!=null&&(r.Token==100664271||r.Token==100664276)&&Lifecycle.Matches(i)&&i.Started&&i.Menu==menu;if(!valid)Lifecycle.Retire(true);Lifecycle.Scope p=Lifecycle.Enter(-100664274);try{Original(100664274,menu);if(valid)Lifecycle.UiDone(i,menu);}catch{Lifecycle.Retire(true);throw;}finally{Lifecycle.Exit(p,null);}}
		internal static void Step1(savedGame_latest save){Info(save,true);}internal static void StepInfo(savedGame_latest save){Info(save,false);}
		/// <summary>
		/// Step1 requires the first step not yet done; StepInfo requires Step1 done and Info not
		/// yet set, which fixes their order. Both must run inside the late-update scope for the
		/// published save, with the published capture still current.
		/// </summary>
		static void Info(savedGame_latest save,bool first){LifecycleDiagnostic.Event(first?"step1-entry":"info-entry");Lifecycle.Scope r=Lifecycle.Executing;Lifecycle.Intent i=Lifecycle.Current;int t=first?100666959:100666960;bool valid=r!=null&&r.Token==100664147&&Lifecycle.Matches(i)&&i.Save==save&&i.PublishedCapture!=null&&i.PublishedCapture.Current()&&(first?!i.Step1:i.Step1&&!i.Info);if(!valid)Lifecycle.Retire(true);Lifecycle.Scope p=Lifecycle.Enter(-t);try{Original(t,null,save);if(valid)Lifecycle.InfoDone(i,save,first);}catch{Lifecycle.Retire(true);throw;}finally{Lifecycle.Exit(p,null);}}
		/// <summary>
		/// This replaces the stsfld, so it must perform the store itself before recording it on the
		/// intent.
		/// </summary>
		internal static void Publish(savedGame_latest save){Lifecycle.Intent i=Lifecycle.Current;globals.loadThis=save;Lifecycle.Published(i,save);}
		/// <summary>
		/// Only the first "cyberspin" request from the begin-load scope after a successful
		/// deserialize counts; any other request forces retirement. The level is loaded either way.
		/// </summary>
		internal static void SceneLoad(string name){LifecycleDiagnostic.Event("scene-request-entry");Lifecycle.Scope r=Lifecycle.Executing;Lifecycle.Intent i=Lifecycle.Current;if(r!=null&&r.Token==100666958&&Lifecycle.Matches(i)&&i.Deserialized&&!i.SceneRequested&&name=="cyberspin"){i.SceneRequested=true;Lifecycle.Retire(false);}else Lifecycle.Retire(true);Application.LoadLevel(name);}
		internal static void CatchMarker(){Lifecycle.Caught();}
		/// <summary>
		/// Exactly one matching call site is required, otherwise the exception aborts this patch.
		/// </summary>
		internal static IEnumerable<CodeInstruction> NewTransform(IEnumerable<CodeInstruction> source){return Replace(source,100664273,"StartNew",1);}    
		internal static IEnumerable<CodeInstruction> UiTransform(IEnumerable<CodeInstruction> source,MethodBase __originalMethod){IEnumerable<CodeInstruction> c=Replace(source,100664274,"StepUi",1);return Token(__originalMethod)==100664271?Replace(c,100664273,"StartLoad",1):c;}    
		/// <summary>
		/// The IL is returned unchanged.
		/// </summary>
		internal static IEnumerable<CodeInstruction> LoadButtonTransform(IEnumerable<CodeInstruction> source){return source;}
		internal static IEnumerable<CodeInstruction> LateTransform(IEnumerable<CodeInstruction> source){return Replace(Replace(source,100666959,"Step1",1),100666960,"StepInfo",1);}    
		/// <summary>
		/// Only call or callvirt instructions into the game assembly with this token are rewritten,
		/// as a static call. For an instance call the receiver already on the stack becomes the
		/// wrapper's first argument, as the menu does in StepUi. Copying the instruction keeps its
		/// labels and exception blocks.
		/// </summary>
		static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> source,int token,string name,int count){List<CodeInstruction> r=new List<CodeInstruction>();int c=0;foreach(CodeInstruction i in source){MethodBase m=i.operand as MethodBase;if(m!=null&&m.Module.Assembly==NativeContract.Game&&m.MetadataToken==token&&(i.opcode==OpCodes.Call||i.opcode==OpCodes.Callvirt)){CodeInstruction n=new CodeInstruction(i){opcode=OpCodes.Call,operand=typeof(LifecycleHooks).GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic)};r.Add(n);c++;}else r.Add(i);}if(c!=count)throw new InvalidOperationException("Exact native callsite differs "+name);return r;}    
		/// <summary>
		/// The value on the stack for stsfld becomes Publish's argument, and LoadLevel's string
		/// argument passes straight to SceneLoad. Exactly one of each must be found.
		/// </summary>
		internal static IEnumerable<CodeInstruction> PublishTransform(IEnumerable<CodeInstruction> source){List<CodeInstruction> result=new List<CodeInstruction>();int set=0,scene=0;foreach(CodeInstruction i in source){FieldInfo f=i.operand as FieldInfo;MethodInfo m=i.operand as MethodInfo;if(i.opcode==OpCodes.Stsfld&&f!=null&&f.DeclaringType==typeof(globals)&&f.Name=="loadThis"){result.Add(new CodeInstruction(i){opcode=OpCodes.Call,operand=typeof(LifecycleHooks).GetMethod("Publish",BindingFlags.Static|BindingFlags.NonPublic)});set++;}else if(i.opcode==OpCodes.Call&&m!=null&&m.DeclaringType==typeof(UnityEngine.Application)&&m.Name=="LoadLevel"){result.Add(new CodeInstruction(i){operand=typeof(LifecycleHooks).GetMethod("SceneLoad",BindingFlags.Static|BindingFlags.NonPublic)});scene++;}else result.Add(i);}if(set!=1||scene!=1)throw new InvalidOperationException("Load publication/scene callsite differs");return result;}
		/// <summary>
		/// A CatchMarker call is placed before the second BinaryFormatter.Deserialize call and
		/// before the first instruction of each catch block. Labels and block markers move onto the
		/// marker so that branches and the catch start land on it. Exactly one catch and two
		/// Deserialize calls are required.
		/// </summary>
		internal static IEnumerable<CodeInstruction> CatchTransform(IEnumerable<CodeInstruction> source){List<CodeInstruction> r=new List<CodeInstruction>();int c=0,d=0;foreach(CodeInstruction i in source){bool t=false;foreach(ExceptionBlock b in i.blocks)if(b.blockType==ExceptionBlockType.BeginCatchBlock)t=true;MethodBase m=i.operand as MethodBase;if(m!=null&&m.Name=="Deserialize"&&m.DeclaringType==typeof(System.Runtime.Serialization.Formatters.Binary.BinaryFormatter)){if(++d==2){var marker=new CodeInstruction(OpCodes.Call,typeof(LifecycleHooks).GetMethod("CatchMarker",BindingFlags.Static|BindingFlags.NonPublic));marker.labels.AddRange(i.labels);marker.blocks.AddRange(i.blocks);CodeInstruction original=new CodeInstruction(i);original.labels.Clear();original.blocks.Clear();r.Add(marker);r.Add(original);continue;}}if(t){var marker=new CodeInstruction(OpCodes.Call,typeof(LifecycleHooks).GetMethod("CatchMarker",BindingFlags.Static|BindingFlags.NonPublic));marker.labels.AddRange(i.labels);marker.blocks.AddRange(i.blocks);CodeInstruction original=new CodeInstruction(i);original.labels.Clear();original.blocks.Clear();r.Add(marker);r.Add(original);c++;}else r.Add(i);}if(c!=1||d!=2)throw new InvalidOperationException("Native caught-load-error/migration entry differs");return r;}
	}
	/// <summary>
	/// Bodies maps each hash-verified token to its method, and Id is the Harmony owner string used
	/// to recognise this plugin's own patches.
	/// </summary>
	internal static class NativeContract{internal static readonly Assembly Game=typeof(globals).Assembly;internal static bool Verified,Sealed;internal const string Id="lanrenix.spinnortality.singleplayer";internal static readonly Dictionary<int,MethodBase> Bodies=new Dictionary<int,MethodBase>();    
		/// <summary>
		/// Produces uppercase hexadecimal with no dashes, 64 characters for SHA-256.
		/// </summary>
		internal static string Hash(byte[] bytes){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","");}    
		/// <summary>
		/// Requires a 32-bit process on CLR major version 2 and matching hashes for the executable,
		/// the game assembly and Json.NET. The game assembly must sit under the executable's data
		/// folder. NativeSources rows are path|hash relative to the game assembly folder, and
		/// already-loaded assemblies of the same name must match too. NativeHashes rows carry a
		/// two-character-prefixed hex token and an IL hash. Verified is set last, so any throw
		/// leaves it false.
		/// </summary>
		internal static void Verify(){string exe=Process.GetCurrentProcess().MainModule.FileName;if(IntPtr.Size!=4||typeof(object).Assembly.GetName().Version.Major!=2||Path.GetFileName(exe)!="Spinnortality.exe"||Hash(File.ReadAllBytes(exe))!="F90D9E6B12F777F44F2B29BC90A8A0C894712D50349440CF6FF5CCBD9470D8FB"||Hash(File.ReadAllBytes(Game.Location))!="974E8F6E58CA43A3A0A2868063F9F51A9EC60F5A8EA74D5960FB4A5A54D2BF15"||Hash(File.ReadAllBytes(typeof(Newtonsoft.Json.JsonTextReader).Assembly.Location))!="0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2")throw new InvalidOperationException("Spinnortality x86/CLR2/build/Json identity differs.");if(!AtGameRoot(Game.Location,exe))throw new InvalidOperationException("Native assembly outside current executable data root");string root=Path.GetDirectoryName(Game.Location);foreach(string row in NativeSources.Rows){string[] parts=row.Split('|');if(Hash(File.ReadAllBytes(Path.Combine(root,parts[0])))!=parts[1])throw new InvalidOperationException("Native dependency changed "+parts[0]);}foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())foreach(string row in NativeSources.Rows){string[] parts=row.Split('|');if(a.GetName().Name==Path.GetFileNameWithoutExtension(parts[0])&&Hash(File.ReadAllBytes(a.Location))!=parts[1])throw new InvalidOperationException("Loaded dependency differs "+parts[0]);}foreach(string row in NativeHashes.Rows){string[] p=row.Split('|');MethodBase m=Game.ManifestModule.ResolveMethod(Convert.ToInt32(p[0].Substring(2),16));if(Hash(m.GetMethodBody().GetILAsByteArray())!=p[1])throw new InvalidOperationException("Native IL changed "+p[0]);Bodies.Add(m.MetadataToken,m);}OfficialLoaderPatches.BindOnce(Path.GetDirectoryName(exe));Verified=true;}    
		internal static MethodBase Method(int token){return Bodies[token];}    
		/// <summary>
		/// Compares full paths case-insensitively.
		/// </summary>
		internal static bool AtGameRoot(string assembly,string exe){return string.Equals(Path.GetFullPath(assembly),Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exe),"Spinnortality_Data/Managed/Assembly-CSharp.dll")),StringComparison.OrdinalIgnoreCase);}
		/// <summary>
		/// A snapshot of one Harmony patch entry whose arrays are cloned. Matches compares every
		/// field and uses Same for methods; Equal treats null as equal only to null.
		/// </summary>
		sealed class Seal{internal readonly string Kind,Owner;internal readonly int Index,Priority;internal readonly MethodInfo Method;internal readonly string[] Before,After;internal Seal(string kind,Patch p){Kind=kind;Owner=p.owner;Index=p.index;Priority=p.priority;Method=p.PatchMethod;Before=Copy(p.before);After=Copy(p.after);}static string[] Copy(string[] a){return a==null?null:(string[])a.Clone();}static bool Equal(string[] a,string[] b){if(a==null||b==null)return a==null&&b==null;if(a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;}internal bool Matches(Seal b){return Kind==b.Kind&&Owner==b.Owner&&Index==b.Index&&Priority==b.Priority&&Same(Method,b.Method)&&Equal(Before,b.Before)&&Equal(After,b.After);}}    
		/// <summary>
		/// The list for a target is replaced on each Patch call with all of this plugin's entries
		/// then present on it.
		/// </summary>
		static readonly Dictionary<MethodBase,List<Seal>> Installed=new Dictionary<MethodBase,List<Seal>>();
		/// <summary>
		/// A null Patches yields an empty list.
		/// </summary>
		static List<Seal> All(Patches p){List<Seal> result=new List<Seal>();if(p!=null){Add(result,"Prefix",p.Prefixes);Add(result,"Postfix",p.Postfixes);Add(result,"Transpiler",p.Transpilers);Add(result,"Finalizer",p.Finalizers);Add(result,"ILManipulator",p.ILManipulators);}return result;}
		static void Add(List<Seal> result,string kind,IEnumerable<Patch> patches){foreach(Patch p in patches)result.Add(new Seal(kind,p));}
		/// <summary>
		/// Intact is checked before patching, so any unexpected patch already present aborts.
		/// Afterwards only entries owned by Id whose method lives in this plugin's assembly are
		/// recorded.
		/// </summary>
		internal static void Patch(Harmony h,MethodBase target,string prefix=null,string postfix=null,string transpiler=null,string finalizer=null){if(!Intact())throw new InvalidOperationException("Foreign patch before installation. "+Mismatch+";installing="+Describe(target));Func<string,HarmonyMethod> p=delegate(string y){return y==null?null:new HarmonyMethod(typeof(LifecycleHooks),y,null);};h.Patch(target,p(prefix),p(postfix),p(transpiler),p(finalizer));List<Seal> mine=new List<Seal>();foreach(Seal s in All(Harmony.GetPatchInfo(target)))if(s.Owner==Id&&s.Method.Module.Assembly==typeof(Plugin).Assembly)mine.Add(s);Installed[target]=mine;}    
		/// <summary>
		/// Holds the reason from the last failing Intact and is reset to empty at the start of each
		/// check.
		/// </summary>
		internal static string Mismatch="";   
		/// <summary>
		/// Checks run in order: verification, the official loader patches, then whether every
		/// recorded own entry still exists. After that, every patch on a method in the game, this
		/// plugin, mscorlib, System.Core, System, Json.NET, firstpass or UnityEngine* assemblies
		/// must be either ours or allowed by OfficialLoaderPatches. Methods in other assemblies are
		/// not inspected.
		/// </summary>
		internal static bool Intact(){Mismatch="";if(!Verified)return Reject("unverified",null,null);if(!OfficialLoaderPatches.Intact()){Mismatch=Bounded(OfficialLoaderPatches.Mismatch);return false;}foreach(KeyValuePair<MethodBase,List<Seal>> pair in Installed){List<Seal> all=All(Harmony.GetPatchInfo(pair.Key));foreach(Seal s in pair.Value){bool found=false;foreach(Seal a in all)if(s.Matches(a))found=true;if(!found)return Reject("missing-own",pair.Key,s);}}foreach(MethodBase target in Harmony.GetAllPatchedMethods()){Assembly ownerAssembly=target.Module.Assembly;string n=ownerAssembly.GetName().Name;if(ownerAssembly==Game||ownerAssembly==typeof(Plugin).Assembly||ownerAssembly==typeof(object).Assembly||ownerAssembly==typeof(System.Linq.Enumerable).Assembly||ownerAssembly==typeof(System.Uri).Assembly||ownerAssembly==typeof(Newtonsoft.Json.JsonTextReader).Assembly||n=="Assembly-CSharp-firstpass"||n.StartsWith("UnityEngine",StringComparison.Ordinal))foreach(Seal p in All(Harmony.GetPatchInfo(target))){List<Seal> own;bool mine=false;if(Installed.TryGetValue(target,out own))foreach(Seal s in own)if(s.Matches(p))mine=true;if(!mine&&!OfficialLoaderPatches.Allowed(target,p.Kind,p.Owner,p.Index,p.Method,p.Priority,p.Before,p.After))return Reject("unexpected",target,p);}}return true;}
		/// <summary>
		/// Truncates to 192 characters.
		/// </summary>
		static string Bounded(string value){if(value==null)return "<null>";return value.Length>192?value.Substring(0,192):value;} 
		/// <summary>
		/// A metadata failure yields a placeholder naming the exception type instead of throwing.
		/// </summary>
		static string Describe(MethodBase method){if(method==null)return "<none>";try{return Bounded(method.DeclaringType==null?"<global>":method.DeclaringType.FullName)+"::"+Bounded(method.ToString())+" [assembly="+Bounded(method.Module.Assembly.FullName)+";mvid="+method.Module.ModuleVersionId+";token=0x"+method.MetadataToken.ToString("X8")+"]";}catch(Exception x){return "<metadata-unavailable:"+x.GetType().Name+">";}} 
		/// <summary>
		/// Records the mismatch details and returns false so callers can return it directly.
		/// </summary>
		static bool Reject(string kind,MethodBase target,Seal patch){Mismatch="kind="+kind+";target="+Describe(target)+(patch==null?"":";group="+Bounded(patch.Kind)+";owner="+Bounded(patch.Owner)+";index="+patch.Index+";priority="+patch.Priority+";patch="+Describe(patch.Method));return false;}    
		/// <summary>
		/// Matches by module, token and declaring type rather than by reference; null is never
		/// equal to anything.
		/// </summary>
		internal static bool Same(MethodBase a,MethodBase b){return a!=null&&b!=null&&a.Module==b.Module&&a.MetadataToken==b.MetadataToken&&a.DeclaringType==b.DeclaringType;}}}
