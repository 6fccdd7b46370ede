/*
 * Checks MimicTargetPolicy: the static CanTarget rule, the 45 s lure clock per target, and Restore
 * from another copy's state. CanTarget refuses a target equal to the first argument unless the
 * third flag is set, refuses a negative target, and refuses whenever the fourth flag is false. The
 * lure clock starts at the first BeginLure, times out 45 s later unless LureSucceeded came first,
 * and resets when a new target is selected.
 */
using FalseFriend;
using Xunit;

public class MimicTargetPolicyTests
{
    [Fact]
    public void NeverTheWornPlayerUnlessSolo()
    {
        Assert.False(MimicTargetPolicy.CanTarget(2, 2, false, true));
        Assert.True(MimicTargetPolicy.CanTarget(2, 2, true, true));
        Assert.True(MimicTargetPolicy.CanTarget(2, 3, false, true));
        Assert.False(MimicTargetPolicy.CanTarget(2, 3, false, false));
        Assert.False(MimicTargetPolicy.CanTarget(2, -1, true, true));
    }

    [Fact]
    public void FortyFiveSecondsOfLuringCommitsOncePerTarget()
    {
        var policy = new MimicTargetPolicy();
        policy.SelectTarget(3);
        policy.BeginLure(10f);
        // A second BeginLure does not restart the clock: the timeout still falls at 10 + 45 = 55.
        policy.BeginLure(30f);
        Assert.False(policy.UpdateTimeout(54.9f));
        Assert.True(policy.UpdateTimeout(55f));
        // After the timeout the elapsed time stays at 45 rather than growing to 70.
        Assert.Equal(45f, policy.LureElapsed(80f));
        policy.LureSucceeded();
        Assert.True(policy.PursuitCommitted);
        policy.SelectTarget(4);
        Assert.False(policy.PursuitCommitted);
        // Selecting target 4 drops the commitment and reports -1 for no lure running.
        Assert.Equal(-1f, policy.LureElapsed(80f));
    }

    [Fact]
    public void SuccessfulLureStopsTheClock()
    {
        var policy = new MimicTargetPolicy();
        policy.SelectTarget(1);
        policy.BeginLure(0f);
        policy.LureSucceeded();
        // The clock stops at the success, so even 100 s later there is no timeout and the target
        // is kept.
        Assert.False(policy.UpdateTimeout(100f));
        Assert.Equal(1, policy.TargetActor);
    }

    [Fact]
    public void RestoreKeepsTheNewerState()
    {
        var policy = new MimicTargetPolicy();
        policy.SelectTarget(2);
        policy.BeginLure(0f);
        policy.Restore(2, 5f, false, 20f);
        // The local lure started at 0 is already 20 s old at 20, more than the restored 5, so the
        // local value is kept.
        Assert.Equal(20f, policy.LureElapsed(20f));
        policy.UpdateTimeout(45f);
        policy.Restore(2, -1f, false, 46f);
        // PursuitCommitted is true after the timeout at 45 and stays true through restores with -1
        // and with 50 s for the same target.
        Assert.True(policy.PursuitCommitted);
        policy.Restore(2, 50f, false, 47f);
        Assert.True(policy.PursuitCommitted);
        // A restore naming another target replaces it outright, with the lure restored as 10 s old
        // at 50.
        policy.Restore(5, 10f, false, 50f);
        Assert.Equal(5, policy.TargetActor);
        Assert.Equal(10f, policy.LureElapsed(50f));
        policy.Restore(-1, -1f, false, 51f);
        Assert.Equal(-1, policy.TargetActor);
    }
}
