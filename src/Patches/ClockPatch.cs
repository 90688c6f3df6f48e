/*
 * Shifts what the player sees of the time of day by LostTimeSymptom.ShownOffset. Two prefixes
 * rewrite the arguments of the HUD clock and its icon, and a postfix on TimeOfDay.Update resets
 * the sun animator. Each hook reads the offset again and does nothing when it is zero.
 */
namespace Sanity.Patches;

using HarmonyLib;
using Sanity.Symptoms;
using UnityEngine;

// A moment of lost time moves the on-screen clock, its icon and the sun, and nothing else.
// TimeOfDay itself is not changed.
[HarmonyPatch]
internal static class ClockPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClock))]
    private static void SetClockPrefix(ref float timeNormalized)
    {
        try
        {
            float offset = LostTimeSymptom.ShownOffset;
            if (offset != 0f) timeNormalized += offset;
        }
        catch (System.Exception e) { Safety.Report("the clock hook", e); }
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClockIcon))]
    private static void SetClockIconPrefix(ref DayMode dayMode)
    {
        try
        {
            float offset = LostTimeSymptom.ShownOffset;
            TimeOfDay time = TimeOfDay.Instance;
            // The incoming dayMode is replaced only when there is an offset and a TimeOfDay. The
            // phase is worked out again from the real time plus the offset, clamped to 0..1, so
            // 0.95 + 0.1 asks for phase 1, not 1.05.
            if (offset != 0f && time != null) dayMode = time.GetDayPhase(Mathf.Clamp01(time.normalizedTimeOfDay + offset));
        }
        catch (System.Exception e) { Safety.Report("the clock icon hook", e); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(TimeOfDay), "Update")]
    private static void SunPostfix(TimeOfDay __instance)
    {
        try
        {
            float offset = LostTimeSymptom.ShownOffset;
            // Runs after Update, so this is the last animator value written in that call; 0.9 +
            // 0.2 is capped to 0.99.
            if (offset != 0f && __instance.sunAnimator != null)
                __instance.sunAnimator.SetFloat("timeOfDay", Mathf.Clamp(__instance.normalizedTimeOfDay + offset, 0f, 0.99f));
        }
        catch (System.Exception e) { Safety.Report("the sun hook", e); }
    }
}
