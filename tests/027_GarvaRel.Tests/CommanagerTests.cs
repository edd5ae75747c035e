/*
 * Xunit tests for the Commanager plugin. Fixture replays the hook sequences of a game load and a
 * save through Lifecycle.Enter, Mark, Register, Leave and Pump, using hook and marker ids. The
 * tests then check the resulting wave, view, play mode and write gate. Enter returns a token that
 * must go back to Leave in nesting order. Leaving out of order, registering a coroutine the
 * entered instance did not make, or an unexpected hook mid-wave marks the current wave Poison.
 * Lifecycle, Plugin.View and Projects are static, so GameThread clears them and parallelization is
 * off. Further tests cover Execute dispatch, BackgroundLease and Bootstrap.Verify.
 */
using System;
using System.Collections;
using System.IO;
using GarvaRel.Access;
using GarvaRel.Commanager;
using GarvaRel.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The menu, save manager and coroutines a wave passes through, with the fields Lifecycle reads.</summary>
class Menu { internal IEnumerator Load() { yield return this; } }
/// <summary>
/// Carries the fields Lifecycle reads. Save yields twice, so a save coroutine has two steps.
/// </summary>
class SaveManager { public object saveData; public string filepath = "save.dat", savepath = "index.dat"; internal IEnumerator Save() { yield return null; yield return null; } }

static class Fixture
{
    /// <summary>The start runs on this thread (and stops at Bootstrap.Verify: no prepared BepInEx.cfg), making it the game thread.</summary>
    internal static void GameThread()
    {
        // Console output is muted during the start and restored in finally, even if the start
        // throws.
        var console = Console.Out; Console.SetOut(TextWriter.Null);
        try { new GameObject("start").AddComponent<Plugin>(); } finally { Console.SetOut(console); }
        // The start leaves wave and view state behind, which would leak into the next test, so it
        // is cleared here.
        Lifecycle.Current = null; Lifecycle.Head = null; Lifecycle.Saving = null; Plugin.View = null; Projects.Clear();
    }

    /// <summary>A saved game loaded through 717/718: the menu coroutine offers the scene, GameManager.Awake loads fresh data.</summary>
    internal static (GameManager, ResearchManager) Load(bool fresh = true)
    {
        GameThread();
        var menu = new Menu(); var save = new SaveManager { saveData = new object() };
        // The manager is given a save manager with saveData; swapping in one without it later
        // returns the mode to Loading.
        var manager = new GameObject("game").AddComponent<GameManager>(); manager.UseSaveManager(save);
        var research = new GameObject("research").AddComponent<ResearchManager>();
        // The outer hook 717 and the factory 718 are entered on the same menu. The coroutine is
        // registered to the factory token and returned through it before the outer scope closes,
        // keeping the nesting order.
        var outer = Lifecycle.Enter(717, menu, new object[0]);
        var factory = Lifecycle.Enter(718, menu, new object[0]); var co = menu.Load();
        Lifecycle.Register(factory, co); Lifecycle.Leave(factory, co, null);
        Lifecycle.Leave(outer, null, null);
        co.MoveNext();
        // Scene("Game") is reported inside the coroutine's step 1154, before the manager's Awake;
        // an Awake before the scene poisons the wave instead.
        var step = Lifecycle.Enter(1154, co, new object[0]); Lifecycle.Scene("Game"); Lifecycle.Leave(step, false, null);
        var awake = Lifecycle.Enter(579, manager, new object[0]);
        var load = Lifecycle.Enter(622, save, new object[0]);
        // Markers 57 and 62 land inside 625, and 2424 inside 622; without 2424 the wave never
        // becomes ready.
        var data = Lifecycle.Enter(625, save, new object[0]); Lifecycle.Mark(625, 57); Lifecycle.Mark(625, 62); Lifecycle.Leave(data, null, null);
        if (fresh) Lifecycle.Mark(622, 2424);
        Lifecycle.Leave(load, null, null); Lifecycle.Leave(awake, null, null);
        // Entering 599 on the ResearchManager supplies the view's research object, and Pump then
        // publishes the ready wave to Plugin.View.
        var r = Lifecycle.Enter(599, research, new object[0]); Lifecycle.Leave(r, null, null);
        Lifecycle.Pump();
        return (manager, research);
    }

    /// <summary>
    /// A save through its hooks: 628 starts the save coroutine, whose first step (1128) claims the save,
    /// snapshots, writes the file and starts the index coroutine; the index's second step (1116) writes
    /// the index and ends normally, as does the save's second step. A failure marker fails the save.
    /// </summary>
    internal static void Save(bool fail = false)
    {
        // Reads the save manager from the current wave, so a load must come first.
        var save = (SaveManager)Lifecycle.Current.Save;
        var co = Start(save);
        var first = Lifecycle.Enter(1128, co, new object[0]);
        if (fail) Lifecycle.Mark(1128, 3346);
        // Marker 3365 precedes the save file write. The index step runs once before the first save
        // step is left with true, because the save coroutine has a step remaining.
        Lifecycle.Mark(1128, 3365); Write(save.filepath);
        var index = Start(save); Step(1116, index, null);
        co.MoveNext(); Lifecycle.Leave(first, true, null);
        // The index's second step marks 180 and writes the index path; the save's second step
        // marks 3518 and ends.
        Step(1116, index, () => { Lifecycle.Mark(1116, 180); Write(save.savepath); });
        Step(1128, co, () => Lifecycle.Mark(1128, 3518));
    }

    static IEnumerator Start(SaveManager save)
    {
        // Enters hook 628 on the save manager and registers the new Save coroutine under that
        // token before leaving it, as Lifecycle expects of a factory.
        var factory = Lifecycle.Enter(628, save, new object[0]); var co = save.Save();
        Lifecycle.Register(factory, co); Lifecycle.Leave(factory, co, null);
        return co;
    }

    static void Step(int id, IEnumerator co, Action body)
    {
        // Leave gets MoveNext's result, so a coroutine's last step is left with false, meaning it
        // finished.
        var s = Lifecycle.Enter(id, co, new object[0]); body?.Invoke(); Lifecycle.Leave(s, co.MoveNext(), null);
    }

    static void Write(string path)
    {
        // Hook 768 is entered with no instance and the path and contents as arguments; Writer
        // receives the same array before the scope closes.
        var args = new object[] { path, "data" }; var writer = Lifecycle.Enter(768, null, args);
        Lifecycle.Writer(writer, args, true); Lifecycle.Leave(writer, null, null);
    }

    internal static Request Action(string id) => new Request { Type = "action", Id = id };
}

public class LifecycleTests
{
    [Fact]
    public void ALoadedWaveBecomesTheReadyView()
    {
        var (manager, research) = Fixture.Load();
        // Writes is open, the wave is ready, and the view holds the exact manager and research
        // objects the fixture made.
        Assert.True(Lifecycle.Writes && Lifecycle.Current.Ready);
        Assert.Same(manager, Plugin.View.Manager); Assert.Same(research, Plugin.View.Research);
        Assert.Equal(PlayMode.SinglePlayer, Plugin.Mode());
        // A save manager without saveData puts the mode back to Loading.
        manager.UseSaveManager(new SaveManager());
        Assert.Equal(PlayMode.Loading, Plugin.Mode());
    }

    [Fact]
    public void ALoadWithoutItsMarkerStaysLoading()
    {
        Fixture.Load(fresh: false);
        // Without marker 2424 no view is published and the mode stays Loading.
        Assert.Null(Plugin.View);
        Assert.Equal(PlayMode.Loading, Plugin.Mode());
    }

    [Fact]
    public void AManagerAwakeBeforeTheSceneRetiresTheWave()
    {
        Fixture.GameThread();
        var outer = Lifecycle.Enter(717, new Menu(), new object[0]);
        // Awake (579) before any scene was offered returns no token and poisons the wave, while
        // the outer scope stays head.
        Assert.Null(Lifecycle.Enter(579, new GameObject("g").AddComponent<GameManager>(), new object[0]));
        Assert.True(Lifecycle.Current.Poison);
        Assert.Same(outer, Lifecycle.Head);
        Assert.Equal(PlayMode.Unknown, Plugin.Mode());
    }

    [Fact]
    public void LeavingOutOfOrderRetiresTheWave()
    {
        Fixture.GameThread();
        var outer = Lifecycle.Enter(717, new Menu(), new object[0]); Lifecycle.Enter(704, null, new object[0]);
        Assert.True(Lifecycle.Current.Poison); // 704, the main menu, retires a wave under way
        Fixture.GameThread();
        // Entering 599 with no instance and then leaving the outer scope leaves the wave poisoned.
        outer = Lifecycle.Enter(717, new Menu(), new object[0]); Lifecycle.Enter(599, null, new object[0]);
        Lifecycle.Leave(outer, null, null);
        Assert.True(Lifecycle.Current.Poison);
    }

    [Fact]
    public void ARegisteredCoroutineMustBeTheEnteredInstancesOwnAndFresh()
    {
        Fixture.GameThread();
        var menu = new Menu(); Lifecycle.Enter(717, menu, new object[0]);
        // The coroutine comes from a different Menu than the one entered under 718, so Register
        // poisons the wave.
        var factory = Lifecycle.Enter(718, menu, new object[0]); var co = new Menu().Load();
        Lifecycle.Register(factory, co);
        Assert.True(Lifecycle.Current.Poison);
    }

    [Fact]
    public void ASaveClaimBlocksWritesAndCancelsQueuedActions()
    {
        Fixture.Load();
        // Version counts cancellations of queued work.
        long version = Lifecycle.Version;
        Fixture.Save();
        Assert.False(Lifecycle.Writes);
        // While the save claim is held, actions fail with SaveBusyException; Pump clears the claim
        // and reopens writes.
        Assert.IsType<SaveBusyException>(Assert.ThrowsAny<Exception>(() => Plugin.Execute(Fixture.Action("cash-add-1000"))));
        Lifecycle.Pump();
        Assert.True(Lifecycle.Writes);
        Assert.Equal(version + 2, Lifecycle.Version); // the claim and its clearing each cancel what was queued
    }

    [Fact]
    public void AFailedSaveKeepsWritesBlocked()
    {
        Fixture.Load();
        Fixture.Save(fail: true);
        // With the failure marker the claim survives Pump and is flagged Failed, so writes stay
        // closed.
        var claim = Lifecycle.Saving;
        Lifecycle.Pump();
        Assert.True(claim.Failed);
        Assert.Same(claim, Lifecycle.Saving);
    }
}

public class ExecuteTests
{
    [Fact]
    public void HelloAndReadOfferNoAction()
    {
        // With no loaded world, neither hello nor read offers an action.
        Assert.Empty(Plugin.Execute(new Request { Type = "hello" }).Capabilities);
        Assert.Empty(Plugin.Execute(new Request { Type = "read" }).Capabilities);
    }

    [Fact]
    public void UnknownRequestsAreRefused()
    {
        Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = "toggle" }));
        // Only listed action ids are accepted; cash-add-999 is refused like an unknown type.
        Assert.Throws<ArgumentException>(() => Plugin.Execute(Fixture.Action("cash-add-999")));
    }

    [Fact]
    public void CashActionNeedsAReadyWorld()
    {
        Fixture.GameThread();
        // With the view cleared by GameThread, a cash action fails with the no-world message.
        Assert.Equal("No ready Commanager world.", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(Fixture.Action("cash-add-1000"))).Message);
    }

    [Fact]
    public void RestockActionNeedsAnAdmittedTicket()
    {
        Fixture.Load();
        // A loaded world is not enough for restock: without an admitted ticket it is refused with
        // a message mentioning cancellation.
        Assert.Contains("cancelled", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(Fixture.Action("restock-instant"))).Message);
    }

    [Fact]
    public void ResearchActionIsRefusedOffTheGameThread()
    {
        Fixture.Load();
        Exception error = null;
        // Execute from another thread sees no ready world even with a loaded wave.
        var t = new System.Threading.Thread(() => error = Record.Exception(() => Plugin.Execute(Fixture.Action("research-instant"))));
        t.Start(); t.Join();
        Assert.Equal("No ready Commanager world.", error.Message);
    }
}

public class BackgroundLeaseTests
{
    static bool setting;
    /// <summary>
    /// Builds a lease over a fresh gate with the given checks, the static setting as getter and
    /// setter, a Func returning 0, and the value 4.
    /// </summary>
    static BackgroundLease Lease(Func<bool> onThread, Func<bool> runtime) =>
        new BackgroundLease(new object(), onThread, runtime, () => setting, v => setting = v, () => 0L, 4L);

    [Fact]
    public void NothingHeldIsNeitherConfirmedNorRevoked()
    {
        using var bridge = new EngineBridge("commanager", Plugin.Execute, Plugin.Stop, () => PlayMode.SinglePlayer, null, true);
        var lease = Lease(() => true, () => true);
        // Revoking and rejecting a hello on a lease that holds nothing leave it unconfirmed, not
        // pending and with no failure.
        lease.Revoke(bridge); lease.RejectHello(null);
        Assert.False(lease.IsHelloConfirmed(null) || lease.Pending);
        Assert.Null(lease.Failure);
    }
}

public class BootstrapTests
{
    /// <summary>
    /// The entry point section Verify accepts; the lower-case MainMenu case below shows values are
    /// compared case-sensitively.
    /// </summary>
    const string Good = "[Preloader.Entrypoint]\nAssembly = Assembly-CSharp.dll\nType = MainMenu\nMethod = Awake\n";

    static string Root(string cfg)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Root(null) makes a directory with no BepInEx.cfg at all.
        if (cfg != null) { Directory.CreateDirectory(Path.Combine(root, "BepInEx/config")); File.WriteAllText(Path.Combine(root, "BepInEx/config/BepInEx.cfg"), cfg); }
        return root;
    }

    [Fact]
    public void AcceptsThePreparedEntrypoint() => Bootstrap.Verify(Root("# c\n[Other]\nType = X\n" + Good + "Other = 1\nOther = 2\n"));

    [Fact]
    public void RefusesAnyOtherEntrypoint()
    {
        // Each case fails with its own message. The cases are a missing file, a lower-case type,
        // and keys with no section header (Substring(22) drops the header line). The last two are
        // a repeated key in the section and a key with no value.
        Assert.Contains("requires", Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(Root(null))).Message);
        Assert.Contains("mismatch", Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(Root(Good.Replace("MainMenu", "mainmenu")))).Message);
        Assert.Contains("mismatch", Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(Root("[Other]\n" + Good.Substring(22)))).Message);
        Assert.Contains("Duplicate", Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(Root(Good + "Type = MainMenu\n"))).Message);
        Assert.Contains("Malformed", Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(Root(Good + "Type\n"))).Message);
    }

    [Fact]
    public void RefusesWhenDoorstopIsDisabled()
    {
        // DOORSTOP_DISABLE makes Verify refuse even a good file; finally unsets it because
        // environment variables are process-wide.
        Environment.SetEnvironmentVariable("DOORSTOP_DISABLE", "1");
        try { Assert.Contains("Doorstop", Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(Root(Good))).Message); }
        finally { Environment.SetEnvironmentVariable("DOORSTOP_DISABLE", null); }
    }
}
