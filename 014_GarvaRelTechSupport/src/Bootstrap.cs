/*
 * Checks the loader configuration under the game root and throws unless its Preloader.Entrypoint
 * section names the expected entry point.
 */
using System;
using System.Collections.Generic;
using System.IO;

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
                // A bracketed line starts a new section; lines before any header fall in the empty
                // section and are ignored.
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2); continue; }
                int at = line.IndexOf('='); if (section != "Preloader.Entrypoint") continue;
                // Only inside the entry-point section does a line with no key before its '='
                // throw.
                if (at < 1) throw new InvalidOperationException("Loader entry malformed.");
                string key = line.Substring(0, at).Trim(), value = line.Substring(at + 1).Trim(), expected;
                // Other keys are ignored; a required key seen twice throws even when both values
                // match, e.g. two 'Method = .cctor' lines.
                if (required.TryGetValue(key, out expected) && (!seen.Add(key) || value != expected)) throw new InvalidOperationException("Foreign loader entry point.");
            }
            // Fewer than three distinct required keys means the entry point is incomplete.
            if (seen.Count != required.Count) throw new InvalidOperationException("Loader entry point incomplete.");
        }
    }
}
