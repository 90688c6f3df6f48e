/*
 * Drives a scripted game session through text commands and checks the symptom director and the
 * symptoms that play sounds or act on the body, by the rows they log and the text they print. Each
 * test builds its state with Session.Play command lists and forces a symptom with Session.Fire at
 * a given sanity. It then reads rows back with Session.Events, where index 5 holds an event's
 * value and index 6 its free-text detail. Static switches such as SanityMeter.Frozen,
 * SanityDirector.Paused and SanityDirector.ChainsAlways are set between steps to hold conditions
 * steady.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Example;
using static Sanity.Tests.Session;

namespace Sanity.Tests
{
    // The symptom director, and the symptoms that play sounds or act on the body.
    public class SoundAndBodyTests
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for every test, so each test starts with
        /// its own Session.
        /// </summary>
        private readonly Session session = new Session();

        /// <summary>
        /// Counts the regex matches of pattern in printed output. The tests use it to tally played
        /// sounds by their source tag, for example "from Sanity.PhantomSteps".
        /// </summary>
        private static int Count(string printed, string pattern) => Regex.Matches(printed, pattern).Count;

        [Fact]
        public void BelowCalmNaturalRollsWeighWhatCanPlayAndATickedOffSymptomIsNeverPicked()
        {
            // Straight after going inside, the director's chance per second is expected to be
            // exactly 0, so no natural roll can happen yet.
            session.Play("land", "go inside", "wait 1");
            Assert.Equal(0f, SanityDirector.ChancePerSecond);
            SetSanity(60f);
            // Freezing the meter keeps sanity at 60 through the 120 s wait, so every roll sees the
            // same band.
            SanityMeter.Frozen = true;
            session.Play("config Symptoms.Flicker false", "wait 120");
            // The toggle row records the new state in its value column, and "0" means switched
            // off.
            Assert.Equal("0", session.Events("SYMPTOM_TOGGLED").Single()[5]);
            string[][] rolls = session.Events("ROLL");
            Assert.NotEmpty(rolls);
            // Each roll detail lists every symptom with either a weight (w followed by a number)
            // or a bracketed reason it was left out. A disabled symptom shows [off], and one above
            // its band shows the tier it needs.
            Assert.All(rolls, roll => Assert.Contains("Flicker=[off]", roll[6]));
            Assert.All(rolls, roll => Assert.Contains("PhantomHit=[tier: needs Disturbed]", roll[6]));
            Assert.Contains(rolls, roll => Regex.IsMatch(roll[6], @"PhantomSound=w[\d.]+"));
            // Being left out of the rolls means Flicker is never armed during the whole wait.
            Assert.DoesNotContain(session.Events("SYMPTOM_ARMED"), row => row[6].StartsWith("Flicker"));
        }

        [Fact]
        public void TheChanceGrowsWithQuietTimeAndDipsAfterASymptom()
        {
            session.Play("land", "go inside", "wait 1");
            SetSanity(40f);
            // With the meter frozen at 40 and the director paused, the ratios below measure only
            // how the base chance moves with time and with one fired symptom.
            SanityMeter.Frozen = SanityDirector.Paused = true;
            session.Play("wait 1");
            // Dividing out Waves.Multiplier removes the wave factor, so readings taken at
            // different times compare only the base term.
            float fresh = SanityDirector.ChancePerSecond / Waves.Multiplier;
            session.Play("wait 120");
            // About 120 s of quiet should double the base chance. A fresh 0.010 must read between
            // 0.019 and 0.021.
            Assert.InRange(SanityDirector.ChancePerSecond / Waves.Multiplier / fresh, 1.9f, 2.1f);
            float before = SanityDirector.ChancePerSecond / Waves.Multiplier;
            session.Fire("PhantomFear", 40f);
            session.Play("wait 0.02");
            // 0.02 s after the fired symptom, the base chance must fall to 4–6% of its value just
            // before. For example, 0.020 must drop to between 0.0008 and 0.0012.
            Assert.InRange(SanityDirector.ChancePerSecond / Waves.Multiplier / before, 0.04f, 0.06f);
        }

        [Fact]
        public void APickIsTurnedDownUntilTheSymptomHasRecovered()
        {
            session.Play("config Debug.EnableDebugKeys true", "land", "go inside", "wait 1");
            // Every symptom except Flicker is switched off, so the F8 picks can only land on
            // Flicker.
            foreach (Symptoms.Symptom symptom in SanityDirector.Symptoms.Where(s => s.ConfigKey != "Flicker"))
                session.Play($"config Symptoms.{symptom.ConfigKey} false");
            SetSanity(60f);
            // Two F8 presses 0.1 s apart. The first plays Flicker. The second comes before any
            // recovery and is logged as turned down at 0%, leaving a single SYMPTOM row.
            session.Play("key F8", "wait 0.1", "key F8");
            Assert.Single(session.Events("SYMPTOM"));
            Assert.Contains("Flicker turned down (recovery 0%) (F8)", session.Events("SYMPTOM_REJECTED").Single()[6]);
        }

        [Fact]
        public void APlayedSymptomCanChainItsFollowUp()
        {
            // Set before the session starts, so the follow-up of PhantomSteps is expected in this
            // single run.
            SanityDirector.ChainsAlways = true;
            session.Play("land", "go inside", "wait 1");
            session.Fire("PhantomSteps", 10f);
            session.Play("wait 4");
            // The CHAIN row links the first symptom reaching the player to the follow-up it
            // started, and exactly one phantom hit results.
            Assert.Contains(session.Events("CHAIN"), row => row[6] == "PhantomSteps reached you -> PhantomHit played");
            Assert.Single(session.Events("PHANTOM_HIT"));
        }

        [Fact]
        public void ALightInViewOrOverheadFlickersButNotBehindAWallOrWithoutPower()
        {
            session.Play("land", "go inside", "wait 6", "breaker off");
            // With the breaker off, Fire returns a refusal naming the missing power instead of
            // arming.
            Assert.Contains("no power", session.Fire("Flicker", 60f));
            session.Play("breaker on");
            // Half the room length in from the facility origin places the player mid-room. After
            // turning 180 the light is not in view, so the flicker qualifies by the player
            // standing in its room.
            session.World.Local.transform.position = World.FacilityOrigin + new UnityEngine.Vector3(0f, 0f, World.RoomLength / 2f);
            session.Play("turn 180");
            Assert.StartsWith("Armed Flicker", session.Fire("Flicker", 60f));
            session.Play("wait 1");
            Assert.Equal(1, session.World.Rounds.flickerCount);
            Assert.Contains("standing in", session.Events("FLICKER").Single()[6]);

            // One metre short of the room's end and looking at light2, the armed flicker waits
            // while door1 is closed: the count stays 1. Opening the door lets it fire as "looking
            // at".
            session.World.Local.transform.position = World.FacilityOrigin + new UnityEngine.Vector3(0f, 0f, World.RoomLength - 1f);
            session.Play("look light2");
            session.Fire("Flicker", 40f);
            session.Play("wait 1");
            Assert.Equal(1, session.World.Rounds.flickerCount);
            session.Play("open door1", "wait 0.1");
            Assert.Equal(2, session.World.Rounds.flickerCount);
            Assert.Contains("looking at", session.Events("FLICKER").Last()[6]);
            // At 40 the flicker text says it reaches flashlights too, but it is not the violent
            // form.
            Assert.Contains("flashlights too", session.World.Rounds.lastFlicker);
            Assert.DoesNotContain("violently", session.World.Rounds.lastFlicker);
        }

        [Fact]
        public void PhantomFearAndDreadJumpQuietFearForNothingAndDreadPausesTheRolls()
        {
            SanityDirector.Paused = true;
            session.Play("land", "wait 1", "scare 0.2");
            // A real scare leaves fear at 0.2, above the 0.1 ceiling PhantomFear requires, so the
            // fire is refused with that reason.
            Assert.Contains("needs below 0.1", session.Fire("PhantomFear", 40f));
            // After 200 s, fear has dropped far enough for the next fire to succeed.
            session.Play("wait 200");
            Assert.StartsWith("Fired", session.Fire("PhantomFear", 40f));
            // The phantom jump takes fear to 0.6, and the meter reads the 40 the symptom was fired
            // at.
            Assert.Equal(0.6f, session.World.Round.fearLevel, 2);
            Assert.Equal(40f, SanityMeter.Value, 1);
            // Phantom jumps are logged under their own event name, and no plain FEAR_JUMP row
            // appears.
            Assert.Single(session.Events("FEAR_JUMP_PHANTOM"));
            Assert.Empty(session.Events("FEAR_JUMP"));
            session.Play("wait 20");
            session.Fire("PhantomDread", 20f);
            // Dread lifts fear to 0.9 and puts the director into its relaxing state, logged with
            // "peak: dread".
            Assert.Equal(0.9f, session.World.Round.fearLevel, 2);
            Assert.True(SanityDirector.Relaxing);
            Assert.Contains(session.Events("RELAX"), row => row[6] == "peak: dread");
        }

        [Fact]
        public void APhantomSoundComesFromBehindAFittingMonsterCloserAndApproachingWhenBreaking()
        {
            session.Play("land", "go inside", "wait 1");
            // Fire's return value and the wait's printed output are joined, so the played sound
            // line can be found in one string.
            string uneasy = session.Fire("PhantomSound", 60f) + session.Play("wait 20");
            Assert.Matches("(Hoarding bug|Bunker spider)", session.Events("PHANTOM_SOUND").Single()[6]);
            // The value column holds the sound's distance. At 60 it lands between 9 and 17; at 10
            // the range moves to 3–11 and the detail says approaching.
            float far = float.Parse(session.Events("PHANTOM_SOUND").Single()[5]);
            Assert.InRange(far, 9f, 17f);
            Assert.Contains("from Sanity.PhantomSound", uneasy);
            session.Fire("PhantomSound", 10f);
            session.Play("wait 20");
            string breaking = session.Events("PHANTOM_SOUND").Last()[6];
            Assert.InRange(float.Parse(session.Events("PHANTOM_SOUND").Last()[5]), 3f, 11f);
            Assert.Contains("approaching", breaking);
        }

        [Fact]
        public void ARealFrightNearAMonsterBringsItsSoundBackLater()
        {
            // A 0.6 scare with a spider spawned nearby records one ECHO row naming the Bunker
            // spider.
            session.Play("land", "go inside", "spawn spider near", "wait 1", "scare 0.6");
            Assert.Contains("Bunker spider", session.Events("ECHO").Single()[6]);
            // After 61 s and a turn, the next phantom sound replays the echoed monster's footsteps
            // and marks itself as an echo at the end of its detail.
            session.Play("wait 61", "turn 90");
            session.Fire("PhantomSound", 60f);
            Assert.Contains("Bunker spider footsteps x", session.Events("PHANTOM_SOUND").Single()[6]);
            Assert.EndsWith("(echo of a real scare)", session.Events("PHANTOM_SOUND").Single()[6]);
        }

        [Fact]
        public void PhantomHitsTakeShownHealthOnlyAndCreepBack()
        {
            session.Play("land", "go inside", "wait 1");
            string printed = session.Fire("PhantomHit", 40f) + session.Play("wait 4");
            HUDManager hud = session.World.Hud;
            // A hit at 40 lowers the HUD's shown health to somewhere from 50 to 92. The visor
            // value matches it while the real health stays 100.
            Assert.InRange(hud.healthShown, 50, 92);
            Assert.Equal(hud.healthShown, (int)hud.visorHealth);
            Assert.Equal(100, session.World.Local.health);
            Assert.Contains("damage hit from HUD", printed);
            Assert.NotEmpty(hud.shakes);
            Assert.Equal("Damage", session.World.Local.playerBodyAnimator.lastTrigger);
            // The hit is logged as a phantom fear jump with value 0.45.
            Assert.Equal("0.45", session.Events("FEAR_JUMP_PHANTOM").Single()[5]);
            // Shown health creeps back: it is still below 100 after 12 s in total, fully restored
            // within 32 s, with one healed row.
            session.Play("wait 8");
            Assert.True(hud.healthShown < 100);
            session.Play("wait 20");
            Assert.Equal(100, hud.healthShown);
            Assert.Single(session.Events("PHANTOM_HIT_HEALED"));
        }

        [Fact]
        public void TheFlinchHoldsTheAnimationSyncAndRealDamageStopsTheHits()
        {
            session.Play("land", "go inside", "wait 1");
            session.Fire("PhantomHit", 10f);
            session.Play("wait 0.6");
            // The sync count is sampled mid-flinch, and it must not move over the next 0.5 s while
            // the flinch holds.
            int synced = session.World.Local.animationSyncsSent;
            session.Play("wait 0.5");
            Assert.Equal(synced, session.World.Local.animationSyncsSent);
            // One point of real damage ends the phantom hits, and the end row gives that reason.
            session.Play("hurt 1", "wait 3");
            Assert.Contains("stopped by real damage", session.Events("PHANTOM_HIT_END").Single()[6]);
        }

        [Fact]
        public void PhantomStepsWalkPastThenFollowYourTrailStepForStep()
        {
            session.Play("land", "go inside", "wait 1");
            // At 60 the steps walk past: 3–6 footstep sounds over 5 s.
            string pass = session.Fire("PhantomSteps", 60f) + session.Play("wait 5");
            Assert.StartsWith("pass", session.Events("PHANTOM_STEPS").Single()[6]);
            Assert.InRange(Count(pass, "from Sanity.PhantomSteps"), 3, 6);
            // Walking 12 first lays down a trail. At 40 the steps follow it, so while the player
            // walks 8 their footstep count tracks the player's own ("from Ava"), at most two
            // behind.
            session.Play("wait 120", "walk 12");
            session.Fire("PhantomSteps", 40f);
            string follow = session.Play("walk 8", "wait 9");
            Assert.StartsWith("follow", session.Events("PHANTOM_STEPS").Last()[6]);
            int theirs = Count(follow, "from Sanity.PhantomSteps"), yours = Count(follow, "from Ava");
            Assert.InRange(theirs, yours - 2, yours);
        }

        [Fact]
        public void LookingTowardPhantomStepsEndsThem()
        {
            session.Play("land", "go inside", "wait 1");
            session.Fire("PhantomSteps", 60f);
            // The turns sweep the view toward where the steps come from, and the end row records
            // that the player looked toward them.
            session.Play("turn 180", "wait 0.5", "turn 90", "wait 0.5", "turn -45", "wait 4");
            Assert.Contains("looked toward them", session.Events("PHANTOM_STEPS_END").Single()[6]);
        }

        [Fact]
        public void YourWalkieClicksWithNothingBetweenAndAReplyIsLogged()
        {
            session.Play("land", "wait 1", "grab walkie", "use");
            // While a teammate who could have sent the click is in view, the fire is refused.
            Assert.Contains("sender in view", session.Fire("PhantomWalkie", 60f));
            session.Play("move Ben outside", "move Cleo outside", "go ship");
            // With both teammates outside and the player on the ship, the click plays on and off.
            // Talking afterwards logs one reply row.
            string printed = session.Fire("PhantomWalkie", 60f) + session.Play("wait 3", "talk");
            Assert.Contains("walkie click on", printed);
            Assert.Contains("walkie click off", printed);
            Assert.StartsWith("click implied sender Ben", session.Events("PHANTOM_WALKIE").Single()[6]);
            Assert.Single(session.Events("PHANTOM_WALKIE_REPLY"));
        }

        [Fact]
        public void LowerTheWalkieRelaysStepsOrAMonsterAndOnceADayDeathStatic()
        {
            session.Play("land", "wait 1", "grab walkie", "use", "move Ben far", "move Cleo far");
            // Three fires at 40, 8 s apart, relay only footsteps or faint sounds.
            for (int i = 0; i < 3; i++) { session.Fire("PhantomWalkie", 40f); session.Play("wait 8"); }
            Assert.All(session.Events("PHANTOM_WALKIE"), row => Assert.Matches("^(footsteps|faint)", row[6]));
            for (int i = 0; i < 12; i++) { session.Fire("PhantomWalkie", 10f); session.Play("wait 8"); }
            // Skip(3) drops the three rows from the fires at 40 and keeps the twelve at 10.
            // Exactly one of these is death static, and the rest start with close or footsteps.
            string[] breaking = session.Events("PHANTOM_WALKIE").Skip(3).Select(row => row[6]).ToArray();
            Assert.Single(breaking, what => what.StartsWith("death static"));
            Assert.All(breaking, what => Assert.Matches("^(death static|close|footsteps)", what));
        }
    }
}
