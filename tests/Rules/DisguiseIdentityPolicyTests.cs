/*
 * Checks that DisguiseIdentityPolicy allows a replacement only after a Bind followed by
 * Observe(false) and then Observe(true), and that each new Bind withdraws it.
 */
using FalseFriend;
using Xunit;

public class DisguiseIdentityPolicyTests
{
    [Fact]
    public void ReplacementOnlyAfterTheWornPlayerWasSeenAliveThenDied()
    {
        var policy = new DisguiseIdentityPolicy();
        policy.Observe(true);
        Assert.False(policy.ReplacementAllowed);
        policy.Bind(false);
        policy.Observe(false);
        Assert.False(policy.ReplacementAllowed);
        policy.Observe(true);
        Assert.True(policy.ReplacementAllowed);
        // Bind(true) clears the permission, and an Observe(true) straight after it is not enough;
        // an Observe(false) must come first.
        policy.Bind(true);
        policy.Observe(true);
        Assert.False(policy.ReplacementAllowed);
        policy.Observe(false);
        policy.Observe(true);
        Assert.True(policy.ReplacementAllowed);
    }
}
