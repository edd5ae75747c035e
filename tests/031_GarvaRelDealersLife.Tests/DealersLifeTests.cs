/*
 * Tests the DealersLife Lifecycle, which follows a load attempt through numbered scopes, marks and
 * file reads and fails the attempt on any out-of-order step. Lifecycle is static, so each
 * LifecycleTests instance first resets the main thread id, retires any attempt and clears Head.
 * InstructionVerification is checked against generators of the wrong kind or from another Harmony
 * library, and against variables that differ from the original method. LifecycleHooks.Rewrite
 * receives short bodies to show where Mark, Read and Born calls are inserted. Plugin.Execute is
 * shown answering hello and read while refusing effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using GarvaRel.DealersLife;
using GarvaRel.Modules;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LifecycleTests
{
    /// <summary>
    /// Retire(true) ends any attempt left by an earlier test, and clearing Head keeps scopes from
    /// leaking between tests.
    /// </summary>
    public LifecycleTests() { Plugin.MainThread = Thread.CurrentThread.ManagedThreadId; Lifecycle.Retire(true); Lifecycle.Head = null; }

    static Attempt Started()
    {
        // Entering scope 100663901 with a menu object starts an attempt, and the helper confirms
        // it has not failed.
        var menu = new object(); Lifecycle.Enter(100663901, menu, new object[0]);
        Assert.False(Lifecycle.Source.Failed); return Lifecycle.Source;
    }

    [Fact]
    public void MenuLoadStartsANewAttempt_AndRetiresTheOldOne()
    {
        // Head is cleared before the second start, so it begins with no scope open. The first
        // attempt fails, the new one's Nonce is one higher, and Current stays null because nothing
        // was admitted.
        var first = Started(); var scope = Lifecycle.Head; Lifecycle.Head = null;
        var second = Started();
        Assert.True(first.Failed); Assert.NotSame(first, second); Assert.Equal(first.Nonce + 1, second.Nonce);
        Assert.Null(Lifecycle.Current());
    }

    [Fact]
    public void AnyCallOffTheGameThreadFailsTheAttempt()
    {
        var attempt = Started(); Scope scope = null;
        // A scope entered from another thread returns null and fails the attempt started on the
        // game thread.
        var t = new Thread(() => scope = Lifecycle.Enter(100663819, null, new object[0])); t.Start(); t.Join();
        Assert.Null(scope); Assert.True(attempt.Failed);
    }

    [Fact]
    public void ExitsOutOfOrder_AndAbnormalExits_FailTheAttempt()
    {
        // Leaving the outer scope while the inner one is still open fails the attempt.
        var attempt = Started(); var outer = Lifecycle.Head; var inner = Lifecycle.Enter(100665614, null, new object[0]);
        Lifecycle.Leave(outer, true, null);
        Assert.True(attempt.Failed);
        attempt = Started(); outer = Lifecycle.Head;
        // Scope 100665611 may leave abnormally without harm, but the outer scope leaving
        // abnormally fails the attempt.
        var tolerated = Lifecycle.Enter(100665611, null, new object[0]);
        Lifecycle.Leave(tolerated, false, null);
        Assert.False(attempt.Failed);
        Lifecycle.Leave(outer, false, null);
        Assert.True(attempt.Failed);
    }

    [Fact]
    public void MarksMustComeFromTheInnermostScope_AndTheMenuFailOffsetEndsTheAttempt()
    {
        var attempt = Started();
        // Mark 452 tagged with the innermost scope id is recorded. A mark tagged with scope
        // 100665614, which is not open, fails the attempt, and mark 454 from the menu scope fails
        // it too.
        Lifecycle.Mark(100663901, 452);
        Assert.True(Lifecycle.Head.Has(452)); Assert.False(attempt.Failed);
        Lifecycle.Mark(100665614, 65);
        Assert.True(attempt.Failed);
        attempt = Started(); Lifecycle.Mark(100663901, 454);
        Assert.True(attempt.Failed);
    }

    [Fact]
    public void ReReadOutsideTheMenuLoadDropsTheAttempt()
    {
        // Entering scope 100665614 with no menu scope open clears Source instead of marking the
        // attempt failed.
        Started(); Lifecycle.Head = null;
        Lifecycle.Enter(100665614, null, new object[0]);
        Assert.Null(Lifecycle.Source);
    }

    [Fact]
    public void OnlyTheSavegameFileReadInsideTheLoadIsRecorded()
    {
        // The path is recorded, made absolute, only when scope 100665616 is open inside 100665614.
        // A second, different path fails the attempt, and so does a read with only the menu scope
        // open.
        var attempt = Started(); Lifecycle.Enter(100665614, null, new object[0]); Lifecycle.Enter(100665616, null, new object[0]);
        Lifecycle.ReadPath("saves/savegame.dat");
        Assert.Equal(Path.GetFullPath("saves/savegame.dat"), attempt.ReadPath); Assert.False(attempt.Failed);
        Lifecycle.ReadPath("saves/other.dat");
        Assert.True(attempt.Failed);
        attempt = Started(); Lifecycle.ReadPath("saves/savegame.dat"); // not inside the read call
        Assert.True(attempt.Failed);
    }

    [Fact]
    public void AnIncompleteLoadIsNeverAdmitted()
    {
        // Marks 452 and 566 are not enough on their own: leaving normally without a file read
        // fails the attempt, and the following Frame admits nothing.
        var attempt = Started(); var scope = Lifecycle.Head; Lifecycle.Mark(100663901, 452); Lifecycle.Mark(100663901, 566);
        Lifecycle.Leave(scope, true, null); // no file was loaded
        Assert.True(attempt.Failed);
        Lifecycle.Frame();
        Assert.False(Lifecycle.Admitted); Assert.Null(Lifecycle.Current());
    }
}

public class InstructionVerificationTests
{
    /// <summary>
    /// Sample and Wide are the methods the checks compare against; Wide is an instance method with
    /// four parameters.
    /// </summary>
    public static int Sample(int x) { int y = x * 2; return y; }
    int Wide(int a, int b, int c, int d) { return a + b + c + d; }
    static readonly MethodInfo SampleMethod = typeof(InstructionVerificationTests).GetMethod("Sample");
    /// <summary>
    /// Probe writes the outcome here because it runs inside Harmony's patching, where the test
    /// cannot catch the constructor's exception directly.
    /// </summary>
    static string seen;
    static IEnumerable<CodeInstruction> Probe(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
    {
        // Builds the check with Harmony's own generator, records either acceptance or the message,
        // and returns the body unchanged so patching completes.
        try { new InstructionVerification(__originalMethod, generator); seen = "accepted"; } catch (InvalidOperationException e) { seen = e.Message; }
        return instructions;
    }

    [Fact]
    public void RefusesAMissingOrForeignGenerator()
    {
        // A null generator and a generator from an AssemblyBuilder method are each refused, with
        // distinct messages.
        Assert.Equal("Original generator absent.", Assert.Throws<InvalidOperationException>(() => new InstructionVerification(SampleMethod, null)).Message);
        var builder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("g"), AssemblyBuilderAccess.Run).DefineDynamicModule("g").DefineType("T").DefineMethod("M", MethodAttributes.Static);
        Assert.Equal("Unsupported original generator.", Assert.Throws<InvalidOperationException>(() => new InstructionVerification(SampleMethod, builder.GetILGenerator())).Message);
    }

    [Fact]
    public void RefusesHarmonysGeneratorFromALibraryOtherThanThePinnedOne()
    {
        // Patching with Probe runs the check under Harmony's generator, and the finally block
        // unpatches Sample even if Patch throws.
        var harmony = new Harmony("test.dealerslife.probe");
        try { harmony.Patch(SampleMethod, transpiler: new HarmonyMethod(typeof(InstructionVerificationTests).GetMethod("Probe", BindingFlags.Static | BindingFlags.NonPublic))); }
        finally { harmony.UnpatchAll("test.dealerslife.probe"); }
        Assert.Equal("Original generator library location changed.", seen);
    }

    [Fact]
    public void VariablesMustCorrespondToTheOriginal()
    {
        // A DynamicMethod generator passes construction here, unlike Harmony's.
        var generator = new DynamicMethod("v", typeof(void), Type.EmptyTypes).GetILGenerator();
        var check = new InstructionVerification(SampleMethod, generator);
        // Argument 0 with a byte operand matches. A short operand, argument 1 expected as 0, a
        // byte operand for a local, a string local, and an int local expected at index 9 are all
        // refused.
        check.Variable(OpCodes.Ldarg_S, (byte)0, 0, true);
        Assert.Throws<InvalidOperationException>(() => check.Variable(OpCodes.Ldarg_S, (short)0, 0, true));
        Assert.Throws<InvalidOperationException>(() => check.Variable(OpCodes.Ldarg_S, (byte)1, 0, true));
        Assert.Throws<InvalidOperationException>(() => check.Variable(OpCodes.Ldloc_S, (byte)0, 0, false));
        Assert.Throws<InvalidOperationException>(() => check.Variable(OpCodes.Ldloc_S, generator.DeclareLocal(typeof(string)), 0, false));
        Assert.Throws<InvalidOperationException>(() => check.Variable(OpCodes.Ldloc_S, generator.DeclareLocal(typeof(int)), 9, false));
        // An instance method's arguments keep their indices under the runtime generator.
        new InstructionVerification(typeof(InstructionVerificationTests).GetMethod("Wide", BindingFlags.NonPublic | BindingFlags.Instance), generator).Variable(OpCodes.Ldarg_S, (byte)4, 4, true);
    }
}

public class HookRewriteTests
{
    /// <summary>
    /// Called gives the name of a call's MethodInfo operand, or null for any other instruction.
    /// </summary>
    static CodeInstruction Nop() { return new CodeInstruction(OpCodes.Nop); }
    static string Called(CodeInstruction i) { return (i.operand as MethodInfo)?.Name; }

    [Fact]
    public void MarksEachListedOffset_TakingOverItsLabels()
    {
        // The Ret carries a label, so the test can see where the rewrite moves it.
        var label = new Label(); var body = new List<CodeInstruction> { Nop(), Nop(), new CodeInstruction(OpCodes.Ret) { labels = { label } } };
        // Two Mark calls are inserted, and the second is preceded by the operand 7. The Ret's
        // label moves onto the inserted code, leaving the Ret itself unlabeled.
        var r = LifecycleHooks.Rewrite(100663819, body, new[] { 0, 2, 7 }, null).ToList();
        Assert.Equal(new[] { null, null, null, "Mark", null, null, null, "Mark", null }, r.Select(Called));
        Assert.Equal(7, r[6].operand); Assert.Equal(label, r[5].labels.Single()); Assert.Empty(r[8].labels);
    }

    [Fact]
    public void RefusesABodyWithoutTheListedOffsets()
    {
        // Bodies too short for the listed offsets throw; ToList forces the lazy enumeration so the
        // throw happens inside Assert.Throws.
        Assert.Throws<InvalidOperationException>(() => LifecycleHooks.Rewrite(100663819, new List<CodeInstruction> { Nop(), Nop() }, new[] { 0, 2 }, null).ToList());
        Assert.Throws<InvalidOperationException>(() => LifecycleHooks.Rewrite(100663819, new List<CodeInstruction> { Nop() }, new[] { 0, 2, 7 }, null).ToList());
    }

    [Fact]
    public void ReportsThePathGivenToAFileCall_AndTheFaderMadeAfterOffset38()
    {
        var generator = new DynamicMethod("p", typeof(void), Type.EmptyTypes).GetILGenerator();
        // ReadAllText(string) is the file call whose path argument the rewrite reports.
        var read = typeof(File).GetMethod("ReadAllText", new[] { typeof(string) });
        var body = new List<CodeInstruction> { Nop(), Nop(), Nop(), new CodeInstruction(OpCodes.Call, read) };
        var r = LifecycleHooks.Rewrite(100665616, body, new[] { 0, 21, 23, 51 }, generator).ToList();
        // Among the last four instructions, a Read call comes before ReadAllText, so the path is
        // reported before the file is read.
        Assert.Equal(new[] { "Read", "ReadAllText" }, r.Skip(r.Count - 4).Select(Called).Where(n => n != null));
        var make = typeof(UnityEngine.GameObject).GetConstructor(new[] { typeof(string) });
        body = new List<CodeInstruction> { new CodeInstruction(OpCodes.Newobj, make), Nop(), Nop(), new CodeInstruction(OpCodes.Newobj, make), Nop(), new CodeInstruction(OpCodes.Newobj, make) };
        // Three GameObjects are constructed, and only the second, at body[3], is followed by a Dup
        // and the single Born call. The new object is therefore both reported and still left for
        // the original code.
        r = LifecycleHooks.Rewrite(100663886, body, new[] { 0, 27, 38, 40, 44, 50 }, generator).ToList();
        var born = r.FindIndex(i => Called(i) == "Born");
        Assert.Single(r, i => Called(i) == "Born");
        Assert.Equal(OpCodes.Dup, r[born - 1].opcode); Assert.Same(body[3], r[born - 2]); // the GameObject made at offset 40
    }
}

public class ExecuteTests
{
    [Fact]
    public void AnswersHelloAndRead_AndRefusesEveryEffect()
    {
        // With no verified contract, hello lists no capabilities, read still returns the version,
        // and any toggle or action throws ArgumentException.
        Assert.Empty(Plugin.Execute(new Request { Type = "hello" }).Capabilities);
        Assert.Equal(Plugin.Version, Plugin.Execute(new Request { Type = "read" }).Version);
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "any", Enabled = true }));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "action", Id = "any" }));
    }

    [Fact]
    public void ModeIsUnknownWithoutAVerifiedContract()
    {
        // Even on the recorded game thread, the mode stays Unknown and MarkReady returns false.
        Plugin.MainThread = Thread.CurrentThread.ManagedThreadId;
        Assert.Equal(GarvaRel.Access.PlayMode.Unknown, Plugin.Mode());
        Assert.False(Plugin.MarkReady());
    }
}
