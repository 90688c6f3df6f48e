/*
 * Makes the player's fear level jump to a peak as though something had scared them. CantPlayReason
 * does all the gating and TryPlay does no checks of its own, so callers must consult
 * CantPlayReason first.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace Sanity.Symptoms
{
    // A fake fear spike: the player's fear level jumps as if something had scared them.
    // Only while the round's fear is quiet, well after any real scare, and not too soon
    // after the last fake spike (the gap is shared with phantom dread).
    internal class PhantomFearSymptom : Symptom
    {
        /// <summary>
        /// Round fear must stay below 0.1; a fear of exactly 0.1 already blocks the spike.
        /// </summary>
        private const float QuietFearLimit = 0.1f;
        private const float RealFearCooldownSeconds = 150f;
        private const float SharedGapSeconds = 90f;

        /// <summary>
        /// Starts far in the past, so the first spike passes the 90-second gap. The field is static
        /// and inherited by phantom dread, so a spike of either kind delays both.
        /// </summary>
        private static float lastSpikeTime = -9999f;

        internal override string Name => "Phantom fear";
        internal override string ConfigKey => "PhantomFear";
        internal override string Family => "body";
        internal override float BaseWeight => 0.8f;
        internal override SanityTier MinTier => SanityTier.Disturbed;
        internal override float RecoverySeconds => 120f;
        protected virtual float Peak => 0.6f;
        protected virtual string EventName => "PHANTOM_FEAR";

        internal override string CantPlayReason(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return "no round";
            if (round.fearLevel >= QuietFearLimit)
                return FormattableString.Invariant($"fear: {round.fearLevel:F2} (needs below {QuietFearLimit})");
            if (SanityMeter.SecondsSinceRealFear < RealFearCooldownSeconds)
                return FormattableString.Invariant($"recent real fear: {SanityMeter.SecondsSinceRealFear:F0} s ago (needs {RealFearCooldownSeconds:F0})");
            float sinceSpike = Time.time - lastSpikeTime;
            // GapsIgnored lifts only this gap; the fear and real-fear checks still apply.
            if (!SanityDirector.GapsIgnored && sinceSpike < SharedGapSeconds)
                return FormattableString.Invariant($"fake spike gap: {sinceSpike:F0} s ago (needs {SharedGapSeconds:F0})");
            // An empty string means playable. Checks run in order, and only the first failure is
            // reported.
            return "";
        }

        internal override bool TryPlay(PlayerControllerB player, SanityTier tier)
        {
            float peak = Peak;
            SanityMeter.PhantomJump = true;
            // The flag is raised only for the jump call and lowered in finally, so an exception
            // from the jump cannot leave it set.
            try
            {
                player.JumpToFearLevel(peak, true);
            }
            finally
            {
                SanityMeter.PhantomJump = false;
            }
            SanityMeter.NotePhantomJump();
            lastSpikeTime = Time.time;
            Telemetry.Event(EventName, peak, FormattableString.Invariant($"spike to {peak:F2} at {tier}"));
            return true;
        }
    }
}
