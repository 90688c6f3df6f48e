/*
 * Connects key, door and trigger methods to FakeLockedDoorSymptom. Key use and server unlock are
 * prefixes that skip the game's method when the symptom reports it took the action. Door use and
 * real unlocks are postfixes that only report. Update, OnHoldInteract and OnTriggerEnter are
 * bracketed: a prefix calls BeginLockedLook and keeps what it changed in __state, and a finalizer
 * passes that to EndLockedLook. If the symptom code throws, the prefixes fall back to running the
 * game's method.
 */
namespace Sanity.Patches;

using System;
using HarmonyLib;
using Sanity.Symptoms;

[HarmonyPatch]
internal static class DoorPatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips ItemActivate, so a key that TryUseKey takes is
    /// never used by the game.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(KeyItem), "ItemActivate")]
    private static bool KeyUsePrefix(KeyItem __instance)
    {
        try { return !FakeLockedDoorSymptom.TryUseKey(__instance); }
        catch (Exception e) { Safety.Report("the key hook", e); return true; }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OpenOrCloseDoor))]
    private static void DoorUsedPostfix(DoorLock __instance, GameNetcodeStuff.PlayerControllerB playerWhoTriggered)
    {
        try
        {
            // Any player's door use counts: a door a teammate just went through isn't locked.
            if (playerWhoTriggered != null)
                FakeLockedDoorSymptom.OnDoorUsed(__instance);
        }
        catch (Exception e) { Safety.Report("the door hook", e); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DoorLock), "UnlockDoor")]
    private static void ReallyUnlockedPostfix(DoorLock __instance)
    {
        try { FakeLockedDoorSymptom.OnReallyUnlocked(__instance); }
        catch (Exception e) { Safety.Report("the door unlock record hook", e); }
    }

    /// <summary>
    /// Harmony passes __state from this prefix to the finalizer below. It is set to false before
    /// the try, so a throwing BeginLockedLook leaves nothing to undo.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(DoorLock), "Update")]
    private static void DoorUpdatePrefix(DoorLock __instance, out bool __state)
    {
        __state = false;
        try { __state = FakeLockedDoorSymptom.BeginLockedLook(__instance); }
        catch (Exception e) { Safety.Report("the door look hook", e); }
    }

    /// <summary>
    /// A finalizer runs even when Update throws, so the look is always ended. Being void, it leaves
    /// any exception as it was.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(DoorLock), "Update")]
    private static void DoorUpdateFinalizer(DoorLock __instance, bool __state)
    {
        if (__state) FakeLockedDoorSymptom.EndLockedLook(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OnHoldInteract))]
    private static void DoorHoldPrefix(DoorLock __instance, out bool __state)
    {
        __state = false;
        try { __state = FakeLockedDoorSymptom.BeginLockedLook(__instance); }
        catch (Exception e) { Safety.Report("the door hold hook", e); }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OnHoldInteract))]
    private static void DoorHoldFinalizer(DoorLock __instance, bool __state)
    {
        if (__state) FakeLockedDoorSymptom.EndLockedLook(__instance);
    }

    /// <summary>
    /// Here __state is the DoorLock that BeginLockedLook returned for the trigger, or null when
    /// nothing was changed.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(InteractTrigger), "OnTriggerEnter")]
    private static void TriggerEnterPrefix(InteractTrigger __instance, out DoorLock __state)
    {
        __state = null;
        try { __state = FakeLockedDoorSymptom.BeginLockedLook(__instance); }
        catch (Exception e) { Safety.Report("the door touch hook", e); }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(InteractTrigger), "OnTriggerEnter")]
    private static void TriggerEnterFinalizer(DoorLock __state)
    {
        if (__state != null) FakeLockedDoorSymptom.EndLockedLook(__state);
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(DoorLock), "UnlockDoorSyncWithServer")]
    private static bool UnlockPrefix(DoorLock __instance)
    {
        // Returning false skips the server unlock when TryUnlockShown took it; on an exception the
        // real unlock runs.
        try { return !FakeLockedDoorSymptom.TryUnlockShown(__instance); }
        catch (Exception e) { Safety.Report("the door unlock hook", e); return true; }
    }
}
