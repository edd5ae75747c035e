/*
 * Installs Harmony patches on game methods, identified by metadata token, that report method
 * entry, exit, faults, per-instruction progress and object creation to Lifecycle and Plugin. Patch
 * resolves each token through NativeContract, requires NativeContract.Clean to accept the target,
 * records the chosen hooks in NativeContract.Allowed, and only then applies them. Prefixes open a
 * Scope that Harmony hands to the matching postfix and finalizer through __state. Transpilers
 * rewrite the IL by inserting calls before or after chosen instructions, using offsets from
 * Offsets to choose the spots. Bootstrap and Install are separate entry points, each patching its
 * own set of tokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GarvaRel.Weedcraft
{
    internal static class Hooks
    {
        /// <summary>
        /// Metadata tokens given the task hooks in Install; it is internal, so other code can read
        /// the same list.
        /// </summary>
        internal static readonly int[] TaskTargets = new[] { 100664170, 100664212, 100664221, 100664223, 100664371, 100664150, 100664164, 100664178, 100664182, 100667350, 100667351, 100664359 };

        /// <summary>
        /// True for exactly the three listed tokens and false for any other value; Install gives
        /// these same three tokens the BoolEnd postfix.
        /// </summary>
        internal static bool Iterator(int token)
        {
            switch (token)
            {
                case 100680375:
                case 100680381:
                case 100680387:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for exactly the five listed tokens; all five also appear in the first token list in
        /// Install.
        /// </summary>
        internal static bool Closure(int token)
        {
            switch (token)
            {
                case 100680588:
                case 100680690:
                case 100680394:
                case 100680404:
                case 100680405:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds a private static method of Hooks by name, so each hook can be named as a string in
        /// the Patch calls.
        /// </summary>
        private static MethodInfo Own(string name) { return typeof(Hooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic); }

        /// <summary>
        /// Hook names may be null, and a null name leaves that slot unpatched. The hooks go into
        /// NativeContract.Allowed before h.Patch runs, and a target that NativeContract.Clean
        /// rejects throws before anything is recorded or patched. The four slots are prefix,
        /// postfix, transpiler and finalizer, in Harmony's parameter order.
        /// </summary>
        private static void Patch(Harmony h, int token, string prefix, string post, string transpiler, string final)
        {
            MethodBase target = NativeContract.Method(token);
            MethodInfo[] hooks = new[] {
                prefix == null ? null : Own(prefix),
                post == null ? null : Own(post),
                transpiler == null ? null : Own(transpiler),
                final == null ? null : Own(final)
            };
            if (!NativeContract.Clean(target))
            {
                throw new InvalidOperationException("Foreign target patch.");
            }
            NativeContract.Allowed.Add(target, hooks);
            h.Patch(target,
                hooks[0] == null ? null : new HarmonyMethod(hooks[0]),
                hooks[1] == null ? null : new HarmonyMethod(hooks[1]),
                hooks[2] == null ? null : new HarmonyMethod(hooks[2]),
                hooks[3] == null ? null : new HarmonyMethod(hooks[3]));
        }

        /// <summary>
        /// Patches two methods with the full Enter, VoidEnd, Witness and Fault set.
        /// </summary>
        internal static void Bootstrap(Harmony h)
        {
            Patch(h, 100677699, "Enter", "VoidEnd", "Witness", "Fault");
            Patch(h, 100678326, "Enter", "VoidEnd", "Witness", "Fault");
        }

        internal static void Install(Harmony h)
        {
            // Each of these gets the full hook set; only 100677655 records its bool return,
            // through BoolEnd.
            foreach (int token in new[] { 100678268, 100677655, 100677653, 100677656, 100675716, 100675717, 100675728, 100675738, 100675708, 100675709, 100680404, 100680405, 100680394, 100680588, 100678084, 100678092, 100678094, 100680690 })
            {
                Patch(h, token, "Enter", token == 100677655 ? "BoolEnd" : "VoidEnd", "Witness", "Fault");
            }
            foreach (int token in new[] { 100677635, 100677636, 100677637, 100677639, 100677641, 100677644, 100677645, 100677646, 100677647 })
            {
                // Three of these tokens use CityEnter, which also passes the method's first
                // argument to Lifecycle.
                Patch(h, token, token == 100677639 || token == 100677641 || token == 100677644 ? "CityEnter" : "Enter", "VoidEnd", "Witness", "Fault");
            }
            foreach (int token in new[] { 100675726, 100675730, 100675734 })
            {
                // GeneratorEnd passes the IEnumerator these methods return to Lifecycle.Leave.
                Patch(h, token, "Enter", "GeneratorEnd", "Witness", "Fault");
            }
            foreach (int token in new[] { 100680375, 100680381, 100680387 })
            {
                Patch(h, token, "Enter", "BoolEnd", "Witness", "Fault");
            }
            foreach (int token in new[] { 100680378, 100680384, 100680390 })
            {
                // Only a prefix is added here, so Lifecycle.Disposed sees the instance before the
                // method body runs.
                Patch(h, token, "Dispose", null, null, null);
            }
            foreach (string name in new[] { "LoadMainMenu", "OnDestroy" })
            {
                // The token comes from the runtime MethodInfo, and Patch then resolves it again
                // through NativeContract.Method.
                MethodInfo method = typeof(WOW.WOWManager).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) { throw new MissingMethodException(name); }
                Patch(h, method.MetadataToken, "Invalidate", null, null, null);
            }
            MethodInfo lateUpdate = typeof(WOW.WOWManager).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Patch(h, lateUpdate.MetadataToken, null, "Frame", null, null);
            // The research method gets its own four hooks, which go to Plugin and not to
            // Lifecycle.
            Patch(h, 100677608, "ResearchEnter", "ResearchEnd", "ResearchWitness", "ResearchFault");
            foreach (int token in TaskTargets)
            {
                // 100664150 uses TaskSwitchEnter. 100664170 gets a bool postfix and 100664359 a
                // void postfix. Every other task target has no postfix, so TaskFault is the only
                // place where its end is reported, and only when it throws.
                Patch(h, token, token == 100664150 ? "TaskSwitchEnter" : "TaskEnter", token == 100664170 ? "TaskBoolEnd" : (token == 100664359 ? "TaskVoidEnd" : null), "TaskWitness", "TaskFault");
            }
            // Postfix only; TaskReady can replace the method's bool result.
            Patch(h, 100664370, null, "TaskReady", null, null);
            Patch(h, 100677631, "ProfitEnter", "ProfitEnd", "EffectWitness", "ProfitFault");
            // Only the transpiler is applied here, so this method gets EffectStep calls but no
            // entry or exit reporting.
            Patch(h, 100677606, null, null, "EffectWitness", null);
        }

        /// <summary>
        /// Harmony keeps the Scope returned here and passes it to the postfix and finalizer of the
        /// same call.
        /// </summary>
        private static void Enter(MethodBase __originalMethod, object __instance, out Scope __state)
        {
            __state = Lifecycle.Enter(__originalMethod.MetadataToken, __instance);
        }

        private static void CityEnter(MethodBase __originalMethod, object __instance, object __0, out Scope __state)
        {
            __state = Lifecycle.EnterCity(__originalMethod.MetadataToken, __instance, __0);
        }

        /// <summary>
        /// Lifecycle.Leave arguments are scope, completed normally, bool result, and returned
        /// enumerator; a void method passes false and null for the last two.
        /// </summary>
        private static void VoidEnd(Scope __state)
        {
            Lifecycle.Leave(__state, true, false, null);
        }

        private static void BoolEnd(Scope __state, bool __result)
        {
            Lifecycle.Leave(__state, true, __result, null);
        }

        private static void GeneratorEnd(Scope __state, IEnumerator __result)
        {
            Lifecycle.Leave(__state, true, false, __result);
        }

        /// <summary>
        /// Harmony runs the finalizer on both normal and faulting exits, passing a null exception
        /// on a normal one. Leave is called here only for a fault, because the postfix has already
        /// closed the scope on success. Returning the same exception lets it keep propagating.
        /// </summary>
        private static Exception Fault(Scope __state, Exception __exception)
        {
            if (__exception != null) { Lifecycle.Leave(__state, false, false, null); }
            return __exception;
        }

        /// <summary>
        /// Prefix for the three dispose targets; it reports the instance to Lifecycle.Disposed.
        /// </summary>
        private static void Dispose(object __instance)
        {
            Lifecycle.Disposed(__instance);
        }

        /// <summary>
        /// Prefix on the manager's LoadMainMenu and OnDestroy; it passes the manager instance to
        /// Lifecycle.RootRetire.
        /// </summary>
        private static void Invalidate(object __instance)
        {
            Lifecycle.RootRetire(__instance);
        }

        /// <summary>
        /// Postfix on the manager's LateUpdate, so Lifecycle.Frame runs once after each of that
        /// method's calls that completes normally.
        /// </summary>
        private static void Frame()
        {
            Lifecycle.Frame();
        }

        /// <summary>
        /// __0 is the research method's first argument, which is an int.
        /// </summary>
        private static void ResearchEnter(object __instance, int __0)
        {
            Plugin.ResearchEnter(__instance, __0);
        }

        private static void TaskSwitchEnter(object __instance, object __0)
        {
            Plugin.TaskSwitchEnter(__instance, __0);
        }

        /// <summary>
        /// Always reports success, because this postfix runs only when the method returns normally.
        /// </summary>
        private static void TaskVoidEnd(MethodBase __originalMethod)
        {
            Plugin.TaskEnd(__originalMethod.MetadataToken, true);
        }

        private static void TaskEnter(MethodBase __originalMethod, object __instance)
        {
            Plugin.TaskEnter(__originalMethod.MetadataToken, __instance);
        }

        private static void TaskBoolEnd(MethodBase __originalMethod, bool __result)
        {
            Plugin.TaskEnd(__originalMethod.MetadataToken, __result);
        }

        /// <summary>
        /// Reports failure only when an exception is present; the return keeps the exception
        /// propagating.
        /// </summary>
        private static Exception TaskFault(MethodBase __originalMethod, Exception __exception)
        {
            if (__exception != null) { Plugin.TaskEnd(__originalMethod.MetadataToken, false); }
            return __exception;
        }

        /// <summary>
        /// Plugin.TaskReady gets the original result and its return value replaces it.
        /// </summary>
        private static void TaskReady(object __instance, ref bool __result)
        {
            __result = Plugin.TaskReady(__instance, __result);
        }

        /// <summary>
        /// ResearchEnd and ResearchFault both call ResearchLeave, so it runs on a normal exit and
        /// on an exception, but not twice, because the finalizer skips the call when there is no
        /// exception.
        /// </summary>
        private static void ResearchEnd() { Plugin.ResearchLeave(); }
        private static Exception ResearchFault(Exception __exception)
        {
            if (__exception != null) { Plugin.ResearchLeave(); }
            return __exception;
        }

        /// <summary>
        /// ProfitEnter, ProfitEnd and ProfitFault pair up like the research hooks above.
        /// </summary>
        private static void ProfitEnter() { Plugin.ProfitEnter(); }
        private static void ProfitEnd() { Plugin.ProfitLeave(); }
        private static Exception ProfitFault(Exception __exception)
        {
            if (__exception != null) { Plugin.ProfitLeave(); }
            return __exception;
        }

        /// <summary>
        /// Returns one offset per entry of code, in the same order, and the transpilers index it
        /// with the instruction index. The method must be the same object NativeContract resolves
        /// for its own token. The row key is the token formatted as eight uppercase hex digits; if
        /// several rows match, the last one wins, and with no match null is passed on.
        /// </summary>
        internal static List<int> Offsets(MethodBase method, List<CodeInstruction> code)
        {
            if (method == null || method != NativeContract.Method(method.MetadataToken))
            {
                throw new InvalidOperationException("Wrong witness target.");
            }
            string ascii = null;
            string exact = "Assembly-CSharp.dll|" + method.MetadataToken.ToString("X8") + "|";
            foreach (string row in NativeHashes.Rows)
            {
                if (row.StartsWith(exact, StringComparison.Ordinal)) { ascii = row.Substring(exact.Length); }
            }
            return StartupInstructionIdentity.Offsets(method, code, ascii);
        }

        /// <summary>
        /// The inserted instruction takes over the original's labels and its exception-block
        /// starts, so branches and try or handler regions now begin at the inserted code.
        /// EndExceptionBlock markers stay on the original so a region still closes after it. The
        /// i-- makes up for the RemoveAt shifting the later items down.
        /// </summary>
        private static void MoveEntry(CodeInstruction original, CodeInstruction first)
        {
            first.labels.AddRange(original.labels);
            original.labels.Clear();
            for (int i = 0; i < original.blocks.Count; i++)
            {
                if (original.blocks[i].blockType == ExceptionBlockType.EndExceptionBlock) { continue; }
                first.blocks.Add(original.blocks[i]);
                original.blocks.RemoveAt(i);
                i--;
            }
        }

        /// <summary>
        /// Yields nothing unless original is a call into the game module that returns IEnumerator
        /// and has one of the three generator tokens. In that case, placed right after the call, it
        /// duplicates the returned enumerator and passes it to Lifecycle.Born along with the
        /// callee's token.
        /// </summary>
        internal static IEnumerable<CodeInstruction> FactoryResult(CodeInstruction original)
        {
            MethodInfo create = original.operand as MethodInfo;
            if ((original.opcode == OpCodes.Call || original.opcode == OpCodes.Callvirt)
                && create != null && create.Module == NativeContract.Game.ManifestModule
                && create.ReturnType == typeof(IEnumerator))
            {
                int token = create.MetadataToken;
                if (token == 100675726 || token == 100675730 || token == 100675734)
                {
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldc_I4, token);
                    yield return new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("Born", BindingFlags.Static | BindingFlags.NonPublic));
                }
            }
        }

        /// <summary>
        /// Transpiler that puts a Lifecycle.Mark(token, offset) before most instructions, adds
        /// fixed extra calls at a few known offsets, and reports nested game objects and generator
        /// results as they are created.
        /// </summary>
        private static IEnumerable<CodeInstruction> Witness(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> instructionOffsets = Hooks.Offsets(__originalMethod, code);
            int rootTypes = 0;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction original = code[i];
                int offset = instructionOffsets[i];
                // Counts the instructions RootTypeContext.Bind accepts; the check after the loop
                // needs that count.
                if (RootTypeContext.Bind(__originalMethod.MetadataToken, offset, original)) { rootTypes++; }
                List<CodeInstruction> effects = new List<CodeInstruction>();
                if (__originalMethod.MetadataToken == 100677699 && offset == 62)
                {
                    // Dup copies the value that is on top of the stack just before offset 62, and
                    // MenuCall receives that copy.
                    effects.Add(new CodeInstruction(OpCodes.Dup));
                    effects.Add(new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("MenuCall", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                if (__originalMethod.MetadataToken == 100680381 && offset == 255)
                {
                    effects.Add(new CodeInstruction(OpCodes.Dup));
                    effects.Add(new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("RootRead", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                if ((__originalMethod.MetadataToken == 100678268 && offset == 24) || (__originalMethod.MetadataToken == 100677653 && offset == 183))
                {
                    // Observe is given 1 for 100678268 and 2 for 100677653.
                    effects.Add(new CodeInstruction(OpCodes.Ldc_I4, __originalMethod.MetadataToken == 100678268 ? 1 : 2));
                    effects.Add(new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("Observe", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                bool tail = false;
                if (original.opcode == OpCodes.Ret && i > 0)
                {
                    // Scans backward from i - 2, over the instruction before ret, to find a tail.
                    // prefix on that call. A tail call must be followed right away by ret, so no
                    // Mark may be placed before such a ret.
                    for (int j = i - 2; j >= 0 && code[j].opcode.OpCodeType == OpCodeType.Prefix; j--)
                    {
                        if (code[j].opcode == OpCodes.Tailcall) { tail = true; }
                    }
                }
                // Nothing may sit between a prefix and the instruction it modifies, so no Mark
                // goes before any instruction that directly follows a prefix.
                if (!tail && (i == 0 || code[i - 1].opcode.OpCodeType != OpCodeType.Prefix))
                {
                    effects.Add(new CodeInstruction(OpCodes.Ldc_I4, __originalMethod.MetadataToken));
                    effects.Add(new CodeInstruction(OpCodes.Ldc_I4, offset));
                    effects.Add(new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("Mark", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                // The first inserted instruction takes the labels, so a jump to the original
                // offset also runs the inserted calls.
                if (effects.Count > 0) { MoveEntry(original, effects[0]); }
                foreach (CodeInstruction effect in effects) { yield return effect; }
                yield return original;
                foreach (CodeInstruction factory in Hooks.FactoryResult(original)) { yield return factory; }
                ConstructorInfo created = original.operand as ConstructorInfo;
                // Inside the three generator methods, newobj is not reported here; FactoryResult
                // reports their returned enumerators at call sites instead. Everywhere else, a new
                // nested game object is duplicated and passed to Born with the creating method's
                // token.
                if (original.opcode == OpCodes.Newobj && created != null && created.DeclaringType.Assembly == NativeContract.Game
                    && created.DeclaringType.IsNested && __originalMethod.MetadataToken != 100675726 && __originalMethod.MetadataToken != 100675730 && __originalMethod.MetadataToken != 100675734)
                {
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldc_I4, __originalMethod.MetadataToken);
                    yield return new CodeInstruction(OpCodes.Call, typeof(Lifecycle).GetMethod("Born", BindingFlags.Static | BindingFlags.NonPublic));
                }
            }
            // This check runs only after every instruction has been yielded, so a changed count
            // fails while Harmony reads the transpiler's output.
            if (__originalMethod.MetadataToken == 100680381 && rootTypes != 2)
            {
                throw new InvalidOperationException("Native root type call count changed.");
            }
        }

        /// <summary>
        /// Puts EffectStep before calls, field stores and prefixes, and requires a stfld at offset
        /// 24, followed by a ResearchStore call.
        /// </summary>
        private static IEnumerable<CodeInstruction> ResearchWitness(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> offsets = Hooks.Offsets(__originalMethod, code);
            bool afterPrefix = false;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction original = code[i];
                List<CodeInstruction> effects = new List<CodeInstruction>();
                bool isPrefix = original.opcode.OpCodeType == OpCodeType.Prefix;
                // afterPrefix is true when the previous instruction was a prefix. In that case the
                // EffectStep for the pair has already been placed before the prefix, and nothing
                // may go between the prefix and its instruction.
                if (!afterPrefix && (isPrefix || original.opcode == OpCodes.Call || original.opcode == OpCodes.Callvirt || original.opcode == OpCodes.Stfld || original.opcode == OpCodes.Stsfld))
                {
                    effects.Add(new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("EffectStep", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                if (effects.Count > 0) { MoveEntry(original, effects[0]); }
                foreach (CodeInstruction effect in effects) { yield return effect; }
                yield return original;
                if (offsets[i] == 24)
                {
                    // Throws if the instruction at offset 24 is no longer a field store, rather
                    // than placing ResearchStore after some other instruction.
                    if (original.opcode != OpCodes.Stfld) { throw new InvalidOperationException("Research store shape changed."); }
                    yield return new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("ResearchStore", BindingFlags.Static | BindingFlags.NonPublic));
                }
                afterPrefix = isPrefix;
            }
        }

        /// <summary>
        /// Same EffectStep insertion as ResearchWitness, but with no offsets, so it needs no
        /// NativeHashes row and can be shared by the profit method and 100677606.
        /// </summary>
        private static IEnumerable<CodeInstruction> EffectWitness(IEnumerable<CodeInstruction> instructions)
        {
            bool afterPrefix = false;
            foreach (CodeInstruction original in instructions)
            {
                bool isPrefix = original.opcode.OpCodeType == OpCodeType.Prefix;
                List<CodeInstruction> effects = new List<CodeInstruction>();
                if (!afterPrefix && (isPrefix || original.opcode == OpCodes.Call || original.opcode == OpCodes.Callvirt || original.opcode == OpCodes.Stfld || original.opcode == OpCodes.Stsfld))
                {
                    effects.Add(new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("EffectStep", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                if (effects.Count > 0) { MoveEntry(original, effects[0]); }
                foreach (CodeInstruction effect in effects) { yield return effect; }
                yield return original;
                afterPrefix = isPrefix;
            }
        }

        /// <summary>
        /// Names of int fields whose stores TaskWitness sends to TaskInteger; int fields with any
        /// other name are not passed on.
        /// </summary>
        private static bool NonnegativeTaskCount(string name)
        {
            switch (name)
            {
                case "SkillPlantBeforeBeginTask":
                case "Experience":
                case "SkillPoints":
                case "ExpForSkillPoint":
                case "ProcessTick":
                case "ProcessTickByTraining":
                case "ProcessCycle":
                case "WateringTick":
                case "TrainingTick":
                case "WateringActionsTaken":
                case "TrainingActionsTaken":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds value checks on float and selected int field stores, EffectStep calls, and TaskMark
        /// calls after four fixed offsets.
        /// </summary>
        private static IEnumerable<CodeInstruction> TaskWitness(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> offsets = Hooks.Offsets(__originalMethod, code);
            int token = __originalMethod.MetadataToken;
            bool afterPrefix = false;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction original = code[i];
                bool isPrefix = original.opcode.OpCodeType == OpCodeType.Prefix;
                List<CodeInstruction> effects = new List<CodeInstruction>();
                int effectOffset = i;
                // Skips past any prefixes, so that for a prefixed store the check is placed before
                // the first prefix and still sees the value that is about to be stored.
                while (effectOffset < code.Count && code[effectOffset].opcode.OpCodeType == OpCodeType.Prefix) { effectOffset++; }
                FieldInfo assigned = effectOffset < code.Count ? code[effectOffset].operand as FieldInfo : null;
                // Example: a stfld into a float field, or into an int field named Experience, gets
                // a Dup of the value on top of the stack, followed by TaskFloat or TaskInteger
                // respectively.
                if (!afterPrefix && effectOffset < code.Count && code[effectOffset].opcode == OpCodes.Stfld && assigned != null && (assigned.FieldType == typeof(float) || (assigned.FieldType == typeof(int) && Hooks.NonnegativeTaskCount(assigned.Name))))
                {
                    effects.Add(new CodeInstruction(OpCodes.Dup));
                    effects.Add(new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod(assigned.FieldType == typeof(float) ? "TaskFloat" : "TaskInteger", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                if (!afterPrefix)
                {
                    if (isPrefix || original.opcode == OpCodes.Call || original.opcode == OpCodes.Callvirt || original.opcode == OpCodes.Stfld || original.opcode == OpCodes.Stsfld)
                    {
                        effects.Add(new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("EffectStep", BindingFlags.Static | BindingFlags.NonPublic)));
                    }
                }
                if (effects.Count > 0) { MoveEntry(original, effects[0]); }
                foreach (CodeInstruction effect in effects) { yield return effect; }
                yield return original;
                // TaskMark is inserted after the instruction at these offsets, not before it, with
                // the method token and the offset as arguments.
                if ((token == 100664212 && (offsets[i] == 606 || offsets[i] == 619)) || (token == 100664150 && (offsets[i] == 263 || offsets[i] == 150)))
                {
                    yield return new CodeInstruction(OpCodes.Ldc_I4, token);
                    yield return new CodeInstruction(OpCodes.Ldc_I4, offsets[i]);
                    yield return new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod("TaskMark", BindingFlags.Static | BindingFlags.NonPublic));
                }
                afterPrefix = isPrefix;
            }
        }
    }
}
