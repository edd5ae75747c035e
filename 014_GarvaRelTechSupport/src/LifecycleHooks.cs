/*
 * Instruments each lifecycle method keyed in Checkpoints so Lifecycle sees when it runs, which
 * points it reaches and which objects it produces. Install resolves each token through
 * NativeContract, refuses a target that already carries patches, and registers the expected patch
 * set before patching it. At runtime the prefix opens a scope held in Harmony's __state. The
 * rewritten body calls Mark at each checkpoint offset and Record or Wrap after chosen
 * instructions. The finalizer then closes the scope with its success and result, and errors inside
 * the hooks retire Lifecycle instead of reaching the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using DG.Tweening;
using HarmonyLib;

namespace GarvaRel.TechSupport {
    /// <summary>
    /// Patches the 19 lifecycle methods: a prefix enters the Lifecycle scope, a finalizer leaves it
    /// (with the result), and a transpiler marks the checkpoint offsets Lifecycle reads and hands the
    /// objects it records to its handlers. Each target must be unpatched; its patches are entered in
    /// NativeContract.Allowed, so Intact() covers them.
    /// </summary>
    static class LifecycleHooks {
        /// <summary>
        /// These are the targets whose recorded values Record routes, plus LoadData, whose input
        /// the prefix captures; each also keys Checkpoints.
        /// </summary>
        const int LoadData = 100665378, Title = 100666293, JsonWrite = 100666514, CatalogRead = 100666595, SoftwareCreate = 100666673, FadeArm = 100663473;
        /// <summary>Token and the IL offsets at which Lifecycle expects a Mark (the offsets its Mark and Leave compare).</summary>
        internal static readonly Dictionary<int, int[]> Checkpoints = new Dictionary<int, int[]> {
            { 100665936, new[] { 1049 } }, { 100665937, new[] { 462 } }, { 100665950, new[] { 207 } }, { 100665377, new[] { 2909 } },
            { LoadData, new[] { 527, 533 } }, { 100665386, new[] { 372 } }, { 100665392, new[] { 47, 53 } }, { Title, new[] { 208 } },
            { 100666308, new[] { 404, 1922 } }, { 100666507, new[] { 32, 69, 84 } }, { 100666512, new[] { 6 } }, { 100666513, new[] { 22, 27 } },
            { JsonWrite, new[] { 24 } }, { 100666589, new[] { 184, 195 } }, { 100666590, new[] { 1775 } }, { CatalogRead, new[] { 154 } },
            { SoftwareCreate, new[] { 1592 } }, { FadeArm, new[] { 355 } }, { 100663475, new[] { 29, 34 } } };
        static MethodInfo Hook(string name) => typeof(LifecycleHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
        internal static void Install(Harmony h) {
            foreach (int token in Checkpoints.Keys) {
                MethodBase m = NativeContract.Method(token);
                // Constructors and void methods take VoidFinalizer, so __result is only asked for
                // where a value is returned.
                bool result = m is MethodInfo mi && mi.ReturnType != typeof(void);
                // The order follows Patch's parameters (prefix, postfix, transpiler, finalizer),
                // and the same array is what Allowed expects on the target.
                MethodInfo[] own = { Hook("Prefix"), null, Hook("Transpiler"), Hook(result ? "ResultFinalizer" : "VoidFinalizer") };
                if (!NativeContract.Clean(m)) throw new InvalidOperationException("Foreign lifecycle target patch.");
                NativeContract.Allowed.Add(m, own);
                h.Patch(m, new HarmonyMethod(own[0]), null, new HarmonyMethod(own[2]), new HarmonyMethod(own[3]), null);
            }
        }
        /// <summary>LoadData's input is its first argument of a game type.</summary>
        static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out Scope __state) {
            // It is set before Enter so that, if Enter throws, the finalizer still runs with a
            // null scope.
            __state = null;
            try {
                __state = Lifecycle.Enter(__originalMethod.MetadataToken, __instance);
                // The input is the first non-null argument whose type lives in the game assembly;
                // null is passed when there is none.
                if (__originalMethod.MetadataToken == LoadData) { object input = null; foreach (object a in __args) if (a != null && a.GetType().Assembly == NativeContract.Game) { input = a; break; } Lifecycle.LoadInput(input); }
            } catch { Lifecycle.Retire(); }
        }
        /// <summary>
        /// Returning the caught exception lets it propagate unchanged; the hook only observes it.
        /// </summary>
        static Exception VoidFinalizer(Exception __exception, Scope __state) { Leave(__state, __exception, null); return __exception; }
        static Exception ResultFinalizer(Exception __exception, Scope __state, object __result) { Leave(__state, __exception, __result); return __exception; }
        /// <summary>
        /// Success means no exception; a failure inside Lifecycle retires it rather than throwing
        /// into the game.
        /// </summary>
        static void Leave(Scope s, Exception e, object result) { try { Lifecycle.Leave(s, e == null, result); } catch { Lifecycle.Retire(); } }
        static void Mark(int token, int offset) => Lifecycle.Mark(token, offset);
        static void Record(object o, int token) {
            // Each token routes to one handler, matching the instruction kind Recorded picks for
            // that token.
            if (token == Title) Lifecycle.Listener(o); else if (token == FadeArm) Lifecycle.BornTween(o);
            else if (token == SoftwareCreate) Lifecycle.BornTree(o); else if (token == JsonWrite) Lifecycle.PathResult(o as string); else if (token == CatalogRead) Lifecycle.Deserialized(o);
        }
        /// <summary>
        /// It takes and returns a TweenCallback, so the callback on the stack is replaced by
        /// Lifecycle's wrapper.
        /// </summary>
        static TweenCallback Wrap(TweenCallback original) => Lifecycle.Wrap(original);
        /// <summary>
        /// Which values are recorded: in Title each delegate made (the listener), in FadeArm each
        /// Tween returned (and each TweenCallback made is wrapped), in SoftwareCreate each
        /// RectTransform returned, in JsonWrite each System.IO.Path string, in CatalogRead each game
        /// object Newtonsoft.Json returns.
        /// </summary>
        static bool Recorded(int token, CodeInstruction c) {
            if (token == Title) return c.opcode == OpCodes.Newobj && c.operand is ConstructorInfo d && typeof(Delegate).IsAssignableFrom(d.DeclaringType);
            MethodInfo m = c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt ? c.operand as MethodInfo : null; if (m == null) return false;
            if (token == FadeArm) return typeof(Tween).IsAssignableFrom(m.ReturnType);
            if (token == SoftwareCreate) return m.ReturnType == typeof(UnityEngine.RectTransform);
            if (token == JsonWrite) return m.DeclaringType == typeof(System.IO.Path) && m.ReturnType == typeof(string);
            if (token == CatalogRead) return m.DeclaringType.Assembly == typeof(Newtonsoft.Json.JsonConvert).Assembly && m.ReturnType.IsClass && m.ReturnType.Assembly == NativeContract.Game;
            return false;
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            int token = __originalMethod.MetadataToken; var code = new List<CodeInstruction>(instructions); int[] offsets = Offsets(__originalMethod);
            // The index into Harmony's instruction list must map one-to-one onto the raw IL
            // offsets, or checkpoints would land on the wrong instruction.
            if (offsets.Length != code.Count) throw new InvalidOperationException("Lifecycle body changed.");
            var marks = new HashSet<int>(Checkpoints[token]); var result = new List<CodeInstruction>();
            for (int i = 0; i < code.Count; i++) {
                CodeInstruction c = code[i];
                // Remove makes each checkpoint fire once and leaves any unfound offsets for the
                // check after the loop.
                if (marks.Remove(offsets[i])) {
                    // Labels and exception-block starts move onto the inserted first instruction,
                    // so branches to the checkpoint and try or handler entries also run Mark;
                    // end-of-block markers stay with c.
                    var first = new CodeInstruction(OpCodes.Ldc_I4, token); first.labels.AddRange(c.labels); c.labels.Clear(); foreach (var b in c.blocks.ToArray()) if (b.blockType != ExceptionBlockType.EndExceptionBlock) { first.blocks.Add(b); c.blocks.Remove(b); }
                    result.Add(first); result.Add(new CodeInstruction(OpCodes.Ldc_I4, offsets[i])); result.Add(new CodeInstruction(OpCodes.Call, Hook("Mark")));
                }
                result.Add(c);
                // Dup copies the value just produced; Record consumes the copy and the token,
                // leaving the original for the game's code.
                if (Recorded(token, c)) { result.Add(new CodeInstruction(OpCodes.Dup)); result.Add(new CodeInstruction(OpCodes.Ldc_I4, token)); result.Add(new CodeInstruction(OpCodes.Call, Hook("Record"))); }
                // In FadeArm, each new TweenCallback is passed through Wrap before the game uses
                // it.
                if (token == FadeArm && c.opcode == OpCodes.Newobj && c.operand is ConstructorInfo k && k.DeclaringType == typeof(TweenCallback)) result.Add(new CodeInstruction(OpCodes.Call, Hook("Wrap")));
            }
            // Every checkpoint must be an instruction start of this body.
            if (marks.Count != 0) throw new InvalidOperationException("Lifecycle checkpoint absent.");
            return result;
        }
        /// <summary>The offset of each instruction of the original IL.</summary>
        static int[] Offsets(MethodBase method) {
            var codes = new Dictionary<short, OpCode>(); foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) { var o = (OpCode)f.GetValue(null); codes[o.Value] = o; }
            byte[] il = method.GetMethodBody().GetILAsByteArray(); var starts = new List<int>();
            for (int p = 0; p < il.Length; ) {
                // A 0xFE byte starts a two-byte opcode, so the next byte is folded into the lookup
                // key.
                starts.Add(p); short v = il[p++]; if (v == 0xfe) v = (short)(0xfe00 | il[p++]); var op = codes[v];
                // Operand bytes are skipped by kind; a switch holds a 4-byte count then 4 bytes
                // per target, so three targets skip 16, and the remaining kinds are read as 4
                // bytes.
                switch (op.OperandType) { case OperandType.InlineNone: break; case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: p += 1; break; case OperandType.InlineVar: p += 2; break; case OperandType.InlineI8: case OperandType.InlineR: p += 8; break; case OperandType.InlineSwitch: p += 4 + 4 * BitConverter.ToInt32(il, p); break; default: p += 4; break; }
            }
            return starts.ToArray();
        }
    }
}
