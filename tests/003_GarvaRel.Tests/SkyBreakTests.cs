using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.SkyBreak;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    /// <summary>
    /// The static constructor runs the binding setup once per test run. Bound is empty, and calling
    /// it only forces that constructor to run before a test touches Bindings.
    /// </summary>
    static Game() { Bindings.Initialize(typeof(PersistentData).Assembly); Raw.Initialize(); } // no pinned Specs: types and fields only
    internal static void Bound() { }
}

public class StartTests
{
    [Fact]
    public void StartStopsAtTheEntrypointCheck()
    {
        // Console output is redirected so the start log can be read. The finally restores it and
        // shuts down the player loop even if AddComponent throws.
        var log = new StringWriter(); var console = Console.Out; Console.SetOut(log);
        try { new GameObject("BepInEx_Manager").AddComponent<GarvaRel.SkyBreak.Plugin>(); }
        finally { Console.SetOut(console); StandInPlayerLoop.Shutdown(); }
        // Start is expected to stop at the entrypoint check, leaving Bridge null.
        Assert.Contains("Unsupported architecture or entrypoint", log.ToString());
        Assert.Null(GarvaRel.SkyBreak.Plugin.Bridge);
    }
}

public class ExecuteTests
{
    /// <summary>
    /// Builds a request in which Id and Operation default to empty and Amount defaults to zero.
    /// </summary>
    static Reply Execute(string type, string id = "", string operation = "", double amount = 0) =>
        GarvaRel.SkyBreak.Plugin.Execute(new Request { Type = type, Id = id, Operation = operation, Amount = amount });

    [Fact]
    public void HelloNeedsTheOwnSource() =>
        Assert.Equal("Current own source absent", Assert.Throws<InvalidOperationException>(() => Execute("hello")).Message);

    [Fact]
    public void ChipsAddNeedsTheOwnSource() =>
        Assert.Equal("Own source absent", Assert.Throws<InvalidOperationException>(() => Execute("change", "chips-add", "Add", 5)).Message);

    [Fact]
    public void ModeIsLoadingWithoutAnOpenSave() =>
        Assert.Equal(PlayMode.Loading, (PlayMode)typeof(GarvaRel.SkyBreak.Plugin).GetMethod("Mode", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null));

    [Fact]
    public void GameStoresPassUnchangedOutsideAnAdmittedAction()
    {
        // Calls a private static NativeHooks method by reflection with one argument. Outside an
        // admitted action, each hook returns its value unchanged.
        object Hook(string name, object value) => typeof(NativeHooks).GetMethod(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new[] { value });
        Assert.Equal(7, Hook("Chips", 7)); Assert.Equal(2.5f, Hook("Heal", 2.5f)); Assert.Equal(1f, Hook("Endurance", 1f));
    }

    [Fact]
    public void GameMethodsAreBoundOnlyThroughPinnedSpecs()
    {
        Game.Bound();
        // A nested type resolves by its name with a plus sign. Call 3034 is refused because the
        // binding setup loaded no pinned specs.
        Assert.Equal(typeof(ItemProperty.Name), Bindings.Type("ItemProperty+Name"));
        Assert.Equal("Unbound method 3034", Assert.Throws<InvalidOperationException>(() => Bindings.Call(3034, new PlayerSkills(), 5)).Message);
    }
}

// SourceGraph over the stand-in game, driven as the hooks would: scopes entered and left by rid on this thread.
public class SourceGraphTests : IDisposable
{
    /// <summary>
    /// frames keeps each scope passed to Frame. changes and busy count the Changed and BusyChanged
    /// callbacks.
    /// </summary>
    readonly List<SourceGraph.Scope> frames = new List<SourceGraph.Scope>();
    int changes, busy;
    readonly GameController game;

    public SourceGraphTests()
    {
        Game.Bound();
        // Retiring before hooking the callbacks stops a wave left by an earlier test from leaking
        // in.
        SourceGraph.Retire();
        SourceGraph.Frame = s => frames.Add(s); SourceGraph.Changed = () => changes++; SourceGraph.BusyChanged = () => busy++;
        PersistentData.script = new GameObject("persistent").AddComponent<PersistentData>();
        game = GameController.script = new GameObject("game").AddComponent<GameController>();
        SaveSystem.currentFolder = "slot1";
        // Rid 3255 with PersistentData.script as its owner marks the host.
        // BirthOffTheHostMakesNoWave shows that any other owner drops the host.
        Run(3255, PersistentData.script); // the host thread
    }

    public void Dispose() { SourceGraph.Frame = null; SourceGraph.Changed = null; SourceGraph.BusyChanged = null; SourceGraph.Retire(); StandInPlayerLoop.Shutdown(); }

    /// <summary>
    /// One full hooked call: enter with an owner, raise an optional marker, and leave with an
    /// optional error, all on this thread.
    /// </summary>
    static void Run(int rid, object owner = null, Exception error = null, int mark = 0)
    {
        var s = SourceGraph.Enter(rid, owner, null);
        if (mark != 0) SourceGraph.Mark(mark);
        SourceGraph.Leave(s, error);
    }

    /// <summary>A new game up to its first frame: request, new save, scenes 2 and 3, intro, game awake/start/record, player and RPG start.</summary>
    SourceGraph.Wave NewGame(bool intro = true)
    {
        // The wave is read right after 2760, the request that starts it.
        Run(2760); var w = SourceGraph.Active;
        Run(2383);
        // toLoad is set before each 2117 run, so the scope sees scene 2 and then scene 3.
        LoadingSceneManager.toLoad = 2; Run(2117); LoadingSceneManager.toLoad = 3; Run(2117);
        if (intro) Run(2113, mark: 2114);
        Run(2167, game); Run(2168, game); Run(2200, game);
        Run(3017, new PlayerSaveData()); Run(3081, new RPGstate());
        return w;
    }

    [Fact]
    public void NewGameGoesLiveOnItsFirstStateFrame()
    {
        var w = NewGame();
        // A 2169 scope that raises marker 2169 is the state frame. It makes the wave live and
        // reports one frame.
        Run(2169, game, mark: 2169);
        Assert.True(w.Live); Assert.Single(frames);
        // The second argument to Pure asks about mutations: FailedScopeBlocksMutationsButNotReads
        // shows it going false while reads stay pure.
        Assert.True(SourceGraph.Pure(w, false)); Assert.True(SourceGraph.Pure(w, true));
    }

    [Fact]
    public void FrameWithoutTheIntroLeavesTheWaveNotLive()
    {
        var w = NewGame(intro: false);
        Run(2169, game, mark: 2169);
        // Without the intro and its 2114 marker, the frame does not make the wave live.
        Assert.False(w.Live); Assert.Empty(frames); Assert.False(SourceGraph.Pure(w, false));
    }

    [Fact]
    public void FrameWithoutState6IsNoFrame()
    {
        var w = NewGame();
        // Without marker 2169 the scope is not a frame.
        Run(2169, game);
        Assert.False(w.Live); Assert.Empty(frames);
    }

    [Fact]
    public void BirthOffTheHostMakesNoWave()
    {
        Run(3255, new GameObject("other").AddComponent<PersistentData>()); // not the static script: the host is dropped
        Run(2760);
        Assert.Null(SourceGraph.Active);
    }

    [Fact]
    public void FailedScopeBlocksMutationsButNotReads()
    {
        var w = NewGame(); Run(2169, game, mark: 2169);
        // The error left in a 2200 scope sets Failure, which blocks mutations but still allows
        // reads.
        Run(2200, game, new InvalidOperationException("game fault"));
        Assert.NotEqual(0, w.Failure);
        Assert.True(SourceGraph.Pure(w, false)); Assert.False(SourceGraph.Pure(w, true));
    }

    [Fact]
    public void MutationsWaitForTheNextFrameAfterACompletion()
    {
        var w = NewGame(); Run(2169, game, mark: 2169);
        // A completed 2168 holds back mutations until the next state frame, which brings the frame
        // count to two.
        Run(2168, game);
        Assert.False(SourceGraph.Pure(w, true));
        Run(2169, game, mark: 2169);
        Assert.True(SourceGraph.Pure(w, true)); Assert.Equal(2, frames.Count);
    }

    [Fact]
    public void SaveWithoutAWorkerIsBusyThenFailsTheWave()
    {
        var w = NewGame(); Run(2169, game, mark: 2169);
        // The 2376 scope is left open. Busy holds while it is open, and BusyChanged fires on the
        // change in and on the change out.
        var save = SourceGraph.Enter(2376, null, null);
        Assert.True(SourceGraph.Busy); Assert.False(SourceGraph.Pure(w, true));
        SourceGraph.Leave(save, null);
        // With no worker involved, leaving the save scope records a failure on the wave.
        Assert.False(SourceGraph.Busy); Assert.NotEqual(0, w.Failure); Assert.True(busy >= 2);
    }

    [Fact]
    public void AnotherSaveFolderMakesTheWaveImpure()
    {
        var w = NewGame(); Run(2169, game, mark: 2169);
        // Changing the save folder after the wave went live makes even reads impure.
        SaveSystem.currentFolder = "slot2";
        Assert.False(SourceGraph.Pure(w, false));
    }

    /// <summary>
    /// NoInlining keeps Frame a real call, so the Harmony-patched body actually runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Frame() { }

    [Fact]
    public void ATranspiledMarkRowRaisesItsMarker()
    {
        var m = typeof(SourceGraphTests).GetMethod(nameof(Frame), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        var offsets = new int[HarmonyLib.PatchProcessor.GetOriginalInstructions(m).Count]; for (int i = 0; i < offsets.Length; i++) offsets[i] = i; // one-byte instructions
        Bindings.Methods[m] = new Spec(2169, null, offsets, 0, 2169); // the row: marker 2169 at offset 0
        var harmony = new HarmonyLib.Harmony("test.marks");
        try
        {
            // The transpiler inserts marker 2169 at offset 0 of Frame, so calling Frame inside a
            // 2169 scope sets State6 the same way Mark does in Run.
            harmony.Patch(m, transpiler: new HarmonyLib.HarmonyMethod(typeof(NativeHooks), "Transpiler"));
            var w = NewGame(); var s = SourceGraph.Enter(2169, game, null); Frame(); SourceGraph.Leave(s, null);
            Assert.True(s.State6); Assert.True(w.Live); Assert.Single(frames);
        }
        finally { harmony.UnpatchAll("test.marks"); Bindings.Methods.Remove(m); }
    }

    [Fact]
    public void RetiringCallEndsTheWave()
    {
        var w = NewGame(); Run(2169, game, mark: 2169); int before = changes;
        // Rid 2277 retires the wave: Active is cleared, the wave is dead, and Changed fires.
        Run(2277);
        Assert.Null(SourceGraph.Active); Assert.True(w.Dead); Assert.True(changes > before);
        Assert.False(SourceGraph.Pure(w, false));
    }
}
