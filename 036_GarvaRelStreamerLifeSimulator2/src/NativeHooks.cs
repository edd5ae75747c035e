/*
 * Wraps a chosen set of game methods with Harmony so that every call is bracketed by tracking
 * state, and rewrites their IL so that chosen field accesses, calls and ES3 Load/Save calls go
 * through Effects, SourceGraph and NativeIO. InstallSelected sorts the specs by Rank and patches
 * each one with Prefix, the Transpiler, the Final finalizer and, for two ids, the FactoryResult
 * postfix. Prefix opens a HookScope that joins a SourceGraph scope, a NativeIO observation and an
 * Effects context, and Final closes them in reverse order. NativeIO keeps per-thread and
 * per-object state. From it, it decides whether an ES3 load ended with all of its readers closed,
 * and whether each writer of a save job saved, closed and committed before the job counts it as
 * completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using UnityEngine;

namespace GarvaRel.StreamerLifeSimulator2 {
internal static class NativeHooks {
    /// <summary>
    /// Holds the instance made by the latest InstallSelected call; the field is set before
    /// patching, so it still refers to that instance after a failed install.
    /// </summary>
    internal static Harmony Harmony;
    /// <summary>
    /// Per-call state that Harmony passes from Prefix to Final through the __state parameter.
    /// </summary>
    internal sealed class HookScope {
        internal SourceGraph.Scope Source;
        internal NativeIO.Observe IO;
        internal Effects.Context Effect;
    }
    internal static void Install() {
        InstallSelected(Bindings.Specs);
    }
    /// <summary>
    /// Binds the host thread before any patch exists. If any patch fails, the catch removes every
    /// patch made by this instance and retires SourceGraph before rethrowing, so a partial install
    /// does not remain.
    /// </summary>
    internal static void InstallSelected(IEnumerable<Spec> specs) {
        SourceGraph.BindHostThread();
        Harmony harmony = new Harmony("lanrenix.streamerlifesimulator2.0.1.0");
        Harmony = harmony;
        try {
            List<Spec> ordered = new List<Spec>(specs);
            // Orders patching by Rank: 66611 first, then other ids of 65536 and above, then 66011,
            // then the lower ids, with 2381/2382, 1961 and 1974 last. List.Sort is not stable, so
            // specs of equal rank have no fixed order.
            ordered.Sort(delegate(Spec a, Spec b) { return Rank(a.Rid).CompareTo(Rank(b.Rid)); });
            foreach (Spec spec in ordered) {
                // Only these two specs get the FactoryResult postfix, which records the reader or
                // writer object that the method returns.
                bool io = spec.Rid == 65851 || spec.Rid == 66003;
                harmony.Patch(spec.Method, new HarmonyMethod(typeof(NativeHooks), "Prefix"),
                    io ? new HarmonyMethod(typeof(NativeHooks), "FactoryResult") : null, new HarmonyMethod(typeof(NativeHooks), "Transpiler"), new HarmonyMethod(typeof(NativeHooks), "Final"));
            }
        } catch {
            harmony.UnpatchSelf();
            SourceGraph.Retire();
            throw;
        }
    }
    /// <summary>
    /// Lower values are patched earlier. For example, Rank(66011) is 2, Rank(70000) is 1,
    /// Rank(1961) is 6 and Rank(100) is 3.
    /// </summary>
    private static int Rank(int id) {
        if (id >= 65536) {
            if (id == 66611) return 0;
            if (id == 66011) return 2;
            return 1;
        }
        if (id == 1961) return 6;
        if (id == 2381 || id == 2382) return 5;
        if (id == 1974) return 7;
        return 3;
    }
    /// <summary>
    /// The source scope is entered first because Effects.Begin takes it, and NativeIO.Begin reads
    /// SourceGraph.Current to decide whether to observe anything.
    /// </summary>
    private static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out HookScope __state) {
        Spec spec = Bindings.Methods[__originalMethod];
        __state = new HookScope();
        __state.Source = SourceGraph.Enter(spec.Rid, __instance, __originalMethod.Name);
        __state.IO = NativeIO.Begin(spec.Rid, __instance, __args);
        __state.Effect = Effects.Begin(__state.Source, __args);
    }
    /// <summary>
    /// Harmony runs this finalizer whether or not the original throws, and returning __exception
    /// keeps the same outcome. An AdmissionDenied raised while this scope's own unmarked effect
    /// context is current is hidden from SourceGraph.Leave only. Effects and NativeIO still receive
    /// it.
    /// </summary>
    private static Exception Final(Exception __exception, HookScope __state) {
        if (__state != null) {
            Effects.Context effect = Effects.Current;
            bool declined = __exception is AdmissionDenied && effect != null && ReferenceEquals(effect.Scope, __state.Source) && !effect.Marked;
            Effects.End(__state.Effect, __state.Source, __exception);
            NativeIO.End(__state.IO, __exception, __state.Source.Fault);
            SourceGraph.Leave(__state.Source, declined ? null : __exception);
        }
        return __exception;
    }
    /// <summary>
    /// Forwards the returned reader or writer to NativeIO.Result together with the spec's Rid.
    /// </summary>
    private static void FactoryResult(MethodBase __originalMethod, object[] __args, object __result) {
        NativeIO.Result(Bindings.Methods[__originalMethod].Rid, __args, __result);
    }
    /// <summary>
    /// Replaces MonoBehaviour.Invoke(string, float) calls inside patched methods. The static
    /// signature matches the instance call's stack, so the call can be swapped in place. The target
    /// is registered before scheduling, and a failure is marked as caught before it is rethrown.
    /// </summary>
    private static void Invoke(MonoBehaviour owner, string name, float delay) {
        SourceGraph.Register(owner, name);
        try {
            owner.Invoke(name, delay);
        } catch {
            SourceGraph.Caught();
            throw;
        }
    }
    /// <summary>
    /// Rewrites IL only when the instruction count matches the spec's Offsets table; otherwise
    /// "native_shape" aborts the patch. Offsets[i] gives the original offset of instruction i, and
    /// every targeted edit below is keyed by that offset.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input, MethodBase __originalMethod, ILGenerator generator) {
        Spec expected = Bindings.Methods[__originalMethod];
        List<CodeInstruction> code = new List<CodeInstruction>(input);
        if (code.Count != expected.Offsets.Length) throw new InvalidOperationException("native_shape");
        for (int i = 0; i < code.Count; i++) {
            CodeInstruction instruction = code[i];
            int offset = expected.Offsets[i];
            // A call to SourceGraph.Caught is put before each listed catch offset. Labels and
            // exception-block markers move onto the inserted call, so branches and the handler
            // start land on it and it runs inside the handler.
            if (Array.IndexOf(expected.Catches, offset) >= 0) {
                CodeInstruction mark = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SourceGraph), "Caught"));
                mark.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                mark.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return mark;
            }
            // Puts ScaleCombined before this instruction and moves its labels and blocks so that
            // jumps still reach the inserted call.
            if (expected.Rid == 7674 && offset == 4086) {
                CodeInstruction scale = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Effects), "ScaleCombined"));
                scale.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                scale.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return scale;
            }
            FieldInfo field = instruction.operand as FieldInfo;
            // The Vector3 store becomes a call: the object and value are already on the stack, the
            // pushed key follows, and StoreDirection takes all three.
            if (expected.Rid == 7629 && offset == 2 && instruction.opcode == OpCodes.Stfld && field != null && field.FieldType == typeof(Vector3)) {
                int key = Effects.Bind(field, expected.Rid, offset);
                CodeInstruction index = new CodeInstruction(OpCodes.Ldc_I4, key);
                index.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                index.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return index;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Effects), "StoreDirection");
            }
            // For these specs, every int or float ldfld/stfld becomes a call with a bound key. For
            // example, ldfld float becomes ldc.i4 key followed by call ReadFloat(object, key), and
            // stfld int becomes StoreInt(object, value, key).
            bool bindsFields = expected.Rid == 1990 || expected.Rid == 2357 || expected.Rid == 2363 || expected.Rid == 1219 ||
                expected.Rid == 2476 || expected.Rid == 2356 || expected.Rid == 1974 ||
                expected.Rid == 586;
            if (bindsFields && field != null && (field.FieldType == typeof(float) || field.FieldType == typeof(int)) &&
                (instruction.opcode == OpCodes.Ldfld || instruction.opcode == OpCodes.Stfld)) {
                int key = Effects.Bind(field, expected.Rid, offset);
                CodeInstruction index = new CodeInstruction(OpCodes.Ldc_I4, key);
                index.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                index.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return index;
                bool store = instruction.opcode == OpCodes.Stfld;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Effects), store ? (field.FieldType == typeof(float) ? "StoreFloat" : "StoreInt") : (field.FieldType == typeof(float) ? "ReadFloat" : "ReadInt"));
            } else if (expected.Rid == 586 && offset == 61 && instruction.opcode == OpCodes.Add) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Effects), "MiningSum");
            }
            MethodInfo method = instruction.operand as MethodInfo;
            // Each of the targeted call swaps checks the expected callee first and throws a named
            // shape error if the IL differs, so a changed method is not rewritten blindly.
            if (expected.Rid == 7674 && offset == 4102) {
                if (method == null || method.Name != "set_moveDirection") throw new InvalidOperationException("direction_shape");
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Effects), "FirstDirection");
            }
            if (expected.Rid == 7674 && offset == 4311) {
                if (method == null || method.Name != "AddForce") throw new InvalidOperationException("force_shape");
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Effects), "NativeForce");
            }
            if (expected.Rid == 2476 && offset == 95) {
                if (method == null || method.Name != "UpdateLiveText") throw new InvalidOperationException("viewer_ui_shape");
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Effects), "ViewerUI");
            }
            if (expected.Rid == 1219 && offset == 324) {
                if (method == null || method.Name != "Range" || method.ReturnType != typeof(int)) throw new InvalidOperationException("rng_shape");
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Effects), "NativeRandom");
            } else if (method != null && method.DeclaringType == typeof(MonoBehaviour) && method.Name == "Invoke" && method.GetParameters().Length == 2) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(NativeHooks), "Invoke");
            } else if (method != null && method.IsStatic && method.DeclaringType.Assembly == Bindings.ES3 && method.DeclaringType.FullName == "ES3" &&
                (method.Name == "Load" || method.Name == "Save")) {
                ParameterInfo[] parameters = method.GetParameters();
                LocalBuilder[] locals = new LocalBuilder[parameters.Length];
                for (int index = 0; index < locals.Length; index++) {
                    // By-ref parameters are rejected because their values could not be written
                    // back through the object array.
                    if (parameters[index].ParameterType.IsByRef) throw new InvalidOperationException("unsupported_io_signature");
                    locals[index] = generator.DeclareLocal(parameters[index].ParameterType);
                }
                List<CodeInstruction> added = new List<CodeInstruction>();
                // Pops the arguments into locals from last to first, then packs them into an
                // object[] in order, boxing value types. For example, Save(string, int) stores the
                // int, then the string, and builds a two-element array.
                for (int index = locals.Length - 1; index >= 0; index--) added.Add(new CodeInstruction(OpCodes.Stloc, locals[index]));
                added.Add(new CodeInstruction(OpCodes.Ldc_I4, locals.Length));
                added.Add(new CodeInstruction(OpCodes.Newarr, typeof(object)));
                for (int index = 0; index < locals.Length; index++) {
                    added.Add(new CodeInstruction(OpCodes.Dup));
                    added.Add(new CodeInstruction(OpCodes.Ldc_I4, index));
                    added.Add(new CodeInstruction(OpCodes.Ldloc, locals[index]));
                    if (locals[index].LocalType.IsValueType) added.Add(new CodeInstruction(OpCodes.Box, locals[index].LocalType));
                    added.Add(new CodeInstruction(OpCodes.Stelem_Ref));
                }
                // The call id embedded here is the index into Calls that NativeIO.Call uses to
                // find and invoke the original method.
                added.Add(new CodeInstruction(OpCodes.Ldc_I4, NativeIO.BindCall(method)));
                added.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeIO), "Call")));
                // A void result is popped. Otherwise the object is unboxed or cast back to the
                // declared return type, so the rest of the IL sees the same stack.
                added.Add(new CodeInstruction(method.ReturnType == typeof(void) ? OpCodes.Pop : (method.ReturnType.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass), method.ReturnType == typeof(void) ? null : method.ReturnType));
                added[0].labels.AddRange(instruction.labels);
                added[0].blocks.AddRange(instruction.blocks);
                foreach (CodeInstruction addedInstruction in added) yield return addedInstruction;
                // The original call is not emitted; its labels were moved to the first replacement
                // instruction.
                continue;
            }
            yield return instruction;
            // These captures run after the instruction at that offset, using whatever it left on
            // the stack.
            if (expected.Rid == 7674 && offset == 4090) yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Effects), "CaptureDirection"));
            if (expected.Rid == 7674 && offset == 4299) yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Effects), "CaptureBody"));
        }
    }
}
/// <summary>
/// Tracks ES3 readers and writers created during patched calls, so that SourceGraph is told when a
/// load or a save finished correctly.
/// </summary>
internal static class NativeIO {
    /// <summary>
    /// Innermost Load running on this thread; nested loads link through Parent, and Call restores
    /// the previous one.
    /// </summary>
    [ThreadStatic] private static ReadCall read;
    /// <summary>
    /// Writer whose save method (spec 66011) is running on this thread; Begin and End push and pop
    /// it through PreviousWriter.
    /// </summary>
    [ThreadStatic] private static Writer writing;
    /// <summary>
    /// Keyed by object identity, so distinct reader objects never merge even if they compare equal.
    /// </summary>
    private static readonly Dictionary<object, Reader> readers = new Dictionary<object, Reader>(ReferenceEquality.Comparer);
    private static readonly Dictionary<object, Writer> writers = new Dictionary<object, Writer>(ReferenceEquality.Comparer);
    /// <summary>
    /// Index in this list is the id that the Transpiler embeds in the IL.
    /// </summary>
    internal static readonly List<MethodInfo> Calls = new List<MethodInfo>();
    internal sealed class ReadCall {
        internal SourceGraph.Wave Wave;
        internal ReadCall Parent;
        internal int Readers;
        internal int Closed;
        internal bool Failed;
    }
    internal sealed class Reader {
        internal object Owner;
        internal object Text;
        internal object Stream;
        internal ReadCall Call;
        internal bool Closed;
    }
    internal sealed class Writer {
        internal object Owner;
        internal object Settings;
        internal object Text;
        internal object Stream;
        internal SourceGraph.Save Job;
        internal bool Closed;
        internal bool FileClosed;
        internal bool Saved;
        internal bool Committed;
        internal bool Failed;
    }
    internal sealed class Observe {
        internal int Id;
        internal object Owner;
        internal object Settings;
        internal object Stream;
        internal Reader Reader;
        internal Writer Writer;
        internal Writer PreviousWriter;
        internal bool WasDisposed;
    }
    internal static int BindCall(MethodInfo m) {
        int id = Calls.Count; Calls.Add(m); return id;
    }
    /// <summary>
    /// For Load, a new ReadCall becomes current. The load is reported to SourceGraph.ReadResult
    /// only if it did not fail, created at least one reader, and closed each of them. For example,
    /// Readers 2 with Closed 1 reports nothing. Reflection wrappers are removed so the inner
    /// exception is rethrown with its stack trace.
    /// </summary>
    internal static object Call(object[] args, int id) {
        MethodInfo m = Calls[id]; ReadCall previous = read; ReadCall current = null;
        if (m.Name == "Load") { current = new ReadCall { Wave = SourceGraph.Current == null ? null : SourceGraph.Current.Wave, Parent = previous }; read = current; }
        try {
            object value = m.Invoke(null, args);
            if (current != null && !current.Failed && current.Readers > 0 && current.Readers == current.Closed)
                SourceGraph.ReadResult(current.Wave);
            return value;
        } catch (TargetInvocationException e) {
            if (current != null) current.Failed = true; SourceGraph.Caught(); if (e.InnerException != null) ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw;
        } catch {
            if (current != null) current.Failed = true; SourceGraph.Caught(); throw;
        } finally { read = previous; }
    }
    internal static Observe Begin(int id, object owner, object[] args) {
        Observe observe = new Observe { Id = id, Owner = owner };
        // Outside a wave the observation stays empty, so End changes nothing for this call.
        if (SourceGraph.Current == null || SourceGraph.Current.Wave == null) return observe;
        Writer writer;
        if (id == 66011 && writers.TryGetValue(owner, out writer)) { observe.Writer = writer; observe.PreviousWriter = writing; writing = writer; }
        // Links this call to the running writer only when both use the same settings object.
        if (id == 66611) { observe.Settings = args[0]; if (writing != null && Raw.Same(writing.Settings, observe.Settings)) observe.Writer = writing; }
        if (id == 66880 && writers.TryGetValue(owner, out writer)) { observe.Writer = writer; observe.Stream = writer.Stream; }
        Reader reader;
        if (id == 66756 && readers.TryGetValue(owner, out reader)) { observe.Reader = reader; observe.Stream = reader.Stream; }
        // isDisposed is read before the call, so End counts a file close only on the first
        // disposal.
        if (id == 66767) { observe.WasDisposed = (bool)Raw.Field(owner, "isDisposed"); if (writing != null && Raw.Same(writing.Stream, owner)) observe.Writer = writing; }
        return observe;
    }
    internal static void Result(int id, object[] args, object result) {
        if (result == null) return;
        // Readers are tracked only inside NativeIO.Call's Load, where read is set.
        if (id == 65851 && read != null) {
            if (result.GetType().FullName != "ES3Internal.ES3JSONReader") return;
            StreamReader raw = Raw.Field(result, "baseReader") as StreamReader;
            if (raw == null) return;
            // A reader object seen twice marks the whole load as failed.
            if (readers.ContainsKey(result)) { read.Failed = true; SourceGraph.Caught(); return; }
            readers.Add(result, new Reader { Owner = result, Text = raw, Stream = raw.BaseStream, Call = read });
            read.Readers++;
        }
        if (id == 66003) {
            SourceGraph.Scope scope = SourceGraph.Current;
            SourceGraph.Save job = scope == null ? null : scope.Save;
            if (job == null) return;
            // Any writer that is not the expected JSON type, or whose settings differ from the
            // call's argument, fails the save job.
            if (result.GetType().FullName != "ES3Internal.ES3JSONWriter") { job.Failed = true; return; }
            StreamWriter raw = Raw.Field(result, "baseWriter") as StreamWriter;
            if (raw == null || writers.ContainsKey(result) || !Raw.Same(args[0], Raw.Field(result, "settings"))) { job.Failed = true; return; }
            Writer writer = new Writer { Owner = result, Text = raw, Stream = raw.BaseStream, Settings = args[0], Job = job };
            writers.Add(result, writer); job.Writers++;
        }
    }
    internal static void End(Observe o, Exception error, bool caught) {
        if (o == null) return;
        // Success needs both no exception and no fault recorded on the source scope.
        bool ok = error == null && !caught;
        if (o.Reader != null) {
            Reader reader = o.Reader;
            if (!ok) reader.Call.Failed = true;
            else if (!reader.Closed && Raw.Same(reader.Text, Raw.Field(reader.Owner, "baseReader"))) { reader.Closed = true; reader.Call.Closed++; }
            readers.Remove(reader.Owner);
        }
        Writer writer = o.Writer;
        if (writer != null) {
            if (!ok) { writer.Failed = true; writer.Job.Failed = true; }
            if (o.Id == 66767 && !o.WasDisposed && ok && Raw.Same(o.Owner, writer.Stream)) writer.FileClosed = true;
            if (o.Id == 66880 && ok && Raw.Same(writer.Text, Raw.Field(writer.Owner, "baseWriter"))) writer.Closed = true;
            if (o.Id == 66611 && ok && Raw.Same(o.Settings, writer.Settings)) writer.Committed = true;
            // When the save method returns, the writer counts as completed only if it saved,
            // closed its text and its file, committed, did not fail, and its settings' _location
            // is 0. Any other case fails the job.
            if (o.Id == 66011) {
                writer.Saved = ok; writing = o.PreviousWriter;
                if (!writer.Failed && writer.Saved && writer.Closed && writer.FileClosed && writer.Committed && Convert.ToInt32(Raw.Field(writer.Settings, "_location")) == 0) writer.Job.CompletedWriters++;
                else writer.Job.Failed = true;
                writers.Remove(writer.Owner);
            }
        }
    }
}
}
