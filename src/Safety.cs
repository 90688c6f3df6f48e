using System;
using System.Collections.Generic;

namespace Sanity
{
    /// <summary>
    /// Shared helper for the few places that must never take the game down or spam
    /// the log: every error is reported once per place and then swallowed.
    /// </summary>
    internal static class Safety
    {
        private static readonly HashSet<string> Reported = new HashSet<string>();

        internal static void Report(string where, Exception error)
        {
            // The key is the place name alone. A second, different error at the same place is
            // never logged.
            if (Reported.Add(where))
            {
                Plugin.Log.LogWarning($"Error in {where} (logged once, Sanity keeps going): {error}");
                // The CSV keeps the same note as the log, unless telemetry itself failed.
                if (where != "telemetry")
                {
                    // First occurrence only: the CSV needs one note, not one per tick.
                    try { Telemetry.Event("SANITY_ERROR", 0f, $"{where}: {error.GetType().Name}: {error.Message}"); }
                    catch (Exception) { }
                }
            }
        }
    }
}
