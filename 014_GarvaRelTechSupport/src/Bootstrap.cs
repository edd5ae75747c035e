using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace GarvaRel.TechSupport {
    /// <summary>
    /// The BepInEx entry point must be the default one in UnityEngine.dll (Application's static
    /// constructor), the startup leaf UnityStartupLeaf checks; each key exactly once, case-sensitive.
    /// </summary>
    static class Bootstrap {
        internal static void Verify(string root) {
            string cfg = Path.Combine(root, "BepInEx/config/BepInEx.cfg");
            if (!File.Exists(cfg)) throw new InvalidOperationException("Loader configuration absent.");
            var required = new Dictionary<string, string> { { "Assembly", "UnityEngine.dll" }, { "Type", "Application" }, { "Method", ".cctor" } };
            var seen = new HashSet<string>(); string section = "";
            foreach (string raw in File.ReadAllLines(cfg)) {
                string line = raw.Trim(); if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2); continue; }
                int at = line.IndexOf('='); if (section != "Preloader.Entrypoint") continue;
                if (at < 1) throw new InvalidOperationException("Loader entry malformed.");
                string key = line.Substring(0, at).Trim(), value = line.Substring(at + 1).Trim(), expected;
                if (required.TryGetValue(key, out expected) && (!seen.Add(key) || value != expected)) throw new InvalidOperationException("Foreign loader entry point.");
            }
            if (seen.Count != required.Count) throw new InvalidOperationException("Loader entry point incomplete.");
        }
    }
    /// <summary>
    /// The rows whose bodies the loader owns: the preloader's own methods, which must come from the
    /// bound preloader assembly, and the UnityEngine.dll entry point, into which the preloader puts
    /// its 17-byte chainloader call prefix. Each is hashed here, the entry point without that prefix.
    /// </summary>
    static class UnityStartupLeaf {
        internal static bool Known(string assembly, int token, string hash) => assembly == "BepInEx.Preloader.dll" || assembly == "UnityEngine.dll";
        internal static MethodBase Resolve(Assembly a, int token, string hash, Assembly loader) {
            bool own = a.GetName().Name == "BepInEx.Preloader";
            if (own && a != loader) throw new InvalidOperationException("Foreign loader assembly.");
            MethodBase m = a.ManifestModule.ResolveMethod(token); MethodBody body = m.GetMethodBody();
            if (body == null) throw new InvalidOperationException("Startup body absent.");
            byte[] il = body.GetILAsByteArray(); int skip = own ? 0 : Prefix(m, il, loader);
            byte[] rest = new byte[il.Length - skip]; Array.Copy(il, skip, rest, 0, rest.Length);
            if (NativeContract.Hash(rest) != hash) throw new InvalidOperationException("Startup body changed: " + a.GetName().Name + "|" + token.ToString("X8"));
            return m;
        }
        /// <summary>ldnull, ldc.i4.0, then calls to PreloaderConsoleListener.get_LogEvents (in the loader), Chainloader.Initialize and Chainloader.Start.</summary>
        static int Prefix(MethodBase m, byte[] il, Assembly loader) {
            if (il.Length < 17 || il[0] != 0x14 || il[1] != 0x16 || il[2] != 0x28 || il[7] != 0x28 || il[12] != 0x28) throw new InvalidOperationException("Loader startup prefix absent.");
            string[] types = { "BepInEx.Preloader.PreloaderConsoleListener", "BepInEx.Bootstrap.Chainloader", "BepInEx.Bootstrap.Chainloader" }, names = { "get_LogEvents", "Initialize", "Start" };
            for (int i = 0; i < 3; i++) {
                MethodBase call = m.Module.ResolveMethod(BitConverter.ToInt32(il, 3 + 5 * i));
                if (call.DeclaringType.FullName != types[i] || call.Name != names[i] || !call.IsStatic || i == 0 && call.DeclaringType.Assembly != loader) throw new InvalidOperationException("Foreign loader startup prefix.");
            }
            return 17;
        }
    }
}
