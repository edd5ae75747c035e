/*
 * Xunit tests for RimLifecycle, which tracks RimWorld load and save scopes. It opens admission on
 * an attached EngineBridge after a load on a playable world with long events idle. Start builds a
 * lifecycle and bridge that share one gate, and counts disarm callbacks. Load replays a load
 * scope, optionally with a scribe loader opened and closed inside it. Scopes open with Begin
 * methods and close with EndMethod on the returned token. Closing out of order, or wrapping
 * unexpected work, sets Sticky, after which RestReady stays off.
 */
using System;
using GarvaRel.Modules;
using GarvaRel.Modules.Rim;
using Verse;
using Xunit;

public class LifecycleTests
{
    static (RimLifecycle, EngineBridge, Func<int>) Start()
    {
        int disarms = 0; var gate = new object();
        var lifecycle = new RimLifecycle(gate, () => disarms++);
        var bridge = new EngineBridge("rimworld", r => new Reply(), () => { }, null, null, true, gate);
        lifecycle.Attach(bridge);
        return (lifecycle, bridge, () => disarms);
    }
    /// <summary>
    /// A snapshot that meets every readiness condition for the given Game object.
    /// </summary>
    static RimLifecycle.WorldSnapshot World(object game) => new RimLifecycle.WorldSnapshot { Game = game, Map = new object(), Playable = true, LongEventsIdle = true };
    static void Load(RimLifecycle l, string name, bool scribe)
    {
        var inner = l.BeginInner(name);
        if (scribe)
        {
            var loader = new ScribeLoader();
            // Scribe and terminal scopes opened and closed on one loader inside the inner load; a
            // load without them counts as aborted.
            l.EndMethod(l.BeginScribe(loader, true, false), null);
            l.EndMethod(l.BeginScribeTerminal(loader, true, false), null);
        }
        l.EndMethod(inner, null);
    }

    [Fact]
    public void ACleanLoadOnAnIdleWorldOpensAdmission()
    {
        var (l, b, disarms) = Start();
        using (b)
        {
            Load(l, "colony", true);
            // After a clean load nothing is pending, but readiness waits for TryReady to see the
            // world.
            Assert.False(l.Pending || l.RestReady);
            l.TryReady(() => World(new object()));
            Assert.True(l.RestReady && b.AdmissionReady && !l.Sticky);
            // Opening admission also fires the disarm callback at least once.
            Assert.True(disarms() > 0);
        }
    }

    [Fact]
    public void AWorldNotPlayableOrStillLoadingKeepsAdmissionClosed()
    {
        var (l, b, _) = Start();
        using (b)
        {
            Load(l, "colony", true);
            l.TryReady(() => new RimLifecycle.WorldSnapshot { Game = new object(), Map = new object(), Playable = false, LongEventsIdle = true });
            l.TryReady(() => new RimLifecycle.WorldSnapshot { Game = new object(), Map = new object(), Playable = true, LongEventsIdle = false });
            // An inner load still open blocks readiness even with a good snapshot.
            var open = l.BeginInner("other");
            l.TryReady(() => World(new object()));
            Assert.False(l.RestReady || b.AdmissionReady);
            l.EndMethod(open, null);
        }
    }

    [Fact]
    public void AnAbortedLoadNeedsAFreshCleanLoadOnANewGame()
    {
        var (l, b, _) = Start();
        using (b)
        {
            Load(l, "colony", false); // loaded nothing: aborted
            l.TryReady(() => World(new object()));
            // An aborted load still opens the bridge's admission but not RestReady, and a world
            // change closes admission again.
            Assert.True(b.AdmissionReady && !l.RestReady);
            l.ObserveWorldChange();
            Assert.False(b.AdmissionReady);
            var game = new object();
            Load(l, "colony", true);
            l.TryReady(() => World(game));
            Assert.True(l.RestReady);
            l.ObserveWorldChange(); Load(l, "colony", true);
            // A clean load that lands on the same Game object as before is not accepted, so
            // RestReady stays off.
            l.TryReady(() => World(game)); // the same Game object again
            Assert.False(l.RestReady);
        }
    }

    [Fact]
    public void ScopesClosedOutOfOrderFaultForGood()
    {
        var (l, b, _) = Start();
        using (b)
        {
            var outer = l.BeginInner("a"); var inner = l.BeginSave("b");
            l.EndMethod(outer, null);
            // Closing the outer scope while the save inside it is open sets Sticky at once. It
            // holds through a later world change and clean load.
            Assert.True(l.Sticky);
            l.EndMethod(inner, null);
            l.ObserveWorldChange(); Load(l, "colony", true);
            l.TryReady(() => World(new object()));
            Assert.False(l.RestReady);
        }
    }

    [Fact]
    public void AnOuterLoadThatWrapsNoPreloadFaults()
    {
        var (l, b, _) = Start();
        using (b)
        {
            // An outer load with no preload wrapped inside faults when it closes.
            l.EndMethod(l.BeginOuter("colony"), null);
            Assert.True(l.Sticky);
        }
    }

    [Fact]
    public void WrappingAForeignActionFaultsButStillRunsIt()
    {
        var (l, b, _) = Start();
        using (b)
        {
            bool ran = false;
            var outer = l.BeginOuter("colony");
            // The wrapper still runs the action but sets Sticky.
            l.WrapPreload(() => ran = true)();
            Assert.True(ran && l.Sticky);
            l.EndMethod(outer, null);
        }
    }

    [Fact]
    public void ASaveCompletesWhenItsScribeCloses()
    {
        var (l, b, _) = Start();
        using (b)
        {
            var saver = new ScribeSaver();
            var save = l.BeginSave("colony");
            l.EndMethod(l.BeginScribe(saver, false, false), null);
            l.EndMethod(save, null);
            // Closing the save scope does not finish the save. It stays pending until the saver's
            // terminal scope closes, which ends it without a fault.
            Assert.True(l.Pending);
            l.EndMethod(l.BeginScribeTerminal(saver, false, false), null);
            Assert.False(l.Pending || l.Sticky);
        }
    }
}
