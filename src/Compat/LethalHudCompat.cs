/*
 * Wraps LethalHUD's health display methods, when that plugin is loaded, so they read the local
 * player's shown health instead of the real one. It also keeps a handle to LethalHUD's hit shake
 * so a phantom hit can replay it. Apply gathers targets by reflection and patches each with
 * ShownHealthSwap, whose prefix writes the shown value into player.health and whose finalizer
 * restores the saved real value through Harmony's __state. OnFakeHit does nothing until Apply has
 * resolved the shake method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Sanity;
using Sanity.Symptoms;

namespace Sanity.Compat
{
    /// <summary>
    /// Optional support for LethalHUD: its health display methods are wrapped
    /// in the shown-health swap, and its hit shake can be replayed for a
    /// phantom hit.
    /// </summary>
    internal static class LethalHudCompat
    {
        internal const string Guid = "LethalHUD";

        /// <summary>
        /// Set in Apply only when LethalHUD has ShakeOnHit(PlayerControllerB); stays null
        /// otherwise, and is cleared after an invoke throws so later phantom hits stop trying it.
        /// </summary>
        private static MethodInfo shakeOnHit;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)
                    || info.Instance == null)
                {
                    return;
                }
                var assembly = info.Instance.GetType().Assembly;
                var hpDisplay = assembly.GetType(
                    "LethalHUD.HUD.PlayerHPDisplay");
                var healthBar = assembly.GetType(
                    "LethalHUD.CustomHUD.CustomHealthBar");
                var hudPatch = assembly.GetType(
                    "LethalHUD.Patches.HUDManagerPatch");

                // Add skips each missing type or method, so the count in the log can be anything
                // from zero up.
                var targets = new List<MethodBase>();
                Add(targets, hpDisplay, "UpdateNumber");
                Add(targets, hpDisplay, "ShakeOnHit");
                Add(targets, healthBar, "UpdateFromPlayer");
                if (hudPatch != null)
                {
                    // MoveNext of the nested type whose name carries the
                    // routine's own method name (compiler-generated naming).
                    foreach (var nested in hudPatch.GetNestedTypes(
                        BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        if (nested.Name.Contains("ApplySelfRedAfterTick"))
                        {
                            Add(targets, nested, "MoveNext");
                        }
                    }
                }
                foreach (var target in targets)
                {
                    ShownHealthSwap.Patch(harmony, target);
                }
                if (hpDisplay != null)
                {
                    // OnFakeHit invokes this with a null target, that is, as a static method
                    // taking the player.
                    shakeOnHit = AccessTools.Method(hpDisplay, "ShakeOnHit",
                        new[] { typeof(PlayerControllerB) });
                }
                Plugin.Log.LogInfo("LethalHUD found: phantom hits show on its health display ("
                    + targets.Count + " methods).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("LethalHUD support skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Called on a hit's owner when LethalHUD is installed: replays its
        /// hit shake.
        /// </summary>
        internal static void OnFakeHit(PlayerControllerB player)
        {
            if (shakeOnHit == null)
            {
                return;
            }
            try
            {
                shakeOnHit.Invoke(null, new object[] { player });
            }
            catch (Exception)
            {
                shakeOnHit = null; // skip itself, not the phantom
            }
        }

        private static void Add(List<MethodBase> targets, Type type, string name)
        {
            if (type == null)
            {
                return;
            }
            // DeclaredMethod looks only at members declared on this type, not inherited ones; a
            // null result leaves the list unchanged.
            var method = AccessTools.DeclaredMethod(type, name);
            if (method != null)
            {
                targets.Add(method);
            }
        }
    }

    /// <summary>
    /// Swaps the local player's health for the shown figure while a wrapped
    /// display method runs, and restores the real value afterwards.
    /// </summary>
    internal static class ShownHealthSwap
    {
        internal static void Patch(Harmony harmony, MethodBase target)
        {
            // A Harmony finalizer runs even when the wrapped method throws, so the real health is
            // put back on that path too.
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(ShownHealthSwap), nameof(SwapIn)),
                finalizer: new HarmonyMethod(typeof(ShownHealthSwap), nameof(SwapOut)));
        }

        private static void SwapIn(out int __state)
        {
            // -1 means nothing was swapped, and SwapOut returns early on any negative state.
            // Example: real health 80, shown 60, so __state becomes 80, health reads 60 during the
            // call and returns to 80 afterwards.
            __state = -1;
            try
            {
                var player = LocalPlayer();
                if (player != null
                    && PhantomHitSymptom.TryGetShownHealth(player, out int shown))
                {
                    __state = player.health;
                    player.health = shown;
                }
            }
            catch (Exception ex)
            {
                Safety.Report("the HUD health swap", ex);
            }
        }

        private static void SwapOut(int __state)
        {
            if (__state < 0)
            {
                return;
            }
            try
            {
                var player = LocalPlayer();
                if (player != null)
                {
                    // The local player is looked up again here rather than carried over from
                    // SwapIn.
                    player.health = __state;
                }
            }
            catch (Exception ex)
            {
                Safety.Report("the HUD health swap", ex);
            }
        }

        private static PlayerControllerB LocalPlayer()
        {
            var net = GameNetworkManager.Instance;
            // Null before a network manager exists, in which case neither hook swaps anything.
            return net == null ? null : net.localPlayerController;
        }
    }
}
