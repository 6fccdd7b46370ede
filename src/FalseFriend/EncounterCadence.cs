/*
 * Schedules encounter attempts from the times the caller passes in. Begin sets the first deadline.
 * Observe is fed the active flag, and on an active-to-inactive change it sets the next deadline
 * from the replacement delay. ShouldAttempt compares the time against the deadline, and
 * FailedAttempt pushes the deadline back. Calls with non-finite times leave the state unchanged.
 */
using System;

namespace FalseFriend
{
    /// <summary>
    /// Holds the round's first-opportunity deadline and the return window
    /// after every disguised return-to-self. It is simulation state, not an RNG.
    /// </summary>
    internal sealed class EncounterCadence
    {
        private bool eligible;

        internal bool WasActive { get; private set; }
        internal bool Enabled => eligible;

        internal void Begin(bool eligible, float now, float initialDelay)
        {
            Clear();
            // With a non-finite input the cadence stays cleared and disabled.
            if (!Finite(now) || !Finite(initialDelay))
                return;

            this.eligible = eligible;
            // Negative delays clamp to zero; for example, now = 30 with delay -5 gives a deadline
            // of 30.
            if (eligible)
                nextAttempt = (double)now + Math.Max(0f, initialDelay);
        }

        internal void Clear()
        {
            eligible = false;
            WasActive = false;
            nextAttempt = double.PositiveInfinity;
        }

        internal void Observe(bool active, float now, float replacementDelay)
        {
            if (active)
            {
                WasActive = true;
                return;
            }

            // Only the change from active to inactive reschedules; repeated inactive reports keep
            // the existing deadline.
            if (!WasActive || !Finite(now) || !Finite(replacementDelay))
                return;

            WasActive = false;
            if (eligible)
                nextAttempt = (double)now + Math.Max(0f, replacementDelay);
        }

        internal bool ShouldAttempt(float now, bool active)
        {
            return eligible && !active && !WasActive && Finite(now) && now >= nextAttempt;
        }

        internal void FailedAttempt(float now)
        {
            // Max never pulls the deadline earlier: with a deadline of 50, a failure at 40 keeps
            // 50, while a failure at 60 gives 61.
            if (eligible && !WasActive && Finite(now))
                nextAttempt = Math.Max(nextAttempt, (double)now + 1.0);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Positive infinity means never, since no finite now is ever at or past it.
        /// </summary>
        private double nextAttempt = double.PositiveInfinity;
    }
}
