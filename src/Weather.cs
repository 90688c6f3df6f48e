/*
 * Works out the current weather and how much it changes sanity drain outside and inside, plus a
 * night head start. Tick re-resolves on a level change or every five seconds; otherwise it keeps
 * the last values. The name comes from WeatherRegistry through reflection when that is loaded, and
 * from the game's own enum otherwise. The name is then looked up in the Weather.Overrides setting
 * first, then in the built-in table, and defaults to normal. BindConfig must run before Tick or
 * TableSummary, since both rely on the overrides entry it creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Sanity
{
    /// <summary>The current weather's name and how it tilts sanity.</summary>
    internal static class Weather
    {
        /// <summary>How far into the night it already counts as from landing (0 = normal, 1 = Midnight).</summary>
        internal static float NightHeadStart { get; private set; }
        /// <summary>
        /// "-" until the first refresh after a reset, and "?" while the round has no current level.
        /// </summary>
        internal static string Name { get; private set; } = "-";
        internal static float Outside { get; private set; } = 1f;

        internal static float Inside { get; private set; } = 1f;

        /// <summary>
        /// Stays null until BindConfig runs, and TableSummary and ParseOverrides dereference it
        /// without a check.
        /// </summary>
        private static ConfigEntry<string> overrides;
        private static Dictionary<string, Vector3> overrideTable = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        private const float RefreshSeconds = 5f;
        private static float refreshTimer;
        private static SelectableLevel lastLevel;
        /// <summary>
        /// Makes the assembly scan run once per process, even if it finds nothing or the found
        /// method later throws.
        /// </summary>
        private static bool registrySearched;
        private static MethodInfo registryName;
        /// <summary>
        /// Number of parameters the found method takes (0, 1 or 2), which picks the argument array
        /// in ResolveName.
        /// </summary>
        private static int registryArguments;

        /// <summary>
        /// Each entry packs x = outside drain multiplier, y = inside multiplier, z = night head
        /// start. Keys hold no spaces, because lookups strip them first.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Table = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase)
        {
            ["None"]        = new Vector3(1f, 1f, 0f),
            ["Rainy"]       = new Vector3(1.15f, 1f, 0f),
            ["DustClouds"]  = new Vector3(1.3f, 1f, 0f),
            ["Stormy"]      = new Vector3(1.3f, 1f, 0f),
            ["Flooded"]     = new Vector3(1.25f, 1f, 0f),
            ["Foggy"]       = new Vector3(1.3f, 1f, 0f),
            ["Eclipsed"]    = new Vector3(1.4f, 1.2f, 0.3f),
            ["Minefield"]   = new Vector3(1.2f, 1f, 0f),
            ["Hurricane"]   = new Vector3(1.3f, 1f, 0f),
            ["Earthquakes"] = new Vector3(1.2f, 1.2f, 0f),
            ["Hallowed"]    = new Vector3(1.25f, 1.1f, 0.2f),
            ["Forsaken"]    = new Vector3(1.45f, 1.3f, 0.3f),
        };

        /// <summary>"Foggy outside x1.3 inside x1 night head start 0".</summary>
        internal static string Summary => Invariant($"{Name} outside x{Outside} inside x{Inside} night head start {NightHeadStart}");

        /// <summary>Every known weather with its three numbers: Name=outside/inside/headStart, plus any overrides.</summary>
        internal static string TableSummary
        {
            get
            {
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, Vector3> pair in Table)
                {
                    parts.Add(Invariant($"{pair.Key}={pair.Value.x}/{pair.Value.y}/{pair.Value.z}"));
                }
                // The overrides text is appended as written, not as parsed, so entries that failed
                // to parse still show here.
                return string.Join(" ", parts) + (overrides.Value.Length > 0 ? " overrides " + overrides.Value : "");
            }
        }

        /// <summary>Reads the Weather.Overrides setting: "Name=outside/inside/nightHeadStart" entries separated by semicolons (outside and inside multiply how fast sanity drops there, 1 = normal; nightHeadStart is how far into the night it already counts as from landing, 0 = normal, 1 = Midnight). Skipped with a warning if one doesn't parse; unknown names are simply never used.</summary>
        internal static void BindConfig(ConfigFile config)
        {
            overrides = config.Bind("Weather", "Overrides", "", "Replace the built-in weather effects. Format: Name=outside/inside/nightHeadStart, separated by semicolons: outside and inside multiply how fast sanity drops there (1 = normal), nightHeadStart is how far into the night it already counts as from landing (0 = normal, 1 = Midnight). Example: Foggy=1.5/1/0; Eclipsed=1.3/1.15/0.5. Empty = use the built-in values.");
            ParseOverrides();
            // Zeroing the timer makes the next Tick refresh at once, even when the level hasn't
            // changed.
            overrides.SettingChanged += (_, _) => { ParseOverrides(); refreshTimer = 0f; };
        }

        internal static void Tick(StartOfRound startOfRound)
        {
            SelectableLevel level = startOfRound.currentLevel;
            refreshTimer -= Time.deltaTime;
            // For example, on the same level the timer counts down from 5 and the values are kept
            // until it reaches 0. Any level change refreshes immediately. After Reset, lastLevel
            // is null and the timer is 0, so the first Tick always refreshes.
            if (level == lastLevel && refreshTimer > 0f) return;
            lastLevel = level;
            refreshTimer = RefreshSeconds;
            Name = level != null ? ResolveName(level) : "?";
            // Overrides are stored under the same space-free form, so entries like "Hallowed " and
            // "Hallowed" meet.
            string key = Name.Replace(" ", "");  // "Hallowed " -> "Hallowed"
            if (key.Equals("Clear", StringComparison.OrdinalIgnoreCase)) key = "None";  // WeatherRegistry's clear weather
            // Override beats built-in, which beats the (1, 1, 0) default. For example, with
            // "Foggy=1.5/1/0" set, Foggy gives Outside 1.5 instead of 1.3.
            Vector3 values = overrideTable.TryGetValue(key, out Vector3 overridden) ? overridden
                : Table.TryGetValue(key, out Vector3 known) ? known
                : new Vector3(1f, 1f, 0f);  // a mod instead: normal, until its numbers are added above
            Outside = values.x;
            Inside = values.y;
            // Only the head start is clamped to 0..1. Outside and Inside pass through as given, so
            // an override's value is used unchanged.
            NightHeadStart = Mathf.Clamp01(values.z);
        }

        internal static void Reset()
        {
            Name = "-"; Outside = 1f; Inside = 1f; NightHeadStart = 0f;
            lastLevel = null; refreshTimer = 0f;
        }

        private static string ResolveName(SelectableLevel level)
        {
            // Taken before the registry attempt, so it is ready when the call throws, returns a
            // non-string or returns an empty string.
            string fallback = level.currentWeather.ToString();
            try
            {
                FindRegistry();
                if (registryName != null)
                {
                    // The two-argument form is always called with false as its second argument.
                    object result = registryArguments == 2 ? registryName.Invoke(null, new object[] { level, false })
                        : registryArguments == 1 ? registryName.Invoke(null, new object[] { level })
                        : registryName.Invoke(null, null);
                    if (result is string name && name.Length > 0) return name;
                }
            }
            catch (Exception ex)
            {
                // One warning, not a tick exception.
                registryName = null;
                Plugin.Log.LogWarning("Weather: couldn't read WeatherRegistry's weather name (" + ex.Message + "); using the game's.");
            }
            return fallback;
        }

        private static void FindRegistry()
        {
            if (registrySearched) return;
            registrySearched = true;
            // The scan stops at the first assembly that defines the type, whether or not a usable
            // method is found there.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try { type = assembly.GetType("WeatherRegistry.WeatherManager", throwOnError: false); }
                catch (Exception) { continue; }
                if (type == null) continue;
                foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (candidate.Name != "GetCurrentWeatherName" || candidate.ReturnType != typeof(string)) continue;
                    ParameterInfo[] parameters = candidate.GetParameters();
                    // (SelectableLevel, bool) maps to 2, (SelectableLevel) to 1, and no parameters
                    // to 0. Any other signature gets -1 and is skipped.
                    int arguments = parameters.Length == 2 && parameters[0].ParameterType == typeof(SelectableLevel) && parameters[1].ParameterType == typeof(bool) ? 2
                        : parameters.Length == 1 && parameters[0].ParameterType == typeof(SelectableLevel) ? 1
                        : parameters.Length == 0 ? 0 : -1;
                    if (arguments < 0) continue;
                    // Prefer one that takes the level over the parameterless one.
                    if (registryName == null || (registryArguments == 0 && arguments > 0))
                    {
                        registryName = candidate;
                        registryArguments = arguments;
                    }
                }
                Plugin.Log.LogInfo(registryName != null
                    ? "Weather: using WeatherRegistry for weather names."
                    : "Weather: WeatherRegistry found, but not its weather-name function; using the game's names.");
                return;
            }
        }

        /// <summary>"Name=outside/inside/nightHeadStart" entries, from the Weather.Overrides setting; a bad one is skipped.</summary>
        private static void ParseOverrides()
        {
            // A fresh table, so entries removed from the setting stop applying once it is
            // reparsed.
            overrideTable = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
            // An empty setting or a trailing semicolon gives an entry without "=". That entry is
            // skipped by the length check without a warning, as are entries with more than one
            // "=". Only a bad number list warns.
            foreach (string entry in overrides.Value.Split(';'))
            {
                string[] parts = entry.Split('=');
                if (parts.Length != 2) continue;
                string[] numbers = parts[1].Split('/');
                if (numbers.Length == 3
                    && float.TryParse(numbers[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float outside)
                    && float.TryParse(numbers[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float inside)
                    && float.TryParse(numbers[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float headStart))
                {
                    // A name given twice keeps its last entry. For example, "Foggy = 1.5/1/0"
                    // stores key "Foggy" with (1.5, 1, 0). The head start is stored unclamped and
                    // clamped later in Tick.
                    overrideTable[parts[0].Trim().Replace(" ", "")] = new Vector3(outside, inside, headStart);
                }
                else
                {
                    Plugin.Log.LogWarning("Weather: ignoring override \"" + entry.Trim() + "\" (expected Name=outside/inside/nightHeadStart).");
                }
            }
        }

        /// <summary>Formats interpolated text with the invariant culture, so decimals always use a dot.</summary>
        private static string Invariant(FormattableString text) { return FormattableString.Invariant(text); }
    }
}
