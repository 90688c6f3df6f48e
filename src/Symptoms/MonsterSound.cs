using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Sanity.Symptoms
{
    /// <summary>
    /// A sound a monster makes: its own stock clips on its own voice, within a pitch and
    /// volume range. A sound with a MaxCount greater than 1 is a run of several clips,
    /// MinGap..MaxGap apart; GapAfterClip says whether the gap follows the end of a clip.
    /// </summary>
    internal sealed class MonsterSound
    {
        internal string Name = "";
        /// <summary>
        /// Returns no clips until a sound sets its own.
        /// </summary>
        internal Func<EnemyAI, AudioClip[]> Clips = _ => null;               // the monster's own stock sounds
        /// <summary>
        /// Plays on the monster's voice source unless a sound names another.
        /// </summary>
        internal Func<EnemyAI, AudioSource> Source = ai => ai.creatureVoice;
        internal int MinCount = 1;
        internal int MaxCount = 1;
        internal float MinPitch = 0.94f;
        internal float MaxPitch = 1.06f;
        internal float MinVolume = 0.82f;
        internal float MaxVolume = 1f;
        /// <summary>
        /// A count range above one makes the sound a run of clips with gaps between.
        /// </summary>
        internal bool Rhythmic => MaxCount > 1;
        internal float MinGap = 10f;
        internal float MaxGap = 15f;
        internal bool GapAfterClip;
    }

    internal sealed class MonsterEntry
    {
        internal string Name = "";
        internal Func<EnemyAI, bool> Is = _ => false;
        internal MonsterSound[] Sounds = Array.Empty<MonsterSound>();
    }
}
