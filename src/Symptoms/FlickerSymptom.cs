using System;
using GameNetcodeStuff;
using UnityEngine;

namespace Sanity.Symptoms
{
    /// <summary>
    /// A light flickers while you can see it, or while you stand right under it. The lights
    /// are the game's own: FlickerLights dips their intensity and swells it back.
    ///
    /// Visibility is a ray from the camera to the light, not just "in view": a light behind a
    /// wall does not count.
    /// </summary>
    internal sealed class FlickerSymptom : ArmedSymptom
    {
        // How far a light may be and still count as the one you are looking at.
        const float LightRange = 12f;
        // Half the angle of the look cone, out to that range.
        const float LookCone = 30f;

        // Stand this close to a light and it counts whether or not you look at it.
        const float StandInRange = 6f;
        // ...and only within this share of the light's own range.
        const float StandInShare = 0.7f;

        // A light hanging under a ceiling puts that ceiling between you and its centre: one
        // metre of slack passes the ceiling with the fixture under it.
        const float FixtureTolerance = 1f;

        /// <summary>
        /// One metre a spot that has a light of its own can drop before it reads as lit; the shown
        /// code does not use it.
        /// </summary>
        const float LitSpaceDrop = 1f;

        // How long between searches for the breaker box.
        const float BreakerSearchSeconds = 5f;

        // The facility's breaker box, found by type.
        static BreakerBox breakerBox;
        static float nextBreakerSearch;

        internal override string Name => "Flicker";
        internal override string ConfigKey => "Flicker";
        internal override string Family => "sight";
        internal override SanityTier MinTier => SanityTier.Uneasy;
        internal override float RecoverySeconds => 60f;
        protected override float ExpireSeconds => 120f;
        internal override string Waits => "a light you look at or stand in";

        protected override bool Showing => false;

        protected override string CantArmReason(PlayerControllerB player)
        {
            if (!player.isInsideFactory) return "not inside";
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null) return "no round";
            if (!FacilityHasPower(roundManager)) return "no power";
            if (roundManager.allPoweredLights == null || roundManager.allPoweredLights.Count == 0)
                return "no light: none in this interior";
            // An empty string means the symptom may arm.
            return "";
        }

        internal override string MomentStatus(PlayerControllerB player)
        {
            RoundManager roundManager = RoundManager.Instance;
            if (!player.isInsideFactory || roundManager == null || !FacilityHasPower(roundManager))
                return "not inside a powered facility";
            string why;
            bool standingIn;
            float light = NearestVisibleLight(player, roundManager, out why, out standingIn);
            // A negative distance means no light; why then holds the reason.
            if (light < 0f) return why;
            return FormattableString.Invariant($"moment here: {(standingIn ? "standing in" : "looking at")} a light {light:F1} m");
        }

        protected override bool TryFire(PlayerControllerB player, SanityTier tier)
        {
            RoundManager roundManager = RoundManager.Instance;
            if (!player.isInsideFactory || roundManager == null || !FacilityHasPower(roundManager)) return false;
            float light = NearestVisibleLight(player, roundManager, out string _, out bool standingIn);
            if (light < 0f) return false;
            Flick(player, tier, roundManager, light, standingIn);
            return true;
        }

        // Flickers now for a chain, by the same rules as the symptom itself. Returns why it
        // did not, "" on success.
        internal static string FlickNow(PlayerControllerB player, SanityTier tier)
        {
            RoundManager roundManager = RoundManager.Instance;
            if (!player.isInsideFactory || roundManager == null || !FacilityHasPower(roundManager))
                return "no lit facility here";
            float light = NearestVisibleLight(player, roundManager, out string why, out bool standingIn);
            if (light < 0f) return why;
            // Disturbed and above asks for the extra flicker, Breaking alone for the violent one, as
            // in Flick.
            roundManager.FlickerLights(tier >= SanityTier.Disturbed, tier == SanityTier.Breaking);
            Telemetry.Event("FLICKER", light, FormattableString.Invariant($"chained, {(standingIn ? "standing in" : "looking at")} a light {light:F1}m away"));
            return "";
        }

        void Flick(PlayerControllerB player, SanityTier tier, RoundManager roundManager,
            float light, bool standingIn)
        {
            bool extra = tier >= SanityTier.Disturbed;
            bool violent = tier == SanityTier.Breaking;
            roundManager.FlickerLights(extra, violent);
            Telemetry.Event("FLICKER", light,
                FormattableString.Invariant($"{(standingIn ? "standing in" : "looking at")} a light {light:F1}m away"));
        }

        // The nearest light you would see: inside the forward cone out to its range, or,
        // failing that, close enough that you are standing under it.
        internal static float NearestVisibleLight(PlayerControllerB player, RoundManager roundManager, out string reason)
            => NearestVisibleLight(player, roundManager, out reason, out _);

        internal static float NearestVisibleLight(PlayerControllerB player, RoundManager roundManager, out string reason, out bool standingIn)
        {
            standingIn = false;

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || player.gameplayCamera == null || roundManager.allPoweredLights == null)
            {
                reason = "no light: no light list";
                return -1f;
            }

            Vector3 eye = player.gameplayCamera.transform.position;
            Vector3 forward = player.gameplayCamera.transform.forward;
            int mask = startOfRound.collidersAndRoomMask;    // walls and rooms
            float best = -1f;                                // nearest light you look at
            float underfoot = -1f;                           // nearest light you stand in

            int counted = 0;                                 // near or in view at all
            foreach (Light light in roundManager.allPoweredLights)
            {
                if (light == null || !light.gameObject.activeInHierarchy) continue;   // off reads the same as dead
                Vector3 position = light.transform.position;
                float distance = Vector3.Distance(eye, position);
                // A light counts as in view within 12 m and 30 degrees of the camera's forward,
                // the full cone being 60 degrees wide.
                bool inView = distance <= LightRange && Vector3.Angle(forward, position - eye) <= LookCone;
                // Standing in needs both limits: a light of range 5 reaches only 3.5 m, under the
                // 6 m cap; one of range 20 stops at 6 m.
                bool underYou = distance <= StandInRange && distance <= light.range * StandInShare;
                if (!inView && !underYou) continue;
                counted++;

                // The look can reach the fixture's own centre, or a point just under it when a
                // ceiling tile is in the way. Only a light nearer than the best so far is checked.
                bool nearest = inView ? best < 0f || distance < best : underfoot < 0f || distance < underfoot;
                // Only a light nearer than the current best of its kind is raycast, so each light
                // costs at most two linecasts and most cost none.
                if (nearest)
                    if (Clear(eye, position, mask, FixtureTolerance) || Clear(eye, position + Vector3.down * FixtureTolerance, mask, 0f))  // under the underside too
                        if (inView) best = distance; else underfoot = distance;
            }

            // Nothing in view: fall back to a light you stand under.
            if (best < 0f && underfoot >= 0f) { best = underfoot; standingIn = true; }

            // The 12 m and 6 m in this text must follow LightRange and StandInRange if those
            // change.
            reason = best >= 0f ? "" : counted == 0 ? "no light: none in view within 12 m or around you within 6 m" : FormattableString.Invariant($"no light: {counted} near or in view, all behind walls");
            return best;
        }

        static bool Clear(Vector3 a, Vector3 b, int mask, float tolerance)
        {
            if (!Physics.Linecast(a, b, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
                return true;
            // The ray can stop short of the fixture's own centre: a hanging lamp sits under
            // its ceiling tile, and that tile is what the ray met.
            return hit.distance >= Vector3.Distance(a, b) - tolerance;
        }

        // Power is off when the round says so for good, or when the breaker box is switched
        // off. The box is searched for at most every few seconds, and a missing box counts
        // as power on.
        internal static bool FacilityHasPower(RoundManager roundManager)
        {
            if (roundManager.powerOffPermanently) return false;
            // A missing box is searched for at most every five seconds; once found it is kept and
            // never searched for again.
            if (breakerBox == null && Time.time >= nextBreakerSearch)
            {
                breakerBox = UnityEngine.Object.FindObjectOfType<BreakerBox>();
                nextBreakerSearch = Time.time + BreakerSearchSeconds;
            }
            // No box found counts as power on, so interiors without one still flicker.
            return breakerBox == null || breakerBox.isPowerOn;
        }
    }
}
