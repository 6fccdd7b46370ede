/*
 * Checks when MimicTargetRecovery.Observe reports giving up, given the time, the target, two flags
 * and a progress amount. With the third argument false it returns true once that has held for 2.5
 * s; a true third argument or a new target restarts that clock, and an earlier time moves its
 * start back. With both flags true and too little progress for 3 s it also gives up, while steady
 * progress or a NaN time gives false.
 */
using FalseFriend;
using Xunit;

public class MimicTargetRecoveryTests
{
    [Fact]
    public void UnreachableTargetGivesUpAfterGrace()
    {
        var recovery = new MimicTargetRecovery();
        Assert.False(recovery.Observe(0f, 1, false, false, 0f));
        Assert.False(recovery.Observe(2.4f, 1, false, false, 0f));
        // False since 0, so 2.4 is within the grace and 2.5 ends it.
        Assert.True(recovery.Observe(2.5f, 1, false, false, 0f));
    }

    [Fact]
    public void ReachingAgainOrAnotherTargetRestartsTheClock()
    {
        var recovery = new MimicTargetRecovery();
        recovery.Observe(0f, 1, false, false, 0f);
        recovery.Observe(2f, 1, true, false, 0f);
        Assert.False(recovery.Observe(3f, 1, false, false, 0f));
        // The true at 2 resets the clock, which runs again from 3, so 5.4 is still inside 3 + 2.5.
        Assert.False(recovery.Observe(5.4f, 1, false, false, 0f));
        Assert.False(recovery.Observe(6f, 2, false, false, 0f));
        Assert.False(recovery.Observe(5f, 2, false, false, 0f));
        Assert.False(recovery.Observe(7f, 2, false, false, 0f));
        // Giving up at 7.5 shows the clock counted from the earlier time 5, not from the switch to
        // target 2 at 6.
        Assert.True(recovery.Observe(7.5f, 2, false, false, 0f));
    }

    [Fact]
    public void StallWithoutProgressGivesUpAfterThreeSeconds()
    {
        var recovery = new MimicTargetRecovery();
        recovery.Observe(0f, 1, true, true, 0f);
        Assert.False(recovery.Observe(1f, 1, true, true, 0.04f));
        Assert.False(recovery.Observe(2f, 1, true, true, 0.07f));
        Assert.False(recovery.Observe(4.9f, 1, true, true, 0f));
        // The progress reported up to 2 holds off the stall until 2 + 3 = 5.
        Assert.True(recovery.Observe(5f, 1, true, true, 0f));
        var moving = new MimicTargetRecovery();
        // Moving 0.2 every half second never trips the stall over five seconds.
        for (int i = 0; i <= 10; i++) Assert.False(moving.Observe(i * 0.5f, 1, true, true, 0.2f));
        Assert.False(moving.Observe(float.NaN, 1, false, true, 0f));
    }
}
