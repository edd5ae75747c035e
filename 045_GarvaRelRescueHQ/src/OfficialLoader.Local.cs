/*
 * Checks that the BepInEx loader and Harmony assemblies on disk and in memory match fixed hashes.
 * It then records the loader's own Harmony patches so that later scans can tell them apart from
 * any other patch. It also validates the game, simulation and emergency objects before a run and
 * watches their fields. OfficialLoaderPatches.BindOnce must run once before Allowed or Intact
 * report success. Owner.Take returns null instead of throwing on any mismatch, while
 * CaptureScripts throws. ModuleGuid reads a compiled assembly's module id straight from its PE
 * bytes, so it can be matched against loaded assemblies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using EMT.Application;
using EMT.Core;
using EMT.Core.Emergencies;
using Newtonsoft.Json.Linq;

namespace GarvaRel.RescueHQ {
    internal static class OfficialLoaderPatches {
        /// <summary>
        /// unityInstance is the preloader's static field holding its Harmony instance; unityHarmony
        /// and unityOwner keep the object and its Id as seen at bind time so Intact can detect a
        /// swap.
        /// </summary>
        private static bool bound; private static FieldInfo unityInstance;
        private static Harmony unityHarmony; private static string unityOwner;
        /// <summary>
        /// DeclaredOnly keeps lookups from resolving to an inherited member with the same name.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// A missing file and a hash mismatch both throw the same error, so callers need not check
        /// existence first.
        /// </summary>
        internal static void VerifyFile(string file, string expected) {
            if (!File.Exists(file) || NativeContract.Hash(File.ReadAllBytes(file)) != expected)
                throw new InvalidOperationException("Official loader file identity changed: " + Path.GetFileName(file));
        }
        /// <summary>
        /// Rejects a null assembly, a dynamic AssemblyBuilder, a wrong simple name, or a location
        /// that differs from the expected file path; paths are compared case-insensitively.
        /// </summary>
        private static void VerifyAssembly(Assembly assembly, string name, string file, string hash) {
            if (assembly == null || assembly is System.Reflection.Emit.AssemblyBuilder || assembly.GetName().Name != name ||
                !string.Equals(Path.GetFullPath(assembly.Location), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Official loaded assembly identity/path changed: " + name);
            // The hash is checked only after the path test, so the bytes hashed are those of the
            // file the assembly claims to come from.
            VerifyFile(file, hash);
            // A second loaded assembly with the same simple name fails the check even if the
            // verified one is correct.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.GetName().Name == name && loaded != assembly) throw new InvalidOperationException("Duplicate official loader assembly: " + name);
        }
        /// <summary>
        /// Throws on any second call; bound turns true only after every check and capture below has
        /// passed.
        /// </summary>
        internal static void BindOnce(string root) {
            if (bound) throw new InvalidOperationException("Official loader already bound.");
            string core = Path.Combine(root, "BepInEx", "core"); Assembly preloader = null;
            // Exactly one loaded BepInEx.Preloader is accepted; with none, preloader stays null
            // and VerifyAssembly rejects it on the next line.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies()) if (loaded.GetName().Name == "BepInEx.Preloader") { if (preloader != null) throw new InvalidOperationException("Duplicate preloader."); preloader = loaded; }
            VerifyAssembly(preloader, "BepInEx.Preloader", Path.Combine(core, "BepInEx.Preloader.dll"), "55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F");
            VerifyAssembly(typeof(BepInEx.Paths).Assembly, "BepInEx", Path.Combine(core, "BepInEx.dll"), "8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70");
            VerifyAssembly(typeof(HarmonyLib.Harmony).Assembly, "0Harmony", Path.Combine(core, "0Harmony.dll"), "1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031");
            // Besides the file hash, the loaded preloader's assembly version and module id must
            // equal fixed values.
            if (preloader.GetName().Version != new Version(5, 4, 23, 5) || preloader.ManifestModule.ModuleVersionId != new Guid("79f09773-f5a2-4b6e-9759-c0f39217b691"))
                throw new InvalidOperationException("Official preloader metadata changed.");
            Type unity = preloader.GetType("BepInEx.Preloader.RuntimeFixes.UnityPatches", true);
            // The preloader keeps its Harmony instance in a static field; the field must exist and
            // be typed Harmony, or binding stops.
            unityInstance = unity.GetField("<HarmonyInstance>k__BackingField", Flags);
            if (unityInstance == null || unityInstance.FieldType != typeof(Harmony)) throw new InvalidOperationException("Official Unity loader owner binding changed.");
            // A null instance is allowed and means no Unity getter patches are captured; a
            // non-null one must carry a non-empty Id.
            unityHarmony = (Harmony)unityInstance.GetValue(null); unityOwner = unityHarmony == null ? null : unityHarmony.Id;
            if (unityHarmony != null) {
                if (string.IsNullOrEmpty(unityOwner)) throw new InvalidOperationException("Official Unity loader owner missing.");
                // Group 1 is the postfix list in All's numbering, so the Location and CodeBase
                // getter callbacks are looked for among postfixes of that owner.
                CaptureKnown(typeof(Assembly).GetProperty("Location").GetGetMethod(), Callback(unity, "GetLocation", typeof(void), typeof(string).MakeByRefType(), typeof(Assembly)), unityOwner, 1);
                CaptureKnown(typeof(Assembly).GetProperty("CodeBase").GetGetMethod(), Callback(unity, "GetCodeBase", typeof(void), typeof(string).MakeByRefType(), typeof(Assembly)), unityOwner, 1);
            }
            // The assembly-load callback must return bool and take an Assembly by reference plus a
            // string; the same callback is expected as a prefix (group 0) on both LoadFile and
            // LoadFrom.
            var harmony = Callback(preloader.GetType("BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix", true), "OnAssemblyLoad", typeof(bool), typeof(Assembly).MakeByRefType(), typeof(string));
            CaptureKnown(typeof(Assembly).GetMethod("LoadFile", new[] { typeof(string) }), harmony, "org.bepinex.fixes.harmonyinterop", 0);
            CaptureKnown(typeof(Assembly).GetMethod("LoadFrom", new[] { typeof(string) }), harmony, "org.bepinex.fixes.harmonyinterop", 0);
            Type trace = preloader.GetType("BepInEx.Preloader.RuntimeFixes.TraceFix", true);
            // Trace.DoTrace is non-public and looked up by exact signature; when the runtime lacks
            // it, the trace callback is simply not recorded.
            MethodInfo doTrace = typeof(System.Diagnostics.Trace).GetMethod("DoTrace", Flags, null, new[] { typeof(string), typeof(Assembly), typeof(string) }, null);
            if (doTrace != null) CaptureKnown(doTrace, Callback(trace, "DoTraceReplacement", typeof(bool), typeof(string), typeof(Assembly), typeof(string)), "com.bepis.bepinex.tracefix", 0);
            bound = true;
        }
        /// <summary>
        /// Returns the static method with exactly these parameter types and return type, or throws,
        /// so a changed loader signature fails binding instead of matching the wrong overload.
        /// </summary>
        private static MethodInfo Callback(Type type, string name, Type result, params Type[] parameters) {
            var method = type.GetMethod(name, Flags, null, parameters, null);
            if (method == null || method.ReturnType != result) throw new InvalidOperationException("Official callback signature changed: " + name);
            return method;
        }
        /// <summary>
        /// Yields every patch on target tagged with its list number: 0 prefixes, 1 postfixes, 2
        /// transpilers, 3 finalizers, 4 IL manipulators. An unpatched method yields nothing.
        /// </summary>
        private static IEnumerable<Tuple<Patch, int>> All(MethodBase target) {
            var info = Harmony.GetPatchInfo(target);
            if (info == null) yield break; int group = 0;
            foreach (var collection in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers, info.ILManipulators }) { foreach (var p in collection) yield return Tuple.Create(p, group); group++; }
        }
        /// <summary>
        /// Adds one Record for each patch on target in the given group whose owner and method
        /// match; if none match, nothing is added and no error is raised.
        /// </summary>
        internal static void CaptureKnown(MethodBase target, MethodInfo callback, string owner, int group) {
            if (target == null || callback == null || string.IsNullOrEmpty(owner)) throw new InvalidOperationException("Incomplete official patch identity.");
            // The patch's index is stored too, so a later re-registration at another position
            // counts as a different patch.
            foreach (var p in All(target)) if (p.Item2 == group && p.Item1.owner == owner && p.Item1.PatchMethod == callback)
                records.Add(new Record { Target = target, Callback = callback, Owner = owner, Group = group, Index = p.Item1.index });
        }
        /// <summary>
        /// One captured loader patch: target method, callback, Harmony owner Id, list number from
        /// All, and Harmony's index for it.
        /// </summary>
        internal sealed class Record { internal MethodBase Target; internal MethodInfo Callback; internal string Owner; internal int Group; internal int Index; }
        private static readonly List<Record> records = new List<Record>();
        /// <summary>
        /// All five parts must be equal; the target is compared separately because a Patch does not
        /// carry it.
        /// </summary>
        private static bool Matches(Record r, MethodBase target, Tuple<Patch, int> patch) {
            return target == r.Target && patch.Item2 == r.Group && patch.Item1.owner == r.Owner && patch.Item1.index == r.Index && patch.Item1.PatchMethod == r.Callback;
        }
        /// <summary>
        /// Before BindOnce finishes no patch is allowed; afterwards only those equal to a captured
        /// record are.
        /// </summary>
        internal static bool Allowed(MethodBase target, Tuple<Patch, int> patch) {
            if (!bound) return false;
            foreach (var r in records) if (Matches(r, target, patch)) return true;
            return false;
        }
        /// <summary>
        /// Holds a key=value description of the first failure found by the latest Intact call, or
        /// an empty string when it passed.
        /// </summary>
        internal static string Mismatch = "";
        internal static bool Intact() {
            Mismatch = "";
            if (!bound) { Mismatch = "kind=unbound-official-loader"; return false; }
            // Fails if the preloader's field now holds another Harmony object, or the same object
            // now reports another Id.
            if (unityInstance != null && (unityInstance.GetValue(null) != unityHarmony ||
                (unityHarmony != null && unityHarmony.Id != unityOwner))) {
                Mismatch = "kind=official-loader-owner-changed"; return false; }
            // Each captured record must still be found at the same list, owner, index and
            // callback; the first missing one is reported and the scan stops.
            foreach (var r in records) {
                bool ok = false;
                foreach (var p in All(r.Target))
                    if (Matches(r, r.Target, p)) ok = true;
                if (!ok) {
                    Mismatch = "kind=missing-official;target=" + r.Target + ";owner=" + r.Owner + ";patch=" + r.Callback;
                    return false;
                }
            }
            return true;
        }
    }

    internal static class Owner {
        /// <summary>
        /// Pairs the game, simulation and ticker with the capture taken over their fields; Current
        /// needs game and ticker still alive and the capture to report itself current.
        /// </summary>
        internal sealed class World {
            internal Game Game; internal Simulation Simulation; internal SimulationTicker Ticker; internal Raw.Capture Capture;
            internal bool Current() { return Raw.Alive(Game) && Raw.Alive(Ticker) && Capture.Current(); }
        }
        /// <summary>
        /// Every check returns null rather than throwing, so callers see only whether the world
        /// could be taken.
        /// </summary>
        internal static World Take(Game game, SimulationTicker ticker, Lifecycle.Intent intent) {
            // The intent must be valid and completed with no coroutines or saves open, and must
            // name this exact game and ticker.
            if (intent == null || !intent.Valid || !intent.Completed || Lifecycle.OpenCoroutines != 0 || Lifecycle.OpenSaves != 0 ||
                intent.Game != game || intent.Ticker != ticker || !Raw.Alive(game) || !Raw.Alive(ticker)) return null;
            var sim = Raw.Get(game, "__simulation") as Simulation; var config = Raw.Get(game, "config");
            if (config == null || (bool)Raw.Get(config, "<IsInEditor>k__BackingField")) return null;
            // The simulation must be exactly Simulation, not a subclass, be the intent's
            // candidate, and be the one both game and ticker point to.
            if (sim == null || sim.GetType() != typeof(Simulation) || sim != intent.Candidate ||
                Raw.Get(ticker, "game") != game || Raw.Get(ticker, "simulation") != sim) return null;
            // Rejects a game showing a loading screen, main menu or intro videos, or with a scene
            // load pending, and a simulation whose state is not NotStarted.
            if ((bool)Raw.Get(game, "<ShowLoadingScreen>k__BackingField") || (bool)Raw.Get(game, "<WaitingForLoadingScreenConfirm>k__BackingField") ||
                (bool)Raw.Get(game, "__isMainMenuvisible") || (bool)Raw.Get(game, "<ShowIntroVideos>k__BackingField") ||
                Raw.Get(game, "loadSceneAsyncOperation") != null || Convert.ToInt32(Raw.Get(sim, "<State>k__BackingField")) != (int)SimulationState.NotStarted) return null;
            if (Raw.Get(game, "<Definitions>k__BackingField") != intent.SourceDefinitions || Raw.Get(sim, "<Definitions>k__BackingField") != intent.CandidateDefinitions || Raw.Get(sim, "<Scenario>k__BackingField") != intent.Scenario) return null;
            var mods = Raw.Get(sim, "<ModNames>k__BackingField") as string[];
            // The simulation must list exactly one mod named mainmod, and the game must report its
            // active mods loaded.
            if (mods == null || mods.Length != 1 || mods[0] != "mainmod" || !(bool)Raw.Get(game, "<ActiveModsSuccessfullyLoaded>k__BackingField")) return null;
            if (intent.Scenario.GetType().Assembly.GetName().Name != "EMT.Modding" || intent.Scenario.GetType().FullName != "EMT.Modding.Scenarios+ScenarioDef") return null;
            // After all checks pass, the fields read above plus the economy, reputation, emergency
            // and statistics references are passed to Watch so later changes can be compared.
            var cap = new Raw.Capture().Watch(game, "__simulation", "<Definitions>k__BackingField", "<ActiveMods>k__BackingField", "<ActiveModsSuccessfullyLoaded>k__BackingField", "<ShowLoadingScreen>k__BackingField", "<WaitingForLoadingScreenConfirm>k__BackingField", "__isMainMenuvisible", "<ShowIntroVideos>k__BackingField", "loadSceneAsyncOperation")
                .Watch(ticker, "game", "simulation").Watch(sim, "<State>k__BackingField", "<Definitions>k__BackingField", "<Scenario>k__BackingField", "<EconomySystem>k__BackingField", "<ReputationSystem>k__BackingField", "<EmergencyManager>k__BackingField", "<WeeklyStatistics>k__BackingField", "<ModNames>k__BackingField");
            cap.Watch(intent.CandidateDefinitions, "<TicksPerDay>k__BackingField", "<TicksPerShift>k__BackingField", "<ShiftTickOffset>k__BackingField")
                .Watch(game, "config").Watch(config, "<IsInEditor>k__BackingField", "<FsharpCompiler>k__BackingField", "<CacheDirectory>k__BackingField");
            // Every instance field of the scenario object is watched, public or not, so a change
            // to any of its fields is seen.
            foreach (FieldInfo f in intent.Scenario.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) cap.Watch(intent.Scenario, f.Name);
            // The Raw.Subscribers check on the simulation and its economy and reputation systems
            // must pass, or no World is returned.
            if (!Raw.Subscribers(sim, sim.EconomySystem, sim.ReputationSystem)) return null;
            foreach (var o in new object[] { sim, sim.EconomySystem, sim.ReputationSystem }) cap.Delegates(o);
            return new World { Game = game, Simulation = sim, Ticker = ticker, Capture = cap };
        }
        internal static readonly HashSet<System.Reflection.Assembly> ScriptAssemblies = new HashSet<System.Reflection.Assembly>();
        /// <summary>
        /// Throws on any mismatch, and only refills ScriptAssemblies once the file checks pass.
        /// </summary>
        internal static void CaptureScripts(Game game) {
            NativeContract.VerifyScripts();
            var config = Raw.Get(game, "config"); var cache = (DirectoryInfo)Raw.Get(config, "<CacheDirectory>k__BackingField");
            // The configured compiler path must equal ScriptCompiler/ScriptCompiler.exe under
            // NativeContract.Root, compared case-insensitively.
            if (!string.Equals(((FileInfo)Raw.Get(config, "<FsharpCompiler>k__BackingField")).FullName, Path.Combine(NativeContract.Root, "ScriptCompiler", "ScriptCompiler.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unknown native compiler path.");
            var outputs = Directory.GetFiles(Path.Combine(cache.FullName, "FSX"), "*.dll"); if (outputs.Length != 1) throw new InvalidOperationException("Only one native MainMod compilation is supported.");
            var lines = File.ReadAllLines(Path.ChangeExtension(outputs[0], ".fsx")); var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each NativeHashes.Scripts entry names a path before its first '|'; a script whose
            // first line starts with //IGNORE is left out of the expected set.
            foreach (var item in NativeHashes.Scripts) { var full = Path.GetFullPath(Path.Combine(NativeContract.Root, item.Split('|')[0])); using (var r = File.OpenText(full)) if (!r.ReadLine().StartsWith("//IGNORE")) expected.Add(full); }
            if (lines.Length != expected.Count) throw new InvalidOperationException("Native script loader inventory changed.");
            // Each line must have the form #load "path"; Substring(7, Length - 8) drops the
            // seven-character prefix and the closing quote, so #load "a.fsx" (13 chars) gives
            // a.fsx. Remove fails on an unknown or repeated path.
            foreach (var line in lines) { if (!line.StartsWith("#load \"") || !line.EndsWith("\"")) throw new InvalidOperationException("Unknown script directive."); var path = Path.GetFullPath(line.Substring(7, line.Length - 8)); if (!expected.Remove(path)) throw new InvalidOperationException("Unknown or duplicate script input."); }
            if (expected.Count != 0) throw new InvalidOperationException("Missing native script input.");
            // The compiled DLL's module id is matched against loaded non-dynamic assemblies, and
            // exactly one must match.
            var compiled = ModuleGuid(File.ReadAllBytes(outputs[0]));
            ScriptAssemblies.Clear();
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (!loaded.IsDynamic && loaded.ManifestModule.ModuleVersionId == compiled) ScriptAssemblies.Add(loaded);
            if (ScriptAssemblies.Count != 1) throw new InvalidOperationException("Current compiled MainMod identity unavailable.");
        }
        /// <summary>
        /// Reads the module version id from raw PE bytes without loading the assembly, by following
        /// the PE and metadata headers.
        /// </summary>
        internal static Guid ModuleGuid(byte[] raw) {
            using (var stream = new MemoryStream(raw)) using (var reader = new System.IO.BinaryReader(stream)) {
                // 0x3C holds the PE signature offset; the section count sits 6 bytes past it and
                // the optional header size 20 bytes past it.
                stream.Position = 0x3C; int pe = reader.ReadInt32(); stream.Position = pe + 6; int sections = reader.ReadUInt16(); stream.Position = pe + 20; int optional = reader.ReadUInt16();
                // Magic 0x20B marks PE32+, whose data directories start at 112 instead of 96; the
                // CLI header is directory 14, so 14 × 8 = 112 more bytes in.
                stream.Position = pe + 24; bool plus = reader.ReadUInt16() == 0x20B; stream.Position = pe + 24 + (plus ? 112 : 96) + 112; int metaRva = reader.ReadInt32();
                // Maps an RVA to a file offset through the 40-byte section headers: skip the
                // 8-byte name, read size, address, raw size and raw pointer, skip 16.
                Func<int, int> toOffset = (rv) => {
                    stream.Position = pe + 24 + optional;
                    for (int i = 0; i < sections; i++) {
                        stream.Position += 8; int vsize = reader.ReadInt32(), va = reader.ReadInt32(), rsize = reader.ReadInt32(), rptr = reader.ReadInt32(); stream.Position += 16;
                        if (rv >= va && rv - va < Math.Max(vsize, rsize)) return rptr + rv - va;
                    }
                    throw new System.IO.InvalidDataException("RVA outside PE sections.");
                };
                // The metadata RVA sits 8 bytes into the CLI header; the version length is at root
                // + 12.
                stream.Position = toOffset(metaRva) + 8; int meta = toOffset(reader.ReadInt32()); stream.Position = meta + 12; int version = reader.ReadInt32();
                // The version string is padded to four bytes, so a length of 13 puts the flags at
                // root + 16 + 16; the stream count follows the flags.
                stream.Position = meta + 16 + ((version + 3) & ~3); reader.ReadUInt16(); int streams = reader.ReadUInt16(); int table = 0, guid = 0;
                // Stream headers are offset, size and a zero-ended name padded to four; only the
                // table stream and the GUID heap offsets are kept.
                for (int i = 0; i < streams; i++) { int off = reader.ReadInt32(); reader.ReadInt32(); var name = new System.Collections.Generic.List<byte>(); byte b; while ((b = reader.ReadByte()) != 0) name.Add(b); stream.Position = (stream.Position + 3) & ~3L; var n = Encoding.ASCII.GetString(name.ToArray()); if (n == "#~" || n == "#-") table = meta + off; if (n == "#GUID") guid = meta + off; }
                if (table == 0 || guid == 0) throw new System.IO.InvalidDataException("Missing metadata streams.");
                // The heap-size byte sits 6 bytes into the table stream, followed by the 64-bit
                // valid mask and the sorted mask; each set bit adds one 4-byte row count.
                stream.Position = table + 6; byte heap = reader.ReadByte(); reader.ReadByte(); ulong valid = reader.ReadUInt64(); reader.ReadUInt64();
                for (int i = 0; i < 64; i++) if (((long)valid & (1L << i)) != 0) reader.ReadUInt32();
                // The module row begins with a 2-byte generation; name and GUID indexes are 4
                // bytes when heap bits 0 and 1 are set.
                stream.Position += 2 + ((heap & 1) != 0 ? 4 : 2); uint index = (heap & 2) != 0 ? reader.ReadUInt32() : reader.ReadUInt16();
                if (index == 0) throw new System.IO.InvalidDataException("Missing module MVID.");
                // GUID heap indexes start at 1, so index 1 reads the first 16 bytes.
                stream.Position = guid + 16 * (index - 1); return new Guid(reader.ReadBytes(16));
            }
        }
        /// <summary>
        /// Returns null unless the emergency is exactly Emergency, belongs to sim, is not disposed
        /// and is Resolving.
        /// </summary>
        internal static Raw.Capture Emergency(Simulation sim, Emergency e) {
            if (e == null || e.GetType() != typeof(Emergency) || Raw.Get(e, "<Simulation>k__BackingField") != sim || (bool)Raw.Get(e, "<IsDisposed>k__BackingField") || Convert.ToInt32(Raw.Get(e, "<State>k__BackingField")) != (int)EmergencyState.Resolving) return null;
            // The emergency must appear exactly once in the manager's list and pass
            // Raw.Subscribers.
            object em = Raw.Get(sim, "<EmergencyManager>k__BackingField"); object col = Raw.Get(em, "emergencies"); object list = Raw.Get(col, "list"); if (Raw.ListReferences(list, e) != 1 || !Raw.Subscribers(e)) return null;
            object def = Raw.Get(e, "<Def>k__BackingField"); if (def == null || def.GetType().Assembly.GetName().Name != "EMT.Modding" || def.GetType().FullName != "EMT.Modding.Emergencies+EmergencyDef") return null;
            // The list's _items, _size and _version are watched along with the emergency's own
            // fields, and its delegates are captured.
            var cap = new Raw.Capture().Watch(sim, "<EmergencyManager>k__BackingField").Watch(em, "emergencies").Watch(col, "list").Watch(list, "_items", "_size", "_version").Watch(e, "<Simulation>k__BackingField", "<Def>k__BackingField", "<Id>k__BackingField", "<IsDisposed>k__BackingField", "<State>k__BackingField", "<TicksInResolution>k__BackingField", "<SuccessChance>k__BackingField").Delegates(e);
            foreach (FieldInfo f in def.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) cap.Watch(def, f.Name);
            return cap;
        }
    }
}
