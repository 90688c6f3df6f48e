/*
 * Loads the mod through BepInEx. Awake first stores the logger, because the patch loop and other
 * classes write through it. It then binds every setting before any patching or Create call, so
 * those parts find their entries ready. After that it applies the Harmony patches and the compat
 * patches, and last it creates the readout, debug menu, phantom audio and telemetry objects.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Sanity.Compat;
using UnityEngine;

namespace Sanity
{
    /// <summary>
    /// The two soft dependencies only make BepInEx load this plugin after those plugins when they
    /// are installed; it still loads without them.
    /// </summary>
    [BepInPlugin(Id, Name, Version)]
    [BepInDependency("LethalHUD", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ShaosilGaming.GeneralImprovements", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "Calvetro.Sanity";
        public const string Name = "Sanity";
        public const string Version = "0.0.1";

        /// <summary>
        /// Null until Awake runs; other classes, including the once-per-place error reporter, log
        /// through it.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        // Keeps the version and at most the first seven characters after '+'.
        internal static string BuildVersion =>
            typeof(Plugin).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion is { } full
                ? (full.IndexOf('+') is var i && i >= 0 && full.Length > i + 8 ? full.Substring(0, i + 8) : full)
                : "?";

        /// <summary>
        /// These are static so patches and other classes can read them directly; each stays null
        /// until Awake binds it, and reads go through Value so edits made at runtime apply.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled { get; private set; }
        internal static ConfigEntry<bool> ShowReadout { get; private set; }
        internal static ConfigEntry<bool> DebugKeys { get; private set; }
        internal static ConfigEntry<bool> TelemetryEnabled { get; private set; }
        internal static ConfigEntry<bool> ShowPresence { get; private set; }
        internal static ConfigEntry<float> DrainMultiplier { get; private set; }
        internal static ConfigEntry<float> RecoveryMultiplier { get; private set; }

        private void Awake()
        {
            Log = Logger;

            ModEnabled = Config.Bind("General", "EnableMod", true,
                "Master switch. Off: sanity stays at 100 and no symptoms happen. Takes effect immediately.");
            // Logs 1 when the switch is turned on and 0 when it is turned off, each time the value
            // changes while the game runs.
            ModEnabled.SettingChanged += (_, __) =>
                Telemetry.Event("MOD_TOGGLED", ModEnabled.Value ? 1f : 0f,
                    ModEnabled.Value ? "mod enabled" : "mod disabled");

            // The acceptable range keeps both multipliers within 0 to 5.
            DrainMultiplier = Config.Bind("Tuning", "DrainMultiplier", 1.0f,
                new ConfigDescription("Scales how fast sanity drops. 2 = twice as fast, 0.5 = half as fast.",
                    new AcceptableValueRange<float>(0f, 5f)));
            RecoveryMultiplier = Config.Bind("Tuning", "RecoveryMultiplier", 1.0f,
                new ConfigDescription("Scales how fast sanity recovers. 2 = twice as fast, 0.5 = half as fast.",
                    new AcceptableValueRange<float>(0f, 5f)));

            ShowReadout = Config.Bind("Debug", "ShowSanityReadout", false,
                "Show the current sanity value on screen. For testing and tuning: it shows the hidden meter, so it spoils the mystery.");
            DebugKeys = Config.Bind("Debug", "EnableDebugKeys", false,
                "Testing keys: F7 opens the debug menu, F8 fires a random symptom that makes sense right now.");
            ShowPresence = Config.Bind("Debug", "ShowPresence", false,
                "Testing: draw a red ball where the Presence is while it's around (only on your screen).");
            TelemetryEnabled = Config.Bind("Telemetry", "EnableTelemetry", false,
                "Record sanity and the events that change it to a CSV file in BepInEx/Sanity_Telemetry. Local only: nothing is sent anywhere. The file includes in-game player names.");
            // Stored on the audio class itself and bound before PhantomAudio.Create runs below.
            PhantomAudio.Loudness = Config.Bind("Tuning", "PhantomLoudness", 1.0f,
                new ConfigDescription("How loud phantom steps and sounds are. 1 = default (already louder than the real thing), 2 = louder, 0.5 = quieter. Takes effect on the next sound.",
                    new AcceptableValueRange<float>(0.25f, 4f)));
            PhantomAudio.Loudness.SettingChanged += (_, __) =>
                Telemetry.Event("PHANTOM_LOUDNESS", PhantomAudio.Loudness.Value,
                    $"phantom loudness set to {PhantomAudio.Loudness.Value:0.##}");

            // These two classes bind their own entries into the same config file.
            SanityDirector.BindConfig(Config);
            Weather.BindConfig(Config);

            // The Harmony instance is keyed by the plugin id, and the same instance is passed to
            // both compat classes below.
            var harmony = new Harmony(Id);
            // One class that won't patch (renamed in game code, wrong signature) must not
            // discard the rest.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // A failing class only gets a warning naming it, and the loop moves on to the next
                // type.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { Log.LogWarning($"Couldn't apply {type.Name} (that part of Sanity is off): {ex.Message}"); }
            }

            LethalHudCompat.Apply(harmony);
            GeneralImprovementsCompat.Apply(harmony);

            SanityReadout.Create();
            DebugMenu.Create();
            PhantomAudio.Create();
            Telemetry.Create();

            // The logged version comes from BuildVersion rather than the Version constant, so a
            // build suffix is included when present.
            Log.LogInfo($"Plugin {Name} {BuildVersion} is loaded!");
        }
    }
}
