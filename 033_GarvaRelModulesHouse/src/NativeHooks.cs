/*
 * Patches a fixed list of methods, found by metadata token, so that each call is reported to
 * Source on entry and on exit with its result or exception. Chosen IL offsets also get extra
 * calls. Install resolves each token through NativeIdentity and closes generic owners or methods
 * over PlayerProgress. It refuses any target that already carries patches, records the expected
 * patch set in Plan, then applies a prefix, postfix, transpiler and finalizer. Intact later
 * re-checks that each planned target carries exactly those patches. The transpiler first proves
 * that the IL it receives still matches the method's original IL, then inserts Mark, Store and
 * Birth calls, moving labels and exception-block starts so branches and protected regions still
 * cover the injected code.
 */
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;

namespace GarvaRel.Modules.House
{
    internal static class NativeFiles
    {
        /// <summary>
        /// Each row is a path and a 64-digit hex digest joined by a vertical bar; split on '|' to
        /// get the two parts.
        /// </summary>
        internal static readonly string[] Rows = new string[]{"HouseFlipper.exe|8C173211C3CC4DD0AB9DE008BF7B7D2F02F8A308656E8CFB5432152A95D1AA1A", "UnityPlayer.dll|F47EE3B0DDC01E5DF10987F2D6AAFA0B8A49135208C3369D7FF61AE6F8762F34", "build-info.txt|69CDEFFD65C9D8FDD62B41F06C370EA2426D56772A8F78E40FB207EECDB2425B", "HouseFlipper_Data/Managed/Assembly-CSharp.dll|10537B6D80F67C545CFC3D6E133D4585CC6E524689F87878BF5942130D07706F", "HouseFlipper_Data/Managed/UnityEngine.dll|3742EFDDB93A4A4CA3D66742783F7C5DF688FAE72E7187C3D13835BD340729F3", "HouseFlipper_Data/Managed/UnityEngine.CoreModule.dll|9CBD669F76900A90025B7ACE9A90025360EDA03ED0877F630BD2AD91713F9969", "HouseFlipper_Data/Managed/Newtonsoft.Json.dll|A56146202232958F46BD6A28B5A7DA166AEA123EE0D646735A46E5C341DFBF1F", "HouseFlipper_Data/Managed/mscorlib.dll|6B226D4B6BC520438F81A45CB478B0D13D2187ED679936BF9A2B82978198511C", "HouseFlipper_Data/Managed/System.dll|0CBAA8D813E2652700BB7803744EA9C4EAF66070B6428FA2624C1E4EF2B2010F", "HouseFlipper_Data/Managed/System.Core.dll|D982F54622EDC2ED4637FE547B70907F589A2AE4DE4B6D604C54EE35F97DCA03", "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll|E3097F47F279DE9586EC26007EA5D55707C1F1A551796E654894AF3439C58CA6", "HouseFlipper_Data/Managed/AFPSCounter.Runtime.dll|17894D571836A1DF3B23F111A3306F6263E46F3AB2BD673C226FBC76FB28B45F", "HouseFlipper_Data/Managed/Assembly-CSharp-firstpass.dll|4540C51FF6E2321D7E32C0C7AD6BFE582BA7BD301DBBCBE380E13D7EFACB5390", "HouseFlipper_Data/Managed/Cinemachine.dll|44C262FBB0F07FA9A6925EE9912C6BDE55C5641404696091164CD26C3E271570", "HouseFlipper_Data/Managed/Rewired_Core.dll|8DA93098A4EEE7270024FF85628D56409E73F53F44B2A793AC908EA69088795F", "HouseFlipper_Data/Managed/Sirenix.Utilities.dll|2D03AA1DD9D1F5E8131672DBE4242705867FAACE3926D2E4FD90877706DBC8B6", "HouseFlipper_Data/Managed/Unity.Postprocessing.Runtime.dll|A040787A11470E255F1E1EFDFFE01F781BE9F56D84B68EDADDAF7415F360DB2D", "HouseFlipper_Data/Managed/Unity.TextMeshPro.dll|B9E3BF982C40C6F3833D63D60B530487BACEA653D8ACEB337DA60FFE55A395B9", "HouseFlipper_Data/Managed/UnityEngine.AnimationModule.dll|4043C95960B13D221C76C287E02E72B0E089400662B54C4EE578CFB6B7D581CE", "HouseFlipper_Data/Managed/UnityEngine.PhysicsModule.dll|30569022FF4D831B858EF5D51FF970C1521D5B003DC3EE9C7507394E19551E16", "HouseFlipper_Data/Managed/UnityEngine.UI.dll|7D8EA3474BE3C836CF8AD295484A75A5577DE5E663B61654D684C95F0C94FFD4", "HouseFlipper_Data/Managed/netstandard.dll|FADA723DE68ECA78DC6E4279EBF1C886810DCD7B4A970290CB7AC068EF04B766"};
    }
    internal static class NativeHooks
    {
        /// <summary>
        /// Maps each closed, patched target to its five expected patch methods, in the slot order
        /// prefix, postfix, transpiler, finalizer, IL manipulator. Install fills it and Intact
        /// reads it.
        /// </summary>
        internal static readonly Dictionary<MethodBase, MethodBase[]> Plan =
            new Dictionary<MethodBase, MethodBase[]>();

        /// <summary>
        /// Metadata tokens looked up in NativeIdentity.Methods and patched in this order; Transform
        /// compares the current token against some of these values to pick offsets to instrument.
        /// </summary>
        internal static readonly int[] Targets = new int[]{100694501, 100805835, 100805717, 100795597, 100683481, 100683482, 100683483, 100683484, 100683485, 100683489, 100852944, 100852994, 100852955, 100853117, 100853155, 100852436, 100852437, 100852445, 100852485, 100852486, 100852488, 100852490, 100852491, 100853100, 100853101, 100863049, 100863052, 100804314, 100804367, 100853202, 100853077, 100806067, 100805897, 100805988, 100805991, 100806083, 100805970, 100806095, 100806017, 100806101, 100694531, 100694631, 100805720, 100683426, 100683491, 100794959};

        /// <summary>
        /// Resolves one of this class's private static patch methods by name. GetMethod throws
        /// AmbiguousMatchException on overloads, so these names must stay unique.
        /// </summary>
        static MethodInfo Hook(string name) =>
            typeof(NativeHooks).GetMethod(
                name,
                BindingFlags.Static | BindingFlags.NonPublic
            );

        /// <summary>
        /// Harmony cannot patch a method on an open generic type or an open generic method, so both
        /// are closed over PlayerProgress; this assumes exactly one generic parameter in each case.
        /// </summary>
        internal static MethodBase Closed(MethodBase m)
        {
            Type owner = m.DeclaringType;
            if (owner.ContainsGenericParameters)
            {
                Type closed = owner.MakeGenericType(typeof(PlayerProgress));
                // A member of a constructed type keeps its definition's metadata token, so
                // matching tokens finds the counterpart; Single throws if none or several match.
                m = closed.GetMethods(
                    BindingFlags.Public
                  | BindingFlags.NonPublic
                  | BindingFlags.Instance
                  | BindingFlags.Static
                  | BindingFlags.DeclaredOnly
                ).Single(x => x.MetadataToken == m.MetadataToken);
            }

            MethodInfo method = m as MethodInfo;
            if (method != null && method.IsGenericMethodDefinition)
                m = method.MakeGenericMethod(typeof(PlayerProgress));
            return m;
        }

        internal static void Install(Harmony h)
        {
            foreach (int token in Targets)
            {
                MethodBase target = Closed(NativeIdentity.Methods[token]);
                // Constructors are not MethodInfo, so they take the void postfix, as do methods
                // returning void.
                bool result =
                    target is MethodInfo info &&
                    info.ReturnType != typeof(void);
                // The order must match the buckets in Clean; the trailing null means no IL
                // manipulator is expected.
                MethodBase[] allowed = new MethodBase[]
                {
                    Hook("Prefix"),
                    Hook(result ? "ResultPostfix" : "VoidPostfix"),
                    Hook("Transform"),
                    Hook("Finalizer"),
                    null
                };

                // With own false, any existing patch on the target fails the check, so patching
                // starts only on untouched methods.
                if (!Clean(target, allowed, false))
                    throw new InvalidOperationException(
                        "Foreign native target patch."
                    );
                // Add throws ArgumentException if two tokens resolve to the same closed method.
                Plan.Add(target, allowed);

                h.Patch(
                    target,
                    prefix: new HarmonyMethod(allowed[0] as MethodInfo),
                    postfix: new HarmonyMethod(allowed[1] as MethodInfo),
                    transpiler: new HarmonyMethod(allowed[2] as MethodInfo),
                    finalizer: new HarmonyMethod(allowed[3] as MethodInfo)
                );
            }
        }

        /// <summary>
        /// Compares the target's patches bucket by bucket with the allowed array. When own is false
        /// every bucket must be empty; when true each non-null slot must hold exactly one patch and
        /// the null slot none. A method Harmony has never patched yields null info, which passes
        /// before install and fails after it.
        /// </summary>
        internal static bool Clean(
            MethodBase target,
            MethodBase[] allowed,
            bool own
        )
        {
            Patches info = Harmony.GetPatchInfo(target);
            if (info == null) return !own;
            IEnumerable<Patch>[] buckets = new IEnumerable<Patch>[]
            {
                info.Prefixes,
                info.Postfixes,
                info.Transpilers,
                info.Finalizers,
                info.ILManipulators
            };
            // Example for a void target after Install: one Prefix, one VoidPostfix, one Transform,
            // one Finalizer, and zero IL manipulators.
            for (int slot = 0; slot < 5; slot++)
            {
                Patch[] owned = buckets[slot].ToArray();
                if (owned.Length != (own && allowed[slot] != null ? 1 : 0))
                    return false;
                // Each patch must come from the fixed owner id and use exactly the allowed method;
                // a second copy from another Harmony instance fails the count check first.
                foreach (Patch p in owned)
                    if (p.owner !=
                            "lanrenix.houseflipper.singleplayer"
                        || p.PatchMethod != allowed[slot])
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false at the first planned target whose patches no longer match, for instance
        /// after another patch was added.
        /// </summary>
        internal static bool Intact()
        {
            foreach (var pair in Plan)
                if (!Clean(pair.Key, pair.Value, true)) return false;
            return true;
        }

        static void Prefix(
            MethodBase __originalMethod,
            object __instance,
            object[] __args,
            out Frame __state
        )
        {
            // Assigned before the try so the out parameter is set even when Enter throws; the
            // failure goes to Fault and the original method still runs.
            __state = null;
            try
            {
                __state = Source.Enter(
                    NativeIdentity.Token(__originalMethod),
                    __instance,
                    __args
                );
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Fault(ex);
            }
        }

        /// <summary>
        /// Harmony skips postfixes when the original throws, so in that case Finalizer receives
        /// whatever Result the frame already held.
        /// </summary>
        static void VoidPostfix(Frame __state)
        {
            if (__state != null) __state.Result = null;
        }

        static void ResultPostfix(object __result, Frame __state)
        {
            if (__state != null) __state.Result = __result;
        }

        /// <summary>
        /// Runs whether or not the original threw. Returning __exception unchanged lets the
        /// exception propagate, since a null return would swallow it. Pump runs only for the frame
        /// whose token equals Source.PumpToken, and only after Leave.
        /// </summary>
        static Exception Finalizer(Exception __exception, Frame __state)
        {
            try
            {
                Source.Leave(
                    __state,
                    __state == null ? null : __state.Result,
                    __exception
                );
                if (__state?.Token == Source.PumpToken)
                    Plugin.Instance?.Pump(__state);
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Fault(ex);
            }
            return __exception;
        }

        /// <summary>
        /// Its arguments come from the three constants Transform pushes: token, byte offset and
        /// whether the point is a ret.
        /// </summary>
        static void Mark(int token, int offset, bool ret)
        {
            Source.Mark(token, offset, ret);
        }

        /// <summary>
        /// Passes the owner of the current head frame, or null when no frame is active.
        /// </summary>
        static void Store(int token, int offset)
        {
            Plugin.Instance?.Store(
                token,
                offset,
                Source.Head == null ? null : Source.Head.Owner
            );
        }

        /// <summary>
        /// Receives a duplicate of the freshly constructed object, so the original code still gets
        /// its own copy on the stack.
        /// </summary>
        static void Birth(object instance)
        {
            Source.BirthObject(instance);
        }

        /// <summary>
        /// Widens a short branch to its long form so comparisons ignore which width Harmony chose.
        /// Example: "bge.un.s" becomes "bge_un", matched to the field Bge_Un through IgnoreCase.
        /// </summary>
        static OpCode Branch(OpCode op)
        {
            if (op.OperandType != OperandType.ShortInlineBrTarget)
                return op;
            return (OpCode)typeof(OpCodes)
                .GetField(
                    op.Name.Replace(".s", "").Replace('.', '_'),
                    BindingFlags.Static
                  | BindingFlags.Public
                  | BindingFlags.IgnoreCase
                )
                .GetValue(null);
        }

        /// <summary>
        /// Labels from two separate IL generators cannot be compared directly, so a label is
        /// reduced to the index of the single instruction that carries it.
        /// </summary>
        static int Target(
            Label label,
            List<CodeInstruction> source
        )
        {
            int at = -1;
            for (int i = 0; i < source.Count; i++)
                if (source[i].labels.Contains(label))
                {
                    if (at != -1)
                        throw new InvalidOperationException(
                            "Duplicate branch label."
                        );
                    at = i;
                }
            if (at < 0)
                throw new InvalidOperationException(
                    "Missing branch label."
                );
            return at;
        }

        static bool Operand(
            object a,
            object b,
            List<CodeInstruction> x,
            List<CodeInstruction> y
        )
        {
            // Two branch operands are equal when they land on the same instruction index.
            if (a is Label la && b is Label lb)
                return Target(la, x) == Target(lb, y);
            if (a is Label[] || b is Label[])
            {
                Label[] fa = a as Label[];
                Label[] fb = b as Label[];
                if (fa == null || fb == null || fa.Length != fb.Length)
                    return false;
                for (int i = 0; i < fa.Length; i++)
                    if (Target(fa[i], x) != Target(fb[i], y))
                        return false;
                return true;
            }

            LocalBuilder xa = a as LocalBuilder;
            LocalBuilder xb = b as LocalBuilder;
            // Locals are compared by slot index and type, because the LocalBuilder objects come
            // from different generators.
            if (xa != null || xb != null)
                return xa != null && xb != null
                    && xa.LocalIndex == xb.LocalIndex
                    && xa.LocalType == xb.LocalType;

            // Remaining operands such as members, strings and numeric constants compare by value.
            return object.Equals(a, b);
        }

        /// <summary>
        /// Decodes the original IL again through Harmony, using a throwaway DynamicMethod
        /// generator, and proves the incoming instructions match it one for one. It also walks the
        /// raw IL bytes to record each instruction's byte offset, which Transform uses to pick
        /// injection points. Any mismatch throws and fails the patch.
        /// </summary>
        internal static List<CodeInstruction> View(
            IEnumerable<CodeInstruction> source,
            MethodBase method,
            out int[] offsets
        )
        {
            List<CodeInstruction> current = new List<CodeInstruction>(source);
            List<CodeInstruction> oracle =
                PatchProcessor.GetOriginalInstructions(
                    method,
                    new DynamicMethod(
                        "house_metadata_view",
                        typeof(void),
                        Type.EmptyTypes
                    ).GetILGenerator()
                );

            // Keyed by OpCode.Value; two-byte opcodes have values such as 0xFE01, which read as
            // negative shorts.
            Dictionary<short, OpCode> codes =
                new Dictionary<short, OpCode>();
            foreach (FieldInfo f in typeof(OpCodes).GetFields(
                BindingFlags.Static | BindingFlags.Public
            ))
            {
                OpCode code = (OpCode)f.GetValue(null);
                codes[code.Value] = code;
            }

            byte[] il = method.GetMethodBody().GetILAsByteArray();
            List<int> starts = new List<int>();
            int at = 0;
            while (at < il.Length)
            {
                starts.Add(at);
                short value = il[at++];
                // 0xFE marks a two-byte opcode; OR-ing the second byte rebuilds the same short
                // value, e.g. 0xFE, 0x01 gives 0xFE01.
                if (value == 254)
                    value = (short)(0xFE00 | il[at++]);
                OpCode op = codes[value];
                switch (op.OperandType)
                {
                    case OperandType.InlineNone:
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        at += 1;
                        break;
                    case OperandType.InlineVar:
                        at += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        at += 8;
                        break;
                    // A switch carries a 4-byte count then 4 bytes per target: three targets
                    // advance by 4 + 12 = 16.
                    case OperandType.InlineSwitch:
                        at += 4 + 4 * BitConverter.ToInt32(il, at);
                        break;
                    // Tokens, 32-bit constants, 32-bit floats and long branch targets all take 4
                    // bytes.
                    default:
                        at += 4;
                        break;
                }
                if (at > il.Length)
                    throw new InvalidOperationException(
                        "Truncated original IL."
                    );
            }

            // Equal counts let index k in the instruction list map directly to starts[k].
            if (current.Count != starts.Count
                || oracle.Count != starts.Count)
                throw new InvalidOperationException(
                    "Instruction count changed."
                );

            for (int i = 0; i < current.Count; i++)
            {
                CodeInstruction a = current[i];
                CodeInstruction b = oracle[i];
                // Opcodes are compared after widening, together with operands and exception-block
                // markers.
                if (Branch(a.opcode) != Branch(b.opcode) ||
                    !Operand(a.operand, b.operand, current, oracle) ||
                    a.blocks.Count != b.blocks.Count)
                    throw new InvalidOperationException(
                        "Native instruction changed."
                    );
                for (int j = 0; j < a.blocks.Count; j++)
                    if (a.blocks[j].blockType != b.blocks[j].blockType
                        || a.blocks[j].catchType != b.blocks[j].catchType)
                        throw new InvalidOperationException(
                            "Native EH changed."
                        );
            }

            offsets = starts.ToArray();
            return current;
        }

        /// <summary>
        /// Moves jump labels and exception-block starts onto the first injected instruction, so
        /// branches run the injected call and a try that began at the instruction now covers it.
        /// Harmony closes an EndExceptionBlock after the instruction carrying it, so that marker
        /// stays put and the region still ends where it did.
        /// </summary>
        static void Labels(CodeInstruction old, CodeInstruction first)
        {
            first.labels.AddRange(old.labels);
            old.labels.Clear();
            foreach (var block in old.blocks.ToArray())
            {
                if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                    continue;
                first.blocks.Add(block);
                old.blocks.Remove(block);
            }
        }

        /// <summary>
        /// Inserts calls before chosen instructions and after chosen constructor calls. Mark points
        /// push token, offset and a 0 or 1 flag, then call Mark. Store points push token and
        /// offset, then call Store. Each inserted group leaves the stack as it found it.
        /// </summary>
        static IEnumerable<CodeInstruction> Transform(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod
        )
        {
            int token = NativeIdentity.Token(__originalMethod);
            int[] offsets;
            var source = View(instructions, __originalMethod, out offsets);

            for (int k = 0; k < source.Count; k++)
            {
                var instruction = source[k];
                int offset = offsets[k];
                // Every ret is marked with the flag set; two fixed offsets in two specific targets
                // are marked with the flag clear.
                bool ret = instruction.opcode == OpCodes.Ret;
                bool mark =
                    (ret ||
                        (token == 100863052 && offset == 13) ||
                        (token == 100806083 && offset == 1306));
                bool store =
                    (token == 100683426 && offset == 2) ||
                    (token == 100683491 && offset == 6) ||
                    (token == 100794959 && (offset == 17 ||
                        offset == 31));

                if (mark || store)
                {
                    // Prefix opcodes such as constrained., tail. and volatile. must directly
                    // precede their instruction, so code cannot be inserted between them.
                    if (k > 0 && source[k - 1].opcode.OpCodeType
                        == OpCodeType.Prefix)
                        throw new InvalidOperationException(
                            "Prefix group requires explicit earlier anchor."
                        );
                    CodeInstruction first = new CodeInstruction(
                        OpCodes.Ldc_I4,
                        token
                    );
                    // The first inserted instruction takes over the labels so that jumps reach the
                    // whole injected group, not just the original instruction.
                    Labels(instruction, first);
                    yield return first;
                    yield return new CodeInstruction(
                        OpCodes.Ldc_I4,
                        offset
                    );
                    if (mark)
                    {
                        yield return new CodeInstruction(
                            ret ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0
                        );
                        yield return new CodeInstruction(
                            OpCodes.Call,
                            Hook("Mark")
                        );
                    }
                    else
                    {
                        yield return new CodeInstruction(
                            OpCodes.Call,
                            Hook("Store")
                        );
                    }
                }

                yield return instruction;
                // After the object is created it sits on the stack; for the listed constructors,
                // dup copies it so Birth can consume one reference.
                if (instruction.opcode == OpCodes.Newobj
                    && instruction.operand is ConstructorInfo)
                {
                    // A constructor NativeIdentity cannot map leaves created at 0, which matches
                    // no case and injects nothing.
                    int created = 0;
                    try
                    {
                        created = NativeIdentity.Token(
                            (ConstructorInfo)instruction.operand
                        );
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    switch (created)
                    {
                        case 100852484:
                        case 100852487:
                        case 100852489:
                            yield return new CodeInstruction(
                                OpCodes.Dup
                            );
                            yield return new CodeInstruction(
                                OpCodes.Call,
                                Hook("Birth")
                            );
                            break;
                    }
                }
            }
        }
    }
}
