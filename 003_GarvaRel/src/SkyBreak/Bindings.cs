using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace GarvaRel.SkyBreak
{
    /// <summary>
    /// The BepInEx.cfg this plugin runs under: its [Preloader.Entrypoint] Assembly, Type and Method must be one
    /// pinned row. The rows (Sky Break's entrypoint) are not known here, so none is listed and Verify refuses.
    /// </summary>
    internal static class Bootstrap
    {
        internal static readonly string[][] Entrypoints = new string[0][];
        /// <summary>
        /// The strict decoder throws on invalid UTF-8; any read or decode failure gives false.
        /// </summary>
        internal static bool Verify(string path) { try { return VerifyText(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path))); } catch { return false; } }
        internal static bool VerifyText(string text)
        {
            if (text == null) return false; string section = null; var entry = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.None))
            {
                var line = raw.Trim().TrimStart('\uFEFF'); if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                if (line[0] == '[') { section = line; continue; }
                // A repeated entrypoint key makes the entrypoint ambiguous and is refused.
                int eq = line.IndexOf('='); if (section != "[Preloader.Entrypoint]") continue; if (eq <= 0) return false; var key = line.Substring(0, eq).Trim(); if (entry.ContainsKey(key)) return false; entry.Add(key, line.Substring(eq + 1).Trim());
            }
            string a, t, m; if (!entry.TryGetValue("Assembly", out a) || !entry.TryGetValue("Type", out t) || !entry.TryGetValue("Method", out m)) return false;
            foreach (var row in Entrypoints) if (row[0] == a && row[1] == t && row[2] == m) return true;
            return false;
        }
    }

    /// <summary>
    /// Game types by name, and game methods by rid. A method is bound only through its pinned Spec (rid, SHA-256
    /// of its IL, the IL offset of each instruction, its marks): the method of Assembly-CSharp with that rid, whose
    /// IL must have that hash. The rows are not known here, so Specs is empty, no method is bound, and every Call
    /// or hook of a rid refuses.
    /// </summary>
    internal static class Bindings
    {
        internal static readonly Spec[] Specs = new Spec[0];
        internal static readonly Dictionary<int, MethodBase> ById = new Dictionary<int, MethodBase>();
        internal static readonly Dictionary<MethodBase, Spec> Methods = new Dictionary<MethodBase, Spec>();
        static Assembly game;

        internal static void Initialize(Assembly assembly)
        {
            game = assembly; ById.Clear(); Methods.Clear();
            foreach (var spec in Specs)
            {
                // The rid is a MethodDef row (rid 5 resolves token 0x06000005). A method whose IL has another hash
                // refuses the whole binding.
                var m = assembly.ManifestModule.ResolveMethod(0x06000000 + spec.Rid); var body = m.GetMethodBody();
                string hash = null; if (body != null) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(body.GetILAsByteArray())).Replace("-", "");
                if (hash != spec.Hash) throw new InvalidOperationException("Unbound method " + spec.Rid); spec.Method = m; ById.Add(spec.Rid, m); Methods.Add(m, spec);
            }
        }
        /// <summary>Nested types are named with '+', e.g. "ItemProperty+Name".</summary>
        internal static Type Type(string name) { var t = game == null ? null : game.GetType(name, false); if (t == null) throw new TypeLoadException("Unbound type " + name); return t; }
        /// <summary>The game method's own exception is rethrown as it is, not wrapped.</summary>
        internal static object Call(int rid, object owner, params object[] args)
        {
            MethodBase m; if (!ById.TryGetValue(rid, out m)) throw new InvalidOperationException("Unbound method " + rid);
            try { return m.Invoke(owner, args); } catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }
}
