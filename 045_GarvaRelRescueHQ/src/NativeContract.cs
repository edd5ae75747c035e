/*
 * Checks that the running game, its managed assemblies, the bundled JSON library, the mod's
 * scripts and compiler files, and the IL of a set of game methods all match recorded SHA-256
 * hashes. It then resolves those methods by metadata token so they can be patched later. Verify
 * runs these checks in order and throws InvalidOperationException on the first mismatch, setting
 * Verified only if every step succeeds. After patches are applied, Seal records which patches this
 * plugin owns. Intact then compares the live Harmony patch state against that record and the
 * loader allowances, writing the first difference into Mismatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using EMT.Application;
using EMT.Core;
using Newtonsoft.Json;
using HarmonyLib;

namespace GarvaRel.RescueHQ
{
    internal static class NativeContract
    {
        internal const string PatchId = "examplemods.rescuehq.singleplayer";
        internal static readonly Assembly Core = typeof(Simulation).Assembly;
        internal static readonly Assembly Application = typeof(Game).Assembly;
        internal static readonly Dictionary<string, MethodBase> Methods = new Dictionary<string, MethodBase>();
        /// <summary>
        /// Maps each patched method to this plugin's patches on it. Each patch is paired with its
        /// kind index from Patches: 0 prefix, 1 postfix, 2 transpiler, 3 finalizer, 4 IL
        /// manipulator.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<Tuple<Patch, int>>> own = new Dictionary<MethodBase, List<Tuple<Patch, int>>>();
        internal static bool Verified;
        internal static string Root, Mismatch = "";
        /// <summary>
        /// BitConverter yields "AB-CD-…"; removing the dashes leaves 64 uppercase hex characters,
        /// the format the recorded hashes use.
        /// </summary>
        internal static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        /// <summary>
        /// Matches by simple assembly name only, not by path or version.
        /// </summary>
        internal static bool GameAssembly(Assembly a) { var n = a.GetName().Name; return n == "EMT.Core" || n == "EMT.Application" || n == "EMT.Modding" || n == "EMT.Assets" || n == "Assembly-CSharp" || n == "Assembly-CSharp-firstpass" || n == "SASharedDLL"; }
        internal static void Verify()
        {
            // Root is set before any check because every later step resolves its paths against the
            // executable's folder.
            var exe = Process.GetCurrentProcess().MainModule.FileName; Root = Path.GetDirectoryName(exe);
            // Requires a 64-bit process, a CLR 4 core library, the expected executable file name
            // and its exact hash before anything else is read.
            if (IntPtr.Size != 8 || typeof(object).Assembly.GetName().Version.Major != 4 || Path.GetFileName(exe) != "RHQ.exe" || Hash(File.ReadAllBytes(exe)) != "70BBFF2720F062A9A9D1FC7ADE69ED9C7FB7BEC44BA32131A4011331820FA645") throw new InvalidOperationException("Unsupported Rescue HQ x64/CLR4 executable.");
            var managed = Path.Combine(Root, "RHQ_Data", "Managed");
            foreach (var row in NativeHashes.Files)
            {
                // Each row is "relative file|hash". The file name without its extension doubles as
                // the assembly name checked below.
                var p = row.Split('|'); var file = Path.Combine(managed, p[0]);
                if (Hash(File.ReadAllBytes(file)) != p[1]) throw new InvalidOperationException("Game file changed: " + p[0]);
                // Any already-loaded assembly with the same name must come from that same path,
                // compared case-insensitively. Without this, hashing the file on disk would not
                // cover a copy loaded from elsewhere.
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                    if (loaded.GetName().Name == Path.GetFileNameWithoutExtension(p[0]) && !string.Equals(Path.GetFullPath(loaded.Location), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Loaded game assembly path changed: " + p[0]);
            }
            // The order matters: Bind relies on the assemblies checked above. Verified is set
            // last, so it stays false if any step throws.
            VerifyJson(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)); VerifyScripts(); Bind(); OfficialLoaderPatches.BindOnce(Root); Verified = true;
        }
        internal static void VerifyJson(string directory)
        {
            Assembly loaded = typeof(JsonConvert).Assembly;
            if (loaded.GetName().Version != new Version(13, 0, 0, 0) || !string.Equals(Path.GetFullPath(loaded.Location), Path.Combine(Path.GetFullPath(directory), "Newtonsoft.Json.dll"), StringComparison.OrdinalIgnoreCase) || Hash(File.ReadAllBytes(loaded.Location)) != "E1E27AF7B07EEEDF5CE71A9255F0422816A6FC5849A483C6714E1B472044FA9D") throw new InvalidOperationException("Actual packaged Newtonsoft.Json identity/path changed.");
        }
        internal static void VerifyScripts()
        {
            foreach (string entry in NativeHashes.Scripts) { var p = entry.Split('|'); if (Hash(File.ReadAllBytes(Path.Combine(Root, p[0]))) != p[1]) throw new InvalidOperationException("MainMod script changed: " + p[0]); }
            foreach (string entry in NativeHashes.CompilerFiles) { var p = entry.Split('|'); if (Hash(File.ReadAllBytes(Path.Combine(Root, p[0]))) != p[1]) throw new InvalidOperationException("Native compiler dependency changed: " + p[0]); }
            // Catches extra .fsx files under Mods/MainMod that the per-file hashes would miss.
            // Only counts are compared, so this relies on the listed scripts being files inside
            // that folder.
            if (Directory.GetFiles(Path.Combine(Root, "Mods", "MainMod"), "*.fsx", SearchOption.AllDirectories).Length != NativeHashes.Scripts.Length) throw new InvalidOperationException("MainMod script inventory changed.");
        }
        internal static void Bind()
        {
            Methods.Clear();
            foreach (string row in NativeHashes.Rows)
            {
                var p = row.Split('|');
                // Rows are "assembly file|hex token|IL hash". The token is parsed as base 16 and
                // resolved in the manifest module of the assembly loaded by its simple name.
                MethodBase m = Assembly.Load(Path.GetFileNameWithoutExtension(p[0])).ManifestModule.ResolveMethod(Convert.ToInt32(p[1], 16));
                MethodBody body = m.GetMethodBody();
                // A method with no body is rejected the same way as one whose IL bytes hash
                // differently.
                if (body == null || Hash(body.GetILAsByteArray()) != p[2]) throw new InvalidOperationException("Native IL changed: " + row);
                // The key keeps the token text exactly as written in the row. Method can therefore
                // find it only if rows use eight uppercase hex digits, e.g. token 0x0600012A → key
                // "file|0600012A".
                Methods.Add(p[0] + "|" + p[1], m);
            }
        }
        internal static MethodBase Method(string assembly, int token) { return Methods[assembly + "|" + token.ToString("X8")]; }
        internal static void Patch(Harmony harmony, MethodBase m, Type type, string prefix = null, string postfix = null, string transpiler = null, string finalizer = null)
        {
            // Each name left null passes null to Harmony, so only the named patch kinds are
            // applied.
            harmony.Patch(m, prefix == null ? null : new HarmonyMethod(type, prefix), postfix == null ? null : new HarmonyMethod(type, postfix), transpiler == null ? null : new HarmonyMethod(type, transpiler), finalizer == null ? null : new HarmonyMethod(type, finalizer), null);
        }
        private static IEnumerable<Tuple<Patch, int>> Patches(MethodBase m)
        {
            Patches info = Harmony.GetPatchInfo(m);
            if (info == null) yield break;
            // group advances once per set in this fixed order, even for empty sets, so the number
            // always identifies the patch kind.
            int group = 0; foreach (var set in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers, info.ILManipulators }) { foreach (Patch p in set) yield return Tuple.Create(p, group); group++; }
        }
        internal static void Seal() {
            own.Clear();
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                var list = new List<Tuple<Patch, int>>();
                // A patch counts as owned only if it has this plugin's Harmony id and its method
                // lives in this plugin's assembly.
                foreach (var pair in Patches(m)) if (pair.Item1.owner == PatchId && pair.Item1.PatchMethod.Module.Assembly == typeof(Plugin).Assembly) list.Add(pair);
                if (list.Count > 0) own.Add(m, list);
            }
        }
        /// <summary>
        /// Two patches match when their kind group, owner, index and patch method are equal;
        /// priority is not compared.
        /// </summary>
        private static bool Match(Tuple<Patch, int> a, Tuple<Patch, int> b) { return a.Item2 == b.Item2 && a.Item1.owner == b.Item1.owner && a.Item1.index == b.Item1.index && a.Item1.PatchMethod == b.Item1.PatchMethod; }
        private static string Describe(MethodBase m)
        {
            if (m == null) return "<none>";
            return (m.DeclaringType == null ? "<global>" : m.DeclaringType.FullName) + "::" + m + " [assembly=" + m.Module.Assembly.FullName + ";mvid=" + m.Module.ModuleVersionId + ";token=0x" + m.MetadataToken.ToString("X8") + "]";
        }
        private static bool Reject(string kind, MethodBase target, Tuple<Patch, int> patch)
        {
            // Describe may throw on unreadable metadata; the catch still records a reason, and
            // Reject still returns false.
            try { Mismatch = "kind=" + kind + ";target=" + Describe(target) + (patch == null ? "" : ";group=" + patch.Item2 + ";owner=" + patch.Item1.owner + ";index=" + patch.Item1.index + ";patch=" + Describe(patch.Item1.PatchMethod)); }
            catch (Exception ex) { Mismatch = "kind=" + kind + ";metadata-unavailable=" + ex.GetType().Name; }
            return false;
        }
        internal static bool Intact()
        {
            Mismatch = "";
            if (!Verified) return Reject("unverified", null, null);
            // A loader-patch failure is reported with that class's own mismatch text.
            if (!OfficialLoaderPatches.Intact()) { Mismatch = OfficialLoaderPatches.Mismatch; return false; }
            foreach (var entry in own)
                foreach (Tuple<Patch, int> expected in entry.Value)
                {
                    bool found = false;
                    // Every patch recorded by Seal must still be present on its method; losing any
                    // one fails the check.
                    foreach (Tuple<Patch, int> actual in Patches(entry.Key)) if (Match(expected, actual)) found = true;
                    if (!found) return Reject("missing-own", entry.Key, expected);
                }
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                string owner = m.DeclaringType == null ? "" : m.DeclaringType.FullName;
                // Skips methods outside game assemblies, this plugin, UnityEngine., System. and
                // Microsoft.FSharp. types, and script assemblies. For the remaining methods, every
                // patch must be either recorded by Seal or allowed by the loader patches.
                if (!GameAssembly(m.Module.Assembly) && m.Module.Assembly != typeof(Plugin).Assembly && !owner.StartsWith("UnityEngine.") && !owner.StartsWith("System.") && !owner.StartsWith("Microsoft.FSharp.") && !Owner.ScriptAssemblies.Contains(m.Module.Assembly)) continue;
                foreach (Tuple<Patch, int> actual in Patches(m))
                {
                    bool owned = false; List<Tuple<Patch, int>> expected;
                    if (own.TryGetValue(m, out expected)) foreach (Tuple<Patch, int> item in expected) if (Match(item, actual)) owned = true;
                    if (!owned && !OfficialLoaderPatches.Allowed(m, actual)) return Reject("unexpected", m, actual);
                }
            }
            return true;
        }
    }
}
