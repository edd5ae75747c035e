/*
 * Tests the BigRules helpers, one group of rules per class. The need toggles are a family name
 * plus a level. The other groups cover money and employee values, vehicle fuel and damage modes, a
 * three-second protection lease, movement modes and a time factor. Most refusal tests make one
 * baseline call succeed and then change a single argument, so each argument's rule is seen on its
 * own. DamageTranspilerContract is checked against a hand-built IL body that it must rewrite or
 * refuse. ExecuteTests builds a loaded save and a plugin, then sends requests through
 * Plugin.Execute to see what it reports and what it refuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using GarvaRel.Modules;
using GarvaRel.Modules.Big;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Need toggle ids are a family name followed by a level; the levels accepted here are 33, 66 and
/// 100.
/// </summary>
public class NeedRuleTests
{
    [Fact]
    public void FamilyNamesTheNeedAndRefusesUnknownIds()
    {
        // Family strips the level from the id: "energy66" gives "energy".
        Assert.Equal("energy", BigRules.Family("energy66"));
        Assert.Equal("satiety", BigRules.Family("satiety100"));
        Assert.Equal("happiness", BigRules.Family("happiness33"));
        // 50 is not one of the accepted levels, so "energy50" is refused the same way as a null
        // id.
        Assert.Throws<ArgumentException>(() => BigRules.Family("energy50"));
        Assert.Throws<ArgumentException>(() => BigRules.Family(null));
    }

    [Fact]
    public void TargetRaisesTo100AndOnlyLowersTo66Or33()
    {
        // Level 100 always fills, so a current value of 20 becomes 100.
        Assert.Equal(100f, BigRules.Target("energy100", 20f));
        // Lower levels only cap the value: 80 becomes 66, but 50 is already below 66 and stays 50.
        Assert.Equal(66f, BigRules.Target("satiety66", 80f));
        Assert.Equal(50f, BigRules.Target("satiety66", 50f));
        Assert.Equal(33f, BigRules.Target("happiness33", 90f));
        // A current value above 100, or NaN, is refused rather than clamped.
        Assert.Throws<ArgumentException>(() => BigRules.Target("energy100", 101f));
        Assert.Throws<ArgumentException>(() => BigRules.Target("energy100", float.NaN));
    }

    [Fact]
    public void SelectKeepsOneTogglePerFamily()
    {
        // Starting from energy33, satiety66 and money, enabling energy100 must drop energy33 from
        // the same family and leave the other two ids alone.
        var active = new HashSet<string> { "energy33", "satiety66", "money" };
        BigRules.Select(active, "energy100", true);
        Assert.Equal(new[] { "energy100", "money", "satiety66" }, active.OrderBy(x => x));
        // Disabling an id removes it without adding anything in its place.
        BigRules.Select(active, "satiety66", false);
        Assert.Equal(new[] { "energy100", "money" }, active.OrderBy(x => x));
        // An id that is not a need is refused, and the set keeps its two entries.
        Assert.Throws<ArgumentException>(() => BigRules.Select(active, "vehicle-fuel-factor", true));
        Assert.Equal(2, active.Count);
    }

    [Fact]
    public void ClearFamilyRemovesOnlyThatFamilysToggles()
    {
        var active = new HashSet<string> { "energy33", "happiness66", "no-vehicle-fuel" };
        // Only ids whose family is "energy" go; happiness66 and no-vehicle-fuel stay.
        BigRules.ClearFamily(active, "energy");
        Assert.Equal(new[] { "happiness66", "no-vehicle-fuel" }, active.OrderBy(x => x));
    }

    [Fact]
    public void NeedAcceptsZeroTo100Only()
    {
        // The bounds are inclusive: 0 and 100 pass, while -0.1 and infinity throw.
        BigRules.Need(0f); BigRules.Need(100f);
        Assert.Throws<ArgumentException>(() => BigRules.Need(-0.1f));
        Assert.Throws<ArgumentException>(() => BigRules.Need(float.PositiveInfinity));
    }
}

public class MoneyAndEmployeeRuleTests
{
    [Fact]
    public void MoneyAddsSubtractsAndSetsWholeAmounts()
    {
        // Worked cases: 100 + 50 = 150, 100 - 30 = 70, and Set replaces 100 with 5.
        Assert.Equal(150f, BigRules.Money(100f, "Add", 50));
        Assert.Equal(70f, BigRules.Money(100f, "Subtract", 30));
        Assert.Equal(5f, BigRules.Money(100f, "Set", 5));
    }

    [Fact]
    public void MoneyRefusesBadInputsOverdraftAndInexactFloats()
    {
        // Refused in order: a fractional amount, a negative amount, an amount of 1000001, a
        // negative current balance, an unknown operation, and a subtraction that would end below
        // zero (100 - 150).
        Assert.Throws<ArgumentException>(() => BigRules.Money(100f, "Add", 2.5));
        Assert.Throws<ArgumentException>(() => BigRules.Money(100f, "Add", -1));
        Assert.Throws<ArgumentException>(() => BigRules.Money(100f, "Add", 1000001));
        Assert.Throws<ArgumentException>(() => BigRules.Money(-1f, "Add", 1));
        Assert.Throws<ArgumentException>(() => BigRules.Money(100f, "Multiply", 1));
        Assert.Throws<ArgumentException>(() => BigRules.Money(100f, "Subtract", 150));
        // A float has a 24-bit mantissa, so above 16,777,216 its steps are 2 apart; 20,000,000 + 1
        // cannot be held exactly and is refused.
        Assert.Throws<ArgumentException>(() => BigRules.Money(20000000f, "Add", 1));
    }

    [Fact]
    public void EmployeeSatisfactionTargetIsAWholeSetFrom0To100()
    {
        // Only a whole Set from 0 to 100 passes; Add, 80.5 and 101 are refused, and so is 120 as
        // the third argument.
        Assert.Equal(80f, BigRules.EmployeeSatisfactionTarget("Set", 80, 10f));
        Assert.Throws<ArgumentException>(() => BigRules.EmployeeSatisfactionTarget("Add", 80, 10f));
        Assert.Throws<ArgumentException>(() => BigRules.EmployeeSatisfactionTarget("Set", 80.5, 10f));
        Assert.Throws<ArgumentException>(() => BigRules.EmployeeSatisfactionTarget("Set", 101, 10f));
        Assert.Throws<ArgumentException>(() => BigRules.EmployeeSatisfactionTarget("Set", 80, 120f));
    }

    [Fact]
    public void EmployeeSelectionNeedsOneOwnEmployeeInThePausedOpenMenu()
    {
        // The first call is the accepted baseline. Each refused call changes one thing from it:
        // the eleventh argument from true to false, the fourth from 0 to 1, the twelfth from false
        // to true, and finally a whitespace-only id.
        BigRules.DemandEmployeeSelection("e1", 1, 1, 0, 0, false, true, true, true, true, true, false);
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandEmployeeSelection("e1", 1, 1, 0, 0, false, true, true, true, true, false, false));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandEmployeeSelection("e1", 1, 1, 1, 0, false, true, true, true, true, true, false));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandEmployeeSelection("e1", 1, 1, 0, 0, false, true, true, true, true, true, true));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandEmployeeSelection(" ", 1, 1, 0, 0, false, true, true, true, true, true, false));
    }

    [Fact]
    public void DemandWritableRefusesWhileSaving()
    {
        // Passing true, which the test name ties to a save in progress, must throw; false returns
        // normally.
        BigRules.DemandWritable(false);
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandWritable(true));
    }

    [Fact]
    public void FiniteRefusesNaNAndInfinity()
    {
        // Negative values are finite; only NaN and the infinities are rejected.
        Assert.True(BigRules.Finite(-3));
        Assert.False(BigRules.Finite(double.NaN));
        Assert.False(BigRules.Finite(double.NegativeInfinity));
    }
}

public class VehicleRuleTests
{
    [Fact]
    public void VehicleIdentityNeedsOneOwnActiveVehicle()
    {
        // Baseline call followed by single changes: two different ids, a count of 2 instead of 1,
        // the sixth argument false, and null ids.
        BigRules.DemandVehicleIdentity("v", "v", 1, 1, true, true, true);
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandVehicleIdentity("v", "w", 1, 1, true, true, true));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandVehicleIdentity("v", "v", 2, 1, true, true, true));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandVehicleIdentity("v", "v", 1, 1, true, false, true));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandVehicleIdentity(null, null, 1, 1, true, true, true));
    }

    [Fact]
    public void FuelTargetIsTheCapacityOfConsistentFuel()
    {
        // The result is the third argument (the capacity, 60) when the first two agree (10 and
        // 10). Mismatched values (10 vs 12), fuel above capacity (70 > 60) and a zero capacity all
        // throw.
        Assert.Equal(60f, BigRules.FuelTarget(10f, 10f, 60f));
        Assert.Throws<InvalidOperationException>(() => BigRules.FuelTarget(10f, 12f, 60f));
        Assert.Throws<InvalidOperationException>(() => BigRules.FuelTarget(70f, 70f, 60f));
        Assert.Throws<InvalidOperationException>(() => BigRules.FuelTarget(0f, 0f, 0f));
    }

    [Fact]
    public void FuelIsConfirmedOnlyWhenLiveAndSavedReachTheTarget()
    {
        // Both of the first two values must reach the target of 60; a single 10, or NaN, is enough
        // to fail.
        Assert.True(BigRules.FuelConfirmed(60f, 60f, 60f));
        Assert.False(BigRules.FuelConfirmed(60f, 10f, 60f));
        Assert.False(BigRules.FuelConfirmed(float.NaN, 60f, 60f));
    }

    [Fact]
    public void RepairStateMustBeConsistent()
    {
        // Consistent damage (0.4 and 0.4) with a count of 3 passes. Mismatched damage, damage of
        // 1.5, and counts of -1 or 21 are all refused.
        BigRules.DemandRepairState(0.4f, 0.4f, 3);
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandRepairState(0.4f, 0.1f, 3));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandRepairState(1.5f, 1.5f, 0));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandRepairState(0.4f, 0.4f, -1));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandRepairState(0.4f, 0.4f, 21));
    }

    [Fact]
    public void RepairIsConfirmedOnlyWithoutDamageOrDeformations()
    {
        // Only all zeros confirm a repair. One deformation, 0.1 damage, or a negative count each
        // gives false.
        Assert.True(BigRules.RepairConfirmed(0f, 0f, 0));
        Assert.False(BigRules.RepairConfirmed(0f, 0f, 1));
        Assert.False(BigRules.RepairConfirmed(0.1f, 0f, 0));
        Assert.False(BigRules.RepairConfirmed(0f, 0f, -1));
    }

    [Fact]
    public void VehicleFactorsAreSetsFromHalfToFiveInHalfSteps()
    {
        // Factors are Set-only in half steps: 1.5 passes and 1.25 does not. For damage, 5 is
        // accepted while 0 and 5.5 are not.
        Assert.Equal(1.5f, BigRules.VehicleFuelFactor("Set", 1.5));
        Assert.Throws<ArgumentException>(() => BigRules.VehicleFuelFactor("Set", 1.25));
        Assert.Throws<ArgumentException>(() => BigRules.VehicleFuelFactor("Add", 1));
        Assert.Equal(5f, BigRules.VehicleDamageFactor("Set", 5));
        Assert.Throws<ArgumentException>(() => BigRules.VehicleDamageFactor("Set", 0));
        Assert.Throws<ArgumentException>(() => BigRules.VehicleDamageFactor("Set", 5.5));
    }

    [Fact]
    public void FuelModesExcludeEachOtherAndFactorOneIsOff()
    {
        // Choosing a fuel factor of 2 replaces no-vehicle-fuel, because the two fuel modes exclude
        // each other.
        var active = new HashSet<string> { "no-vehicle-fuel" };
        BigRules.SelectVehicleFuel(active, "vehicle-fuel-factor", 2f);
        Assert.Equal(new[] { "vehicle-fuel-factor" }, active);
        // A factor of 1 changes nothing, so selecting it removes the factor toggle and leaves the
        // set empty.
        BigRules.SelectVehicleFuel(active, "vehicle-fuel-factor", 1f);
        Assert.Empty(active);
        active.Add("vehicle-fuel-factor");
        BigRules.SelectVehicleFuel(active, "no-vehicle-fuel", 2f);
        Assert.Equal(new[] { "no-vehicle-fuel" }, active);
        // A damage id is refused by the fuel selector, as is the off-step factor 1.25, and the set
        // is left as it was.
        Assert.Throws<ArgumentException>(() => BigRules.SelectVehicleFuel(active, "no-vehicle-damage", 2f));
        Assert.Throws<ArgumentException>(() => BigRules.SelectVehicleFuel(active, "vehicle-fuel-factor", 1.25f));
        Assert.Equal(new[] { "no-vehicle-fuel" }, active);
    }

    [Fact]
    public void DamageModesExcludeEachOtherAndFactorOneIsOff()
    {
        // Same pattern for damage: factor 0.5 replaces no-vehicle-damage, factor 1 clears it, and
        // no-vehicle-damage is set directly even with a factor of 3.
        var active = new HashSet<string> { "no-vehicle-damage" };
        BigRules.SelectVehicleDamage(active, "vehicle-damage-factor", 0.5f);
        Assert.Equal(new[] { "vehicle-damage-factor" }, active);
        BigRules.SelectVehicleDamage(active, "vehicle-damage-factor", 1f);
        Assert.Empty(active);
        BigRules.SelectVehicleDamage(active, "no-vehicle-damage", 3f);
        Assert.Equal(new[] { "no-vehicle-damage" }, active);
        Assert.Throws<ArgumentException>(() => BigRules.SelectVehicleDamage(active, "no-vehicle-fuel", 2f));
    }

    [Fact]
    public void ScaledFuelConsumptionMultipliesPlausibleValues()
    {
        // 2 × 1.5 = 3. A consumption of 0 or 11 is refused as implausible, and so is the factor
        // 1.25.
        Assert.Equal(3f, BigRules.ScaledFuelConsumption(2f, 1.5f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaledFuelConsumption(0f, 1.5f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaledFuelConsumption(11f, 1.5f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaledFuelConsumption(2f, 1.25f));
    }

    [Fact]
    public void FuelMustBeNativelyAvailable()
    {
        // The baseline is false, true, true, false; each refused call inverts exactly one of the
        // four.
        BigRules.DemandFuelAvailable(false, true, true, false);
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandFuelAvailable(true, true, true, false));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandFuelAvailable(false, false, true, false));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandFuelAvailable(false, true, false, false));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandFuelAvailable(false, true, true, true));
    }

    [Fact]
    public void CollisionDamageMustBeNativelyAvailable()
    {
        // Baseline false, true, true; each refused call inverts one argument.
        BigRules.DemandCollisionDamageAvailable(false, true, true);
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandCollisionDamageAvailable(true, true, true));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandCollisionDamageAvailable(false, false, true));
        Assert.Throws<InvalidOperationException>(() => BigRules.DemandCollisionDamageAvailable(false, true, false));
    }

    [Fact]
    public void CollisionDamageIsEligibleOnlyForTheSelectedOwnVehicleWithinTheLease()
    {
        // Eligible at a lease age of 3000 with the baseline flags. Changing the second, third or
        // fourth flag, or an age of 3001, makes it ineligible.
        Assert.True(BigRules.CollisionDamageEligible(true, false, false, true, true, true, 3000));
        Assert.False(BigRules.CollisionDamageEligible(true, true, false, true, true, true, 0));
        Assert.False(BigRules.CollisionDamageEligible(true, false, true, true, true, true, 0));
        Assert.False(BigRules.CollisionDamageEligible(true, false, false, false, true, true, 0));
        Assert.False(BigRules.CollisionDamageEligible(true, false, false, true, true, true, 3001));
    }

    [Fact]
    public void ScaledCollisionDamageMultipliesANonNegativeDelta()
    {
        // 0.2 × 2.5 is not exact in float, so the comparison allows 5 decimal places. A negative
        // delta throws InvalidOperationException, while the out-of-range factor 6 throws
        // ArgumentException.
        Assert.Equal(0.5f, BigRules.ScaledCollisionDamage(0.2f, 2.5f), 5);
        Assert.Equal(0f, BigRules.ScaledCollisionDamage(0f, 2f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaledCollisionDamage(-0.1f, 2f));
        Assert.Throws<ArgumentException>(() => BigRules.ScaledCollisionDamage(0.2f, 6f));
    }
}

public class LeaseMovementAndTimeRuleTests
{
    [Fact]
    public void ProtectionLeaseLastsThreeSeconds()
    {
        // The lease holds for ages 0 through 3000 inclusive; 3001, a negative age and an inactive
        // lease all give false.
        Assert.True(BigRules.ProtectionLease(true, 0));
        Assert.True(BigRules.ProtectionLease(true, 3000));
        Assert.False(BigRules.ProtectionLease(true, 3001));
        Assert.False(BigRules.ProtectionLease(true, -1));
        Assert.False(BigRules.ProtectionLease(false, 10));
    }

    [Fact]
    public void SelectMovementKeepsOneMode()
    {
        var active = new HashSet<string> { "fast-movement-outside", "energy100" };
        // Enabling fast-movement-everywhere replaces fast-movement-outside; energy100 is not a
        // movement mode and is kept.
        BigRules.SelectMovement(active, "fast-movement-everywhere", true);
        Assert.Equal(new[] { "energy100", "fast-movement-everywhere" }, active.OrderBy(x => x));
        BigRules.SelectMovement(active, "fast-movement-everywhere", false);
        Assert.Equal(new[] { "energy100" }, active);
        // A need id is refused by the movement selector.
        Assert.Throws<ArgumentException>(() => BigRules.SelectMovement(active, "energy100", true));
    }

    [Fact]
    public void MovementAppliesOnFootWithinTheLeaseAndOutsideOnlyOutdoors()
    {
        var everywhere = new HashSet<string> { "fast-movement-everywhere" };
        var outside = new HashSet<string> { "fast-movement-outside" };
        // Everywhere applies with the second argument false, while outside needs it true. The
        // third argument false, the fourth true, or an age of 3001 each block the effect.
        Assert.True(BigRules.MovementApplies(everywhere, false, true, false, 0));
        Assert.True(BigRules.MovementApplies(outside, true, true, false, 0));
        Assert.False(BigRules.MovementApplies(outside, false, true, false, 0));
        Assert.False(BigRules.MovementApplies(everywhere, true, false, false, 0));
        Assert.False(BigRules.MovementApplies(everywhere, true, true, true, 0));
        Assert.False(BigRules.MovementApplies(everywhere, true, true, false, 3001));
    }

    [Fact]
    public void MovementRestoreNeedsTheMainThreadAndTheBoundPlayerCharacter()
    {
        // All four arguments true allow the restore; inverting the first, second or fourth blocks
        // it.
        Assert.True(BigRules.CanAttemptMovementRestore(true, true, true, true));
        Assert.False(BigRules.CanAttemptMovementRestore(false, true, true, true));
        Assert.False(BigRules.CanAttemptMovementRestore(true, false, true, true));
        Assert.False(BigRules.CanAttemptMovementRestore(true, true, true, false));
    }

    [Fact]
    public void MovementSpeedDoublesAPlausibleSpeed()
    {
        // 4 doubles to 8. A speed of 0 or 20.5 is refused as implausible.
        Assert.Equal(8f, BigRules.ScaleMovementSpeed(4f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaleMovementSpeed(0f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaleMovementSpeed(20.5f));
    }

    [Fact]
    public void TimeFactorIsASetInTenthsFrom0To100()
    {
        // Tenths from 0 to 100 inclusive: 0.3 and 0 pass. 0.25 is not a tenth, 100.1 is above the
        // range, and Add is not a Set.
        Assert.Equal(0.3f, BigRules.TimeFactor("Set", 0.3));
        Assert.Equal(0f, BigRules.TimeFactor("Set", 0));
        Assert.Throws<ArgumentException>(() => BigRules.TimeFactor("Set", 0.25));
        Assert.Throws<ArgumentException>(() => BigRules.TimeFactor("Set", 100.1));
        Assert.Throws<ArgumentException>(() => BigRules.TimeFactor("Add", 1));
    }

    [Fact]
    public void ScaleTimeMultipliesTheTick()
    {
        // 0.25 × 2 = 0.5 and a factor of 0 gives 0. A negative tick or a factor of 101 is refused.
        Assert.Equal(0.5f, BigRules.ScaleTime(0.25f, 2f));
        Assert.Equal(0f, BigRules.ScaleTime(0.25f, 0f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaleTime(-1f, 2f));
        Assert.Throws<InvalidOperationException>(() => BigRules.ScaleTime(0.25f, 101f));
    }
}

public class DamageTranspilerContractTests
{
    /// <summary>
    /// Helper has the accepted shape (object, float) returning float; Helper2 returns int and is
    /// used to test the refusal of a mismatched helper.
    /// </summary>
    static float Helper(object handler, float delta) => delta;
    static int Helper2(object handler, float delta) => 0;

    /// <summary>
    /// A ten-instruction body: argument 2 times the scale is stored in local 4, then argument 0 is
    /// loaded, local 4 is read four times, and the body returns.
    /// </summary>
    static List<CodeInstruction> NativeBody(float scale) => new List<CodeInstruction>
    {
        new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldc_R4, scale), new CodeInstruction(OpCodes.Mul),
        new CodeInstruction(OpCodes.Stloc_S, (byte)4), new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Ldloc_S, (byte)4), new CodeInstruction(OpCodes.Ldloc_S, (byte)4),
        new CodeInstruction(OpCodes.Ldloc_S, (byte)4), new CodeInstruction(OpCodes.Ldloc_S, (byte)4), new CodeInstruction(OpCodes.Ret)
    };

    [Fact]
    public void RewriteRoutesTheStoredDamageThroughTheHelper()
    {
        var helper = typeof(DamageTranspilerContractTests).GetMethod(nameof(Helper), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        var code = DamageTranspilerContract.Rewrite(NativeBody(0.005f), helper).ToList();
        // 14 = 10 + 4. The four new instructions come straight after the store: load argument 0,
        // load local 4, call the helper, store local 4. The helper's result therefore replaces the
        // damage before any of the original reads.
        Assert.Equal(14, code.Count);
        Assert.Equal(new[] { OpCodes.Stloc_S, OpCodes.Ldarg_0, OpCodes.Ldloc_S, OpCodes.Call, OpCodes.Stloc_S, OpCodes.Ldarg_0 }, code.Skip(3).Take(6).Select(i => i.opcode));
        // Index 6 is the inserted call, and its operand must be the given helper method itself.
        Assert.Same(helper, code[6].operand);
    }

    [Fact]
    public void RewriteRefusesAnotherBodyOrHelper()
    {
        var helper = typeof(DamageTranspilerContractTests).GetMethod(nameof(Helper), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        // A scale of 0.01 instead of 0.005 counts as a different body and is refused with the
        // structure message.
        Assert.Equal("Native Schadens-IL-Struktur weicht ab.", Assert.Throws<InvalidOperationException>(() => DamageTranspilerContract.Rewrite(NativeBody(0.01f), helper)).Message);
        // A second store to local 4 makes the damage local ambiguous, which has its own message.
        var twice = NativeBody(0.005f); twice.Insert(4, new CodeInstruction(OpCodes.Stloc_S, (byte)4));
        Assert.Equal("Nativer Schadenswert nicht eindeutig.", Assert.Throws<InvalidOperationException>(() => DamageTranspilerContract.Rewrite(twice, helper)).Message);
        // Removing index 8 drops one of the four reads of local 4, which is also refused.
        var fewerReads = NativeBody(0.005f); fewerReads.RemoveAt(8);
        Assert.Throws<InvalidOperationException>(() => DamageTranspilerContract.Rewrite(fewerReads, helper));
        // Both a helper returning int and a null helper are refused.
        Assert.Throws<InvalidOperationException>(() => DamageTranspilerContract.Rewrite(NativeBody(0.005f), typeof(DamageTranspilerContractTests).GetMethod(nameof(Helper2), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        Assert.Throws<InvalidOperationException>(() => DamageTranspilerContract.Rewrite(NativeBody(0.005f), null));
    }
}

public class ExecuteTests : IDisposable
{
    readonly Plugin plugin;

    /// <summary>A loaded city: the save is current, and the plugin's first Update finds it.</summary>
    public ExecuteTests()
    {
        // The save holds money 500, energy 40 and hour 9, and CityInitialized is set, so the
        // plugin treats the city as loaded.
        SaveGameManager.Current = new GameInstance { Money = 500f, Energy = 40f, Hunger = 50f, Happiness = 60f, Day = 3, Hour = 9, Minute = 15, CityInitialized = true, gameVariables = new GameVariables() };
        plugin = new GameObject("test").AddComponent<Plugin>();
        plugin.Initialize("test-mod");
        // One frame runs the plugin's Update, which the summary above says is when it finds the
        // save.
        StandInPlayerLoop.RunFrame();
    }

    /// <summary>
    /// Clearing the static current save here means the next test's constructor starts without it.
    /// </summary>
    public void Dispose() { StandInPlayerLoop.Shutdown(); SaveGameManager.Current = null; }

    [Fact]
    public void HelloAndReadAnswerTheSnapshotWithNoUnconfirmedCapability()
    {
        // With no method confirmed, hello lists no capabilities and nothing active, but its values
        // still come from the save.
        Reply hello = plugin.Execute(new Request { Type = "hello", Game = "bigambitions", Protocol = 2 });
        Assert.Empty(hello.Capabilities);
        Assert.Empty(hello.Active);
        Assert.Equal(500, hello.Values["money"]);
        Assert.Equal(40, hello.Values["fill-energy"]);
        Assert.Equal(9, plugin.Execute(new Request { Type = "read" }).Values["hour"]);
    }

    [Fact]
    public void AJobIsRefusedWhileItsGameMethodsAreNotConfirmed()
    {
        // The change request is refused before anything is written: a read afterwards still shows
        // money 500 and nothing active.
        Assert.Equal("Funktion ist für diese Spielversion nicht bestätigt.", Assert.Throws<InvalidOperationException>(() => plugin.Execute(new Request { Type = "change", Id = "money", Operation = "Add", Amount = 100 })).Message);
        Reply read = plugin.Execute(new Request { Type = "read" });
        Assert.Equal(500, read.Values["money"]);
        Assert.Empty(read.Active);
    }
}
