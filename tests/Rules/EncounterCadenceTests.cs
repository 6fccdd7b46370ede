/*
 * Checks EncounterCadence with explicit times: Begin's first flag decides whether any attempt can
 * happen, and its last two numbers set when attempts start (10 plus 2 gives 12). A true second
 * argument to ShouldAttempt blocks an attempt, and FailedAttempt pushes the next one a second
 * later. Observe going from true to false sets a new start at its time plus its delay, and Clear
 * stops attempts altogether.
 */
using FalseFriend;
using Xunit;

public class EncounterCadenceTests
{
    [Fact]
    public void IneligibleRoundNeverAttempts()
    {
        var cadence = new EncounterCadence();
        cadence.Begin(false, 0f, 0f);
        Assert.False(cadence.ShouldAttempt(100f, false));
    }

    [Fact]
    public void AttemptsAfterInitialDelayAndBacksOffOneSecondOnFailure()
    {
        var cadence = new EncounterCadence();
        cadence.Begin(true, 10f, 2f);
        Assert.False(cadence.ShouldAttempt(11.9f, false));
        Assert.True(cadence.ShouldAttempt(12f, false));
        Assert.False(cadence.ShouldAttempt(12f, true));
        cadence.FailedAttempt(12f);
        Assert.False(cadence.ShouldAttempt(12.5f, false));
        Assert.True(cadence.ShouldAttempt(13f, false));
    }

    [Fact]
    public void ReplacementWaitsForDelayAfterActiveMimicEnds()
    {
        var cadence = new EncounterCadence();
        cadence.Begin(true, 0f, 0f);
        cadence.Observe(true, 5f, 0f);
        // While the last Observe was true, attempts are refused even though Begin allowed them
        // from 0.
        Assert.False(cadence.ShouldAttempt(6f, false));
        cadence.Observe(false, 20f, 3f);
        Assert.False(cadence.WasActive);
        Assert.False(cadence.ShouldAttempt(22.9f, false));
        Assert.True(cadence.ShouldAttempt(23f, false));
        cadence.Clear();
        Assert.False(cadence.ShouldAttempt(100f, false));
    }
}
