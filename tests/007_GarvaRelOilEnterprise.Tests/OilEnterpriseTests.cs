/*
 * Tests the OilEnterprise module. Fixture builds a loaded single-player game from plain objects
 * and publishes it through the static fields GameControl._i, TimeController.inst and MCP.i, which
 * World.Take reads and World.Pure rechecks on each call. Later groups drive Plugin.Execute
 * refusals, a Ledger through one full load wave, and InstructionContract's IL keys, shapes and
 * hashes. These statics and NativeHooks.Source are shared, so the assembly runs tests one at a
 * time and each test rebuilds the game with Fixture.Loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.OilEnterprise;
using HarmonyLib;
using IndustryModel;
using IndustryModel.Data;
using IndustryModel.Tool;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Its static constructor runs once, before the first Fixture member is used, so
/// Bindings.Initialize happens once per test run.
/// </summary>
static class Fixture
{
    static Fixture()
    {
        // The game's three assemblies are loaded before Bindings records them, as in the game.
        GC.KeepAlive(new[] { typeof(GameControl), typeof(TimeController), typeof(NetworkClient) });
        Bindings.Initialize(); // Declarations has no rows: the assemblies are recorded, no method is bound
    }

    /// <summary>A loaded single-player game as the stand-ins hold it: one human player owning the head-quarters company.</summary>
    internal static Game Loaded()
    {
        // Player type 0 is the one the tests treat as human: an extra type 1 player leaves Pure
        // true, while a current player of type 1 fails it.
        var player = new Player { type = 0 };
        var hq = new MainCompany { owner = player, crep = new Report(), _balance = 10000 };
        // The shared tc object ties the game to the time controller; scenario id "s1" and the two
        // thresholds are the values Pure and Bank compare against.
        var game = new Game { CurrentPlayer = player, HQ = hq, CurrentCompany = hq, tc = new object(), scenario = new Scenario { scid = "s1", sc = new ScenarioSettings { AccountBankWarning = -1000, AccountBankShutdown = -5000 } } };
        game.players.Add(player); game.companies.Add(hq);
        GameControl._i = new GameControl { game = game };
        TimeController.inst = new TimeController { tc = game.tc };
        MCP.i = new MCP { tc = TimeController.inst };
        // All network signals start off, since any one of them makes Pure false.
        NetworkTools.manager = null; NetworkClient.SetActive(false); NetworkServer.SetActive(false);
        return game;
    }

    internal static Plugin Started()
    {
        // Each call adds a new Plugin component to a new game object.
        return new UnityEngine.GameObject("oil").AddComponent<Plugin>();
    }
}

public class WorldTests
{
    [Fact]
    public void TakeReadsAPureSinglePlayerGame()
    {
        Game game = Fixture.Loaded();
        World w = World.Take();
        Assert.True(w.Pure());
        // Take keeps the same HQ object and the time controller as Pump, and copies the balance
        // and the warning threshold.
        Assert.Same(game.HQ, w.HQ);
        Assert.Equal(10000, w.Balance);
        Assert.Equal(-1000, w.Warning);
        Assert.Same(TimeController.inst, w.Pump);
    }

    [Fact]
    public void TakeGivesNothingWithoutALoadedGame()
    {
        Fixture.Loaded(); GameControl._i.game = null;
        Assert.Null(World.Take());
    }

    [Fact]
    public void NetworkedGamesAreNotPure()
    {
        Game game = Fixture.Loaded(); World w = World.Take();
        // Each network signal alone makes Pure false. Restoring them all returns true, so Pure
        // reads live state rather than a value fixed at Take.
        game.IsNetworkGame = true; Assert.False(w.Pure()); game.IsNetworkGame = false;
        NetworkTools.manager = new object(); Assert.False(w.Pure()); NetworkTools.manager = null;
        NetworkClient.SetActive(true); Assert.False(w.Pure()); NetworkClient.SetActive(false);
        NetworkServer.SetActive(true); Assert.False(w.Pure()); NetworkServer.SetActive(false);
        Assert.True(w.Pure());
    }

    [Fact]
    public void ExactlyOneHumanPlayerWhoIsTheCurrentOne()
    {
        Game game = Fixture.Loaded(); World w = World.Take();
        var second = new Player { type = 0 };
        // A second human makes Pure false. An added type 1 player does not, but the current player
        // leaving type 0 does.
        game.players.Add(second); Assert.False(w.Pure());
        game.players.Remove(second); game.players.Add(new Player { type = 1 }); Assert.True(w.Pure());
        game.CurrentPlayer.type = 1; Assert.False(w.Pure());
    }

    [Fact]
    public void ASwappedReferenceOrAnotherThreadIsNotPure()
    {
        Game game = Fixture.Loaded(); World w = World.Take();
        // A new HQ with the same owner and report still fails Pure, because it is a different
        // object.
        game.HQ = new MainCompany { owner = game.CurrentPlayer, crep = game.HQ.crep }; Assert.False(w.Pure());
        w = World.Take(); Assert.Null(w); // the new company is not among the game's companies
        game = Fixture.Loaded(); w = World.Take();
        // A changed scenario id, or a different time controller behind MCP.i, each fail Pure.
        game.scenario.scid = "custom"; Assert.False(w.Pure()); game.scenario.scid = "s1";
        MCP.i.tc = new TimeController { tc = game.tc }; Assert.False(w.Pure()); MCP.i.tc = TimeController.inst;
        Assert.True(w.Pure());
        // The same world checked from another thread is not pure.
        bool other = true; var t = new Thread(() => other = w.Pure()); t.Start(); t.Join();
        Assert.False(other);
    }

    [Fact]
    public void BankAcceptsOnlyBalancesAboveBothThresholdsWithoutBankWatch()
    {
        Game game = Fixture.Loaded(); World w = World.Take();
        // 5000 is above both the −1000 warning and the −5000 shutdown thresholds; −1000 equals the
        // warning and is refused. Raising shutdown to 6000, a bank watch level of 1, a stored
        // balance of −2000 or an infinite value each refuse too.
        Assert.True(w.Bank(5000));
        Assert.False(w.Bank(-1000));
        game.scenario.sc.AccountBankShutdown = 6000; Assert.False(w.Bank(5000)); game.scenario.sc.AccountBankShutdown = -5000;
        game.HQ.bankWatchLevel = 1; Assert.False(w.Bank(5000)); game.HQ.bankWatchLevel = 0;
        w.Balance = -2000; Assert.False(w.Bank(5000));
        Assert.False(w.Bank(double.PositiveInfinity));
    }

    [Fact]
    public void SnapshotOffersMoneyAddWithAFiniteBalance()
    {
        Game game = Fixture.Loaded();
        // With the finite 10000 balance the snapshot offers money-add holding that balance; a NaN
        // balance drops the value.
        Reply reply = Plugin.Snapshot(World.Take());
        Assert.Equal(new[] { "money-add" }, reply.Capabilities);
        Assert.Equal(10000, reply.Values["money-add"]);
        game.HQ._balance = double.NaN;
        Assert.False(Plugin.Snapshot(World.Take()).Values.ContainsKey("money-add"));
    }
}

public class ExecuteTests : IDisposable
{
    /// <summary>
    /// xUnit calls Dispose after each test in this class, shutting the player loop down between
    /// tests.
    /// </summary>
    public void Dispose() { UnityEngine.StandInPlayerLoop.Shutdown(); }

    [Fact]
    public void AStartOutsideAnX86Clr2ProcessStaysUnknown()
    {
        Plugin p = Fixture.Started();
        // In the test process no bridge is made and the mode stays Unknown.
        Assert.Null(p.Bridge);
        Assert.Equal(PlayMode.Unknown, p.Mode());
    }

    [Fact]
    public void HelloAndReadNeedTheCurrentOwnWorld()
    {
        Plugin p = Fixture.Started();
        // No ledger is installed here, so hello and read both fail with the same message.
        Assert.Equal("No current own source", Assert.Throws<InvalidOperationException>(() => p.Execute(new Request { Type = "hello" })).Message);
        Assert.Equal("No current own source", Assert.Throws<InvalidOperationException>(() => p.Execute(new Request { Type = "read" })).Message);
    }

    [Fact]
    public void MoneyAddTakesOnlyAPositiveFiniteAdd()
    {
        Plugin p = Fixture.Started();
        // Every variant fails alike: a wrong operation, a zero, negative or NaN amount, another
        // id, and other request types.
        foreach (Request r in new[] {
            new Request { Type = "change", Id = "money-add", Operation = "Set", Amount = 100 },
            new Request { Type = "change", Id = "money-add", Operation = "Subtract", Amount = 100 },
            new Request { Type = "change", Id = "money-add", Operation = "Add", Amount = 0 },
            new Request { Type = "change", Id = "money-add", Operation = "Add", Amount = -5 },
            new Request { Type = "change", Id = "money-add", Operation = "Add", Amount = double.NaN },
            new Request { Type = "change", Id = "money", Operation = "Add", Amount = 100 },
            new Request { Type = "toggle", Id = "money-add", Enabled = true },
            new Request { Type = "stop" } })
            Assert.Equal("Unsupported positive action", Assert.Throws<InvalidOperationException>(() => p.Execute(r)).Message);
    }
}

public class LedgerTests
{
    [Fact]
    public void ALedgerWithoutALiveWaveIsNotPure()
    {
        // A ledger is tied to the creating thread's id.
        var ledger = new Ledger(Thread.CurrentThread.ManagedThreadId);
        Assert.False(ledger.Pure(ledger.Active, ledger.Epoch));
        ledger.Leave(ledger.Enter(1, new object(), null, null, null), null, true); // a load started and no frame after it
        Assert.False(ledger.Pure(ledger.Active, ledger.Epoch));
    }

    [Fact]
    public void AWitnessedLoadMakesTheWaveLiveAndPure_AndTheCloudCheckIsUnbound()
    {
        Game game = Fixture.Loaded();
        // Installing the ledger as NativeHooks.Source routes Witness and the Readers calls into
        // it; the finally block clears it again.
        var ledger = new Ledger(Thread.CurrentThread.ManagedThreadId); NativeHooks.Source = ledger;
        // MCP.i.lcont holds the same loader object that the scopes and the mark below name.
        var loader = new object(); MCP.i.lcont = loader;
        // A load as the hooks see it: the loader's start, the game control's and the game's marks,
        // the controller's mark, the loader's hide mark, and the local save stream read and closed.
        Scope start = ledger.Enter(1, loader, null, null, null);
        // Each scope is entered on its object, witnessed and left normally, in the order the hooks
        // report a load.
        Scope s = ledger.Enter(0, GameControl._i, null, null, null); NativeHooks.Witness(1); ledger.Leave(s, null, true);
        s = ledger.Enter(0, game, null, null, null); NativeHooks.Witness(2); ledger.Leave(s, null, true);
        s = ledger.Enter(0, MCP.i, null, null, null); NativeHooks.Witness(3); ledger.Leave(s, null, true);
        ledger.Mark(4, loader);
        // The local save stream is opened and closed inside the loader's scope, before its
        // witness.
        s = ledger.Enter(0, loader, null, null, null); Readers.CloseReader(Readers.LocalStream(new byte[] { 1 })); NativeHooks.Witness(12); ledger.Leave(s, null, true);
        ledger.Leave(start, null, true);
        Scope frame = ledger.Enter(9, TimeController.inst, null, null, null);
        Assert.True(ledger.Leave(frame, null, true)); // the first outer frame after the load makes the wave live
        try
        {
            // Once the wave is live, both the ledger and a fresh World.Take report pure.
            Assert.True(ledger.Pure(ledger.Active, ledger.Epoch)); Assert.True(World.Take().Pure());
            Assert.Throws<KeyNotFoundException>(() => Plugin.Cloud()); // Declarations has no rows
        }
        finally { NativeHooks.Source = null; }
    }
}

public class InstructionContractTests
{
    /// <summary>
    /// The branch gives Sample a conditional jump in its IL, so changing an instruction changes the
    /// shape.
    /// </summary>
    static int Sample(int x) { if (x > 2) return x; return 0; }
    /// <summary>
    /// Gives a generic nested method whose parameters cover a generic list, a two-dimensional array
    /// and a by-ref string.
    /// </summary>
    class Nested<T> { internal void Take(List<T> items, int[,] grid, ref string text) { } }
    /// <summary>
    /// Abstract, so Run has no method body.
    /// </summary>
    abstract class Bodiless { internal abstract void Run(); }

    [Fact]
    public void TypeKeysNameArraysByRefsGenericsAndNesting()
    {
        // Arrays keep their rank commas and by-refs end in &. Generic types use the backtick arity
        // with their arguments in angle brackets, an open type parameter is !index, and nesting
        // uses /.
        Assert.Equal("System.Int32[,]", InstructionContract.TypeKey(typeof(int[,])));
        Assert.Equal("System.String&", InstructionContract.TypeKey(typeof(string).MakeByRefType()));
        Assert.Equal("System.Collections.Generic.List`1<System.Int32>", InstructionContract.TypeKey(typeof(List<int>)));
        Assert.Equal("!0", InstructionContract.TypeKey(typeof(Nested<>).GetGenericArguments()[0]));
        Assert.Equal("InstructionContractTests/Bodiless", InstructionContract.TypeKey(typeof(Bodiless)));
    }

    [Fact]
    public void MethodKeysMapInstancesToTheirDefinition()
    {
        MethodBase closed = typeof(Nested<long>).GetMethod("Take", BindingFlags.Instance | BindingFlags.NonPublic);
        // The closed Nested<long> method is keyed by its generic definition, so its list parameter
        // reads List`1<!0>, not Int64.
        Assert.Equal("InstructionContractTests/Nested`1::Take(System.Collections.Generic.List`1<!0>,System.Int32[,],System.String&)", InstructionContract.MethodKey(closed));
    }

    [Fact]
    public void ShapeWritesGeneralFormsAndBranchTargetsByIndex()
    {
        // A real ILGenerator is needed only to define the label for the branch.
        var generator = new DynamicMethod("shape", typeof(void), Type.EmptyTypes).GetILGenerator();
        Label end = generator.DefineLabel();
        var code = new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldc_I4_M1), new CodeInstruction(OpCodes.Br_S, end), new CodeInstruction(OpCodes.Ldloc_1), new CodeInstruction(OpCodes.Ret) };
        code[4].labels.Add(end);
        // Short forms are written in general form, with the operand after a space. The branch
        // target becomes @4, the index of the labelled instruction. Lines join with \n, and ret
        // keeps a trailing space for its empty operand.
        Assert.Equal("ldarg 2\nldc.i4 -1\nbr @4\nldloc 1\nret ", InstructionContract.Shape(code));
    }

    [Fact]
    public void HashIsUppercaseSha256Hex()
    {
        // The expected value is the SHA-256 digest of "abc" in uppercase hex.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", InstructionContract.Hash("abc"));
    }

    [Fact]
    public void DemandRefusesAnotherBody()
    {
        MethodBase m = typeof(InstructionContractTests).GetMethod(nameof(Sample), BindingFlags.Static | BindingFlags.NonPublic);
        List<CodeInstruction> body = PatchProcessor.GetOriginalInstructions(m);
        // A body that matches the hash of its own shape passes.
        InstructionContract.Demand(m, body, InstructionContract.Hash(InstructionContract.Shape(body)));
        body[0] = new CodeInstruction(OpCodes.Ldarg_1);
        // With the first instruction changed, the body no longer matches the original's hash, and
        // the message ends with the method key.
        var e = Assert.Throws<InvalidOperationException>(() => InstructionContract.Demand(m, body, InstructionContract.Hash(InstructionContract.Shape(PatchProcessor.GetOriginalInstructions(m)))));
        Assert.EndsWith("InstructionContractTests::Sample(System.Int32)", e.Message);
    }

    [Fact]
    public void DemandMetadataRefusesAnotherModuleOrNoBody()
    {
        MethodBase m = typeof(InstructionContractTests).GetMethod(nameof(Sample), BindingFlags.Static | BindingFlags.NonPublic);
        // The spec carries a freshly generated Guid, which cannot match the test method's module.
        var spec = new BoundMethod("Assembly-CSharp.dll", "T", "K", "", 1, new int[0], Guid.NewGuid().ToString(), "", "");
        Assert.Equal("Originalmodul-/Signatur-/Local-/EH-Bindung weicht ab.", Assert.Throws<InvalidOperationException>(() => InstructionContract.DemandMetadata(m, spec)).Message);
        // A method without a body gets its own message under the same spec.
        Assert.Equal("Methodenkörper fehlt.", Assert.Throws<InvalidOperationException>(() => InstructionContract.DemandMetadata(typeof(Bodiless).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic), spec)).Message);
    }
}
