/*
 * Checks at startup that the process is RDR2.exe and that each runtime file beside it has its
 * expected size and hash. It also checks that each native runtime was loaded from the game folder,
 * that the loaded managed API and Json.NET assemblies match their files, and that this module's
 * loaded image equals its installed copy. Each check throws an IOException carrying a German
 * message. TryVerify catches it and returns the message as problem, so no exception leaves the
 * class. On success it returns a module identity built from the loaded module.
 */
using GarvaRel.Access;

namespace Lanrenix.Rdr2
{
    /// <summary>
    /// Name, version and path of a loaded assembly, as the startup environment reports them.
    /// </summary>
    public sealed class Rdr2ManagedImage
    {
        public readonly string Name;
        public readonly string Version;
        public readonly string Path;
        public Rdr2ManagedImage(string name, string version, string path)
        {
            Name = name;
            Version = version;
            Path = path;
        }
    }

    public static class Rdr2StartupVerifier
    {
        /// <summary>
        /// Only rooted paths are accepted; a blank or relative path throws before normalization.
        /// </summary>
        private static string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathRooted(path))
                throw new System.IO.IOException("Absoluter Dateipfad fehlt.");
            return System.IO.Path.GetFullPath(path);
        }
        /// <summary>
        /// Two paths are equal if their normalized forms match, ignoring case.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return string.Equals(Full(a), Full(b), System.StringComparison.OrdinalIgnoreCase);
        }
        private static void Require(bool value, string message)
        {
            if (!value) throw new System.IO.IOException(message);
        }
        /// <summary>
        /// The file must first pass files.Safe and then match the size and hash; with version set,
        /// the build profile must also recognise its version, size and hash.
        /// </summary>
        private static void Seal(IRdr2Files files, string path, long bytes, string hash, bool version = false)
        {
            Require(files.Safe(path), "Unsicherer Runtimepfad: " + path);
            var id = files.Read(path, version);
            Require(id != null && id.Bytes == bytes && id.Hash == hash,
                "Runtimefingerprint weicht ab: " + System.IO.Path.GetFileName(path));
            if (version) Require(Rdr2BuildProfile.Matches(id.Version, id.Bytes, id.Hash),
                "RDR2-Version weicht ab.");
        }
        private static void Managed(IRdr2Files files, Rdr2ManagedImage image, string name, string version,
            long bytes, string hash)
        {
            // The image is checked for null before its path is used, so a missing image fails with
            // this message.
            Require(image != null && image.Name == name && image.Version == version,
                "Geladene Managed-Identität weicht ab: " + name);
            Seal(files, Full(image.Path), bytes, hash, false);
        }
        /// <summary>
        /// Looks at every loaded native whose file name matches, in any case. Exactly one must be
        /// the copy in the game folder, and only dinput8 may also appear once from the system
        /// folder; a copy from anywhere else throws. Loading dinput8 from both places gives
        /// expected 1 and system 1, which passes.
        /// </summary>
        private static void Native(IRdr2StartupEnvironment env, string root, string name,
            bool allowSystemDinput)
        {
            string approved = System.IO.Path.Combine(root, name);
            int expected = 0, system = 0;
            foreach (string path in env.LoadedNativePaths)
            {
                string full = Full(path);
                if (!string.Equals(System.IO.Path.GetFileName(full), name,
                    System.StringComparison.OrdinalIgnoreCase)) continue;
                if (Same(full, approved)) { expected++; continue; }
                if (allowSystemDinput && Same(full,
                    System.IO.Path.Combine(Full(env.SystemDirectory), "dinput8.dll"))) { system++; continue; }
                throw new System.IO.IOException("Fremde geladene Runtime: " + name);
            }
            Require(expected == 1 && system <= 1, "Geladene Runtime fehlt oder ist mehrdeutig: " + name);
        }
        public static bool TryVerify(IRdr2StartupEnvironment env, IRdr2Files files, out string problem)
        {
            Rdr2ModuleIdentity identity;
            // Overload for callers that need only the outcome; the identity is discarded.
            return TryVerify(env, files, out problem, out identity);
        }
        public static bool TryVerify(IRdr2StartupEnvironment env, IRdr2Files files,
            out string problem, out Rdr2ModuleIdentity identity)
        {
            // Stays null on every failure path.
            identity = null;
            try
            {
                Require(env != null && files != null && env.LoadedNativePaths != null, "Startumgebung fehlt.");
                string game = Full(env.ProcessImage);
                string root = System.IO.Path.GetDirectoryName(game);
                Require(string.Equals(System.IO.Path.GetFileName(game), "RDR2.exe",
                    System.StringComparison.OrdinalIgnoreCase), "Falscher Prozess.");
                // Only the game executable is also checked against the build profile.
                Seal(files, game, 89562608L,
                    "B56C9548F670654A9B73BF25DEF3CD73AF12E269F6E47DBA28A34079ADAF465E", true);
                Seal(files, System.IO.Path.Combine(root, "ScriptHookRDRNetAPI.dll"), 1410560,
                    "BFB7607D94B2DE7F8530289377F163CAAD81098AFC1FB7EE86191810A6CC6BBA");
                Seal(files, System.IO.Path.Combine(root, "ScriptHookRDRDotNet.asi"), 84480,
                    "2E4EF756A2644EB1803C8B491357192AAD6787605057C03E28BE837848F6B1D0");
                Seal(files, System.IO.Path.Combine(root, "ScriptHookRDR2.dll"), 185344,
                    "3AC29FBE8C92B664E358F7D4F0AF2EC9F1CA674885975087EF76BD98BF972A4C");
                Seal(files, System.IO.Path.Combine(root, "dinput8.dll"), 131072,
                    "956FB3765572D00F6C08BCAE11E9856A00A68107464A87B6CCC6C1FFED46B88A");
                // Loaded natives are checked after their files have been sealed.
                Native(env, root, "ScriptHookRDR2.dll", false);
                Native(env, root, "ScriptHookRDRDotNet.asi", false);
                Native(env, root, "dinput8.dll", true);
                Managed(files, env.Api, "ScriptHookRDRNetAPI", "2.2.0.0", 1410560,
                    "BFB7607D94B2DE7F8530289377F163CAAD81098AFC1FB7EE86191810A6CC6BBA");
                // The installed module path and the loaded module path are read separately, and
                // their sizes and 64-character hashes must agree.
                string modulePath = System.IO.Path.Combine(root, "scripts", "Lanrenix", "Lanrenix.Rdr2.dll");
                // The loaded module's version must equal this assembly's own version.
                Require(env.Own != null && env.Own.Name == "Lanrenix.Rdr2" &&
                    env.Own.Version == typeof(Rdr2StartupVerifier).Assembly.GetName().Version.ToString(),
                    "Falsches Lanrenix-Spielmodul.");
                Require(files.Safe(modulePath) && files.Safe(Full(env.Own.Path)),
                    "Modulpfad ist unsicher.");
                var moduleIdentity = files.Read(modulePath, false);
                var ownModuleIdentity = files.Read(Full(env.Own.Path), false);
                Require(moduleIdentity != null && ownModuleIdentity != null &&
                    moduleIdentity.Bytes > 0 &&
                    moduleIdentity.Bytes == ownModuleIdentity.Bytes &&
                    moduleIdentity.Hash != null && moduleIdentity.Hash.Length == 64 &&
                    moduleIdentity.Hash == ownModuleIdentity.Hash,
                    "Geladenes Modul und installierter Inhalt weichen ab.");
                string jsonPath = System.IO.Path.Combine(root, "scripts", "Lanrenix", "Newtonsoft.Json.dll");
                Seal(files, jsonPath, 711952,
                    "E1E27AF7B07EEEDF5CE71A9255F0422816A6FC5849A483C6714E1B472044FA9D");
                Managed(files, env.Json, "Newtonsoft.Json", "13.0.0.0", 711952,
                    "E1E27AF7B07EEEDF5CE71A9255F0422816A6FC5849A483C6714E1B472044FA9D");
                // The identity is built from the loaded module's own reading.
                identity = new Rdr2ModuleIdentity(ownModuleIdentity.Bytes, ownModuleIdentity.Hash);
                problem = "";
                return true;
            }
            catch (System.Exception error) { problem = error.Message; return false; }
        }
    }
}
