using System.Linq;
using System.Reflection;
using Example;
using Sanity.Symptoms;
using UnityEngine;
using Xunit;
using static Sanity.Tests.Session;

namespace Sanity.Tests
{
    // The locked door, the vanishing item, lost time and the presence.
    public class SightTests
    {
        private readonly Session session = new Session();

        /// <summary>
        /// Natural rolls are paused so that only the fired symptoms run.
        /// </summary>
        public SightTests() => SanityDirector.Paused = true;

        // Stands you in the facility's corridor, this far from its start.
        private void StandAt(float z) =>
            session.World.Local.transform.position = World.FacilityOrigin + new Vector3(0f, 0f, z);

        /// <summary>
        /// Gives the tip the player would see: the hover tip while the door is usable, otherwise
        /// the disabled tip.
        /// </summary>
        private string Prompt(string door) => session.World.Doors[door].doorTrigger.interactable
            ? session.World.Doors[door].doorTrigger.hoverTip : session.World.Doors[door].doorTrigger.disabledHoverTip;

        [Fact]
        public void ANearbyClosedDoorReadsLockedLookingAtItIsTheShowAndItEndsOnLookingAwayOrOpening()
        {
            session.Play("land", "go inside");
            // 9 m in, door1 is nearby and closed, so it reads Locked while door2 keeps its real
            // prompt.
            StandAt(9f);
            Assert.StartsWith("Armed Locked door", session.Fire("FakeLockedDoor", 40f));
            session.Play("wait 0.2");
            Assert.Equal("Locked", Prompt("door1"));
            Assert.Equal("Open door : [E]", Prompt("door2"));
            StandAt(14f);
            session.Play("look door1", "wait 0.1");
            Assert.Contains("looked at", session.Events("FAKE_DOOR").Single()[6]);
            Assert.Equal("Locked", session.World.Local.cursorTip.text);
            // Pressing use on the faked door counts but doesn't open it. Turning 120 degrees away
            // ends the show.
            session.Play("open door1", "turn 120", "wait 0.5");
            Assert.Matches("^looked away after .*; use pressed 1x$", session.Events("FAKE_DOOR_END").Single()[6]);
            // Once it's over, the door opens at once, and that first use is logged once.
            session.Play("turn -120", "open door1");
            Assert.True(session.World.Doors["door1"].isDoorOpened);
            Assert.Single(session.Events("FAKE_DOOR_AFTER"));
            // A door used within 30 s isn't faked, so 31 s passes before the next try. That show
            // ends when Ben opens the door.
            session.Play("open door1", "turn 180", "wait 31");
            session.Fire("FakeLockedDoor", 40f);
            StandAt(9f);
            session.Play("wait 0.2");
            StandAt(14f);
            session.Play("look door1", "wait 0.1", "open door1 Ben", "wait 0.1");
            Assert.StartsWith("door opened or really locked", session.Events("FAKE_DOOR_END").Last()[6]);
        }

        [Fact]
        public void AKeyOnTheShownDoorIsTakenWithItsDropSoundAndAPickedLockGivesTheDoorBack()
        {
            session.Play("land", "go inside");
            // The key lies at 9.5 m. Holding it, the faked door offers "Use key".
            StandAt(9.5f);
            session.Play("grab key");
            session.Fire("FakeLockedDoor", 40f);
            session.Play("wait 0.2");
            StandAt(14f);
            session.Play("look door1", "wait 0.1");
            Assert.Contains("shows \"Use key: [ LMB ]\"", session.Events("FAKE_DOOR").Single()[6]);
            // Using the key drops it with its sound and unlocks the door for real.
            string used = session.Play("use");
            Assert.Contains("key drop from HUD", used);
            Assert.Contains("key drop from Sanity.KeyDrop", used);
            Assert.Null(session.World.Local.currentlyHeldObjectServer);
            Assert.StartsWith("used a key (held)", session.Events("FAKE_DOOR_END").Single()[6]);
            Assert.False(session.World.Doors["door1"].isLocked);

            // A door seen as it is isn't faked for ten seconds.
            session.Play("turn 180");
            session.Fire("FakeLockedDoor", 40f);
            // After 11 s the door can be faked again, and picking its lock ends the show and
            // restores the prompt.
            session.Play("wait 11", "turn 180", "wait 0.1");
            Assert.Equal(2, session.Events("FAKE_DOOR").Length);
            string picked = session.Play("pick door1");
            Assert.Contains("door unlock from door1", picked);
            Assert.StartsWith("picked the lock", session.Events("FAKE_DOOR_END").Last()[6]);
            Assert.Equal("Open door : [E]", Prompt("door1"));
        }

        [Fact]
        public void BumpingIntoAPreLockedDoorShowsItAndADoubleDoorShowsAsOne()
        {
            session.Play("land", "go inside");
            // Eyes straight down at your feet, so the door is met, not seen.
            StandAt(10f);
            session.Play("look key");
            session.Fire("FakeLockedDoor", 40f);
            // Walking into the door while looking down triggers the show by bumping instead of
            // sight.
            session.Play("walk 10", "wait 0.1");
            Assert.Contains("bumped into", session.Events("FAKE_DOOR").Single()[6]);

            // The second open closes door1 again.
            session.Play("open door1", "wait 1", "open door1");
            session.Fire("FakeLockedDoor", 40f);
            StandAt(RoomLengthTwice - 2f);
            session.Play("wait 0.2", "look door2b", "wait 0.1");
            // Both leaves of a double door read Locked as one door.
            Assert.Contains("(double door)", session.Events("FAKE_DOOR").Last()[6]);
            Assert.Equal("Locked", Prompt("door2"));
            Assert.Equal("Locked", Prompt("door2b"));
        }

        private static float RoomLengthTwice => World.RoomLength * 2f;

        [Fact]
        public void ADoorIsNotFakedWhenSomethingMakesALockPlausible()
        {
            session.Play("land", "go inside");
            StandAt(14f);
            var player = session.World.Local;
            // An empty reason means the door may be faked. Anything else names what makes a lock
            // plausible.
            string Assess(string door) => FakeLockedDoorSymptom.Assess(player, session.World.Doors[door].doorTrigger);
            Assert.Equal("", Assess("door1"));
            Assert.Equal("", Assess("door2b"));
            session.World.Doors["door2"].hauntedDoor = true;
            Assert.Equal("haunted door", Assess("door2b"));
            // A teammate's use counts as much as your own.
            session.Play("open door1 Ben");
            // The first open leaves the door open, and the second closes it but counts as recent
            // use for 30 s.
            Assert.Equal("open or unlockable", Assess("door1"));
            session.Play("open door1 Ben");
            Assert.Equal("used recently", Assess("door1"));
            session.Play("wait 31");
            Assert.Equal("", Assess("door1"));
            session.Play("scare 0.5");
            Assert.Equal("fear", Assess("door1"));
            // 20 s clears the fear, so the reason shown is the monster.
            session.Play("wait 20", "spawn bug near");
            Assert.Equal("monster", Assess("door1"));
            session.Play("pick door3");
            Assert.Equal("really locked earlier", Assess("door3"));
            // A null trigger is reported, not thrown.
            Assert.Equal("not a door", FakeLockedDoorSymptom.Assess(player, null));
        }

        [Fact]
        public void AnItemInReachVanishesUntilYouLookAway()
        {
            session.Play("land", "go inside");
            session.Fire("VanishingItem", 40f);
            session.Play("look cup", "walk 4", "wait 0.2");
            GrabbableObject cup = session.World.Items["cup"];
            Assert.Contains("Golden cup value 64", session.Events("VANISH").Single()[6]);
            // Vanishing hides the renderer, disables the collider, mutes the audio and removes the
            // scan node. Looking away brings all of them back.
            Assert.False(cup.GetComponent<Renderer>().enabled);
            Assert.False(cup.GetComponent<Collider>().enabled);
            Assert.True(cup.GetComponent<AudioSource>().mute);
            Assert.Null(cup.GetComponentInChildren<ScanNodeProperties>());
            session.Play("turn 150", "wait 0.5");
            Assert.StartsWith("looked away", session.Events("VANISH_END").Single()[6]);
            Assert.True(cup.GetComponent<Renderer>().enabled);
            Assert.NotNull(cup.GetComponentInChildren<ScanNodeProperties>());
        }

        [Fact]
        public void AVanishedItemComesBackWhenYouWalkAwaySomeoneTakesItOrTimeRunsOut()
        {
            session.Play("land", "go inside");
            // Fired while facing away, so the vanish arms and plays only on turning back.
            void VanishBeside(string item)
            {
                session.Beside(item);
                session.Play("turn 180");
                session.Fire("VanishingItem", 40f);
                session.Play("wait 0.2", "turn 180", "wait 0.3");
                Assert.Contains(session.World.Items[item].itemProperties.itemName, session.Events("VANISH").Last()[6]);
            }
            VanishBeside("cup");
            session.Play("walk -4");
            Assert.StartsWith("walked away", session.Events("VANISH_END").Single()[6]);
            VanishBeside("bell");
            session.Play("grab bell Ben");
            Assert.StartsWith("picked up by someone", session.Events("VANISH_END").Last()[6]);
            VanishBeside("robot");
            // A vanish left alone times out within 181 s.
            session.Play("wait 181");
            Assert.StartsWith("timed out", session.Events("VANISH_END").Last()[6]);
        }

        // Lands again until the day's roll allows lost time.
        private void LandOnALostTimeDay()
        {
            // Lands up to 20 times, each at 13:30 inside, and fails if no day's roll allows lost
            // time.
            for (int day = 0; day < 20; day++)
            {
                session.Play("land", "time 13:30", "go inside");
                if (session.Fire("LostTime", 60f).StartsWith("Armed")) return;
                session.Play("orbit");
            }
            Assert.Fail("no day allowed lost time");
        }

        [Fact]
        public void SteppingOutAfterTwoMinutesTheClockJumpsToEveningThenSlidesBack()
        {
            LandOnALostTimeDay();
            SanityMeter.Frozen = true;
            // 121 s inside, then stepping out, makes the clock jump.
            session.Play("wait 121", "go outside", "wait 0.1");
            HUDManager hud = session.World.Hud;
            float real = session.World.Clock.normalizedTimeOfDay;
            // Zero-padded HH:MM text sorts like time, so an ordinal comparison against 18:00
            // works.
            Assert.InRange(string.CompareOrdinal(hud.clockText, "18:00"), 0, int.MaxValue);
            // By the day formula, 0.5 to 0.6 of the day is 14:00 to 15:36, well before the 18:00
            // shown.
            Assert.InRange(real, 0.5f, 0.6f);
            Assert.True(session.World.Clock.sunAnimator.GetFloat("timeOfDay") > 0.74f);
            Assert.True(hud.clockIcon >= DayMode.Sundown);
            // After 6.5 s the shown time still holds. Within 9 s it ends, and the clock matches
            // the real time again.
            session.Play("wait 6.5");
            Assert.InRange(string.CompareOrdinal(hud.clockText, "18:00"), 0, int.MaxValue);
            session.Play("wait 2.5");
            Assert.StartsWith("finished after", session.Events("LOST_TIME_END").Single()[6]);
            Assert.Equal(hud.clockText, Clock(session.World.Clock.normalizedTimeOfDay));
        }

        private static string Clock(float day)
        {
            // The day runs from 06:00 to 22:00 over 0 to 1, e.g. 0.75 gives (6 + 12) x 60 = 1080
            // minutes, or 18:00.
            int minutes = Mathf.FloorToInt((6f + day * 16f) * 60f);
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }

        [Fact]
        public void GoingBackInsideEndsLostTimeAtOnce()
        {
            LandOnALostTimeDay();
            SanityMeter.Frozen = true;
            session.Play("wait 121", "go outside", "wait 1", "go inside");
            Assert.StartsWith("went back inside", session.Events("LOST_TIME_END").Single()[6]);
            Assert.Equal(0f, LostTimeSymptom.ShownOffset);
        }

        /// <summary>
        /// Reads the private static field by name through reflection, so renaming that field breaks
        /// these tests.
        /// </summary>
        private static Vector3 PresenceAt =>
            (Vector3)typeof(PresenceSymptom).GetField("position", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private void FaceThePresence()
        {
            Vector3 toward = PresenceAt - session.World.Local.transform.position;
            // The yaw from Atan2(x, z) turns forward (+z) toward the presence. The camera is set
            // to the same rotation.
            session.World.Local.transform.rotation = Quaternion.Euler(0f, (float)(System.Math.Atan2(toward.x, toward.z) * 180 / System.Math.PI), 0f);
            session.World.Local.gameplayCamera.transform.rotation = session.World.Local.transform.rotation;
        }

        [Fact]
        public void APresenceFollowsUnheardSeenAsARedBallWhenAsked()
        {
            session.Play("config Debug.ShowPresence true", "config Debug.ShowSanityReadout true", "land", "go inside");
            Assert.StartsWith("Fired Presence", session.Fire("Presence", 40f));
            string followed = session.Play("walk 10", "wait 3", "show");
            // On failure, the message lists every presence note.
            Assert.True(followed.Contains("a red ball (the Presence)"), followed + string.Join("|", session.Events("PRESENCE_EVENT").Concat(session.Events("PRESENCE_END")).Select(r => r[6])));
            Assert.Contains("from Sanity.Presence", followed);
            Assert.StartsWith("Presence: Follow", SanityReadoutLine(followed));
        }

        [Fact]
        public void WhenUneasyThePresenceStalksFromOutOfSightAndKeepsItsDistanceWhileYouStandStill()
        {
            SanityMeter.Frozen = true;
            // At 60, outside and 30 m in, the presence stalks.
            session.Play("land", "go outside", "walk 30");
            Assert.StartsWith("Fired Presence", session.Fire("Presence", 60f));
            Assert.Contains(" Stalk for ", session.Events("PRESENCE").Single()[6]);
            float nearest = float.MaxValue;
            // Samples every 0.5 s for up to 40 s while it lasts. Standing still, it never comes
            // within 5 m.
            for (int i = 0; i < 80 && PresenceSymptom.Active; i++)
            {
                session.Play("wait 0.5");
                nearest = Mathf.Min(nearest, Vector3.Distance(PresenceAt, session.World.Local.transform.position));
            }
            Assert.DoesNotContain("you turned toward it", session.Events("PRESENCE_EVENT").Select(row => row[6]));
            Assert.True(nearest >= 5f, $"came within {nearest:F1} m");
        }

        /// <summary>
        /// Gives an empty string when no line starts with "Presence:".
        /// </summary>
        private static string SanityReadoutLine(string printed) =>
            printed.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Presence:")) ?? "";

        [Fact]
        public void TurningTowardThePresenceSilencesItThenItSpeaksAndMoves()
        {
            session.Play("land", "go inside");
            session.Play("walk 12");
            session.Fire("Presence", 40f);
            session.Play("wait 4");
            FaceThePresence();
            session.Play("wait 8");
            string[] notes = session.Events("PRESENCE_EVENT").Select(row => row[6]).ToArray();
            Assert.Contains("you turned toward it", notes);
            Assert.Contains(notes, note => note.StartsWith("its voice") || note == "your walkie clicked" || note == "silence");
            Assert.Contains(notes, note => note.StartsWith("relocated (after the voice)") || note == "Withdraw (after you turned)");
        }

        [Fact]
        public void SeenUpCloseThePresenceMovesAndCompanyMakesItWithdraw()
        {
            session.Play("land", "go inside");
            session.Fire("Presence", 60f);
            // Somewhere 5 m off it with nothing between, facing it.
            Vector3 at = PresenceAt;
            int mask = session.World.Round.collidersAndRoomMask;
            // Tries eight spots 5 m around it at 45 degree steps and takes the first with a clear
            // line from eye height to it. First throws if none is clear.
            session.World.Local.transform.position = Enumerable.Range(0, 8)
                .Select(i => at + Quaternion.AngleAxis(45f * i, Vector3.up) * Vector3.forward * 5f)
                .First(spot => !Physics.Linecast(spot + Vector3.up * 1.6f, at + Vector3.up * 1.2f, mask, QueryTriggerInteraction.Ignore));
            FaceThePresence();
            session.Play("wait 1.5");
            Assert.Contains("relocated (seen)", session.Events("PRESENCE_EVENT").Select(row => row[6]));
            session.Play("move Ben near");
            Assert.Contains("Withdraw (company came)", session.Events("PRESENCE_EVENT").Select(row => row[6]));
        }

        [Fact]
        public void WhenBreakingThePresenceClosesInToASetPiece()
        {
            SanityMeter.Frozen = true;
            session.Play("land", "go inside");
            // At 10, in Breaking, the presence closes in and ends on a set piece, after which the
            // director relaxes.
            session.Fire("Presence", 10f);
            session.Play("wait 15");
            string[] notes = session.Events("PRESENCE_EVENT").Select(row => row[6]).ToArray();
            Assert.Contains("CloseIn (closing in)", notes);
            Assert.Contains(notes, note => note.StartsWith("set piece: "));
            Assert.StartsWith("set piece", session.Events("PRESENCE_END").Single()[6]);
            Assert.True(SanityDirector.Relaxing);
        }
    }
}
