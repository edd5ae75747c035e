/*
 * Resolves a fixed set of game methods by metadata token, gives each an integer kind, and patches
 * every one with the same Harmony transpiler. For most kinds, Transform wraps the body in a
 * try/finally. The prologue calls HookRuntime.Begin with the kind, the instance and the boxed
 * arguments. The finally calls HookRuntime.End with a flag saying whether a return was reached.
 * Kind 14 only gets its catch handlers and error logging redirected. Kinds 4 to 9 also route their
 * return value through HookRuntime.Wrap, and kind 11 has its worker creation and thread-pool
 * queueing redirected. Install must fill Kinds before patching, because Transform looks each
 * original up there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Harmony;
using Harmony.ILCopying;
using ProjectAutomata;
using UnityEngine;

namespace GarvaRel.RiseOfIndustry {
internal static class Hooks {
/// <summary>
/// Transform indexes this map by the original method, so a method patched without an entry would
/// throw KeyNotFoundException.
/// </summary>
internal static readonly Dictionary<MethodBase, int> Kinds = new Dictionary<MethodBase, int>();

/// <summary>
/// Matches declared members of any visibility, static or instance, so private HookRuntime and Hooks
/// methods are found by name.
/// </summary>
private const BindingFlags AnyMember = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

/// <summary>
/// The explicit Add calls run first and throw on a duplicate method. The two token loops after them
/// skip methods already present, so an explicit kind takes precedence over the retirement and
/// load-error defaults.
/// </summary>
internal static void Install(HarmonyInstance harmony) {
    Module module = typeof(World).Module;
    Add(module, 100681314, 1);
    Add(module, 100681301, 2);
    Add(module, 100681304, 3);
    Add(module, 100681306, 3);
    Add(module, 100681305, 3);
    Add(module, 100681267, 4);
    Add(module, 100681307, 5);
    Add(module, 100674731, 6);
    Add(module, 100674732, 7);
    Add(module, 100680080, 8);
    Add(module, 100681308, 9);
    Add(module, 100674736, 10);
    Add(module, 100674748, 11);
    Add(module, 100681264, 12);
    Add(module, 100670610, 12);
    Add(module, 100670611, 12);
    foreach (int token in NativeBindingData.RetireTokens) {
        MethodBase key = module.ResolveMethod(token);
        if (!Kinds.ContainsKey(key)) Kinds.Add(key, RetirementKind(token));
    }
    foreach (MethodBase method in NativeBindingData.LoadErrorTokens.Select(t => (MethodBase)module.ResolveMethod(t))) {
        if (!Kinds.ContainsKey(method)) Kinds.Add(method, 14);
    }
    MethodInfo transform = typeof(Hooks).GetMethod("Transform", AnyMember);
    foreach (KeyValuePair<MethodBase, int> pair in Kinds) {
        // Each patched method is registered with NativeContract before Harmony.Patch is called on
        // it.
        NativeContract.Allow(pair.Key, transform);
        harmony.Patch(pair.Key, transpiler: new HarmonyMethod(transform));
    }
}

/// <summary>
/// Exactly one token maps to 15; any other retirement token maps to 13.
/// </summary>
internal static int RetirementKind(int token) {
    return token == 100677933 ? 15 : 13;
}

/// <summary>
/// Dictionary.Add throws ArgumentException if the token resolves to a method that is already
/// mapped.
/// </summary>
private static void Add(Module module, int token, int kind) { Kinds.Add(module.ResolveMethod(token), kind); }

internal static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) {
    int kind = Kinds[original];
    // Copies each instruction, so later edits to operands, labels and blocks do not alter the list
    // Harmony passed in.
    List<CodeInstruction> source = instructions.Select(i => new CodeInstruction(i)).ToList();
    // Kind 14 gets no scope, no try block and no End call.
    if (kind == 14) return MarkErrors(source);
    MethodInfo method = (MethodInfo)original;
    LocalBuilder scope = generator.DeclareLocal(typeof(Lifecycle.Scope));
    LocalBuilder success = generator.DeclareLocal(typeof(bool));
    // Void methods get no result local; each former ret then becomes a Nop instead of a store.
    LocalBuilder value = method.ReturnType == typeof(void) ? null : generator.DeclareLocal(method.ReturnType);
    Label finish = generator.DefineLabel();
    List<CodeInstruction> result = new List<CodeInstruction>();
    // Example for an instance method taking (int, string): ldc kind, ldarg.0, ldc 2, newarr
    // object. Then dup/ldc 0/ldarg 1/box int/stelem.ref, then dup/ldc 1/ldarg 2/stelem.ref, and
    // finally the call to Begin.
    result.Add(new CodeInstruction(OpCodes.Ldc_I4, kind));
    result.Add(new CodeInstruction(original.IsStatic ? OpCodes.Ldnull : OpCodes.Ldarg_0));
    ParameterInfo[] parameters = original.GetParameters();
    result.Add(new CodeInstruction(OpCodes.Ldc_I4, parameters.Length));
    result.Add(new CodeInstruction(OpCodes.Newarr, typeof(object)));
    for (int i = 0; i < parameters.Length; i++) {
        result.Add(new CodeInstruction(OpCodes.Dup));
        result.Add(new CodeInstruction(OpCodes.Ldc_I4, i));
        // Instance methods shift argument indexes by one because argument 0 is this.
        result.Add(new CodeInstruction(OpCodes.Ldarg, i + (original.IsStatic ? 0 : 1)));
        if (parameters[i].ParameterType.IsValueType) result.Add(new CodeInstruction(OpCodes.Box, parameters[i].ParameterType));
        result.Add(new CodeInstruction(OpCodes.Stelem_Ref));
    }
    result.Add(new CodeInstruction(OpCodes.Call, typeof(HookRuntime).GetMethod("Begin", AnyMember)));
    result.Add(new CodeInstruction(OpCodes.Stloc, scope));
    // Success starts false, so an exception escaping the body reaches End with false.
    result.Add(new CodeInstruction(OpCodes.Ldc_I4_0));
    result.Add(new CodeInstruction(OpCodes.Stloc, success));
    // The try begins at the first original instruction, so the prologue and the Begin call stay
    // outside the protected region.
    source[0].blocks.Insert(0, new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock, null));
    int newWorkers = 0;
    int queued = 0;
    foreach (CodeInstruction instruction in MarkErrors(source)) {
        // The call to WrapWorker is placed directly after the WaitCallback constructor, so it
        // receives the freshly built delegate.
        if (kind == 11 && instruction.opcode == OpCodes.Newobj) {
            ConstructorInfo ctor = instruction.operand as ConstructorInfo;
            if (ctor != null && ctor.DeclaringType == typeof(WaitCallback)) {
                result.Add(instruction);
                result.Add(new CodeInstruction(OpCodes.Call, typeof(HookRuntime).GetMethod("WrapWorker", AnyMember)));
                newWorkers++;
                continue;
            }
        }
        if (kind == 11 && instruction.opcode == OpCodes.Call) {
            MethodInfo operand = instruction.operand as MethodInfo;
            // One-argument ThreadPool.QueueUserWorkItem calls are retargeted to HookRuntime.Queue.
            if (operand != null && operand.DeclaringType == typeof(ThreadPool) && operand.Name == "QueueUserWorkItem" && operand.GetParameters().Length == 1) {
                instruction.operand = typeof(HookRuntime).GetMethod("Queue", AnyMember);
                queued++;
            }
        }
        // A ret is not allowed inside a try block. Each one becomes a store of the return value,
        // success = true and a leave to finish. The store keeps the ret's labels and block
        // markers, so branches into it still arrive.
        if (instruction.opcode == OpCodes.Ret) {
            CodeInstruction store = new CodeInstruction(value == null ? OpCodes.Nop : OpCodes.Stloc, value);
            store.labels.AddRange(instruction.labels);
            store.blocks.AddRange(instruction.blocks);
            result.Add(store);
            // For kinds 4 to 9 the result goes through Wrap with the scope and is cast back to the
            // declared return type.
            if (kind >= 4 && kind <= 9) {
                result.Add(new CodeInstruction(OpCodes.Ldloc, value));
                result.Add(new CodeInstruction(OpCodes.Ldloc, scope));
                result.Add(new CodeInstruction(OpCodes.Call, typeof(HookRuntime).GetMethod("Wrap", AnyMember)));
                result.Add(new CodeInstruction(OpCodes.Castclass, method.ReturnType));
                result.Add(new CodeInstruction(OpCodes.Stloc, value));
            }
            result.Add(new CodeInstruction(OpCodes.Ldc_I4_1));
            result.Add(new CodeInstruction(OpCodes.Stloc, success));
            result.Add(new CodeInstruction(OpCodes.Leave, finish));
        } else result.Add(instruction);
    }
    // Kind 11 must contain exactly one WaitCallback construction and one queue call. Otherwise
    // patching throws instead of emitting a half-rewritten body.
    if (kind == 11 && (newWorkers != 1 || queued != 1)) throw new InvalidOperationException("Save queue anchor mismatch");
    // The finally calls End(scope, success) on both a normal leave and an exception.
    CodeInstruction beginFinally = new CodeInstruction(OpCodes.Ldloc, scope);
    beginFinally.blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginFinallyBlock, null));
    result.Add(beginFinally);
    result.Add(new CodeInstruction(OpCodes.Ldloc, success));
    result.Add(new CodeInstruction(OpCodes.Call, typeof(HookRuntime).GetMethod("End", AnyMember)));
    CodeInstruction endBlock = new CodeInstruction(OpCodes.Nop);
    endBlock.blocks.Add(new ExceptionBlock(ExceptionBlockType.EndExceptionBlock, null));
    result.Add(endBlock);
    // The leave target sits after the exception block and reloads the saved return value for the
    // single final ret.
    CodeInstruction exit = new CodeInstruction(OpCodes.Nop);
    exit.labels.Add(finish);
    result.Add(exit);
    if (value != null) result.Add(new CodeInstruction(OpCodes.Ldloc, value));
    result.Add(new CodeInstruction(OpCodes.Ret));
    return result;
}

/// <summary>
/// Runs lazily, so the edits happen as the caller enumerates. A call to HookRuntime.Caught is
/// inserted before the first instruction of each catch handler. The catch-begin marker and labels
/// move onto that call, so it becomes the handler's first instruction. One-argument Debug.LogError
/// calls are retargeted to HookRuntime.LoadError.
/// </summary>
private static IEnumerable<CodeInstruction> MarkErrors(List<CodeInstruction> source) {
    foreach (CodeInstruction instruction in source) {
        if (instruction.blocks.Any(b => b.blockType == ExceptionBlockType.BeginCatchBlock)) {
            CodeInstruction caught = new CodeInstruction(OpCodes.Call, typeof(HookRuntime).GetMethod("Caught", AnyMember));
            caught.blocks.AddRange(instruction.blocks);
            instruction.blocks.Clear();
            caught.labels.AddRange(instruction.labels);
            instruction.labels.Clear();
            yield return caught;
        }
        if (instruction.opcode == OpCodes.Call) {
            MethodInfo method = instruction.operand as MethodInfo;
            if (method != null && method.DeclaringType == typeof(Debug) && method.Name == "LogError" && method.GetParameters().Length == 1)
                instruction.operand = typeof(HookRuntime).GetMethod("LoadError", AnyMember);
        }
        yield return instruction;
    }
}
}
}
