using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarvaRel.StreamerLifeSimulator2 {
    internal static class Bootstrap {
        /// <summary>
        /// The "Section/Key" entries and values the selected BepInEx.cfg must hold. Pinned for the
        /// selected install and not known here, so there are none and Verify refuses.
        /// </summary>
        internal static readonly KeyValuePair<string, string>[] Entries = new KeyValuePair<string, string>[0];
        /// <summary>
        /// Any read, decode or parse failure, or any pinned entry missing or different, yields false.
        /// </summary>
        internal static bool Verify(string path) {
            if (Entries.Length == 0) return false;
            try {
                var found = new Dictionary<string, string>(StringComparer.Ordinal); string section = null;
                foreach (var raw in new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).Split(new[] {'\r','\n'})) {
                    var line = raw.Trim().TrimStart('\uFEFF'); if (line.Length == 0 || line[0]=='#' || line[0]==';') continue;
                    if (line[0]=='[' && line[line.Length-1]==']') { section = line.Substring(1, line.Length-2); continue; }
                    int eq = line.IndexOf('='); if (section == null || eq <= 0) return false;
                    found[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                foreach (var e in Entries) { string v; if (!found.TryGetValue(e.Key, out v) || v != e.Value) return false; }
                return true;
            } catch { return false; }
        }
    }
}
