using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.Spinnortality{
	/// <summary>
	/// The loader's own runtime patches (BepInEx 5's preloader fixes), bound once from the verified
	/// loader files and recorded by target, kind, owner, index, callback, priority and ordering, so
	/// that NativeContract.Intact can tell them from foreign patches.
	/// </summary>
	internal static class OfficialLoaderPatches{
		/// <summary>
		/// Each row is a loader file under BepInEx/core and its SHA-256, split by a bar.
		/// </summary>
		internal static readonly string[] Rows=new string[]{"BepInEx.Preloader.dll|55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F","BepInEx.dll|8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70","0Harmony.dll|1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031"};
		sealed class Record{internal MethodBase Target;internal MethodInfo Callback;internal string Kind,Owner;internal int Index,Priority;internal string[] Before,After;}
		static readonly List<Record> records=new List<Record>();static bool bound;static FieldInfo unityInstance;static Harmony unityHarmony;static string unityOwner;
		const BindingFlags Flags=BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
		/// <summary>
		/// The assembly must be the one loaded file of that name at its place under BepInEx/core, and
		/// that file must match its pinned row; a file without a row is refused.
		/// </summary>
		static void VerifyAssembly(Assembly assembly,string name,string core){string file=Path.Combine(core,name+".dll");if(assembly==null||(object)assembly is AssemblyBuilder||assembly.GetName().Name!=name||!string.Equals(Path.GetFullPath(assembly.Location),Path.GetFullPath(file),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Official loaded assembly identity/path changed: "+name);string pinned=null;foreach(string row in Rows){string[] p=row.Split('|');if(p[0]==name+".dll")pinned=p[1];}if(pinned==null||!File.Exists(file)||NativeContract.Hash(File.ReadAllBytes(file))!=pinned)throw new InvalidOperationException("Official loader file identity changed: "+name+".dll");foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())if(a.GetName().Name==name&&(object)a!=(object)assembly)throw new InvalidOperationException("Duplicate official loader assembly: "+name);}
		/// <summary>
		/// Runs once; a second call throws. Bound is set last, so after a throw Allowed and Intact
		/// keep refusing. A fix whose patch is absent is recorded as nothing and not expected later.
		/// </summary>
		internal static void BindOnce(string root){if(bound)throw new InvalidOperationException("Official loader already bound.");string core=Path.Combine(root,"BepInEx","core");Assembly preloader=null;foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())if(a.GetName().Name=="BepInEx.Preloader"){if(preloader!=null)throw new InvalidOperationException("Duplicate preloader.");preloader=a;}
			VerifyAssembly(preloader,"BepInEx.Preloader",core);VerifyAssembly(typeof(BepInEx.Paths).Assembly,"BepInEx",core);VerifyAssembly(typeof(Harmony).Assembly,"0Harmony",core);
			Type unity=preloader.GetType("BepInEx.Preloader.RuntimeFixes.UnityPatches",true);unityInstance=unity.GetField("<HarmonyInstance>k__BackingField",Flags);if(unityInstance==null||unityInstance.FieldType!=typeof(Harmony))throw new InvalidOperationException("Official Unity loader owner binding changed.");
			unityHarmony=(Harmony)unityInstance.GetValue(null);unityOwner=unityHarmony==null?null:unityHarmony.Id;if(unityHarmony!=null){if(string.IsNullOrEmpty(unityOwner))throw new InvalidOperationException("Official Unity loader owner missing.");CaptureKnown(typeof(Assembly).GetProperty("Location").GetGetMethod(),Callback(unity,"GetLocation",typeof(void),typeof(string).MakeByRefType(),typeof(Assembly)),unityOwner,"Postfix");CaptureKnown(typeof(Assembly).GetProperty("CodeBase").GetGetMethod(),Callback(unity,"GetCodeBase",typeof(void),typeof(string).MakeByRefType(),typeof(Assembly)),unityOwner,"Postfix");}
			MethodInfo interop=Callback(preloader.GetType("BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix",true),"OnAssemblyLoad",typeof(bool),typeof(Assembly).MakeByRefType(),typeof(string));CaptureKnown(typeof(Assembly).GetMethod("LoadFile",new[]{typeof(string)}),interop,"org.bepinex.fixes.harmonyinterop","Prefix");CaptureKnown(typeof(Assembly).GetMethod("LoadFrom",new[]{typeof(string)}),interop,"org.bepinex.fixes.harmonyinterop","Prefix");
			MethodInfo trace=typeof(System.Diagnostics.Trace).GetMethod("DoTrace",Flags,null,new[]{typeof(string),typeof(Assembly),typeof(string)},null);if(trace!=null)CaptureKnown(trace,Callback(preloader.GetType("BepInEx.Preloader.RuntimeFixes.TraceFix",true),"DoTraceReplacement",typeof(bool),typeof(string),typeof(Assembly),typeof(string)),"com.bepis.bepinex.tracefix","Prefix");
			bound=true;}
		static MethodInfo Callback(Type type,string name,Type result,params Type[] parameters){MethodInfo m=type.GetMethod(name,Flags,null,parameters,null);if(m==null||m.ReturnType!=result)throw new InvalidOperationException("Official callback signature changed: "+name);return m;}
		/// <summary>
		/// The kinds are NativeContract's names for Harmony's groups, in its order.
		/// </summary>
		static IEnumerable<KeyValuePair<string,Patch>> All(MethodBase target){Patches p=Harmony.GetPatchInfo(target);if(p==null)yield break;string[] kinds={"Prefix","Postfix","Transpiler","Finalizer","ILManipulator"};IEnumerable<Patch>[] groups={p.Prefixes,p.Postfixes,p.Transpilers,p.Finalizers,p.ILManipulators};for(int g=0;g<kinds.Length;g++)foreach(Patch patch in groups[g])yield return new KeyValuePair<string,Patch>(kinds[g],patch);}
		static void CaptureKnown(MethodBase target,MethodInfo callback,string owner,string kind){if(target==null||callback==null||string.IsNullOrEmpty(owner))throw new InvalidOperationException("Incomplete official patch identity.");foreach(KeyValuePair<string,Patch> p in All(target))if(p.Key==kind&&p.Value.owner==owner&&p.Value.PatchMethod==callback)records.Add(new Record{Target=target,Callback=callback,Kind=kind,Owner=owner,Index=p.Value.index,Priority=p.Value.priority,Before=Copy(p.Value.before),After=Copy(p.Value.after)});}
		static string[] Copy(string[] a){return a==null?null:(string[])a.Clone();}
		static bool Equal(string[] a,string[] b){if(a==null||b==null)return a==null&&b==null;if(a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;}
		static bool Matches(Record r,MethodBase target,string kind,string owner,int index,MethodInfo method,int priority,string[] before,string[] after){return target==r.Target&&kind==r.Kind&&owner==r.Owner&&index==r.Index&&method==r.Callback&&priority==r.Priority&&Equal(before,r.Before)&&Equal(after,r.After);}
		/// <summary>
		/// Everything is refused before a bind has completed.
		/// </summary>
		internal static bool Allowed(MethodBase target,string kind,string owner,int index,MethodInfo method,int priority,string[] before,string[] after){if(!bound)return false;foreach(Record r in records)if(Matches(r,target,kind,owner,index,method,priority,before,after))return true;return false;}
		internal static string Mismatch="";
		/// <summary>
		/// Resets Mismatch and fills it with the first reason: unbound, a replaced Unity fix instance or
		/// owner, or a recorded patch no longer present as recorded.
		/// </summary>
		internal static bool Intact(){Mismatch="";if(!bound){Mismatch="kind=unbound-official-loader";return false;}if(unityInstance.GetValue(null)!=(object)unityHarmony||unityHarmony!=null&&unityHarmony.Id!=unityOwner){Mismatch="kind=official-loader-owner-changed";return false;}foreach(Record r in records){bool found=false;foreach(KeyValuePair<string,Patch> p in All(r.Target))if(Matches(r,r.Target,p.Key,p.Value.owner,p.Value.index,p.Value.PatchMethod,p.Value.priority,p.Value.before,p.Value.after))found=true;if(!found){Mismatch="kind=missing-official;target="+r.Target+";owner="+r.Owner+";patch="+r.Callback;return false;}}return true;}
	}
}
