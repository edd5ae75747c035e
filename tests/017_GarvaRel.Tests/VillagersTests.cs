using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Bumblebee;
using Bumblebee.AI;
using Bumblebee.AI.Tasks;
using GarvaRel.Access;
using GarvaRel.Modules;
using GarvaRel.Villagers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Fixture
{
    static Fixture()
    {
        // Tells the ledger which native types stand for game, data, AI and resident before any
        // field is bound.
        Ledger.GameType = typeof(Game); Ledger.DataType = typeof(DataControler); Ledger.AiType = typeof(AIControler); Ledger.ResidentType = typeof(AIVillager);
        Raw.Bind(typeof(Game), "instance", "goldCount", "paused", "CurrentConfig"); Raw.Bind(typeof(DataControler), "instance");
        Raw.Bind(typeof(AIControler), "instance", "Villagers", "unusableVillagers"); Raw.Bind(typeof(AIVillager), "alive", "myAgent"); Raw.Bind(typeof(Sleep), "root");
        Bindings.Initialize(); // Declarations has no rows: it records Assembly-CSharp and binds no method
    }

    /// <summary>A world loaded through route 3844, holding what route 4247 records, live as Pump leaves it.</summary>
    internal static (Ledger, Wave) Loaded()
    {
        // New singletons on each call keep state from an earlier test out of the new world.
        Game.instance = new Game { CurrentConfig = new object() }; DataControler.instance = new DataControler(); AIControler.instance = new AIControler();
        // The ledger belongs to the calling thread; Enter from another thread returns null, as
        // ScopeLeftOutOfOrderFailsItsWave checks.
        var l = new Ledger(Environment.CurrentManagedThreadId);
        // Entering route 3844 and leaving it normally creates the wave that becomes Active.
        var s = l.Enter(3844, null); s.Normal = true; l.Leave(s, null);
        // The wave holds the same objects as the singletons, so comparisons between the wave and
        // the live game hold until a test swaps one.
        var w = l.Active; w.Game = Game.instance; w.Data = DataControler.instance; w.Ai = AIControler.instance; w.Config = Game.instance.CurrentConfig; w.Live = true;
        return (l, w);
    }

    /// <summary>
    /// Calling any member of a static class runs its static constructor first, so this makes the
    /// bindings exist before a test touches Effects.
    /// </summary>
    internal static void Ready() { }
    /// <summary>
    /// Runs f on a new thread and waits for it, so tests can see how thread-bound code answers from
    /// elsewhere.
    /// </summary>
    internal static T OffThread<T>(Func<T> f) { T r = default; var t = new Thread(() => r = f()); t.Start(); t.Join(); return r; }
    /// <summary>
    /// Stores the bridge on the plugin and returns it, so a using block disposes it at the end.
    /// </summary>
    internal static EngineBridge Bridge(Plugin p) => p.Bridge = new EngineBridge("villagers", p.Execute, p.Stop, p.Mode, null, true, null);
}

public class BootstrapTests
{
    [Fact]
    public void AcceptsTheRequiredEntries()
    {
        Assert.True(Bootstrap.VerifyText(Bootstrap.InitialConfiguration));
        // Accepted variant: a byte order mark, comment lines starting with # and ;, CRLF endings,
        // no spaces around =, and an extra Logging section.
        Assert.True(Bootstrap.VerifyText("\uFEFF# c\r\n[Logging]\r\nOn = 1\r\n[Chainloader]\r\n; x\r\nHideManagerGameObject=true\r\n[Preloader.Entrypoint]\r\nAssembly=Assembly-CSharp.dll\r\nType=Game\r\nMethod=Awake"));
    }

    /// <summary>
    /// Each row changes the shipped text in one way: value casing, a missing Type entry, padded
    /// brackets, a duplicated section, a repeated key, a line without =, or an extra key right
    /// before the entrypoint section.
    /// </summary>
    [Theory]
    [InlineData("= true", "= True")]
    [InlineData("Type = Game\n", "")]
    [InlineData("[Chainloader]", "[ Chainloader ]")]
    [InlineData("[Chainloader]", "[Preloader.Entrypoint]")]
    [InlineData("Method = Awake", "Method = Awake\nMethod = Awake")]
    [InlineData("Type = Game", "Type Game")]
    [InlineData("[Preloader.Entrypoint]", "Key = v\n[Preloader.Entrypoint]")]
    public void RefusesOtherConfigurations(string from, string to) => Assert.False(Bootstrap.VerifyText(Bootstrap.InitialConfiguration.Replace(from, to)));

    [Fact]
    public void StartStopsAtTheConfigurationThenAtTheGameFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName; var cfg = Path.Combine(root, "BepInEx/config/BepInEx.cfg");
        var log = new StringWriter(); var console = Console.Out;
        // Console output is captured and the game root is redirected; the finally block restores
        // both before the log is read.
        Console.SetOut(log); Environment.SetEnvironmentVariable("GARVAREL_GAME_ROOT", root);
        try
        {
            var plugins = new Plugin[3];
            plugins[0] = new GameObject("none").AddComponent<Plugin>();
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // The text is correct apart from a trailing 0xFF byte, which is not valid UTF-8.
            File.WriteAllBytes(cfg, Encoding.UTF8.GetBytes(Bootstrap.InitialConfiguration + "#").Concat(new byte[] { 0xFF }).ToArray());
            plugins[1] = new GameObject("not UTF-8").AddComponent<Plugin>();
            File.WriteAllText(cfg, Bootstrap.InitialConfiguration);
            // Each plugin's start-up runs inside AddComponent, so it is finished when this line
            // returns.
            plugins[2] = new GameObject("set up").AddComponent<Plugin>();
            Assert.All(plugins, p => Assert.True(p.Terminal && p.Bridge == null));
        }
        finally { Console.SetOut(console); Environment.SetEnvironmentVariable("GARVAREL_GAME_ROOT", null); }
        var lines = log.ToString().Split('\n');
        // Both configuration faults log the same message, and the valid configuration fails next
        // on the missing Villagers.exe in the empty root.
        Assert.Equal(2, lines.Count(x => x.Contains("Selected CFG required")));
        Assert.Single(lines, x => x.Contains("FileNotFoundException") && x.Contains("Villagers.exe"));
    }
}

public class LedgerTests
{
    [Fact]
    public void NewLoadRetiresTheActiveWave()
    {
        var (l, w) = Fixture.Loaded(); int retired = 0; l.Retired = () => retired++; var e = l.Epoch;
        l.Enter(3844, null);
        Assert.NotSame(w, l.Active);
        // The old wave is marked bad and not live, Retired fires once and the epoch rises by 2.
        Assert.Equal((true, false, 1, e + 2), (w.Bad, w.Live, retired, l.Epoch));
        l.Retire(w); // no longer the active wave: only marked
        Assert.Equal((1, e + 2), (retired, l.Epoch));
    }

    [Fact]
    public void ScopeLeftOutOfOrderFailsItsWave()
    {
        var (l, w) = Fixture.Loaded();
        Assert.Null(Fixture.OffThread(() => l.Enter(4247, null)));
        // Leaving the outer scope while the 4288 scope is still open is out of order: Leave
        // returns false, the wave fails and one scope stays on the stack.
        var outer = l.Enter(4247, w.Game); l.Enter(4288, null); outer.Normal = true;
        Assert.False(l.Leave(outer, null));
        Assert.True(w.Bad);
        Assert.Single(l.Stack);
    }

    [Fact]
    public void SaveRunHoldsActionsUntilALaterRunCompletes()
    {
        var (l, w) = Fixture.Loaded(); int started = 0; l.SaveStarted = () => started++; var e = l.Epoch;
        var a = l.Enter(4104, DataControler.instance);
        // Entering save route 4104 fires SaveStarted and bumps the epoch once, so the world is no
        // longer pure against the earlier epoch and saves are not ready.
        Assert.Equal((1, e + 1, false, false), (started, l.Epoch, l.SavesReady(w), l.Pure(w, e)));
        // A save scope left with an IOException is marked failed and does not make saves ready.
        a.Normal = true; l.Leave(a, new IOException());
        Assert.True(a.Save.Failed && !l.SavesReady(w));
        var b = l.Enter(4102, DataControler.instance); b.Save.Bytes = new byte[1];
        // A later 4102 run makes saves ready again only once bytes, write, flush, close and tail
        // are all recorded and the scope leaves normally.
        b.Save.Write = b.Save.Flush = b.Save.Close = b.Save.Tail = b.Normal = true;
        l.Leave(b, null);
        Assert.True(b.Save.Completed && l.SavesReady(w));
    }
}

public class GoldActionTests
{
    /// <summary>
    /// Calls Effects' non-public static methods by name through reflection.
    /// </summary>
    static object Hook(string name, object[] args) => typeof(Effects).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    /// <summary>
    /// Prefix hands back its frame through its by-reference argument, which reflection writes into
    /// args[0].
    /// </summary>
    static GoldFrame Enter() { var args = new object[1]; Hook("Prefix", args); return (GoldFrame)args[0]; }
    static Exception Leave(Exception e, GoldFrame f) => (Exception)Hook("Final", new object[] { e, f });
    public GoldActionTests() => Fixture.Ready();
    /// <summary>
    /// Publishes a pending action for game g that expects gold 500 and offers 1500; guard decides
    /// whether it may still run.
    /// </summary>
    static GoldAction Pending(Game g, bool guard = true) => Effects.Gold = new GoldAction { Owner = g, Expected = 500, Offered = 1500, Guard = () => guard };

    [Fact]
    public void StoreOfTheAdmittedActionIsRecorded()
    {
        var g = new Game { goldCount = 500 }; var a = Pending(g);
        var outer = Enter(); var inner = Enter();
        // Only the outermost frame takes the pending action; the nested frame gets none.
        Assert.True(a == outer.Action && inner.Action == null);
        Leave(null, inner);
        Effects.BeforeGold(g, 1500); Effects.GoldStored();
        Assert.Null(Leave(null, outer));
        // Leaving the outer frame without an exception marks the stored action completed.
        Assert.True(a.Stored && a.Completed);
        var failed = Pending(g); var e = new InvalidOperationException();
        // A frame left with an exception returns that same exception and leaves the action
        // incomplete.
        Assert.Same(e, Leave(e, Enter()));
        Assert.False(failed.Completed);
        Effects.Gold = null;
    }

    [Theory]
    [InlineData(1500, 600, false, true)]
    [InlineData(1400, 500, false, true)]
    [InlineData(1500, 500, true, true)]
    [InlineData(1500, 500, false, false)]
    public void StoreRefusesAChangedSource(int value, int gold, bool otherOwner, bool guard)
    {
        // Each row breaks one condition: a stored value other than 1500, current gold other than
        // 500, a different owner, or a guard that refuses.
        var g = new Game { goldCount = gold }; var a = Pending(g, guard); if (otherOwner) a.Owner = new Game();
        var f = Enter();
        Assert.Throws<InvalidOperationException>(() => Effects.BeforeGold(g, value));
        Leave(null, f); Effects.Gold = null;
    }

    [Fact]
    public void ExecuteAndModeNeedThePureWorldAndACurrentTicket()
    {
        var (l, w) = Fixture.Loaded(); var p = new Plugin { Source = l };
        var gold = new Request { Type = "change", Id = "gold-add-1000", Operation = "Add", Amount = 1000 };
        Assert.Equal(PlayMode.Unknown, p.Mode());
        Assert.Equal("Current source required", Assert.Throws<InvalidOperationException>(() => p.Execute(gold)).Message);
        p.World = w;
        // Mode reports single-player only on the thread that built the ledger.
        Assert.Equal((PlayMode.SinglePlayer, PlayMode.Unknown), (p.Mode(), Fixture.OffThread(p.Mode)));
        // Attaching a bridge is not enough: without a current ticket, Execute still refuses.
        using (Fixture.Bridge(p)) Assert.Equal("Current source required", Assert.Throws<InvalidOperationException>(() => p.Execute(gold)).Message);
        // A new config object no longer matches the one the wave recorded, so the mode drops back
        // to Unknown.
        Game.instance.CurrentConfig = new object();
        Assert.Equal(PlayMode.Unknown, p.Mode());
    }
}

public class LeaseTests
{
    [Fact]
    public void StopAndNativePauseDropEveryLease()
    {
        var (l, w) = Fixture.Loaded(); var p = new Plugin { Source = l, World = w };
        var frame = new Scope { Route = 4239, Owner = w.Game, Wave = w, Normal = true, Outer = true };
        using (Fixture.Bridge(p))
        {
            ResidentEffects.Leases["resident-movement"] = new Lease { Wave = w, Epoch = l.Epoch };
            // While the game is not paused, a lease bound to the current wave and epoch survives a
            // pump.
            p.Pump(frame, false);
            Assert.Single(ResidentEffects.Leases);
            // A native pause makes the next pump drop every lease.
            Game.instance.paused = true;
            p.Pump(frame, false);
            Assert.Empty(ResidentEffects.Leases);
            ResidentEffects.Leases["resident-combat-protection"] = new Lease(); Effects.Gold = new GoldAction();
            // Stop clears both the leases and the pending gold action.
            p.Stop();
            Assert.True(ResidentEffects.Leases.Count == 0 && Effects.Gold == null);
        }
    }

    [Fact]
    public void LeasesActOnlyOnOwnedResidentsWithACurrentTicket()
    {
        var (l, w) = Fixture.Loaded(); var shared = new PathfinderAgent();
        AIVillager Resident(PathfinderAgent agent) => new AIVillager { alive = true, myAgent = agent };
        // a and b share one agent, c has its own, and stranger has none and is left out of the
        // population.
        var a = Resident(shared); var b = Resident(shared); var c = Resident(new PathfinderAgent()); var stranger = Resident(null);
        AIControler.instance.Villagers.AddRange(new[] { a, b, c, stranger }); w.Population.UnionWith(new[] { a, b, c });
        l.CaptureResidents(w);
        Assert.True(l.Own(w, c) && !l.Own(w, stranger));
        // An agent shared by two residents resolves to no one.
        Assert.Null(ResidentEffects.Resident(w, shared));
        Assert.Same(c, ResidentEffects.Resident(w, c.myAgent));
        // A Sleep task resolves through its root; an unrelated object resolves to null.
        Assert.Same(c, ResidentEffects.Resident(w, new Sleep { root = c }));
        Assert.Null(ResidentEffects.Resident(w, new Game()));
        var p = new Plugin { Source = l, World = w }; ResidentEffects.Host = p;
        using (Fixture.Bridge(p))
        {
            ResidentEffects.Leases["resident-needs-accumulation"] = new Lease { Wave = w, Epoch = l.Epoch };
            Assert.False(ResidentEffects.Live("resident-needs-accumulation", c)); // no ticket of the bridge's session
        }
        ResidentEffects.Host = null; ResidentEffects.Leases.Clear();
        // After capture, reversing the native villager list is enough for Own to refuse c.
        AIControler.instance.Villagers.Reverse();
        Assert.False(l.Own(w, c));
    }
}
