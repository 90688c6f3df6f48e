/*
 * Grants bounded sanity recoveries through SanityMeter.Relief and logs each one with Telemetry.
 * Tick advances by dt: it times solitude and the current inside visit, pays a regroup relief when
 * company returns after long solitude, pays a breather on leaving the inside after a long daytime
 * visit, then checks held slots for newly found scrap. AfterTier times continuous Breaking and,
 * after enough of it, lifts sanity, starts a spell of reduced drains read through DrainMultiplier
 * and relaxes the director. All state is static, so Reset must run before a new day's ticks.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

// ReSharper disable All

namespace Sanity
{
    internal static class SanityReliefs
    {
        /// <summary>
        /// Regroup relief scales with time alone over time needed, capped at
        /// RegroupReliefMaxFactor: 60s alone when 40s is needed asks 16 x 1.5 = 24.
        /// </summary>
        private const float RegroupRelief = 16f;
        private const float RegroupReliefMaxFactor = 2f;
        private const float RegroupAloneSeconds = 60f;
        private const float RegroupAloneMin = 25f;
        private const float RegroupAloneMax = 180f;
        private const float BreatherRelief = 10f;
        private const float BreatherInsideSeconds = 120f;
        /// <summary>
        /// Day fraction from which breathers stop being paid.
        /// </summary>
        private const float SundownStart = 0.63f;
        private const float FindRelief = 2f;
        private const float FindGapSeconds = 30f;
        private const float BounceAfterSeconds = 75f;
        private const float BounceTo = 58f;
        private const float PeakBounceDelay = 15f;
        private const float ResilienceSeconds = 45f;
        private const float ResilienceDrain = 0.50f;
        private const float RelaxSeconds = 45f;

        /// <summary>
        /// Daily counters, zeroed by Reset and raised once per paid relief or bounce.
        /// </summary>
        internal static int RegroupsToday, BreathersToday, FindsToday, BouncesToday;

        // Time spent away from any teammate.
        private static float aloneSeconds;
        /// <summary>
        /// Company state from the previous Tick, so a regroup fires only on the tick company
        /// begins, not on every tick spent together.
        /// </summary>
        private static bool wasCompany;

        // Time spent inside during the current visit.
        private static float insideVisit;
        /// <summary>
        /// Inside state from the previous Tick, so a breather fires only on the tick the player
        /// leaves.
        /// </summary>
        private static bool wasInside;

        // Time held in the Breaking tier.
        private static float breakingSeconds;

        // After the bounce: drains are reduced for a while.
        private static float resilienceLeft;

        // Scrap counted once each, with a gap between reliefs.
        private static float lastFind = -9999f;
        /// <summary>
        /// Scrap already considered today; an item is added even when the time gap then withholds
        /// its relief, so it never pays later.
        /// </summary>
        private static readonly HashSet<GrabbableObject> FoundToday = new HashSet<GrabbableObject>();
        /// <summary>
        /// Snapshot of held items from the previous read; an item counts only when absent from it.
        /// </summary>
        private static readonly HashSet<GrabbableObject> HeldBefore = new HashSet<GrabbableObject>();
        private static readonly HashSet<GrabbableObject> HeldNow = new HashSet<GrabbableObject>();
        /// <summary>
        /// False after Reset, so the first read only records what is already held.
        /// </summary>
        private static bool slotsPrimed;

        internal static string TuningSummary =>
            FormattableString.Invariant($"reliefs: regroup +{RegroupRelief} (x{RegroupReliefMaxFactor} max) after {RegroupAloneSeconds}s x2/(n-1) alone ({RegroupAloneMin}-{RegroupAloneMax}s); ") +
            FormattableString.Invariant($"breather +{BreatherRelief} after {BreatherInsideSeconds}s inside (daylight); find +{FindRelief} per new scrap, {FindGapSeconds}s apart; ") +
            FormattableString.Invariant($"bounce to {BounceTo} after {BounceAfterSeconds}s in Breaking, drains x{ResilienceDrain} for {ResilienceSeconds}s, relax {RelaxSeconds}s");

        /// <summary>
        /// Callers can multiply drains by this: 0.5 while bounce resilience remains, otherwise 1.
        /// </summary>
        internal static float DrainMultiplier => resilienceLeft > 0 ? ResilienceDrain : 1f;

        internal static float AloneSeconds => aloneSeconds;

        /// <summary>
        /// RegroupNeed returns float.MaxValue for solo play, so the display is capped at 9999.
        /// </summary>
        internal static string DebugSummary => FormattableString.Invariant(
            $"alone {aloneSeconds:F0}s (regroup after {Mathf.Min(RegroupNeed(SanityMeter.PlayersAtStart), 9999f):F0}) | inside visit {insideVisit:F0}s (breather after {BreatherInsideSeconds:F0}) | Breaking {breakingSeconds:F0}s (bounce at {BounceAfterSeconds:F0}){(resilienceLeft > 0 ? FormattableString.Invariant($" | drains halved {resilienceLeft:F0}s") : "")}");

        internal static void Reset()
        {
            aloneSeconds = 0f;
            wasCompany = false;
            insideVisit = 0f;
            wasInside = false;
            breakingSeconds = 0f;
            resilienceLeft = 0f;
            lastFind = -9999f;
            FoundToday.Clear();
            HeldBefore.Clear();
            slotsPrimed = false;
            BouncesToday = FindsToday = BreathersToday = RegroupsToday = 0;
        }

        internal static void Tick(PlayerControllerB player, float dt)
        {
            // May go below zero; only its sign is read.
            if (resilienceLeft > 0) resilienceLeft -= dt;

            var company = SanityMeter.NearTeammate;
            // Relief needs the rising edge of company and sanity below CalmLine.
            if (company && !wasCompany && SanityMeter.Value < SanityMeter.CalmLine)
            {
                var need = RegroupNeed(SanityMeter.PlayersAtStart);
                if (aloneSeconds >= need)
                {
                    var asked = RegroupRelief * Mathf.Min(RegroupReliefMaxFactor, aloneSeconds / need);
                    var applied = SanityMeter.Relief(asked);
                    RegroupsToday++;
                    Telemetry.Event("RELIEF", applied,
                        FormattableString.Invariant($"regroup after {aloneSeconds:F0}s alone (needs {need:F0}s) +{applied:F1}"));
                }
            }
            // Being in the ship also resets the solitude timer.
            aloneSeconds = company || SanityMeter.InShip ? 0f : aloneSeconds + dt;
            wasCompany = company;

            // The breather: leaving the inside after a long visit, before sundown.
            var inside = SanityMeter.Inside;
            // Checked before insideVisit is reset below, so the finished visit's length is still
            // available.
            if (wasInside && !inside && !SanityMeter.InShip && insideVisit >= BreatherInsideSeconds && SanityMeter.DayFraction < SundownStart)
            {
                var applied = SanityMeter.Relief(BreatherRelief);
                BreathersToday++;
                Telemetry.Event("RELIEF", applied,
                    FormattableString.Invariant($"breather after {insideVisit:F0}s inside +{applied:F1}"));
            }
            insideVisit = inside ? insideVisit + dt : 0f;
            wasInside = inside;

            DetectFinds(player);
        }

        internal static bool AfterTier()
        {
            // Uses Time.deltaTime rather than a passed step; leaving Breaking or entering the ship
            // resets the count, so the time must be continuous.
            breakingSeconds = SanityMeter.Tier == SanityTier.Breaking && !SanityMeter.InShip
                ? breakingSeconds + Time.deltaTime : 0f;
            if (breakingSeconds < BounceAfterSeconds) return false;

            var heldBreakingSeconds = breakingSeconds;
            breakingSeconds = 0f;
            // Asks exactly the gap up to BounceTo: at 20 it asks 38; at or above 58 it asks 0, yet
            // resilience and relax still start.
            var applied = SanityMeter.Relief(Mathf.Max(0f, BounceTo - SanityMeter.Value));
            resilienceLeft = ResilienceSeconds;
            BouncesToday++;
            SanityDirector.Relax(RelaxSeconds, "bounce");
            Telemetry.Event("BOUNCE", applied,
                FormattableString.Invariant($"after {heldBreakingSeconds:F0}s in Breaking +{applied:F1}, drains x{ResilienceDrain} for {ResilienceSeconds:F0}s"));
            // True tells the caller a bounce happened on this call.
            return true;
        }

        internal static void NotePeak()
        {
            // Raising the count to 60 leaves 75 - 60 = 15 more seconds of continuous Breaking
            // before the bounce.
            if (SanityMeter.Tier == SanityTier.Breaking) breakingSeconds = Mathf.Max(breakingSeconds, RegroupAloneSeconds);
        }

        private static float RegroupNeed(int players)
        {
            // With one player or none the need is unreachable, so regroups never pay.
            if (players <= 1) return float.MaxValue;
            // Four players need 120 / 3 = 40s; two need 120s; six give 24s, clamped up to 25s.
            return Mathf.Clamp(BreatherInsideSeconds / (players - 1), RegroupAloneMin, RegroupAloneMax);
        }

        // Count a newly held scrap once each, spaced in time. The first read
        // of a day primes the set and counts nothing.
        private static void DetectFinds(PlayerControllerB player)
        {
            var items = player.ItemSlots;
            if (items == null) return;

            HeldNow.Clear();
            var slotCount = items.Length;
            for (var i = 0; i < slotCount; i++)
                if (items[i] != null) HeldNow.Add(items[i]);
            if (player.ItemOnlySlot != null) HeldNow.Add(player.ItemOnlySlot);

            if (slotsPrimed)
                foreach (var thing in HeldNow)
                {
                    if (HeldBefore.Contains(thing)) continue;
                    if (thing.itemProperties == null || !thing.itemProperties.isScrap) continue;
                    // Scrap already in the ship room or carried over from earlier rounds does not
                    // count.
                    if (thing.scrapValue <= 0 || thing.isInShipRoom || thing.scrapPersistedThroughRounds) continue;
                    if (!FoundToday.Add(thing)) continue;
                    // Checked after FoundToday.Add, so a find inside the 30s gap is used up
                    // without relief.
                    if (Time.time - lastFind < FindGapSeconds) continue;
                    lastFind = Time.time;
                    var applied = SanityMeter.Relief(FindRelief);
                    FindsToday++;
                    Telemetry.Event("RELIEF", applied,
                        FormattableString.Invariant($"found {thing.itemProperties.itemName} +{applied:F1}"));
                }

            // Snapshot is replaced on every call, so an item dropped and picked up again is new to
            // HeldBefore but stopped by FoundToday.
            slotsPrimed = true;
            HeldBefore.Clear();
            HeldBefore.UnionWith(HeldNow);
        }
    }
}
