using System.Linq;
using System.Text.RegularExpressions;
using Sanity.Symptoms;
using UnityEngine;
using Xunit;

namespace Sanity.Tests
{
    // The debug keys, the debug window, the readout and the phantom loudness, read on the screen.
    public class DebugTests
    {
        private readonly Session session = new Session();

        [Fact]
        public void F8ForcesARollOnOrOffTheMoonAndSaysWhenNothingCanPlay()
        {
            // Debug keys start off, so F8 rolls nothing until the setting is turned on.
            session.Play("key F8");
            Assert.Empty(session.Events("ROLL"));
            // In orbit nothing is eligible, so the forced roll says so and logs a single
            // ROLL_NOTHING_ELIGIBLE.
            string orbit = session.Play("config Debug.EnableDebugKeys true", "key F8");
            Assert.Contains("[Info   :Sanity] Debug: no symptom could play here right now.", orbit);
            Assert.Single(session.Events("ROLL_NOTHING_ELIGIBLE"));
            session.Play("land", "go inside", "wait 1");
            // At 60, below the Calm edge of 75, something can play. A forced roll may arm a
            // symptom instead of firing it, so both event kinds are searched for the F8 mark.
            Session.SetSanity(60f);
            session.Play("key F8");
            Assert.Contains(session.Events("SYMPTOM").Concat(session.Events("SYMPTOM_ARMED")), row => row[6].Contains("(F8)"));
        }

        [Fact]
        public void F7OpensTheWindowFreeingTheCursorAndClosingGivesCursorAndLookBack()
        {
            var player = session.World.Local;
            // Without debug keys, F7 opens nothing.
            Assert.DoesNotContain("Sanity debug", session.Play("key F7", "show"));
            string open = session.Play("config Debug.EnableDebugKeys true", "key F7", "show");
            Assert.Contains("== Sanity debug  (F7 closes) ==", open);
            // An open window frees the cursor and takes look input. Closing it locks and hides the
            // cursor again.
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(player.disableLookInput);
            Assert.DoesNotContain("Sanity debug", session.Play("key F7", "show"));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            Assert.False(player.disableLookInput);
            // While the quick menu is open, opening and closing the window leaves the cursor free
            // for the menu and does not disable look.
            player.quickMenuManager.isMenuOpen = true;
            session.Play("key F7", "key F7");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.False(player.disableLookInput);
            player.quickMenuManager.isMenuOpen = false;
            // Turning debug keys off while the window is open closes it and gives look back.
            session.Play("key F7", "config Debug.EnableDebugKeys false");
            Assert.DoesNotContain("Sanity debug", session.Play("show"));
            Assert.False(player.disableLookInput);
        }

        [Fact]
        public void TheNowTabShowsTheDirectorWhatIsArmedTheMeterAndTheWorld()
        {
            session.Play("config Debug.EnableDebugKeys true", "land Rainy", "go inside", "wait 6", "key F7");
            session.Fire("FakeLockedDoor", 40f);
            string now = session.Play("wait 0.5", "show");
            Assert.Matches(@"chance [\d.]+/s, wave (high|low) x[\d.]+, mood \w+", now);
            Assert.Contains("Locked door: armed", now);
            // Standing inside in daytime with no fright, only the inside part drains.
            Assert.Matches(@"inside [\d.]+ outside 0\.00 night 0\.00 fear 0\.00 ship \+0\.00 /s", now);
            Assert.Contains("Rainy (out x1.15 in x1)", now);
            Assert.Contains("telemetry: 20", now);
        }

        [Fact]
        public void TheSymptomsTabFiresAtAChosenStrengthSaysWhyNotAndItsTickSwitchesTheSetting()
        {
            session.Play("config Debug.EnableDebugKeys true", "land", "go inside", "wait 1", "key F7", "click Symptoms");
            // Calm is above Disturbed, so the button refuses and names both tiers.
            Assert.Contains("Phantom hit needs Disturbed or lower; you're Calm.", session.Play("click Phantom hit", "show"));
            // 40 lies between the Disturbed edges of 52 and 25.
            Session.SetSanity(40f);
            string fired = session.Play("click Breaking", "click Phantom hit", "show");
            Assert.Contains("Fired Phantom hit at Breaking strength.", fired);
            Assert.Contains("PHANTOM_HIT", session.Events("PHANTOM_HIT").Single()[4]);
            // The tick writes the symptom's Enabled setting, and its button then explains why it
            // won't fire.
            session.Play("click [x] Phantom steps");
            Assert.False(SanityDirector.Find("PhantomSteps").Enabled);
            Assert.Contains("Phantom steps is off (tick it, or turn on Ignore conditions).", session.Play("click Phantom steps", "show"));
        }

        [Fact]
        public void TheLogTabListsRecentEventsThroughItsFilters()
        {
            session.Play("config Debug.EnableDebugKeys true", "land", "go inside", "wait 1", "key F7", "click Log", "hurt 10");
            session.Fire("PhantomFear", 40f);
            string all = session.Play("wait 0.5", "show");
            // "." marks meter rows and ">" marks symptom rows. The Meter filter keeps only the
            // former.
            Assert.Matches(@"\d+s \.\s+damage: health 100->90", all);
            Assert.Matches(@"\d+s >\s+Phantom fear \(debug menu\)", all);
            string meter = session.Play("click Meter", "show");
            Assert.Contains("damage: health 100->90", meter);
            Assert.DoesNotContain("Phantom fear (debug menu)", meter);
        }

        [Fact]
        public void TheToolsSetSanityOnAMoonAndSwitchTheTestsAndDisplays()
        {
            session.Play("config Debug.EnableDebugKeys true", "key F7", "click Tools");
            // In orbit sanity is pinned at 100, so the tool refuses.
            Assert.Contains("Only works on a moon (sanity is fixed at 100 in orbit).", session.Play("click 40", "show"));
            session.Play("land", "wait 1");
            Assert.Contains("Sanity set to 15 (Breaking).", session.Play("click 15", "show"));
            string header = session.Play("click Freeze sanity", "click Pause natural symptoms", "click Ignore gaps: natural rolls (recovery check, fear gap)",
                "click Ignore gaps: F8 and buttons", "click Ignore conditions: F8 and buttons skip every check (may look wrong)",
                "click Chains always follow (every link rolls in)", "wait 0.02", "show");
            Assert.Matches(@"Sanity 15\.0 Breaking   [+-]0\.\d\d/s   fear 0\.00 FROZEN PAUSED NO-CHECKS CHAINS-ALWAYS", header);
            Assert.True(SanityMeter.Frozen && SanityDirector.Paused && SanityDirector.IgnoreGapsNatural && SanityDirector.IgnoreGapsForced);
            // Each of the six toggles is logged once as a DEBUG row with value 1.
            Assert.Equal(6, session.Events("DEBUG").Count(row => row[5] == "1"));
            // Frozen holds the value at 15, and paused means no natural roll happens in 5 s.
            session.Play("wait 5");
            Assert.Equal(15f, SanityMeter.Value, 2);
            Assert.Empty(session.Events("ROLL"));
            string displays = session.Play("click On-screen readout", "click Show the Presence (a red ball)", "show");
            Assert.Contains("Sanity: 15.0 (Breaking)", displays);
            Assert.True(Plugin.ShowPresence.Value);
        }

        [Fact]
        public void TheLoudnessSliderWritesTheSettingInStepsOfATenth()
        {
            // The slider snaps to tenths: 2.37 gives 2.4, and 2.41 also gives 2.4, so the setting
            // stays.
            session.Play("config Debug.EnableDebugKeys true", "key F7", "click Tools", "slide 2.37");
            Assert.Equal(2.4f, PhantomAudio.Loudness.Value);
            Assert.Contains("Phantom loudness 2.40", session.Play("wait 0.02", "show"));
            session.Play("slide 2.41");
            Assert.Equal(2.4f, PhantomAudio.Loudness.Value);
        }

        [Fact]
        public void TheReadoutShowsTheMeterTheChanceAndTheLastSymptomAndWhenTheModIsOff()
        {
            session.Play("config Debug.ShowSanityReadout true", "land", "go inside", "wait 1");
            session.Fire("PhantomFear", 40f);
            string shown = session.Play("wait 2", "show");
            Assert.Matches(@"Sanity: 3\d\.\d \(Disturbed\)   rate: -0\.\d\d   fear: 0\.\d\d\r?\n", shown);
            // The per-minute figure is the per-second chance times 60, e.g. 0.025/s gives
            // ~1.5/min.
            Assert.Matches(@"Symptom chance: 0\.0\d\d/s \(~\d\.\d/min\)   last: Phantom fear \(2s ago\)", shown);
            Assert.Contains("[MOD OFF]", session.Play("config General.EnableMod false", "show"));
        }

        [Fact]
        public void LoudnessWidensThePhantomSourcesFromTheNextSoundClampedAndLogged()
        {
            session.Play("land", "go inside", "wait 1");
            string before = session.Fire("PhantomSteps", 60f);
            // 9 is clamped to the top of 4, and the stored value is what gets logged.
            session.Play("wait 6", "config Tuning.PhantomLoudness 9");
            Assert.Equal(4f, PhantomAudio.Loudness.Value);
            Assert.Equal("4", session.Events("PHANTOM_LOUDNESS").Single()[5]);
            string after = session.Fire("PhantomSteps", 60f);
            float Range(string printed) => float.Parse(Regex.Match(printed, @"from Sanity\.PhantomSteps .* range [\d.]+-([\d.]+)m").Groups[1].Value);
            // The far end of the phantom range scales linearly with loudness: 4 times it, then
            // half of it.
            Assert.Equal(Range(before) * 4f, Range(after), 1);
            session.Play("wait 6", "config Tuning.PhantomLoudness 0.5");
            Assert.Equal(Range(before) * 0.5f, Range(session.Fire("PhantomSteps", 60f)), 1);
        }
    }
}
