using System;
using GameNetcodeStuff;
using UnityEngine;

namespace Sanity.Symptoms
{
    /// <summary>
    /// The clock jumps, forward, once, when you walk back outside: the time you lost to the
    /// dark in there. Only the displayed time moves, and after a few seconds it slides back
    /// to the real time.
    /// </summary>
    internal sealed class LostTimeSymptom : ArmedSymptom
    {
        const float DailyChance = 0.55f;
        const float EarliestHour = 13f;        // earliest hour the lie is allowed
        const float MinInsideSeconds = 120f;   // and only if you cost it real time inside
        const float MinLieHours = 3f;          // game hours: a smaller jump reads as your own watch
        const float MaxLieHours = 6f;
        const float EveningHour = 18f;         // the lie shows at least this hour
        const float LatestHour = 23.833334f;   // 23:50
        const float LeastLieHours = 1f;        // at least one game hour left to lose, or no fire
        const float FakeSeconds = 7f;          // displayed lie before the slide back
        const float SlideSeconds = 1.5f;       // then a smooth drift to the real time
        const float ClockStartHour = 6f;       // the game day's clock label counts from here

        static bool rolledToday;
        static float landedAt;
        static float landedFraction;
        static bool allowedToday;
        static bool usedToday;
        static bool wasInside;
        static float insideSince;
        static bool leftThisFrame;
        static float visitSeconds;
        static int exitFrame = -1;

        // How far ahead the shown clock runs, as a share of the day: zero means the game's
        // own time shows.
        internal static float ShownOffset { get; private set; }

        static bool lying;
        static float lieStarted;
        static float lieOffset;

        internal override string Name => "Lost time";
        internal override string ConfigKey => "LostTime";
        internal override string Family => "sight";
        internal override SanityTier MinTier => SanityTier.Uneasy;
        internal override float BaseWeight => 3f;
        internal override float RecoverySeconds => 600f;
        protected override float ExpireSeconds => 1e9f;   // your own way out is the fire
        internal override string Waits => "you leaving the facility after 120 s inside";
        protected override bool Showing => lying;

        internal override string MomentStatus(PlayerControllerB player)
        {
            if (!player.isInsideFactory) return "waits for you to go in, stay 120 s, and come out";
            float inside = Time.time - insideSince;
            if (inside < MinInsideSeconds)
                return FormattableString.Invariant($"inside {inside:F0} s (needs {MinInsideSeconds:F0} before an exit counts)");
            return FormattableString.Invariant($"inside {inside:F0} s: fires when you step out");
        }

        protected override string CantArmReason(PlayerControllerB player)
        {
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            if (timeOfDay == null || timeOfDay.currentLevel == null || !timeOfDay.currentLevel.planetHasTime)
                return "no clock";
            if (usedToday) return "used today";
            if (!allowedToday) return "not today (daily roll)";
            float now = HourOf(timeOfDay.normalizedTimeOfDay, timeOfDay.numberOfHours);
            float waitSeconds = RealSecondsUntilBelievable(timeOfDay);   // the clock crawls early on
            // Early-day gate passes once 13:00 is reached or the real wait has run out, whichever
            // comes first.
            if (now < EarliestHour && waitSeconds > 0f)
                return FormattableString.Invariant($"too early: {Clock(now)} (needs {Clock(EarliestHour)} or {waitSeconds / 60f:F1} more real min)");
            // Past 22:50 less than one believable hour is left, so it will not arm.
            if (now > LatestHour - LeastLieHours)
                return "too late: " + Clock(now) + " (nothing believable left to lose)";
            return "";
        }

        protected override bool TryFire(PlayerControllerB player, SanityTier tier)
        {
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            // Fires only on the frame the exit was seen, so a later frame of the same exit cannot
            // fire; debug arming skips the 120 s visit.
            if (!leftThisFrame || exitFrame != Time.frameCount
                || visitSeconds < MinInsideSeconds && !ArmedByDebug || timeOfDay == null) return false;

            float now = HourOf(timeOfDay.normalizedTimeOfDay, timeOfDay.numberOfHours);
            float lieHours = UnityEngine.Random.Range(MinLieHours, MaxLieHours);
            // The lie shows no earlier than 18:00 and no later than 23:50. At 17:00 with a 4 h
            // roll the target is 21:00, a 4 h jump; at 23:00 it is 23:50, under 1 h, so nothing
            // fires.
            float target = Mathf.Clamp(now + lieHours, EveningHour, LatestHour);
            if (target - now < LeastLieHours) return false;
            // Stored as a share of the day: 4 game hours in a 16-hour day gives 0.25.
            lieOffset = (target - now) / Mathf.Max(1f, timeOfDay.numberOfHours);
            ShownOffset = lieOffset;
            lying = true;
            usedToday = true;
            lieStarted = Time.time;
            timeOfDay.RefreshClockUI();
            Telemetry.Event("LOST_TIME", target - now, FormattableString.Invariant($"real {Clock(now)} shown {Clock(target)} (+{target - now:F1} h) after {visitSeconds:F0} s inside"));
            Chains.Trigger(this, "shown");
            return true;
        }

        protected override void WatchAlways(PlayerControllerB player)
        {
            if (!rolledToday)
            {
                rolledToday = true;
                // One roll per day: about 55 of 100 days allow the lie at all.
                allowedToday = UnityEngine.Random.value < DailyChance;
                landedAt = Time.time;
                TimeOfDay timeOfDay = TimeOfDay.Instance;
                landedFraction = timeOfDay != null ? timeOfDay.normalizedTimeOfDay : 0f;
            }
            else if (Time.time - landedAt < 30f)
            {
                // The day's fraction may still move after landing: re-measure over the run's
                // first half minute, so the early-day wait the gate pays is the true one.
                TimeOfDay timeOfDay = TimeOfDay.Instance;
                // Only a jump of over 0.01 of the day counts, and each one restarts the
                // half-minute window.
                if (timeOfDay != null && timeOfDay.normalizedTimeOfDay > landedFraction + 0.01f)
                {
                    landedFraction = timeOfDay.normalizedTimeOfDay;
                    landedAt = Time.time;
                }
            }

            bool inside = player.isInsideFactory && !player.isPlayerDead;
            // The visit clock starts on the frame you go in; dying ends the visit without counting
            // as an exit.
            if (inside && !wasInside) insideSince = Time.time;
            leftThisFrame = wasInside && !inside && !player.isPlayerDead;
            visitSeconds = Time.time - insideSince;
            wasInside = inside;

            if (leftThisFrame)
            {
                exitFrame = Time.frameCount;
                // An armed symptom that cannot use this exit is missed rather than left waiting.
                if (IsArmed && visitSeconds < MinInsideSeconds && !ArmedByDebug) Miss("short visit");
                else if (IsArmed && HeldBy.Length > 0) Miss("exit held by " + HeldBy);
            }

            if (!lying) return;
            TimeOfDay time = TimeOfDay.Instance;
            float t = Time.time - lieStarted;
            // The lie ends at once on death, leaving the moon, going back inside, or after 8.5 s.
            string why = time == null ? "no clock" : player.isPlayerDead ? "died"
                       : !SanityMeter.OnMoon ? "left the moon" : player.isInsideFactory ? "went back inside"
                       : t >= FakeSeconds + SlideSeconds ? "finished" : "";
            if (why.Length > 0) { EndLie(why); return; }

            // Holds the full offset for 7 s, then falls in a straight line to zero over 1.5 s; at
            // 7.75 s half the offset shows.
            ShownOffset = t <= FakeSeconds ? lieOffset : lieOffset * (1f - (t - FakeSeconds) / SlideSeconds);
            // Redraw the clock while it slides back.
            if (t > FakeSeconds && time != null) time.RefreshClockUI();
        }

        protected override void StopShowing(string why)
        {
            if (lying) EndLie(why);
        }

        protected override void ResetDayState()
        {
            // insideSince and visitSeconds are not reset here; wasInside false makes the next
            // entry restart them.
            rolledToday = false;
            allowedToday = false;
            usedToday = false;
            wasInside = false;
            leftThisFrame = false;
        }

        static void EndLie(string ended)
        {
            lying = false;
            ShownOffset = 0f;
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            if (timeOfDay != null && HUDManager.Instance != null) timeOfDay.RefreshClockUI();
            float duration = Time.time - lieStarted;
            Telemetry.Event("LOST_TIME_END", duration, FormattableString.Invariant($"{ended} after {duration:F1}s"));
        }

        // Real seconds left until the clock reaches seven game hours into the day, measured
        // from where the day stood when the run landed. Zero or less means no wait.
        static float RealSecondsUntilBelievable(TimeOfDay timeOfDay)
        {
            // A total time of zero or less means the clock does not run; the lie is then allowed
            // at any hour.
            float perSecond = timeOfDay.totalTime > 0f ? 1f / timeOfDay.totalTime : 0f;
            if (perSecond <= 0f) return 0f;                                // clock stopped, lie anytime
            // The earliest hour counted from the clock's start: 7 hours into a 16-hour day is a
            // fraction of 0.4375, i.e. 13:00 from a 6:00 start.
            float want = (EarliestHour - ClockStartHour) / Mathf.Max(1f, timeOfDay.numberOfHours);   // in day fractions
            float toReach = Mathf.Max(0f, want - landedFraction) / perSecond;     // from where we landed
            // Subtracts the real time since landing, so the wait counts down and goes negative
            // once due.
            return toReach - (Time.time - landedAt);
        }

        static float HourOf(float dayFraction, float hoursInDay) => ClockStartHour + dayFraction * hoursInDay;

        static string Clock(float hour)
        {
            int total = Mathf.FloorToInt(hour * 60f);
            // Hours wrap at 24, so 25.5 shows as 01:30.
            return FormattableString.Invariant($"{total / 60 % 24:00}:{total % 60:00}");
        }
    }
}
