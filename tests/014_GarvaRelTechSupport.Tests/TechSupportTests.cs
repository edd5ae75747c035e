/*
 * Tests replay startup, the save catalog and loads through Lifecycle.Enter, Mark and Leave, then
 * check when a load or new-game attempt stays valid and when it is refused. Game builds a
 * GameController from the small Save and SaveManager shapes and runs Initialize to its last
 * checkpoint. It records catalog entries during a file read and loads a save so the attempt can be
 * compared with its catalog record. Lifecycle, Plugin and GameController.Instance are static, so
 * parallel runs are turned off.
 */
using System;
using System.IO;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.TechSupport;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game's save data and save manager, as Lifecycle reads them by name.</summary>
sealed class Save { public string sId = "slot"; public bool bEndlessMode, bZenMode; public long lDatetime = 5; public float fMoney = 10.5f; }
sealed class SaveManager { public object dictGameSave = new object(); }

static class Game
{
    /// <summary>
    /// Tokens passed to Lifecycle unchanged; the ints given to Run after a token are Mark offsets
    /// for that same token.
    /// </summary>
    internal const int Initialize = 100665936, CatalogRead = 100666595, FileRead = 100666507, LoadGame = 100665377, LoadData = 100665378, NewGame = 100666308;

    /// <summary>The plugin's start on this thread: it records the game thread, then stops at the identity contract.</summary>
    internal static void OnThisThread() { new GameObject("plugin").AddComponent<Plugin>(); Assert.True(Plugin.OnThread && Plugin.Bridge == null); }

    /// <summary>
    /// The scope comes back still open, so the caller chooses when and in what order to Leave,
    /// which the nesting tests depend on.
    /// </summary>
    internal static Scope Run(int token, object instance, params int[] marks) { Scope s = Lifecycle.Enter(token, instance); foreach (int m in marks) Lifecycle.Mark(token, m); return s; }

    /// <summary>A started game: GameController.Instance whose Initialize finished at its last checkpoint (or not).</summary>
    internal static GameController Started(bool finished = true)
    {
        // Every started game first reruns the plugin start on the test thread, then replaces
        // GameController.Instance.
        OnThisThread();
        var root = GameController.Instance = new GameController { saveManager = new SaveManager(), sPlayer = new Save() };
        // When finished is false, Initialize gets no mark and leaves before reaching 1049.
        Lifecycle.Leave(finished ? Run(Initialize, root, 1049) : Run(Initialize, root), true, null);
        return root;
    }

    /// <summary>A catalog read of the save manager, after a positive file read, that records the given saves.</summary>
    internal static void Catalog(GameController root, params Save[] records)
    {
        // The catalog read stays open while the file read leaves with a non-null result; the Save
        // records deserialized inside it form the catalog, which Mark 154 then closes.
        Scope c = Run(CatalogRead, root.saveManager);
        Lifecycle.Leave(Run(FileRead, null, 32, 84), true, new object());
        foreach (Save r in records) Lifecycle.Deserialized(r);
        Lifecycle.Mark(CatalogRead, 154); Lifecycle.Leave(c, true, null);
    }

    /// <summary>A file load whose LoadData gets the data; the attempt as LoadInput left it.</summary>
    internal static Attempt Load(GameController root, Save data)
    {
        // Source is read right after LoadGame enters, so a is the attempt that call started;
        // LoadInput hands over the data inside LoadData, and the scopes are left inner first.
        Scope g = Run(LoadGame, root); Attempt a = Lifecycle.Source;
        Scope d = Run(LoadData, root); Lifecycle.LoadInput(data);
        Lifecycle.Leave(d, true, null); Lifecycle.Leave(g, true, null);
        return a;
    }
}

public class AttemptTests
{
    [Fact]
    public void ALoadMatchingItsCatalogRecordStaysValid()
    {
        var root = Game.Started(); Game.Catalog(root, new Save());
        Attempt a = Game.Load(root, new Save());
        // The catalog record and the loaded save agree field by field, so the file attempt stays
        // valid and no scope is left open.
        Assert.True(a.File && !a.Invalid);
        Assert.Null(Lifecycle.Head);
    }

    [Fact]
    public void EndlessAndZenSavesAreRefused()
    {
        var root = Game.Started(); Game.Catalog(root, new Save());
        // Either flag alone makes the load invalid.
        Assert.True(Game.Load(root, new Save { bEndlessMode = true }).Invalid);
        Assert.True(Game.Load(root, new Save { bZenMode = true }).Invalid);
    }

    [Fact]
    public void ALoadThatDiffersFromItsCatalogRecordIsRefused()
    {
        var root = Game.Started(); Game.Catalog(root, new Save { fMoney = 0f });
        // The catalog holds fMoney 0f, and the comparison is bitwise, so -0f is refused; so are a
        // different lDatetime, a different sId or no data at all, and only an exact 0f passes.
        Assert.True(Game.Load(root, new Save { fMoney = -0f }).Invalid);
        Assert.True(Game.Load(root, new Save { fMoney = 0f, lDatetime = 6 }).Invalid);
        Assert.True(Game.Load(root, new Save { fMoney = 0f, sId = "other" }).Invalid);
        Assert.True(Game.Load(root, null).Invalid);
        Assert.False(Game.Load(root, new Save { fMoney = 0f }).Invalid);
    }

    [Fact]
    public void ALoadWithoutACatalogOfThisSaveManagerIsRefused()
    {
        var root = Game.Started();
        // With no catalog yet the load is refused; once SaveManager is replaced, the catalog made
        // by the old one no longer counts.
        Assert.True(Game.Load(root, new Save()).Invalid);
        Game.Catalog(root, new Save()); root.saveManager = new SaveManager();
        Assert.True(Game.Load(root, new Save()).Invalid);
    }

    [Fact]
    public void ANewGameBeforeInitializeFinishedOrInsideAnotherCallIsRefused()
    {
        var root = Game.Started(finished: false);
        // NewGame after an unfinished Initialize is invalid; inside an open CatalogRead it is
        // still a new-game attempt, but an invalid one.
        Lifecycle.Leave(Game.Run(Game.NewGame, root), true, null);
        Assert.True(Lifecycle.Source.Invalid);
        root = Game.Started();
        Scope outer = Game.Run(Game.CatalogRead, root.saveManager); Scope inner = Game.Run(Game.NewGame, root);
        Assert.True(Lifecycle.Source.New && Lifecycle.Source.Invalid);
        Lifecycle.Leave(inner, true, null); Lifecycle.Leave(outer, true, null);
    }

    [Fact]
    public void OutOfOrderCallsAndOtherThreadsRetireTheAttempt()
    {
        var root = Game.Started();
        Scope g = Game.Run(Game.NewGame, root); Scope inner = Game.Run(Game.FileRead, null);
        // Leaving NewGame while FileRead is still open retires the attempt; leaving the inner
        // scope afterwards clears Head.
        Lifecycle.Leave(g, true, null);
        Assert.True(Lifecycle.Source.Invalid);
        Lifecycle.Leave(inner, true, null);
        Assert.Null(Lifecycle.Head);
        root = Game.Started();
        Lifecycle.Leave(Game.Run(Game.NewGame, root), true, null);
        Assert.False(Lifecycle.Source.Invalid);
        // Enter on another thread returns a scope that has already ended and leaves this thread's
        // attempt invalid.
        Scope other = null; var t = new Thread(() => other = Lifecycle.Enter(Game.FileRead, null)); t.Start(); t.Join();
        Assert.True(other.Ended && Lifecycle.Source.Invalid);
    }
}

public class MoneyTests
{
    [Fact]
    public void BitsComparesFloatsExactly()
    {
        // Bits compares bit patterns: 0 and -0 differ, NaN equals NaN, and neighbouring floats
        // differ.
        Assert.True(ActionOwner.Bits(10.5f, 10.5f));
        Assert.False(ActionOwner.Bits(0f, -0f));
        Assert.True(ActionOwner.Bits(float.NaN, float.NaN));
        Assert.False(ActionOwner.Bits(1f, 1.0000001f));
    }

    [Fact]
    public void MoneyIsChangedWithinItsRange()
    {
        var player = new Save { fMoney = 10f };
        // Add 5 to 10 gives 15 and writes it back; Subtract 20 would reach -5 and Set MaxMoney + 1
        // is past the top, so both throw and 15 stays.
        Assert.Equal(15, ActionOwner.Money(player, new Request { Type = "change", Id = "money", Operation = "Add", Amount = 5 }));
        Assert.Equal(15f, player.fMoney);
        Assert.Throws<ArgumentException>(() => ActionOwner.Money(player, new Request { Type = "change", Id = "money", Operation = "Subtract", Amount = 20 }));
        Assert.Throws<ArgumentException>(() => ActionOwner.Money(player, new Request { Type = "change", Id = "money", Operation = "Set", Amount = ActionOwner.MaxMoney + 1 }));
        Assert.Equal(15f, player.fMoney);
    }

    [Fact]
    public void ExecuteAndModeNeedAReadyWorld()
    {
        // The catalog has no records and no world is ready, so Mode is Unknown and Execute throws.
        Game.Started(); Game.Catalog(GameController.Instance);
        Assert.Equal(PlayMode.Unknown, Plugin.Mode());
        Assert.Equal("Current ready world required.", Assert.Throws<InvalidOperationException>(() => Plugin.Execute(new Request { Type = "read" })).Message);
    }
}

public class StartTests
{
    [Fact]
    public void BootstrapNeedsTheDefaultUnityEntryPoint()
    {
        // Each Verify reads BepInEx.cfg under a fresh temp root: a missing file throws, the
        // Application .cctor entry point passes, and another type or a missing Method line throws.
        var root = Directory.CreateTempSubdirectory().FullName; var cfg = Path.Combine(root, "BepInEx/config/BepInEx.cfg");
        Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(root));
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[Preloader.Entrypoint]\nAssembly = UnityEngine.dll\nType = Application\nMethod = .cctor\n");
        Bootstrap.Verify(root);
        File.WriteAllText(cfg, "[Preloader.Entrypoint]\nAssembly = UnityEngine.dll\nType = GameController\nMethod = .cctor\n");
        Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(root));
        File.WriteAllText(cfg, "[Preloader.Entrypoint]\nAssembly = UnityEngine.dll\nType = Application\n");
        Assert.Throws<InvalidOperationException>(() => Bootstrap.Verify(root));
    }

    [Fact]
    public void StartStopsAtTheIdentityContract()
    {
        Game.OnThisThread();
        // After the plugin start stops at the contract, it is neither verified nor intact and
        // nothing is allowed.
        Assert.False(NativeContract.Verified || NativeContract.Intact());
        Assert.Empty(NativeContract.Allowed);
    }
}
