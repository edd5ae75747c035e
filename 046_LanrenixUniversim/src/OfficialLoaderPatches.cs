/*
 * Records the exact Harmony patches that the BepInEx preloader places on Assembly.Location,
 * Assembly.CodeBase, Assembly.LoadFile, Assembly.LoadFrom and, when the runtime has it,
 * Trace.DoTrace, so that these expected patches can be told apart from any others. BindOnce first
 * requires that the preloader, BepInEx and Harmony assemblies are each loaded once, from
 * BepInEx/core, with file hashes equal to fixed values. It then resolves each expected callback by
 * exact signature and captures the matching live patches into a shared record list. Allowed asks
 * whether one observed patch is among those records, and Intact re-reads the live patch info to
 * confirm each record is still present, leaving a reason in Mismatch when it is not.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Lanrenix.Universim {
	// Bound the three documented BepInEx 5.4.23.5 runtime patches by MethodBase plus
	// Harmony owner/priority/sequence rather than generic patch presence.
	internal static class OfficialLoaderPatches {
		/// <summary>
		/// One captured patch: the patched method, the patch method, the Harmony owner id, the
		/// patch kind as numbered by All (0 prefix, 1 postfix, 2 transpiler, 3 finalizer, 4 IL
		/// manipulator) and Harmony's index for that patch.
		/// </summary>
		internal sealed class Record { internal MethodBase Target; internal MethodInfo Callback; internal string Owner; internal int Group,Index; }
		/// <summary>
		/// Filled only by CaptureKnown and never cleared; a second BindOnce is refused rather than
		/// appending duplicate records.
		/// </summary>
		static readonly List<Record> records = new List<Record>();
		/// <summary>
		/// Set only as the last step of BindOnce, so a throw part-way leaves Allowed and Intact
		/// failing, although records captured before the throw stay in the list.
		/// </summary>
		static bool bound;
		/// <summary>
		/// The Unity patch class's static Harmony backing field, its value at bind time and that
		/// instance's Id; Intact compares the live field against these three.
		/// </summary>
		static FieldInfo unityInstance;
		static Harmony unityHarmony;
		static string unityOwner;
		const BindingFlags Flags = BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly;
		/// <summary>
		/// The expected text must equal NativeContract.Hash of the whole file exactly under ordinal
		/// string comparison; a missing file throws the same error as a changed one.
		/// </summary>
		internal static void VerifyFile(string file,string expected){ if(!File.Exists(file)||NativeContract.Hash(File.ReadAllBytes(file))!=expected) throw new InvalidOperationException("Official loader file identity changed: "+Path.GetFileName(file)); }
		/// <summary>
		/// Rejects a null or dynamically emitted assembly, a wrong simple name, or a location other
		/// than the expected file (full paths compared ignoring case). It then checks the file hash
		/// and finally requires that no other loaded assembly shares the simple name.
		/// </summary>
		static void VerifyAssembly(Assembly assembly,string name,string file,string hash){ if(assembly==null||(object)assembly is AssemblyBuilder||assembly.GetName().Name!=name||!string.Equals(Path.GetFullPath(assembly.Location),Path.GetFullPath(file),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Official loaded assembly identity/path changed: "+name); VerifyFile(file,hash); foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if(a.GetName().Name==name&&(object)a!=(object)assembly) throw new InvalidOperationException("Duplicate official loader assembly: "+name); }
		/// <summary>
		/// Takes the game directory that holds BepInEx/core. Each failed check throws
		/// InvalidOperationException and leaves bound false; a second call throws even if the first
		/// succeeded.
		/// </summary>
		internal static void BindOnce(string root) {
			if(bound) throw new InvalidOperationException("Official loader already bound.");
			string core=Path.Combine(root,"BepInEx","core");
			Assembly preloader=null,bepInEx=typeof(BepInEx.Paths).Assembly,harmony=typeof(Harmony).Assembly;
			// The preloader is found by scanning loaded assemblies instead of by a type reference;
			// if none is loaded, preloader stays null and VerifyAssembly rejects it.
			foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if(a.GetName().Name=="BepInEx.Preloader"){ if(preloader!=null) throw new InvalidOperationException("Duplicate preloader."); preloader=a; }
			VerifyAssembly(preloader,"BepInEx.Preloader",Path.Combine(core,"BepInEx.Preloader.dll"),"55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F");
			VerifyAssembly(bepInEx,"BepInEx",Path.Combine(core,"BepInEx.dll"),"8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70");
			VerifyAssembly(harmony,"0Harmony",Path.Combine(core,"0Harmony.dll"),"1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031");
			// Beyond the file hash, the assembly version and the manifest module's version id must
			// both equal fixed values.
			if(preloader.GetName().Version!=new Version(5,4,23,5)||preloader.ManifestModule.ModuleVersionId!=new Guid("79f09773-f5a2-4b6e-9759-c0f39217b691")) throw new InvalidOperationException("Official preloader metadata changed.");
			Type unity=preloader.GetType("BepInEx.Preloader.RuntimeFixes.UnityPatches",true);
			// The compiler-generated backing field of the static HarmonyInstance auto-property is
			// read directly; it must exist and be typed Harmony.
			unityInstance=unity.GetField("<HarmonyInstance>k__BackingField",Flags|BindingFlags.Public|BindingFlags.NonPublic); if(unityInstance==null||unityInstance.FieldType!=typeof(Harmony)) throw new InvalidOperationException("Official Unity loader owner binding changed.");
			// A null instance yields no Location or CodeBase records. A non-null one must carry a
			// non-empty Id, which becomes the owner of both callbacks, expected as postfixes
			// (group 1).
			unityHarmony=(Harmony)unityInstance.GetValue(null); unityOwner=unityHarmony==null?null:unityHarmony.Id; if(unityHarmony!=null){ if(string.IsNullOrEmpty(unityOwner)) throw new InvalidOperationException("Official Unity loader owner missing."); CaptureKnown(typeof(Assembly).GetProperty("Location").GetGetMethod(),Callback(unity,"GetLocation",typeof(void),typeof(string).MakeByRefType(),typeof(Assembly)),unityOwner,1); CaptureKnown(typeof(Assembly).GetProperty("CodeBase").GetGetMethod(),Callback(unity,"GetCodeBase",typeof(void),typeof(string).MakeByRefType(),typeof(Assembly)),unityOwner,1); }
			// One bool-returning load callback is expected as a prefix (group 0) on both
			// LoadFile(string) and LoadFrom(string) under a fixed owner id.
			MethodInfo interopCallback=Callback(preloader.GetType("BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix",true),"OnAssemblyLoad",typeof(bool),typeof(Assembly).MakeByRefType(),typeof(string)); CaptureKnown(typeof(Assembly).GetMethod("LoadFile",new[]{typeof(string)}),interopCallback,"org.bepinex.fixes.harmonyinterop",0); CaptureKnown(typeof(Assembly).GetMethod("LoadFrom",new[]{typeof(string)}),interopCallback,"org.bepinex.fixes.harmonyinterop",0);
			// DoTrace is looked up as a non-public static method and recorded only if found; when
			// absent, no trace record exists and Intact does not require one.
			Type trace=preloader.GetType("BepInEx.Preloader.RuntimeFixes.TraceFix",true); MethodInfo original=typeof(System.Diagnostics.Trace).GetMethod("DoTrace",Flags|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(string),typeof(Assembly),typeof(string)},null); if(original!=null) CaptureKnown(original,Callback(trace,"DoTraceReplacement",typeof(bool),typeof(string),typeof(Assembly),typeof(string)),"com.bepis.bepinex.tracefix",0);
			bound=true;
		}
		/// <summary>
		/// Finds a declared static method by exact parameter types and requires the given return
		/// type, so a changed signature throws instead of binding another overload.
		/// </summary>
		static MethodInfo Callback(Type type,string name,Type result,params Type[] parameters) { MethodInfo m=type.GetMethod(name,Flags,null,parameters,null); if(m==null||m.ReturnType!=result) throw new InvalidOperationException("Official callback signature changed: "+name); return m; }
		/// <summary>
		/// Flattens Harmony's patch info into (patch, group) pairs, numbering the five lists 0 to 4
		/// in the order shown; a method with no patch info yields nothing.
		/// </summary>
		static IEnumerable<Tuple<Patch,int>> All(MethodBase target) { Patches p=Harmony.GetPatchInfo(target); if(p==null) yield break; int group=0; foreach(ReadOnlyCollection<Patch> patches in new[]{p.Prefixes,p.Postfixes,p.Transpilers,p.Finalizers,p.ILManipulators}) { foreach(Patch patch in patches) yield return Tuple.Create(patch,group); group++; } }
		/// <summary>
		/// Adds one record per live patch on target whose group, owner and callback all match,
		/// keeping its Harmony index. If none match, nothing is added and nothing throws. Example:
		/// LoadFile carrying the load callback as its only prefix yields one record with Group 0.
		/// </summary>
		internal static void CaptureKnown(MethodBase target,MethodInfo callback,string owner,int group) { if(target==null||callback==null||string.IsNullOrEmpty(owner)) throw new InvalidOperationException("Incomplete official patch identity."); foreach(Tuple<Patch,int> patch in All(target)) if(patch.Item2==group&&patch.Item1.owner==owner&&patch.Item1.PatchMethod==callback) records.Add(new Record{Target=target,Callback=callback,Owner=owner,Group=group,Index=patch.Item1.index}); }
		/// <summary>
		/// Identity includes the Harmony index, so the same callback re-applied under a new index
		/// no longer matches.
		/// </summary>
		static bool Matches(Record r,MethodBase target,Tuple<Patch,int> patch) { return target==r.Target&&patch.Item2==r.Group&&patch.Item1.owner==r.Owner&&patch.Item1.index==r.Index&&patch.Item1.PatchMethod==r.Callback; }
		internal static bool Allowed(MethodBase target,Tuple<Patch,int> patch) { if(!bound) return false; foreach(Record r in records) if(Matches(r,target,patch)) return true; return false; }
		/// <summary>
		/// Reset by each Intact call; empty after a pass, otherwise a kind= text naming the first
		/// failure found.
		/// </summary>
		internal static string Mismatch="";
		/// <summary>
		/// Checks in order: bound, then that the Unity field still holds the same Harmony object
		/// with the same Id, then each record's presence in its target's live patches. Returns at
		/// the first failure. Extra patches beyond the records are not reported here.
		/// </summary>
		internal static bool Intact() { Mismatch=""; if(!bound) { Mismatch="kind=unbound-official-loader"; return false; } if(unityInstance!=null&&(unityInstance.GetValue(null)!=(object)unityHarmony||(unityHarmony!=null&&unityHarmony.Id!=unityOwner))) { Mismatch="kind=official-loader-owner-changed"; return false; } foreach(Record r in records) { bool found=false; foreach(Tuple<Patch,int> patch in All(r.Target)) if(Matches(r,r.Target,patch)) found=true; if(!found) { Mismatch="kind=missing-official;target="+r.Target+";owner="+r.Owner+";patch="+r.Callback; return false; } } return true; }
	}
}
