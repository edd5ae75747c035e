/*
 * Checks at startup that the running game, its managed libraries, the plugin loader and this
 * plugin match fixed SHA-256 hashes and locations. It then builds a surface: a list of methods
 * whose Harmony patch state is checked. Verify clears all state and runs VerifyCore. VerifyCore
 * finds the game assembly, checks the file rows, binds the loader postfix and hashes the IL of
 * listed method bodies. It then walks the IL of those bodies and of every plugin method to pull in
 * callees. Clean compares a method's patches with its Allowed entry or with the single loader
 * postfix, and Intact repeats that for the whole surface after a successful Verify.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
namespace GarvaRel.DealersLife
{
	internal static class NativeContract
	{
		/// <summary>
		/// Id is the Harmony owner id a patch must carry for Own to accept it. Verified becomes
		/// true only at the end of VerifyCore.
		/// </summary>
		internal const string Id = "lanrenix.dealerslife.infinite"; internal static bool Verified;
		/// <summary>
		/// Captured by BindLoader and read by LoaderMatches to recognise the loader's single
		/// postfix on the Assembly.Location getter.
		/// </summary>
		static MethodInfo loaderTarget, loaderPostfix; static FieldInfo loaderInstance; static Harmony loaderHarmony; static string loaderOwner;
		internal static Assembly Game; internal static readonly List<MethodBase> Surface = new List<MethodBase>();
		/// <summary>
		/// Slots 0 to 3 hold the allowed prefix, postfix, transpiler and finalizer, and a null slot
		/// allows none of that kind. The code here only reads and clears this map.
		/// </summary>
		internal static readonly Dictionary<MethodBase, MethodInfo[]> Allowed = new Dictionary<MethodBase, MethodInfo[]>();
		/// <summary>
		/// The two special tokens are looked up by name on the base type of
		/// GameStatSerializableDictionary; every other token is resolved in the game's manifest
		/// module, so Game must already be set.
		/// </summary>
		internal static MethodBase Method(int token) { if (token == 0x060005F9 || token == 0x060005FA) return Game.GetType("GameStatSerializableDictionary", true).BaseType.GetMethod(token == 0x060005F9 ? "OnBeforeSerialize" : "OnAfterDeserialize"); return Game.ManifestModule.ResolveMethod(token); }
		internal static void AddTarget(MethodBase method) { Add(method); }
		/// <summary>
		/// Produces uppercase hex with no dashes, the same format as the hash column of the rows.
		/// </summary>
		internal static string Hash(byte[] b) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", ""); }
		/// <summary>
		/// On any failure the state is reset before rethrowing, so Verified stays false and Surface
		/// is left empty.
		/// </summary>
		internal static void Verify() { Reset(); try { VerifyCore(); } catch { Reset(); throw; } }

		static void Reset() { Verified = false; Game = null; Lifecycle.SteamType = null; Surface.Clear(); Allowed.Clear(); ClearLoader(); }
		static void VerifyCore()
		{
			if (IntPtr.Size != 8 || typeof(object).Assembly.GetName().Version.Major != 4) throw new InvalidOperationException("Bound CLR4/x64 required.");
			// Exactly one Assembly-CSharp may be loaded; a second one is rejected rather than
			// silently chosen.
			foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies()) if (candidate.GetName().Name == "Assembly-CSharp") { if (Game != null) throw new InvalidOperationException("Duplicate game assembly."); Game = candidate; }
			if (Game == null) throw new InvalidOperationException("Native game metadata absent.");
			// Goes two folders up from the folder holding the game assembly to reach the install
			// root that every row path is relative to.
			string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Game.Location), "../..")); Bootstrap.Verify(root);
			// Each row is "relative path|hash". For DLL rows, any loaded assembly with the same
			// simple name must also come from that exact path, compared case-insensitively.
			foreach (string row in NativeFiles.Rows)
			{
				string[] f = row.Split('|'); string path = Path.Combine(root, f[0]);
				if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != f[1]) throw new InvalidOperationException("Native file identity changed: " + f[0]);
				if (Path.GetExtension(path) == ".dll") foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) if (loaded.GetName().Name == Path.GetFileNameWithoutExtension(path) && !string.Equals(Path.GetFullPath(loaded.Location), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Foreign loaded native library.");
			}
			// Uses the already loaded runtime assembly if there is one (the last match wins);
			// otherwise it loads it from beside the game assembly so Lifecycle gets its type.
			Assembly commons = null; foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies()) if (candidate.GetName().Name == "AbyteCommons.Runtime") commons = candidate; if (commons == null) commons = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Game.Location), "AbyteCommons.Runtime.dll"));
			Lifecycle.SteamType = commons.GetType("Abyte.Commons.GameServices.SteamGameServices", true);
			// Every row here gets the loaded-assembly location check, whatever the file's
			// extension.
			foreach (string row in NativeLibraries.Rows)
			{
				string[] f = row.Split('|'); string path = Path.Combine(root, f[0]); if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != f[1]) throw new InvalidOperationException("Startup library changed.");
				foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) if (loaded.GetName().Name == Path.GetFileNameWithoutExtension(path) && !string.Equals(Path.GetFullPath(loaded.Location), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Foreign loaded library.");
			}
			if (!string.Equals(Path.GetFullPath(typeof(Plugin).Assembly.Location), Path.GetFullPath(Path.Combine(root, "BepInEx/plugins/Lanrenix/GarvaRel.DealersLife.dll")), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Foreign plugin location.");
			// Must run before the Clean calls below, because LoaderMatches reads the fields this
			// sets.
			BindLoader(root);
			// Rows are "assembly file name|hex metadata token|IL hash". The assembly is matched by
			// simple name plus ".dll" and must be unique, and the method's IL bytes must hash to
			// the third field.
			foreach (string row in NativeHashes.Rows)
			{
				string[] f = row.Split('|'); Assembly assembly = null; foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies()) if (candidate.GetName().Name + ".dll" == f[0]) { if (assembly != null) throw new InvalidOperationException("Duplicate body assembly."); assembly = candidate; }
				if (assembly == null) throw new InvalidOperationException("Required native assembly absent.");
				MethodBase method = assembly.ManifestModule.ResolveMethod(Convert.ToInt32(f[1], 16)); var body = method.GetMethodBody(); if (body == null || Hash(body.GetILAsByteArray()) != f[2]) throw new InvalidOperationException("Original body changed.");
				Add(method); BindCalls(method);
			}
			// Adds every declared method and constructor of the plugin assembly, and walks only
			// those that have a body.
			foreach (Type holder in typeof(Plugin).Assembly.GetTypes())
			{
				foreach (MethodInfo method in holder.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) { Add(method); if (method.GetMethodBody()!=null) BindCalls(method); }
				foreach (var ctor in holder.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) { Add(ctor); if (ctor.GetMethodBody()!=null) BindCalls(ctor); }
			}
			// Indexing instead of foreach lets Surface grow while it is being walked, so newly
			// added callees are walked too until no new ones appear. Virtual JsonReader or
			// JsonWriter methods also add the JsonTextReader or JsonTextWriter method with the
			// same name and parameter types.
			for (int i = 0; i < Surface.Count; i++) { var method = Surface[i]; if (method.DeclaringType.Assembly == typeof(JObject).Assembly) { var native = method as MethodInfo; if (native != null && native.IsVirtual) { string name = method.DeclaringType.FullName == "Newtonsoft.Json.JsonReader" ? "Newtonsoft.Json.JsonTextReader" : method.DeclaringType.FullName == "Newtonsoft.Json.JsonWriter" ? "Newtonsoft.Json.JsonTextWriter" : null; if (name != null) { Type concrete = method.DeclaringType.Assembly.GetType(name, true); Type[] types = Array.ConvertAll(method.GetParameters(), p => p.ParameterType); Add(concrete.GetMethod(method.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null)); } } if (method.GetMethodBody()!=null) BindCalls(method); } }
			// Verified is set only after every surface method passes Clean.
			foreach (MethodBase method in Surface) if (!Clean(method)) throw new InvalidOperationException("Foreign helper/native patch."); Verified = true;
		}
		/// <summary>
		/// Ignores null, which covers types with no static constructor, and ignores duplicates, so
		/// each method is checked once.
		/// </summary>
		static void Add(MethodBase m) { if (m != null && !Surface.Contains(m)) Surface.Add(m); }
		/// <summary>
		/// Decodes IL one instruction at a time. For each method operand it adds the callee and its
		/// type initializer. If the callee is a generic method, any type argument from the game
		/// assembly also adds its type initializer and instance constructors.
		/// </summary>
		static void BindCalls(MethodBase method)
		{
			// Maps each OpCode's 16-bit Value to the opcode, so a one-byte or a 0xFE-prefixed code
			// can be looked up.
			var opcodes = new Dictionary<short, OpCode>(); foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) { var code = (OpCode)field.GetValue(null); opcodes[code.Value] = code; }
			byte[] il = method.GetMethodBody().GetILAsByteArray(); int offset = 0;
			while (offset < il.Length)
			{
				// A two-byte opcode such as 0xFE 0x01 becomes the short 0xFE01, which matches that
				// opcode's Value.
				short value = il[offset++]; if (value == 0xFE) value = (short)(0xFE00 | il[offset++]);
				OpCode code = opcodes[value];
				// Passes the generic arguments of the declaring type and method as context, so
				// tokens that refer to generic parameters resolve to the real types.
				if (code.OperandType == OperandType.InlineMethod) { var methodInfo = method as MethodInfo; var closure = method.Module.ResolveMethod(BitConverter.ToInt32(il, offset), method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null, methodInfo != null && methodInfo.IsGenericMethod ? methodInfo.GetGenericArguments() : null); Add(closure); Add(closure.DeclaringType.TypeInitializer); var cm = closure as MethodInfo; if (cm != null && cm.IsGenericMethod) foreach (Type arg in cm.GetGenericArguments()) if (arg.Assembly == Game) { Add(arg.TypeInitializer); foreach (var ctor in arg.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) Add(ctor); } }
				// Skips the operand: 1 byte for short forms, 2 for InlineVar, 8 for 64-bit
				// integers and doubles, and 4 for the rest. A switch reads a 4-byte count, so 3
				// targets skip 4 + 12 = 16 bytes.
				switch (code.OperandType) { case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: offset += 1; break; case OperandType.InlineVar: offset += 2; break; case OperandType.InlineI8: case OperandType.InlineR: offset += 8; break; case OperandType.InlineSwitch: int n = BitConverter.ToInt32(il, offset); offset += 4 + 4 * n; break; case OperandType.InlineNone: break; default: offset += 4; break; }
			}
		}
		/// <summary>
		/// A method with no Allowed key gets own as null; it passes only if it has no patch kinds
		/// at all or carries just the loader postfix.
		/// </summary>
		internal static bool Clean(MethodBase m) { MethodInfo[] own; Allowed.TryGetValue(m, out own); var p = Harmony.GetPatchInfo(m); return SurfaceMatches(p, own) || LoaderMatches(m, p, own); }
		static void ClearLoader()
		{
			Verified = false;
			loaderTarget = null;
			loaderPostfix = null;
			loaderInstance = null;
			loaderHarmony = null;
			loaderOwner = null;
		}
		static void BindLoader(string root)
		{
			// Exactly one BepInEx.Preloader must be loaded.
			ClearLoader(); Assembly preloader = null; foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies()) if (candidate.GetName().Name == "BepInEx.Preloader") { if (preloader != null) throw new InvalidOperationException("Duplicate loaded preloader."); preloader = candidate; }
			string path = Path.GetFullPath(Path.Combine(root, "BepInEx/core/BepInEx.Preloader.dll"));
			// The preloader must not be a dynamic assembly and must match the expected path,
			// version, module id and file hash.
			if (preloader == null || preloader is AssemblyBuilder || !string.Equals(Path.GetFullPath(preloader.Location), path, StringComparison.OrdinalIgnoreCase) || preloader.GetName().Version != new Version(5,4,23,5) || preloader.ManifestModule.ModuleVersionId != new Guid("79f09773-f5a2-4b6e-9759-c0f39217b691") || Hash(File.ReadAllBytes(path)) != "55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F") throw new InvalidOperationException("Loaded preloader identity changed.");
			Type type = preloader.GetType("BepInEx.Preloader.RuntimeFixes.UnityPatches", true);
			MethodInfo postfix = type.GetMethod("GetLocation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly, null, new[] { typeof(string).MakeByRefType(), typeof(Assembly) }, null);
			// This is the compiler backing field of the static HarmonyInstance property, read
			// directly because the check needs the stored instance itself.
			FieldInfo instance = type.GetField("<HarmonyInstance>k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
			if (postfix == null || postfix.ReturnType != typeof(void) || instance == null || instance.FieldType != typeof(Harmony)) throw new InvalidOperationException("Loader Location binding changed.");
			Harmony owner = (Harmony)instance.GetValue(null);
			// The owner id is stored now, so a later change to the instance or to its Id makes
			// LoaderMatches fail.
			loaderTarget = typeof(Assembly).GetProperty("Location").GetGetMethod(); loaderPostfix = postfix; loaderInstance = instance; loaderHarmony = owner; loaderOwner = owner == null ? null : owner.Id;
		}
		/// <summary>
		/// Accepts only exactly one postfix, which must be the loader's GetLocation owned by the
		/// captured id, with no other patch kinds, while the field still holds the same Harmony
		/// instance.
		/// </summary>
		static bool LoaderMatches(MethodBase target, Patches p, MethodInfo[] own) { return own == null && target == loaderTarget && loaderHarmony != null && !string.IsNullOrEmpty(loaderOwner) && loaderInstance.GetValue(null) == loaderHarmony && loaderHarmony.Id == loaderOwner && p != null && p.Prefixes.Count == 0 && p.Postfixes.Count == 1 && p.Transpilers.Count == 0 && p.Finalizers.Count == 0 && p.ILManipulators.Count == 0 && p.Postfixes[0].PatchMethod == loaderPostfix && p.Postfixes[0].owner == loaderOwner; }
		internal static bool SurfaceMatches(Patches p, MethodInfo[] a)
		{
			// A method with no patches passes only if it has no Allowed entry.
			if (p == null) return a == null;
			if (p.ILManipulators.Count != 0) return false;
			// With an entry, each kind must appear once where its slot is set and not at all where
			// it is null. For example, {prefix, null, null, null} needs one prefix and nothing
			// else.
			if (a != null && (p.Prefixes.Count != (a[0]==null?0:1) || p.Postfixes.Count != (a[1]==null?0:1) || p.Transpilers.Count != (a[2]==null?0:1) || p.Finalizers.Count != (a[3]==null?0:1))) return false;
			foreach (Patch q in p.Prefixes) if (!Own(q,a,0)) return false; foreach (Patch q in p.Postfixes) if (!Own(q,a,1)) return false; foreach (Patch q in p.Transpilers) if (!Own(q,a,2)) return false; foreach (Patch q in p.Finalizers) if (!Own(q,a,3)) return false; return true;
		}
		/// <summary>
		/// Fails whenever a is null, so any patch on a method with no entry is rejected here.
		/// </summary>
		static bool Own(Patch p, MethodInfo[] a, int kind) { return p.owner == Id && a != null && a[kind] != null && p.PatchMethod == a[kind]; }
		/// <summary>
		/// Rechecks the current patch state of every surface method; it returns false until Verify
		/// has succeeded.
		/// </summary>
		internal static bool Intact() { if (!Verified) return false; foreach (MethodBase m in Surface) if (!Clean(m)) return false; return true; }
	}
}
