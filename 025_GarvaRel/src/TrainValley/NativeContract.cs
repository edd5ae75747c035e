/*
 * Confirms once that the running process is the expected 64-bit CLR 2 game build by hashing its
 * files, loaded assemblies and selected method IL, then keeps confirming that Harmony patches have
 * not drifted. Verify must succeed before Patch will install anything, because Patch checks Intact
 * and Intact requires Verified and the official snapshot captured at the end of Verify. Patch
 * records the hooks it installs in installed. Intact later demands that those hooks are still
 * present, that the official snapshot still reports current, and that every patch on a protected
 * assembly is either official or one of these hooks. Lifecycle.Ready also calls Intact, so later
 * foreign patching retires the effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using Newtonsoft.Json;

namespace GarvaRel.TrainValley
{
    internal static class NativeFiles
    {
        /// <summary>
        /// Each row holds a game-relative path with '/' separators and an uppercase hex SHA-256,
        /// separated by '|'; Verify splits on '|' and adapts the separators.
        /// </summary>
        internal static readonly string[] Rows = { "train-valley_Data/Managed/UnityEngine.dll|3E075463AA1A50B3C176BA629D0C6DE14ED17322FDDF486D0A2D3BE3F96148EA"
            , "train-valley.exe|2CBAB61BC639A5399B23B4C1CDC0623E6CABDA19C6D5EE449568D3133BD3D01D"
            , "UnityPlayer.dll|093257E3EA5DFE16674E3F134210471D9881FB657C22C85F21C8E41CA818E19B"
            , "Mono/EmbedRuntime/mono.dll|CD536187262F5E3D46AFF29A1C7D8F35EA5343E79464CCC3385858E6F22D9095"
            , "train-valley_Data/app.info|8A1941D4C8FB34F45FB68F017F713F6FEE068A105C14702CFF3117155DF6049B"
            , "train-valley_Data/boot.config|0B48CE8AE93CBFBF9F2E79B6A4F5A4916FFB384D97A439CD46E088FDB2346D50"
            , "train-valley_Data/globalgamemanagers|51AFC5CE43F1E1EFC5EA47DACC3ACB977E230B5A3B710E4A66715647EF7F55BC"
            , "train-valley_Data/Managed/Assembly-CSharp.dll|C01839D38854EA7C398165F1BC0003C5CACA332687AA27FA6BE7476631073131"
            , "train-valley_Data/Managed/mscorlib.dll|CB89B7AB249D5B770DD6AF12BCE7A9B854EAA1BE67FD23E42E46B8B80D6BD691"
            , "train-valley_Data/Managed/System.Core.dll|B8F648C77F90BA66704701CA8F9AF2293ABFFECE1A8A789250FBB4560A15DBCD"
            , "train-valley_Data/Managed/System.dll|A4C51E78A8302F21CD4E8623B5D795218AF88C2CD90C6DA1AAD6EAF3F1702187"
            , "train-valley_Data/Managed/UnityEngine.CoreModule.dll|5719442462D182A18E61267C27CCA4D2781ED8E59BDCB87B5C44CC4EED78821C"
            , "train-valley_Data/Managed/UnityEngine.UI.dll|04945326FC892235AD6CBAD931BDFE450F6EE37FB575CCD2F30FAA79783416A0" };
    }

    internal static class NativeContract
    {
        /// <summary>
        /// Harmony owner string; Patch keeps only patches whose owner equals this and whose method
        /// lives in the plugin assembly.
        /// </summary>
        internal const string Id = "lanrenix.trainvalley.singleplayer";
        internal static readonly Assembly GameAssembly = typeof(Game).Assembly;
        internal static bool Verified, Sealed;
        /// <summary>
        /// Set before any check runs, so a Verify that throws midway cannot be retried and Verified
        /// stays false.
        /// </summary>
        private static bool verificationAttempted;
        private static OfficialRuntimePatches official;
        /// <summary>
        /// BitConverter gives pairs such as "3E-07"; removing the dashes leaves 64 uppercase hex
        /// characters, which match the table under the case-sensitive comparison Verify uses.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
        }
        internal static string FileHash(string path)
        {
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Checks run in this order: process shape, on-disk file hashes, loaded assembly locations
        /// and the JSON assembly hash, method IL hashes, and finally the official patch snapshot.
        /// Any mismatch throws.
        /// </summary>
        internal static void Verify()
        {
            if (Verified || verificationAttempted)
                throw new InvalidOperationException("Identity verification is one-shot.");
            verificationAttempted = true;
            string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // Requires a 64-bit process, a core library with major version 2 and an executable
            // name that matches exactly, including case.
            if (IntPtr.Size != 8 || typeof(object).Assembly.GetName().Version.Major != 2 ||
                Path.GetFileName(exe) != "train-valley.exe")
                throw new InvalidOperationException("Train Valley x64/CLR2 process required.");
            string root = Path.GetDirectoryName(exe);
            foreach (string row in NativeFiles.Rows)
            {
                string[] parts = row.Split('|');
                if (FileHash(Path.Combine(root, parts[0].Replace('/', Path.DirectorySeparatorChar))) != parts[1])
                    throw new InvalidOperationException("Train Valley file changed: " + parts[0]);
            }
            // The game assembly must be the one loaded from this install, compared by full path
            // without regard to case.
            if (!string.Equals(Path.GetFullPath(GameAssembly.Location), Path.GetFullPath(
                    Path.Combine(root, "train-valley_Data/Managed/Assembly-CSharp.dll")), StringComparison.OrdinalIgnoreCase) ||
                FileHash(typeof(JsonTextReader).Assembly.Location) != "0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2")
                throw new InvalidOperationException("Game/JSON loaded file identity differs.");
            // For each row, the first field without its first two characters is parsed as a
            // hexadecimal metadata token and resolved in the game module. The hash of that method
            // body's IL must equal the second field.
            foreach (string row in NativeHashes.Rows)
            {
                string[] parts = row.Split('|');
                byte[] il = GameAssembly.ManifestModule.ResolveMethod(Convert.ToInt32(parts[0].Substring(2), 16))
                    .GetMethodBody().GetILAsByteArray();
                if (Hash(il) != parts[1])
                    throw new InvalidOperationException("Native IL changed: " + parts[0]);
            }
            // Captured only after every other check passes, so it reflects the patch state at
            // verification time.
            official = OfficialRuntimePatches.Capture(root);
            Verified = true;
        }
        /// <summary>
        /// DeclaredOnly ignores inherited methods. A missing name throws MissingMethodException
        /// instead of returning null.
        /// </summary>
        internal static MethodInfo Method(Type type, string name)
        {
            return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly) ??
                throw new MissingMethodException(type.FullName, name);
        }
        /// <summary>
        /// Maps each original method to the plugin's own patches found on it right after patching.
        /// Add throws on a repeated key, so each original may pass through Patch once.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<Patch>> installed = new Dictionary<MethodBase, List<Patch>>();
        /// <summary>
        /// Flattens all five patch kinds into one list; null patch info yields an empty list.
        /// </summary>
        private static List<Patch> All(Patches info)
        {
            List<Patch> values = new List<Patch>();
            if (info != null)
                values.AddRange(info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                    .Concat(info.Finalizers).Concat(info.ILManipulators));
            return values;
        }
        /// <summary>
        /// Intact is checked before every hook, so a foreign patch that appears partway through
        /// installation stops the remaining hooks. Handler names are resolved on LifecycleHooks.
        /// </summary>
        internal static void Patch(Harmony harmony, Type type, string name, string prefix = null,
            string postfix = null, string finalizer = null)
        {
            if (!Intact())
                throw new InvalidOperationException("Foreign patches before native hook installation.");
            MethodInfo original = Method(type, name);
            Func<string, HarmonyMethod> method = value => value == null ? null :
                new HarmonyMethod(typeof(LifecycleHooks), value, null);
            // The Harmony failure is wrapped with only its type name in the message and is kept as
            // the inner exception.
            try { harmony.Patch(original, prefix: method(prefix), postfix: method(postfix), finalizer: method(finalizer)); }
            catch (Exception error) { throw new InvalidOperationException(
                "Native hook failed: " + type.FullName + "." + name + " / " + error.GetType().Name, error); }
            List<Patch> ours = new List<Patch>();
            foreach (Patch item in All(Harmony.GetPatchInfo(original)))
                if (item.owner == Id && item.PatchMethod.Module.Assembly == typeof(Plugin).Assembly)
                    ours.Add(item);
            installed.Add(original, ours);
        }
        /// <summary>
        /// Compares by module, metadata token and declaring type instead of by object reference, so
        /// separately obtained MethodBase objects for one method count as the same.
        /// </summary>
        internal static bool Same(MethodBase left, MethodBase right)
        {
            return left != null && right != null && left.Module == right.Module &&
                left.MetadataToken == right.MetadataToken && left.DeclaringType == right.DeclaringType;
        }
        private static bool PatchSame(Patch left, Patch right)
        { return left.owner == right.owner && left.index == right.index && Same(left.PatchMethod, right.PatchMethod); }
        /// <summary>
        /// Protected code is the game, this plugin, mscorlib, System.Core, System, the JSON library
        /// and any assembly whose name starts with "UnityEngine".
        /// </summary>
        internal static bool Protected(MethodBase method)
        {
            Assembly self = method.Module.Assembly;
            string name = self.GetName().Name;
            return self == GameAssembly || self == typeof(Plugin).Assembly || self == typeof(object).Assembly ||
                self == typeof(System.Linq.Enumerable).Assembly || self == typeof(Uri).Assembly ||
                self == typeof(JsonTextReader).Assembly || name.StartsWith("UnityEngine", StringComparison.Ordinal);
        }
        /// <summary>
        /// Example: if another Harmony owner prefixes Game.Update, that patch is neither accepted
        /// by official nor recorded in installed, so this returns false. Patch then throws, and
        /// Ready retires.
        /// </summary>
        internal static bool Intact()
        {
            if (!Verified || official == null || !official.Current()) return false;
            foreach (var entry in installed)
            {
                List<Patch> current = All(Harmony.GetPatchInfo(entry.Key));
                foreach (Patch ours in entry.Value)
                {
                    bool ok = false;
                    // Recorded patches are matched with PatchSame, by owner, index and patch
                    // method.
                    foreach (Patch item in current) if (PatchSame(item, ours)) ok = true;
                    if (!ok) return false;
                }
            }
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                if (Protected(method))
                    foreach (Patch item in All(Harmony.GetPatchInfo(method)))
                    {
                        // A patch passes if the official snapshot accepts it or it matches a patch
                        // recorded for this same method.
                        bool recognized = official.Accepts(method, item);
                        List<Patch> known;
                        if (installed.TryGetValue(method, out known)) foreach (Patch owned in known)
                            if (PatchSame(item, owned)) recognized = true;
                        if (!recognized) return false;
                    }
            return true;
        }
    }
}
