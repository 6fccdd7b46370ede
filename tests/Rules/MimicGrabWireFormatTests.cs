/*
 * Checks MimicGrabWireFormat.TryRead against packets built by Hold; the numbers after the packet
 * are the sender, the expected level and the expected incarnation. A read request carries the
 * sender, serial, held flag, grip and pull, and a packet is refused for a wrong level, incarnation
 * or kind, a double, NaN or distant coordinate, sender 0, or a short array.
 */
using FalseFriend;
using Xunit;

public class MimicGrabWireFormatTests
{
    // The shape MimicNetwork.SendGrabHold raises: protocol, kind 7, level, incarnation, serial, held, grip, pull.
    static object[] Hold(int level = 3, int incarnation = 2, int kind = 7, object gripX = null, float pullZ = 4f) =>
        new object[] { "FalseFriend/1", kind, level, incarnation, 5, true, gripX ?? 1f, 2f, 3f, 1.5f, 2.5f, pullZ };

    [Fact]
    public void ReadsTheHoldSendGrabHoldBuilds()
    {
        Assert.True(MimicGrabWireFormat.TryRead(Hold(), 4, 3, 2, out MimicGrabRequest request));
        Assert.Equal(4, request.Sender);
        Assert.Equal(5, request.Serial);
        Assert.True(request.Held);
        Assert.Equal(1f, request.GripX);
        Assert.Equal(4f, request.PullZ);
    }

    [Fact]
    public void RefusesOtherLevelIncarnationKindTypesAndPoints()
    {
        Assert.False(MimicGrabWireFormat.TryRead(Hold(level: 4), 4, 3, 2, out _));
        Assert.False(MimicGrabWireFormat.TryRead(Hold(incarnation: 1), 4, 3, 2, out _));
        Assert.False(MimicGrabWireFormat.TryRead(Hold(kind: 0), 4, 3, 2, out _));
        // A double 1.0 in the grip slot is refused although the value matches, so the reader wants
        // a boxed float, not any number.
        Assert.False(MimicGrabWireFormat.TryRead(Hold(gripX: 1.0), 4, 3, 2, out _));
        Assert.False(MimicGrabWireFormat.TryRead(Hold(gripX: float.NaN), 4, 3, 2, out _));
        Assert.False(MimicGrabWireFormat.TryRead(Hold(pullZ: 20000f), 4, 3, 2, out _));
        // Sender 0 is refused even with a well-formed packet.
        Assert.False(MimicGrabWireFormat.TryRead(Hold(), 0, 3, 2, out _));
        Assert.False(MimicGrabWireFormat.TryRead(new object[] { "FalseFriend/1", 7, 3 }, 4, 3, 2, out _));
    }
}
