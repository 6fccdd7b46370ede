/*
 * Buffers timestamped positions and yaw from one authority actor and produces the pose for the
 * current clock minus RenderDelay. Push validates each snapshot and appends it in time order. It
 * starts a fresh history when the authority changes, when the caller flags a discontinuity, when
 * time jumps back more than two units, or when the position jumps more than four units. TrySample
 * finds the pair that brackets the delayed time and blends position, and yaw along the shorter
 * arc. Past the newest snapshot it extrapolates from the last two, with speed, time and distance
 * capped. Sampling also discards consumed snapshots, and a clock that moves backwards gets the
 * previous pose again.
 */
using System;

namespace FalseFriend
{
    // Received poses are shown after a fixed delay, interpolated between
    // snapshots and extrapolated only briefly past the newest one.
    internal sealed class MimicSnapshotInterpolator
    {
        /// <summary>
        /// RenderDelay moves sampling into the past so that a bracketing pair can exist.
        /// MaximumExtrapolation caps how far past the newest snapshot a pose is projected.
        /// </summary>
        internal const double RenderDelay = .12, MaximumExtrapolation = .12;
        internal const float MaximumExtrapolationDistance = .65f;
        private const int Capacity = 32;
        /// <summary>
        /// A squared distance of 16 means a jump of more than 4 units counts as a teleport.
        /// </summary>
        private const float TeleportDistanceSquared = 16f, MaximumExtrapolationSpeed = 8f;
        /// <summary>
        /// Slots 0 to count-1 hold snapshots ordered from oldest to newest, with strictly
        /// increasing times.
        /// </summary>
        private readonly Snapshot[] snapshots = new Snapshot[Capacity];
        /// <summary>
        /// An authority of -1 means no source has pushed since the last Reset.
        /// </summary>
        private int count, authority = -1;
        /// <summary>
        /// These three fields let TrySample return the cached pose when it is called with an
        /// earlier clock than before.
        /// </summary>
        private bool sampled;
        private double lastSampleAt;
        private MimicSnapshotPose lastPose;

        internal void Reset()
        {
            count = 0; authority = -1; sampled = false; lastSampleAt = 0; lastPose = default;
        }

        /// <summary>
        /// Returns false when the snapshot is rejected, and true when it is stored or replaces the
        /// newest one.
        /// </summary>
        internal bool Push(double sentAt, float x, float y, float z, float yaw, bool stopped,
            int authorityActor, bool discontinuity = false)
        {
            if (!ValidTime(sentAt) || !Coordinate(x) || !Coordinate(y) || !Coordinate(z) ||
                !Finite(yaw) || authorityActor < 0) return false;
            // Snapshots from different authorities are never mixed in one history.
            if (authority != authorityActor || discontinuity) Reset();
            authority = authorityActor;

            // A large backwards jump in time starts a new history; a slightly
            // older datagram is out of order and ignored.
            if (count > 0)
            {
                Snapshot last = snapshots[count - 1];
                // For example, with a newest time of 10, sentAt 7.5 (2.5 back) restarts the
                // history, while sentAt 9 falls through to the out-of-order rejection below.
                if (last.Time - sentAt > 2) { Reset(); authority = authorityActor; snapshots[count++] = Make(sentAt, x, y, z, yaw, stopped); return true; }
                if (sentAt < last.Time) return false;
                double dx = x - last.X, dy = y - last.Y, dz = z - last.Z;
                // A teleport clears the history and then falls through, so this snapshot becomes
                // the only entry. A same-time snapshot overwrites the newest entry instead of
                // adding a zero-length step.
                if (dx*dx + dy*dy + dz*dz > TeleportDistanceSquared)
                { Reset(); authority = authorityActor; }
                else if (sentAt == last.Time) { snapshots[count - 1] = Make(sentAt, x, y, z, yaw, stopped); return true; }
            }

            // Keep the newest bounded history instead of retaining ancient state.
            if (count == Capacity) RemoveFirst(1);
            snapshots[count++] = Make(sentAt, x, y, z, yaw, stopped);
            return true;
        }

        /// <summary>
        /// Returns false only when the buffer is empty or the clock is invalid.
        /// </summary>
        internal bool TrySample(double now, out MimicSnapshotPose pose)
        {
            pose = default;
            if (count == 0 || !ValidTime(now)) return false;
            if (sampled && now < lastSampleAt) { pose = lastPose; return true; }
            double target = now - RenderDelay;
            // Before the oldest snapshot, or with just one snapshot, the oldest pose is held
            // unchanged.
            if (count == 1 || target <= snapshots[0].Time)
            { pose = Pose(snapshots[0]); }
            else
            {
                // Advances to the last snapshot whose time is at or before the target.
                int index = 0;
                while (index + 1 < count && snapshots[index + 1].Time <= target) ++index;
                if (index + 1 < count)
                {
                    Snapshot a = snapshots[index], b = snapshots[index + 1];
                    // For example, a.Time 1.0, b.Time 1.1 and target 1.03 give t = 0.3.
                    float t = (float)((target - a.Time) / (b.Time - a.Time));
                    pose = new MimicSnapshotPose(a.X + (b.X - a.X)*t, a.Y + (b.Y - a.Y)*t,
                        a.Z + (b.Z - a.Z)*t, NormalizeYaw(a.Yaw + ShortestYaw(a.Yaw, b.Yaw)*t), false);
                    // Snapshots older than a are no longer needed, because the target only moves
                    // forward.
                    if (index > 0) RemoveFirst(index);
                }
                else
                {
                    Snapshot last = snapshots[count - 1]; pose = Pose(last);
                    if (!last.Stopped && count >= 2)
                    {
                        Snapshot previous = snapshots[count - 2];
                        // The projection time is clamped to between 0 and MaximumExtrapolation.
                        double step = last.Time - previous.Time, ahead = Math.Min(MaximumExtrapolation, Math.Max(0, target - last.Time));
                        // A step below .001 would divide into an extreme velocity, so the plain
                        // last pose is kept instead.
                        if (step >= .001 && ahead > 0)
                        {
                            double vx = (last.X - previous.X) / step, vy = (last.Y - previous.Y) / step, vz = (last.Z - previous.Z) / step;
                            double speed = Math.Sqrt(vx*vx + vy*vy + vz*vz);
                            if (speed > MaximumExtrapolationSpeed)
                            { double scale = MaximumExtrapolationSpeed / speed; vx *= scale; vy *= scale; vz *= scale; speed = MaximumExtrapolationSpeed; }
                            // For example, speed 8 and ahead .12 would move .96, so ahead drops to
                            // .65 / 8 = .08125.
                            if (speed*ahead > MaximumExtrapolationDistance) ahead = MaximumExtrapolationDistance / speed;
                            pose = new MimicSnapshotPose(last.X + (float)(vx*ahead), last.Y + (float)(vy*ahead),
                                last.Z + (float)(vz*ahead), last.Yaw, speed > 0);
                        }
                    }
                    // The last two snapshots are kept so velocity can still be estimated on the
                    // next sample.
                    if (count > 2) RemoveFirst(count - 2);
                }
            }
            sampled = true; lastSampleAt = now; lastPose = pose; return true;
        }

        private static Snapshot Make(double time, float x, float y, float z, float yaw, bool stopped)
        { return new Snapshot { Time = time, X = x, Y = y, Z = z, Yaw = NormalizeYaw(yaw), Stopped = stopped }; }
        private static MimicSnapshotPose Pose(Snapshot value) { return new MimicSnapshotPose(value.X, value.Y, value.Z, value.Yaw, false); }
        private void RemoveFirst(int amount) { Array.Copy(snapshots, amount, snapshots, 0, count - amount); count -= amount; }
        /// <summary>
        /// C# % keeps the sign, so -30 becomes -30 and then 330.
        /// </summary>
        private static float NormalizeYaw(float value) { value %= 360f; return value < 0 ? value + 360f : value; }
        /// <summary>
        /// The result lies in (-180, 180], so 350 to 10 gives +20 rather than -340.
        /// </summary>
        private static float ShortestYaw(float from, float to) { float d = NormalizeYaw(to - from); return d > 180f ? d - 360f : d; }
        private static bool Coordinate(float value) { return Finite(value) && Math.Abs(value) <= 100000f; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool ValidTime(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= 1.0e12; }

        private struct Snapshot
        {
            internal double Time;
            internal float X, Y, Z, Yaw;
            internal bool Stopped;
        }
    }

    /// <summary>
    /// Extrapolated is true only when TrySample projected past the newest snapshot with a nonzero
    /// speed.
    /// </summary>
    internal readonly struct MimicSnapshotPose
    {
        internal readonly float X, Y, Z, Yaw;
        internal readonly bool Extrapolated;
        internal MimicSnapshotPose(float x, float y, float z, float yaw, bool extrapolated)
        { X = x; Y = y; Z = z; Yaw = yaw; Extrapolated = extrapolated; }
    }
}
