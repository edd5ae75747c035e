using System;
using System.Reflection;
using System.Security.Cryptography;

namespace GarvaRel
{
    /// <summary>
    /// The startup methods that no IL hash of the game can pin, one class for the parts that name
    /// it (010, 014). A Unity engine method's row gives the SHA-256 of its IL body. The rows whose
    /// bodies the loader owns are the preloader's own methods, which must come from the bound
    /// preloader assembly, and the UnityEngine.dll entry point, into which the preloader puts its
    /// 17-byte chainloader call prefix; each is hashed, the entry point without that prefix.
    /// </summary>
    public static class UnityStartupLeaf
    {
        public static MethodBase Resolve(Assembly assembly, int token, string hash)
        {
            MethodBase m = assembly.ManifestModule.ResolveMethod(token); MethodBody body = m.GetMethodBody();
            if (body == null) throw new InvalidOperationException("Startup body absent.");
            string actual; using (SHA256 sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(body.GetILAsByteArray())).Replace("-", "");
            if (actual != hash) throw new InvalidOperationException("Startup body changed: " + assembly.GetName().Name + "|" + token.ToString("X8"));
            return m;
        }

        public static bool Known(string assembly, int token, string hash) { return assembly == "BepInEx.Preloader.dll" || assembly == "UnityEngine.dll"; }

        public static MethodBase Resolve(Assembly a, int token, string hash, Assembly loader)
        {
            bool own = a.GetName().Name == "BepInEx.Preloader";
            if (own && a != loader) throw new InvalidOperationException("Foreign loader assembly.");
            MethodBase m = a.ManifestModule.ResolveMethod(token); MethodBody body = m.GetMethodBody();
            if (body == null) throw new InvalidOperationException("Startup body absent.");
            byte[] il = body.GetILAsByteArray(); int skip = own ? 0 : Prefix(m, il, loader);
            byte[] rest = new byte[il.Length - skip]; Array.Copy(il, skip, rest, 0, rest.Length);
            string actual; using (SHA256 sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(rest)).Replace("-", "");
            if (actual != hash) throw new InvalidOperationException("Startup body changed: " + a.GetName().Name + "|" + token.ToString("X8"));
            return m;
        }

        /// <summary>ldnull, ldc.i4.0, then calls to PreloaderConsoleListener.get_LogEvents (in the loader), Chainloader.Initialize and Chainloader.Start.</summary>
        static int Prefix(MethodBase m, byte[] il, Assembly loader)
        {
            if (il.Length < 17 || il[0] != 0x14 || il[1] != 0x16 || il[2] != 0x28 || il[7] != 0x28 || il[12] != 0x28) throw new InvalidOperationException("Loader startup prefix absent.");
            string[] types = { "BepInEx.Preloader.PreloaderConsoleListener", "BepInEx.Bootstrap.Chainloader", "BepInEx.Bootstrap.Chainloader" }, names = { "get_LogEvents", "Initialize", "Start" };
            for (int i = 0; i < 3; i++)
            {
                MethodBase call = m.Module.ResolveMethod(BitConverter.ToInt32(il, 3 + 5 * i));
                if (call.DeclaringType.FullName != types[i] || call.Name != names[i] || !call.IsStatic || i == 0 && call.DeclaringType.Assembly != loader) throw new InvalidOperationException("Foreign loader startup prefix.");
            }
            return 17;
        }
    }
}
