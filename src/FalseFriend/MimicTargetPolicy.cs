/*
 * Tracks one target actor, a lure clock and a pursuit commitment. Selecting a different target
 * clears the clock and the commitment. BeginLure stamps the start time once, and UpdateTimeout
 * latches PursuitCommitted once LureTimeoutSeconds has elapsed. Restore merges a saved (target,
 * elapsed, committed) triple into the live state without ever winding back a commitment or a
 * longer elapsed time on the same target.
 */
using System;

namespace FalseFriend
{
    // Authority-neutral target state: one target, a lure clock that starts
    // once, and a pursuit commitment when the clock runs out.
    public sealed class MimicTargetPolicy
    {
        public const float LureTimeoutSeconds = 45f;
        private bool lureStarted;
        private double firstLureAt;
        public int TargetActor { get; private set; } = -1;
        public bool PursuitCommitted { get; private set; }

        /// <summary>
        /// In a solo lobby the source actor may target itself.
        /// </summary>
        public static bool CanTarget(int sourceActor, int candidateActor, bool soloLobby, bool alive)
        { return alive && candidateActor >= 0 && (soloLobby || candidateActor != sourceActor); }

        public void SelectTarget(int actor)
        {
            // Any negative actor clears everything.
            if (actor < 0) { Reset(); return; }
            // Reselecting the current target keeps its clock and commitment.
            if (actor == TargetActor) return;
            Reset();
            TargetActor = actor;
        }

        // The lure clock starts only once per target.
        public void BeginLure(float now)
        {
            // A later call leaves the first start time in place, and after a commitment the clock
            // cannot be started.
            if (TargetActor < 0 || lureStarted || PursuitCommitted || !Finite(now)) return;
            firstLureAt = now; lureStarted = true;
        }

        public bool UpdateTimeout(float now)
        {
            // Once set, PursuitCommitted stays true until Reset or a target change.
            if (!PursuitCommitted && lureStarted && TargetActor >= 0 && Finite(now) && now - firstLureAt >= LureTimeoutSeconds)
                PursuitCommitted = true;
            return PursuitCommitted;
        }

        public float LureElapsed(float now)
        {
            // -1 means no lure clock is running.
            if (!lureStarted || TargetActor < 0 || !Finite(now)) return -1f;
            // For example, a start at 10 with now 70 reports 45, and a now earlier than the start
            // reports 0.
            return (float)Math.Max(0, Math.Min(LureTimeoutSeconds, now - firstLureAt));
        }

        public void Restore(int targetActor, float lureElapsed, bool committed, float now)
        {
            // Malformed input is ignored: elapsed must be exactly -1 or lie within [0, 45].
            if (targetActor < -1 || !Finite(now) || !Finite(lureElapsed) ||
                (lureElapsed < 0 && lureElapsed != -1f) || lureElapsed > LureTimeoutSeconds) return;
            // A saved state with no target clears the live state only if it also carries no lure
            // and no commitment.
            if (targetActor < 0)
            { if (lureElapsed == -1f && !committed) Reset(); return; }
            // Preserve the newer live target/commitment even if its snapshot is older.
            bool sameTarget = targetActor == TargetActor;
            bool liveCommitted = sameTarget && PursuitCommitted;
            // A different target has no live clock to merge, so -1 is used.
            float liveElapsed = sameTarget ? LureElapsed(now) : -1f;
            if (!sameTarget) SelectTarget(targetActor);
            if (lureElapsed == -1f && !committed)
            {
                if (liveCommitted) return;
                // The same target with no saved lure stops the clock, unless the live state is
                // already committed.
                lureStarted = false; firstLureAt = 0d; return;
            }
            // For example, a live elapsed of 20 and a saved elapsed of 12 keep 20, so firstLureAt
            // becomes now - 20.
            float elapsed = committed || liveCommitted ? LureTimeoutSeconds : Math.Max(lureElapsed, liveElapsed);
            firstLureAt = now - elapsed; lureStarted = true;
            PursuitCommitted = committed || liveCommitted || elapsed >= LureTimeoutSeconds;
        }

        // Stop the lure clock while keeping the same target selected.
        public void LureSucceeded()
        {
            // A commitment cannot be undone by a successful lure. Otherwise the clock stops, and
            // BeginLure may start it again later.
            if (PursuitCommitted) return;
            lureStarted = false;
        }

        public void Reset()
        {
            TargetActor = -1; PursuitCommitted = false; lureStarted = false; firstLureAt = 0d;
        }

        private static bool Finite(float now) { return !float.IsNaN(now) && !float.IsInfinity(now); }
    }
}
