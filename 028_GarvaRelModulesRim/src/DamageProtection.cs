using System;
using System.Reflection;
using System.Security.Cryptography;

namespace GarvaRel.Modules.Rim {
    /// <summary>
    /// The method fingerprint behind every Contract(): the SHA-256 of the method's IL body, in
    /// upper-case hex. A null method, a method without a body or any error does not match.
    /// </summary>
    public static class DamageProtection {
        public static bool Match(MethodBase method, string hex64) { try { var body = method?.GetMethodBody(); var il = body?.GetILAsByteArray(); if (il == null || hex64 == null || hex64.Length != 64) return false; using (var sha = SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(il)).Replace("-", ""), hex64, StringComparison.Ordinal); } catch { return false; } }
    }
}
