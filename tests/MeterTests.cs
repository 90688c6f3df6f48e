using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using static Sanity.Tests.Session;

namespace Sanity.Tests
{
    // The sanity meter: its drains and mends, its drops and reliefs, loot, weather and day length.
    public class MeterTests
    {
        private readonly Session session = new Session();

        [Fact]
        public void TheMeterFallsInsideAndTheShipMendsItTo85AtMost()
        {
            session.Play("land", "go inside", "wait 30");
            // 30 s inside costs 10 to 20 points, about 0.33 to 0.67 a second.
            Assert.InRange(SanityMeter.Value, 80f, 90f);
            SetSanity(70f);
            // The ship mends 70 up to 85 and no further, however long you wait.
            session.Play("go ship", "wait 120");
            Assert.Equal(85f, SanityMeter.Value);
        }

        [Fact]
        public void DrainsGrowWithTheVisitAtNightAndWithFearAndCompanyHalvesThem()
        {
            // Frozen keeps the value still while the separate parts are still computed and read.
            SanityMeter.Frozen = true;
            session.Play("land", "go inside", "wait 5");
            float early = SanityMeter.PartInside;
            session.Play("move Ben near");
            // A teammate close by halves the inside drain.
            Assert.Equal(early * 0.5f, SanityMeter.PartInside, 2);
            session.Play("move Ben ship", "wait 240");
            // The inside drain grows with time spent on the visit.
            Assert.True(SanityMeter.PartInside > early * 1.3f);
            session.Play("go outside", "time 12:00", "wait 1");
            Assert.Equal(0f, SanityMeter.PartNight);
            Assert.True(SanityMeter.PartOutside > 0f);
            session.Play("time 20:00", "wait 1");
            Assert.True(SanityMeter.PartNight > 0f);
            // In the ship the night counts only while the doors are open.
            session.Play("go ship", "doors closed");
            Assert.Equal(0f, SanityMeter.PartNight);
            session.Play("doors open");
            Assert.True(SanityMeter.PartNight > 0f);
            Assert.Single(session.Events("DOORS_CLOSED"));
            Assert.Single(session.Events("DOORS_OPENED"));
            // A fright of 0.8 adds a fear part.
            session.Play("scare 0.8");
            Assert.True(SanityMeter.PartFear > 0f);
        }

        [Fact]
        public void TiersFallAtTheirEdgesAndClimbBackOnlyPastTheDeadband()
        {
            session.Play("land");
            (float value, SanityTier tier)[] edges = { (75f, SanityTier.Calm), (74.9f, SanityTier.Uneasy), (52f, SanityTier.Uneasy), (51.9f, SanityTier.Disturbed), (25f, SanityTier.Disturbed), (24.9f, SanityTier.Breaking) };
            foreach (var edge in edges)
            {
                SetSanity(edge.value);
                Assert.Equal(edge.tier, SanityMeter.Tier);
            }
            SetSanity(70f);
            session.Play("go ship");
            // Mending from 70, the tier stays Uneasy until the value passes 78, three points above
            // the edge of 75.
            while (SanityMeter.Value < 79f)
            {
                session.Play("wait 0.02");
                Assert.True((SanityMeter.Value > 78f ? SanityTier.Calm : SanityTier.Uneasy) == SanityMeter.Tier, SanityMeter.Value + " " + SanityMeter.Tier);
            }
        }

        [Fact]
        public void TheSettingsScaleDrainAndRecovery()
        {
            session.Play("land", "go inside", "wait 1");
            float drain = SanityMeter.Rate;
            session.Play("config Tuning.DrainMultiplier 2", "wait 0.02");
            // The multipliers scale the rate linearly. One 0.02 s tick is enough for a change to
            // apply.
            Assert.Equal(drain * 2f, SanityMeter.Rate, 2);
            SetSanity(50f);
            session.Play("go ship", "wait 40");
            float mend = SanityMeter.Rate;
            session.Play("config Tuning.RecoveryMultiplier 2", "wait 0.02");
            Assert.Equal(mend * 2f, SanityMeter.Rate, 2);
        }

        [Fact]
        public void SwitchedOffTheMeterStaysAt100AndNothingPlays()
        {
            session.Play("land", "wait 1", "config General.EnableMod false", "go inside", "wait 300");
            Assert.Equal(100f, SanityMeter.Value);
            Assert.Empty(session.Events("SYMPTOM"));
            // The MOD_TOGGLED row records the new state as 0.
            Assert.Equal("0", session.Events("MOD_TOGGLED").Single()[5]);
        }

        [Fact]
        public void DamageCostsAFifthOfAPointAndAFallHalfThat()
        {
            session.Play("land", "wait 1", "hurt 20");
            // 20 damage costs 4 (a fifth), so 100 becomes 96. A fall of 20 costs 2, so 96 becomes
            // 94.
            Assert.Equal(96f, SanityMeter.Value, 1);
            session.Play("hurt 20 Gravity");
            Assert.Equal(94f, SanityMeter.Value, 1);
        }

        [Fact]
        public void ATeammateDeathCostsTenBesideYouFiveInTheShipTwoFarAway()
        {
            session.Play("land", "wait 1", "die Ben");
            // Ben starts beside you: 100 becomes 90. Cleo, moved outside, costs 5: 90 becomes 85.
            Assert.Equal(90f, SanityMeter.Value, 1);
            session.Play("move Cleo outside", "die Cleo");
            Assert.Equal(85f, SanityMeter.Value, 1);
            session.Play("go outside", "revive Ben", "move Ben far");
            float before = SanityMeter.Value;
            session.Play("die Ben");
            Assert.Equal(before - 2f, SanityMeter.Value, 1);
        }

        [Fact]
        public void ARealFrightCostsFiveOnceInEightSecondsAndRevivingSets85()
        {
            session.Play("land", "wait 1", "scare 0.3");
            // A fright of 0.3 is too small to cost anything. 0.5 costs 5, and 0.9 within the next
            // 8 s costs nothing more.
            Assert.Equal(100f, SanityMeter.Value, 1);
            session.Play("scare 0.5");
            Assert.Equal(95f, SanityMeter.Value, 1);
            session.Play("scare 0.9");
            Assert.Equal(95f, SanityMeter.Value, 0);
            session.Play("wait 9");
            float before = SanityMeter.Value;
            // After 9 s the cooldown has passed and a fright costs 5 again.
            session.Play("scare 0.95");
            Assert.Equal(before - 5f, SanityMeter.Value, 1);
            // Reviving sets the value to 85 whatever it was.
            session.Play("die", "revive");
            Assert.Equal(85f, SanityMeter.Value, 1);
        }

        [Fact]
        public void RegroupingAfterTimeAloneLiftsSanity()
        {
            session.Play("land", "go inside", "wait 70");
            float before = SanityMeter.Value;
            session.Play("move Ben near");
            Assert.Contains("regroup", session.Events("RELIEF").Single()[6]);
            // After 70 s alone inside, the regroup relief lifts sanity by more than 16.
            Assert.True(SanityMeter.Value > before + 16f);
        }

        [Fact]
        public void SteppingOutAfterTwoMinutesInsideIsABreatherBeforeSundownOnly()
        {
            session.Play("land", "go inside", "wait 125");
            float before = SanityMeter.Value;
            session.Play("go outside");
            // 125 s inside, then stepping out, gives +10. The same walk after 17:00 gives nothing.
            Assert.Equal(before + 10f, SanityMeter.Value, 0);
            session.Play("time 17:00", "go inside", "wait 125", "go outside");
            Assert.Single(session.Events("RELIEF"));
        }

        [Fact]
        public void NewlyFoundScrapPaysTwoThirtySecondsApart()
        {
            session.Play("land", "go inside", "wait 20");
            session.Beside("bell");
            float before = SanityMeter.Value;
            session.Play("grab bell");
            Assert.Equal(before + 2f, SanityMeter.Value, 0);
            session.Beside("cup");
            // The cup comes right after the bell, and grabbing it again after 30 s isn't a new
            // find, so the bell's relief stays the only one.
            session.Play("grab cup", "wait 30", "drop", "grab cup");
            Assert.Single(session.Events("RELIEF"));
            session.Beside("key");
            session.Play("grab key");
            Assert.Single(session.Events("RELIEF"));
        }

        [Fact]
        public void AMinuteAndAQuarterInBreakingBouncesTo58WithDrainsHalvedAndRollsPaused()
        {
            SanityDirector.Paused = true;
            session.Play("land", "go inside", "wait 1");
            SetSanity(10f);
            // Breaking for 74.9 s is not enough, while 75.1 s bounces the value to 58. Until then,
            // paused rolls keep symptoms from moving the meter.
            session.Play("wait 74.9");
            Assert.Empty(session.Events("BOUNCE"));
            session.Play("wait 0.2");
            Assert.Single(session.Events("BOUNCE"));
            Assert.InRange(SanityMeter.Value, 57.9f, 58f);
            Assert.Equal(0.5f, SanityReliefs.DrainMultiplier);
            Assert.True(SanityDirector.Relaxing);
        }

        [Fact]
        public void CompanyStartsWithin10MetresEndsPast14AndNeedsTheSameFloor()
        {
            session.Play("land", "go inside");
            PlayerControllerB ben = session.World.Players[1];
            bool CompanyWithBenAt(float x, float y)
            {
                ben.isInsideFactory = true;
                ben.transform.position = session.World.Local.transform.position + new Vector3(x, y, 0f);
                session.Play("wait 0.02");
                return SanityMeter.NearTeammate;
            }
            // Company starts only within 10 m and, once started, lasts until past 14 m: 12 m is
            // too far to start, while 13.5 m still keeps it.
            Assert.False(CompanyWithBenAt(12f, 0f));
            Assert.True(CompanyWithBenAt(9.5f, 0f));
            Assert.True(CompanyWithBenAt(13.5f, 0f));
            Assert.False(CompanyWithBenAt(14.5f, 0f));
            // A height gap of 4.5 m breaks company even at 5.4 m apart. A gap of 3.5 m keeps it.
            Assert.False(CompanyWithBenAt(3f, 4.5f));
            Assert.True(CompanyWithBenAt(3f, 3.5f));
        }

        [Fact]
        public void ScrapLetGoInTheShipPaysByItsValueAgainstTheMoonsShare()
        {
            session.Play("land", "go inside", "wait 1", "sync");
            SetSanity(50f);
            session.Beside("phone");
            session.Play("grab phone", "go ship", "drop", "wait 0.5");
            string[] paid = session.Events("LOOT_RECOVERY").Single();
            // The scene's scrap is worth 316 among three players; 50 x 36 / 105.3 = 17.1, capped at 15.
            Assert.Equal(15f, float.Parse(paid[5]), 1);
            Assert.Contains("fair share 105", paid[6]);
        }

        [Fact]
        public void ADeliveryBeforeTheCountIsPaidOnceTheSceneIsCounted()
        {
            session.Play("land", "go inside");
            SetSanity(50f);
            session.Beside("bell");
            session.Play("grab bell", "go ship", "drop", "wait 1");
            // Without a sync the scene's scrap isn't counted yet, so the delivery waits in a
            // queue. Within 20 s it is counted from the fallback source and paid.
            Assert.Single(session.Events("LOOT_QUEUED"));
            Assert.Empty(session.Events("LOOT_RECOVERY"));
            session.Play("wait 20");
            Assert.Contains("source fallback", session.Events("LEVEL_SCRAP").Single()[6]);
            Assert.Contains("let go before the count", session.Events("LOOT_RECOVERY").Single()[6]);
        }

        [Fact]
        public void AHaulerTakesWhatTheFinderLeavesAndPastThirtyADayPaysHalf()
        {
            session.Play("land", "wait 1", "sync", "go inside");
            SetSanity(20f);
            session.Play("move Ben inside", "grab bell Ben", "wait 0.5", "drop Ben");
            session.Beside("bell");
            session.Play("grab bell", "go ship", "drop", "wait 0.5");
            // A hauler gets 35% of what the finder would: 15 x 0.35 = 5.25.
            Assert.Contains("share 35% (hauler)", session.Events("LOOT_RECOVERY").Single()[6]);
            foreach (string item in new[] { "cup", "lamp", "robot" })
            {
                session.Play("go inside");
                session.Beside(item);
                session.Play("grab " + item, "go ship", "drop", "wait 0.5");
            }
            float[] paid = session.Events("LOOT_RECOVERY").Select(row => float.Parse(row[5])).ToArray();
            // The day's full pay stops at 30. After 5.25 + 15 = 20.25, the lamp pays 9.75 + 5.25 /
            // 2 = 12.38, and the robot pays 15 / 2 = 7.5.
            Assert.Equal(new[] { 5.25f, 15f, 12.38f, 7.5f }, paid.Select(p => (float)System.Math.Round(p, 2)));
        }

        [Fact]
        public void EclipsedDrainsHarderOutsideAndBringsTheNightOnEarly()
        {
            SanityMeter.Frozen = true;
            session.Play("land", "go outside", "wait 1");
            float clear = SanityMeter.PartOutside;
            Assert.Equal(0f, SanityMeter.PartNight);
            session.Play("orbit", "land Eclipsed", "go outside", "wait 1");
            // Eclipsed drains 1.4 times harder outside, and its night head start of 0.3 brings the
            // night part in by day.
            Assert.Equal(clear * 1.4f, SanityMeter.PartOutside, 3);
            Assert.Equal(0.3f, Weather.NightHeadStart);
            Assert.True(SanityMeter.PartNight > 0f);
        }

        [Fact]
        public void WeatherOverridesApplyAtOnceAndABadEntryIsSkippedWithAWarning()
        {
            session.Play("land Foggy", "go outside", "wait 1");
            Assert.Equal(1.3f, Weather.Outside);
            // The format is name=outside/inside/night, spaces allowed. A short or non-numeric
            // entry is skipped with one warning each, and the trailing ";" draws none.
            string log = session.Play("config Weather.Overrides Foggy = 1.5/1/0; Eclipsed=1.2/1; Stormy=1/1/x;", "wait 0.02");
            Assert.Equal(1.5f, Weather.Outside);
            Assert.Contains("ignoring override \"Eclipsed=1.2/1\"", log);
            Assert.Contains("ignoring override \"Stormy=1/1/x\"", log);
            Assert.Equal(2, log.Split("[Warning").Length - 1);
            // The third field sets the night head start.
            session.Play("config Weather.Overrides Foggy=1/1/2", "wait 0.02");
            Assert.Equal(1f, Weather.NightHeadStart);
        }

        [Fact]
        public void AHalfSpeedDayIsMeasuredAsTwiceAsLong()
        {
            // A day at half speed logs its length after about 60 s, measured as 2.
            session.Play("land None 0.5", "wait 59");
            Assert.Empty(session.Events("DAY_LENGTH"));
            session.Play("wait 2");
            Assert.Equal(2f, float.Parse(session.Events("DAY_LENGTH").Single()[5]), 1);
        }
    }
}
