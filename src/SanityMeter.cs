using System;
using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;

// The player's sanity reading. A value from 0 to 100 that is 100 while orbiting, begins to
// move once the day's clock is running on a moon, and moves between the tiers with a
// deadband on the way back up.
//
// The longer the player stays inside, the faster it falls, up to 1.5 times the rate after
// four minutes inside, and the spiral fades over fifteen seconds once they are outside.
//
// Where the drain comes from, each second, each part kept as its own number for the readout
// and the log:
//   inside        0.36/s, up to x1.5 with the spiral, capped at 0.495/s
//   outside       0.1/s
//   night         0.4/s x the stage of the night, unless in the ship with the doors shut
//   fear          0 up to 0.5/s as the fear level climbs from 0.1 to 1
//   near a living teammate   x0.5 on the draining terms, x1.1 on the recovery term in the ship
//   ship          +0.35/s by day, +0.5/s with the doors shut, +0.1 and +0.3 at night,
//                 warming up over thirty seconds, up to x2 below the breaking line, to 85 and not above
// The lobby size scales the place drains, and the configured multipliers scale the drains and
// the recovery.
namespace Sanity
{
    internal static class SanityMeter
    {
        private const float InsideDrain = 0.36f;
        private const float SpiralMaxMultiplier = 1.5f;
        private const float InsideDrainCap = 0.495f;
        private const float SpiralSeconds = 240f;
        private const float SpiralDecaySeconds = 15f;
        private const float SpiralDecayCurve = 3f;
        private const float CompanyDrainMultiplier = 0.5f;
        private const float OutsideDrain = 0.1f;
        private const float TeammateNearChance = 0.2f;
        private const int LobbyAnchorPlayers = 3;
        private const float LobbyAnchorMultiplier = 1.1f;
        private const float LobbyMultiplierMin = 0.6f;
        private const float LobbyMultiplierMax = 1.2f;
        private const float ShipGainDayOpen = 0.35f;
        private const float ShipGainDayClosed = 0.5f;
        private const float ShipGainNightOpen = 0.1f;
        private const float ShipGainNightClosed = 0.3f;
        private const float CompanyGainMultiplier = 1.1f;
        private const float ShipRampSeconds = 30f;
        private const float ShipRecoveryCap = 85f;
        private const float ShipBreakingBoost = 2f;
        private const float NightDrainMax = 0.4f;
        private const float SundownStart = 0.63f;
        private const float MidnightStart = 0.9f;
        private const float FearDrainMax = 0.5f;
        private const float FearDrainStart = 0.1f;
        private const float NearbyEnterRadius = 10f;
        private const float NearbyLeaveRadius = 14f;
        private const float NearbyMaxHeight = 4f;
        private const float DamageToSanity = 0.2f;
        private const float DamageMaxDrop = 10f;
        private const float FallDamageMultiplier = 0.5f;
        private const float TeammateDeathDrop = 10f;
        private const float TeammateDeathRadius = 5f;
        private const float TeammateDeathShipDrop = 5f;
        private const float TeammateDeathFarDrop = 2f;
        private const float FearJumpDrop = 5f;
        private const float FearJumpThreshold = 0.4f;
        private const float FearJumpCooldown = 8f;
        private const float RevivedSanity = 85f;
        private const float TierDeadband = 3f;

        // The lower edge of each tier but the last, highest first.
        private static readonly float[] TierBoundaries = new float[] { 75f, 52f, 25f };

        // Current sanity, 0 to 100.
        internal static float Value = 100f;

        // Which tier Value is in.
        internal static SanityTier Tier = SanityTier.Calm;

        // Rate per second, for the readout.
        internal static float Rate;

        // Whether the player is on a moon with the day under way.
        internal static bool OnMoon;

        // True while the meter should not move.
        internal static bool Frozen;

        // True while a fear jump is the mod's own doing, so it costs no sanity.
        internal static bool PhantomJump;

        // The fear level as of the last tick, to spot a fresh rise.
        private static float lastFear;

        // How many players were in the lobby when the day started, and the drain scale it gives.
        internal static int PlayersAtStart = 1;
        internal static float LobbyMultiplier = 1f;

        // Seconds since the fear level last rose, and since the player last took damage.
        internal static float SecondsSinceRealFear = 9999f;
        internal static float SecondsSinceDamage = 9999f;

        // State for the rate this round.
        internal static bool Inside;
        internal static bool InShip;
        internal static bool NearTeammate;
        internal static bool DoorsClosed;
        internal static float DayFraction;
        internal static float Fear;

        // How far away the nearest living teammate is horizontally (-1 for none), and how they
        // stand against this body, for the readout.
        internal static float NearestTeammateDistance = -1f;
        internal static float NearestTeammateHeight;

        // Each source of change, in sanity points per second; the ship part lifts sanity and the
        // rest drain it.
        internal static float PartInside;
        internal static float PartNight;
        internal static float PartFear;
        internal static float PartShip;
        internal static float PartOutside;

        // How long the player has been continuously inside, and where the spiral stood when
        // they left.
        private static float spiralSeconds;
        private static float spiralAtExit;
        private static float secondsOutsideFacility;

        // How long the player has been aboard the ship, for the warm-up on the recovery term.
        private static float secondsInShip;

        // Seconds until the fear-jump drop may happen again.
        private static float fearCooldown;

        private static bool dayStarted;

        // The cause reported for the next health loss, if any.
        private static CauseOfDeath pendingDamageCause = CauseOfDeath.Unknown;

        // Health as of the last tick (-1 before the first reading).
        private static int lastHealth = -1;

        // Whether the local player was dead at the end of the last tick.
        private static bool wasDeadMyself;
        // Whether a player was dead at the end of the last tick, by roster index.
        private static bool[] wasDead = Array.Empty<bool>();

        internal static float CalmLine { get { return TierBoundaries[0]; } }

        // Live tuning, for the log.
        internal static string TuningSummary
        {
            get
            {
                return FormattableString.Invariant($"tiers {TierBoundaries[0]}/{TierBoundaries[1]}/{TierBoundaries[2]} deadband {TierDeadband}; ")
                    + FormattableString.Invariant($"inside {InsideDrain} x{SpiralMaxMultiplier} over {SpiralSeconds}s cap {InsideDrainCap} fade {SpiralDecaySeconds}s; outside {OutsideDrain}; night {NightDrainMax}; fear {FearDrainMax}; ")
                    + FormattableString.Invariant($"company x{CompanyDrainMultiplier} near {NearbyEnterRadius}/{NearbyLeaveRadius}m height {NearbyMaxHeight}m; ")
                    + FormattableString.Invariant($"lobby near chance {TeammateNearChance} anchor {LobbyAnchorPlayers}p x{LobbyAnchorMultiplier} range {LobbyMultiplierMin}-{LobbyMultiplierMax} (1-8 players {LobbyTable}); ")
                    + FormattableString.Invariant($"ship day {ShipGainDayOpen}/{ShipGainDayClosed} night {ShipGainNightOpen}/{ShipGainNightClosed} company x{CompanyGainMultiplier} ramp {ShipRampSeconds}s cap {ShipRecoveryCap} breaking x{ShipBreakingBoost}; ")
                    + FormattableString.Invariant($"damage {DamageToSanity}/hp cap {DamageMaxDrop} falls x{FallDamageMultiplier}; deaths {TeammateDeathDrop}/{TeammateDeathShipDrop}/{TeammateDeathFarDrop}; fear jump {FearJumpDrop}; revived {RevivedSanity}; ")
                    + SanityReliefs.TuningSummary;
            }
        }

        internal static float BreakingLine { get { return TierBoundaries[TierBoundaries.Length - 1]; } }
        internal static float TimeInside { get { return spiralSeconds; } }

        // Runs on the local player's updates.
        internal static void Tick(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            if (round == null || time == null)
            {
                OnMoon = false;
                return;
            }

            // In orbit, or before the day's clock starts: full sanity and everything reset.
            if (round.inShipPhase || !time.currentDayTimeStarted)
            {
                OnMoon = false;
                Weather.Reset();
                DayLength.Reset();
                SanityReliefs.Reset();
                Value = 100f;
                Rate = 0f;
                Tier = SanityTier.Calm;
                ResetLocationTrackers();
                fearCooldown = 0f;
                lastHealth = player.health;
                SecondsSinceRealFear = 9999f;
                SecondsSinceDamage = 9999f;
                lastFear = round.fearLevel;
                RecordDeadStates(round.allPlayerScripts);
                dayStarted = false;
                wasDeadMyself = player.isPlayerDead;
                return;
            }

            OnMoon = true;
            Weather.Tick(round);
            DayLength.Tick(time);
            // Latched once per landing so the lobby scale stays fixed for the whole day even as
            // players join or leave. The count adds one to connectedPlayersAmount for the local
            // player.
            if (!dayStarted)
            {
                dayStarted = true;
                PlayersAtStart = round.connectedPlayersAmount + 1;
                LobbyMultiplier = LobbyMultiplierFor(PlayersAtStart);
            }

            if (fearCooldown > 0f) fearCooldown -= Time.deltaTime;
            SecondsSinceRealFear += Time.deltaTime;
            SecondsSinceDamage += Time.deltaTime;
            float fear = round.fearLevel;
            // The small margin keeps jitter in the fear level from counting as a fresh rise. A
            // fall, or a steady level, leaves the timer running.
            if (fear > lastFear + 0.001f) SecondsSinceRealFear = 0f;
            lastFear = fear;

            // Switched off, the meter sits at 100 but the health, roster and death baselines keep
            // tracking, so switching back on does not charge for damage or deaths that happened
            // meanwhile.
            if (!Plugin.ModEnabled.Value)
            {
                Value = 100f;
                Rate = 0f;
                Tier = SanityTier.Calm;
                PartInside = 0f;
                PartNight = 0f;
                PartFear = 0f;
                PartShip = 0f;
                PartOutside = 0f;
                ResetLocationTrackers();
                SanityReliefs.Reset();
                lastHealth = player.health;
                RecordDeadStates(round.allPlayerScripts);
                wasDeadMyself = player.isPlayerDead;
                return;
            }

            // Only the dead-to-alive edge counts as a revive, and the flag is updated before the
            // damage check so the health jump on revival is never read as a loss.
            if (wasDeadMyself && !player.isPlayerDead) Revive();
            wasDeadMyself = player.isPlayerDead;

            CheckDamage(player);
            CheckTeammateDeaths(player, round.allPlayerScripts);
            // The tier is settled before the dead early return, so hits and deaths taken on the
            // tick the player dies still move it.
            Tier = UpdateTier(Tier, Value);

            if (player.isPlayerDead)
            {
                Rate = 0f;
                return;
            }

            Inside = player.isInsideFactory;
            InShip = player.isInHangarShipRoom;
            NearTeammate = CheckNearTeammate(player, round.allPlayerScripts, NearTeammate);
            DoorsClosed = round.hangarDoorsClosed;
            Fear = round.fearLevel;
            UpdateSpiral(Time.deltaTime);
            secondsInShip = InShip ? secondsInShip + Time.deltaTime : 0f;
            DayFraction = time.totalTime > 0f ? time.currentDayTime / time.totalTime : 0f;

            // Rate is worked out even while Frozen so the readout still shows it; only the value
            // stays put.
            Rate = GetRate(Inside, InShip, NearTeammate, DoorsClosed, spiralSeconds, DayFraction, Fear, secondsInShip, Value);
            if (!Frozen)
            {
                float next = Value + Rate * Time.deltaTime;
                // The ship mends up to its cap and no further.
                if (Rate > 0f && Value <= ShipRecoveryCap) next = Mathf.Min(next, ShipRecoveryCap);
                Value = Mathf.Clamp(next, 0f, 100f);
            }

            SanityReliefs.Tick(player, Time.deltaTime);
            Tier = UpdateTier(Tier, Value);
            // A relief may move the value after the tier was set, so the tier is settled once more
            // when it reports a change.
            if (SanityReliefs.AfterTier()) Tier = UpdateTier(Tier, Value);
        }

        // A mend. Lifts sanity, never past 100. Returns the amount actually gained.
        internal static float Relief(float amount)
        {
            if (Frozen || !OnMoon || amount <= 0f) return 0f;
            float before = Value;
            Value = Mathf.Min(100f, Value + amount);
            return Value - before;
        }

        // The place drains' scale for a lobby size: the chance of having company nearby grows with
        // the lobby, so the drain is scaled to what the anchor lobby would expect.
        internal static float LobbyMultiplierFor(int players)
        {
            // Example with 1 player: nobody can be near, so the share is 1; the anchor of 3 gives
            // a near chance of 1 - 0.8^2 = 0.36 and a share of 0.82, so 1.1 x 0.82 / 1 = 0.9.
            // Larger lobbies raise the result until the 1.2 clamp holds it.
            float multiplier = LobbyAnchorMultiplier * ExpectedDrainShare(LobbyAnchorPlayers) / ExpectedDrainShare(players);
            return Mathf.Clamp(multiplier, LobbyMultiplierMin, LobbyMultiplierMax);
        }

        private static float ExpectedDrainShare(int players)
        {
            // At least one player is assumed, so a count of zero or below gives a near chance of 0
            // rather than a negative power.
            float nearChance = 1f - Mathf.Pow(1f - TeammateNearChance, Mathf.Max(1, players) - 1);
            return 1f - CompanyDrainMultiplier * nearChance;
        }

        private static string LobbyTable
        {
            get
            {
                string[] values = new string[8];
                for (int players = 1; players <= values.Length; players++)
                {
                    values[players - 1] = LobbyMultiplierFor(players).ToString("0.##", CultureInfo.InvariantCulture);
                }
                return string.Join("/", values);
            }
        }

        private static void Revive()
        {
            Symptoms.PhantomHitSymptom.ClearLost();
            if (!Frozen) Value = RevivedSanity;
            // Worked out from the top tier, so a revive is not held low by the deadband.
            Tier = UpdateTier(SanityTier.Calm, Value);
            ResetLocationTrackers();
            Telemetry.Event("REVIVED", Value, FormattableString.Invariant($"brought back mid-round; sanity {Value:F0}"));
        }

        internal static void NotePhantomJump()
        {
            StartOfRound round = StartOfRound.Instance;
            // Moves the fear baseline to the new level so the mod's own jump does not reset the
            // seconds since real fear.
            if (round != null) lastFear = round.fearLevel;
        }

        // Set sanity to a value (the debug switch).
        internal static string DebugSetSanity(float value)
        {
            if (!OnMoon) return "Only works on a moon (sanity is fixed at 100 in orbit).";
            Value = Mathf.Clamp(value, 0f, 100f);
            // Starting from Calm means the deadband does not keep a forced value in its old tier;
            // the tier follows the value at once.
            Tier = UpdateTier(SanityTier.Calm, Value);
            Telemetry.Event("DEBUG", Value, FormattableString.Invariant($"set sanity {Value:F0}"));
            return FormattableString.Invariant($"Sanity set to {Value:F0} ({Tier}).");
        }

        // Falls as soon as the value drops below a tier's edge; climbs back only once the value is
        // the deadband above it.
        private static SanityTier UpdateTier(SanityTier current, float value)
        {
            // Relies on SanityTier's order matching TierBoundaries, with Calm as 0 and one more
            // tier than there are edges.
            int index = (int)current;
            while (index < TierBoundaries.Length && value < TierBoundaries[index]) index++;
            while (index > 0 && value > TierBoundaries[index - 1] + TierDeadband) index--;
            return (SanityTier)index;
        }

        internal static void OnFearJump(PlayerControllerB player, float oldFearLevel, float newFearLevel)
        {
            if (!OnMoon || player.isPlayerDead || !Plugin.ModEnabled.Value) return;

            string detail = FormattableString.Invariant($"fear {oldFearLevel:F2}->{newFearLevel:F2}");
            if (PhantomJump)
            {
                Telemetry.Event("FEAR_JUMP_PHANTOM", newFearLevel, detail + " (phantom, no drop)");
                return;
            }
            // Checked before the cooldown, so a small jump never starts the cooldown.
            if (newFearLevel < FearJumpThreshold)
            {
                Telemetry.Event("FEAR_JUMP_SMALL", newFearLevel, detail + " (below threshold, no drop)");
                return;
            }
            if (fearCooldown > 0f)
            {
                Telemetry.Event("FEAR_JUMP_COOLDOWN", newFearLevel, detail + " (cooldown, no drop)");
                return;
            }

            fearCooldown = FearJumpCooldown;
            Symptoms.PhantomSoundSymptom.NoteEcho(player);
            float dropped = Drop(FearJumpDrop);
            Telemetry.Event("FEAR_JUMP", newFearLevel, detail + FormattableString.Invariant($" sanity -{dropped:F1}"));
        }

        private static float GetRate(bool inside, bool inShip, bool nearTeammate, bool doorsClosed, float spiral, float dayFraction, float fearLevel, float shipSeconds, float sanity)
        {
            float night = Mathf.InverseLerp(SundownStart, MidnightStart, dayFraction);
            // Weather may bring the night on early; the larger of the clock's stage and its head
            // start is used.
            night = Mathf.Max(night, Weather.NightHeadStart);

            PartInside = inside ? InsideDrain * Mathf.Lerp(1f, SpiralMaxMultiplier, spiral / SpiralSeconds) * Weather.Inside : 0f;
            bool outdoors = !inside && !inShip;
            PartOutside = outdoors ? OutsideDrain * Weather.Outside : 0f;
            // Inside the facility the night never counts; in the ship it counts only while the
            // doors are open.
            bool exposedToNight = !inside && (!inShip || !doorsClosed);
            PartNight = exposedToNight ? NightDrainMax * night * Weather.Outside : 0f;

            float reliefScale = SanityReliefs.DrainMultiplier;
            PartInside *= reliefScale;
            PartOutside *= reliefScale;
            PartNight *= reliefScale;

            PartFear = FearDrain(fearLevel);

            PartShip = 0f;
            // At or above 85 the ship gives nothing, so a positive rate there can only come from
            // elsewhere.
            if (inShip && sanity < ShipRecoveryCap)
            {
                float dayGain = doorsClosed ? ShipGainDayClosed : ShipGainDayOpen;
                float nightGain = doorsClosed ? ShipGainNightClosed : ShipGainNightOpen;
                float ramp = Mathf.Clamp01(shipSeconds / ShipRampSeconds);
                // Example: at 12.5, halfway from the breaking line of 25 to 0, the gain is x1.5;
                // above 25 it is x1.
                float breaking = Mathf.Lerp(1f, ShipBreakingBoost, Mathf.InverseLerp(BreakingLine, 0f, sanity));
                PartShip = Mathf.Lerp(dayGain, nightGain, night) * ramp * breaking;
            }

            if (nearTeammate)
            {
                PartInside *= CompanyDrainMultiplier;
                PartOutside *= CompanyDrainMultiplier;
                PartNight *= CompanyDrainMultiplier;
                PartShip *= CompanyGainMultiplier;
            }

            // The cap is applied after company but before lobby and settings, so those can still
            // lift the inside drain past 0.495.
            PartInside = Mathf.Min(PartInside, InsideDrainCap * Weather.Inside);

            PartInside *= LobbyMultiplier;
            PartOutside *= LobbyMultiplier;
            PartNight *= LobbyMultiplier;

            float drainScale = Plugin.DrainMultiplier.Value;
            float recoveryScale = Plugin.RecoveryMultiplier.Value;
            PartInside *= drainScale;
            PartOutside *= drainScale;
            PartNight *= drainScale;
            // Fear is scaled by the setting but not by the lobby, reliefs or company.
            PartFear *= drainScale;
            PartShip *= recoveryScale;

            float drain = PartInside + PartOutside + PartNight + PartFear;
            return PartShip - drain;
        }

        private static void UpdateSpiral(float dt)
        {
            if (Inside)
            {
                spiralSeconds += dt;
                // Held at no more than 240 seconds, so the fade outside begins from at most the
                // full spiral however long the stay.
                spiralAtExit = Mathf.Min(spiralSeconds, SpiralSeconds);
                secondsOutsideFacility = 0f;
                return;
            }
            secondsOutsideFacility += dt;
            // Every tick outside scales the stored spiral afresh instead of decaying the running
            // one, so re-entering resumes from the faded value.
            spiralSeconds = spiralAtExit * SpiralFade(secondsOutsideFacility / SpiralDecaySeconds);
        }

        // 1 at the door, 0 once the fade is over; slow at first and faster towards the end.
        private static float SpiralFade(float progress)
        {
            if (progress >= 1f) return 0f;
            float curve = SpiralDecayCurve;
            // Example: halfway through, (e^1.5 - 1)/(e^3 - 1) is about 0.18, so about 0.82 of the
            // spiral remains.
            return 1f - (Mathf.Exp(curve * progress) - 1f) / (Mathf.Exp(curve) - 1f);
        }

        private static bool CheckNearTeammate(PlayerControllerB me, PlayerControllerB[] players, bool hadCompany)
        {
            NearestTeammateDistance = -1f;
            NearestTeammateHeight = 0f;
            if (players == null) return false;

            // Company is gained within 10 m but lost only past 14 m, so standing near the edge
            // does not flicker.
            float radius = hadCompany ? NearbyLeaveRadius : NearbyEnterRadius;
            Vector3 myPosition = me.transform.position;
            bool near = false;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB other = players[i];
                if (other == null || other == me || !other.isPlayerControlled || other.isPlayerDead) continue;

                Vector3 offset = other.transform.position - myPosition;
                float height = offset.y;
                offset.y = 0f;
                float distance = offset.magnitude;
                if (NearestTeammateDistance < 0f || distance < NearestTeammateDistance)
                {
                    NearestTeammateDistance = distance;
                    NearestTeammateHeight = height;
                }
                // Height is tested apart from the flat distance so a teammate on another floor
                // does not count.
                if (Mathf.Abs(height) <= NearbyMaxHeight && distance <= radius) near = true;
            }
            return near;
        }

        private static void ResetLocationTrackers()
        {
            spiralSeconds = 0f;
            spiralAtExit = 0f;
            secondsOutsideFacility = 0f;
            secondsInShip = 0f;
            NearTeammate = false;
            NearestTeammateDistance = -1f;
            NearestTeammateHeight = 0f;
            pendingDamageCause = CauseOfDeath.Unknown;
        }

        // Sanity gained from loot. Lifts sanity, never past 100. Returns the amount actually gained.
        internal static float LootGain(float amount)
        {
            if (Frozen || !OnMoon || amount <= 0f) return 0f;
            float before = Value;
            Value = Mathf.Min(100f, Value + amount);
            return Value - before;
        }

        internal static void NoteDamageCause(CauseOfDeath cause)
        {
            pendingDamageCause = cause;
        }

        private static float FearDrain(float fearLevel)
        {
            return FearDrainMax * Mathf.InverseLerp(FearDrainStart, 1f, fearLevel);
        }

        private static void CheckDamage(PlayerControllerB player)
        {
            int health = player.health;
            CauseOfDeath cause = pendingDamageCause;
            pendingDamageCause = CauseOfDeath.Unknown;
            // Needs a prior reading and a living player; a loss on the tick of death is not
            // charged.
            if (lastHealth >= 0 && health < lastHealth && !player.isPlayerDead)
            {
                int lost = lastHealth - health;
                SecondsSinceDamage = 0f;
                float amount = Mathf.Min(lost * DamageToSanity, DamageMaxDrop);
                // The cause is taken once and cleared every tick, so a cause noted before a tick
                // with no loss is dropped.
                if (cause == CauseOfDeath.Gravity) amount *= FallDamageMultiplier;
                float dropped = Drop(amount);
                Telemetry.Event("DAMAGE", lost, FormattableString.Invariant($"health {lastHealth}->{health} cause {cause} sanity -{dropped:F1}"));
            }
            lastHealth = health;
        }

        private static void CheckTeammateDeaths(PlayerControllerB me, PlayerControllerB[] players)
        {
            if (players == null) return;
            // A roster of a new size only re-baselines, so no one is counted as having just died
            // on that tick.
            if (wasDead.Length != players.Length)
            {
                RecordDeadStates(players);
                return;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB other = players[i];
                if (other == null) continue;

                bool justDied = other.isPlayerDead && !wasDead[i];
                if (justDied && other != me)
                {
                    // Measured to where the teammate died, not to where their body is now.
                    float distance = Vector3.Distance(me.transform.position, other.placeOfDeath);
                    Reactions.NoteConfound("teammate died");
                    string detail = FormattableString.Invariant($"{other.playerUsername} ({other.causeOfDeath}) {distance:F0}m away");
                    // While dead the local player logs the death but loses no sanity.
                    if (me.isPlayerDead)
                    {
                        Telemetry.Event("TEAMMATE_DIED", distance, detail);
                    }
                    else if (distance <= TeammateDeathRadius)
                    {
                        float dropped = Drop(TeammateDeathDrop);
                        Telemetry.Event("TEAMMATE_DIED_NEARBY", distance, detail + FormattableString.Invariant($" sanity -{dropped:F1}"));
                    }
                    else if (me.isInHangarShipRoom)
                    {
                        float dropped = Drop(TeammateDeathShipDrop);
                        Telemetry.Event("TEAMMATE_DIED_SHIP", distance, detail + FormattableString.Invariant($" sanity -{dropped:F1}"));
                    }
                    else
                    {
                        float dropped = Drop(TeammateDeathFarDrop);
                        Telemetry.Event("TEAMMATE_DIED", distance, detail + FormattableString.Invariant($" sanity -{dropped:F1}"));
                    }
                }
                wasDead[i] = other.isPlayerDead;
            }
        }

        private static void RecordDeadStates(PlayerControllerB[] players)
        {
            if (players == null) return;
            if (wasDead.Length != players.Length) wasDead = new bool[players.Length];
            for (int i = 0; i < players.Length; i++)
            {
                wasDead[i] = players[i] != null && players[i].isPlayerDead;
            }
        }

        // A sudden fall, scaled by the configured drain. Returns the amount actually lost.
        private static float Drop(float amount)
        {
            if (Frozen) return 0f;
            float before = Value;
            // Drops scale with the drain setting but are not scaled by the lobby.
            Value = Mathf.Clamp(Value - amount * Plugin.DrainMultiplier.Value, 0f, 100f);
            return before - Value;
        }
    }
}
