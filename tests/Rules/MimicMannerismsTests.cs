/*
 * Runs MimicMannerisms for 3000 frames 0.02 s apart, 60 s in all, with the three Tick flags
 * switched on or off. With all flags true the walk both pauses and jumps at some point, never in
 * the same frame. A false first or second flag rules out pausing, jumping and snap turns, a false
 * third flag rules out jumps only, and a NaN time gives no pause.
 */
using FalseFriend;
using Xunit;

public class MimicMannerismsTests
{
    [Fact]
    public void DisguisedWalkPausesAndJumpsOnlyWhenAllowed()
    {
        var mannerisms = new MimicMannerisms(3);
        bool paused = false, jumped = false;
        for (int frame = 0; frame < 3000; frame++)
        {
            MannerismFrame result = mannerisms.Tick(frame * 0.02f, true, true, true);
            paused |= result.Paused;
            jumped |= result.JumpTriggered;
            Assert.False(result.Paused && result.JumpTriggered);
        }
        Assert.True(paused);
        Assert.True(jumped);
    }

    [Fact]
    public void UndisguisedOrStillNeverPausesOrJumps()
    {
        var undisguised = new MimicMannerisms(3);
        var still = new MimicMannerisms(3);
        var grounded = new MimicMannerisms(3);
        for (int frame = 0; frame < 3000; frame++)
        {
            float now = frame * 0.02f;
            MannerismFrame a = undisguised.Tick(now, false, true, true);
            MannerismFrame b = still.Tick(now, true, false, true);
            MannerismFrame c = grounded.Tick(now, true, true, false);
            Assert.False(a.Paused || a.JumpTriggered || a.SnapTurn);
            Assert.False(b.Paused || b.JumpTriggered || b.SnapTurn);
            Assert.False(c.JumpTriggered);
        }
        Assert.False(new MimicMannerisms(1).Tick(float.NaN, true, true, true).Paused);
    }
}
