/*
 * Draws a debug overlay in the screen's top-left corner from a hidden host object that survives
 * scene loads. It shows a line of sanity state and a line of symptom odds, and two more lines
 * while the presence symptom is active.
 */
using GameNetcodeStuff;
using Sanity.Symptoms;
using UnityEngine;

namespace Sanity
{
    // Prints the situation and the running rate in the corner, for verifying.
    internal sealed class SanityReadout : MonoBehaviour
    {
        /// <summary>
        /// Each call adds another host, and so another copy of the overlay.
        /// </summary>
        internal static void Create()
        {
            GameObject host = new GameObject("Sanity.Readout");
            host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(host);
            host.AddComponent<SanityReadout>();
        }

        private void OnGUI()
        {
            // The setting is read on every GUI pass, so turning it off hides the overlay at once.
            if (!Plugin.ShowReadout.Value) return;

            float fear = StartOfRound.Instance != null ? StartOfRound.Instance.fearLevel : 0f;
            string disabled = Plugin.ModEnabled.Value ? "" : "   [MOD OFF]";

            GUI.Label(new Rect(10f, 10f, 600f, 25f),
                string.Format("Sanity: {0:F1} ({1})   rate: {2:F2}   fear: {3:F2}{4}", SanityMeter.Value, SanityMeter.Tier, SanityMeter.Rate, fear, disabled));

            // How likely this frame is to bring a symptom.
            float chance = SanityDirector.ChancePerSecond;
            // A gap above 9000 seconds counts as no symptom yet and shows as a dash.
            string ago = SanityDirector.SecondsSinceLast > 9000f ? "-" : string.Format("{0:F0}s ago", SanityDirector.SecondsSinceLast);
            // The per-second chance times 60 gives the rough count per minute, so 0.025/s shows as
            // ~1.5/min.
            GUI.Label(new Rect(10f, 30f, 600f, 25f), string.Format("Symptom chance: {0:F3}/s (~{1:F1}/min)   last: {2} ({3})", chance, chance * 60f, SanityDirector.LastSymptom, ago));

            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The presence lines need a local player to pass to DebugState.
            if (player != null && PresenceSymptom.Active)
            {
                GUI.Label(new Rect(10f, 50f, 900f, 25f), "Presence: " + PresenceSymptom.DebugState(player));
                GUI.Label(new Rect(10f, 70f, 900f, 25f), "  did: " + PresenceSymptom.LastNotes);
            }
        }
    }
}
