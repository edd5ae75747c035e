/*
 * Checks that the loader config file under root sets the preloader entrypoint to MainMenu.Awake in
 * Assembly-CSharp.dll, and throws InvalidOperationException on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GarvaRel.Commanager
{
    // Verifies that the Preloader configuration names the prepared
    // MainMenu.Awake entrypoint.
    internal static class Bootstrap {
        // Only the [Preloader.Entrypoint] section is read. It must contain
        // Assembly/Type/Method exactly once each.
        internal static void Verify(string root) {
            // The DOORSTOP_DISABLE environment variable set to exactly 1 fails verification before
            // the file is read.
            if (Environment.GetEnvironmentVariable("DOORSTOP_DISABLE") == "1") throw new InvalidOperationException("Doorstop disabled.");
            string path = Path.Combine(root, "BepInEx/config/BepInEx.cfg");
            if (!File.Exists(path)) throw new InvalidOperationException("Commanager requires its prepared MainMenu/Awake entrypoint.");
            Dictionary<string,string> values = new Dictionary<string,string>();
            bool inPreloader = false;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                // Any section header resets the flag, so keys are collected only inside
                // [Preloader.Entrypoint]; a repeated section of that name is read again and its
                // keys count toward duplicates.
                if (line.StartsWith("[") && line.EndsWith("]")) { inPreloader = line == "[Preloader.Entrypoint]"; continue; }
                if (!inPreloader) continue;
                int split = line.IndexOf('=');
                // Inside the section every non-comment line needs an equals sign, while unknown
                // keys are skipped; for example "Type = MainMenu" yields key Type and value
                // MainMenu.
                if (split < 0) throw new InvalidOperationException("Malformed entrypoint.");
                string key = line.Substring(0,split).Trim(), value = line.Substring(split+1).Trim();
                if (key != "Assembly" && key != "Type" && key != "Method") continue;
                if (values.ContainsKey(key)) throw new InvalidOperationException("Duplicate entrypoint.");
                values.Add(key,value);
            }
            string assembly, type, method;
            // Values are compared with ordinal equality, so any difference in case fails.
            if (!values.TryGetValue("Assembly", out assembly) || assembly != "Assembly-CSharp.dll" ||
                !values.TryGetValue("Type", out type) || type != "MainMenu" || !values.TryGetValue("Method", out method) || method != "Awake")
                throw new InvalidOperationException("Commanager entrypoint mismatch.");
        }
    }
}
