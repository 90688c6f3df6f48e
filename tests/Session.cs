using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Example;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sanity.Tests
{
    /// <summary>
    /// The host as the example starts it, once for the test run: the loader starts the plug-in in a
    /// fresh root, and each test gets a new world in orbit, the default settings and seeded dice.
    /// </summary>
    public sealed class Session
    {
        private static Host host;
        private static string defaults;

        internal static string Root { get; } = Path.Combine(Path.GetTempPath(), "sanity-tests-" + Guid.NewGuid().ToString("N"));
        internal static string StartLog { get; private set; } = "";
        internal static string ConfigPath => Path.Combine(Root, "config", "Calvetro.Sanity.cfg");

        internal Host Host => host;

        public Session()
        {
            if (host == null)
            {
                StartLog = Capture(() =>
                {
                    Loader.Start(Root, Array.Empty<string>());
                    host = new Host();
                });
                defaults = File.ReadAllText(ConfigPath);
            }
            else
            {
                Capture(host.Rebuild);
                string section = "";
                foreach (string line in defaults.Split('\n').Select(l => l.Trim()))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (!line.StartsWith("#") && equals > 0)
                        Loader.Plugin.Config[section, line.Substring(0, equals).Trim()].SetSerializedValue(line.Substring(equals + 1));
                }
            }
            SanityMeter.Frozen = SanityDirector.Paused = SanityDirector.IgnoreConditions = SanityDirector.ChainsAlways = false;
            SanityDirector.IgnoreGapsNatural = SanityDirector.IgnoreGapsForced = false;
            UnityEngine.Random.InitState(7);
            Play("config Telemetry.EnableTelemetry true");
            mark = TelemetryLines().Length;
        }

        private int mark;

        internal World World => host.World;

        // Sets the meter as the debug window's presets do (only on a moon).
        internal static void SetSanity(float value) => SanityMeter.DebugSetSanity(value);

        // This test's telemetry rows of one event, split into columns.
        internal string[][] Events(string name) =>
            TelemetryLines().Skip(mark).Select(line => line.Split(',')).Where(row => row.Length > 4 && row[4] == name).ToArray();

        private static string[] TelemetryLines()
        {
            typeof(Telemetry).GetMethod("Flush", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            if (Telemetry.FilePath.Length == 0) return Array.Empty<string>();
            using (var reader = new StreamReader(new FileStream(Telemetry.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        // The debug window's fire button for a symptom, at the tier the meter is set to, the recovery
        // check waived as its "Ignore gaps" switch does: what it said, then what was printed.
        internal string Fire(string key, float sanity)
        {
            SetSanity(sanity);
            SanityDirector.IgnoreGapsForced = true;
            string said = "";
            Play("wait 0.02");
            string printed = Capture(() => said = SanityDirector.DebugFire(World.Local, SanityDirector.Find(key), SanityMeter.Tier));
            return said + "\n" + printed;
        }

        // Puts you beside an item, facing it, so it is in reach.
        internal void Beside(string item)
        {
            Vector3 at = World.Items[item].transform.position;
            World.Local.transform.position = at - new Vector3(0f, 0f, 1.5f);
            Play("look " + item);
        }

        // The host as a user starts it, in a process of its own, in the given root: what it printed.
        internal static string RunHost(string root, string script, params string[] mods)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string mod in mods) start.ArgumentList.Add(mod);
            start.Environment["SANITY_ROOT"] = root;
            using (Process host = Process.Start(start))
            {
                host.StandardInput.Write(script);
                host.StandardInput.Close();
                string printed = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return printed;
            }
        }

        // Runs the commands as the host reads them and returns all that was printed.
        internal string Play(params string[] lines) => Capture(() => { foreach (string line in lines) host.Run(line); });

        private static string Capture(Action run)
        {
            TextWriter before = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try { run(); }
            finally { Console.SetOut(before); }
            return printed.ToString();
        }
    }
}
