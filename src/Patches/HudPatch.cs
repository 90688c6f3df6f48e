namespace Sanity.Patches;

using System;
using HarmonyLib;
using Sanity.Symptoms;

// The health bar and visor cracks show the phantom loss on top of the real health.
[HarmonyPatch(typeof(HUDManager))]
internal static class HudPatch
{
    /// <summary>
    /// Shown health is changed before the bar draws, never the player's real health.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("UpdateHealthUI")]
    private static void HealthBarPrefix(ref int health)
    {
        // Zero health is left alone, so the bar at death is never altered.
        try { if (PhantomHitSymptom.Lost > 0 && health > 0) health = PhantomHitSymptom.Shown(health); }
        catch (Exception e) { Safety.Report("the health bar hook", e); }
    }

    [HarmonyPrefix]
    [HarmonyPatch("SetCracksOnVisor")]
    private static void VisorPrefix(ref float health)
    {
        // Health is truncated to an int for the shown value.
        try { if (PhantomHitSymptom.Lost > 0 && health > 0f) health = PhantomHitSymptom.Shown((int)health); }
        catch (Exception e) { Safety.Report("the visor hook", e); }
    }
}
