/*
 * Hooks the player controller and the round manager to feed the sanity system with per-frame
 * ticks, fear jumps, footsteps, damage causes, ship deposits and deaths. Most hooks first compare
 * the patched player with GameNetworkManager's local controller and return for anyone else. Errors
 * inside the hooks are caught and passed to Safety.Report, and the animation sync prefix then lets
 * the game's method run. JumpToFearLevel carries the fear level from prefix to postfix through
 * Harmony's __state so the postfix can compare before and after. The scrap-value hook instead logs
 * once and then stops calling LootRecovery.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Sanity.Compat;
using Sanity.Symptoms;

namespace Sanity.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    static class PlayerControllerBPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("UpdatePlayerAnimationsToOtherClients")]
        static bool AnimationSyncPrefix(PlayerControllerB __instance)
        {
            try
            {
                GameNetworkManager net = GameNetworkManager.Instance;
                // Returning false skips the game's method, which happens only for the local player
                // while PhantomHitSymptom.HoldAnimationSync is set; any other player, or a missing
                // network manager, lets it run.
                return !PhantomHitSymptom.HoldAnimationSync
                    || net == null || __instance != net.localPlayerController;
            }
            catch (Exception ex)
            {
                Safety.Report("the animation sync hook", ex);
                // On error the original runs, so a failing check doesn't stop animation sync.
                return true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void UpdatePostfix(PlayerControllerB __instance)
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            // Only the local player's Update drives the per-frame ticks; every other controller
            // returns here.
            if (net == null || __instance != net.localPlayerController)
            {
                return;
            }
            // Each call is guarded separately, so one never silences the
            // rest - the meter, loot recovery and diagnostics are unrelated.
            try { SanityMeter.Tick(__instance); }
            catch (Exception ex) { Safety.Report("the sanity meter", ex); }
            try { LootRecovery.Tick(__instance); }
            catch (Exception ex) { Safety.Report("loot recovery", ex); }
            try { SanityDirector.Tick(__instance); }
            catch (Exception ex) { Safety.Report("the symptom director", ex); }
            try { Diagnostics.Tick(__instance); }
            catch (Exception ex) { Safety.Report("diagnostics", ex); }
            try { Telemetry.Tick(__instance); }
            catch (Exception ex) { Safety.Report("telemetry", ex); }
        }

        // JumpToFearLevel's own strength formula lives where that method
        // calls it - cheaper to read the result than to reimplement/guess it.
        [HarmonyPrefix]
        [HarmonyPatch("JumpToFearLevel")]
        static void JumpToFearLevelPrefix(out float __state)
        {
            // Stays zero if reading fails, so any positive fear level after the call then counts
            // as a rise in the postfix.
            __state = 0f;
            try
            {
                StartOfRound round = StartOfRound.Instance;
                __state = round != null ? round.fearLevel : 0f;
            }
            catch (Exception ex)
            {
                Safety.Report("the fear hook", ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("JumpToFearLevel")]
        static void JumpToFearLevelPostfix(PlayerControllerB __instance, float __state)
        {
            try
            {
                StartOfRound round = StartOfRound.Instance;
                GameNetworkManager net = GameNetworkManager.Instance;
                // Fear is read from StartOfRound, but only the local player's call reaches the
                // meter.
                if (round == null || net == null || __instance != net.localPlayerController)
                {
                    return;
                }
                // Only an increase counts as a jump.
                if (round.fearLevel > __state)
                {
                    // Gets the level before and after, e.g. 0.2 and 0.7; a call that leaves it at
                    // 0.2 or lowers it sends nothing.
                    SanityMeter.OnFearJump(__instance, __state, round.fearLevel);
                }
            }
            catch (Exception ex)
            {
                Safety.Report("the fear hook", ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("PlayFootstepLocal")]
        static void PlayFootstepLocalPostfix(PlayerControllerB __instance)
        {
            try
            {
                GameNetworkManager net = GameNetworkManager.Instance;
                // Steps taken on a ladder, during a special interact animation or while the player
                // isn't under control never reach the phantom-steps symptom.
                if (net == null || __instance != net.localPlayerController
                    || __instance.isClimbingLadder || __instance.inSpecialInteractAnimation
                    || !__instance.isPlayerControlled)
                {
                    return;
                }
                PhantomStepsSymptom.OnLocalStep(__instance);
            }
            catch (Exception ex)
            {
                Safety.Report("the footstep hook", ex);
            }
        }

        // The damage cause is read at the call, before the game applies it.
        [HarmonyPrefix]
        [HarmonyPatch("DamagePlayer")]
        static void DamagePlayerPrefix(
            PlayerControllerB __instance,
            CauseOfDeath causeOfDeath)
        {
            try
            {
                GameNetworkManager net = GameNetworkManager.Instance;
                if (net == null || __instance != net.localPlayerController)
                {
                    return;
                }
                SanityMeter.NoteDamageCause(causeOfDeath);
            }
            catch (Exception ex)
            {
                Safety.Report("the damage hook", ex);
            }
        }

        /// <summary>
        /// Reports a scrap item that is dropped into the ship room and was
        /// not already counted as being in it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("SetItemInElevator")]
        static void SetItemInElevatorPrefix(
            PlayerControllerB __instance, bool droppedInShipRoom, GrabbableObject gObject)
        {
            try
            {
                // Only entries into the ship room count.
                if (!droppedInShipRoom || gObject == null || gObject.isInShipRoom)
                {
                    return;
                }
                // As a prefix this runs before the game's method, so isInShipRoom still shows the
                // item's state before this drop and items already marked inside aren't reported
                // again; no local-player check is made, so any player's deposit is passed on.
                Telemetry.ScrapIntoShip(__instance, gObject);
            }
            catch (Exception ex)
            {
                Safety.Report("the ship deposit hook", ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("KillPlayer")]
        static void KillPlayerPostfix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            try
            {
                GameNetworkManager net = GameNetworkManager.Instance;
                // Returns unless the local player is actually dead once the game's method has
                // finished.
                if (net == null || __instance != net.localPlayerController || !__instance.isPlayerDead)
                {
                    return;
                }
                PhantomHitSymptom.ClearLost();
                Telemetry.LocalDied(causeOfDeath);
            }
            catch (Exception ex)
            {
                Safety.Report("the death hook", ex);
            }
        }
    }

    [HarmonyPatch(typeof(RoundManager))]
    static class RoundManagerPatch
    {
        /// <summary>
        /// Set after the first failure and never reset, so later syncs skip LootRecovery entirely
        /// and the warning appears only once.
        /// </summary>
        static bool failed;

        [HarmonyPostfix]
        [HarmonyPatch("SyncScrapValuesClientRpc")]
        static void SyncScrapValuesPostfix(int[] allScrapValue)
        {
            if (failed)
            {
                return;
            }
            try
            {
                LootRecovery.OnScrapValuesSynced(allScrapValue);
            }
            catch (Exception ex)
            {
                // Say so once, then let the scene count stand.
                failed = true;
                Plugin.Log.LogWarning("Loot recovery: couldn't read the game's scrap values ("
                    + ex.Message + "); counting the scene instead.");
            }
        }
    }
}
