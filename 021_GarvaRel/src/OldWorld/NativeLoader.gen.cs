/*
 * Checks that the game install, its loader files and the loader's entrypoint config match a fixed
 * expected state, binds two game assemblies, and then checks that the mod's own Harmony patches
 * are exactly the planned ones. Startup hashes each NativeFiles entry, parses the config, finds
 * the assemblies and passes them to NativeIdentity.Bind, setting bound only if every step
 * succeeds. Seal must run after patching and after Startup: it records, per hooked method and
 * patch kind, the patch methods found and matches them to a plan derived from NativeHooks. Intact
 * later re-reads the live patch state and compares it with that record.
 */
namespace GarvaRel.OldWorld
{
    static class NativeContract
    {
        /// <summary>
        /// Set only as the last step of Startup, so a throw anywhere in Startup leaves it false and
        /// makes Intact fail.
        /// </summary>
        static bool bound;
        /// <summary>
        /// Returns the single loaded assembly whose simple name equals name. It throws when none is
        /// loaded and also when two or more share the name, so an extra copy cannot be picked by
        /// accident.
        /// </summary>
        internal static System.Reflection.Assembly Loaded(string name)
        {
            var matches = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == name));
            if (matches.Length != 1) throw new System.InvalidOperationException("Originalbibliothek ist nicht eindeutig geladen: " + name);
            return matches[0];
        }
        /// <summary>
        /// Returns the file's SHA-256 as uppercase hex with the dashes from BitConverter removed.
        /// This matches the form of the hashes in NativeFiles, which Startup compares
        /// case-sensitively.
        /// </summary>
        static string Hash(string path)
        {
            using (var stream = System.IO.File.OpenRead(path))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        internal static void Startup(string root)
        {
            // Each entry has the form "relative path|hash". The first file that is missing or
            // whose hash differs stops startup with an exception.
            foreach (var entry in System.Linq.Enumerable.Concat(NativeFiles.Files, NativeFiles.Libraries))
            {
                var parts = entry.Split('|');
                var file = System.IO.Path.Combine(root, parts[0]);
                if (!System.IO.File.Exists(file) || Hash(file) != parts[1])
                    throw new System.InvalidOperationException("Spiel-/Loaderdatei muss gemeinsam aktualisiert werden: " + parts[0]);
            }
            var cfg = System.IO.Path.Combine(root, "BepInEx/config/BepInEx.cfg");
            if (!System.IO.File.Exists(cfg)) throw new System.InvalidOperationException("Der belegte Old-World-Starteintrag fehlt.");
            // Minimal INI reading: section holds the most recent [name] header, and only keys
            // under Preloader.Entrypoint are collected. Lines in other sections are never parsed,
            // so malformed lines there are ignored.
            var section = ""; var values = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var line0 in System.IO.File.ReadAllLines(cfg))
            {
                var line = line0.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                if (section != "Preloader.Entrypoint") continue;
                var equal = line.IndexOf('=');
                // A line with no '=' or with '=' as its first character has no key, so the section
                // is rejected instead of guessed at.
                if (equal <= 0) throw new System.InvalidOperationException("Uneindeutige Loaderkonfiguration.");
                var name = line.Substring(0, equal).Trim();
                // A repeated key throws rather than letting the later value win.
                if (values.ContainsKey(name)) throw new System.InvalidOperationException("Doppelter Loaderwert.");
                values.Add(name, line.Substring(equal + 1).Trim());
            }
            // All three keys must be present with exactly these values. A missing key and a wrong
            // value both fail with the same error.
            if (!values.TryGetValue("Assembly", out var assemblyName) || assemblyName != "Assembly-CSharp.dll" || !values.TryGetValue("Type", out var typeName) || typeName != "AppMain" || !values.TryGetValue("Method", out var methodName) || methodName != "Start")
                throw new System.InvalidOperationException("Die belegte spielbezogene Loaderquelle fehlt.");
            var app = Loaded("Assembly-CSharp");
            foreach (var method in app.GetType("AppMain", true).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public))
                method.GetParameters();
            // Binding happens only after the files, config and both assemblies have been checked.
            // Loaded throws here if the game core assembly is absent or duplicated.
            NativeIdentity.Bind(new System.Collections.Generic.Dictionary<string, System.Reflection.Assembly> { { "Assembly-CSharp", app }, { "TenCrowns.GameCore", Loaded("TenCrowns.GameCore") } });
            bound = true;
        }
        internal static void Seal()
        {
            // Clearing first lets a repeated Seal rebuild the record from the current patch state
            // instead of failing on keys that are already present.
            Own.Clear();
            foreach (var method in NativeHooks.Surface)
            {
                // Harmony returns null for a method with no patches, so every surface method must
                // already be patched when Seal runs.
                var patches = HarmonyLib.Harmony.GetPatchInfo(method);
                if (patches == null) throw new System.InvalidOperationException("Eigener Hook fehlt.");
                var actual = new System.Collections.Generic.Dictionary<string, System.Reflection.MethodInfo[]>();
                foreach (var kind in new[] { "Prefixes", "Postfixes", "Transpilers", "Finalizers", "ILManipulators" })
                {
                    // The kind is read as a property, or else as a field with the same name; a
                    // kind that exists as neither counts as having no patches.
                    var property = patches.GetType().GetProperty(kind);
                    var field = patches.GetType().GetField(kind);
                    var value = property != null ? property.GetValue(patches) : field != null ? field.GetValue(patches) : null;
                    var methods = new System.Collections.Generic.List<System.Reflection.MethodInfo>();
                    if (value != null) foreach (var patch in (System.Collections.IEnumerable)value)
                    {
                        string owner; System.Reflection.MethodInfo candidate;
                        // Every patch of every kind must carry the fixed owner ID and come from
                        // NativeHooks; one foreign patch aborts sealing.
                        if (!Patch(patch, out owner, out candidate) || owner != "lanrenix.oldworld.0.1.1" || candidate.DeclaringType != typeof(NativeHooks)) throw new System.InvalidOperationException("Fremder Hook auf der eigenen Oberfläche.");
                        methods.Add(candidate);
                    }
                    // Picks the one NativeHooks method allowed for this kind. For example, a void
                    // target gets "VoidResult" for Postfixes. Transpilers get "Transform" only
                    // when NeedsTransform accepts the low 16 bits of the target's token, and
                    // otherwise "". ILManipulators always get "", and a constructor target always
                    // gets "VoidResult" because it is not a MethodInfo.
                    var name = kind == "Prefixes" ? "Prefix" : kind == "Transpilers" && NativeHooks.NeedsTransform(NativeIdentity.Token(method) & 0xffff) ? "Transform" : kind == "Finalizers" ? "Final" : kind == "Postfixes" ? (method is System.Reflection.MethodInfo info && info.ReturnType != typeof(void) ? "Result" : "VoidResult") : "";
                    // The ternary binds last. An empty name requires zero patches of that kind.
                    // Any other name requires exactly one patch, and it must be the static
                    // non-public NativeHooks method with that name.
                    if (name == "" ? methods.Count != 0 : methods.Count != 1 || methods[0] != typeof(NativeHooks).GetMethod(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
                        throw new System.InvalidOperationException("Hookmethodenidentität stimmt nicht mit dem endlichen Plan überein.");
                    actual[kind] = methods.ToArray();
                }
                Own.Add(method, actual);
            }
            // The final Intact call also needs bound, so calling Seal before Startup has succeeded
            // ends in this exception.
            if (!Intact()) throw new System.InvalidOperationException("Eigene Patchbindung ist unvollständig.");
        }
        /// <summary>
        /// Reads a Harmony patch entry by reflection: owner comes from its owner field, and the
        /// method from the PatchMethod property or, failing that, the patch field. It returns true
        /// only when both are found.
        /// </summary>
        static bool Patch(object patch, out string owner, out System.Reflection.MethodInfo method)
        {
            owner = null; method = null; var type = patch.GetType();
            owner = type.GetField("owner")?.GetValue(patch) as string;
            var candidate = type.GetProperty("PatchMethod")?.GetValue(patch, null) as System.Reflection.MethodInfo;
            if (candidate == null) candidate = type.GetField("patch")?.GetValue(patch) as System.Reflection.MethodInfo;
            method = candidate;
            return owner != null && method != null;
        }
        internal static bool Intact()
        {
            // Fails while Startup has not succeeded or while the record does not hold as many
            // methods as NativeHooks.Surface lists.
            if (!bound || Own.Count != NativeHooks.Surface.Count) return false;
            try
            {
                foreach (var item in Own)
                {
                    var patches = HarmonyLib.Harmony.GetPatchInfo(item.Key);
                    if (patches == null) return false;
                    foreach (var kind in item.Value)
                    {
                        var property = patches.GetType().GetProperty(kind.Key)?.GetValue(patches, null);
                        if (property == null) property = patches.GetType().GetField(kind.Key)?.GetValue(patches);
                        var value = property;
                        var owned = new System.Collections.Generic.List<System.Reflection.MethodInfo>();
                        if (value != null) foreach (var patch in (System.Collections.IEnumerable)value)
                        {
                            string owner; System.Reflection.MethodInfo candidate;
                            // Any patch not owned by the fixed ID makes the check fail, so patches
                            // added by others after Seal are detected here.
                            if (!Patch(patch, out owner, out candidate) || owner != "lanrenix.oldworld.0.1.1") return false;
                            owned.Add(candidate);
                        }
                        // Both count and order must equal what Seal recorded, so a removed, added
                        // or reordered own patch also fails.
                        if (owned.Count != kind.Value.Length || !System.Linq.Enumerable.SequenceEqual(owned, kind.Value)) return false;
                    }
                }
                // None of the mod's own types, nested types included, may have any patch at all.
                foreach (var type in new[] { typeof(Plugin), typeof(World), typeof(Raw), typeof(ClaimFence), typeof(SourceLedger), typeof(DeferredBridge), typeof(NativeHooks), typeof(NativeIdentity), typeof(NativeContract), typeof(YieldUnits) })
                    if (!Clean(type)) return false;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns false as soon as any declared method or constructor of the type, or of a nested
        /// type at any depth, has patch info.
        /// </summary>
        static bool Clean(System.Type type)
        {
            foreach (var method in System.Linq.Enumerable.Concat(System.Linq.Enumerable.Cast<System.Reflection.MethodBase>(type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly)), type.GetConstructors(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)))
                if (HarmonyLib.Harmony.GetPatchInfo(method) != null) return false;
            foreach (var inner in type.GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                if (!Clean(inner)) return false;
            return true;
        }

        /// <summary>
        /// Filled by Seal: each surface method maps to every kind name, and each kind name to its
        /// patch methods in the order Harmony listed them. Intact compares the live state against
        /// this record.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<System.Reflection.MethodBase, System.Collections.Generic.Dictionary<string, System.Reflection.MethodInfo[]>> Own = new System.Collections.Generic.Dictionary<System.Reflection.MethodBase, System.Collections.Generic.Dictionary<string, System.Reflection.MethodInfo[]>>();
    }
    /// <summary>
    /// Expected files relative to the game root, each as "path|uppercase SHA-256 hex". Files lists
    /// game files and Libraries lists loader files, and Startup checks both lists alike.
    /// </summary>
    static class NativeFiles
    {
        internal static readonly string[] Files = { "OldWorld.exe|8B32E1F01D1DA46B6B6F6FD13E91814EEEBBBFF80C10BE36455F9AA7A69CD401", "UnityPlayer.dll|8069E155CECAC6CBD8D2EC4BDB4C97301004B340184B1BB1E3570309509E7042", "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll|3BC2FEC271EE6CDA35E5AC5C39AAE41A15D3EC46D69BAFD0B1644059181D7C30", "OldWorld_Data/globalgamemanagers|0D4FA76A0589723990C03EB1230B159418388B3B79CBA513850F5CB82D713DF7", "OldWorld_Data/Managed/Assembly-CSharp.dll|933C0F901A5CC0C00AB579490E329375AC5987D080CDD00AF50571949DDA6F66", "OldWorld_Data/Managed/TenCrowns.GameCore.dll|8BDFC77C6EF63D974566B052245AF41803E0FE937D3953C6D7647F19A4F1669B", "OldWorld_Data/Managed/UnityEngine.CoreModule.dll|DF9540EB156C2966B56E559D3803D1003E0ABB15B09CCC2BC9122FE654518BB5", "OldWorld_Data/Managed/mscorlib.dll|6C76E06E6D44CF0F39BF59E6A90770968B70093AD4C1572DFBC5E46E431C5FBF", "OldWorld_Data/Managed/System.dll|7019D6B6DBFA07CF30F62E7D3CCB969F70CBF001FD72112938FFB535C7F75D81", "OldWorld_Data/Managed/System.Core.dll|A5E7D47313DA0ECA0B92A901A30498F5E970916FAF63B70B74DD62B09760ED72", "OldWorld_Data/Managed/Newtonsoft.Json.dll|A56146202232958F46BD6A28B5A7DA166AEA123EE0D646735A46E5C341DFBF1F", "OldWorld_Data/Managed/Mohawk.SystemCore.dll|5C5C0F842CB3E1EBDD9483C4254C903E264C2041D486B232353289805BF24B80", "OldWorld_Data/Managed/Unity.Networking.Transport.dll|06C97B2293AE62575EF168B018157899E758BA3CFFECA1861EA853E17E29253E", "OldWorld_Data/Managed/Unity.Collections.dll|3BF66DA0F886A91F1E39EAD6EB593498FF844D6F0DBBF1701D3EB743C152CE22" };
        internal static readonly string[] Libraries = { "BepInEx/core/0Harmony.dll|1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031", "BepInEx/core/0Harmony20.dll|C755A5AB2712915A32F9A850D580A8C1B70FF1653BC76600F2767AA8FFCCC663", "BepInEx/core/BepInEx.dll|8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70", "BepInEx/core/BepInEx.Harmony.dll|00C8F2AC48593E4D45CE4EB26CE4E68B18113C5C489B38B8BF0850F65830D601", "BepInEx/core/BepInEx.Preloader.dll|55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F", "BepInEx/core/HarmonyXInterop.dll|7CE1342D3AFA0334B59A3E38C0AED15E162B9ABE9D46F95F34BE44AF47F3B493", "BepInEx/core/Mono.Cecil.dll|7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6", "BepInEx/core/Mono.Cecil.Mdb.dll|5896D1898F616701FFF18F3B2C71E6B844D2390EF9F41E1C5FCCCE8CB27C698E", "BepInEx/core/Mono.Cecil.Pdb.dll|174DB44A067F58561510AF746F3CAEB032037762C57A31C8D9EE32DB25174984", "BepInEx/core/Mono.Cecil.Rocks.dll|54AC539FB5DDC8B44C0E9ACD0FCB7324F89D1A072EDF8EBC1B06DD691E3D3927", "BepInEx/core/MonoMod.RuntimeDetour.dll|40E49BB314391CD7BDDC2644F8553EEBA92C194B940836B103DF16955C464E0C", "BepInEx/core/MonoMod.Utils.dll|9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9" };
    }
}
