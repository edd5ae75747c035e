/*
 * Tests the Valheim rule helpers, plus private members of Plugin called through reflection.
 * HealthRules decides how much health is missing and whether a readback reached the maximum.
 * ValheimRules decides the play mode from session flags and counts, the three-second lease,
 * half-step factors, fill or lower targets, and the weight features. The Plugin tests check the
 * hello reply and the refusal of unconfirmed or non-single-player actions. They also check that
 * the movement filters leave an unconfirmed player as it is, and that the restore methods write
 * back the values held in a state object.
 */
using System;
using System.Reflection;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Modules.Valheim;
using UnityEngine;
using Xunit;
using static GarvaRel.Access.PlayMode;
using static GarvaRel.Modules.Valheim.ValheimRules;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HealthRulesTests
{
    /// <summary>
    /// 100 - 80 = 20; 100.005 is slightly above the maximum and still counts as 0 missing, while
    /// 100.02 is refused.
    /// </summary>
    [Theory] [InlineData(80f, 100f, 20f)] [InlineData(100.005f, 100f, 0f)]
    public void Missing_IsWhatLacksToTheMaximum(float current, float maximum, float want) => Assert.Equal(want, HealthRules.Missing(current, maximum));

    /// <summary>
    /// Refused: current 0, maximum 0, maximum 100001, current above the maximum by 0.02, and NaN.
    /// </summary>
    [Theory] [InlineData(0f, 100f)] [InlineData(50f, 0f)] [InlineData(50f, 100001f)] [InlineData(100.02f, 100f)] [InlineData(float.NaN, 100f)]
    public void Missing_RefusesUnreadyHealth(float current, float maximum) => Assert.Throws<ArgumentException>(() => HealthRules.Missing(current, maximum));

    /// <summary>
    /// The readback passes only if the value reached the maximum and did not fall below the value
    /// before: 99 fails, and 70 fails despite equalling a maximum of 70 because it is below 80.
    /// </summary>
    [Theory] [InlineData(80f, 100f, 100f, true)] [InlineData(80f, 99f, 100f, false)] [InlineData(80f, 70f, 70f, false)] [InlineData(80f, float.NaN, 100f, false)]
    public void Readback_OnlyFullAndNotLower(float before, float after, float maximum, bool want) => Assert.Equal(want, HealthRules.Readback(before, after, maximum));
}

public class ValheimRulesTests
{
    // flip: index of the one flag (schema, foreign, sessionReady, singlePlayer, server, openServer, identity) turned bad.
    [Theory]
    [InlineData(-1, 0, 1, SinglePlayer)] [InlineData(0, 0, 1, Unknown)] [InlineData(1, 0, 1, Unknown)] [InlineData(-1, -1, 1, Unknown)] [InlineData(-1, 0, -1, Unknown)]
    [InlineData(3, 0, 1, Online)] [InlineData(4, 0, 1, Online)] [InlineData(5, 0, 1, Online)] [InlineData(-1, 1, 1, Online)] [InlineData(-1, 0, 2, Online)]
    [InlineData(2, 0, 1, Loading)] [InlineData(6, 0, 1, Loading)] [InlineData(-1, 0, 0, Loading)]
    public void Mode_SinglePlayerOnlyAloneWithIdentity(int flip, int peers, int players, PlayMode want)
    {
        // The baseline sets every flag true except index 1 and index 5; the XOR with i == flip
        // inverts just that one flag, and -1 inverts none. For example, flip 3 makes singlePlayer
        // false, and the data expects Online.
        var f = new bool[7]; for (int i = 0; i < 7; i++) f[i] = (i != 1 && i != 5) ^ (i == flip);
        Assert.Equal(want, Mode(f[0], f[1], f[2], f[3], f[4], f[5], peers, players, f[6]));
    }

    /// <summary>
    /// Same window as the other lease: ages 0 to 3000 inclusive, with an inactive lease always
    /// false.
    /// </summary>
    [Theory] [InlineData(true, 0, true)] [InlineData(true, 3000, true)] [InlineData(true, 3001, false)] [InlineData(true, -1, false)] [InlineData(false, 0, false)]
    public void Lease_LastsThreeSeconds(bool active, long age, bool want) => Assert.Equal(want, Lease(active, age));

    [Fact]
    public void Factors_SetInHalfStepsAndScale()
    {
        // 5 × 1.5 = 7.5. Refused factors are Add, 0.4, 5.5, the off-step 1.25 and NaN.
        Assert.Equal(1.5f, Factor("Set", 1.5)); Assert.Equal(7.5f, Scale(5f, 1.5f));
        foreach (var (op, amount) in new[] { ("Add", 1.0), ("Set", 0.4), ("Set", 5.5), ("Set", 1.25), ("Set", double.NaN) })
            Assert.Throws<ArgumentException>(() => Factor(op, amount));
        // A negative value throws InvalidOperationException, while the out-of-range factor 7
        // throws ArgumentException.
        Assert.Throws<InvalidOperationException>(() => Scale(-1f, 1f));
        Assert.Throws<ArgumentException>(() => Scale(5f, 7f));
    }

    /// <summary>
    /// Against a limit of 100: without low, 50 fills to 100; with low, 50 drops to 10, and 5 is
    /// already below 10 so it stays 5.
    /// </summary>
    [Theory] [InlineData(50f, false, 100f)] [InlineData(50f, true, 10f)] [InlineData(5f, true, 5f)]
    public void Target_FillsOrOnlyLowers(float current, bool low, float want) => Assert.Equal(want, Target(current, 100f, low));

    /// <summary>
    /// A current above the limit by 0.02, a negative current, a limit of 0, or NaN is refused.
    /// </summary>
    [Theory] [InlineData(100.02f, 100f)] [InlineData(-1f, 100f)] [InlineData(50f, 0f)] [InlineData(float.NaN, 100f)]
    public void Target_RefusesUnreadyValues(float current, float limit) => Assert.Throws<ArgumentException>(() => Target(current, limit, false));

    [Fact]
    public void Weight_OneFeatureProjectsTheOwnInventory()
    {
        // Exactly one weight feature may be selected; both together throw.
        Assert.Equal("zero-weight", SelectedWeightFeature(true, false)); Assert.Equal("low-weight", SelectedWeightFeature(false, true));
        Assert.Throws<InvalidOperationException>(() => SelectedWeightFeature(true, true));
        // 250 becomes 0 or 25; a negative or NaN weight throws.
        Assert.Equal(0f, ZeroWeight(250f)); Assert.Equal(25f, LowWeight(250f));
        Assert.Throws<InvalidOperationException>(() => LowWeight(-1f)); Assert.Throws<InvalidOperationException>(() => ZeroWeight(float.NaN));
        var own = new Inventory();
        // Ownership is checked against the given inventory instance, so a second new Inventory
        // does not count as own.
        Assert.True(IsOwnInventory(own, own)); Assert.False(IsOwnInventory(new Inventory(), own));
        Assert.True(IsWeightFeature("low-weight") && IsRefillResource("eitr") && !IsRefillResource("zero-weight"));
    }

    /// <summary>
    /// Only the assembly "BepInEx.Preloader" is accepted for this type name.
    /// </summary>
    [Theory] [InlineData("BepInEx.Preloader", true)] [InlineData("Other", false)]
    public void KnownLoaderPatch_OnlyThePreloaderFixes(string assembly, bool want) => Assert.Equal(want, KnownLoaderPatch(assembly, "BepInEx.Preloader.RuntimeFixes.UnityPatches"));
}

public class PluginTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    readonly Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public void Dispose() => StandInPlayerLoop.Shutdown();

    /// <summary>
    /// DoNotWrapExceptions makes Invoke rethrow the target's own exception, so Assert.Throws sees
    /// it directly.
    /// </summary>
    static object Call(object target, string name, params object[] args) =>
        typeof(Plugin).GetMethod(name, Any).Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);

    /// <summary>
    /// Creates a nested Plugin type by name and sets its public fields from name and value pairs.
    /// </summary>
    static object State(string type, params (string, object)[] fields)
    {
        object state = Activator.CreateInstance(typeof(Plugin).GetNestedType(type, Any));
        foreach (var (name, value) in fields) state.GetType().GetField(name).SetValue(state, value);
        return state;
    }

    static bool Applied(object state) => (bool)state.GetType().GetField("Applied").GetValue(state);

    [Fact]
    public void Hello_ReportsWithEveryGroupWithheld()
    {
        var reply = (Reply)Call(plugin, "Execute", new Request { Type = "hello" });
        // Hello succeeds with version 0.2.5 and no capabilities. The factor values read 1.0 and
        // valheim-resume 0.
        Assert.Equal((true, "0.2.5", 0), (reply.Ok, reply.Version, reply.Capabilities.Length));
        Assert.Equal((1.0, 1.0, 1.0, 0.0), (reply.Values["walk-speed"], reply.Values["run-speed"], reply.Values["jump-force"], reply.Values["valheim-resume"]));
        // No stamina or health value is reported.
        Assert.False(reply.Values.ContainsKey("stamina") || reply.Values.ContainsKey("health"));
    }

    [Fact]
    public void Execute_RefusesUnconfirmedFeatures() =>
        Assert.Contains("nicht bestätigt", Assert.Throws<InvalidOperationException>(() => Call(plugin, "Execute", new Request { Type = "action", Id = "heal" })).Message);

    [Fact]
    public void Effects_DemandSinglePlayer()
    {
        // With nothing set up in this test, both effects see the Unknown mode and throw
        // OfflineOnlyException. "water" is refused as an argument before that.
        Assert.Equal(Unknown, Assert.Throws<OfflineOnlyException>(() => Call(plugin, "Fill", "stamina", false, null, 0L)).Mode);
        Assert.Equal(Unknown, Assert.Throws<OfflineOnlyException>(() => Call(plugin, "SetContinuous", new Request { Type = "toggle", Id = "eitr", Enabled = true })).Mode);
        Assert.Throws<ArgumentException>(() => Call(plugin, "Fill", "water", false, null, 0L));
    }

    [Fact]
    public void Filters_LeaveUnconfirmedCharactersAndRestoreWhatTheyApplied()
    {
        var who = new GameObject("p").AddComponent<Player>(); who.m_walkSpeed = 2f; who.m_jumpForce = 8f;
        // The second element of each array is the filter's out state, which Invoke writes back
        // into the array.
        object[] walk = { who, null }, jump = { who, null };
        Call(null, "FilterWalking", walk); Call(null, "FilterJump", jump);
        // The player is not confirmed, so neither filter changes the speeds and both states report
        // Applied false.
        Assert.Equal((2f, 8f, false, false), (who.m_walkSpeed, who.m_jumpForce, Applied(walk[1]), Applied(jump[1])));
        var weight = new object[] { who.GetInventory(), 40f };
        // The weight filter leaves 40 unchanged for this inventory.
        Call(null, "FilterWeight", weight); Assert.Equal(40f, weight[1]);
        var error = new Exception();
        // RestoreWalking returns the error it was given unchanged, and RestoreJump returns null
        // when given null. Both write the saved values back: speed 1, walk 3, run 5, jump 9.
        Assert.Same(error, Call(null, "RestoreWalking", who, State("WalkingState", ("Applied", true), ("Speed", 1f), ("Walk", 3f), ("Run", 5f)), error));
        Assert.Null(Call(null, "RestoreJump", who, State("JumpState", ("Applied", true), ("Force", 9f)), null));
        Assert.Equal((1f, 3f, 5f, 9f), (who.m_speed, who.m_walkSpeed, who.m_runSpeed, who.m_jumpForce));
    }
}
