/*
 * SpaceStationAlpha's Source tracks load waves from the hooked game calls, Streams and Hooks.Mark.
 * Lifecycle.Load replays one load over plain objects that carry the field names read by
 * reflection. It leaves the following tick scope open for the test to close. ReadinessTests check
 * which evidence makes a wave live, ExecuteTests drive Plugin.Execute on credits-add over such a
 * wave, and BootstrapTests check Bootstrap.VerifyText against configuration text. Hooks.Source is
 * shared, so the assembly runs tests one at a time.
 */
using System;
using System.IO;
using GarvaRel.Modules;
using GarvaRel.SpaceStationAlpha;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The test's own objects with the field names the part reads by reflection.
class Stats { public int m_nTotalDollarsEarned, m_nSessionDollarsEarned; }
class GameMaster { public int credits; public Stats stats = new Stats(); }
/// <summary>
/// Links a loader to its game master, as Birth receives both.
/// </summary>
class Loader { public object gm; }

static class Lifecycle
{
    /// <summary>
    /// Writes the text to a new temporary file and returns its path.
    /// </summary>
    static string File(string text) { string p = Path.GetTempFileName(); System.IO.File.WriteAllText(p, text); return p; }

    /// <summary>A load wave of gm driven through Source, Streams and Hooks.Mark as the hooked game calls drive it; change runs before the 555 tick.</summary>
    internal static (Source, Wave, Scope) Load(GameMaster gm, Action<Source, Wave> change = null, bool readData = true)
    {
        // The source is tied to the current thread and installed as Hooks.Source, which Streams
        // and Hooks.Mark report into.
        var src = new Source(Environment.CurrentManagedThreadId); Hooks.Source = src;
        var loader = new Loader { gm = gm }; var iterator = new object();
        var host = src.Enter(477, gm); host.Normal = true; src.Leave(host, null);
        // Birth opens the wave for gm inside the loader's scope, under the slot name "slot".
        var load = src.Enter(760, loader); var w = src.Birth(load, gm, loader, "slot", false); load.Normal = true; src.Leave(load, null);
        w.Iterator = iterator; // what ObjectPost records for the 762 iterator
        var step = src.Enter(1090, iterator);
        // Within the iterator step the count file is read to its end, then the data file's header
        // line, then Mark(2) comes before the remaining rows.
        var count = Streams.OpenReader(File("3\n")); while (Streams.ReadLine(count) != null) { }
        var data = Streams.OpenReader(File("header\nrow\n")); Streams.ReadLine(data); Hooks.Mark(2);
        // With readData false the data reader never reaches its end, so DataEOF stays false.
        if (readData) while (Streams.ReadLine(data) != null) { }
        Hooks.Mark(1); step.Normal = true; w.Terminal = true; // BoolPost: the marked MoveNext returned false
        src.Leave(step, null);
        change?.Invoke(src, w);
        // The tick is entered and marked normal but not left; the caller's Leave decides whether
        // the wave goes live.
        var tick = src.Enter(555, gm); Hooks.Mark(3); tick.Normal = true;
        return (src, w, tick);
    }
}

public class ReadinessTests
{
    [Fact]
    public void AFullyReadLoad_BecomesLiveAtTheNextFull555Tick()
    {
        var (src, w, tick) = Lifecycle.Load(new GameMaster());
        // These are the counts a clean load leaves: header seen, both files at their ends, two
        // readers and one Misc mark.
        Assert.True(w.Header && w.CountEOF && w.DataEOF); Assert.Equal(2, w.Readers); Assert.Equal(1, w.Misc);
        Assert.True(src.Leave(tick, null)); Assert.True(w.Live); Assert.True(src.Pure(w, src.Epoch));
    }

    [Fact]
    public void AWaveMissingAnyEvidence_NeverBecomesLive()
    {
        var cases = new Action<Source, Wave>[] {
            (s, w) => { var step = s.Enter(1090, w.Iterator); Streams.OpenReader(Path.GetTempFileName()); step.Normal = true; s.Leave(step, null); }, // a third reader
            (s, w) => { var step = s.Enter(1090, w.Iterator); Hooks.Mark(2); step.Normal = true; s.Leave(step, null); },              // Misc twice
            (s, w) => { var save = s.Enter(759, w.Loader); s.BeginSave(save, w.Loader, "slot"); },                                      // a save still open
        };
        // Each change adds evidence a load should not have. None of them marks the wave Bad, but
        // the tick no longer makes it live.
        foreach (var change in cases) { var (src, w, tick) = Lifecycle.Load(new GameMaster(), change); Assert.False(w.Bad); Assert.False(src.Leave(tick, null)); Assert.False(w.Live); }
        var (s2, w2, t2) = Lifecycle.Load(new GameMaster(), null, readData: false);
        Assert.False(w2.DataEOF); Assert.False(s2.Leave(t2, null));
    }

    [Fact]
    public void ATickOfAnotherGmOrAnAbnormalExit_RetiresNothingLive()
    {
        var (src, w, tick) = Lifecycle.Load(new GameMaster());
        Assert.Same(w, tick.Wave);
        // Only a tick on the wave's own game master carries the wave.
        var other = src.Enter(555, new GameMaster()); Assert.Null(other.Wave); src.Leave(other, null);
        // Leaving the tick with an exception marks the wave Bad and advances the epoch by one, so
        // Pure fails.
        long epoch = src.Epoch; Assert.False(src.Leave(tick, new Exception()));
        Assert.True(w.Bad); Assert.Equal(epoch + 1, src.Epoch); Assert.False(src.Pure(w, src.Epoch));
    }

    [Fact]
    public void ASaveIsBusyUntilItsWriterClosed_AndAFailedSaveUntilANewerGoodOne()
    {
        var (src, w, tick) = Lifecycle.Load(new GameMaster()); src.Leave(tick, null);
        var save = src.Enter(759, w.Loader); src.BeginSave(save, w.Loader, "slot");
        var writer = Streams.OpenWriter(Path.GetTempFileName()); Assert.True(src.Busy(w));
        // A save left while its writer is still open is marked failed. The wave stays busy even
        // after that writer closes.
        save.Normal = true; src.Leave(save, null); Assert.True(save.Save.Failed); Assert.True(src.Busy(w)); writer.Close();
        var again = src.Enter(759, w.Loader); src.BeginSave(again, w.Loader, "slot");
        // A later save whose writer closes inside its scope ends closed and normal, which clears
        // the busy state.
        Streams.CloseWriter(Streams.OpenWriter(Path.GetTempFileName())); again.Normal = true; src.Leave(again, null);
        Assert.True(again.Save.Closed && again.Save.Normal); Assert.False(src.Busy(w));
    }
}

public class ExecuteTests
{
    static Plugin Plugin(GameMaster gm, bool live)
    {
        var (src, w, tick) = Lifecycle.Load(gm); var p = new Plugin { Source = src };
        // Only a tick that makes the wave live leads to a published world and a cached snapshot.
        if (live && src.Leave(tick, null)) { p.CurrentWorld = World.Take(w); p.Cached = GarvaRel.SpaceStationAlpha.Plugin.Snapshot(p.CurrentWorld); } // what Pump publishes
        return p;
    }
    static Request Add(double amount, string id = "credits-add", string op = "Add") => new Request { Type = "change", Id = id, Operation = op, Amount = amount };

    [Fact]
    public void HelloAndRead_AnswerTheCachedCredits()
    {
        var p = Plugin(new GameMaster { credits = 1000 }, true);
        foreach (string type in new[] { "hello", "read" })
        {
            Reply r = p.Execute(new Request { Type = type });
            // Both requests answer from the cached snapshot.
            Assert.Equal(new[] { "credits-add" }, r.Capabilities); Assert.Equal(1000, r.Values["credits-add"]);
        }
    }

    [Fact]
    public void HelloWithoutALiveWorld_IsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => Plugin(new GameMaster(), false).Execute(new Request { Type = "hello" }));
    }

    [Fact]
    public void CreditsAdd_TakesOnlyAWholePositiveInt32Add()
    {
        var p = Plugin(new GameMaster(), true);
        // Zero, a fraction, NaN, infinity, 2,147,483,648 (one past int.MaxValue), another id, Set
        // and toggle all get the same refusal.
        foreach (var r in new[] { Add(0), Add(2.5), Add(double.NaN), Add(double.PositiveInfinity), Add(2147483648.0), Add(5, "money"), Add(5, op: "Set"), new Request { Type = "toggle", Id = "credits-add" } })
            Assert.Equal("Positive Int32 amount required", Assert.Throws<InvalidOperationException>(() => p.Execute(r)).Message);
    }

    [Fact]
    public void CreditsAdd_WithoutALiveWorld_IsSaveBusy()
    {
        // Without a live world, a valid add is reported as a busy save rather than refused as
        // invalid.
        Assert.Throws<SaveBusyException>(() => Plugin(new GameMaster(), false).Execute(Add(5)));
    }

    [Fact]
    public void CreditsAdd_ThatWouldOverflowAnyCounter_ChangesNothing()
    {
        // The session counter sits 4 below int.MaxValue, so adding 5 overflows it by one. Credits
        // stay at 10 and no store is current.
        var gm = new GameMaster { credits = 10 }; gm.stats.m_nSessionDollarsEarned = int.MaxValue - 4;
        Assert.Throws<OverflowException>(() => Plugin(gm, true).Execute(Add(5)));
        Assert.Equal(10, gm.credits); Assert.Null(Stores.Current);
    }
}

public class BootstrapTests
{
    [Fact]
    public void AcceptsTheSelectedEntrypointAndHiddenManager()
    {
        Assert.True(Bootstrap.VerifyText(Bootstrap.InitialConfiguration));
        // Accepted despite a byte order mark, a comment, CRLF endings, no spaces around = and an
        // extra Logging section.
        Assert.True(Bootstrap.VerifyText("\uFEFF# c\r\n[Logging]\r\nOn = 1\r\n[Chainloader]\r\nHideManagerGameObject=true\r\n[Preloader.Entrypoint]\r\nAssembly=Assembly-CSharp.dll\r\nType=GameMaster\r\nMethod=OnEnable"));
    }

    [Fact]
    public void RefusesOtherValuesRepeatsAndBrokenSyntax()
    {
        // Refused: a value differing only in case, the Type line removed, spaces inside brackets,
        // a repeated key, a line without =, and an extra key ahead of the entrypoint section.
        foreach (var (from, to) in new[] { ("= true", "= True"), ("Type = GameMaster\n", ""), ("[Chainloader]", "[ Chainloader ]"), ("Method = OnEnable", "Method = OnEnable\nMethod = OnEnable"), ("Type = GameMaster", "Type GameMaster"), ("[Preloader.Entrypoint]", "Key = v\n[Preloader.Entrypoint]") })
            Assert.False(Bootstrap.VerifyText(Bootstrap.InitialConfiguration.Replace(from, to)));
        // Null text is refused.
        Assert.False(Bootstrap.VerifyText(null));
    }
}
