// Stand-in for the engine's audio (UnityEngine.AudioSource, AudioClip, AudioListener,
// AudioLowPassFilter, AnimationCurve): the device prints what plays - the clip, the source object's
// name and position, volume and pitch. The other settings are plain fields.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AnimationCurve { }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>
        /// This stub sets only the name and a length of lengthSamples / frequency seconds, so 44100
        /// samples at 44100 Hz is 1 s. Channels and stream are ignored and no sample data exists,
        /// unlike Unity.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = lengthSamples / (float)frequency };
    }

    public class AudioListener : Behaviour { }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public class AudioSource : Behaviour
    {
        private AnimationCurve rolloff = new AnimationCurve();

        public float volume = 1f;
        public float pitch = 1f;
        public bool mute;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public float spread;
        public int priority = 128;
        public float reverbZoneMix = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (mute || clip == null) return;
            Console.WriteLine(FormattableString.Invariant(
                $"[sound {Time.time:F1}s] {clip.name} from {gameObject.name} at {transform.position} volume {volume * volumeScale:F2} pitch {pitch:F2} range {minDistance:F1}-{maxDistance:F1}m"));
        }

        // Silences what this source is playing.
        public void Stop() => Console.WriteLine(FormattableString.Invariant($"[sound {Time.time:F1}s] {gameObject.name} stopped"));

        /// <summary>
        /// This stub keeps one curve for every type, so GetCustomCurve returns the last curve set
        /// whatever type is asked, unlike Unity, which keeps a separate curve per type.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloff = curve;

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloff;
    }
}
