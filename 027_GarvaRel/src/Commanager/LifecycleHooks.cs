using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.Commanager
{
    // Binds the game methods Lifecycle names by id to Lifecycle's Enter/Register/Leave, its Scene
    // source and its save writers, and marks the IL offsets Lifecycle reads. Any hook failure retires
    // the wave instead of reaching the game.
    internal static class LifecycleHooks
    {
        /// <summary>
        /// Each row is "kind|id|type|method" in Assembly-CSharp: kind "scope" (Enter, Register,
        /// Leave), "scene" (its first argument is the scene Lifecycle.Scene is offered) or "writer"
        /// (a scope whose end reports Lifecycle.Writer). Which game method each id of Lifecycle
        /// stands for is not known here, so the table has no rows and nothing is patched.
        /// </summary>
        internal static readonly string[] Rows = new string[0];
        // The IL offsets Lifecycle.Mark reads, per id.
        internal static readonly Dictionary<int, int[]> Marks = new Dictionary<int, int[]>
        {
            { 622, new[] { 2424, 2429 } }, { 625, new[] { 57, 62, 67 } }, { 1116, new[] { 180, 185 } },
            { 1128, new[] { 3346, 3365, 3518, 3523 } }
        };
        sealed class Row { internal string Kind; internal int Id; }
        static readonly Dictionary<MethodBase, Row> rows = new Dictionary<MethodBase, Row>();
        internal static Action<string> Log;

        internal static void Install(Harmony harmony)
        {
            Assembly game = typeof(GameManager).Assembly;
            foreach (string text in Rows)
            {
                string[] p = text.Split('|');
                Type type = game.GetType(p[2], true);
                MethodInfo method = AccessTools.Method(type, p[3]);
                if (method == null) throw new MissingMethodException(p[2], p[3]);
                var row = new Row { Kind = p[0], Id = int.Parse(p[1]) };
                rows.Add(method, row);
                HarmonyMethod final = row.Kind == "scene" ? null : new HarmonyMethod(typeof(LifecycleHooks), method.ReturnType == typeof(void) ? "FinalVoid" : "FinalValue");
                harmony.Patch(method, new HarmonyMethod(typeof(LifecycleHooks), "Prefix"), null,
                    Marks.ContainsKey(row.Id) ? new HarmonyMethod(typeof(LifecycleHooks), "Transpiler") : null, final);
            }
        }

        static void Fail(Exception e)
        {
            try { Lifecycle.Retire("retired:hook-error"); if (Log != null) Log("Lifecycle hook failed: " + e.Message); } catch { }
        }

        static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out Lifecycle.Scope __state)
        {
            __state = null;
            try
            {
                Row row = rows[__originalMethod];
                if (row.Kind == "scene") Lifecycle.Scene(__args.Length > 0 ? __args[0] as string : null);
                else __state = Lifecycle.Enter(row.Id, __instance, __args);
            }
            catch (Exception e) { Fail(e); }
        }

        static void FinalValue(MethodBase __originalMethod, object[] __args, object __result, Exception __exception, Lifecycle.Scope __state)
        { End(__originalMethod, __args, __exception == null ? __result : null, __exception, __state); }
        static void FinalVoid(MethodBase __originalMethod, object[] __args, Exception __exception, Lifecycle.Scope __state)
        { End(__originalMethod, __args, null, __exception, __state); }

        // The game's exception is left to the game; the scope ends with it.
        static void End(MethodBase original, object[] args, object result, Exception error, Lifecycle.Scope scope)
        {
            try
            {
                if (scope == null) return;
                if (rows[original].Kind == "writer") Lifecycle.Writer(scope, args, error == null);
                if (error == null) Lifecycle.Register(scope, result);
                Lifecycle.Leave(scope, result, error);
            }
            catch (Exception e) { Fail(e); }
        }

        static void Mark(int id, int offset)
        {
            try { Lifecycle.Mark(id, offset); } catch (Exception e) { Fail(e); }
        }

        // Inserts Mark(id, offset) before the instruction at each marked offset of the original IL.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
        {
            int id = rows[original].Id; var marks = new HashSet<int>(Marks[id]);
            var list = new List<CodeInstruction>(code);
            var body = new List<KeyValuePair<OpCode, object>>(PatchProcessor.ReadMethodBody(original));
            if (body.Count != list.Count) throw new InvalidOperationException("IL shape differs for " + id);
            var result = new List<CodeInstruction>(); int offset = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (marks.Remove(offset))
                {
                    var first = new CodeInstruction(OpCodes.Ldc_I4, id);
                    first.MoveLabelsFrom(list[i]); first.MoveBlocksFrom(list[i]);
                    result.Add(first); result.Add(new CodeInstruction(OpCodes.Ldc_I4, offset));
                    result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LifecycleHooks), "Mark")));
                }
                result.Add(list[i]); offset += Size(body[i].Key, body[i].Value);
            }
            if (marks.Count != 0) throw new InvalidOperationException("Marked offsets missing for " + id);
            return result;
        }

        static int Size(OpCode op, object operand)
        {
            switch (op.OperandType)
            {
                case OperandType.InlineNone: return op.Size;
                case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: return op.Size + 1;
                case OperandType.InlineVar: return op.Size + 2;
                case OperandType.InlineI8: case OperandType.InlineR: return op.Size + 8;
                case OperandType.InlineSwitch: return op.Size + 4 + 4 * ((Array)operand).Length;
                default: return op.Size + 4;
            }
        }
    }
}
