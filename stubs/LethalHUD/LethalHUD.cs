// Stand-in for the LethalHUD mod: its health number, its health bar and its red-tick routine each
// read the local player's health into what they show, refreshed every frame by its plugin, and a
// hit shakes its number.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;

namespace LethalHUD
{
    [BepInPlugin("LethalHUD", "LethalHUD", "1.0.0")]
    public class LethalHudPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            HUD.PlayerHPDisplay.UpdateNumber();
            CustomHUD.CustomHealthBar.UpdateFromPlayer(Local());
            StartCoroutine(Patches.HUDManagerPatch.ApplySelfRedAfterTick());
        }

        internal static PlayerControllerB Local() =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        public override string ToString() =>
            $"LethalHUD: number {HUD.PlayerHPDisplay.Number}, bar {CustomHUD.CustomHealthBar.Health}, red tick {Patches.HUDManagerPatch.RedHealth}, shakes {HUD.PlayerHPDisplay.Shakes}";
    }
}

namespace LethalHUD.HUD
{
    public static class PlayerHPDisplay
    {
        public static int Number = 100;
        public static int Shakes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateNumber()
        {
            PlayerControllerB player = LethalHudPlugin.Local();
            if (player != null) Number = player.health;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShakeOnHit(PlayerControllerB player) => Shakes++;
    }
}

namespace LethalHUD.CustomHUD
{
    public static class CustomHealthBar
    {
        public static int Health = 100;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateFromPlayer(PlayerControllerB player)
        {
            if (player != null) Health = player.health;
        }
    }
}

namespace LethalHUD.Patches
{
    public static class HUDManagerPatch
    {
        public static int RedHealth = 100;

        // A tick later, the health the red overlay follows.
        public static IEnumerator ApplySelfRedAfterTick()
        {
            yield return null;
            PlayerControllerB player = LethalHudPlugin.Local();
            if (player != null) RedHealth = player.health;
        }
    }
}
