/*
 * Checks start-up and one full host day. It covers the loader log line, the Harmony postfix on
 * PlayerControllerB.Update, the keys written to the config file, and how the sanity readout moves
 * inside the facility, on the ship and in orbit. Readout takes the last "Sanity: N.N" value from a
 * block of printed output, so readings from different moments can be compared.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

namespace Sanity.Tests
{
    public class StartTests
    {
        private readonly Session session = new Session();

        // The value the readout shows in the last show.
        internal static float Readout(string printed) =>
            float.Parse(Regex.Matches(printed, @"Sanity: (\d+\.\d)").Last().Groups[1].Value);

        [Fact]
        public void TheLoaderStartsThePluginPatchedAndConfigured()
        {
            Assert.Contains("[Info   :Sanity] Plugin Sanity 0.0.1", Session.StartLog);
            Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.Id].Instance);
            // A postfix owned by the plugin's id on PlayerControllerB.Update shows that the
            // Harmony patches were applied at load.
            HarmonyLib.Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Update"));
            Assert.Contains(patches.Postfixes, p => p.owner == Plugin.Id);
            string config = File.ReadAllText(Session.ConfigPath);
            string[] keys = { "EnableMod", "DrainMultiplier", "RecoveryMultiplier", "PhantomLoudness", "ShowSanityReadout", "EnableDebugKeys", "ShowPresence", "EnableTelemetry", "Overrides" };
            // Each general key and each symptom's ConfigKey must begin its own line in the written
            // config, followed by " = ".
            foreach (string key in keys.Concat(SanityDirector.Symptoms.Select(s => s.ConfigKey)))
                Assert.Contains("\n" + key + " = ", config);
        }

        [Fact]
        public void TheHostRunsADayInsideTheShipAndBackToOrbit()
        {
            // Ninety seconds inside must lower the readout below 100. Sixty seconds on the ship
            // must raise it, and orbit must restore exactly 100. An unknown command prints an
            // error while the script carries on.
            string inside = session.Play("config Debug.ShowSanityReadout true", "land", "go inside", "wait 90", "show");
            Assert.Contains("you: Ava inside the facility", inside);
            string ship = session.Play("go ship", "wait 60", "show");
            string orbit = session.Play("orbit", "wait 1", "show", "dance", "show");
            Assert.True(Readout(inside) < 100f);
            Assert.True(Readout(ship) > Readout(inside));
            Assert.Equal(100f, Readout(orbit));
            Assert.Contains("error: unknown command 'dance'", orbit);
        }
    }
}
