/*
 * Tests DnaAction.Collect against a scripted fake of a Classic game. Collect must click only
 * eligible, unspent DNA bubbles, refuse without clicking when a snapshot looks inconsistent, and
 * confirm each click from the next snapshot. The fake G gives Collect a snapshot function, the
 * spent set's lookup and insert, a click callback and a guard. Tests steer a run by setting G's
 * flags, by installing Hook, which runs inside each observation, or by installing After, which
 * runs once a click has been applied. Failures surface as InvalidOperationException messages,
 * which the tests match by substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarvaRel.Modules.PlagueIncEvolved;
using Xunit;

public class DnaActionTests
{
    // A fake Classic game: each observation snapshots it; a click applies what the game does.
    sealed class G
    {
        /// <summary>
        /// Nine distinct objects fill the game, world, player, disease, data, network, replay, icon
        /// and view slots of every snapshot; replacing one between observations makes two snapshots
        /// disagree.
        /// </summary>
        public object[] O = Enumerable.Range(0, 9).Select(_ => new object()).ToArray();
        public List<DnaIcon> E = new(); public List<object> A = new(); public DnaEvent[] Tail = new DnaEvent[0];
        /// <summary>
        /// Click asserts that the icon is already in this set, so Collect has to mark a bubble
        /// spent before it clicks it.
        /// </summary>
        public HashSet<DnaIcon> Spent = new();
        /// <summary>
        /// With these defaults the budget is ceil((7 + 3) * 1.5) = 15, exactly Give, so an
        /// unmodified click passes confirmation.
        /// </summary>
        public int Dna = 10, Total = 100, Rep = 5, Gain = 3, Give = 15, Seen, Clicks; public float Mul = 1.5f;
        public bool Null, Deny, Refuse; public Action<G> Hook, After;
        public DnaIcon Add(int id, bool ok = true) { var e = new DnaIcon { Icon = new object(), View = new object(), Country = new object(), Id = id, Eligible = ok }; E.Add(e); A.Add(e.Icon); return e; }
        DnaSource Look()
        {
            // Seen is counted before Hook runs, so a hook can target one observation by its
            // number.
            Seen++; Hook?.Invoke(this); if (Null) return null;
            // Entries and Active are copied into arrays, so a snapshot does not change when a hook
            // edits the lists afterwards.
            return new DnaSource { Game = O[0], World = O[1], Player = O[2], Disease = O[3], Data = O[4], Network = O[5], Replay = O[6], Icons = O[7], Views = O[8], Epoch = 1, Ready = true,
                Dna = Dna, Total = Total, DiseaseId = 2, Turn = 3, EventTurn = 4, ReplayCount = Rep, Gain = Gain, Multiplier = Mul, Entries = E.ToArray(), Active = A.ToArray(), Tail = Tail };
        }
        bool Click(DnaIcon i)
        {
            // The attempt is counted even when refused, which lets tests prove that no click, or
            // exactly one, took place.
            Clicks++; Assert.Contains(i, Spent); if (Refuse) return false;
            // A successful click credits Give to both DNA counters, removes the icon from the
            // active set, advances the replay count by 3 and logs evo and dna events carrying Give
            // plus a press event carrying the icon id; confirmation checks all of these.
            Dna += Give; Total += Give; A.Remove(i.Icon); Rep += 3; Tail = new[] { Ev("evo", Give), Ev("dna", Give), Ev("press", i.Id) }; After?.Invoke(this); return true;
        }
        static DnaEvent Ev(string k, int id) => new DnaEvent { Kind = k, Id = id, Disease = 2, Turn = 3, EventTurn = 4 };
        public int Collect() => DnaAction.Collect(Look, Spent.Contains, i => Spent.Add(i), Click, () => { if (Deny) throw new InvalidOperationException("denied"); });
    }

    static string Fails(G g) => Assert.Throws<InvalidOperationException>(() => g.Collect()).Message;

    [Fact]
    public void Collect_ClicksEachEligibleUnspentBubbleOnce()
    {
        // Only bubbles 1 and 2 qualify: 3 is not eligible and 4 is already spent.
        var g = new G(); g.Add(1); g.Add(2); g.Add(3, false); g.Spent.Add(g.Add(4));
        // Two clicks at 15 DNA each take the count from 10 to 40.
        Assert.Equal(2, g.Collect()); Assert.Equal(40, g.Dna);
    }

    // Observations: 1 start, 2 first check, then per bubble 3 before, 4 last probe, 5 after the click.
    [Theory]
    [InlineData("null", "Classic game required")] [InlineData("deny", "denied")] [InlineData("swap", "game changed")]
    [InlineData("none", "No current clickable")] [InlineData("dup", "Ambiguous native")] [InlineData("bare", "Incomplete")]
    [InlineData("many", "Too many")] [InlineData("moved", "Original icon changed")] [InlineData("nan", "budget invalid")]
    [InlineData("full", "budget overflow")] [InlineData("drift", "changed before click")] [InlineData("late", "at last probe")]
    public void Collect_RefusesBeforeClick(string c, string msg)
    {
        var g = new G(); var i = g.Add(1);
        switch (c)
        {
            case "null": g.Null = true; break;
            case "deny": g.Deny = true; break;
            case "swap": g.Hook = x => { if (x.Seen == 2) x.O[1] = new object(); }; break;
            case "none": i.Eligible = false; break;
            case "dup": g.Add(1); break;
            case "bare": i.View = null; break;
            // Ids 2 to 257 bring the entry count to 257, more than Collect accepts.
            case "many": for (int k = 2; k <= 257; k++) g.Add(k); break;
            case "moved": g.Hook = x => { if (x.Seen == 3) x.A.Clear(); }; break;
            case "nan": g.Mul = float.NaN; break;
            // Adding the 15-DNA budget to int.MaxValue - 10 would overflow an int.
            case "full": g.Dna = int.MaxValue - 10; break;
            case "drift": g.Hook = x => { if (x.Seen == 4) x.Dna++; }; break;
            case "late": g.Hook = x => { if (x.Seen == 4) x.A.Clear(); }; break;
        }
        Assert.Contains(msg, Fails(g)); Assert.Equal(0, g.Clicks);
    }

    [Fact]
    public void Collect_RefusedClickIsNotRetried()
    {
        // The first run marks the icon spent, clicks once and fails; the second run finds no
        // unspent bubble, so Clicks stays at 1.
        var g = new G { Refuse = true }; g.Add(1);
        Assert.Contains("never repeat", Fails(g)); Assert.Contains("No current clickable", Fails(g)); Assert.Equal(1, g.Clicks);
    }

    // needed = ceil(max(1, (7 + Gain) * Multiplier)); the gain must lie in 1..needed.
    [Theory]
    [InlineData(3, 1.5f, 15, true)] [InlineData(3, 1.5f, 16, false)] [InlineData(3, 1.5f, 0, false)]
    [InlineData(0, 1.01f, 8, true)] [InlineData(-7, 1f, 1, true)] [InlineData(-7, 1f, 2, false)]
    public void Collect_GainMustLieWithinBudget(int gain, float mul, int give, bool ok)
    {
        // Worked: gain 3 and multiplier 1.5 give 15, so 15 passes and 16 or 0 fail; gain 0 and
        // 1.01 give ceil(7.07) = 8; gain -7 gives 0, raised to 1, so only 1 fits.
        var g = new G { Gain = gain, Mul = mul, Give = give }; g.Add(1);
        if (ok) Assert.Equal(1, g.Collect()); else Assert.Contains("unconfirmed", Fails(g));
    }

    [Theory]
    [InlineData("total")] [InlineData("active")] [InlineData("replays")] [InlineData("short")]
    [InlineData("kind")] [InlineData("gainid")] [InlineData("pressid")] [InlineData("disease")]
    public void Collect_ConfirmsTheCollection(string c)
    {
        var g = new G(); var i = g.Add(1);
        // After runs right after the click is applied, so each case corrupts only the post-click
        // state that confirmation reads.
        g.After = x =>
        {
            switch (c)
            {
                case "total": x.Total++; break;
                case "active": x.A.Add(i.Icon); break;
                case "replays": x.Rep++; break;
                case "short": x.Tail = x.Tail.Take(2).ToArray(); break;
                case "kind": x.Tail[0].Kind = "dna"; break;
                // The dna event has to carry the gained amount, 15, not 1.
                case "gainid": x.Tail[1].Id = 1; break;
                case "pressid": x.Tail[2].Id = 2; break;
                case "disease": x.Tail[0].Disease = 9; break;
            }
        };
        Assert.Contains("unconfirmed", Fails(g)); Assert.Equal(1, g.Clicks);
    }
}
