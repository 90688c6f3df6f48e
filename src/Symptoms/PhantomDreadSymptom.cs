using GameNetcodeStuff;
using UnityEngine;

namespace Sanity.Symptoms
{
    // The stronger fear spike for the breaking tier: the same fake jump as phantom fear,
    // to a higher peak, and reported to the director as a dread peak once it played.
    internal sealed class PhantomDreadSymptom : PhantomFearSymptom
    {
        internal override string Name => "Phantom dread";
        internal override string ConfigKey => "PhantomDread";
        internal override SanityTier MinTier => SanityTier.Breaking;
        internal override float BaseWeight => 0.5f;
        internal override float RecoverySeconds => 300f;
        /// <summary>
        /// Dread keeps the base gates and shared gap, but spikes to 0.9 instead of 0.6.
        /// </summary>
        protected override float Peak => 0.9f;
        protected override string EventName => "PHANTOM_DREAD";

        internal override bool TryPlay(PlayerControllerB player, SanityTier tier)
        {
            // The dread report only follows a spike that actually played, so a refused jump never
            // counts as a peak.
            bool played = base.TryPlay(player, tier);
            if (played) SanityDirector.Peak("dread");
            return played;
        }
    }
}
