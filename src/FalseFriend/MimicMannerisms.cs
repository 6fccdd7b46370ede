/*
 * Produces randomized per-frame movement quirks for a disguised mimic: a turn rate, occasional
 * snap turns, pauses and jumps. Tick is called repeatedly with the current time. It keeps the
 * timers nextTurn, nextPause and nextJump, and it draws all randomness from one seeded Random. The
 * same seed and the same sequence of calls therefore give the same frames. Pauses, snaps and jumps
 * fire only while disguised and moving.
 */
using System;

namespace FalseFriend
{
    public readonly struct MannerismFrame
    {
        public float TurnRateDegrees { get; }
        public bool SnapTurn { get; }
        public bool Paused { get; }
        public bool JumpTriggered { get; }

        public MannerismFrame(float turnRateDegrees, bool snapTurn, bool paused, bool jumpTriggered)
        {
            TurnRateDegrees = turnRateDegrees;
            SnapTurn = snapTurn;
            Paused = paused;
            JumpTriggered = jumpTriggered;
        }
    }

    public sealed class MimicMannerisms
    {
        private readonly System.Random random;
        private bool initialized;
        private bool wasDisguised;
        private double lastTime;
        private double nextTurn;
        private double nextPause;
        private double pauseUntil;
        private double nextJump;
        private float turnRate = 180f;

        public MimicMannerisms(int seed)
        {
            random = new System.Random(seed);
        }

        public MannerismFrame Tick(float now, bool disguised, bool moving, bool canJump)
        {
            // Rejects NaN, infinities and times so large that adding 0.15 changes nothing. It
            // returns the current turn rate without touching any timer or random draw.
            if (float.IsNaN(now) || float.IsInfinity(now) || now + 0.15 == now)
                return new MannerismFrame(turnRate, false, false, false);
            double current = now;
            // On the first valid tick a turn is due at once. The first pause comes 2–5 s later and
            // the first jump 8–18 s later.
            if (!initialized)
            {
                initialized = true;
                lastTime = current;
                wasDisguised = disguised;
                nextTurn = current;
                nextPause = current + Between(2.0, 5.0);
                nextJump = current + Between(8.0, 18.0);
            }
            // Time never runs backward, so an earlier `now` is treated as the last time seen.
            current = Math.Max(current, lastTime);
            lastTime = current;
            // Dropping the disguise ends any pause. Either transition reschedules the next pause
            // 2–5 s ahead, so a stale past-due pause cannot fire right after re-disguising.
            if (!disguised)
            {
                pauseUntil = Math.Min(pauseUntil, current);
                if (wasDisguised)
                    nextPause = current + Between(2.0, 5.0);
            }
            else if (!wasDisguised)
                nextPause = current + Between(2.0, 5.0);
            wasDisguised = disguised;

            bool snap = false;
            if (current >= nextTurn)
            {
                double sample = random.NextDouble();
                // The split is 10% zero, 65% fast (380–950) and 25% slow (80–380). For example, a
                // sample of 0.5 gives a fast rate.
                turnRate = sample < 0.10 ? 0f : sample < 0.75
                    ? (float)Between(380.0, 950.0)
                    : (float)Between(80.0, 380.0);
                nextTurn = current + Between(0.15, 0.65);
                // NextDouble is evaluated first, so this draw happens on every turn even when the
                // other conditions are false.
                snap = random.NextDouble() < 0.10 && turnRate > 0f && disguised && moving;
            }
            bool paused = disguised && current < pauseUntil;
            if (disguised && moving && !paused && current >= nextPause)
            {
                // A pause has a 12% chance of lasting exactly 2 s and otherwise lasts 0.4–1.6 s.
                // The next pause is timed from the end of this one.
                double duration = random.NextDouble() < 0.12 ? 2.0 : Between(0.4, 1.6);
                pauseUntil = current + duration;
                nextPause = pauseUntil + Between(2.0, 5.0);
                paused = true;
            }

            // A jump never starts during a pause. While blocked, nextJump stays past due, so the
            // jump fires on the first eligible tick.
            bool jump = disguised && moving && canJump && !paused && current >= nextJump;
            if (jump)
                nextJump = current + Between(10.0, 24.0);
            return new MannerismFrame(turnRate, snap, paused, jump);
        }

        /// <summary>
        /// Returns a value in [minimum, maximum) because NextDouble is in [0, 1). For example,
        /// Between(2, 5) with a draw of 0.5 gives 3.5.
        /// </summary>
        private double Between(double minimum, double maximum)
        {
            return minimum + random.NextDouble() * (maximum - minimum);
        }
    }
}
