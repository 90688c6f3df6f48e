using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using GameNetcodeStuff;
using Sanity.Symptoms;

namespace Sanity
{
    /// <summary>
    /// Phantom monster sounds played at a series of positions around the player, on sources copied from a
    /// template and stretched by <see cref="Closer"/> so they carry further than the original.
    /// </summary>
    internal sealed class PhantomAudio : MonoBehaviour
    {
        private static PhantomAudio instance;

        internal const float CloserFactor = 1.8f;

        /// <summary>Live multiplier on <see cref="CloserFactor"/>.</summary>
        internal static ConfigEntry<float> Loudness;

        /// <summary>
        /// The config value is clamped to 0.25 through 4, so the stretch runs from 0.45 to 7.2.
        /// Without a config it is 1.8.
        /// </summary>
        internal static float Closer => CloserFactor * (Loudness != null ? Mathf.Clamp(Loudness.Value, 0.25f, 4f) : 1f);

        internal static bool IsPlaying { get; private set; }

        /// <summary>
        /// Runs a coroutine on the component's host if there is one.
        /// </summary>
        internal static bool Run(IEnumerator routine)
        {
            if (instance == null) return false;
            instance.StartCoroutine(routine);
            return true;
        }

        internal static void Create()
        {
            var host = new GameObject("Sanity.PhantomAudio");
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            instance = host.AddComponent<PhantomAudio>();
        }

        // Claims the single playback slot for a caller that plays its own sound; Release gives it back.
        internal static bool TryClaim()
        {
            // Only one phantom sound plays at a time; a caller that claims the slot must call
            // Release, or every later Play fails.
            if (instance == null || IsPlaying) return false;
            IsPlaying = true;
            return true;
        }

        internal static void Release() => IsPlaying = false;

        internal static bool Play(PlayerControllerB player, MonsterSound sound, AudioClip[] clips, AudioSource template, Vector3[] positions)
        {
            // Throws if clips or positions is null.
            if (instance == null || IsPlaying || clips.Length == 0 || positions.Length == 0) return false;
            IsPlaying = true;
            instance.StartCoroutine(instance.PlayMonster(player, sound, clips, template, positions));
            return true;
        }

        /// <summary>
        /// A source on its own object at <paramref name="position"/>, carrying the template's settings with
        /// louder-by-design range and the occlusion filter a wall-crossing listen needs.
        /// </summary>
        internal static AudioSource CreateSource(string name, AudioSource template, Vector3 position, bool louder = true, float extra = 1f)
        {
            var host = new GameObject(name);
            host.transform.position = position;

            var source = host.AddComponent<AudioSource>();
            CopySettings(template, source);
            // Extra can only widen the stretch further, never narrow it below Closer.
            if (louder) Stretch(source, Closer * Mathf.Max(1f, extra));

            // Speech from another corridor should be muffled, not silent: let the game's occlusion component
            // drive a filter between it and the listener. Only when the template would have had one, so stock
            // templates found without it keep their behaviour.
            var sourceOcclusion = template != null ? template.GetComponent<OccludeAudio>() : null;
            if (sourceOcclusion != null)
            {
                var filter = host.AddComponent<AudioLowPassFilter>();
                // Set before OccludeAudio runs so the first frame is not unfiltered.
                filter.cutoffFrequency = StartingCutoff(position, source.maxDistance);

                var occlusion = host.AddComponent<OccludeAudio>();
                occlusion.useReverb = sourceOcclusion.useReverb;
            }

            return source;
        }

        private IEnumerator PlayMonster(PlayerControllerB player, MonsterSound sound, AudioClip[] clips,
                                        AudioSource template, Vector3[] positions)
        {
            GameObject host = null;
            float started = Time.time;
            try
            {
                var source = CreateSource("Sanity.PhantomSound", template, positions[0]);
                host = source.gameObject;

                AudioClip lastClip = null;
                for (int i = 0; i < positions.Length; i++)
                {
                    // Checked before each position, and during every wait, so a sound stops within
                    // a frame once the player is gone.
                    if (Gone(player)) yield break;
                    host.transform.position = positions[i];

                    var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
                    if (clip != null)
                    {
                        source.pitch = UnityEngine.Random.Range(sound.MinPitch, sound.MaxPitch);
                        source.PlayOneShot(clip, UnityEngine.Random.Range(sound.MinVolume, sound.MaxVolume));
                        lastClip = clip;
                    }

                    if (i < positions.Length - 1)
                    {
                        float gap = UnityEngine.Random.Range(sound.MinGap, sound.MaxGap);

                        // A click is short; a throat-clear is not.
                        if (sound.GapAfterClip && clip != null) gap += clip.length / Mathf.Max(0.1f, source.pitch);
                        for (float waited = 0f; waited < gap; waited += Time.deltaTime)
                        {
                            yield return null;
                            if (Gone(player)) yield break;
                        }
                    }
                }

                // The last clip may still be sounding after the gap closed; don't unload it under the source.
                float tail = (lastClip != null ? lastClip.length / Mathf.Max(0.1f, source.pitch) : 0f) + 0.25f;
                for (float waited = 0f; waited < tail; waited += Time.deltaTime)
                {
                    yield return null;
                    if (Gone(player)) yield break;
                }
            }
            finally
            {
                // The finally block also runs when the coroutine returns early with yield break,
                // so the slot is always freed and the end event always logged.
                if (host != null) Destroy(host);
                IsPlaying = false;

                float lived = Time.time - started;
                Telemetry.Event("PHANTOM_SOUND_END", lived, sound.Name + " lasted " + lived.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "s");
            }
        }

        /// <summary>
        /// A sound that survived into the ship (or past the body that called it) is behaviour caused somewhere
        /// that no longer exists, which looks exactly like the mod inventing things.
        /// </summary>
        private static bool Gone(PlayerControllerB player)
        {
            var startOfRound = StartOfRound.Instance;
            return player == null || player.isPlayerDead || !SanityMeter.OnMoon ||
                   (startOfRound != null && startOfRound.shipIsLeaving);
        }

        // The low-pass cutoff a new source starts with before OccludeAudio takes over: unfiltered with a clear
        // line to the listener, lower the further away it is behind a wall.
        private static float StartingCutoff(Vector3 position, float maxDistance)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.audioListener == null) return 10000f;

            Vector3 listener = startOfRound.audioListener.transform.position;

            // A blocked straight line approximates "the emitter is behind a wall".
            if (!Physics.Linecast(position, listener, 256, QueryTriggerInteraction.Ignore)) return 10000f;

            float distance = Vector3.Distance(listener, position);
            // Every half of maxDistance counts as one wall. For example, 30 m away with
            // maxDistance 40 is 1.5 walls, so 2500 / 1.5 ≈ 1667 Hz, which stays within 900–4000.
            float walls = distance / (Mathf.Max(1f, maxDistance) / 2f);
            return Mathf.Clamp(2500f / walls, 900f, 4000f);
        }

        /// <summary>Widens an AudioSource's falloff while keeping its shape, for sounds that should carry far.</summary>
        private static void Stretch(AudioSource source, float factor)
        {
            // A factor of about one is left alone, so the template's volume is kept.
            if (Mathf.Abs(factor - 1f) <= 0.001f) return;
            source.minDistance *= factor;
            source.maxDistance *= factor;
            // Full volume is used because the widened range now does the work of making the sound
            // carry.
            source.volume = 1f;
        }

        private static void CopySettings(AudioSource from, AudioSource to)
        {
            to.playOnAwake = false;
            to.loop = false;
            to.spatialBlend = 1f;

            // With no template, a plain 3D log-rolloff source from 2 to 40 m is used.
            if (from == null)
            {
                to.rolloffMode = AudioRolloffMode.Logarithmic;
                to.minDistance = 2f;
                to.maxDistance = 40f;
                return;
            }

            to.outputAudioMixerGroup = from.outputAudioMixerGroup;
            // A template that is near silent would make the copy inaudible, so it gets full volume
            // instead.
            to.volume = from.volume > 0.05f ? from.volume : 1f;

            to.rolloffMode = from.rolloffMode;
            to.minDistance = from.minDistance;
            to.maxDistance = from.maxDistance;
            to.dopplerLevel = from.dopplerLevel;
            to.spread = from.spread;
            to.priority = from.priority;
            to.reverbZoneMix = from.reverbZoneMix;

            // A custom rolloff only keeps its shape if the curve is copied as well.
            if (from.rolloffMode == AudioRolloffMode.Custom)
                to.SetCustomCurve(AudioSourceCurveType.CustomRolloff, from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
    }
}
