/*
 * Tests ClaimFence, which hands out tickets for a ready source and an attached connection and
 * carries claims on an int array from acceptance through the store to the finish. It also covers
 * the DeferredBridge that pumps queued work against the fence, the raw-unit arithmetic in
 * YieldUnits, World capture and NativeHooks.Install. Fixture.Ready builds the state most tests
 * need: a source born and completed, then one attached connection. Fixture.Claim takes a ticket on
 * that connection and wraps it in a claim of 25 raw units on slot 0, so a slot holding 100 goes to
 * 125.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using GarvaRel.Modules;
using GarvaRel.OldWorld;
using Xunit;

static class Fixture
{
    /// <summary>
    /// Two seconds ahead in Stopwatch ticks, far enough that a ticket does not expire during a
    /// test.
    /// </summary>
    internal static long Soon => Stopwatch.GetTimestamp() + 2L * Stopwatch.Frequency;

    /// <summary>A ready source with one attached connection.</summary>
    internal static (ClaimFence, object) Ready()
    {
        // NewSource returns the birth value that must be handed back to CompleteSource; only then
        // does an attached connection let Take succeed.
        var fence = new ClaimFence(); var source = new object(); var connection = new object();
        Assert.True(fence.CompleteSource(source, fence.NewSource(source)));
        fence.AttachConnection(connection);
        return (fence, connection);
    }

    /// <summary>
    /// After the array come the slot 0 and the amount 25; the values 3, 7 and 179 are the ones the
    /// Accept calls below repeat.
    /// </summary>
    internal static ClaimFence.Claim Claim(ClaimFence fence, object connection, int[] array, object server = null) =>
        new ClaimFence.Claim(fence.Take(connection, Soon), server ?? "server", "game", "player", "data", array, 0, 25, 3, 7, 179);
}

public class ClaimFenceTests
{
    [Fact]
    public void TicketsNeedAReadySourceAndTheAttachedConnection()
    {
        // An attached connection alone is not enough: without a completed source, Take returns
        // null.
        var fence = new ClaimFence(); var connection = new object();
        fence.AttachConnection(connection);
        Assert.Null(fence.Take(connection, Fixture.Soon));
        var (ready, live) = Fixture.Ready();
        // Take refuses a connection that was never attached and a deadline already past.
        Assert.Null(ready.Take(new object(), Fixture.Soon));
        Assert.Null(ready.Take(live, Stopwatch.GetTimestamp() - 1));
        var ticket = ready.Take(live, Fixture.Soon);
        Assert.True(ready.Current(ticket, false));
        ready.AttachConnection(live); // a new attach of the same token is a new birth
        // Reattaching the same connection invalidates tickets issued under the earlier attach.
        Assert.False(ready.Current(ticket, false));
    }

    [Fact]
    public void RetireCancelAndSaveMakeTicketsStale()
    {
        var (fence, connection) = Fixture.Ready();
        // Canceling intents, beginning a save and retiring each make an outstanding ticket stale.
        // A save also hides the stores and refuses FinishSave for another source, and after Retire
        // the fence is not Ready and issues no tickets.
        var a = fence.Take(connection, Fixture.Soon); fence.CancelIntents();
        Assert.False(fence.Current(a, false));
        var b = fence.Take(connection, Fixture.Soon); fence.BeginSave();
        Assert.False(fence.Current(b, false) || fence.StoresAvailable);
        Assert.False(fence.FinishSave(new object(), fence.Epoch));
        var c = fence.Take(connection, Fixture.Soon); fence.Retire();
        Assert.False(fence.Current(c, false) || fence.Ready);
        Assert.Null(fence.Take(connection, Fixture.Soon));
    }

    [Fact]
    public void OnlyTheCurrentConnectionDisconnects()
    {
        var (fence, connection) = Fixture.Ready();
        // Disconnecting an object that is not the attached connection changes nothing.
        fence.Disconnect(new object());
        Assert.NotNull(fence.Take(connection, Fixture.Soon));
        fence.Disconnect(connection);
        Assert.Null(fence.Take(connection, Fixture.Soon));
    }

    [Fact]
    public void AClaimAddsItsRawAmountWithinTheIntRange()
    {
        var (fence, connection) = Fixture.Ready();
        var claim = Fixture.Claim(fence, connection, new[] { 100 });
        // Worked: slot 0 holds 100 and the claim adds 25, so Before is 100 and After is 125.
        Assert.Equal((100, 125), (claim.Before, claim.After));
        // Refused: int.MaxValue - 5 plus 20 would pass int.MaxValue, index 1 lies beyond a
        // one-element array, and an amount of 0 is not accepted.
        Assert.Throws<ArgumentException>(() => new ClaimFence.Claim(null, null, null, null, null, new[] { int.MaxValue - 5 }, 0, 20, 0, 0, 179));
        Assert.Throws<ArgumentException>(() => new ClaimFence.Claim(null, null, null, null, null, new[] { 1 }, 1, 20, 0, 0, 179));
        Assert.Throws<ArgumentException>(() => new ClaimFence.Claim(null, null, null, null, null, new[] { 1 }, 0, 0, 0, 0, 179));
    }

    [Fact]
    public void APacketBelongsToOneClaimAndNotWhilePolling()
    {
        var (fence, connection) = Fixture.Ready();
        var claim = Fixture.Claim(fence, connection, new[] { 1 }); var packet = new byte[] { 1 };
        // RegisterPacket is refused during a transport poll. After the poll ends with true, it
        // binds the packet to one claim, which FindPacket returns by reference, and neither
        // another claim for that packet nor another packet for that claim is taken.
        fence.BeginTransportPoll();
        Assert.False(fence.RegisterPacket(claim, packet));
        fence.EndTransportPoll(true);
        Assert.True(fence.RegisterPacket(claim, packet));
        Assert.Same(claim, fence.FindPacket(packet));
        Assert.False(fence.RegisterPacket(Fixture.Claim(fence, connection, new[] { 1 }), packet));
        Assert.False(fence.RegisterPacket(claim, new byte[] { 2 }));
    }

    [Fact]
    public void AnAcceptedClaimStoresOnceAndFinishes()
    {
        var (fence, connection) = Fixture.Ready();
        var array = new[] { 100 }; var claim = Fixture.Claim(fence, connection, array); bool? completed = null; claim.Complete = ok => completed = ok;
        Assert.False(fence.Accept(claim, "server", "game", 4, 3, 3, 7, 179, 25, () => true)); // not the local connection
        Assert.False(fence.Accept(claim, "server", "game", int.MaxValue, 3, 4, 7, 179, 25, () => true)); // target is not the sender
        // Only the matching call is accepted, and an identical second call is refused, so a claim
        // is accepted just once.
        Assert.True(fence.Accept(claim, "server", "game", int.MaxValue, 3, 3, 7, 179, 25, () => true));
        Assert.False(fence.Accept(claim, "server", "game", int.MaxValue, 3, 3, 7, 179, 25, () => true));
        // The slot is written to 125 between EnterStore and LeaveStore. Finish with true then
        // calls Complete with true and leaves the ticket terminal and consumed.
        fence.EnterStore(claim, "player", "data", array, 0, 125, () => true);
        array[0] = 125; fence.LeaveStore(claim, 125);
        fence.Finish(claim, true, () => true);
        Assert.True(completed == true && claim.Ticket.Terminal && claim.Ticket.Consumed);
    }

    [Fact]
    public void AStoreIntoAChangedSlotIsRefusedAndTheClaimFails()
    {
        var (fence, connection) = Fixture.Ready();
        var array = new[] { 100 }; var claim = Fixture.Claim(fence, connection, array); bool? completed = null; claim.Complete = ok => completed = ok;
        Assert.True(fence.Accept(claim, "server", "game", int.MaxValue, 3, 3, 7, 179, 25, () => true));
        // The slot changed from 100 to 101 after acceptance, so EnterStore throws
        // RetiredClaimException.
        array[0] = 101;
        Assert.Throws<RetiredClaimException>(() => fence.EnterStore(claim, "player", "data", array, 0, 125, () => true));
        Assert.True(Monitor.TryEnter(fence.Gate)); Monitor.Exit(fence.Gate); // the gate was released
        // After Fail, Finish reports false through Complete even though it is passed true.
        fence.Fail(claim); fence.Finish(claim, true, () => true);
        Assert.True(completed == false && claim.Failed);
    }

    [Fact]
    public void ATransportPollWithAPeerOrUnbalancedRetires()
    {
        var (fence, _) = Fixture.Ready();
        // Ending a poll that was never begun takes the fence out of Ready, and so does a begun
        // poll ended with false.
        fence.EndTransportPoll(true);
        Assert.False(fence.Ready);
        (fence, _) = Fixture.Ready();
        fence.BeginTransportPoll(); fence.EndTransportPoll(false);
        Assert.False(fence.Ready);
    }
}

public class DeferredBridgeTests
{
    static Reply Submit(DeferredBridge bridge, DeferredBridge.Work work)
    {
        // Reaches the private queue by reflection, enqueues the work, pumps once on this thread,
        // then reads the reply that Pump set on Done.
        var queue = (ConcurrentQueue<DeferredBridge.Work>)typeof(DeferredBridge).GetField("queue", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bridge);
        queue.Enqueue(work); bridge.Pump();
        return work.Done.Task.Result;
    }

    /// <summary>
    /// Every work item carries the Soon deadline.
    /// </summary>
    static DeferredBridge.Work Work(string type, ClaimFence.Ticket ticket, string id = "") =>
        new DeferredBridge.Work { Request = new Request { Type = type, Id = id }, Ticket = ticket, Deadline = Fixture.Soon };

    [Fact]
    public void StopNeedsNoTicketAndReportsLoadingWhileNotReady()
    {
        int stops = 0;
        // The arguments are the fence, a reader, a dispatcher, a stop callback and null; the using
        // declaration disposes the bridge at the end of the test.
        using var bridge = new DeferredBridge(new ClaimFence(), r => new Reply(), w => { }, () => stops++, null);
        var reply = Submit(bridge, Work("stop", null));
        // Stop needs no ticket: it calls the stop callback once and answers Ok, with mode loading
        // and game oldworld, for a fence that never became ready.
        Assert.Equal((true, "loading", "oldworld", 1), (reply.Ok, reply.Mode, reply.Game, stops));
    }

    [Fact]
    public void ReadAnswersOnlyForACurrentTicket()
    {
        var (fence, connection) = Fixture.Ready();
        using var bridge = new DeferredBridge(fence, r => new Reply { Result = 4 }, w => { }, () => { }, null);
        // A read without a ticket is refused as expired; with a current ticket it returns the
        // reader's Result of 4 with protocol 2, and an unknown type gets the exact unknown-request
        // error.
        Assert.Contains("abgelaufen", Submit(bridge, Work("read", null)).Error);
        var reply = Submit(bridge, Work("read", fence.Take(connection, Fixture.Soon)));
        Assert.Equal((true, 4.0, 2), (reply.Ok, reply.Result, reply.Protocol));
        Assert.Equal("Unbekannte Traineranfrage.", Submit(bridge, Work("toggle", fence.Take(connection, Fixture.Soon))).Error);
    }

    [Fact]
    public void AnActionDuringASaveIsDroppedUndispatched()
    {
        var (fence, connection) = Fixture.Ready();
        int dispatched = 0;
        using var bridge = new DeferredBridge(fence, r => new Reply(), w => dispatched++, () => { }, null);
        // With a save begun, the action is never dispatched, its ticket ends terminal and it no
        // longer counts as current.
        fence.BeginSave();
        var work = Work("action", fence.Take(connection, Fixture.Soon), "resource-add-50");
        var reply = Submit(bridge, work);
        // Every action reply without a confirmed claim reads as not confirmed (DeferredBridge.Complete).
        Assert.Equal((false, 0, true), (reply.Ok, dispatched, work.Ticket.Terminal));
        Assert.False(fence.Current(work.Ticket, true));
    }

    [Fact]
    public void AnActionReplyNeedsItsClaimConfirmed()
    {
        var (fence, connection) = Fixture.Ready();
        DeferredBridge bridge = null;
        // bridge is declared before the lambda so the lambda can capture it; the dispatcher
        // completes the work with Ok and 50, yet the reply still fails because no claim was
        // confirmed.
        bridge = new DeferredBridge(fence, r => new Reply(), w => bridge.Complete(w, new Reply { Ok = true, Result = 50 }), () => { }, null);
        using (bridge)
        {
            var reply = Submit(bridge, Work("action", fence.Take(connection, Fixture.Soon), "resource-add-50"));
            Assert.False(reply.Ok);
            Assert.Contains("nicht vollständig bestätigt", reply.Error);
        }
    }
}

public class YieldUnitsTests
{
    /// <summary>
    /// With these flags and matching yield names, adding 50 to a stockpile of 1200 gives a raw
    /// addition of 500.
    /// </summary>
    [Fact]
    public void AddsANationalStockpiledYieldInRawUnits() =>
        Assert.Equal(500, YieldUnits.RawAddition(1200, 50, true, true, false, 2, 10, "YIELD_X", "YIELD_X"));

    [Fact]
    public void RefusesOtherYieldsSlotsAndOverflow()
    {
        // InvalidOperationException for each of the first three flags in the other state, for a
        // fourth argument equal to the fifth and for differing names; an addition that would
        // overflow near int.MaxValue throws ArgumentException.
        Assert.Throws<InvalidOperationException>(() => YieldUnits.RawAddition(0, 50, false, true, false, 2, 10, "Y", "Y"));
        Assert.Throws<InvalidOperationException>(() => YieldUnits.RawAddition(0, 50, true, false, false, 2, 10, "Y", "Y"));
        Assert.Throws<InvalidOperationException>(() => YieldUnits.RawAddition(0, 50, true, true, true, 2, 10, "Y", "Y"));
        Assert.Throws<InvalidOperationException>(() => YieldUnits.RawAddition(0, 50, true, true, false, 10, 10, "Y", "Y"));
        Assert.Throws<InvalidOperationException>(() => YieldUnits.RawAddition(0, 50, true, true, false, 2, 10, "Y", "Z"));
        Assert.Throws<ArgumentException>(() => YieldUnits.RawAddition(int.MaxValue - 10, 5000, true, true, false, 2, 10, "Y", "Y"));
    }
}

public class WorldTests
{
    [Fact]
    public void WithoutItsPathsAWaveIsNeverCapturedOrOffered()
    {
        // A source entered with this id is pure, yet World cannot capture it, so read answers
        // loading with no capabilities and nothing is available.
        var fence = new ClaimFence(); var source = new SourceLedger(fence, Environment.CurrentManagedThreadId);
        var world = new World(fence, source, Environment.CurrentManagedThreadId);
        source.Enter(6442, new object(), new object[0], Raw.State);
        Assert.True(source.Pure(source.Current));
        Assert.False(world.Capture(source.Current));
        var reply = world.Read(new Request { Type = "read" });
        Assert.Equal(("loading", 0), (reply.Mode, reply.Capabilities.Length));
        Assert.False(world.Available(null, 0));
    }
}

public class NativeHooksTests
{
    /// <summary>
    /// Install throws KeyNotFoundException when the id it looks up has no bound row.
    /// </summary>
    [Fact]
    public void InstallRefusesAnIdWithoutABoundRow() =>
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => NativeHooks.Install(new HarmonyLib.Harmony("test.oldworld")));
}
