/*
 * Checks that the running game, its native files, startup libraries, plugin location and recorded
 * method bodies match stored SHA-256 hashes. It then builds a surface of methods reachable through
 * call instructions from those bodies and from the plugin's own types, and requires every surface
 * method to carry only the Harmony patches listed for it in Allowed, or the one loader postfix on
 * Assembly.Location. Verify runs the full check and leaves Verified true only on success. Intact
 * later rechecks the patches on the stored surface without rehashing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GarvaRel.TechSupport {
    internal static class NativeContract {
        internal const string Id = "lanrenix.techsupport.campaign";
        internal static bool Verified;
        /// <summary>
        /// Ordered and free of duplicates because Add checks Contains first, so each add costs a
        /// linear scan.
        /// </summary>
        internal static readonly List<MethodBase> Surface = new List<MethodBase>();
        /// <summary>
        /// Each array is read by slot: 0 prefix, 1 postfix, 2 transpiler, 3 finalizer; a null slot
        /// means no patch of that kind is allowed.
        /// </summary>
        internal static readonly Dictionary<MethodBase, MethodInfo[]> Allowed = new Dictionary<MethodBase, MethodInfo[]>();
        internal static Assembly Game => typeof(GameController).Assembly;
        internal static MethodBase Method(int token) => Game.ManifestModule.ResolveMethod(token);
        /// <summary>
        /// Produces uppercase hex with the dashes removed, so stored hashes must be uppercase for
        /// the string comparisons to succeed.
        /// </summary>
        internal static string Hash(byte[] b) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", ""); }
        /// <summary>
        /// Resets both before and after a failure, so a half-built surface never outlives the
        /// exception, which is rethrown to the caller.
        /// </summary>
        internal static void Verify() { Reset(); try { VerifyCore(); } catch { Reset(); throw; } }
        private static void Reset() { Verified = false; Surface.Clear(); Allowed.Clear(); ClearLoader(); }
        private static MethodInfo loaderTarget, loaderPostfix; private static FieldInfo loaderInstance;
        private static HarmonyLib.Harmony loaderHarmony; private static string loaderOwner;
        private static void VerifyCore() {
            // Requires a 64-bit process and a core library whose major version is 2.
            if (IntPtr.Size != 8 || typeof(object).Assembly.GetName().Version.Major != 2) throw new InvalidOperationException("Bound CLR2/x64 required.");
            // The root folder sits two levels above the game assembly's folder.
            var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Game.Location), "../..")); Bootstrap.Verify(root);
            // Each row is "relative path|hash"; a missing file fails the same way as a changed
            // one.
            foreach (var r in NativeFiles.Rows) { var row = r.Split('|'); var f = Path.Combine(root, row[0]); if (!File.Exists(f) || Hash(File.ReadAllBytes(f)) != row[1]) throw new InvalidOperationException("Native file identity changed: " + row[0]); }
            // Also rejects any loaded assembly that shares the library's simple name but was
            // loaded from another path, compared case-insensitively.
            foreach (var r in NativeLibraries.Rows) { var row = r.Split('|'); var f = Path.Combine(root, row[0]); if (!File.Exists(f) || Hash(File.ReadAllBytes(f)) != row[1]) throw new InvalidOperationException("Startup library changed."); foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) if (a.GetName().Name == Path.GetFileNameWithoutExtension(f) && !string.Equals(Path.GetFullPath(a.Location), Path.GetFullPath(f), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Foreign loaded library."); }
            if (!string.Equals(Path.GetFullPath(typeof(Plugin).Assembly.Location), Path.GetFullPath(Path.Combine(root, "BepInEx/plugins/Lanrenix/GarvaRel.TechSupport.dll")), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Foreign plugin location.");
            // Must run before the hash loop, which passes loaderPostfix's assembly to
            // UnityStartupLeaf.Resolve.
            BindLoader(root);
            foreach (var r in NativeHashes.Rows) {
                // Rows are "file name|hex token|body hash"; assemblies are matched by simple name
                // plus ".dll", and a second match throws.
                var row = r.Split('|'); Assembly a = null; foreach (var x in AppDomain.CurrentDomain.GetAssemblies()) if (x.GetName().Name + ".dll" == row[0]) { if (a != null) throw new InvalidOperationException("Duplicate body assembly."); a = x; }
                // The token is parsed as base 16, so "0600001A" becomes 0x0600001A; rows that
                // UnityStartupLeaf knows are resolved through it and skip the body hash below.
                if (a == null) throw new InvalidOperationException("Required native assembly absent."); int token = Convert.ToInt32(row[1], 16); var current = UnityStartupLeaf.Known(row[0], token, row[2])
                    ? UnityStartupLeaf.Resolve(a, token, row[2], loaderPostfix.Module.Assembly) : a.ManifestModule.ResolveMethod(token);
                if (!UnityStartupLeaf.Known(row[0], token, row[2])) {
                    // A method without a body, such as an abstract or extern one, hashes to
                    // "<no-body>" and always fails.
                    var body = current.GetMethodBody(); var actual = body == null ? "<no-body>" : Hash(body.GetILAsByteArray());
                    if (body == null || actual != row[2])
                        throw new InvalidOperationException("Original body changed: " + row[0] + "|token=" + row[1]
                            + "|member=" + BoundedBodyMember(current) + "|expected=" + row[2] + "|actual=" + actual);
                }
                Add(current); BindCalls(current);
            }
            // The plugin's own methods and constructors join the surface; those without a body are
            // added but not scanned.
            foreach (var t in typeof(Plugin).Assembly.GetTypes()) {
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) { Add(m); if (m.GetMethodBody() != null) BindCalls(m); }
                foreach (var c in t.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) { Add(c); if (c.GetMethodBody() != null) BindCalls(c); }
            }
            // Count is re-read on every pass because BindCalls appends to Surface, so the loop
            // walks calls transitively until no new method appears. For virtual methods declared
            // on JsonReader or JsonWriter, the override with the same parameters on JsonTextReader
            // or JsonTextWriter is added too; a null lookup is ignored by Add.
            for (int i = 0; i < Surface.Count; i++) { var m = Surface[i]; if (m.DeclaringType.Assembly == typeof(JObject).Assembly) { var im = m as MethodInfo; if (im != null && im.IsVirtual) { var name = m.DeclaringType.FullName == "Newtonsoft.Json.JsonReader" ? "Newtonsoft.Json.JsonTextReader" : m.DeclaringType.FullName == "Newtonsoft.Json.JsonWriter" ? "Newtonsoft.Json.JsonTextWriter" : null; if (name != null) { var concrete = m.DeclaringType.Assembly.GetType(name, true); var pt = Array.ConvertAll(m.GetParameters(), p => p.ParameterType); Add(concrete.GetMethod(m.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, pt, null)); } }
            if (m.GetMethodBody() != null) BindCalls(m); } }
            // Runs only after the surface is complete, so every reachable method is checked.
            foreach (var m in Surface) if (!Clean(m)) throw new InvalidOperationException("Foreign helper/native patch.");
            Verified = true;
        }
        private static string BoundedBodyMember(MethodBase method) {
            var member = method == null ? "<none>" : method.ToString();
            // Caps the member text at 160 characters to keep the exception message bounded.
            return member.Length > 160 ? member.Substring(0, 160) : member;
        }
        private static void Add(MethodBase m) { if (m != null && !Surface.Contains(m)) Surface.Add(m); }
        /// <summary>
        /// Walks the IL one instruction at a time, adding each method-token target to the surface.
        /// </summary>
        private static void BindCalls(MethodBase method) {
            // The table maps OpCode.Value to its opcode; two-byte values built below take the same
            // short form, so lookups match.
            var opcodes = new Dictionary<short, OpCode>(); foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) { var code = (OpCode)f.GetValue(null); opcodes[code.Value] = code; }
            var il = method.GetMethodBody().GetILAsByteArray();
            for (int i = 0; i < il.Length; ) {
                // The 0xFE prefix byte combines with the following byte into one two-byte opcode
                // value.
                short v = il[i++]; if (v == 0xfe) v = (short)(0xfe00 | il[i++]); var oc = opcodes[v];
                if (oc.OperandType == OperandType.InlineMethod) {
                    var site = method as MethodInfo;
                    // Resolves the 4-byte token with the declaring type's and the method's generic
                    // arguments, so calls inside generic code resolve to concrete instantiations.
                    var target = method.Module.ResolveMethod(BitConverter.ToInt32(il, i), method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null, site != null && site.IsGenericMethod ? site.GetGenericArguments() : null);
                    // Also adds the target type's static initializer and, for a generic target,
                    // the static initializer and instance constructors of each type argument from
                    // the game assembly; null initializers are dropped by Add.
                    Add(target); Add(target.DeclaringType.TypeInitializer); var g = target as MethodInfo; if (g != null && g.IsGenericMethod) foreach (var ty in g.GetGenericArguments()) if (ty.Assembly == Game) { Add(ty.TypeInitializer); foreach (var c in ty.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) Add(c); }
                }
                // Skips each operand by its size; a switch stores a 4-byte count n and then n
                // 4-byte targets, so n = 3 skips 16 bytes, and every other operand kind falls to 4
                // bytes.
                switch (oc.OperandType) { case OperandType.InlineNone: break; case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: i += 1; break; case OperandType.InlineVar: i += 2; break; case OperandType.InlineI8: case OperandType.InlineR: i += 8; break; case OperandType.InlineSwitch: int n = BitConverter.ToInt32(il, i); i += 4 + 4 * n; break; default: i += 4; break; }
            }
        }
        /// <summary>
        /// A method passes if its patches fit its Allowed entry, or if it is the loader target
        /// carrying exactly the loader postfix.
        /// </summary>
        internal static bool Clean(MethodBase m) { MethodInfo[] own; Allowed.TryGetValue(m, out own); var p = Harmony.GetPatchInfo(m); return SurfaceMatches(p, own) || LoaderMatches(m, p, own); }
        private static void ClearLoader() { Verified = false; loaderTarget = null; loaderPostfix = null; loaderInstance = null; loaderHarmony = null; loaderOwner = null; }
        private static void BindLoader(string root) {
            ClearLoader(); Assembly loaded = null;
            // More than one loaded preloader assembly throws.
            foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies()) if (candidate.GetName().Name == "BepInEx.Preloader") { if (loaded != null) throw new InvalidOperationException("Duplicate loaded preloader."); loaded = candidate; }
            var file = Path.GetFullPath(Path.Combine(root, "BepInEx/core/BepInEx.Preloader.dll"));
            // The preloader must not be dynamic, must load from the expected path, and must match
            // the fixed version, module id and file hash.
            if (loaded == null || loaded is AssemblyBuilder || !string.Equals(Path.GetFullPath(loaded.Location), file, StringComparison.OrdinalIgnoreCase)
                || loaded.GetName().Version != new Version(5, 4, 23, 5) || loaded.ManifestModule.ModuleVersionId != new Guid("79f09773-f5a2-4b6e-9759-c0f39217b691")
                || Hash(File.ReadAllBytes(file)) != "55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F") throw new InvalidOperationException("Loaded preloader identity changed.");
            var type = loaded.GetType("BepInEx.Preloader.RuntimeFixes.UnityPatches", true);
            var post = type.GetMethod("GetLocation", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly, null, new[] { typeof(string).MakeByRefType(), typeof(Assembly) }, null);
            // Reads the static field by its exact stored name, so a rename makes it null and
            // throws below.
            var field = type.GetField("<HarmonyInstance>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (post == null || post.ReturnType != typeof(void) || field == null || field.FieldType != typeof(Harmony)) throw new InvalidOperationException("Loader Location binding changed.");
            var h = (Harmony)field.GetValue(null);
            // Keeps the instance and its id as they are now; LoaderMatches later checks the field
            // still holds that instance with that id.
            loaderTarget = typeof(Assembly).GetProperty("Location").GetGetMethod(); loaderPostfix = post; loaderInstance = field; loaderHarmony = h; loaderOwner = h == null ? null : h.Id;
        }
        /// <summary>
        /// Applies only to methods with no Allowed entry, and needs exactly one postfix, the bound
        /// loader method, owned by the recorded id.
        /// </summary>
        private static bool LoaderMatches(MethodBase target, Patches p, MethodInfo[] own) => own == null && target == loaderTarget && loaderHarmony != null && !string.IsNullOrEmpty(loaderOwner) && loaderInstance.GetValue(null) == loaderHarmony && loaderHarmony.Id == loaderOwner && p != null && p.Prefixes.Count == 0 && p.Postfixes.Count == 1 && p.Transpilers.Count == 0 && p.Finalizers.Count == 0 && p.ILManipulators.Count == 0 && p.Postfixes[0].PatchMethod == loaderPostfix && p.Postfixes[0].owner == loaderOwner;
        internal static bool SurfaceMatches(Patches p, MethodInfo[] a) {
            // Without patch info, a method passes only if nothing is allowed for it; IL
            // manipulators are never allowed.
            if (p == null) return a == null; if (p.ILManipulators.Count != 0) return false;
            // Each kind must have exactly one patch when its slot is set and none otherwise; with
            // no entry the counts are skipped, but Own rejects every patch, so only empty lists
            // pass.
            if (a != null && (p.Prefixes.Count != (a[0] != null ? 1 : 0) || p.Postfixes.Count != (a[1] != null ? 1 : 0) || p.Transpilers.Count != (a[2] != null ? 1 : 0) || p.Finalizers.Count != (a[3] != null ? 1 : 0))) return false;
            foreach (var x in p.Prefixes) if (!Own(x, a, 0)) return false; foreach (var x in p.Postfixes) if (!Own(x, a, 1)) return false; foreach (var x in p.Transpilers) if (!Own(x, a, 2)) return false; foreach (var x in p.Finalizers) if (!Own(x, a, 3)) return false;
            return true;
        }
        /// <summary>
        /// A patch counts only if this plugin's Id owns it and it is the exact method in that slot.
        /// </summary>
        private static bool Own(Patch p, MethodInfo[] a, int kind) => p.owner == Id && a != null && a[kind] != null && p.PatchMethod == a[kind];
        /// <summary>
        /// Rechecks only the patches on the surface stored by the last successful Verify.
        /// </summary>
        internal static bool Intact() { if (!Verified) return false; foreach (var m in Surface) if (!Clean(m)) return false; return true; }
    }
}
