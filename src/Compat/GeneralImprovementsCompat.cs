/*
 * Hooks the GeneralImprovements plugin's HUD update, when that plugin is loaded, so its on-screen
 * HP reads the shown health during the call. The plugin is looked up by GUID in the BepInEx
 * chainloader, and its parameterless Update is found by reflection and handed to ShownHealthSwap.
 * Any exception is logged as a warning and ends the attempt.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Sanity;

namespace Sanity.Compat
{
    internal static class GeneralImprovementsCompat
    {
        internal const string Guid = "ShaosilGaming.GeneralImprovements";

        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
                {
                    return;
                }
                var type = info.Instance.GetType().Assembly
                    .GetType("GeneralImprovements.Patches.HUDManagerPatch");
                var update = type != null
                    ? AccessTools.DeclaredMethod(type, "Update", Type.EmptyTypes) : null;
                if (update == null)
                {
                    Plugin.Log.LogInfo("GeneralImprovements found, but not its HUD update: its HP number won't show phantom hits.");
                    return;
                }
                ShownHealthSwap.Patch(harmony, update);
                Plugin.Log.LogInfo("GeneralImprovements found: phantom hits show on its HP number.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("GeneralImprovements support skipped: " + ex.Message);
            }
        }
    }
}
