using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.OldWorld
{
    /// <summary>
    /// Hooks the game methods of the ids SourceLedger, NativePhase and this class name (Ids and the
    /// Roles rows), each looked up in NativeIdentity.Methods, so that a missing row refuses the
    /// start, with Prefix, Result or VoidResult, Final and, where SourceLedger reads IL marks,
    /// Transform; each call becomes a SourceLedger scope under the method's id (the low 16 bits of
    /// its token). A hook failure retires the wave instead of reaching the game.
    /// </summary>
    static class NativeHooks
    {
        internal static Plugin Host;
        /// <summary>
        /// The claim whose native grant call is running; its packet is registered while set.
        /// </summary>
        internal static ClaimFence.Claim Offered;
        internal static readonly List<MethodBase> Surface = new List<MethodBase>();
        /// <summary>
        /// Rows "role|id" for the steps SourceLedger's own ids do not name: pump (after it returns,
        /// the plugin pumps), poll (a transport poll, fenced by Begin/EndTransportPoll), send (its
        /// first byte[] argument is the offered claim's packet), permanent (its result is kept with
        /// the instance as owner), wrap (its Action&lt;bool&gt; arguments run in the caller's wave) and
        /// savecallback (its instance is the current save's callback target). Which game methods
        /// these are is not known here, so the table has no rows.
        /// </summary>
        internal static readonly string[] Roles = new string[0];
        /// <summary>
        /// The IL offsets SourceLedger reads per id: its own marks and NativePhase's step marks.
        /// </summary>
        static readonly Dictionary<int, HashSet<int>> marks = Marks();
        static Dictionary<int, HashSet<int>> Marks()
        {
            var m = new Dictionary<int, HashSet<int>>();
            int[,] own = { { 6442, 342 }, { 210, 517 }, { 2846, 592 }, { 563, 700 }, { 197, 374 }, { 14196, 1248 }, { 14196, 1352 }, { 203, 84 }, { 14165, 1206 }, { 16788, 186 }, { 16788, 152 }, { 12195, 363 }, { 12202, 2491 } };
            for (int i = 0; i < own.GetLength(0); i++) Add(m, own[i, 0], own[i, 1]);
            for (int i = 0; i < NativePhase.Rows.GetLength(0); i++) Add(m, NativePhase.Rows[i, 0], NativePhase.Rows[i, 1]);
            return m;
        }
        static void Add(Dictionary<int, HashSet<int>> m, int id, int offset) { HashSet<int> s; if (!m.TryGetValue(id, out s)) m.Add(id, s = new HashSet<int>()); s.Add(offset); }
        internal static bool NeedsTransform(int id) { return marks.ContainsKey(id); }
        static string Role(int id) { foreach (string row in Roles) { var f = row.Split('|'); if (int.Parse(f[1]) == id) return f[0]; } return null; }
        static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(NativeHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)); }
        static readonly int[] Ids = { 197, 203, 206, 210, 418, 423, 461, 462, 468, 546, 557, 561, 563, 576, 578, 2846, 3008, 3082, 6442, 6491, 6492, 6540, 12195, 12202, 12208, 12542, 12544, 12603, 12606, 13944, 13946, 13947, 13949, 14165, 14196, 15971, 16788 };
        internal static void Install(Harmony harmony)
        {
            var ids = new List<int>(Ids); foreach (string row in Roles) { int id = int.Parse(row.Split('|')[1]); if (!ids.Contains(id)) ids.Add(id); }
            foreach (int id in ids)
            {
                var method = NativeIdentity.Methods[0x06000000 | id]; var info = method as MethodInfo;
                Surface.Add(method);
                harmony.Patch(method, Hook("Prefix"), Hook(info != null && info.ReturnType != typeof(void) ? "Result" : "VoidResult"), NeedsTransform(id) ? Hook("Transform") : null, Hook("Final"));
            }
        }
        sealed class Frame { internal int Id; internal SourceLedger.Scope Scope; internal SourceLedger.Save Save, Previous; internal object Result; }
        static void Fail() { try { var h = Host; if (h != null && h.Source != null) h.Source.Retire(); } catch { } }
        static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out Frame __state)
        {
            __state = null;
            try
            {
                var source = Host.Source; int id = NativeIdentity.Token(__originalMethod) & 0xffff; string role = Role(id);
                var frame = new Frame { Id = id, Previous = source.SaveHead };
                if (role == "poll") Host.Fence.BeginTransportPoll();
                if (role == "send" && Offered != null) foreach (var a in __args) if (a is byte[]) { Host.Fence.RegisterPacket(Offered, (byte[])a); break; }
                if (role == "wrap") for (int i = 0; i < __args.Length; i++) if (__args[i] is Action<bool>) __args[i] = source.WrapServerCallback((Action<bool>)__args[i]);
                if (role == "savecallback") source.RegisterSaveCallback(source.SaveHead, __instance);
                if (id == 203) source.BeginSave(__instance);
                if (id == 203 || id == 576 || id == 578 || id == 13944) frame.Save = source.SaveEnter(id, __instance);
                frame.Scope = source.Enter(id, __instance, __args, Raw.State);
                __state = frame;
            }
            catch { Fail(); }
        }
        static void Result(object __instance, object __result, Frame __state)
        {
            try
            {
                if (__state == null) return;
                __state.Result = __result;
                Host.Source.RegisterFactory(__state.Scope, __result, Raw.State, Raw.IteratorOwner);
                if (Role(__state.Id) == "permanent") Host.Source.RegisterPermanent(__result, __instance);
            }
            catch { Fail(); }
        }
        static void VoidResult(Frame __state) { }
        /// <summary>
        /// The game's exception is left to the game; the scope and save end with it.
        /// </summary>
        static void Final(Exception __exception, Frame __state)
        {
            if (__state == null) return;
            try
            {
                var source = Host.Source; string role = Role(__state.Id);
                source.SaveLeave(__state.Save, __state.Id, __state.Result, __exception, __state.Scope.Marks);
                source.Leave(__state.Scope, __state.Result, __exception, Raw.State, __state.Save);
                source.RestoreSaveHead(__state.Previous);
                if (role == "poll") Host.Fence.EndTransportPoll(Host.World.Capture(source.Current));
                if (role == "pump") Host.Pump();
            }
            catch { Fail(); }
        }
        static void Mark(int id, int offset) { try { Host.Source.Mark(id, offset); } catch { Fail(); } }
        /// <summary>
        /// Inserts Mark(id, offset) before the instruction at each offset SourceLedger reads; the
        /// original correspondence is checked by NativeIdentity.OriginalOffsets.
        /// </summary>
        static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var codes = new List<CodeInstruction>(instructions); int id = NativeIdentity.Token(__originalMethod) & 0xffff;
            int[] offsets = NativeIdentity.OriginalOffsets(__originalMethod, codes); var wanted = new HashSet<int>(marks[id]);
            var result = new List<CodeInstruction>();
            for (int i = 0; i < codes.Count; i++)
            {
                if (wanted.Remove(offsets[i]))
                {
                    var first = new CodeInstruction(OpCodes.Ldc_I4, id); first.MoveLabelsFrom(codes[i]); first.MoveBlocksFrom(codes[i]);
                    result.Add(first); result.Add(new CodeInstruction(OpCodes.Ldc_I4, offsets[i])); result.Add(new CodeInstruction(OpCodes.Call, typeof(NativeHooks).GetMethod("Mark", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                result.Add(codes[i]);
            }
            if (wanted.Count != 0) throw new InvalidOperationException("Native mark offset missing: " + id);
            return result;
        }
    }
}
