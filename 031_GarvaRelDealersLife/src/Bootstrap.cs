using System;
using System.Collections.Generic;
using System.IO;

namespace GarvaRel.DealersLife
{
    /// <summary>
    /// Checks that BepInEx.cfg names the prepared entrypoint of this game.
    /// </summary>
    internal static class Bootstrap
    {
        /// <summary>
        /// "key|value" for Assembly, Type and Method of [Preloader.Entrypoint]. This game's
        /// entrypoint is not known here, so there are no rows and every configuration is refused.
        /// </summary>
        internal static readonly string[] Entrypoint = new string[0];

        /// <summary>
        /// Each of Assembly, Type and Method must appear once in [Preloader.Entrypoint] with its
        /// pinned value; a key without a pinned value fails.
        /// </summary>
        internal static void Verify(string root)
        {
            string path = Path.Combine(root, "BepInEx/config/BepInEx.cfg");
            if (!File.Exists(path)) throw new InvalidOperationException("Dealer's Life requires its prepared entrypoint.");
            Dictionary<string, string> pinned = new Dictionary<string, string>();
            foreach (string row in Entrypoint) { string[] f = row.Split('|'); pinned.Add(f[0], f[1]); }
            Dictionary<string, string> values = new Dictionary<string, string>();
            bool inPreloader = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { inPreloader = line == "[Preloader.Entrypoint]"; continue; }
                if (!inPreloader) continue;
                int split = line.IndexOf('=');
                if (split < 0) throw new InvalidOperationException("Malformed entrypoint.");
                string key = line.Substring(0, split).Trim();
                if (key != "Assembly" && key != "Type" && key != "Method") continue;
                if (values.ContainsKey(key)) throw new InvalidOperationException("Duplicate entrypoint.");
                values.Add(key, line.Substring(split + 1).Trim());
            }
            foreach (string key in new[] { "Assembly", "Type", "Method" })
            {
                string value, expected;
                if (!values.TryGetValue(key, out value) || !pinned.TryGetValue(key, out expected) || value != expected)
                    throw new InvalidOperationException("Dealer's Life entrypoint mismatch.");
            }
        }
    }
}
