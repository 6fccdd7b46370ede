/*
 * Checks MimicSnapshotInterpolator, which takes timed poses through Push (time, x, y, z, yaw, a
 * stop flag and an authority number) and gives the pose to show through TrySample. The samples fit
 * a pose shown 0.12 s behind the asked time, yaw turned the short way round, and extrapolation of
 * at most 0.12 s past the newest snapshot unless it was marked stopped. Push refuses older times
 * and NaN from the same authority, while a new authority starts over whatever its time.
 */
using FalseFriend;
using Xunit;

public class MimicSnapshotInterpolatorTests
{
    [Fact]
    public void ShowsPoseAfterDelayInterpolated()
    {
        var snapshots = new MimicSnapshotInterpolator();
        Assert.True(snapshots.Push(1.0, 0f, 0f, 0f, 350f, false, 1));
        Assert.True(snapshots.Push(1.1, 1f, 0f, 0f, 10f, false, 1));
        Assert.True(snapshots.TrySample(1.17, out MimicSnapshotPose pose));
        // 1.17 less 0.12 is 1.05, halfway between the snapshots at 1.0 and 1.1, so X is 0.5.
        Assert.Equal(0.5f, pose.X, 3);
        // Yaw goes from 350 to 10 through 0, the 20-degree way, not back through 180.
        Assert.Equal(0f, pose.Yaw % 360f, 2);
        // Sampling again at an earlier 1.0 still gives 0.5, so the shown pose does not step back
        // in time.
        Assert.True(snapshots.TrySample(1.0, out MimicSnapshotPose early));
        Assert.Equal(0.5f, early.X, 3);
    }

    [Fact]
    public void ExtrapolatesOnlyBrieflyAndNotWhenStopped()
    {
        var moving = new MimicSnapshotInterpolator();
        moving.Push(0.0, 0f, 0f, 0f, 0f, false, 1);
        moving.Push(0.1, 0.4f, 0f, 0f, 0f, false, 1);
        moving.TrySample(0.27, out MimicSnapshotPose near);
        Assert.True(near.Extrapolated);
        // The snapshots give 4 units a second; 0.27 less 0.12 is 0.15, 0.05 past the last one, so
        // X is 0.4 + 0.2.
        Assert.Equal(0.6f, near.X, 3);
        moving.TrySample(5.0, out MimicSnapshotPose far);
        // At 5.0 the extrapolation stops at 0.12 s past the last snapshot: 0.4 + 4 × 0.12 = 0.88.
        Assert.Equal(0.4f + 4f * 0.12f, far.X, 3);
        var stopped = new MimicSnapshotInterpolator();
        stopped.Push(0.0, 0f, 0f, 0f, 0f, false, 1);
        stopped.Push(0.1, 0.4f, 0f, 0f, 0f, true, 1);
        // With the stop flag on the last snapshot, X stays at 0.4 however late the sample.
        stopped.TrySample(5.0, out MimicSnapshotPose still);
        Assert.False(still.Extrapolated);
        Assert.Equal(0.4f, still.X, 3);
    }

    [Fact]
    public void OutOfOrderIgnoredTeleportAndNewAuthorityRestartHistory()
    {
        var snapshots = new MimicSnapshotInterpolator();
        snapshots.Push(1.0, 0f, 0f, 0f, 0f, false, 1);
        snapshots.Push(1.2, 1f, 0f, 0f, 0f, false, 1);
        // The older time 1.1 and the NaN position are both refused.
        Assert.False(snapshots.Push(1.1, 9f, 0f, 0f, 0f, false, 1));
        Assert.False(snapshots.Push(1.3, float.NaN, 0f, 0f, 0f, false, 1));
        Assert.True(snapshots.Push(1.3, 20f, 0f, 0f, 0f, false, 1));
        snapshots.TrySample(1.3, out MimicSnapshotPose teleported);
        // The jump from 1 to 20 shows X at exactly 20, with no blend from the earlier snapshots.
        Assert.Equal(20f, teleported.X);
        // A new authority number is taken even with a time of 0.5, older than the history.
        Assert.True(snapshots.Push(0.5, 3f, 0f, 0f, 0f, false, 2));
        snapshots.TrySample(2.0, out MimicSnapshotPose other);
        Assert.Equal(3f, other.X);
    }
}
