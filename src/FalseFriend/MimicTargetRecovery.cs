/*
 * Decides, from periodic pathing samples for one target, when to give up on it. Observe returns
 * true once the target has been unreachable for 2.5 continuous time units, or once moves have been
 * attempted for 3 units while covering less than 0.1 distance. A new target or a clock that goes
 * backwards restarts all tracking. Movement counts only on samples whose time has advanced.
 */
namespace FalseFriend
{
    // Authority-neutral pathing stalls; the simulation owner maps a grace expiry
    // to a new target. The clock resets per target and ignores out-of-order time.
    internal sealed class MimicTargetRecovery
    {
        internal const float UnreachableSeconds = 2.5f, NoProgressSeconds = 3f;
        /// <summary>
        /// Progress means moving at least .05 in one sample, or at least .1 accumulated since the
        /// stall clock last restarted.
        /// </summary>
        internal const float ProgressDistance = .1f, SingleSampleProgress = .05f;
        private int target = -1;
        private bool hasClock;
        private float previousTime;
        /// <summary>
        /// The Since fields hold the start of the current unreachable run and of the current
        /// no-progress run.
        /// </summary>
        private bool blocked; private double blockedSince;
        private bool stalled; private double stalledSince;
        private double progress;

        internal void Reset()
        {
            target = -1; hasClock = blocked = stalled = false; previousTime = 0f;
            blockedSince = 0d; stalledSince = 0d; progress = 0d;
        }

        internal bool Observe(float now, int targetActor, bool reachable, bool tryingToMove,
            float movedSinceLastSample)
        {
            // Invalid input returns false and leaves all state untouched.
            if (!Finite(now) || now < 0f || !Finite(movedSinceLastSample) || movedSinceLastSample < 0f) return false;
            if (targetActor < 0) { Reset(); return false; }
            if (targetActor != target || (hasClock && now < previousTime)) { Reset(); target = targetActor; }
            // The first sample after a reset always counts as advanced.
            bool advanced = !hasClock || now > previousTime;
            previousTime = now; hasClock = true;
            // A single reachable sample ends the unreachable run.
            if (reachable) blocked = false;
            else if (!blocked) { blocked = true; blockedSince = now; }
            // Not trying to move ends the stall and discards partial progress.
            if (!tryingToMove) { stalled = false; progress = 0d; }
            else
            {
                // Stalling begins at the attempted move, not at the first sample.
                if (!stalled) { stalled = true; stalledSince = now; progress = 0d; }
                // Repeated same-time snapshots do not add progress.
                if (advanced)
                {
                    progress += movedSinceLastSample;
                    // For example, samples of .03, .04 and .03 reach .1 on the third, within the
                    // .0001 tolerance, so the stall clock restarts.
                    if (movedSinceLastSample >= SingleSampleProgress ||
                        progress >= ProgressDistance - .0001f)
                    { stalledSince = now; progress = 0d; }
                }
            }
            // The result stays true on later samples for as long as the triggering run continues.
            return (blocked && now - blockedSince >= UnreachableSeconds) ||
                (stalled && now - stalledSince >= NoProgressSeconds);
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
