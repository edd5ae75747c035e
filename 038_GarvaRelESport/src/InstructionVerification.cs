/*
 * Checks that an IL generator is one of two supported kinds, and that each argument or local
 * operand it emits numbers the same slot as the reflected original method; any mismatch throws
 * InvalidOperationException. The constructor accepts either MonoMod's ILGeneratorShim proxy
 * wrapping a CecilILGenerator, or a generator of the same runtime type as a DynamicMethod's. For
 * the proxy, the MonoMod.Utils and Mono.Cecil assemblies must sit next to Harmony's assembly and
 * match fixed SHA-256 digests. It then records the Cecil body, the shim's local map and a type
 * resolver, and matches Cecil parameters to reflected ones. Variable is then called for each
 * operand.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;

namespace GarvaRel.ESport
{
    // Any change to the nonpublic generator or its argument/local
    // correspondence fails closed.
    internal sealed class InstructionVerification
    {
        /// <summary>
        /// Reflected method whose GetMethodBody local list Variable compares every local operand
        /// against.
        /// </summary>
        private readonly MethodBase original;
        /// <summary>
        /// Cecil method body read from the shim's context; stays null for the runtime generator,
        /// which makes Variable skip its Cecil checks.
        /// </summary>
        private readonly object body;
        /// <summary>
        /// The shim's nonpublic map from LocalBuilder to Cecil variable definition; set only on the
        /// shim path.
        /// </summary>
        private readonly IDictionary locals;
        /// <summary>
        /// ReflectionHelper.ResolveReflection overload taking a Cecil TypeReference, used by
        /// Resolve to compare Cecil types with runtime Types.
        /// </summary>
        private readonly MethodInfo resolveType;
        /// <summary>
        /// True when the Cecil definition has an implicit this, in which case Variable shifts
        /// expected argument indices down by one.
        /// </summary>
        private readonly bool implicitThis;

        /// <summary>
        /// Reads a public instance property by name, so Cecil objects are accessed only through
        /// reflection.
        /// </summary>
        private static object Property(object value, string name)
        {
            return value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public).GetValue(value, null);
        }

        /// <summary>
        /// Returns type's assembly only if its simple name is name and its full path equals name +
        /// ".dll" in Harmony's directory (case-insensitive). The file's SHA-256, rendered by
        /// BitConverter as uppercase "AB-CD-..." with dashes removed, must equal hash.
        /// </summary>
        private static Assembly Library(Type type, string name, string hash)
        {
            var assembly = type.Assembly;
            var declared = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(typeof(HarmonyLib.Harmony).Assembly.Location), name + ".dll"));
            if (assembly.GetName().Name != name || !string.Equals(
                Path.GetFullPath(assembly.Location), declared, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Original generator library location changed.");
            // Hashes the file at the declared path, which the check above has tied to the loaded
            // assembly's location.
            var data = File.ReadAllBytes(declared);
            using (var sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "") != hash)
                    throw new InvalidOperationException("Original generator library changed.");
            return assembly;
        }

        /// <summary>
        /// Only usable after the shim path has set resolveType; the runtime path never calls it.
        /// </summary>
        private Type Resolve(object reference)
        {
            return (Type)resolveType.Invoke(null, new[] { reference });
        }

        internal InstructionVerification(MethodBase method, ILGenerator generator)
        {
            original = method;
            if (generator == null)
                throw new InvalidOperationException("Original generator absent.");
            var generatorType = generator.GetType();
            // Only the proxy exposes a public Target field; its absence sends control to the
            // DynamicMethod comparison below.
            var target = generatorType.GetField("Target", BindingFlags.Instance | BindingFlags.Public);
            if (target != null)
            {
                var shim = target.GetValue(generator);
                var shimType = shim == null ? null : shim.GetType();
                if (shimType == null || shimType.FullName != "MonoMod.Utils.Cil.CecilILGenerator")
                    throw new InvalidOperationException("Unsupported original generator shim.");
                var monoMod = Library(shimType, "MonoMod.Utils",
                    "9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9");
                var expectedProxy = monoMod.GetType("MonoMod.Utils.Cil.ILGeneratorShim", true);
                // The generator must be exactly ILGeneratorShim's ProxyType closed over the shim's
                // own type, not some other wrapper.
                if (!generatorType.IsGenericType ||
                    generatorType.GetGenericTypeDefinition() !=
                        (Type)expectedProxy.GetProperty("ProxyType",
                            BindingFlags.Public | BindingFlags.Static).GetValue(null, null) ||
                    generatorType.GetGenericArguments()[0] != shimType)
                    throw new InvalidOperationException("Unbound original generator proxy.");
                var context = shimType.GetField("IL", BindingFlags.Instance | BindingFlags.Public).GetValue(shim);
                var cecil = Library(context.GetType(), "Mono.Cecil",
                    "7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6");
                resolveType = monoMod.GetType("MonoMod.Utils.ReflectionHelper", true).GetMethod(
                    "ResolveReflection", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { cecil.GetType("Mono.Cecil.TypeReference", true) }, null);
                if (resolveType == null)
                    throw new InvalidOperationException("Original generator type resolver absent.");
                body = Property(context, "Body");
                var definition = Property(body, "Method");
                implicitThis = (bool)Property(definition, "HasThis");
                var parameters = (IList)Property(definition, "Parameters");
                var methodParameters = method.GetParameters();
                // Example: an instance method whose Cecil definition lacks HasThis gets receiver
                // 1, so two reflected parameters need three Cecil ones. A static method, or one
                // with HasThis, gets 0 and the counts must match.
                int receiver = method.IsStatic || implicitThis ? 0 : 1;
                // && binds tighter than ||, so this rejects a static method marked HasThis or any
                // count mismatch.
                if (implicitThis && method.IsStatic || parameters.Count != methodParameters.Length + receiver)
                    throw new InvalidOperationException("Original generator arguments changed.");
                if (receiver != 0)
                {
                    Type owner = method.DeclaringType;
                    // A value-type receiver is passed by reference, so it is compared as the
                    // by-ref type.
                    if (owner.IsValueType) owner = owner.MakeByRefType();
                    if (Resolve(Property(parameters[0], "ParameterType")) != owner)
                        throw new InvalidOperationException("Original generator receiver changed.");
                }
                // Reflected parameter i is compared with Cecil parameter i + receiver.
                for (int i = 0; i < methodParameters.Length; i++)
                    if (Resolve(Property(parameters[i + receiver], "ParameterType")) != methodParameters[i].ParameterType)
                        throw new InvalidOperationException("Original generator parameter type changed.");
                locals = (IDictionary)shimType.GetField("_Variables",
                    BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shim);
                return;
            }
            // The probe generator exists only so its runtime type can be compared.
            var probe = new DynamicMethod(
                "AogGeneratorIdentity", typeof(void), Type.EmptyTypes).GetILGenerator();
            if (generatorType != probe.GetType())
                throw new InvalidOperationException("Unsupported original generator.");
            // The runtime generator's method takes an instance method's receiver as an explicit
            // first parameter, so argument operands keep the original's indices.
            implicitThis = false;
        }

        /// <summary>
        /// For an argument, the operand must be a short for the InlineVar forms and a byte for the
        /// short forms. With implicitThis the expected index drops by one, e.g. 3 becomes 2. For a
        /// local, the LocalBuilder must match the reflected local at expectedIndex in index, type
        /// and pinning.
        /// </summary>
        internal void Variable(OpCode opcode, object operand, int expectedIndex, bool argument)
        {
            if (argument)
            {
                bool wide = opcode.OperandType == OperandType.InlineVar;
                if (wide ? !(operand is short) : !(operand is byte))
                    throw new InvalidOperationException("Original variable operand kind changed.");
                if (implicitThis)
                    expectedIndex = wide ? (short)(expectedIndex - 1) : (byte)(expectedIndex - 1);
                if (Convert.ToInt32(operand) != expectedIndex)
                    throw new InvalidOperationException("Original variable correspondence changed.");
                return;
            }

            // Rejects non-LocalBuilder operands and indices outside the reflected local list
            // before indexing it.
            var local = operand as LocalBuilder;
            var reflection = original.GetMethodBody();
            if (local == null || expectedIndex < 0 || expectedIndex >= reflection.LocalVariables.Count)
                throw new InvalidOperationException("Original variable operand kind changed.");
            var expected = reflection.LocalVariables[expectedIndex];
            int emissionIndex = local.LocalIndex;
            // In Cecil mode the emitted index comes from the shim's definition, which must also be
            // the same object at that position in body.Variables.
            if (body != null)
            {
                if (!locals.Contains(local))
                    throw new InvalidOperationException("Unbound original local.");
                var definition = locals[local];
                emissionIndex = (int)Property(definition, "Index");
                var variables = (IList)Property(body, "Variables");
                if (emissionIndex < 0 || emissionIndex >= variables.Count || !ReferenceEquals(variables[emissionIndex], definition))
                    throw new InvalidOperationException("Unbound original local.");
                var reference = Property(definition, "VariableType");
                bool pinned = (bool)Property(reference, "IsPinned");
                // Cecil marks pinning on the type, so it is unwrapped before resolving and
                // comparing with the reflected local.
                if (pinned) reference = Property(reference, "ElementType");
                if (Resolve(reference) != expected.LocalType || pinned != expected.IsPinned)
                    throw new InvalidOperationException("Original generator local type changed.");
            }
            // Applies to both generator kinds; in runtime mode emissionIndex is simply
            // LocalBuilder.LocalIndex.
            if (emissionIndex != expectedIndex || local.LocalType != expected.LocalType || local.IsPinned != expected.IsPinned)
                throw new InvalidOperationException("Original local correspondence changed.");
        }
    }
}
