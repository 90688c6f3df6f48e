using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;
using Sanity.Symptoms;

namespace Sanity
{
    /// <summary>
    /// Facts about a night that the fixed evidence line can't see: where a player lives their life on the moon,
    /// what they touch, how much they move. Sampled locally beside <see cref="Reactions"/>, read out once a day,
    /// then thrown away. These never reach a decision — they exist so a tuning change can be checked against how
    /// people actually play.
    /// </summary>
    internal static class Insights
    {
        /// <summary>
        /// Seconds accumulated per frame from Time.deltaTime; the share fields in the day profile
        /// are each one of these over alive, or over inside or outside.
        /// </summary>
        private static float alive, inside, outside, ship, aloneInside, aloneOutside, sprint, distance;
        private static float turnInside, turnOutside, turnShip;
        private static int scans, uses, walkiePresses;
        private static int trips;
        private static readonly List<float> TripLengths = new List<float>();
        private static float tripStart = -1f, firstEntry = -1f;
        private static readonly Dictionary<string, int> DoorHovers = new Dictionary<string, int>();
        private static float lightInside, walkieCarried, still;
        private static int itemMoments, lightLooks, longExits, longExitsBelievable;
        /// <summary>
        /// Indexed by (int)SanityMeter.Tier, so the tier enum must have exactly four values
        /// numbered from zero, in the C/U/D/B order the day summary prints.
        /// </summary>
        private static readonly int[] ItemByTier = new int[4], LightByTier = new int[4], DoorByTier = new int[4], ExitByTier = new int[4];

        private static bool wasInside, wasTalking, hasYaw, hasPos;
        private static float lastYaw;
        private static Vector3 lastPos;
        private static InteractTrigger lastTrigger;

        /// <summary>
        /// Must run between days; WriteDay reads these totals without clearing them, so a missed
        /// Reset carries one day's numbers into the next.
        /// </summary>
        internal static void Reset()
        {
            alive = inside = outside = ship = aloneInside = aloneOutside = sprint = distance = 0f;
            turnInside = turnOutside = turnShip = 0f;
            scans = uses = walkiePresses = trips = 0;
            TripLengths.Clear();
            tripStart = firstEntry = -1f;
            lastFraction = 0f;
            wasInside = false;
            hasYaw = false;
            lightInside = walkieCarried = still = 0f;
            wasTalking = false;
            DoorHovers.Clear();
            lastTrigger = null;
            itemMoments = lightLooks = longExits = longExitsBelievable = 0;
            Array.Clear(ItemByTier, 0, 4);
            Array.Clear(LightByTier, 0, 4);
            Array.Clear(DoorByTier, 0, 4);
            Array.Clear(ExitByTier, 0, 4);
            lastLooked = null;
            lookingAtLight = false;
            hasPos = false;
        }

        private static float lastFraction;

        internal static void Tick(PlayerControllerB player, float dayTime)
        {
            float delta = Time.deltaTime;
            int tier = (int)SanityMeter.Tier;
            bool within = player.isInsideFactory, aboard = player.isInHangarShipRoom;
            alive += delta;
            // Kept as the last fraction seen while ticking, so the summary reports how far through
            // the day the player was when sampling stopped.
            lastFraction = SanityMeter.DayFraction;

            float yaw = player.gameplayCamera.transform.eulerAngles.y;
            // DeltaAngle wraps across 360, so turning from 350 to 10 degrees counts 20, not 340.
            // The first frame after Reset counts nothing.
            float turned = hasYaw ? Mathf.Abs(Mathf.DeltaAngle(lastYaw, yaw)) : 0f;
            lastYaw = yaw; hasYaw = true;

            // A jump of several metres in one frame is a teleport, not walking, so it adds no distance.
            Vector3 position = player.transform.position;
            Vector3 moved = hasPos ? position - lastPos : Vector3.zero;
            // Horizontal only, so climbing stairs or falling adds no distance.
            moved.y = 0f;
            float step = moved.magnitude < 4f ? moved.magnitude : 0f;
            lastPos = position; hasPos = true;
            distance += step;
            // Below 0.3 m/s counts as standing still; at 60 fps that is a step under 5 mm.
            if (delta > 0f && step / delta < 0.3f) still += delta;

            if (within)
            {
                inside += delta;
                turnInside += turned;
                if (!SanityMeter.NearTeammate) aloneInside += delta;
                if (Reactions.LightOn(player)) lightInside += delta;
            }
            else if (aboard) { ship += delta; turnShip += turned; }
            else
            {
                outside += delta;
                turnOutside += turned;
                if (!SanityMeter.NearTeammate) aloneOutside += delta;
            }
            if (player.isSprinting) sprint += delta;

            if (InputWatch.Pressed("PingScan")) scans++;
            if (InputWatch.Pressed("Interact")) uses++;

            // Talking into the walkie is voluntary, unlike listening — count the presses.
            bool talking = player.speakingToWalkieTalkie;
            if (talking && !wasTalking) walkiePresses++;
            wasTalking = talking;
            if (CarriesWalkie(player)) walkieCarried += delta;

            // A trip starts on the frame the player goes from outside to inside the facility. Trip
            // time is measured on alive, not dayTime, so it only grows while ticking.
            if (within && !wasInside)
            {
                trips++;
                tripStart = alive;
                if (firstEntry < 0f) firstEntry = dayTime;
            }
            // The tripStart check skips an exit whose entry was never seen.
            if (!within && wasInside && tripStart >= 0f)
            {
                float trip = alive - tripStart;
                TripLengths.Add(trip);

                // Counting how many exits were long ones, and how many of those came later in the day,
                // separates "nobody went" from "the mechanic never had a say".
                if (trip >= 120f && !aboard)
                {
                    longExits++;
                    ExitByTier[tier]++;
                    // Judged at the moment of exit, not at entry.
                    if (SanityMeter.DayFraction >= 0.35f) longExitsBelievable++;
                }
            }
            wasInside = within;

            InteractTrigger hovered = player.hoveringOverTrigger;
            // Hover changes are counted, not hover frames, so resting on one door counts once.
            if (hovered != lastTrigger)
            {
                lastTrigger = hovered;
                if (hovered != null && within)
                {
                    string assessed = FakeLockedDoorSymptom.Assess(player, hovered);
                    // Assess returns "not a door" for other triggers and an empty string when the
                    // symptom would fire; any other text is a reason it would not, and is used as
                    // the key as given.
                    if (assessed != "not a door")
                    {
                        string key = assessed.Length == 0 ? "would fire" : assessed;
                        DoorHovers[key] = DoorHovers.TryGetValue(key, out int have) ? have + 1 : 1;

                        if (assessed.Length == 0) DoorByTier[tier]++;
                    }
                }
            }

            // How often a player is looking at something the day would act on, whether or not anything happens.
            // Four times a second is fine for that and keeps this off the per-frame path.
            if (Time.time >= nextItemScan && !aboard)
            {
                nextItemScan = Time.time + 0.25f;
                var item = VanishingItemSymptom.LookedAtItem(player, out float dist, out _);

                // Count what a player can act on. Same object, same spell is one moment.
                bool inReach = item != null && dist <= player.grabDistance + 1f;
                // A new moment starts on a different item, or on the same item coming back into
                // reach after leaving it.
                if (inReach && (item != lastLooked || !lastInReach))
                {
                    itemMoments++;
                    ItemByTier[tier]++;
                }

                lastLooked = item;
                lastInReach = inReach;
            }
            if (Time.time >= nextLightScan && within)
            {
                nextLightScan = Time.time + 0.5f;
                var roundManager = RoundManager.Instance;
                bool present = roundManager != null && FlickerSymptom.FacilityHasPower(roundManager) &&
                               FlickerSymptom.NearestVisibleLight(player, roundManager, out _) >= 0f;

                // Entering the view of a light that's already alight is one glance, not many.
                if (present && !lookingAtLight) { lightLooks++; LightByTier[tier]++; }
                // Saved every scan, so looking away and back counts a new glance.
                lookingAtLight = present;
            }
        }

        private static GrabbableObject lastLooked;
        private static bool lastInReach, lookingAtLight;

        private static float nextItemScan, nextLightScan;

        internal static void WriteDay(int day)
        {
            // A day with a second or less of sampling writes nothing, which also keeps the
            // per-minute rates off a near-zero divisor.
            if (alive <= 1f) return;
            float minutes = alive / 60f;
            TripLengths.Sort();
            // The upper median for an even count: for lengths 30, 60, 90 and 120 it picks 90.
            float median = TripLengths.Count > 0 ? TripLengths[TripLengths.Count / 2] : 0f;

            Text.Clear();
            Text.Append(Invariant($"alive={alive:F0}s inside={Share(inside)} outside={Share(outside)} ship={Share(ship)} "));
            Text.Append(Invariant($"alone_inside={Share(aloneInside, inside)} alone_outside={Share(aloneOutside, outside)} "));
            Text.Append(Invariant($"speed={distance / Mathf.Max(1f, alive):F2} still={Share(still)} sprint={Share(sprint)} "));
            // Degrees turned per second in each place. Max(1, ...) keeps a place that was never
            // visited at 0 rather than dividing by zero.
            Text.Append(Invariant($"turn_inside={turnInside / Mathf.Max(1f, inside):F0} turn_outside={turnOutside / Mathf.Max(1f, outside):F0} turn_ship={turnShip / Mathf.Max(1f, ship):F0} "));
            Text.Append(Invariant($"scans_min={scans / minutes:F2} use_min={uses / minutes:F2} walkie_min={walkiePresses / minutes:F2} walkie_carried={Share(walkieCarried)} "));
            Text.Append(Invariant($"light_inside={Share(lightInside, inside)} trips={trips} trip_median={median:F0}s first_entry={firstEntry:F0}s left_at={lastFraction:F2}"));
            Telemetry.Event("DAY_PROFILE", day, Text.ToString());

            Text.Clear();
            Text.Append(Invariant($"minutes={minutes:F1} doors"));
            // Spaces become underscores so each door outcome stays a single key=value token, for
            // example would_fire=3.
            foreach (var pair in DoorHovers) Text.Append(' ').Append(pair.Key.Replace(' ', '_')).Append('=').Append(pair.Value);
            Text.Append(Invariant($" | items={itemMoments} lights={lightLooks} long_exits={longExits} long_exits_after_noon={longExitsBelievable}"));
            Text.Append(" | by tier C/U/D/B: door ").Append(Join(DoorByTier));
            Text.Append(" item ").Append(Join(ItemByTier));
            Text.Append(" light ").Append(Join(LightByTier));
            Text.Append(" exit ").Append(Join(ExitByTier));
            Telemetry.Event("DAY_OPPORTUNITIES", day, Text.ToString());
        }

        private static string Share(float part, float whole = -1f)
        {
            // Whole defaults to the time alive; pass inside or outside to get a share of that
            // place instead.
            float total = whole < 0f ? alive : whole;
            return total > 0f ? Invariant($"{part / total:F2}") : "0";
        }

        /// <summary>
        /// Prints the four tiers in index order, for example 2/0/1/0.
        /// </summary>
        private static string Join(int[] values) => string.Join("/", values);

        private static bool CarriesWalkie(PlayerControllerB player)
        {
            if (player.ItemSlots == null) return false;
            foreach (var held in player.ItemSlots)
                if (held is WalkieTalkie) return true;
            return false;
        }

        // Invariant so "0.97" is 0.97 on every computer and a German one does not read it as ninety-seven.
        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

        private static readonly StringBuilder Text = new StringBuilder(600);
    }
}
