using System;
using Unity.Netcode;
using UnityEngine;
using GameObject = UnityEngine.GameObject;
using Object = UnityEngine.Object;

namespace Sanity
{
    ///<summary>How fast time passes out there, measured instead of assumed</summary>
    ///<remarks>
    ///  A mod that changes the day length makes any fixed assumption about the length of a day wrong.
    ///  So we measure the real in-game time rate once a day has been running for a while.
    /// </remarks>
    internal static class DayLength
    {
        /// <summary>How many normal days this day lasts. 1.0 on a normal day; 2.0 on one that lasts twice as long</summary>
        internal static float Factor { get; private set; } = 1f;

        /// <summary>True once a measurement has been taken this landing</summary>
        internal static bool Measured { get; private set; }

        // Skip the first moments; the clock is still settling when a level loads.
        const float MeasureAfterSeconds = 20f;
        // Log it once, later than we measure, so the number shown already includes any mod that changes the day partway.
        const float LogAfterSeconds = 60f;
        // A jump in the time of day means the day started over; don't read that as a very slow day.
        const float RestartJump = 0.01f;

        static bool started;
        static bool logged;
        static float startTime;
        static float startFraction;
        static float lastFraction;

        ///<summary>Call every moment that a day has really been running</summary>
        internal static void Tick(TimeOfDay timeOfDay)
        {
            // Only a running day with a level and a positive length gives a rate worth measuring;
            // anything else leaves the last factor in place.
            if (timeOfDay == null || timeOfDay.currentLevel == null || !timeOfDay.currentDayTimeStarted || timeOfDay.totalTime <= 0f)
                return;

            float fraction = timeOfDay.normalizedTimeOfDay;
            // The first reading, or a change of more than 0.01 between two calls, restarts the
            // baseline. Ordinary ticks move the fraction much less than that.
            if (!started || Mathf.Abs(fraction - lastFraction) > RestartJump)
            {
                started = true;
                startTime = Time.time;
                startFraction = fraction;
            }
            // Kept every call so the jump test compares against the previous tick, not the
            // baseline.
            lastFraction = fraction;

            float seconds = Time.time - startTime;
            float progress = fraction - startFraction;
            // Without the multiplier the whole day is normalised 0..1 over totalTime seconds.
            float normalPerSecond = 1f / timeOfDay.totalTime;
            // Wait 20 s and for some measurable progress so the division stays meaningful. Stop
            // near the day's end, where the fraction stops advancing while time goes on and would
            // inflate the factor.
            if (seconds < MeasureAfterSeconds || progress <= 0.0005f || normalPerSecond <= 0f || fraction >= 0.995f)
                return;

            // Seconds of real time per normal day divided by real seconds per measured day: over
            // 40 s at a normal rate of 1/600 per s, progress should be 0.0667; if it is 0.0333 the
            // factor is 2. The clamp keeps a bad reading between 0.25 and 8.
            Factor = Mathf.Clamp(normalPerSecond * seconds / progress, 0.25f, 8f);
            Measured = true;
            // Logged once per landing, at 60 s or later. The factor keeps updating after that
            // without another log.
            if (!logged && seconds >= LogAfterSeconds)
            {
                logged = true;
                // The real seconds per day are the inverse of the progress rate; the floor on the
                // divisor avoids dividing by zero.
                Telemetry.Event("DAY_LENGTH", Factor, FormattableString.Invariant(
                    $"day lasts x{Factor:F2} a normal day ({1f / Mathf.Max(0.000001f, progress / seconds):F0} real s per day; total time {timeOfDay.totalTime:F0}, moon day speed {timeOfDay.currentLevel.DaySpeedMultiplier:0.###}, global time speed {timeOfDay.globalTimeSpeedMultiplier:0.###})"));
            }
        }

        /// <summary>Start over for the next time on a moon</summary>
        internal static void Reset()
        {
            Factor = 1f;
            Measured = false;
            // Clearing started forces a new baseline on the next tick. startFraction and
            // lastFraction are left as they are because that new baseline overwrites them.
            started = false;
            logged = false;
        }
    }
}
