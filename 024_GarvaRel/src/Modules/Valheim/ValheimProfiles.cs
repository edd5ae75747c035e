using System;
using System.Collections.Generic;

namespace GarvaRel.Modules.Valheim
{
    /// <summary>
    /// The supported game builds: for each pinned SHA-256 of the game assembly, the IL hash each method
    /// has in that build, keyed by the hash Plugin names. The pinned rows are not known here, so there
    /// are none: no assembly is supported and every lookup fails.
    /// </summary>
    public static class ValheimProfiles
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Profiles =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        public static bool Supported(string assemblyHash) { return assemblyHash != null && Profiles.ContainsKey(assemblyHash); }
        public static bool TryExpected(string assemblyHash, string expected, out string mapped)
        {
            mapped = null;
            Dictionary<string, string> profile;
            return assemblyHash != null && expected != null && Profiles.TryGetValue(assemblyHash, out profile) &&
                profile.TryGetValue(expected, out mapped);
        }
    }
}
