using System;
using System.Collections.Generic;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using static System.FormattableString;

namespace Sanity
{
    /// <summary>
    /// Bringing scrap into the ship recovers some sanity through <see cref="SanityMeter"/>, scaled by the item's
    /// value against this moon's fair share. Today's total comes from the host's scrap sync, or from counting the
    /// scene when none arrives; an item delivered before the total is known waits until the count lands.
    /// </summary>
    internal static class LootRecovery
    {
        // Pay is scaled against the fair share: this moon's scrap total over how many players landed, so one
        // extraction pays roughly the same whatever the moon held.
        private const float Pool = 50f;
        /// <summary>
        /// Clamp bounds on one item's full pay, applied before the finder and hauler shares and
        /// before the soft limit.
        /// </summary>
        private const float MinPerItem = 1f;
        private const float MaxPerItem = 15f;

        // The finder keeps the most when finder and hauler are different people; an item would otherwise be
        // counted once per hand that moved it. These add to one within a share, so a lone extraction is full pay.
        private const float FinderShare = 0.65f;

        // Past this much recovery in a day, the rest of the haul pays at half rate.
        private const float DailySoftLimit = 30f;

        // How long after landing the scene is counted when no sync from the host has arrived.
        private const float FallbackDelay = 20f;

        // A sync this old is not today's count.
        private const float StaleSeconds = 300f;
        private const float PollSeconds = 0.2f;

        internal static int LevelTotal { get; private set; }
        internal static int LevelItems { get; private set; }
        /// <summary>
        /// One, not zero, so FairShare never divides by zero before a count lands.
        /// </summary>
        internal static int PlayersAtLanding { get; private set; } = 1;
        internal static float GainedToday { get; private set; }

        // How today's count was obtained, so the log shows which way it worked.
        internal static string CountSource { get; private set; } = "";

        private static bool onMoon;
        private static float secondsOnMoon;
        private static float dayStartedAt;
        private static float pollTimer;

        // Today's values for the items the host listed, held until this client is on the moon.
        private static int[] syncedValues;
        private static float syncedAt;
        /// <summary>
        /// Once true, later syncs are ignored until ResetDay, so at most one sync counts per day.
        /// </summary>
        private static bool syncApplied;

        private sealed class Haul
        {
            /// <summary>
            /// The first player seen holding the item in a poll.
            /// </summary>
            public GameNetcodeStuff.PlayerControllerB Finder;
            public readonly List<GameNetcodeStuff.PlayerControllerB> Haulers = new List<GameNetcodeStuff.PlayerControllerB>();
        }

        private static readonly Dictionary<GrabbableObject, Haul> hauls = new Dictionary<GrabbableObject, Haul>();
        private static readonly List<GrabbableObject> arrived = new List<GrabbableObject>();

        // Deliveries made before today's count existed, paid when it lands.
        private static readonly List<EarlyDelivery> early = new List<EarlyDelivery>();

        private sealed class EarlyDelivery
        {
            public string Name = "";
            public int Value;
            public float Share;
            public string Role = "";
        }

        internal static string TuningSummary => Invariant(
            $"pool {Pool} per item {MinPerItem}-{MaxPerItem} finder {FinderShare} soft limit {DailySoftLimit} count from scrap sync (fallback {FallbackDelay}s)");

        /// <summary>
        /// Zero until a count with a positive total lands, and every payout waits on that.
        /// </summary>
        internal static float FairShare => LevelTotal > 0 ? LevelTotal / (float)PlayersAtLanding : 0f;

        internal static void Tick(PlayerControllerB me)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (!SanityMeter.OnMoon || startOfRound == null)
            {
                // Leaving the moon clears the whole day, including unpaid early deliveries and
                // tracked hauls.
                if (onMoon) ResetDay();
                return;
            }

            if (!onMoon)
            {
                onMoon = true;
                dayStartedAt = Time.time;
            }

            // Counts only ticks spent on the moon, so the fallback delay is measured from landing,
            // not from when the game loaded.
            secondsOnMoon += Time.deltaTime;

            // A sync that arrived before landing is applied here; one too old to be today's is dropped and the
            // scene count takes over.
            if (!syncApplied && syncedValues != null)
            {
                if (Time.time - syncedAt <= StaleSeconds)
                    ApplySync(startOfRound);
                else
                    syncedValues = null;
            }

            // Runs at most once a day, since SetCount makes CountSource non-empty.
            if (CountSource.Length == 0 && secondsOnMoon >= FallbackDelay)
            {
                CountScene(startOfRound, out int fallbackItems, out int fallbackTotal);
                SetCount(startOfRound, fallbackTotal, fallbackItems, "fallback");
            }

            pollTimer -= Time.deltaTime;
            if (pollTimer > 0f) return;
            pollTimer = PollSeconds;

            // Holders are tracked before arrivals so an item first seen in this poll is credited
            // before it can be paid.
            TrackHolders(startOfRound);
            CheckArrivals(startOfRound, me);
        }

        // Called with the value of every scrap item the host recorded for today.
        internal static void OnScrapValuesSynced(int[] values)
        {
            if (values == null || syncApplied) return;
            syncedValues = values;
            syncedAt = Time.time;

            StartOfRound startOfRound = StartOfRound.Instance;
            // Before landing, the values wait in syncedValues and Tick applies them once this
            // client is on the moon.
            if (onMoon && startOfRound != null) ApplySync(startOfRound);
        }

        private static void ApplySync(StartOfRound startOfRound)
        {
            int[] values = syncedValues;
            syncedValues = null;
            syncApplied = true;

            int total = 0;
            // An int sum; it is not checked for overflow.
            for (int i = 0; i < values.Length; i++) total += values[i];

            CountScene(startOfRound, out int sceneItems, out int sceneTotal);

            // How long after landing the sync arrived, and what the scene showed at that moment.
            float after = syncedAt - dayStartedAt;
            Telemetry.Event("SCRAP_SYNC", total, Invariant(
                $"items {values.Length} total {total} at {after:F1}s after landing (scene now {sceneItems} items worth {sceneTotal}) replaces {(CountSource.Length > 0 ? CountSource : "nothing")}"));

            SetCount(startOfRound, total, values.Length, "sync");
        }

        private static void SetCount(StartOfRound startOfRound, int total, int items, string source)
        {
            LevelTotal = total;
            LevelItems = items;
            CountSource = source;
            // connectedPlayersAmount does not include the host, so one is added.
            PlayersAtLanding = startOfRound.connectedPlayersAmount + 1;

            float average = items > 0 ? total / (float)items : 0f;
            Telemetry.Event("LEVEL_SCRAP", total, Invariant(
                $"total {total} items {items} average {average:F0} players {PlayersAtLanding} fair share {FairShare:F0} source {source}"));

            // Today's share is only knowable now: pay for what was let go of in the ship before it was, if this
            // player is still alive.
            if (early.Count > 0 && FairShare > 0f)
            {
                GameNetworkManager network = GameNetworkManager.Instance;
                PlayerControllerB local = network != null ? network.localPlayerController : null;
                // A player who died before the count landed loses queued pay; the queue is cleared
                // either way.
                if (local != null && Alive(local))
                {
                    foreach (EarlyDelivery delivery in early)
                        PayOut(delivery.Name, delivery.Value, delivery.Share, delivery.Role, " (let go before the count)");
                }
                early.Clear();
            }
        }

        // Who is credited comes from whose slots an item turns up in: the first holder found it, later ones haul it.
        private static void TrackHolders(StartOfRound startOfRound)
        {
            PlayerControllerB[] players = startOfRound.allPlayerScripts;
            if (players == null) return;

            foreach (PlayerControllerB player in players)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.ItemSlots == null) continue;

                foreach (GrabbableObject item in player.ItemSlots)
                {
                    if (item == null) continue;

                    if (hauls.TryGetValue(item, out Haul haul))
                    {
                        if (player != haul.Finder && !haul.Haulers.Contains(player)) haul.Haulers.Add(player);
                        continue;
                    }

                    // Only scrap from this moon starts a haul. Items already in the ship or kept
                    // from earlier rounds are never tracked.
                    if (!IsFresh(item, startOfRound)) continue;
                    hauls[item] = new Haul { Finder = player };
                }
            }
        }

        private static void CheckArrivals(StartOfRound startOfRound, PlayerControllerB me)
        {
            arrived.Clear();
            foreach (var pair in hauls)
            {
                var item = pair.Key;
                // A destroyed item compares equal to null under Unity rules and is taken off here
                // without pay. Otherwise an item arrives once it is loose and inside the ship.
                if (item == null || (!item.isHeld && !item.isPocketed && (item.isInShipRoom || InShip(item, startOfRound))))
                    arrived.Add(item);
            }

            foreach (var item in arrived)
            {
                if (item != null && hauls.TryGetValue(item, out var haul)) Pay(item, haul, me);
                // Removed after paying, so each item pays out at most once.
                hauls.Remove(item);
            }
        }

        private static void Pay(GrabbableObject item, Haul haul, PlayerControllerB me)
        {
            // Example with two haulers: the finder gets 0.65 and each hauler 0.175. With no
            // haulers the finder gets 1.
            float finderShare = haul.Haulers.Count > 0 ? FinderShare : 1f;
            float haulerShare = haul.Haulers.Count > 0 ? (1f - FinderShare) / haul.Haulers.Count : 0f;

            float totalShare = (Alive(haul.Finder) ? finderShare : 0f);
            for (int i = 0; i < haul.Haulers.Count; i++) totalShare += Alive(haul.Haulers[i]) ? haulerShare : 0f;

            float share = 0f;
            string role = "";
            if (me == haul.Finder && Alive(me)) { share += finderShare; role = "finder"; }
            if (haul.Haulers.Contains(me) && Alive(me)) { share += haulerShare; role = role.Length > 0 ? "finder+hauler" : "hauler"; }
            if (share <= 0f || totalShare <= 0f || !Plugin.ModEnabled.Value) return;

            // Shares are normalised over the credited players still alive, so a dead hauler's part
            // goes to the living ones.
            share /= totalShare;
            string itemName = item.itemProperties != null ? item.itemProperties.itemName : "item";
            int value = item.scrapValue;

            // An item can arrive before today's total is known; paying then would divide by nothing, so it waits
            // for the count.
            if (FairShare <= 0f)
            {
                early.Add(new EarlyDelivery { Name = itemName, Value = value, Share = share, Role = role });
                Telemetry.Event("LOOT_QUEUED", value, Invariant(
                    $"{itemName} value {value} share {share * 100f:F0}% ({role}): today's loot not counted yet, paid once it is"));
                return;
            }
            PayOut(itemName, value, share, role);
        }

        private static void PayOut(string name, int value, float share, string role, string note = "")
        {
            // Example with Pool 50 and fair share 200: a value-40 item pays 10 in full, and a
            // value-100 item would pay 25 but is clamped to 15.
            float full = Mathf.Clamp(Pool * value / FairShare, MinPerItem, MaxPerItem);
            float recovery = full * share;

            float headroom = Mathf.Max(0f, DailySoftLimit - GainedToday);
            // With 28 gained today and 6 due, 2 pays in full and the other 4 at half rate, so 4 in
            // all.
            recovery = recovery <= headroom ? recovery : headroom + (recovery - headroom) * 0.5f;
            recovery *= Plugin.RecoveryMultiplier.Value;

            float gained = SanityMeter.LootGain(recovery);
            // What LootGain reports is added, not what was asked for, so the soft limit follows
            // actual recovery.
            GainedToday += gained;

            Telemetry.Event("LOOT_RECOVERY", gained, Invariant(
                $"{name} value {value} fair share {FairShare:F0} full {full:F1} share {share * 100f:F0}% ({role}) day total {GainedToday:F1}{note}"));
        }

        private static void CountScene(StartOfRound startOfRound, out int items, out int total)
        {
            items = total = 0;
            foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (!IsFresh(item, startOfRound)) continue;
                items++;
                total += item.scrapValue;
            }
        }

        private static bool IsFresh(GrabbableObject item, StartOfRound startOfRound)
        {
            if (item == null || item.itemProperties == null || !item.itemProperties.isScrap || item.scrapValue <= 0) return false;
            if (item.scrapPersistedThroughRounds || item.isInShipRoom || InShip(item, startOfRound)) return false;

            var roundManager = RoundManager.Instance;
            // Items dropped in the ship during this round are excluded even if they were later
            // carried back out.
            return roundManager == null || !roundManager.scrapDroppedInShip.Contains(item);
        }

        private static bool InShip(GrabbableObject item, StartOfRound startOfRound)
        {
            var bounds = startOfRound.shipInnerRoomBounds;
            return bounds != null && bounds.bounds.Contains(item.transform.position);
        }

        private static bool Alive(GameNetcodeStuff.PlayerControllerB player) => player != null && player.isPlayerControlled && !player.isPlayerDead;

        private static void ResetDay()
        {
            onMoon = false;
            secondsOnMoon = 0f;
            dayStartedAt = 0f;
            pollTimer = 0f;
            LevelTotal = 0;
            LevelItems = 0;
            PlayersAtLanding = 1;
            GainedToday = 0f;
            CountSource = "";
            syncedValues = null;
            syncApplied = false;
            hauls.Clear();
            early.Clear();
        }
    }
}
