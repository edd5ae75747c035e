/*
 * Tests the machine-wear feature of the Little module: the ownership check, toggling and stopping,
 * the guarded damage path, the IL rewrite of damage calls and the generation lease. RunDamage asks
 * a selector for a new amount and applies it only if a final check still holds; otherwise it
 * applies the original amount. Transform rewrites a method body so that both damage calls go to
 * GuardDamage. MachineWearLease decides the selected wear for the current generation, until a
 * throwing inspection marks it failed for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using GarvaRel.Modules.Little;
using HarmonyLib;
using Mirage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MachineWearTests
{
    [Fact]
    public void OwnCurrentNeedsOneRegistrationAndAWorkingIdleMachine()
    {
        var m = new Machine(10); var other = new Machine(10);
        // The machine must occur exactly once in the registration list; other machines may also be
        // present.
        Assert.True(MachineWear.OwnCurrent(m, new[] { other, m }, true, true, true, true, true, false, false, false, false));
        Assert.False(MachineWear.OwnCurrent(m, new[] { m, m }, true, true, true, true, true, false, false, false, false)); // registered twice
        // A list without the machine, or no list at all, fails.
        Assert.False(MachineWear.OwnCurrent(m, new[] { other }, true, true, true, true, true, false, false, false, false));
        Assert.False(MachineWear.OwnCurrent(m, null, true, true, true, true, true, false, false, false, false));
        Assert.False(MachineWear.OwnCurrent(m, new[] { m }, true, true, true, true, false, false, false, false, false)); // not working
        Assert.False(MachineWear.OwnCurrent(m, new[] { m }, true, true, true, true, true, true, false, false, false));  // moving
        Assert.False(MachineWear.OwnCurrent(m, new[] { m }, true, true, true, true, true, false, false, false, true));  // foreign
    }

    [Fact]
    public void ToggleOffSwitchesOffTheNamedFeature()
    {
        // The lease is enabled for generation 1 while generation 1 is current.
        bool energy = true; var lease = new MachineWearLease(); lease.Enable(1, () => 1);
        // worker-energy clears only the flag, and the lease stays on.
        MachineWear.ToggleOff("worker-energy", ref energy, lease);
        Assert.False(energy); Assert.True(lease.Enabled);
        MachineWear.ToggleOff("machine-work-wear", ref energy, lease);
        Assert.False(lease.Enabled);
        // Any other id is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => MachineWear.ToggleOff("money", ref energy, lease));
    }

    [Fact]
    public void StopAllClearsEveryFeature()
    {
        bool energy = true; int cap = 12; var lease = new MachineWearLease(); lease.Enable(3, () => 3);
        // The flag, the cap (12 to 0) and the lease are all cleared by one call.
        MachineWear.StopAll(ref energy, ref cap, lease);
        Assert.Equal((false, 0, false), (energy, cap, lease.Enabled));
    }

    [Fact]
    public void RunDamageKeepsAChangedAmountOnlyAfterTheFinalCheck()
    {
        var applied = new List<float>();
        // The selector offers 0. A passing final check applies 0, and a failing one falls back to
        // the original 4.
        MachineWear.RunDamage("m", 4f, (t, a) => 0f, () => true, (t, v) => applied.Add(v), () => { });
        MachineWear.RunDamage("m", 4f, (t, a) => 0f, () => false, (t, v) => applied.Add(v), () => { });
        Assert.Equal(new[] { 0f, 4f }, applied);
    }

    [Fact]
    public void RunDamageStillDamagesOnceWhenTheSelectorThrows()
    {
        var applied = new List<float>(); int failures = 0;
        // A throwing selector still applies the original 4 exactly once and runs the failure
        // callback once. The callback's own exception does not escape RunDamage.
        MachineWear.RunDamage("m", 4f, (t, a) => throw new InvalidOperationException(), () => true, (t, v) => applied.Add(v), () => { failures++; throw new Exception(); });
        Assert.Equal(new[] { 4f }, applied); Assert.Equal(1, failures);
    }

    [Fact]
    public void GuardDamageWithTheDefaultsIsNormalWear()
    {
        var m = new Machine(10);
        // With the lease off, 3 damage brings health from 10 to 7.
        MachineWear.GuardDamage(m, 3f);
        Assert.Equal(7f, m.Health);
    }

    /// <summary>
    /// Builds a body with Damage calls at indices 2 and 6, separated by the given opcode at index 3
    /// with a label operand.
    /// </summary>
    static List<CodeInstruction> Body(OpCode afterFirst)
    {
        var damage = typeof(Machine).GetMethod("Damage");
        return new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldc_R4, 1f), new CodeInstruction(OpCodes.Call, damage), new CodeInstruction(afterFirst, new Label()),
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldc_R4, 2f), new CodeInstruction(OpCodes.Call, damage), new CodeInstruction(OpCodes.Ret) };
    }

    [Fact]
    public void TransformRoutesBothDamageCallsThroughTheGuard()
    {
        var code = MachineWear.Transform(Body(OpCodes.Br_S)).ToList();
        // Both original call sites, and only they, now take GuardDamage as their operand.
        var guard = typeof(MachineWear).GetMethod("GuardDamage");
        Assert.Equal(new[] { 2, 6 }, Enumerable.Range(0, code.Count).Where(i => Equals(code[i].operand, guard)).ToArray());
        // Compilers emit the instance call as callvirt.
        var virtualCalls = Body(OpCodes.Br_S); virtualCalls[2].opcode = virtualCalls[6].opcode = OpCodes.Callvirt;
        code = MachineWear.Transform(virtualCalls).ToList();
        // callvirt sites are rewritten to a plain call, since the guard is a static method.
        Assert.Equal(new[] { 2, 6 }, Enumerable.Range(0, code.Count).Where(i => code[i].opcode == OpCodes.Call && Equals(code[i].operand, guard)).ToArray());
    }

    [Fact]
    public void TransformRefusesCallSitesItCannotTellApart()
    {
        Assert.Throws<InvalidOperationException>(() => MachineWear.Transform(Body(OpCodes.Nop)).ToList()); // no short branch after the first
        Assert.Throws<InvalidOperationException>(() => MachineWear.Transform(Body(OpCodes.Br_S).Take(4)).ToList()); // one call only
        // A label on the second call site is also refused.
        var labelled = Body(OpCodes.Br_S); labelled[6].labels.Add(new Label());
        Assert.Throws<InvalidOperationException>(() => MachineWear.Transform(labelled).ToList());
    }
}

/// <summary>
/// Checks MachineWearLease: the selected wear, enabling against the current generation, and the
/// permanent failure state.
/// </summary>
public class MachineWearLeaseTests
{
    // broken 0.5, severe 0.2; health 30 of 100 is state 1
    static float Select(MachineWearLease l, float amount = 4f, int state = 1, Func<bool> inspect = null, Func<int> gen = null)
        => l.Select(amount, 1.5f, 30f, 100f, 0.5f, 0.2f, state, inspect ?? (() => true), gen ?? (() => 1));

    [Fact]
    public void SelectGivesNoWearWhileCurrentAndConsistent()
    {
        var l = new MachineWearLease();
        Assert.Equal(4f, Select(l)); // off
        l.Enable(1, () => 1);
        // Once enabled, with state 1 matching health 30 of 100, the wear drops to 0.
        Assert.Equal(0f, Select(l));
        Assert.Equal(4f, Select(l, state: 0));          // state does not match the health
        Assert.Equal(4f, Select(l, state: 3));
        Assert.Equal(-1f, Select(l, amount: -1f));     // no positive wear: unchanged
        // A failed inspection keeps the original wear.
        Assert.Equal(4f, Select(l, inspect: () => false));
    }

    [Fact]
    public void EnableNeedsTheCurrentGenerationAndNoFailure()
    {
        var l = new MachineWearLease();
        // Generation 0, and a generation other than the current one, are both refused.
        Assert.Throws<InvalidOperationException>(() => l.Enable(0, () => 0));
        Assert.Throws<InvalidOperationException>(() => l.Enable(1, () => 2));
        l.Enable(2, () => 2);
        // The enabled generation is kept.
        Assert.Equal(2, l.Generation);
    }

    [Fact]
    public void AnotherGenerationDisablesAndAThrowFailsForGood()
    {
        var l = new MachineWearLease(); l.Enable(1, () => 1);
        // Seeing generation 2 while enabled for 1 disables the lease without marking it failed, so
        // it can be enabled again.
        Assert.False(l.Current(() => 2));
        Assert.False(l.Enabled || l.Failed);
        l.Enable(1, () => 1);
        // An inspection that throws yields the original 4 and marks the lease failed. After that,
        // even a matching Enable is refused.
        Assert.Equal(4f, Select(l, inspect: () => throw new InvalidOperationException()));
        Assert.True(l.Failed);
        Assert.Throws<InvalidOperationException>(() => l.Enable(1, () => 1));
    }
}
