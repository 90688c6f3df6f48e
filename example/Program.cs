using System;
using System.Globalization;

namespace Example
{
    /// <summary>
    /// The host: starts the plug-in as the loader does (root ./BepInEx or SANITY_ROOT; the other mods
    /// named on the command line first), builds the world and runs the commands read from standard
    /// input, one a line, at 50 frames a second.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Loader.Start(Environment.GetEnvironmentVariable("SANITY_ROOT") ?? "BepInEx", args);
            Host host = new Host();
            string line;
            while (!host.Quitting && (line = Console.ReadLine()) != null) host.Run(line);
            if (!host.Quitting) host.Run("quit");
        }
    }
}
