/*
 * Checks that the BepInEx loader configuration on disk has the expected entrypoint. Verify reads
 * the file as strict UTF-8, and VerifyText parses it as INI, rejects malformed or duplicate
 * sections and keys, then requires the four values InitialConfiguration sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarvaRel.SpaceStationAlpha
{
    internal static class Bootstrap
    {
        /// <summary>
        /// Passes VerifyText as written.
        /// </summary>
        internal const string InitialConfiguration =
            "[Preloader.Entrypoint]\nAssembly = Assembly-CSharp.dll\nType = GameMaster\nMethod = OnEnable\n\n[Chainloader]\nHideManagerGameObject = true\n";

        /// <summary>Accepts only the expected BepInEx loader configuration.</summary>
        internal static bool Verify(string path)
        {
            // A missing file or invalid UTF-8 makes the check fail instead of throwing.
            try { return VerifyText(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path))); }
            catch { return false; }
        }

        internal static bool VerifyText(string text)
        {
            if (text == null) return false;
            Dictionary<string, HashSet<string>> keys = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            Dictionary<string, string> required = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = null;
            // CRLF line endings produce empty entries, which are skipped.
            foreach (string raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.None))
            {
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                if (line[0] == '[')
                {
                    // "[]" and headers without a closing bracket fail, and "[ X]" fails the
                    // padding check.
                    if (line.Length < 3 || line[line.Length - 1] != ']') return false;
                    section = line.Substring(1, line.Length - 2);
                    if (section.Length == 0 || section != section.Trim() || keys.ContainsKey(section)) return false;
                    keys.Add(section, new HashSet<string>(StringComparer.Ordinal));
                    continue;
                }
                int equals = line.IndexOf('=');
                if (section == null || equals <= 0) return false;
                // Splits at the first '=': "Type = GameMaster" gives key "Type" and value
                // "GameMaster".
                string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
                if (key.Length == 0 || !keys[section].Add(key)) return false;
                // Other sections are still parsed strictly, but their values are ignored.
                if (section == "Preloader.Entrypoint" || section == "Chainloader") required[section + "/" + key] = value;
            }
            // Comparison is ordinal, so "True" does not match.
            return Match(required, "Preloader.Entrypoint/Assembly", "Assembly-CSharp.dll") &&
                Match(required, "Preloader.Entrypoint/Type", "GameMaster") &&
                Match(required, "Preloader.Entrypoint/Method", "OnEnable") &&
                Match(required, "Chainloader/HideManagerGameObject", "true");
        }

        private static bool Match(Dictionary<string, string> d, string k, string value)
        {
            string v; return d.TryGetValue(k, out v) && v == value;
        }
    }
}
