/*
 * Tests the Planetbase module's daylight transpiler and PlanetbaseRules, using local types that
 * match only the names and shapes the module checks. A local UnityEngine.Mathf.Clamp01 lets the
 * transpiler find the clamp call by name. Colonist, Bot and the station types give the exact
 * runtime types that the worker checks compare. The transpiler tests build an 18-instruction light
 * body and check two things: only the time indicator's read is redirected, and any change to the
 * expected shape throws before the list is edited. The rule tests drive play mode, top-up,
 * selection, progress, position and count limits with boundary values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GarvaRel.Access;
using GarvaRel.Modules.PlanetbaspellaRel;
using HarmonyLib;
using Xunit;
using R = GarvaRel.Modules.PlanetbaspellaRel.PlanetbaseRules;

namespace UnityEngine { public static class Mathf { public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v; } } // only its name is matched

public class Indicator { public float Value() => 0; }
/// <summary>
/// Veteran derives from Colonist, so the worker checks can show that a subclass does not pass as
/// its base type.
/// </summary>
public class Colonist { } public class Bot { } public class Worker { } public class Driller { } public class Biologist { } public class Veteran : Colonist { }

public class DaylightLightTranspilerTests
{
    public Indicator Time; public Indicator Cloud;
    public static float Interpolate(float v) => v;
    /// <summary>
    /// Projected takes the Indicator whose Value call it replaces. WrongArg takes a float, which
    /// the transpiler refuses.
    /// </summary>
    public static float Projected(Indicator i) => R.DaylightValue;
    public static float WrongArg(float v) => v;
    static FieldInfo F(string n) => typeof(DaylightLightTranspilerTests).GetField(n);
    static MethodInfo M(string n) => typeof(DaylightLightTranspilerTests).GetMethod(n);
    static readonly MethodInfo Value = typeof(Indicator).GetMethod("Value");

    // The light body's shape: 1 - interpolate(time.Value()), then the cloud indicator, clamped.
    static List<CodeInstruction> Body() => new List<CodeInstruction> {
        new(OpCodes.Ldc_R4, 1f), new(OpCodes.Ldarg_0), new(OpCodes.Ldfld, F("Time")), new(OpCodes.Callvirt, Value),
        new(OpCodes.Call, M("Interpolate")), new(OpCodes.Sub), new(OpCodes.Ldarg_0), new(OpCodes.Ldfld, F("Cloud")),
        new(OpCodes.Callvirt, Value), new(OpCodes.Mul), new(OpCodes.Call, typeof(UnityEngine.Mathf).GetMethod("Clamp01")),
        new(OpCodes.Nop), new(OpCodes.Nop), new(OpCodes.Nop), new(OpCodes.Nop), new(OpCodes.Nop), new(OpCodes.Nop), new(OpCodes.Ret) }; // 18

    /// <summary>
    /// ToList forces the whole rewrite, so any refusal is thrown inside the assertion.
    /// </summary>
    static List<CodeInstruction> Rewrite(List<CodeInstruction> body, string projected = "Projected") =>
        DaylightLightTranspiler.Rewrite(body, F("Time"), F("Cloud"), Value, M("Interpolate"), M(projected)).ToList();

    [Fact]
    public void Rewrite_redirects_only_the_time_indicator_to_the_projection()
    {
        var code = Rewrite(Body());
        // The first Value call, on Time at index 3, becomes a static call to Projected. The
        // second, on Cloud at index 8, is unchanged.
        Assert.True(code[3].opcode == OpCodes.Call && code[3].operand == (object)M("Projected"));
        Assert.True(code[8].opcode == OpCodes.Callvirt && code[8].operand == (object)Value);
    }

    [Theory]
    [InlineData(0)] // the body starts from another constant
    [InlineData(1)] // a second read of the time field
    [InlineData(2)] // no Mathf.Clamp01
    [InlineData(3)] // 17 instructions
    [InlineData(4)] // a projection taking the wrong argument
    public void Rewrite_refuses_a_changed_body_without_editing_it(int fault)
    {
        var body = Body();
        // Each fault changes one feature of the shape: the opening constant, a second Time read at
        // index 7, the clamp call, the length, or the projection's parameter type.
        if (fault == 0) body[0].operand = .5f;
        if (fault == 1) body[7].operand = F("Time");
        if (fault == 2) body[10] = new CodeInstruction(OpCodes.Nop);
        if (fault == 3) body.RemoveAt(11);
        Assert.Throws<InvalidOperationException>(() => Rewrite(body, fault == 4 ? "WrongArg" : "Projected"));
        // Each refusal leaves the caller's list with the original callvirt at index 3, so
        // validation happens before any edit.
        Assert.True(body[3].opcode == OpCodes.Callvirt && body[3].operand == (object)Value);
    }
}

public class PlanetbaseRulesTests
{
    const bool T = true, F = false;
    /// <summary>
    /// An offline flag of false gives Online whatever else is passed. Once it is true, 500 against
    /// 500 gives SinglePlayer, while 501 against 500 and 0 against 499 give Unknown.
    /// </summary>
    [Theory, InlineData(F, F, 9999, 0, PlayMode.Online)] // a non-offline interface is Online before anything else
    [InlineData(T, T, 500, 500, PlayMode.SinglePlayer), InlineData(T, T, 501, 500, PlayMode.Unknown), InlineData(T, T, 0, 499, PlayMode.Unknown)]
    [InlineData(T, F, 0, 500, PlayMode.Unknown)] // no saved test game
    public void Mode(bool offline, bool saved, long proof, long owner, PlayMode m) =>
        Assert.Equal(m, R.Mode(T, F, T, saved, offline, T, proof, owner));

    [Theory, InlineData(.4f, 1f, .6f), InlineData(1.00005f, 1f, 0f), InlineData(1.0002f, 1f, -1f), InlineData(-.1f, 1f, -1f), InlineData(.1f, .4f, -1f), InlineData(float.NaN, 1f, -1f)]
    public void Missing_tops_up_to_the_maximum_or_refuses(float current, float max, float missing)
    {
        // Missing is max minus current. A current up to about a ten-thousandth over max gives 0. A
        // larger excess, a negative current, a maximum of 0.4 or NaN is refused, and Confirmed
        // agrees with each outcome.
        if (missing < 0) Assert.Throws<ArgumentException>(() => R.Missing(current, max));
        else Assert.Equal(missing, R.Missing(current, max), 4);
        Assert.Equal(missing >= 0, R.Confirmed(current + (missing < 0 ? 0 : missing), max));
    }

    [Fact]
    public void Session_and_selection_checks()
    {
        object a = new object(), b = new object(), c = new object(), d = new object();
        // Both sets of four objects must match and the ninth must equal the fourth; a null first
        // object fails even when the sets match.
        Assert.True(R.SameDaySession(a, b, c, d, a, b, c, d, d) && !R.SameDaySession(a, b, c, d, a, b, c, d, a) && !R.SameDaySession(null, b, c, d, null, b, c, d, d));
        // As in Grave's rules, the lease holds from 0 through 3000 inclusive, and only while its
        // flag is set.
        Assert.True(R.Lease(T, 0) && R.Lease(T, 3000) && !R.Lease(T, 3001) && !R.Lease(T, -1) && !R.Lease(F, 1));
        Assert.True(R.NewSelection(T, T, T, T, T) && !R.NewSelection(T, T, F, T, T));
        Assert.True(R.SelectedOwnWorkingMine(T, T, T, T, T, T, T, T, T, F, T, T, 1));
        // In this pair, only the tenth flag differs, and it must be false.
        Assert.False(R.SelectedOwnWorkingMine(T, T, T, T, T, T, T, T, T, T, T, T, 1));
        Assert.True(R.SelectedOwnMedicinalPad(T, T, T, T, T, T, T, T, T, T, T, T, T, T, F, T, T, T, T, 5000));
        // The last argument passes at 5000 and fails at 5001.
        Assert.False(R.SelectedOwnMedicinalPad(T, T, T, T, T, T, T, T, T, T, T, T, T, T, F, T, T, T, T, 5001));
        Assert.True(R.SelectedOwnColonist(T, T, T, T, F, F, F, 1) && !R.SelectedOwnColonist(T, T, T, T, F, F, T, 1));
        // The colonist check fails once its seventh flag is set. The bot check needs a last
        // argument above 0, and 5000 passes.
        Assert.True(R.SelectedOwnBot(T, T, T, T, T, F, F, F, 1, 5000) && !R.SelectedOwnBot(T, T, T, T, T, F, F, F, 1, 0));
    }

    [Fact]
    public void Workers_must_be_exact_types_on_their_own_target()
    {
        object mine = new object();
        bool Mine(object w, object s, object target) => R.OwnMineWorker(w, typeof(Colonist), typeof(Bot), s, typeof(Worker), typeof(Driller), mine, target);
        Assert.True(Mine(new Colonist(), new Worker(), mine) && Mine(new Bot(), new Driller(), mine));
        // A Colonist needs a Worker and a Bot a Driller. A Veteran does not count as a Colonist,
        // and a different target fails.
        Assert.False(Mine(new Colonist(), new Driller(), mine) || Mine(new Veteran(), new Worker(), mine) || Mine(new Colonist(), new Worker(), new object()));
        Assert.True(R.OwnMedicinalWorker(new Colonist(), typeof(Colonist), new Biologist(), typeof(Biologist), mine, mine));
        Assert.False(R.OwnMedicinalWorker(new Colonist(), typeof(Colonist), new Worker(), typeof(Biologist), mine, mine));
    }

    [Theory, InlineData(0f, 1f, true), InlineData(.999f, 1f, true), InlineData(1f, 1f, false), InlineData(0f, 2f, false)]
    public void Progress(float current, float max, bool ok)
    {
        // Both progress checks accept current from 0 up to below 1 when the maximum is 1. Reaching
        // 1 fails, and so does a maximum of 2.
        Assert.Equal(ok, R.MineProgress(current, max));
        Assert.Equal(ok, R.MedicinalProgress(current, max));
    }

    [Theory, InlineData(2.99f, 4f, 1.99f, true), InlineData(3f, 4f, 0f, false), InlineData(0f, 4f, 2f, false), InlineData(0f, 0f, 0f, false)]
    public void SafeMedicinalPosition(float distance, float radius, float floor, bool ok) => Assert.Equal(ok, R.SafeMedicinalPosition(distance, radius, floor, 0));

    [Fact]
    public void Counts_and_caps()
    {
        // Medicinal output passes at 256 and fails at 257.
        Assert.True(R.MedicinalOutputReady(256, 1, true) && !R.MedicinalOutputReady(257, 1, true) && !R.MedicinalOutputReady(2, 0, true) && !R.MedicinalOutputReady(2, 3, true));
        Assert.True(R.SmallTestColony(1) && R.SmallTestColony(5000) && !R.SmallTestColony(0) && !R.SmallTestColony(5001));
        // The second argument must stay from 0 to 1000 to pass.
        Assert.True(R.GlobalStatsScope(4000, 1000) && !R.GlobalStatsScope(4000, 1001) && !R.GlobalStatsScope(1, -1));
        // A price of 1000 on 9000 reaches the 10000 limit exactly. A price of 1001 returns false
        // and leaves the total at 9000, and a price of 0 is refused.
        Assert.True(R.TryAddUnitPrice(9000, 1000, out int total)); Assert.Equal(10000, total);
        Assert.False(R.TryAddUnitPrice(9000, 1001, out total)); Assert.Equal(9000, total);
        Assert.False(R.TryAddUnitPrice(5, 0, out total));
    }

    [Fact]
    public void SafeDiagnostic_runs_the_log_and_swallows_its_failure()
    {
        int ran = 0;
        // A throwing log and a null log are both swallowed, so only the first call increments the
        // counter.
        R.SafeDiagnostic(() => ran++); R.SafeDiagnostic(() => throw new InvalidOperationException()); R.SafeDiagnostic(null);
        Assert.Equal(1, ran);
    }
}
