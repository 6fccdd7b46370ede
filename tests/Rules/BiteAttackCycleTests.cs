/*
 * Drives BiteAttackCycle with explicit times and checks its beats: a bite started at 10 holds from
 * 10.5, is due damage once at 11, stops holding by 11.3 and finishes at 11.8, 1.8 s after the
 * start. Starts are refused for a negative second argument, a NaN time, while a bite runs, or too
 * soon after the previous bite. A Tick with false as its second argument cancels with no damage,
 * and an explicit Cancel sets its own wait before the next start.
 */
using FalseFriend;
using Xunit;

public class BiteAttackCycleTests
{
    [Fact]
    public void DamageFallsOnceAtTheBiteBeatAndCycleEnds()
    {
        var bite = new BiteAttackCycle();
        Assert.True(bite.TryStart(10f, 2));
        Assert.False(bite.IsHolding(10.4f));
        // The hold begins 0.5 s after the start: 10.4 is too early and 10.5 is inside.
        Assert.True(bite.IsHolding(10.5f));
        Assert.False(bite.Tick(10.9f, true).DamageDue);
        // Damage is due only at the Tick reaching 11, 1 s in; the Tick at 11.2 reports none, so it
        // falls once.
        Assert.True(bite.Tick(11f, true).DamageDue);
        Assert.False(bite.Tick(11.2f, true).DamageDue);
        Assert.False(bite.IsHolding(11.3f));
        BiteAttackResult end = bite.Tick(11.8f, true);
        Assert.True(end.Finished);
        Assert.False(end.Cancelled);
        Assert.False(bite.Active);
    }

    [Fact]
    public void CooldownAndInvalidStarts()
    {
        var bite = new BiteAttackCycle();
        Assert.False(bite.TryStart(0f, -1));
        Assert.False(bite.TryStart(float.NaN, 1));
        Assert.True(bite.TryStart(0f, 1));
        Assert.False(bite.TryStart(0.1f, 1));
        bite.Tick(1.8f, true);
        // The bite that started at 0 ended at 1.8, yet a new start is refused at 2.3 and allowed
        // at 2.4.
        Assert.False(bite.TryStart(2.3f, 1));
        Assert.True(bite.TryStart(2.4f, 1));
    }

    [Fact]
    public void InvalidTargetCancelsWithRecoveryAndNoDamage()
    {
        var bite = new BiteAttackCycle();
        bite.TryStart(0f, 1);
        BiteAttackResult result = bite.Tick(0.7f, false);
        Assert.True(result.Cancelled && result.Finished && !result.DamageDue);
        Assert.False(bite.Active);
        // Although the cancel came at 0.7, the next start still waits until 2.4, the same as after
        // a complete bite.
        Assert.False(bite.TryStart(2.3f, 1));
        Assert.True(bite.TryStart(2.4f, 1));
        bite.Cancel(4.5f);
        // After Cancel at 4.5 the next start needs 5.2, 0.7 s later, past the 4.8 that 2.4 s from
        // the last start would give.
        Assert.False(bite.TryStart(5.0f, 1));
        Assert.True(bite.TryStart(5.2f, 1));
    }
}
