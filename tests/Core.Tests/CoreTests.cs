/*
 * Xunit tests pin down the offline-only policy, the JSON wire codec and the engine bridge's
 * admission gate. The bridge tests run work synchronously through Submit. It enqueues a Work
 * stamped with the bridge's current session generation, pumps once and blocks on that work's
 * completion, so each assertion sees the reply to exactly that request. Admission state carries
 * across calls within one test: a hello must be accepted in single-player mode before reads or
 * changes run, and an invalidated session needs a fresh hello.
 */
using System;
using System.IO;
using GarvaRel.Access;
using GarvaRel.Modules;
using Xunit;

public class OfflinePolicyTests
{
    /// <summary>
    /// Probe must map both a throwing probe and an out-of-range enum value to Unknown instead of
    /// propagating or passing them through; a defined mode comes back unchanged.
    /// </summary>
    [Fact]
    public void ProbeFailsClosed()
    {
        Assert.Equal(PlayMode.Unknown, OfflinePolicy.Probe(() => throw new Exception()));
        Assert.Equal(PlayMode.Unknown, OfflinePolicy.Probe(() => (PlayMode)99));
        Assert.Equal(PlayMode.SinglePlayer, OfflinePolicy.Probe(() => PlayMode.SinglePlayer));
    }

    /// <summary>
    /// Each non-single-player mode must throw OfflineOnlyException carrying the refused mode, while
    /// SinglePlayer returns without throwing.
    /// </summary>
    [Theory]
    [InlineData(PlayMode.Unknown)]
    [InlineData(PlayMode.Online)]
    [InlineData(PlayMode.Loading)]
    public void DemandRefusesAllButSinglePlayer(PlayMode mode)
    {
        Assert.Equal(mode, Assert.Throws<OfflineOnlyException>(() => OfflinePolicy.Demand(mode)).Mode);
        OfflinePolicy.Demand(PlayMode.SinglePlayer);
    }

    /// <summary>
    /// Rows change one input from the single-player case of no lobby, host, one client, one player
    /// and local. A nonzero lobby, not being host, or an extra client or player yields Online. A
    /// non-local session yields Unknown, also with zero counts.
    /// </summary>
    [Theory]
    [InlineData(7UL, true, 1, 1, true, PlayMode.Online)]
    [InlineData(0UL, false, 1, 1, true, PlayMode.Online)]
    [InlineData(0UL, true, 2, 1, true, PlayMode.Online)]
    [InlineData(0UL, true, 1, 2, true, PlayMode.Online)]
    [InlineData(0UL, true, 1, 1, true, PlayMode.SinglePlayer)]
    [InlineData(0UL, true, 1, 1, false, PlayMode.Unknown)]
    [InlineData(0UL, true, 0, 0, false, PlayMode.Unknown)]
    public void Schedule(ulong lobby, bool host, int clients, int players, bool local, PlayMode expected)
        => Assert.Equal(expected, OfflinePolicy.Schedule(lobby, host, clients, players, local));

    /// <summary>
    /// In these cases Unknown comes back when the first flag is false, and with the first flag set
    /// the third flag chooses between Online and SinglePlayer.
    /// </summary>
    [Fact]
    public void Unreal()
    {
        Assert.Equal(PlayMode.Unknown, OfflinePolicy.Unreal(false, false, false));
        Assert.Equal(PlayMode.Online, OfflinePolicy.Unreal(true, false, true));
        Assert.Equal(PlayMode.SinglePlayer, OfflinePolicy.Unreal(true, false, false));
    }

    /// <summary>
    /// Every PlayMode must survive Wire then Parse. Parse refuses the enum name "SinglePlayer"
    /// itself, so the wire spelling differs from the C# name and unrecognised text becomes Unknown.
    /// </summary>
    [Fact]
    public void WireRoundTrips()
    {
        foreach (PlayMode mode in Enum.GetValues(typeof(PlayMode)))
            Assert.Equal(mode, OfflinePolicy.Parse(OfflinePolicy.Wire(mode)));
        Assert.Equal(PlayMode.Unknown, OfflinePolicy.Parse("SinglePlayer"));
    }
}

public class WireCodecTests
{
    [Fact]
    public void ReadsValidRequest()
    {
        // A request with every field present reads back field for field, with Protocol as an
        // integer and Amount as a double.
        var r = WireCodec.Read("{\"Type\":\"action\",\"Id\":\"cash\",\"Game\":\"g\",\"Operation\":\"Add\",\"Protocol\":2,\"Enabled\":true,\"Amount\":2.5}");
        Assert.Equal(("action", "cash", "g", "Add", 2, true, 2.5), (r.Type, r.Id, r.Game, r.Operation, r.Protocol, r.Enabled, r.Amount));
    }

    /// <summary>
    /// Rows cover a duplicate key, an unknown key, 2.0 where an integer belongs, a string where a
    /// number belongs, trailing content after the object, and nested objects; any exception counts
    /// as refusal.
    /// </summary>
    [Theory]
    [InlineData("{\"Type\":\"a\",\"Type\":\"b\"}")]
    [InlineData("{\"Type\":\"a\",\"Other\":1}")]
    [InlineData("{\"Protocol\":2.0}")]
    [InlineData("{\"Amount\":\"1\"}")]
    [InlineData("{\"Type\":\"a\"} {}")]
    [InlineData("{\"Type\":{\"a\":{}}}")]
    public void RefusesMalformed(string input) => Assert.ThrowsAny<Exception>(() => WireCodec.Read(input));

    /// <summary>
    /// Input over the reader's length limit, here a 4096-character Id, must fail with IOException
    /// rather than any other exception type.
    /// </summary>
    [Fact]
    public void RefusesOversize() =>
        Assert.Throws<IOException>(() => WireCodec.Read("{\"Id\":\"" + new string('x', 4096) + "\"}"));

    [Fact]
    public void WritesReply()
    {
        // The expected text fixes key order and defaults: unset strings as empty, a null Active as
        // an empty array, Mode as unknown, Protocol 2 and OfflinePolicyVersion 1, and Result with
        // a decimal point, so 3 becomes 3.0.
        var reply = new Reply { Ok = false, ErrorCode = "loading", Game = "g", Active = null, Result = 3 };
        reply.Values["cash"] = 1.5;
        Assert.Equal("{\"Ok\":false,\"Error\":\"\",\"ErrorCode\":\"loading\",\"Game\":\"g\",\"Mode\":\"unknown\",\"Version\":\"\",\"Protocol\":2,\"OfflinePolicyVersion\":1,\"Capabilities\":[],\"Active\":[],\"Values\":{\"cash\":1.5},\"Result\":3.0}",
            WireCodec.Write(reply));
        // NaN has no JSON form, so writing it must throw IOException instead of emitting invalid
        // text.
        reply.Result = double.NaN;
        Assert.Throws<IOException>(() => WireCodec.Write(reply));
    }
}

public class EngineBridgeTests
{
    /// <summary>
    /// Current value 10 with bounds 0 and 12: Set replaces (5), Add sums (10+2=12, exactly the
    /// upper bound), Subtract takes away (10-10=0, exactly the lower bound), so both bounds are
    /// inclusive.
    /// </summary>
    [Theory]
    [InlineData("Set", 5, 5)]
    [InlineData("Add", 2, 12)]
    [InlineData("Subtract", 10, 0)]
    public void ChangeApplies(string operation, double amount, double expected) =>
        Assert.Equal(expected, EngineBridge.Change(10, new Request { Operation = operation, Amount = amount }, 0, 12, true));

    /// <summary>
    /// Refused cases: a negative or NaN amount, an unknown operation, results outside 0..12
    /// (10+3=13, 10-11=-1), and Set 0.5 although it lies inside the bounds.
    /// </summary>
    [Theory]
    [InlineData("Add", -1)]
    [InlineData("Add", double.NaN)]
    [InlineData("Times", 1)]
    [InlineData("Add", 3)]
    [InlineData("Subtract", 11)]
    [InlineData("Set", 0.5)]
    public void ChangeRefuses(string operation, double amount) =>
        Assert.Throws<ArgumentException>(() => EngineBridge.Change(10, new Request { Operation = operation, Amount = amount }, 0, 12, true));

    /// <summary>
    /// Pump must answer the work before Task.Result is read, or the test blocks; a null ticket
    /// submits without an admission ticket.
    /// </summary>
    internal static Reply Submit(EngineBridge bridge, Request request, AdmissionTicket ticket = null)
    {
        var work = new EngineBridge.Work { Request = request, Generation = bridge.SessionGeneration, Ticket = ticket };
        bridge.queue.Enqueue(work);
        bridge.Pump();
        return work.Done.Task.Result;
    }

    [Fact]
    public void AdmitsOnlyAfterSinglePlayerIsObserved()
    {
        // The probe lambda captures mode, so reassigning it changes what the bridge observes on
        // the next request.
        var mode = PlayMode.Loading;
        int executed = 0, stops = 0;
        using var bridge = new EngineBridge("g", r => { executed++; return new Reply { Result = 8 }; }, () => stops++, () => mode);
        var hello = new Request { Type = "hello", Game = "g", Protocol = 2 };
        // In Loading mode the hello is refused with ErrorCode loading and nothing executes.
        var refused = Submit(bridge, hello);
        Assert.Equal(("loading", false, 0), (refused.ErrorCode, refused.Ok, executed));
        mode = PlayMode.SinglePlayer;
        // The generation that saw a non-single-player mode stays blocked, with the mode that blocked it.
        Assert.Equal("loading", Submit(bridge, hello).ErrorCode);
        // Invalidating starts a new generation: a read before the fresh hello is refused, and the
        // hello then succeeds because mode is now SinglePlayer.
        bridge.InvalidateSession();
        Assert.Contains("Einzelspieler-Verbindung", Submit(bridge, new Request { Type = "read" }).Error);
        Assert.True(Submit(bridge, hello).Ok);
        var read = Submit(bridge, new Request { Type = "read" });
        // The reply reports the bridge's game, protocol and wire mode alongside the executor's
        // Result of 8.
        Assert.Equal((true, 8.0, "singleplayer", "g", 2), (read.Ok, read.Result, read.Mode, read.Game, read.Protocol));
        mode = PlayMode.Online;
        Assert.Equal("offline_only", Submit(bridge, new Request { Type = "read" }).ErrorCode);
        // The total of 2 is the accepted hello and read, so no refused request reached the
        // executor.
        Assert.Equal(2, executed);
        Assert.True(stops > 0);
    }

    [Fact]
    public void StopIsAnsweredInAnyMode()
    {
        // Stop bypasses the single-player gate: with the probe fixed at Online it still succeeds,
        // reports the mode and calls the stop callback.
        int stops = 0;
        using var bridge = new EngineBridge("g", r => new Reply(), () => stops++, () => PlayMode.Online);
        var reply = Submit(bridge, new Request { Type = "stop" });
        Assert.Equal((true, "online"), (reply.Ok, reply.Mode));
        Assert.True(stops > 0);
    }

    [Fact]
    public void ABackgroundHelloNeedsACurrentTicket()
    {
        // Submit passes no ticket, so BackgroundHello never runs (taken stays 0),
        // BackgroundHelloFailed runs once and the reply carries the expiry error.
        int failed = 0, taken = 0;
        using var bridge = new EngineBridge("g", r => new Reply(), () => { }, () => PlayMode.SinglePlayer);
        bridge.BackgroundHello = t => taken++; bridge.BackgroundHelloFailed = t => failed++; bridge.BackgroundHelloConfirmed = t => true;
        var reply = Submit(bridge, new Request { Type = "hello", Game = "g", Protocol = 2 });
        Assert.Equal((false, "HELLO expired before background admission.", 0, 1), (reply.Ok, reply.Error, taken, failed));
    }

    [Fact]
    public void WorkWhoseExecuteThrowsSaveBusyIsAnsweredSaveBusy()
    {
        // The executor accepts hello but throws on every other type, so the session is admitted
        // first and only the change meets the exception, which becomes save_busy while still
        // reporting the mode.
        using var bridge = new EngineBridge("g", r => r.Type == "hello" ? new Reply() : throw new SaveBusyException(), () => { }, () => PlayMode.SinglePlayer);
        Submit(bridge, new Request { Type = "hello", Game = "g", Protocol = 2 });
        var reply = Submit(bridge, new Request { Type = "change" });
        Assert.Equal((false, "save_busy", "singleplayer"), (reply.Ok, reply.ErrorCode, reply.Mode));
    }

    [Fact]
    public void WorkWhoseExecuteThrowsTerminalPartialIsAnsweredTerminalPartial()
    {
        // Same shape as the save-busy case: a TerminalPartial from execute becomes
        // terminal_partial, with the exception's text passed through as Error.
        using var bridge = new EngineBridge("g", r => r.Type == "hello" ? new Reply() : throw new TerminalPartial("effect_unmarked"), () => { }, () => PlayMode.SinglePlayer);
        Submit(bridge, new Request { Type = "hello", Game = "g", Protocol = 2 });
        var reply = Submit(bridge, new Request { Type = "change" });
        Assert.Equal((false, "terminal_partial", "effect_unmarked", "singleplayer"), (reply.Ok, reply.ErrorCode, reply.Error, reply.Mode));
    }

    [Fact]
    public void AToggleTicketOutlivesRetireActions()
    {
        using var bridge = new EngineBridge("g", r => new Reply(), () => { }, () => PlayMode.SinglePlayer);
        Submit(bridge, new Request { Type = "hello", Game = "g", Protocol = 2 });
        // The ticket is minted from the current generation and action epoch with an unlimited
        // expiry, and a toggle carrying it must still succeed after RetireActions.
        var ticket = new AdmissionTicket(bridge, null, bridge.SessionGeneration, 1, 0, 0, 1, long.MaxValue, true, bridge.CurrentActionEpoch);
        bridge.RetireActions();
        var reply = Submit(bridge, new Request { Type = "toggle", Id = "x", Enabled = true }, ticket);
        Assert.Equal((true, ""), (reply.Ok, reply.ErrorCode));
    }

    [Fact]
    public void GuardedAdmissionWaitsForReady()
    {
        // With the sixth argument true the bridge starts not ready. Only the exact epoch returned
        // by SuspendUntilReady marks it ready, and epoch - 1 is refused.
        using var bridge = new EngineBridge("g", r => new Reply(), () => { }, () => PlayMode.SinglePlayer, null, true);
        Assert.False(bridge.AdmissionReady);
        long epoch = bridge.SuspendUntilReady();
        Assert.False(bridge.TryMarkReady(epoch - 1));
        Assert.True(bridge.TryMarkReady(epoch));
        Assert.True(bridge.AdmissionReady);
        // A null ticket is not current even once ready, and a bridge built without the guard flag
        // refuses SuspendUntilReady with InvalidOperationException.
        Assert.False(bridge.IsAdmissionCurrent(null));
        Assert.Throws<InvalidOperationException>(() => new EngineBridge("g", null, () => { }, null).SuspendUntilReady());
    }
}
