/*
 * Wraps a fixed set of target methods with Harmony prefix, postfix, transpiler and finalizer hooks
 * that report each call's entry and exit to a shared Lifecycle. It also rewrites their IL so that
 * deferred callbacks run inside the context in which they were scheduled. Install must run first:
 * it stores the Lifecycle in Source, which every hook then reads, and records each patched method
 * in Surface. Prefix opens a Frame, Postfix flags a normal return, and Final closes the Frame.
 * Intact later compares the live Harmony patch info against Surface.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.Modules.Grave;

static class NativeHooks
{
    /// <summary>
    /// Maps each patched method to the four hooks passed to Patch, in prefix, postfix, transpiler
    /// and finalizer order, with null for any unused slot. Intact treats this as the expected patch
    /// set. Patching the same method twice makes Dictionary.Add throw.
    /// </summary>
    internal static readonly Dictionary<MethodBase, MethodInfo[]> Surface = [];
    /// <summary>
    /// Set by Install; every hook dereferences it without a null check.
    /// </summary>
    internal static Lifecycle Source;

    /// <summary>
    /// Keys into NativeIdentity.Methods naming the methods Install patches, in patch order; a
    /// duplicate key would make Surface.Add throw.
    /// </summary>
    static readonly int[] Tokens =
    [
        100670417, 100670418, 100670419, 100670422, 100667763, 100667764, 100670766, 100670800,
        100667794, 100667795, 100667797, 100667798, 100667799, 100670582, 100670625, 100670584,
        100670630, 100670631, 100670589, 100670590, 100670633, 100670859, 100670860, 100667753,
        100667767, 100667768, 100667769, 100667770, 100667771, 100667772, 100667779, 100667780,
        100667781, 100667782, 100669421, 100669420, 100670429,
    ];

    /// <summary>
    /// Searches static, instance, public and non-public methods of this class. Each hook name here
    /// is unique, so the lookup is unambiguous.
    /// </summary>
    internal static MethodInfo Method(string name)
    {
        return typeof(NativeHooks).GetMethod(
            name,
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    internal static void Install(Harmony h, Lifecycle source)
    {
        // Stored before the loop because the hooks can fire as soon as the first target is
        // patched.
        Source = source;
        foreach (var token in Tokens)
            Patch(h, NativeIdentity.Methods[token], Method("Prefix"), Method("Postfix"), Method("Transform"), Method("Final"));
    }

    internal static void Patch(
        Harmony h,
        MethodBase m,
        MethodInfo pre = null,
        MethodInfo post = null,
        MethodInfo trans = null,
        MethodInfo final = null
    )
    {
        // Rejects a target that already carries any Harmony patch, including one added by an
        // earlier call here, so each Surface entry starts out matching the target's full patch
        // list.
        if (Harmony.GetPatchInfo(m) != null) throw new System.InvalidOperationException("Foreign target patch.");
        // The slot order matches the argument order. Null slots are kept so that Intact counts
        // only the hooks actually supplied.
        Surface.Add(m, [pre, post, trans, final]);
        h.Patch(
            m,
            pre == null ? null : new HarmonyMethod(pre),
            post == null ? null : new HarmonyMethod(post),
            trans == null ? null : new HarmonyMethod(trans),
            final == null ? null : new HarmonyMethod(final)
        );
    }

    /// <summary>
    /// Returns false when a recorded target has no patch info at all, or a patch with another owner
    /// or a method outside its recorded set, or a patch count that differs from its number of
    /// non-null hooks. Example: four hooks recorded and four matching patches found gives seen 4
    /// and count 4, so the check passes; an added foreign postfix fails the owner test instead.
    /// </summary>
    internal static bool Intact()
    {
        foreach (var pair in Surface)
        {
            var info = Harmony.GetPatchInfo(pair.Key);
            if (info == null) return false;
            int count = 0;
            foreach (var method in pair.Value)
                if (method != null) count++;
            int seen = 0;
            // ILManipulators are included although Patch never adds any, so any manipulator found
            // fails the owner or membership test.
            foreach (ReadOnlyCollection<Patch> pats in
                     new[]
                     {
                         info.Prefixes,
                         info.Postfixes,
                         info.Transpilers,
                         info.Finalizers,
                         info.ILManipulators
                     })
            {
                foreach (Patch p in pats)
                {
                    if (p.owner != "lanrenix.graveyardkeeper.singleplayer" || System.Array.IndexOf(pair.Value, p.PatchMethod) < 0) return false;
                    seen++;
                }
            }

            if (seen != count) return false;
        }

        return true;
    }

    static void Prefix(
        MethodBase __originalMethod,
        object __instance,
        object[] __args,
        out Frame __state
    )
    {
        // The Frame returned by Enter travels through Harmony's __state to Postfix and Final of
        // the same call.
        __state = Source.Enter(NativeIdentity.Token(__originalMethod), __instance, __args);
    }

    static void Postfix(Frame __state)
    {
        // Harmony runs the postfix only when the original returns without throwing, so Normal
        // distinguishes a clean return from an exception.
        if (__state != null) __state.Normal = true;
    }

    static System.Exception Final(System.Exception __exception, Frame __state)
    {
        // Leave runs on every exit, receiving the exception when one was thrown. Returning
        // __exception unchanged makes Harmony rethrow it, so the hook records the error without
        // swallowing it.
        Source.Leave(__state, __exception);
        // Pump runs only after a clean return from the single target with this token while Source
        // reports DispatchClear, and it is skipped when Plugin.Instance is null.
        if (__state != null
            && __state.Token == 100670422
            && __state.Normal
            && __exception == null
            && Source.DispatchClear)
        {
            Plugin.Instance?.Pump(__state);
        }

        return __exception;
    }

    /// <summary>
    /// Reached from IL that the transpiler emits right after a matching object is constructed.
    /// </summary>
    static void Born(object owner, int token) => Source.Born(owner, token);

    static void Mark(int mark) => Source.Mark(mark);

    /// <summary>
    /// Captures the Birth at scheduling time and returns a wrapper that later runs the callback
    /// through Observe under that Birth. A null callback stays null, so the caller's own null
    /// handling is unchanged.
    /// </summary>
    internal static GJTimer.VoidDelegate Timer(GJTimer.VoidDelegate callback)
    {
        if (callback == null) return null;
        Birth birth = Source.Capture();
        return () => Observe(birth, () => callback());
    }

    /// <summary>
    /// Gives a plain Action the same wrapping as Timer; the transpiler uses it for frame-delay and
    /// atlas-loading callbacks, and IntroCallback uses it too.
    /// </summary>
    internal static System.Action Action(System.Action callback)
    {
        if (callback == null) return null;
        Birth birth = Source.Capture();
        return () => Observe(birth, callback);
    }

    internal static GJCommons.VoidDelegate Void(GJCommons.VoidDelegate callback)
    {
        if (callback == null) return null;
        Birth birth = Source.Capture();
        return () => Observe(birth, () => callback());
    }

    /// <summary>
    /// Stands in for the static AddConditionalChecker call in rewritten IL, so its parameters must
    /// match that call's arguments on the stack. The condition opens its own frame on each poll,
    /// while progress and completed are wrapped through Timer.
    /// </summary>
    static GJTimer Conditional(GJTimer.BoolDelegate condition, GJTimer.VoidDelegate progress, GJTimer.VoidDelegate completed)
    {
        Birth birth = Source.Capture();
        GJTimer.BoolDelegate guarded = () =>
        {
            Frame frame = Source.Callback(birth);
            try
            {
                bool result = condition();
                // Normal is set only after the condition returns, so on a throw it is still false
                // when Leave records the exception.
                frame.Normal = true;
                return result;
            }
            catch (System.Exception exception)
            {
                Source.Leave(frame, exception);
                throw;
            }
            finally
            {
                if (!frame.Closed) Source.Leave(frame, null);
            }
        };
        return GJTimer.AddConditionalChecker(guarded, Timer(progress), Timer(completed));
    }

    /// <summary>
    /// Takes the same three arguments that ShowIntro found on the stack and wraps only the
    /// callback.
    /// </summary>
    static void IntroCallback(System.Action callback, bool a, bool b)
    {
        Intro.ShowIntro(Action(callback), a, b);
    }

    /// <summary>
    /// Runs the action inside a callback frame for the given Birth. An exception goes to Leave and
    /// is then rethrown unchanged, and the finally calls Leave only when the frame is not already
    /// Closed.
    /// </summary>
    internal static void Observe(Birth birth, System.Action action)
    {
        Frame frame = Source.Callback(birth);
        try
        {
            action();
            frame.Normal = true;
        }
        catch (System.Exception exception)
        {
            Source.Leave(frame, exception);
            throw;
        }
        finally
        {
            if (!frame.Closed) Source.Leave(frame, null);
        }
    }

    /// <summary>
    /// Moves labels and exception-block starts from the original instruction onto the instruction
    /// inserted before it, so branches and protected regions begin at the inserted code;
    /// EndExceptionBlock markers stay on the original instruction. Walking backwards while
    /// inserting at index 0 keeps the moved blocks in their original order.
    /// </summary>
    internal static void Entry(CodeInstruction original, CodeInstruction first)
    {
        first.labels.AddRange(original.labels);
        original.labels.Clear();
        for (int i = original.blocks.Count - 1; i >= 0; i--)
        {
            if (original.blocks[i].blockType == ExceptionBlockType.EndExceptionBlock) continue;
            first.blocks.Insert(0, original.blocks[i]);
            original.blocks.RemoveAt(i);
        }
    }

    static IEnumerable<CodeInstruction> Transform(
        IEnumerable<CodeInstruction> input,
        MethodBase __originalMethod
    )
    {
        int token = NativeIdentity.Token(__originalMethod);
        int length = __originalMethod.GetMethodBody().GetILAsByteArray().Length;
        OriginalView.View view = OriginalView.Read(input, __originalMethod, token, length);
        List<CodeInstruction> codes = view.Instructions;
        for (int i = 0; i < codes.Count; i++)
        {
            CodeInstruction code = codes[i];
            // View.Offsets gives each instruction's offset in the original body, and the mark
            // rules below match on these offsets.
            int offset = view.Offsets[i];
            int mark = 0;
            // Each rule pairs a target token with a fixed original offset, except the rule that
            // marks every ret. Example: in the target with token 100670590, the instruction at
            // offset 260 is preceded by Mark(2) and the one at 262 by Mark(-1).
            if (token == 100670589 && offset == 93) mark = 1;
            if (token == 100670590 && offset == 260) mark = 2;
            if (token == 100670590 && offset == 262) mark = -1;
            if (token == 100670625 && offset == 302) mark = 3;
            if (token == 100667797 && offset == 342) mark = 4;
            if (token == 100670860 && code.opcode == OpCodes.Ret) mark = 5;
            if (token == 100669421 && offset == 190) mark = 6;
            if (token == 100670766 && offset == 66) mark = 7;
            // Through Entry the constant push takes over the instruction's labels, so a branch to
            // that instruction now runs Mark first.
            if (mark != 0)
            {
                var created = new CodeInstruction(OpCodes.Ldc_I4, mark);
                Entry(code, created);
                yield return created;
                yield return new CodeInstruction(OpCodes.Call, Method("Mark"));
            }

            MethodInfo called = code.operand as MethodInfo;
            if (called != null
                && called.DeclaringType == typeof(GJTimer)
                && called.Name == "AddConditionalChecker")
            {
                // Becomes a static call to a local method that takes the same arguments, so the
                // stack needs no adjustment.
                code.opcode = OpCodes.Call;
                code.operand = Method("Conditional");
            }

            if (called != null && called.DeclaringType == typeof(Intro) && called.Name == "ShowIntro")
            {
                code.opcode = OpCodes.Call;
                code.operand = Method("IntroCallback");
            }

            // The adapter is called just before the original call, so it wraps whatever value is
            // on top of the stack. That value must be of the delegate type the adapter accepts,
            // and the original call stays in place.
            MethodInfo replacement = null;
            if (called != null && called.DeclaringType == typeof(GJTimer) && called.Name == "AddTimer")
                replacement = Method("Timer");
            if (called != null && called.DeclaringType == typeof(PlatformSpecific) && called.Name == "DelayByOneFrame")
                replacement = Method("Action");
            // Matched by type name rather than by type, unlike the other checks.
            if (called != null
                && called.DeclaringType.Name == "EasySpriteCollectionManager"
                && called.Name == "EnsureAllAtlasesLoaded")
                replacement = Method("Action");
            if (replacement != null)
            {
                var adapter = new CodeInstruction(OpCodes.Call, replacement);
                Entry(code, adapter);
                yield return adapter;
            }

            yield return code;
            // After an object whose class name starts with <>c__DisplayClass is constructed, Dup
            // copies the new instance so that Born consumes one copy together with the token. The
            // original code then keeps the other copy.
            ConstructorInfo ctor = code.operand as ConstructorInfo;
            if (code.opcode == OpCodes.Newobj
                && ctor != null
                && ctor.DeclaringType.Name.StartsWith("<>c__DisplayClass", System.StringComparison.Ordinal))
            {
                yield return new CodeInstruction(OpCodes.Dup);
                yield return new CodeInstruction(OpCodes.Ldc_I4, token);
                yield return new CodeInstruction(OpCodes.Call, Method("Born"));
            }
        }
    }
}
