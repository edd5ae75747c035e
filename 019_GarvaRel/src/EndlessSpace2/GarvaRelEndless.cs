/*
 * Loads a BepInEx plugin for Endless Space 2 that patches a fixed set of game methods and serves
 * single-player resource requests through an EngineBridge. Awake checks the configuration and game
 * files, then NativeHooks.Install resolves every declared method, verifies its IL against a
 * recorded shape and patches it. The prefix and finalizer hooks open and close SourceGraph scopes,
 * and inserted Witness calls mark fixed IL offsets. Plugin.Pump refreshes the cached World
 * snapshot when no hooked call is running. Execute adds dust or influence by calling the game's
 * own treasury method while PrimitiveStores.Current holds the checks for that one request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.EndlessSpace2
{
    /// <summary>
    /// Resolves declared game methods, checks them and installs the Harmony hooks; the Bound map,
    /// keyed by the resolved method, is shared by every hook below.
    /// </summary>
    internal static class NativeHooks
    {
        internal const string Id = "lanrenix.endlessspace2.singleplayer";
        internal static readonly Dictionary<MethodBase, BoundMethod> Bound = new Dictionary<MethodBase, BoundMethod>();
        private static readonly Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>(StringComparer.Ordinal);
        internal static Type GameType(string name) { return Assemblies["Assembly-CSharp.dll"].GetType(name, true); }
        internal static Type FirstType(string name) { return Assemblies["Assembly-CSharp-firstpass.dll"].GetType(name, true); }
        /// <summary>
        /// Linear scan of Bound, so it only finds methods bound by Install; an unknown id throws
        /// with the id in hex.
        /// </summary>
        internal static MethodBase Method(int id) { foreach (KeyValuePair<MethodBase, BoundMethod> pair in Bound) if (pair.Value.Id == id) return pair.Key; throw new MissingMethodException(id.ToString("X")); }
        /// <summary>
        /// Must run before any call to Method, GameType or FirstType, because those read the maps
        /// filled here.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // Picks the three game assemblies by file name; a second assembly with the same name
            // throws rather than leaving the lookup ambiguous.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) { string file = assembly.GetName().Name + ".dll"; if (file == "Assembly-CSharp.dll" || file == "Assembly-CSharp-firstpass.dll" || file == "Amplitude.dll") { if (Assemblies.ContainsKey(file)) throw new InvalidOperationException("Mehrdeutige Originalassembly."); Assemblies.Add(file, assembly); } }
            foreach (BoundMethod binding in Declarations.Methods)
            {
                // Declared nested type names use '/', while Reflection's GetType expects '+'.
                Type declaring = Assemblies[binding.Assembly].GetType(binding.Type.Replace('/', '+'), true); MethodBase method = null;
                // A method matches only when its computed key equals the declared key; two
                // matching methods throw.
                foreach (MethodInfo candidate in declaring.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)) if (InstructionContract.MethodKey(candidate) == binding.Key) { if (method != null) throw new InvalidOperationException("Mehrdeutige Methode."); method = candidate; }
                foreach (ConstructorInfo candidate in declaring.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)) if (InstructionContract.MethodKey(candidate) == binding.Key) method = candidate;
                if (method == null) throw new MissingMethodException(binding.Key); InstructionContract.DemandMetadata(method, binding);
                // Any existing owner makes the exact original body indeterminate.
                Patches project = Harmony.GetPatchInfo(method); if (project != null && project.Owners.Count != 0) throw new InvalidOperationException("Bereits veränderte Originalmethode."); InstructionContract.Demand(method, PatchProcessor.GetOriginalInstructions(method), binding.Shape); Bound.Add(method, binding);
            }
            int[] materialStores = { 11312, 11340 };
            // Both ids equal the two skipped in the loop below (0x2C30 is 11312, 0x2C4C is 11340),
            // so these methods get only the store transpiler and the PrimitiveStores finalizer,
            // without scope hooks.
            foreach (int id in materialStores) harmony.Patch(Method(id), null, null, transpiler: new HarmonyMethod(typeof(NativeHooks), "StoreTransform"), finalizer: new HarmonyMethod(typeof(PrimitiveStores), "Finally"));
            foreach (KeyValuePair<MethodBase, BoundMethod> item in Bound)
            {
                // Only three ids get a postfix: 0x62 records its object result, 0x66 and 0x7CA3
                // their bool result, both into the scope opened by Prefix.
                if (item.Value.Id == 0x2C30 || item.Value.Id == 0x2C4C) continue; HarmonyMethod postfix = item.Value.Id == 0x62 ? new HarmonyMethod(typeof(NativeHooks), "ObjectResult") : (item.Value.Id == 0x66 || item.Value.Id == 0x7CA3) ? new HarmonyMethod(typeof(NativeHooks), "BooleanResult") : null;
                harmony.Patch(item.Key, prefix: new HarmonyMethod(typeof(NativeHooks), "Prefix"), postfix: postfix, transpiler: new HarmonyMethod(typeof(NativeHooks), "Transform"), finalizer: new HarmonyMethod(typeof(NativeHooks), "Final"));
            }
        }
        /// <summary>
        /// __state is null whenever Prefix did not open a scope, so nothing is recorded then.
        /// </summary>
        private static void ObjectResult(object __result, SourceGraph.Scope __state) { if (__state != null) __state.Returned = __result; }
        private static void BooleanResult(bool __result, SourceGraph.Scope __state) { if (__state != null) __state.ReturnTrue = __result; }
        /// <summary>
        /// Checks the IL shape again at patch time before PrimitiveStores rewrites the stores.
        /// </summary>
        private static IEnumerable<CodeInstruction> StoreTransform(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            BoundMethod binding = Bound[__originalMethod]; List<CodeInstruction> list = new List<CodeInstruction>(instructions); InstructionContract.Demand(__originalMethod, list, binding.Shape);
            return PrimitiveStores.Transform(list, __originalMethod, generator);
        }
        /// <summary>
        /// Opens a SourceGraph scope only while installing or installed and not terminal; otherwise
        /// __state stays null and Final passes the exception through.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out SourceGraph.Scope __state)
        {
            // The active wave is read before Enter so that, if Enter throws, that same wave is
            // retired and the game call still proceeds.
            __state = null; if (!(Plugin.Installed || Plugin.Installing) || Plugin.Terminal) return; Authority.Wave wave = SourceGraph.Authority.Active;
            try { __state = SourceGraph.Enter(Bound[__originalMethod].Id, __instance, __args); } catch { SourceGraph.Authority.Retire(wave); }
        }
        /// <summary>
        /// Always returns the incoming exception, so the game's own failure is neither hidden nor
        /// replaced. A completed Leave leads to a full Pump; otherwise SafePump runs, which pumps
        /// only when every check on the scope's frame holds. A failure inside retires the scope's
        /// wave.
        /// </summary>
        private static Exception Final(Exception __exception, SourceGraph.Scope __state, object[] __args) { if (__state == null) return __exception; try { bool completed = SourceGraph.Leave(__state, __exception, __args); if (completed) Plugin.Pump(); else Plugin.SafePump(__state); } catch { SourceGraph.Authority.Retire(__state.Wave); } return __exception; }
        /// <summary>
        /// Called from inserted IL; any failure in Mark is swallowed and retires the wave of the
        /// innermost open scope, if any.
        /// </summary>
        private static void Witness(int id, int offset, object instance) { if (Plugin.Terminal) return; try { SourceGraph.Mark(id, offset, instance); } catch { SourceGraph.Scope head = SourceGraph.Head; if (head != null) SourceGraph.Authority.Retire(head.Wave); } }
        /// <summary>
        /// Marks the offsets whose Witness call goes after the instruction; every other marker
        /// offset gets its call before it.
        /// </summary>
        private static bool After(int id, int offset) { return (id == 0x11FC4 && (offset == 0x37 || offset == 0x42D)) || (id == 0x12001 && (offset == 0x14D || offset == 0x316)); }
        /// <summary>
        /// Lists the IL offsets per bound id where Transform inserts a Witness call; ids not listed
        /// get none.
        /// </summary>
        private static int[] Markers(int id)
        {
            switch (id)
            {
                case 0x3DD2: return new[] { 0x10C, 0x136 }; case 0x3DD8: return new[] { 0x9F }; case 0x12001: return new[] { 0x14D, 0x316, 0x3FF }; case 0x12006: return new[] { 0x11 }; case 0x11FC4: return new[] { 0x37, 0x277, 0x300, 0x42D, 0x7DE }; case 0x11FCC: return new[] { 0xB57 }; case 0x11FB8: return new[] { 0x237 }; case 0xEC78: return new[] { 0xC9 }; case 0xEA8E: return new[] { 0xA2 }; case 0x2A59: return new[] { 0x2FD }; case 0x69: return new[] { 0x13 }; case 0x34E2: return new[] { 0xDA, 0x102, 0x12E, 0x17D }; case 0x7CA8: return new[] { 0xE8 }; case 0x66: return new[] { 0x42 }; case 0xEBD9: return new[] { 0x39 }; case 0xEBD2: return new[] { 0x103 }; case 0x2823: return new[] { 0x24 }; case 0x281C: return new[] { 0x25 };
            } return new int[0];
        }
        /// <summary>
        /// Each instruction is matched to its IL offset by position, so the instruction count must
        /// equal binding.Offsets exactly or the patch fails.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            BoundMethod binding = Bound[__originalMethod]; List<CodeInstruction> list = new List<CodeInstruction>(instructions); InstructionContract.Demand(__originalMethod, list, binding.Shape); if (list.Count != binding.Offsets.Length) throw new InvalidOperationException("Originalordinalbindung weicht ab."); HashSet<int> positions = new HashSet<int>(Markers(binding.Id)); MethodInfo method = AccessTools.Method(typeof(NativeHooks), "Witness");
            for (int ordinal = 0; ordinal < list.Count; ordinal++)
            {
                // Example: for id 0x11FC4, offset 0x277 is a marker not in After, so the call goes
                // before the instruction; offset 0x37 is in After, so it goes after.
                CodeInstruction instruction = list[ordinal]; int offset = binding.Offsets[ordinal]; bool store = positions.Contains(offset); bool after = After(binding.Id, offset);
                if (store && !after)
                {
                    // Labels and exception blocks move onto the first inserted instruction, so
                    // jumps to the target and try-region bounds include the Witness call.
                    CodeInstruction first = new CodeInstruction(OpCodes.Ldc_I4, binding.Id); first.labels.AddRange(instruction.labels); instruction.labels.Clear(); first.blocks.AddRange(instruction.blocks); instruction.blocks.Clear(); yield return first;
                    // Pushes id, offset and argument 0 as the instance, matching Witness(int, int,
                    // object).
                    yield return new CodeInstruction(OpCodes.Ldc_I4, offset); yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, method);
                }
                yield return instruction;
                // For id 0x465F at offset 0xAF, passes locals 0 to 4 and the float that argument 4
                // points to (Ldind_R4 dereferences it) to PrimitiveStores.CaptureCap.
                if (binding.Id == 0x465F && offset == 0xAF) { yield return new CodeInstruction(OpCodes.Ldloc_0); yield return new CodeInstruction(OpCodes.Ldloc_1); yield return new CodeInstruction(OpCodes.Ldloc_2); yield return new CodeInstruction(OpCodes.Ldloc_3); yield return new CodeInstruction(OpCodes.Ldloc, 4); yield return new CodeInstruction(OpCodes.Ldarg, 4); yield return new CodeInstruction(OpCodes.Ldind_R4); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PrimitiveStores), "CaptureCap")); }
                if (store && after) { yield return new CodeInstruction(OpCodes.Ldc_I4, binding.Id); yield return new CodeInstruction(OpCodes.Ldc_I4, offset); yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, method); }
            }
        }
    }
    /// <summary>
    /// Entry point: owns the Harmony instance, the bridge and the static state that the hooks and
    /// the request path share.
    /// </summary>
    [BepInPlugin("lanrenix.endlessspace2.singleplayer", "Lanrenix Endless Space 2 Singleplayer", "0.1.0")]
    [BepInProcess("EndlessSpace2.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Managed id of the thread that ran Awake; OnThread compares against it.
        /// </summary>
        internal static int GameThread;
        internal static bool Installed;
        internal static bool Installing;
        /// <summary>
        /// Once set, hooks and pumps stop doing work; nothing in this class clears it again.
        /// </summary>
        internal static bool Terminal;
        internal static EngineBridge Bridge;
        internal static World CurrentWorld;
        /// <summary>
        /// Last snapshot reply; null means no world is ready, and Mode and read requests depend on
        /// it.
        /// </summary>
        private static Reply cached;
        private Harmony harmony;
        internal static bool OnThread { get { return Thread.CurrentThread.ManagedThreadId == GameThread; } }
        /// <summary>
        /// Any failure sets Terminal and undoes patches and the bridge, leaving the game
        /// unmodified.
        /// </summary>
        private void Awake()
        {
            GameThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                if (!Bootstrap.Verify(Path.Combine(Paths.ConfigPath, "BepInEx.cfg"))) throw new InvalidOperationException("Frühe Lanrenix-Konfiguration fehlt oder weicht ab.");
                // Installing is true during NativeHooks.Install so hooks firing meanwhile still
                // open scopes; the bridge is only created once every patch is in place.
                NativeFiles.Verify(Paths.GameRootPath); Installing = true; harmony = new Harmony(NativeHooks.Id); NativeHooks.Install(harmony); Installing = false; Bridge = new EngineBridge("endlessspace2", Execute, Stop, Mode, null, true, SourceGraph.Authority.Fence); Installed = true;
            }
            catch (Exception error) { Installing = false; Terminal = true; Installed = false; Logger.LogError(error); Cleanup(); }
        }
        /// <summary>
        /// Reports single-player only with a cached snapshot and a current active wave; anything
        /// else is Unknown.
        /// </summary>
        internal static PlayMode Mode() { return !Terminal && cached != null && SourceGraph.Authority.Identity(SourceGraph.Authority.Active) ? PlayMode.SinglePlayer : PlayMode.Unknown; }
        /// <summary>
        /// Drops the world and snapshot and suspends the bridge until it is marked ready again.
        /// </summary>
        internal static void SourceChanged() { CurrentWorld = null; cached = null; if (Bridge != null) Bridge.SuspendUntilReady(null); }
        internal static void Busy() { if (Bridge != null) Bridge.BeginOrdinarySave(); }
        internal static void Stop() { if (Bridge != null) { Bridge.BeginOrdinarySave(); Bridge.EndOrdinarySave(); } }
        internal static void Pump()
        {
            // Runs only on the game thread with no hooked call open; if the world is missing or
            // its wave is not pure, the active wave is retired and all cached state is dropped.
            if (!OnThread || !Installed || Terminal || SourceGraph.Head != null) return; World world = World.Take(SourceGraph.Authority, SourceGraph.Repository); if (world == null || !SourceGraph.Authority.Pure(world.Wave)) { SourceGraph.Authority.Retire(SourceGraph.Authority.Active); SourceChanged(); return; }
            // The snapshot is refreshed before General is checked; the bridge is only marked ready
            // and pumped if the world is still the same.
            CurrentWorld = world; cached = Snapshot(world); if (!General(world)) return; if (!Bridge.AdmissionReady) Bridge.TryMarkReady(Bridge.AdmissionEpoch); Bridge.EndOrdinarySave(); Bridge.Pump();
        }
        internal static void SafePump(SourceGraph.Scope scope)
        {
            // Pumps the bridge only when every listed condition holds on the scope's frame and
            // session; any failing one returns without effect.
            Authority.Frame frame = scope.Frame; if (frame == null || scope.Failed || frame.Failed || SourceGraph.Head != null || !OnThread || Bridge == null || cached == null || !SourceGraph.Authority.Identity(frame.Wave) || frame.Session != SourceGraph.Session || Raw.Auto(scope.Instance, "Session") != frame.Session || !frame.SessionNormal || !frame.ServerNormal || !frame.ClientNormal) return; Bridge.Pump();
        }
        /// <summary>
        /// Takes a fresh World and requires it to equal the given one, with a pure wave, on the
        /// game thread.
        /// </summary>
        internal static bool General(World world) { World current = World.Take(SourceGraph.Authority, SourceGraph.Repository); return world.Same(current) && SourceGraph.Authority.Pure(world.Wave) && !Terminal && OnThread; }
        internal static void CheckIngress(SourceGraph.Scope scope, object instance)
        {
            // Acts only when the instance is the session's game server or the server's or client's
            // MessageBox. The remote id is read per hook id, and the call is rejected when either
            // id is zero or the two differ: local 5 and remote 5 pass, remote 7 invalidates the
            // session. Ingress is recorded in both cases.
            World world = CurrentWorld; object candidate = SourceGraph.OpeningSession ?? SourceGraph.Session; if (candidate == null) return; object server = Raw.Auto(candidate, "GameServer"); object client = Raw.Auto(candidate, "GameClient"); bool callbackHost = instance == server; bool callbackSocket = instance == Raw.Auto(server, "MessageBox") || instance == Raw.Auto(client, "MessageBox"); if (!(callbackHost || callbackSocket)) return; ulong local = Raw.Id(Raw.Auto(candidate, "SteamIDUser")); ulong remote = 0; if (scope.Id == 0x281C) remote = Raw.Id(scope.Args[0]); else if (scope.Id == 0xEBD2) remote = Raw.Id(scope.Args[1]); else if (scope.Id == 0x2823) remote = Raw.Id(Raw.Auto(scope.Args[1], "SteamIDRemote")); else remote = (ulong)Raw.Get(Raw.Auto(scope.Args[1], "Message"), "m_steamIDRemote"); bool reject = local == 0 || remote == 0 || remote != local; SourceGraph.Ingress(candidate, local, remote); if (reject && Bridge != null) Bridge.InvalidateSession();
        }
        /// <summary>
        /// Builds a resource key by the implicit string conversion of the type of parameter 1 of
        /// method 0x4645.
        /// </summary>
        private static object Resource(string value) { Type type = NativeHooks.Method(0x4645).GetParameters()[1].ParameterType; MethodInfo method = type.GetMethod("op_Implicit", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null); return method.Invoke(null, new object[] { value }); }
        private static object Property(World world, object resource) { MethodInfo method = world.Simulation.GetType().GetMethod("GetProperty", BindingFlags.Instance | BindingFlags.Public, null, new[] { resource.GetType() }, null); return method.Invoke(world.Simulation, new[] { resource }); }
        private static float Value(object property) { return (float)property.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public).GetValue(property, null); }
        /// <summary>
        /// A value is added only when its property exists, so a missing resource is absent from
        /// Values rather than zero.
        /// </summary>
        private static Reply Snapshot(World world) { object money = Property(world, Resource("EmpireMoney")); object influence = Property(world, Resource("EmpireEmpirePoint")); Reply reply = new Reply { Version = "0.1.0", Capabilities = new[] { "dust-add", "influence-add" } }; if (money != null) reply.Values["dust-add"] = Value(money); if (influence != null) reply.Values["influence-add"] = Value(influence); return reply; }
        /// <summary>
        /// Accepts hello, read, stop and change with operation Add on dust-add or influence-add;
        /// everything else throws.
        /// </summary>
        internal static Reply Execute(Request request)
        {
            // Amount must be positive, finite and no larger than float.MaxValue, since it is later
            // cast to float.
            if (request.Type == "hello" || request.Type == "read") { if (cached == null || !SourceGraph.Authority.Identity(SourceGraph.Authority.Active)) throw new OfflineOnlyException(PlayMode.Loading, ""); return Copy(cached); } if (request.Type == "stop") { Stop(); return Copy(cached); } if (request.Type != "change" || request.Operation != "Add" || (request.Id != "dust-add" && request.Id != "influence-add")) throw new ArgumentException("Unbekannter Ressourcenauftrag."); if (double.IsNaN(request.Amount) || double.IsInfinity(request.Amount) || request.Amount <= 0 || request.Amount > float.MaxValue) throw new ArgumentException("Positiven endlichen Betrag angeben."); World world = CurrentWorld; if (world == null || !General(world) || !Bridge.IsAdmissionCurrent(request.AcceptedTicket)) throw new OfflineOnlyException(PlayMode.Loading, "");
            // Only the five exact property types listed pass (subclasses fail the == test). The
            // sum must change the float: with expected 1e8 and requested 1 the float sum stays
            // 1e8, so the request is rejected. The property must sit in exactly one slot of the
            // simulation's property array with a sealed descriptor, and the witnessed stock must
            // still equal expected. PrimitiveMembership repeats these checks whenever the store
            // hooks call it.
            Authority authority = SourceGraph.Authority; Authority.Ticket ticket = authority.Admit(request.AcceptedTicket, request.AcceptedTicket.Deadline); if (ticket == null) throw new OfflineOnlyException(PlayMode.Loading, ""); object resource = Resource(request.Id == "dust-add" ? "EmpireMoney" : "EmpireEmpirePoint"); object property = Property(world, resource); if (property == null) throw new ArgumentException("Ressource ist im eigenen Reich nicht verfügbar."); Type type = property.GetType(); bool exact = false; foreach (string name in new[] { "Amplitude.Unity.Simulation.SimulationProperty_DefaultProperty", "Amplitude.Unity.Simulation.Properties.SimulationProperty_PropertyWithMax", "Amplitude.Unity.Simulation.Properties.SimulationProperty_PropertyWithMin", "Amplitude.Unity.Simulation.Properties.SimulationProperty_PropertyWithMinAndMax", "Amplitude.Unity.Simulation.SimulationProperty_Proportional" }) if (type == NativeHooks.FirstType(name)) exact = true; if (!exact) throw new ArgumentException("Diese Ressourcenart ist nicht unterstützt."); float expected = Value(property); float requested = (float)request.Amount; if (!PrimitiveStores.Finite(expected) || !PrimitiveStores.Finite(requested) || requested <= 0 || !PrimitiveStores.Finite(expected + requested) || expected + requested <= expected) throw new ArgumentException("Betrag verändert den Ressourcenbestand nicht."); object properties = Raw.Get(world.Simulation, "properties"); Array array = Raw.Get(properties, "Data") as Array; if (array == null) throw new ArgumentException("Ressourcenbestand fehlt."); int index = -1; for (int owned = 0; owned < array.Length; owned++) if (array.GetValue(owned) == property) { if (index != -1) throw new ArgumentException("Mehrdeutiger Ressourcenbestand."); index = owned; } if (index < 0) throw new ArgumentException("Ressource gehört nicht zum eigenen Reich."); object descriptor = Raw.Get(property, "InternalPropertyDescriptor"); if (descriptor == null || !Raw.Bool(descriptor, "<IsSealed>k__BackingField")) throw new ArgumentException("Ressource ist derzeit nicht buchbar."); PropertyWitness witness = new PropertyWitness(array, key => Property(world, key), world.Simulation); PropertyWitness.Node stock = witness.Bind(property); if (stock.Value() != expected) throw new InvalidOperationException("Ressourcenbestand hat sich geändert."); PrimitiveStores.Context context = new PrimitiveStores.Context { Authority = authority, Ticket = ticket, Physical = request.AcceptedTicket, Bridge = Bridge, BridgeTicket = request.AcceptedTicket, Property = property, PropertyArray = array, ExactType = type, Expected = expected, Requested = requested, Witness = witness, Stock = stock, PrimitiveMembership = () => world.PrimitiveCurrent() && Raw.Get(Raw.Get(world.Simulation, "properties"), "Data") == array && array.GetValue(index) == property && Raw.Get(property, "InternalPropertyDescriptor") == descriptor && Raw.Bool(descriptor, "<IsSealed>k__BackingField") }; PrimitiveStores.Current = context;
            try {
                // The game's own treasury method performs the change; the store hooks read
                // PrimitiveStores.Current during this call.
                bool stored = (bool)NativeHooks.Method(0x4645).Invoke(world.Treasury, new object[] { world.Simulation, resource, (float)request.Amount, false });
                // Success needs a true return, a recorded store, no failure, a grown value and a
                // still-current world, ticket and admission; Result is the observed increase, not
                // the requested amount.
                if (!stored || !context.ValueStored || context.Failed) throw new InvalidOperationException(context.Modified ? "Ressourcenänderung wurde nur teilweise ausgeführt; nicht wiederholen." : "Ressourcenänderung ist aktuell nicht möglich."); Reply reply = Snapshot(world); float later = Value(property); if (!PrimitiveStores.Finite(later) || later <= expected || !PrimitiveStores.Finite(later - expected) || !General(world) || !world.PrimitiveCurrent() || !authority.TicketCurrent(ticket, request.AcceptedTicket) || !Bridge.IsAdmissionCurrent(request.AcceptedTicket)) throw new InvalidOperationException("Ressourcenänderung nicht mehr sicher bestätigt; nicht wiederholen."); reply.Result = later - expected; cached = reply; return reply;
            }
            catch { if (context.Modified || context.Failed || !General(world)) authority.Retire(world.Wave); throw; }
            finally { PrimitiveStores.Finally(null); PrimitiveStores.Current = null; }
        }
        /// <summary>
        /// A null source yields a loading error reply; otherwise Values is copied into a new
        /// dictionary, so callers cannot change the cached reply's values.
        /// </summary>
        private static Reply Copy(Reply source) { return source == null ? new Reply { Ok = false, ErrorCode = "loading", Error = "Eigener Spielstand wird geladen." } : new Reply { Version = source.Version, Capabilities = source.Capabilities, Values = new Dictionary<string,double>(source.Values), Result = source.Result }; }
        /// <summary>
        /// Unpatch errors are only logged so disposal still completes.
        /// </summary>
        private void Cleanup() { if (Bridge != null) Bridge.Dispose(); if (harmony != null) { try { harmony.UnpatchSelf(); } catch (Exception error) { Logger.LogError(error); } } }
        /// <summary>
        /// Sets Terminal first so hooks still firing during unpatching do nothing.
        /// </summary>
        private void OnDestroy() { Terminal = true; Installed = false; SourceGraph.Authority.Retire(SourceGraph.Authority.Active); Cleanup(); }
    }
    /// <summary>
    /// An ArgumentException subtype carrying only a message.
    /// </summary>
    internal sealed class ActionDomainDeniedException : ArgumentException
    {
        internal ActionDomainDeniedException(string message) : base(message) { }
    }
}
