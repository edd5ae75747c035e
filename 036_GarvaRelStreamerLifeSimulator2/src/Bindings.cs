using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace GarvaRel.StreamerLifeSimulator2 {
    internal static class Bindings {
        /// <summary>
        /// One row per hooked game method: rid, assembly, signature ("Type::Method(Param.Type,...)"),
        /// instruction offsets, catch offsets, callback flag and the SHA-256 of its IL. Pinned for
        /// the supported game build and not known here, so there are none and Initialize refuses.
        /// </summary>
        internal static readonly Spec[] Rows = new Spec[0];
        internal static readonly Dictionary<MethodBase, Spec> Methods = new Dictionary<MethodBase, Spec>();
        internal static readonly Dictionary<int, Spec> ById = new Dictionary<int, Spec>();
        internal static Assembly Game, ES3;
        internal static IEnumerable<Spec> Specs { get { return ById.Values; } }
        /// <summary>
        /// Every row must resolve in its assembly to a method whose IL hashes to the row's ILHash;
        /// any miss binds nothing and throws.
        /// </summary>
        internal static void Initialize(Assembly game, Assembly firstpass) {
            if (Rows.Length == 0) throw new InvalidOperationException("native_bindings_missing");
            Methods.Clear(); ById.Clear(); Game = game; ES3 = firstpass;
            foreach (Spec spec in Rows) {
                Assembly owner = spec.AssemblyName == game.GetName().Name ? game : spec.AssemblyName == firstpass.GetName().Name ? firstpass : null;
                MethodBase m = owner == null ? null : Resolve(owner, spec.Signature);
                MethodBody body = m == null ? null : m.GetMethodBody();
                if (body == null || Hash(body.GetILAsByteArray()) != spec.ILHash) { Methods.Clear(); ById.Clear(); throw new InvalidOperationException("native_identity " + spec.Rid); }
                spec.Method = m; Methods.Add(m, spec); ById.Add(spec.Rid, spec);
            }
        }
        internal static bool IsCallback(int rid) { Spec s; return ById.TryGetValue(rid, out s) && s.Callback; }
        internal static Type Type(string name) { Type t = Game == null ? null : Game.GetType(name, false); if (t == null) throw new TypeLoadException(name); return t; }
        static MethodBase Resolve(Assembly a, string signature) {
            int split = signature.IndexOf("::", StringComparison.Ordinal), open = signature.IndexOf('(');
            if (split <= 0 || open < split || signature[signature.Length - 1] != ')') return null;
            Type t = a.GetType(signature.Substring(0, split), false); if (t == null) return null;
            string name = signature.Substring(split + 2, open - split - 2), parameters = signature.Substring(open + 1, signature.Length - open - 2);
            const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            return t.GetMethods(all).Cast<MethodBase>().Concat(t.GetConstructors(all)).SingleOrDefault(m => m.Name == name && string.Join(",", m.GetParameters().Select(p => p.ParameterType.FullName)) == parameters);
        }
        static string Hash(byte[] il) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(il)).Replace("-", "").ToLowerInvariant(); }
    }
}
