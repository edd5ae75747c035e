/*
 * Installs Harmony prefix, postfix, transpiler and finalizer hooks on a fixed set of game methods,
 * looked up by metadata token. It records the expected patch set for each target in Plan so Intact
 * can later confirm that nothing else has been attached. At run time, Prefix opens a Frame through
 * Source.Enter, and Result or Normal stores the return value on it. Final hands that frame to
 * Source.Leave and always releases the effects store. Transform first checks that the IL it
 * receives matches a fresh decode of the method, then injects calls to small forwarding hooks
 * chosen by token and IL byte offset.
 */
using DawnOfMan;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace GarvaRel.Modules.Dawn {
        internal static class NativeHooks {
        /// <summary>
        /// Resolves this class's own private static hooks by name, so the patch arrays, the emitted
        /// calls and the later PatchMethod comparisons in Clean all use the same MethodInfo
        /// objects.
        /// </summary>
        private static MethodInfo Hook(string name) { return typeof(NativeHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic); }
        /// <summary>
        /// Each patched target maps to five slots in Harmony's order: prefix, postfix, transpiler,
        /// finalizer, IL manipulator. Install fills it and Intact reads it.
        /// </summary>
        internal static readonly Dictionary<MethodBase, MethodBase[]> Plan = new Dictionary<MethodBase, MethodBase[]>();
        internal static readonly int[] Targets = { 100670282, 100668489, 100669948, 100664711, 100669973, 100669958, 100669961, 100669982, 100664384, 100669983, 100669959, 100669964, 100669971, 100669972, 100668482, 100668476, 100669548, 100669550, 100665233, 100668485, 100669981, 100669536, 100664309, 100664385, 100669538, 100664382, 100669535, 100669350, 100666349, 100666475, 100666465, 100667701, 100667702 };
        internal static void Install(Harmony harmony) {
            // The two tokens that get the float-store rewrite are patched first, then the
            // remaining targets in reverse order. If two tokens resolve to the same method,
            // Plan.Add throws on the duplicate key.
            foreach (var token in new[] { 100667701, 100667702 }.Concat(Targets.Where(t => t != 100667701 && t != 100667702).Reverse())) {
                var m = NativeIdentity.Methods[token];
                // Only a MethodInfo with a non-void return gets the Result postfix; constructors
                // and void methods get Normal.
                var inner = m is MethodInfo && ((MethodInfo)m).ReturnType != typeof(void);
                // A null in the last slot means no IL manipulator is expected when Clean checks
                // the target.
                var steps = new MethodBase[] { Hook("Prefix"), Hook(inner ? "Result" : "Normal"), Hook("Transform"), Hook("Final"), null };
                // With own false, every patch group must be empty, so any existing patch from any
                // owner stops the install. Targets already patched earlier in the loop stay
                // patched and stay in Plan.
                if (!Clean(m, steps, false)) throw new InvalidOperationException("Fremder Patch im gebundenen Nativepfad.");
                Plan.Add(m, steps);
                harmony.Patch(m, new HarmonyMethod((MethodInfo)steps[0]), new HarmonyMethod((MethodInfo)steps[1]), new HarmonyMethod((MethodInfo)steps[2]), new HarmonyMethod((MethodInfo)steps[3]), null);
            }
        }
        /// <summary>
        /// With own true, each group must hold exactly one patch wherever the allowed slot is
        /// non-null, and none where it is null. With own false, every group must be empty. A target
        /// that has never been patched passes only when own is false.
        /// </summary>
        internal static bool Clean(MethodBase target, MethodBase[] allowed, bool own) {
            var info = Harmony.GetPatchInfo(target); if (info == null) return !own;
            var groups = new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers, info.ILManipulators };
            // Each patch must come from this owner id and be the exact allowed hook. For example,
            // with own true the prefix group must hold the single Prefix method, and the IL
            // manipulator group must be empty.
            for (int i = 0; i < groups.Length; i++) { var p = groups[i].ToArray(); if (p.Length != (own && allowed[i] != null ? 1 : 0)) return false; foreach (var x in p) if (x.owner != "examplemods.dawnofman.singleplayer" || x.PatchMethod != allowed[i]) return false; }
            return true;
        }
        /// <summary>
        /// Re-checks every recorded target with own true. It returns true when Plan is empty.
        /// </summary>
        internal static bool Intact() { foreach (var p in Plan) if (!Clean(p.Key, p.Value, true)) return false; return true; }
        /// <summary>
        /// Counts this owner's patches across every patched method, including methods outside Plan.
        /// A fully installed Plan contributes four per target.
        /// </summary>
        internal static int OwnPatchCount() {
            int count = 0;
            foreach (var target in Harmony.GetAllPatchedMethods()) {
                var info = Harmony.GetPatchInfo(target);
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Concat(info.ILManipulators))
                    if (patch.owner == "examplemods.dawnofman.singleplayer") count++;
            }
            return count;
        }
        /// <summary>
        /// __state is cleared first so Final sees null if anything below throws. Any exception goes
        /// to Fault and is swallowed, so the game method still runs.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out Frame __state) {
            __state = null;
            try {
                var token = NativeIdentity.Token(__originalMethod);
                // World.Host is captured only once: on the first host-token call that passes the
                // thread check while Host is still unset.
                if (token == Source.HostToken && Source.ThreadOK && World.Host == null) World.Host = __instance;
                __state = Source.Enter(token, __instance, __args);
            }
            catch (Exception e) { Plugin.Instance?.Fault(e); }
        }
        /// <summary>
        /// Result and Normal run only on normal completion; both no-op when Prefix failed to
        /// produce a frame.
        /// </summary>
        private static void Result(object __result, Frame __state) { if (__state != null) __state.Result = __result; }
        private static void Normal(Frame __state) { if (__state != null) __state.Result = null; }
        /// <summary>
        /// Runs whether or not the original threw. Pump runs only when Source.Leave returns true.
        /// The store release sits in finally so it happens even if Leave or Pump fails.
        /// </summary>
        private static Exception Final(Exception __exception, Frame __state) {
            try { if (Source.Leave(__state, __state == null ? null : __state.Result, __exception)) Plugin.Instance?.Pump(__state); }
            catch (Exception e) { Plugin.Instance?.Fault(e); }
            finally { Effects.ReleaseStore(); }
            // Returning the incoming exception unchanged lets Harmony rethrow it; null means the
            // call completed normally.
            return __exception;
        }
        /// <summary>
        /// The forwarders below are the targets of the calls emitted by Transform. Each signature
        /// must match exactly what Transform leaves on the evaluation stack.
        /// </summary>
        private static void Mark(int token, int offset) { Source.Mark(token, offset); }
        private static void Before(int token, int offset, bool mutation) { Effects.Before(token, offset, mutation); }
        private static void Born(object value) { Source.DelegateBorn(value); }
        private static bool Version(bool value) { return Source.Version(value); }
        private static int Knowledge(object state, int value) { return Effects.KnowledgeStore(state, value); }
        /// <summary>
        /// Receives the store target and the value about to be stored, plus the patched method's
        /// own receiver, token and offset. It returns the value that the original store instruction
        /// will actually write.
        /// </summary>
        private static float Float(object state, float value, DawnOfMan.Stat stat, int token, int offset) { return Effects.FloatStore(state, value, stat, token, offset); }
        private static bool Decay(DawnOfMan.Stat stat, float amount) { return Effects.Decay(stat, amount); }
        private static void StoreEnd() { Effects.ReleaseStore(); }
        /// <summary>
        /// Widens short branches to their long forms by name, because injected code can push
        /// targets past a one-byte offset. For example, "blt.un.s" becomes "blt.un", then "blt_un",
        /// which matches OpCodes.Blt_Un case-insensitively. Every other opcode is returned as is.
        /// </summary>
        private static OpCode Branch(OpCode op) { return op.OperandType != OperandType.ShortInlineBrTarget ? op : (OpCode)typeof(OpCodes).GetField(op.Name.Replace(".s", "").Replace('.', '_'), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null); }
        /// <summary>
        /// Returns the index of the single instruction carrying the label, and throws when no
        /// instruction or more than one carries it.
        /// </summary>
        private static int Target(Label label, List<CodeInstruction> source) {
            int target = -1;
            for (int i = 0; i < source.Count; i++) if (source[i].labels.Contains(label)) { if (target != -1) throw new InvalidOperationException("Duplicate branch label."); target = i; }
            return target < 0 ? throw new InvalidOperationException("Missing branch label.") : target;
        }
        /// <summary>
        /// Compares operands structurally, because each instruction list has its own Label and
        /// LocalBuilder objects. Labels are compared by target index, switch tables element by
        /// element, and locals by index and type.
        /// </summary>
        private static bool Operand(object a, object b, List<CodeInstruction> x, List<CodeInstruction> y) {
            if (a is Label && b is Label) return Target((Label)a, x) == Target((Label)b, y);
            if (a is Label[] || b is Label[]) { var ta = a as Label[]; var tb = b as Label[]; if (ta == null || tb == null || ta.Length != tb.Length) return false; for (int i = 0; i < ta.Length; i++) if (Target(ta[i], x) != Target(tb[i], y)) return false; return true; }
            var la = a as LocalBuilder; var lb = b as LocalBuilder;
            if (la != null || lb != null) return la != null && lb != null && la.LocalIndex == lb.LocalIndex && la.LocalType == lb.LocalType;
            return object.Equals(a, b);
        }
        /// <summary>
        /// Cross-checks the instructions handed to the transpiler against a fresh decode of the
        /// original body, and returns them with each instruction's IL byte offset. Any difference
        /// in count, opcode, operand or exception block throws.
        /// </summary>
        internal static List<CodeInstruction> View(IEnumerable<CodeInstruction> source, MethodBase method, out int[] offsets) {
            var cleaned = new List<CodeInstruction>(source);
            // The throwaway DynamicMethod only supplies a generator for the labels and locals of
            // the original decode.
            var original = PatchProcessor.GetOriginalInstructions(method, new DynamicMethod("buoyancy_metadata_view", typeof(void), Type.EmptyTypes).GetILGenerator());
            var byValue = new Dictionary<short, OpCode>();
            // Maps each opcode's Value back to the opcode so the raw bytes can be walked by
            // operand size.
            foreach (var field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) { var op = (OpCode)field.GetValue(null); byValue[op.Value] = op; }
            var il = method.GetMethodBody().GetILAsByteArray();
            var found = new List<int>();
            for (int p = 0; p < il.Length;) {
                found.Add(p);
                short value = il[p++];
                // A 0xFE prefix starts a two-byte opcode. For example, bytes FE 01 combine to
                // 0xFE01, which the short cast turns into the same value OpCode.Value holds.
                if (value == 254) value = (short)(0xFE00 | il[p++]);
                switch (byValue[value].OperandType) {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: p++; break;
                    case OperandType.InlineVar: p += 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: p += 8; break;
                    // A switch operand is a 4-byte count followed by 4 bytes per target; a count
                    // of 3 skips 16 bytes.
                    case OperandType.InlineSwitch: p += 4 + 4 * BitConverter.ToInt32(il, p); break;
                    // The remaining operand types, including tokens, InlineI, long branch targets
                    // and ShortInlineR, are all 4 bytes.
                    default: p += 4; break;
                }
                if (p > il.Length) throw new InvalidOperationException("Truncated original IL.");
            }
            // The byte walk yields one offset per instruction, so all three counts must agree for
            // offsets[i] to describe source[i].
            if (cleaned.Count != found.Count || original.Count != found.Count) throw new InvalidOperationException("Instruction count changed.");
            for (int i = 0; i < cleaned.Count; i++) {
                var a = cleaned[i]; var b = original[i];
                if (Branch(a.opcode) != Branch(b.opcode) || !Operand(a.operand, b.operand, cleaned, original) || a.blocks.Count != b.blocks.Count) throw new InvalidOperationException("Native instruction changed.");
                for (int j = 0; j < a.blocks.Count; j++) if (a.blocks[j].blockType != b.blocks[j].blockType || a.blocks[j].catchType != b.blocks[j].catchType) throw new InvalidOperationException("Native EH changed.");
            }
            offsets = found.ToArray(); return cleaned;
        }
        /// <summary>
        /// Moves labels and every exception marker except EndExceptionBlock onto the injected first
        /// instruction, so jumps and block starts land on the injected code. End markers stay on
        /// the original instruction.
        /// </summary>
        private static void Labels(CodeInstruction old, CodeInstruction first) {
            first.labels.AddRange(old.labels); old.labels.Clear();
            foreach (var block in old.blocks.ToArray()) if (block.blockType != ExceptionBlockType.EndExceptionBlock) { first.blocks.Add(block); old.blocks.Remove(block); }
        }
        /// <summary>
        /// Used only for token 100664385. It verifies the exact instruction kinds at offsets 261,
        /// 221 and 250 and the exception clause layout with its catch types, throwing on any
        /// mismatch. It then puts a new label on the instruction at 261.
        /// </summary>
        private static Label WriterJoin(List<CodeInstruction> source, int[] offsets, MethodBase method, ILGenerator generator) {
            var first = Array.IndexOf(offsets, 261); var leave = Array.IndexOf(offsets, 221); var join = Array.IndexOf(offsets, 250);
            var all = method.GetMethodBody().ExceptionHandlingClauses.Cast<ExceptionHandlingClause>().ToArray();
            var primary = all.Where(h => h.TryOffset == 131 && h.TryLength == 66).OrderBy(h => h.HandlerOffset).ToArray();
            var fallback = all.Where(h => h.TryOffset == 230 && h.TryLength == 12).ToArray();
            if (first < 0 || leave < 0 || join < 0 || source[first].opcode != OpCodes.Ldloc_0 || source[leave].opcode != OpCodes.Ldloc_S || source[join].opcode != OpCodes.Ldstr || primary.Length != 3 || fallback.Length != 1 || primary.Any(h => h.Flags != ExceptionHandlingClauseOptions.Clause) || fallback[0].Flags != ExceptionHandlingClauseOptions.Clause || primary[2].HandlerOffset + primary[2].HandlerLength != 221 || fallback[0].HandlerOffset + fallback[0].HandlerLength != 250 || primary[0].CatchType.FullName != "System.IO.IOException" || primary[1].CatchType.FullName != "System.UnauthorizedAccessException" || primary[2].CatchType.FullName != "System.IO.IsolatedStorage.IsolatedStorageException" || fallback[0].CatchType.FullName != "System.UnauthorizedAccessException") throw new InvalidOperationException("Writer catch join changed.");
            var target = generator.DefineLabel(); source[first].labels.Add(target); return target;
        }
        /// <summary>
        /// One transpiler serves every target; each rewrite is selected by the method's token and
        /// the instruction's original byte offset.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator) {
            var token = NativeIdentity.Token(__originalMethod);
            int[] offsets; var source = View(instructions, __originalMethod, out offsets);
            var writerJoin = token == 100664385 ? WriterJoin(source, offsets, __originalMethod, generator) : default(Label);
            for (int i = 0; i < source.Count; i++) {
                CodeInstruction current = source[i]; int off = offsets[i];
                current.opcode = Branch(current.opcode);
                bool call = current.opcode == OpCodes.Call || current.opcode == OpCodes.Callvirt;
                bool knowledge = token == 100669350 && off == 87, stat = (token == 100667701 || token == 100667702) && (off == 14 || off == 48);
                // A br to the label at offset 261 is emitted immediately before the instructions
                // at 221 and 250.
                if (token == 100664385 && (off == 221 || off == 250)) yield return new CodeInstruction(OpCodes.Br, writerJoin);
                // Every ret gets a Mark call, reported with offset -1, and two specific offsets
                // get one reported with their own offset. Moving the labels makes jumps to these
                // points run Mark first.
                if (current.opcode == OpCodes.Ret || (token == 100668482 && off == 169) || (token == 100664385 && off == 192)) {
                    var mark = new CodeInstruction(OpCodes.Ldc_I4, token); Labels(current, mark); yield return mark;
                    yield return new CodeInstruction(OpCodes.Ldc_I4, current.opcode == OpCodes.Ret ? -1 : off); yield return new CodeInstruction(OpCodes.Call, Hook("Mark"));
                }
                if (call && (token == 100669350 || token == 100666475)) {
                    var method = current.operand as MethodInfo;
                    // The mutation flag is true only for callees named add, requestRefresh,
                    // refreshModel or updateAnchors.
                    bool mutation = method != null && (method.Name == "add" || method.Name == "requestRefresh" || method.Name == "refreshModel" || method.Name == "updateAnchors");
                    var mark = new CodeInstruction(OpCodes.Ldc_I4, token); Labels(current, mark); yield return mark; yield return new CodeInstruction(OpCodes.Ldc_I4, off); yield return new CodeInstruction(mutation ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0); yield return new CodeInstruction(OpCodes.Call, Hook("Before"));
                }
                if (knowledge || stat) {
                    var local = generator.DeclareLocal(knowledge ? typeof(int) : typeof(float));
                    // The value is parked in a fresh local and the store target duplicated. The
                    // hook then receives target and value, and its result replaces the value
                    // before the original store runs. StoreEnd follows the store.
                    var mark = new CodeInstruction(OpCodes.Stloc, local); Labels(current, mark); yield return mark; yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldloc, local); if (stat) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Ldc_I4, token); yield return new CodeInstruction(OpCodes.Ldc_I4, off); }
                    yield return new CodeInstruction(OpCodes.Call, Hook(knowledge ? "Knowledge" : "Float")); yield return current; yield return new CodeInstruction(OpCodes.Call, Hook("StoreEnd")); continue;
                }
                if (call && ((token == 100666349 && off == 14) || (token == 100666465 && off == 135))) {
                    // The original call is replaced, so it must consume a Stat and a float and
                    // leave a bool. Labels already moved the non-end markers, and AddRange carries
                    // over the rest.
                    var rewritten = new CodeInstruction(OpCodes.Call, Hook("Decay")); Labels(current, rewritten); rewritten.blocks.AddRange(current.blocks); yield return rewritten; continue;
                }
                yield return current;
                // Consumes the bool that the instruction at offset 127 leaves on the stack and
                // replaces it with Source.Version's result.
                if (token == 100669959 && off == 127) yield return new CodeInstruction(OpCodes.Call, Hook("Version"));
                // In token 100669948 every delegate construction is reported, elsewhere only the
                // two listed offsets. The dup keeps the new delegate on the stack after Born
                // consumes its copy.
                if (current.opcode == OpCodes.Newobj && (token == 100669948 || (token == 100669536 && off == 172) || (token == 100669982 && off == 33)) && current.operand is ConstructorInfo c && typeof(Delegate).IsAssignableFrom(c.DeclaringType)) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Call, Hook("Born")); }
            }
        }
    }
}
