/*
 * Tests the known toggle-off path and the ordinary save lease on guarded bridges built with an
 * extra object argument.
 */
using GarvaRel.Access;
using GarvaRel.Modules;
using Xunit;

/// <summary>The members part 036 brought into the core: the known toggle-off path and the save lease.</summary>
public class SaveBusyBridgeTests
{
    [Fact]
    public void AKnownToggleOffNeedsAnAuthenticatedUnconsumedTicketAndNeverReachesExecute()
    {
        int executed = 0;
        using var bridge = new EngineBridge("g", r => { executed++; return new Reply(); }, () => { }, () => PlayMode.SinglePlayer, null, true, new object());
        // Disabling toggles count as known toggle-off; with no authenticated ticket the request is
        // refused with off_provenance_expired and execute never runs.
        bridge.KnownToggleOff = r => r.Type == "toggle" && !r.Enabled;
        var reply = EngineBridgeTests.Submit(bridge, new Request { Type = "toggle", Id = "x", Enabled = false });
        Assert.Equal((false, "off_provenance_expired", 0), (reply.Ok, reply.Error, executed));
    }

    [Fact]
    public void NoSaveLeaseWithoutACurrentConfirmedSession()
    {
        using var bridge = new EngineBridge("g", r => new Reply(), () => { }, () => PlayMode.SinglePlayer, null, true, new object());
        long origin = bridge.CurrentActionEpoch;
        // One begin/end save pair advances the action epoch by one, yet without a confirmed
        // session a null ticket gets neither a renewed lease nor a binding.
        bridge.BeginOrdinarySave(); bridge.EndOrdinarySave();
        Assert.Equal(origin + 1, bridge.CurrentActionEpoch);
        Assert.Null(bridge.RenewOrdinarySaveLease(null, origin));
        Assert.False(bridge.IsSaveLeaseBound(null, origin));
    }
}
