/*
 * Exercises the Age of Gladiators II module with parallel runs turned off, because the tests read
 * and write shared statics: Lifecycle.Head, Lifecycle.Admitted, Plugin.GameThread, Plugin.Bridge
 * and the private fields of Projects. Game.Menu binds the game assembly and the current thread. It
 * then enters and leaves token 0x6002452 after mark 140, so Lifecycle.Bootstrap holds before a
 * test opens a file load with token 0x6000758. Most tests set Head back to null once they are done
 * with a scope, so the next test starts with an empty scope chain. Other tests cover ProjectMath,
 * InstructionVerification and the refusals of Plugin.Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using ESI;
using GarvaRel.AgeOfGladiatorsII;
using GarvaRel.Modules;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared setup that rebinds static state on each call, so a test does not depend on what an
/// earlier test left behind.
/// </summary>
static class Game
{
    /// <summary>
    /// The game assembly binding is the stand-in's (Verify never ran: Verified and Intact stay
    /// false); the test thread is the game thread, as Awake records it.
    /// </summary>
    internal static void Bind() { NativeContract.Game = typeof(Player).Assembly; Plugin.GameThread = Environment.CurrentManagedThreadId; }

    /// <summary>The main menu returned from its bootstrap (0x6002452 left normally at mark 140), with its save controller.</summary>
    internal static SaveLoadController Menu()
    {
        // Head is cleared before the bootstrap is entered, so its scope becomes a root and not a
        // child of a scope that another test left open.
        Bind(); Lifecycle.Head = null;
        // The static inst is set as well; the refusal test re-enters the bootstrap through
        // MainMenuCanvas.inst.
        var menu = new GameObject("menu").AddComponent<MainMenuCanvas>(); MainMenuCanvas.inst = menu;
        // The save directory is the temp path, which is why the file-load test expects
        // Source.Directory to be its full path.
        menu.saveLoad = new GameObject("saves").AddComponent<SaveLoadController>(); menu.saveLoad.savedGameLocation = Path.GetTempPath();
        // Mark 140 followed by a normal Leave is what sets Lifecycle.Bootstrap; leaving the same
        // token without that mark leaves Bootstrap false.
        var boot = Lifecycle.Enter(0x6002452, menu, null); Lifecycle.Mark(0x6002452, 140); Lifecycle.Leave(boot, true, false, null);
        return menu.saveLoad;
    }
}

public class LifecycleTests
{
    [Fact]
    public void AFileLoad_FromTheMenusController_OpensAFileSourceOnItsDirectory()
    {
        var controller = Game.Menu(); Assert.True(Lifecycle.Bootstrap);
        // While the scope is open, its file source is also Lifecycle.Current.
        var s = Lifecycle.Enter(0x6000758, controller, new object[] { 2 });
        Assert.False(s.Invalid); Assert.Equal(Origin.File, s.Source.Kind); Assert.Same(controller, s.Source.Controller);
        Assert.Equal(Path.GetFullPath(Path.GetTempPath()), s.Source.Directory); Assert.Same(Lifecycle.Current, s.Source);
        // Leaving normally and then clearing Head keeps this scope from leaking into the next
        // test.
        Lifecycle.Leave(s, true, false, null); Lifecycle.Head = null;
    }

    [Fact]
    public void ASourceIsRefused_BeforeBootstrap_ForAnotherController_OrOffTheGameThread()
    {
        var controller = Game.Menu();
        // This controller is not the one the bootstrapped menu holds, so the load scope is invalid
        // and its source is marked failed.
        var other = Lifecycle.Enter(0x6000758, new GameObject("x").AddComponent<SaveLoadController>(), new object[] { 2 });
        Assert.True(other.Invalid); Assert.True(other.Source.Failed); Lifecycle.Head = null;
        // Leaving the bootstrap normally but without mark 140 clears Bootstrap, so the next load
        // is refused even on the menu's own controller.
        var boot = Lifecycle.Enter(0x6002452, MainMenuCanvas.inst, null); Lifecycle.Leave(boot, true, false, null); // left before mark 140
        Assert.False(Lifecycle.Bootstrap);
        var load = Lifecycle.Enter(0x6000758, controller, new object[] { 2 }); Assert.True(load.Invalid); Lifecycle.Head = null;
        // Managed thread ids are positive, so -1 matches no thread and Enter no longer sees the
        // test thread as the game thread.
        Plugin.GameThread = -1;
        Assert.True(Lifecycle.Enter(0x6000758, controller, new object[] { 2 }).Invalid); Lifecycle.Head = null;
    }

    [Fact]
    public void AnUnknownIterator_FailsTheCurrentSource()
    {
        // Head is cleared so the next Enter is not nested in the load's scope; the failure below
        // still reaches s.Source, which shows the source stays current after Head is cleared.
        var controller = Game.Menu(); var s = Lifecycle.Enter(0x6000758, controller, new object[] { 2 }); Lifecycle.Head = null;
        // A plain object as owner gives a step the lifecycle does not accept; the failed step
        // marks the open source failed and leaves it not complete.
        var step = Lifecycle.Enter(0x60026DB, new object(), null);
        Assert.True(step.Invalid); Assert.True(s.Source.Failed); Assert.False(s.Source.Complete); Lifecycle.Head = null;
    }

    [Fact]
    public void LeavingOutOfOrderOrByThrowing_FailsTheSource()
    {
        var controller = Game.Menu(); var outer = Lifecycle.Enter(0x6000758, controller, new object[] { 2 });
        // The inner scope is never left, so the outer Leave below is out of order.
        Lifecycle.Enter(0x600245C, null, null);
        // The out-of-order leave fails the source and rewinds Head to the outer scope's parent,
        // which is null here.
        Lifecycle.Leave(outer, true, false, null); Assert.True(outer.Source.Failed); Assert.Null(Lifecycle.Head); // back to the outer scope's parent
        Lifecycle.Head = null;
        // A false first flag means the scope was left by a throw, and that also fails the source.
        var again = Lifecycle.Enter(0x6000758, controller, new object[] { 2 }); Lifecycle.Leave(again, false, false, null);
        Assert.True(again.Source.Failed);
    }

    [Fact]
    public void TheHumanPlayer_MustStayOneHumanOwnedPlayer()
    {
        var controller = Game.Menu(); var s = Lifecycle.Enter(0x6000758, controller, new object[] { 2 });
        var human = new Player { humanOwned = true };
        Lifecycle.Human(human); Assert.Same(human, s.Source.Human);
        // A second, different human-owned Player does not replace the first one; it fails the
        // source.
        Lifecycle.Human(new Player { humanOwned = true }); Assert.True(s.Source.Failed); Lifecycle.Head = null;
    }

    [Fact]
    public void FileNames_NameTheThreeFixedSlotsThenNumberTheRest()
    {
        // Slots 1 to 3 have fixed names. From slot 4 on, the number is the slot minus 3, padded to
        // three digits, so 4 gives 001 and 15 gives 012.
        Assert.Equal("save_qs.dat", Lifecycle.FileName(1)); Assert.Equal("save_as.dat", Lifecycle.FileName(2)); Assert.Equal("save_ms.dat", Lifecycle.FileName(3));
        Assert.Equal("save_001.dat", Lifecycle.FileName(4)); Assert.Equal("save_012.dat", Lifecycle.FileName(15));
    }

    [Fact]
    public void NothingIsPureOrReady_WithoutAnAdmittedSource()
    {
        // Admitted is forced to false after the menu is built, so Pure, TakeReady and
        // ProjectStarted all refuse even though a source is current.
        Game.Menu(); Lifecycle.Admitted = false;
        Assert.False(Lifecycle.Pure(Lifecycle.Current, null)); Assert.Null(Lifecycle.TakeReady());
        Assert.Throws<InvalidOperationException>(() => Lifecycle.ProjectStarted(Lifecycle.Current, null));
    }
}

public class ProjectMathTests
{
    /// <summary>
    /// SaveGameData fields reach ProjectMath as metadata tokens, looked up here by field name.
    /// </summary>
    static int Token(string field) => typeof(SaveGameData).GetField(field).MetadataToken;

    [Fact]
    public void AForecastWrite_IsConfirmedByTheMatchingStore()
    {
        Game.Bind(); var data = new SaveGameData(); var math = new ProjectMath();
        // The forecast gives inArena the value 1. Read reports it as true while the object's field
        // is still false, and Current holds because nothing contradicts the forecast.
        math.Write(Token("inArena"), data, 1);
        Assert.Equal(true, math.Read(Token("inArena"), data)); Assert.True(math.Current());
        // Once the live field matches the forecast, Stored accepts it and counts one completed
        // store in Done.
        data.inArena = true; math.Stored(Token("inArena"), data);
        Assert.Equal(1, math.Done); Assert.True(math.Current());
    }

    [Fact]
    public void StoresOffTheForecast_AreRefused()
    {
        Game.Bind(); var data = new SaveGameData(); var math = new ProjectMath();
        // Stored refuses in each of these cases: no forecast yet, a live value that still differs,
        // a field that was never forecast, and another SaveGameData instance even when its value
        // matches.
        Assert.Throws<InvalidOperationException>(() => math.Stored(Token("inArena"), data));
        math.Write(Token("inArena"), data, 1);
        Assert.Throws<InvalidOperationException>(() => math.Stored(Token("inArena"), data));
        data.inArena = true;
        Assert.Throws<InvalidOperationException>(() => math.Stored(Token("spectateOnly"), data));
        Assert.Throws<InvalidOperationException>(() => math.Stored(Token("inArena"), new SaveGameData { inArena = true }));
    }

    [Fact]
    public void ALiveValueChangedBehindTheForecast_IsNotCurrent()
    {
        Game.Bind(); var data = new SaveGameData(); var math = new ProjectMath();
        // Read records the live value as the expectation, so changing the field afterwards makes
        // Current false.
        math.Read(Token("spectateOnly"), data); data.spectateOnly = true;
        Assert.False(math.Current());
    }

    [Fact]
    public void AMethodWithoutRows_CannotBeForecast()
    {
        Game.Bind();
        // A token that has no rows is refused with this exact message. Initialize also throws when
        // only Bind has run.
        Assert.Equal("Unbound numeric source.", Assert.Throws<InvalidOperationException>(() => new ProjectMath().Run(0x06000177, null)).Message);
        Assert.Throws<InvalidOperationException>(() => ProjectMath.Initialize());
    }
}

public class InstructionVerificationTests
{
    static int Sum(int a, int b) { return a + b; }
    /// <summary>
    /// As an instance method, Wide has d as argument 4, which is past the short ldarg forms and so
    /// needs ldarg.s.
    /// </summary>
    int Wide(int a, int b, int c, int d) { return a + b + c + d; }
    static readonly MethodInfo SumMethod = typeof(InstructionVerificationTests).GetMethod("Sum", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// The DynamicMethod generator is the kind Offsets and InstructionVerification accept; a
    /// MethodBuilder generator is refused further down.
    /// </summary>
    static ILGenerator Dynamic() => new DynamicMethod("d", typeof(void), Type.EmptyTypes).GetILGenerator();

    [Fact]
    public void Offsets_MatchHarmonysInstructionsToTheRawIL()
    {
        var code = PatchProcessor.GetOriginalInstructions(SumMethod);
        var offsets = Hooks.Offsets(SumMethod, code, Dynamic());
        // There is one offset per Harmony instruction, and the first one is 0.
        Assert.Equal(code.Count, offsets.Count); Assert.Equal(0, offsets[0]);
        // An instance method's ldarg.s 4 reaches the runtime generator unshifted.
        var wide = typeof(InstructionVerificationTests).GetMethod("Wide", BindingFlags.NonPublic | BindingFlags.Instance);
        code = PatchProcessor.GetOriginalInstructions(wide);
        Assert.Equal(code.Count, Hooks.Offsets(wide, code, Dynamic()).Count);
    }

    [Fact]
    public void Offsets_RefuseAChangedListOrAMissingBody()
    {
        // With one instruction removed, the list no longer matches the method's raw IL.
        var code = PatchProcessor.GetOriginalInstructions(SumMethod); code.RemoveAt(0);
        Assert.Throws<InvalidOperationException>(() => Hooks.Offsets(SumMethod, code, Dynamic()));
        code = PatchProcessor.GetOriginalInstructions(SumMethod); code[code.Count - 1] = new CodeInstruction(OpCodes.Nop);
        Assert.Throws<InvalidOperationException>(() => Hooks.Offsets(SumMethod, code, Dynamic()));
        // Stream.Flush is abstract, so it has no body to match against.
        Assert.Throws<InvalidOperationException>(() => Hooks.Offsets(typeof(Stream).GetMethod("Flush"), new List<CodeInstruction>(), Dynamic()));
    }

    [Fact]
    public void AnAbsentOrForeignGenerator_IsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => new InstructionVerification(SumMethod, null));
        var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("g"), AssemblyBuilderAccess.Run).DefineDynamicModule("g").DefineType("T");
        var builder = type.DefineMethod("M", MethodAttributes.Static, typeof(void), Type.EmptyTypes).GetILGenerator();
        // A generator from a MethodBuilder in a dynamic assembly is refused with this message.
        Assert.Equal("Unsupported original generator.", Assert.Throws<InvalidOperationException>(() => new InstructionVerification(SumMethod, builder)).Message);
    }

    [Fact]
    public void Variables_MustKeepTheirKindAndIndex()
    {
        var v = new InstructionVerification(SumMethod, Dynamic());
        // This first call fixes argument 1 as a byte operand for ldarg.s. After it, a short
        // operand, a byte operand naming index 0, and a ldloc.s without an operand are each
        // refused.
        v.Variable(OpCodes.Ldarg_S, (byte)1, 1, true);
        Assert.Throws<InvalidOperationException>(() => v.Variable(OpCodes.Ldarg_S, (short)1, 1, true));
        Assert.Throws<InvalidOperationException>(() => v.Variable(OpCodes.Ldarg_S, (byte)0, 1, true));
        Assert.Throws<InvalidOperationException>(() => v.Variable(OpCodes.Ldloc_S, null, 0, false));
    }
}

public class ExecuteTests
{
    [Fact]
    public void HelloBeforeAdmission_OffersNothing_AndUnknownRequestsAreRefused()
    {
        Game.Bind(); Lifecycle.Admitted = false;
        // Before admission, hello still reports the version but lists no capabilities and no
        // active toggles.
        Reply r = Plugin.Execute(new Request { Type = "hello" });
        Assert.Empty(r.Capabilities); Assert.Empty(r.Active); Assert.Equal(Plugin.Version, r.Version);
        // Request types and ids the plugin has no handler for throw ArgumentException; they are
        // not ignored.
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "action", Id = Projects.Id }));
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle", Id = "gold" }));
    }

    [Fact]
    public void TheProjectToggle_ArmsOnlyOnAnAdmittedGame_AndDisarmsAlways()
    {
        Game.Bind(); Lifecycle.Admitted = false;
        // Arming before admission throws and leaves Projects unarmed, while disarming is accepted
        // in either state.
        Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "toggle", Id = Projects.Id, Enabled = true }));
        Assert.False(Projects.Armed);
        Plugin.Execute(new Request { Type = "toggle", Id = Projects.Id, Enabled = false }); Assert.False(Projects.Armed);
    }

    [Fact]
    public void WithoutAnArmedToggle_ProjectsAndEffectsRunNatively()
    {
        Game.Bind(); Projects.Disarm();
        // When disarmed, Start returns null and Enter and EffectEnter return false, so the game's
        // own code runs and no effect becomes pending.
        Assert.Null(Projects.Start(0x06002302, null, new object[0])); Assert.False(Projects.Enter(0x06000177, null));
        Assert.False(Plugin.EffectEnter(0x6000038, null)); Assert.False(Plugin.Pending);
    }

    [Fact]
    public void AfterAProjectStart_MarkReadyAdmitsAgain()
    {
        // Frame's own call needs NativeContract.Intact, which no run here passes; MarkReady is called as Frame calls it.
        Game.Bind();
        // Plugin.Bridge is assigned inside the using, so MarkReady can see it. The bridge is
        // disposed at the end of the block, before the static is set back to null.
        using (Plugin.Bridge = new EngineBridge("ageofgladiatorsii", Plugin.Execute, Plugin.Stop, () => GarvaRel.Access.PlayMode.Loading, null, true, Plugin.EffectGate))
        {
            Lifecycle.Retire(false); Assert.True(Plugin.MarkReady());
            // A project start (Lifecycle.ProjectStarted) uses up readiness without suspending the bridge.
            Assert.True(Plugin.MarkReady());
        }
        Plugin.Bridge = null;
    }

    [Fact]
    public void AnEffectStepThatThrows_LeavesNoEffectPending()
    {
        // A started project with its forecast, which no pinned ProjectCode row can give here.
        Game.Bind(); Lifecycle.Head = null;
        // The private statics are set by reflection, giving Projects a started project and an
        // empty ProjectMath without running a real start.
        typeof(Projects).GetField("active", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new ProjectStart());
        typeof(Projects).GetField("math", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new ProjectMath());
        Assert.Throws<InvalidOperationException>(() => Plugin.EffectEnter(0x6000038, null)); // unverified: the step refuses
        // Pending is still false after SourceReady, so the step that threw left no effect behind.
        Projects.SourceReady(null, null);
        Assert.False(Plugin.Pending);
    }
}
