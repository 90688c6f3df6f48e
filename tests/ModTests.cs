using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Sanity.Tests
{
    // The other mods, each loaded by the host before the plug-in when named on its command line.
    public class ModTests
    {
        /// <summary>
        /// Each run gets a fresh folder, so mods loaded for one test never reach another.
        /// </summary>
        private static string Root() => Path.Combine(Path.GetTempPath(), "sanity-mods-" + Guid.NewGuid().ToString("N"));

        // A phantom hit fired from the debug window, then what the screen and the mods show.
        private const string PhantomHit = "seed 7\nconfig Debug.EnableDebugKeys true\nland\ngo inside\nwait 1\nkey F7\nclick Tools\nclick 40\nclick Symptoms\nclick Phantom hit\nwait 3\nshow\nquit\n";

        /// <summary>
        /// When the pattern doesn't match, the empty group makes int.Parse throw.
        /// </summary>
        private static int Shown(string printed, string pattern) => int.Parse(Regex.Match(printed, pattern).Groups[1].Value);

        [Fact]
        public void LethalHudShowsThePhantomHealthAndShakesOnAPhantomHit()
        {
            // Without the mod named on the command line, the start log never mentions it.
            Assert.DoesNotContain("LethalHUD", Session.StartLog);
            string printed = Session.RunHost(Root(), PhantomHit, "LethalHUD");
            Assert.Contains("[Info   :Sanity] LethalHUD found: phantom hits show on its health display (4 methods).", printed);
            int hud = Shown(printed, @"hud: health (\d+)");
            // The HUD shows a lowered phantom health while the real health stays at 100.
            Assert.InRange(hud, 50, 92);
            Assert.Matches(@"you: Ava .* health 100,", printed);
            Assert.Contains($"mod: LethalHUD: number {hud}, bar {hud}, red tick {hud}, shakes ", printed);
            Assert.True(Shown(printed, @"shakes (\d+)") > 0);
        }

        [Fact]
        public void GeneralImprovementsShowsThePhantomHealthOnItsHpNumber()
        {
            string printed = Session.RunHost(Root(), PhantomHit, "GeneralImprovements");
            Assert.Contains("[Info   :Sanity] GeneralImprovements found: phantom hits show on its HP number.", printed);
            Assert.Contains($"mod: GeneralImprovements: HP {Shown(printed, @"hud: health (\d+)")}", printed);
            // The HP number stays in the same 50 to 99 range as the phantom health.
            Assert.Matches(@"mod: GeneralImprovements: HP [5-9]\d\r?\n", printed);
        }

        [Fact]
        public void WeatherRegistryNamesTheWeatherAndClearCountsAsNone()
        {
            string printed = Session.RunHost(Root(), "config Debug.EnableDebugKeys true\nland DustClouds\ngo outside\nwait 1\nkey F7\nshow\nkey F7\norbit\nland\nwait 1\nkey F7\nshow\nquit\n", "WeatherRegistry");
            Assert.Contains("[Info   :Sanity] Weather: using WeatherRegistry for weather names.", printed);
            Assert.Contains("Dust Clouds (out x1.3 in x1)", printed);
            Assert.Contains("Clear (out x1 in x1)", printed);
        }
    }
}
