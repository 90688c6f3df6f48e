using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            UnityEngine.Random.InitState(7);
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
