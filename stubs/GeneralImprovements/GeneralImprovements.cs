// Stand-in for the GeneralImprovements mod: its HUD update shows the local player's health as an
// HP number, every frame.
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;

namespace GeneralImprovements
{
    [BepInPlugin("ShaosilGaming.GeneralImprovements", "GeneralImprovements", "1.0.0")]
    public class GeneralImprovementsPlugin : BaseUnityPlugin
    {
        private void Update() => Patches.HUDManagerPatch.Update();

        public override string ToString() => $"GeneralImprovements: HP {Patches.HUDManagerPatch.HpNumber}";
    }
}

namespace GeneralImprovements.Patches
{
    public static class HUDManagerPatch
    {
        public static int HpNumber = 100;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player != null) HpNumber = player.health;
        }
    }
}
