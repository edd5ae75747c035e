/*
 * Rewrites the IL of a light calculation so that one time reading comes from a supplied projection
 * method instead of an instance call. Rewrite checks the reflection handles first, then the
 * instruction layout, and throws instead of patching if either check fails. Only index 3 changes,
 * and every other instruction passes through in order.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.Reflection; using System.Reflection.Emit; using HarmonyLib;

namespace GarvaRel.Modules.PlanetbaspellaRel {
    internal static class DaylightLightTranspiler {
        /// <summary>
        /// The handle checks make sure projectedTime takes the field's value and returns a float,
        /// so the evaluation stack keeps the same shape as it had with the instance call.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
            FieldInfo timeField, FieldInfo cloudField, MethodInfo indicatorValue,
            MethodInfo lightInterpolator, MethodInfo projectedTime) {
            var code = instructions.ToList();
            if (timeField == null || cloudField == null || indicatorValue == null || lightInterpolator == null ||
                projectedTime == null || code.Count < 18 || projectedTime.ReturnType != typeof(float) ||
                projectedTime.GetParameters().Length != 1 ||
                projectedTime.GetParameters()[0].ParameterType != timeField.FieldType)
                throw new InvalidOperationException("Planetbase light IL contract unavailable.");

            // The first six instructions must compute one minus the interpolated indicator of the
            // time field. The reference counts then tie each target to an exact number of uses, so
            // index 3 can only be the single time read.
            bool expectedShape = code[0].opcode == OpCodes.Ldc_R4 && code[0].operand is float start && start == 1f &&
                code[1].opcode == OpCodes.Ldarg_0 &&
                code[2].opcode == OpCodes.Ldfld && object.Equals(code[2].operand, timeField) &&
                code[3].opcode == OpCodes.Callvirt && object.Equals(code[3].operand, indicatorValue) &&
                code[4].opcode == OpCodes.Call && object.Equals(code[4].operand, lightInterpolator) &&
                code[5].opcode == OpCodes.Sub &&
                code.Count(i => i.operand is FieldInfo f && object.Equals(f, timeField)) == 1 &&
                code.Count(i => i.operand is FieldInfo f && object.Equals(f, cloudField)) == 1 &&
                code.Count(i => i.operand is MethodInfo m && object.Equals(m, indicatorValue)) == 2 &&
                code.Count(i => i.operand is MethodInfo m && object.Equals(m, lightInterpolator)) == 1 &&
                code.Any(i => i.opcode == OpCodes.Call && i.operand is MethodInfo m &&
                    m.DeclaringType?.FullName == "UnityEngine.Mathf" && m.Name == "Clamp01");
            if (!expectedShape)
                throw new InvalidOperationException("Planetbase light IL shape changed; daylight hook refused.");

            code[3].opcode = OpCodes.Call;
            code[3].operand = projectedTime;
            return code;
        }
    }
}
