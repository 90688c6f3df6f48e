using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Sanity.Symptoms
{
    // A monster the sound symptoms can imitate: how to recognise its AI and which of
    // its sounds may be played.
    internal sealed class MonsterEntry
    {
        public string Name;
        /// <summary>
        /// Checked in array order by Find, which returns the first entry whose test is true.
        /// </summary>
        public Func<EnemyAI, bool> Is;
        public MonsterSound[] Sounds;

    }

    // One sound an enemy makes (an AudioClip[] pool), and optionally the AudioSource
    // field that plays it, with how often, how far apart, how loud and at what pitch.
    internal sealed class MonsterSound
    {
        public string Name;
        /// <summary>
        /// May give null, for example when the enemy is another type or has no clip.
        /// </summary>
        public Func<EnemyAI, AudioClip[]> Clips;
        public Func<EnemyAI, AudioSource> Source;
        /// <summary>
        /// Both ends of each range below are inclusive bounds for a random pick per play.
        /// </summary>
        public int MinCount = 1, MaxCount = 1;
        public float MinGap = 10, MaxGap = 15;
        public bool GapAfterClip;
        public float MinVolume = 0.8f, MaxVolume = 1.0f;
        public float MinPitch = 0.85f, MaxPitch = 1.0f;
    }
}
