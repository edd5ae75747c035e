/*
 * Tests the ESport plugin's debit protection, its store-progress counter, the IL offset check
 * behind its hooks and its refusal to start without the game. CashProtection keeps a stack of
 * debit scopes. Begin pushes a scope for an amount passed by reference, the store and effect hooks
 * mark the innermost scope, and End pops only the innermost one. Private hook methods are reached
 * by reflection, so the tests drive them the way the game would. Shared statics are why the
 * assembly runs tests one at a time.
 */
using System;
using System.Reflection;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.ESport;
using GarvaRel.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CashProtectionTests
{
    /// <summary>
    /// Invokes a private static hook by name. If the name no longer exists, GetMethod returns null
    /// and the test fails with a NullReferenceException.
    /// </summary>
    static void Call(Type owner, string name, params object[] args) =>
        owner.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    [Fact]
    public void AnUnarmedDebitKeepsItsAmount()
    {
        // Disarming first clears any armed state left by other tests.
        CashProtection.Disarm();
        int amount = 250;
        var scope = CashProtection.Begin(ref amount);
        // While unarmed, the referenced amount stays 250 and the scope is not protected.
        Assert.Equal((250, false), (amount, scope.Protected));
        CashProtection.End(scope);
        Assert.Null(CashProtection.Current);
    }

    [Fact]
    public void AnArmedDebitOutsideTheCurrentWorldIsNotProtected()
    {
        // Arms with a fresh World that is not the current one, so protection must not apply to
        // this debit.
        CashProtection.Arm(new World(), null);
        Assert.True(CashProtection.Armed);
        int amount = 40;
        var scope = CashProtection.Begin(ref amount);
        Assert.Equal((40, false), (amount, scope.Protected));
        CashProtection.End(scope);
        // Only a protected debit that did not store disarms; this one was not protected.
        Assert.True(CashProtection.Armed);
        CashProtection.Disarm();
        Assert.False(CashProtection.Armed);
    }

    [Fact]
    public void NestedDebitScopesUnwindInOrderAndTheWitnessMarksTheInnermost()
    {
        CashProtection.Disarm();
        int a = 1, b = 2;
        var outer = CashProtection.Begin(ref a);
        var inner = CashProtection.Begin(ref b);
        // A store marker followed by the effect-written hook marks only the innermost open scope.
        Call(typeof(Progress), "BeforeStore", 7, null);
        Call(typeof(Plugin), "EffectWritten", 0);
        Assert.Equal((true, false), (inner.Written, outer.Written));
        // A scope that is not the innermost is ignored.
        CashProtection.End(outer);
        Assert.Same(inner, CashProtection.Current);
        // Ending inner pops it and exposes outer, which can now end.
        CashProtection.End(inner);
        Assert.Same(outer, CashProtection.Current);
        CashProtection.End(outer);
        Assert.Null(CashProtection.Current);
    }

    [Fact]
    public void ProgressCountsOnlyStoresItSawBegin()
    {
        int before = Progress.Count;
        // A Written with no preceding BeforeStore is not counted.
        Call(typeof(Progress), "Written");
        Assert.Equal(before, Progress.Count);
        Call(typeof(Progress), "BeforeStore", 26, null);
        // The first Written after a BeforeStore counts once; the second finds no pending store.
        Call(typeof(Progress), "Written");
        Call(typeof(Progress), "Written");
        Assert.Equal(before + 1, Progress.Count);
    }

}

public class InstructionVerificationTests
{
    static int Sample(int x) => x + 1;
    /// <summary>
    /// An instance method with four parameters, so with the implicit this its last argument needs
    /// the ldarg.s form.
    /// </summary>
    int Wide(int a, int b, int c, int d) => a + b + c + d;
    static Exception seen;
    /// <summary>
    /// A transpiler that runs Hooks.Offsets during the real patching call and keeps any exception
    /// in seen. It returns the instructions unchanged so the patch itself still succeeds.
    /// </summary>
    static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Probe(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> input, MethodBase original, System.Reflection.Emit.ILGenerator generator)
    {
        var codes = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(input);
        try { Hooks.Offsets(original, codes, generator); } catch (Exception e) { seen = e; }
        return codes;
    }

    [Fact]
    public void LibHarmonysGeneratorIsRefusedAsNotTheHarmonyXLayout()
    {
        // Patching through this Harmony build hands Probe a generator that Offsets does not
        // accept.
        var h = new HarmonyLib.Harmony("test.esport.generator");
        try
        {
            h.Patch(typeof(InstructionVerificationTests).GetMethod(nameof(Sample), BindingFlags.NonPublic | BindingFlags.Static),
                transpiler: new HarmonyLib.HarmonyMethod(typeof(InstructionVerificationTests).GetMethod(nameof(Probe), BindingFlags.NonPublic | BindingFlags.Static)));
        }
        finally { h.UnpatchAll("test.esport.generator"); }
        // The refusal is raised inside Probe and read back from seen. The unpatch in finally
        // restores Sample for later tests.
        Assert.Equal("Original generator library location changed.", Assert.IsType<InvalidOperationException>(seen).Message);
        // Building an InstructionVerification with a null second argument is refused with a
        // message containing absent.
        Assert.Contains("absent", Assert.Throws<InvalidOperationException>(() => new InstructionVerification(typeof(InstructionVerificationTests).GetMethod(nameof(Sample), BindingFlags.NonPublic | BindingFlags.Static), null)).Message);
    }

    [Fact]
    public void TheRuntimeGeneratorKeepsAnInstanceMethodsArgumentIndices()
    {
        var wide = typeof(InstructionVerificationTests).GetMethod(nameof(Wide), BindingFlags.NonPublic | BindingFlags.Instance);
        var code = HarmonyLib.PatchProcessor.GetOriginalInstructions(wide);
        // A DynamicMethod's ILGenerator is accepted, and Offsets returns one entry per original
        // instruction of Wide.
        var generator = new System.Reflection.Emit.DynamicMethod("d", typeof(void), Type.EmptyTypes).GetILGenerator();
        Assert.Equal(code.Count, Hooks.Offsets(wide, code, generator).Count);
    }
}

public class StartTests
{
    [Fact]
    public void TheStartStopsWithoutTheGameAndExecuteRefuses()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Without the game the start ends terminal: nothing is installed, no bridge exists and the
        // native contract is not verified.
        Assert.True(Plugin.Terminal);
        Assert.False(Plugin.Installed);
        Assert.Null(Plugin.Bridge);
        Assert.False(NativeContract.Verified);
        // After this refused start the mode reads Loading, not Unknown.
        Assert.Equal(PlayMode.Loading, Plugin.Mode());
        Assert.Contains("nicht bestätigt", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "hello" })).Message);
        // Even enabling cash protection is refused while the contract is unconfirmed.
        Assert.Contains("nicht bestätigt", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "cash-protection", Enabled = true })).Message);
        Exception offThread = null;
        // A read from another thread is refused with a message naming the game main thread.
        var t = new Thread(() => { try { Plugin.Execute(new Request { Type = "read" }); } catch (Exception e) { offThread = e; } });
        t.Start(); t.Join();
        Assert.Contains("Spielhauptthread", offThread.Message);
    }

    [Fact]
    public void NoTokenIsBoundAndNothingIsIntactBeforeVerify()
    {
        // Before Verify, no metadata token resolves to a method, so looking one up throws.
        Assert.Throws<InvalidOperationException>(() => NativeContract.Method(100663879));
        Assert.False(NativeContract.Intact());
        // A test method that nothing has patched counts as clean.
        Assert.True(NativeContract.Clean(typeof(StartTests).GetMethod(nameof(NoTokenIsBoundAndNothingIsIntactBeforeVerify))));
    }
}
