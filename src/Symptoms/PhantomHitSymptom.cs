/*
 * Fakes damage on the local player's health display by keeping a static count of HP shown as lost,
 * which Shown and TryGetShownHealth subtract from real health. Start checks readiness, plans hit
 * sizes with PlanHits, optionally plays a nearby cause sound, and hands the Run coroutine to
 * PhantomAudio. Run waits the lead, then for each hit raises lost, refreshes the HUD, plays the
 * damage sound, shakes the camera and flinches, spiking fear on the first hit. The playing flag
 * blocks overlapping runs until Run's finally clears it, and Watch lets lost creep back one HP per
 * step once neither a phantom nor a real hit is recent.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Sanity.Compat;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Sanity.Symptoms;

/// <summary>
///     A fake hit: one to three hits (one more when breaking) take HP off the HUD's health
///     bar only, each with the damage sound, a camera shake and a flinch.
///     <para />
///     The bar never shows less than a fixed floor, and the HP shown as lost creeps back
///     once neither a phantom nor a real hit has landed for a while.
/// </summary>
internal sealed class PhantomHitSymptom : Symptom
{
    /// <summary>
    /// Odds for one, two and three hits; PickCount subtracts them in turn from a uniform roll, so a
    /// roll of 0.5 leaves 0.20, then -0.25, giving two hits.
    /// </summary>
    private static readonly float[] HitCountOdds = { 0.30f, 0.45f, 0.25f };

    private const int MinDamage = 8;
    private const int MaxDamage = 15;
    /// <summary>
    /// Floor under which Shown never pushes the display.
    /// </summary>
    private const int LowestShownHealth = 26;

    // A beat between hits.
    private const float MinSpacing = 0.7f;
    private const float MaxSpacing = 1.3f;

    // No phantom hit this soon after real damage.
    private const float RealDamageQuietSeconds = 30f;

    private const float HighFear = 0.40f;

    /// <summary>
    /// Fear level FearSpike raises to on the first hit; CantPlayReason refuses at HighFear or
    /// above.
    /// </summary>
    private const float HitFear = 0.45f;

    // The cause sound plays this far ahead of the first hit.
    private const float CauseLead = 0.5f;
    private const float CauseMinDistance = 2f;
    private const float CauseMaxDistance = 3.5f;
    private const float FlinchSyncHold = 1.2f;
    /// <summary>
    /// Quiet needed after the later of the last phantom hit and the last real damage before lost
    /// starts creeping back.
    /// </summary>
    private const float HoldSeconds = 10f;
    /// <summary>
    /// One HP returns per step, so 20 HP shown as lost takes about 4 s once creeping starts.
    /// </summary>
    private const float CreepSeconds = 0.2f;

    /// <summary>
    /// Starts far in the past so the first quiet check counts as long quiet.
    /// </summary>
    private static float lastHitAt = -9999f;
    /// <summary>
    /// Set in Start before the coroutine runs and cleared in Run's finally, or in Start if the
    /// coroutine never starts.
    /// </summary>
    private static bool playing;
    /// <summary>
    /// Only used as the source for the chain trigger once hits land; all other state is static and
    /// shared.
    /// </summary>
    private static PhantomHitSymptom instance;
    private static int lost;
    private static float nextCreep;
    /// <summary>
    /// Largest lost since the last full heal, reported when creeping back finishes.
    /// </summary>
    private static int lostAtPeak;

    // Until this time, animation sync holds off so the flinch plays out.
    private static float flinchUntil = -9999f;

    internal PhantomHitSymptom()
    {
        instance = this;
    }

    /// <summary>
    /// Clamps lost as a side effect, so the debt shrinks permanently: real 40 with lost 20 sets
    /// lost to 14 and returns 26; real 20 with lost 5 sets lost to 0 and returns 20.
    /// </summary>
    internal static int Shown(int real)
    {
        if (lost <= 0) return real;
        if (real - lost < LowestShownHealth) lost = Mathf.Max(0, real - LowestShownHealth);
        return real - lost;
    }

    /// <summary>
    /// Substitutes only for the living local player; shown defaults to real health and the result
    /// is true only when the two differ.
    /// </summary>
    internal static bool TryGetShownHealth(PlayerControllerB player, out int shown)
    {
        shown = player.health;
        var manager = GameNetworkManager.Instance;
        if (lost <= 0 || player.isPlayerDead || manager == null || player != manager.localPlayerController)
            return false;
        shown = Shown(player.health);
        return shown != player.health;
    }

    internal static int Lost => lost;

    internal static bool HoldAnimationSync => Time.time < flinchUntil;

    internal static string DebugState
    {
        get
        {
            if (lost > 0)
            {
                // Same quiet rule Watch uses to decide between holding and creeping.
                var how = Mathf.Min(Time.time - lastHitAt, SanityMeter.SecondsSinceDamage) < HoldSeconds ? "holding" : "creeping back";
                return playing
                    ? FormattableString.Invariant($"{lost} HP shown as lost (hits landing)")
                    : FormattableString.Invariant($"{lost} HP shown as lost, {how}");
            }

            return "";
        }
    }

    internal override string Name => "Phantom hit";

    internal override string ConfigKey => "PhantomHit";

    internal override string Family => "body";

    internal override SanityTier MinTier => SanityTier.Disturbed;

    internal override float BaseWeight => 0.8f;

    internal override float RecoverySeconds => 180f;

    /// <summary>
    /// An empty string means the symptom can play.
    /// </summary>
    internal override string CantPlayReason(PlayerControllerB player)
    {
        if (StartOfRound.Instance == null || HUDManager.Instance == null) return "no round";
        if (playing) return "already running";
        if (player.isPlayerDead) return "dead";
        var shown = Shown(player.health);
        // Shown 33 leaves room 7, below one minimum hit, so it refuses; 34 is the least that
        // passes.
        if (shown - LowestShownHealth < MinDamage)
            return FormattableString.Invariant($"health: {shown} shown (needs {LowestShownHealth + MinDamage} or more)");
        if (SanityMeter.SecondsSinceDamage < RealDamageQuietSeconds)
            return FormattableString.Invariant($"recent damage: {SanityMeter.SecondsSinceDamage:F0} s ago (needs {RealDamageQuietSeconds:F0})");
        if (StartOfRound.Instance.fearLevel >= HighFear)
            return FormattableString.Invariant($"fear: {StartOfRound.Instance.fearLevel:F2} (needs below {HighFear})");
        return "";
    }

    internal override bool TryPlay(PlayerControllerB player, SanityTier tier)
    {
        return Start(player, tier, true, "");
    }

    /// <summary>
    /// withCause picks whether a cause sound plays and a 0.5 s or 0.1 s lead; without it, why is
    /// logged as the cause.
    /// </summary>
    internal bool Start(PlayerControllerB player, SanityTier tier, bool withCause, string why)
    {
        var hud = HUDManager.Instance;
        if (hud == null || playing || player.isPlayerDead)
        {
            LastFailure = "HUD not ready or a phantom hit is already running";
            return false;
        }

        // Breaking adds one hit before PlanHits trims the count to fit the room above the floor.
        var hits = PlanHits(Shown(player.health), tier == SanityTier.Breaking);
        if (hits == null)
        {
            LastFailure = "health too low for a phantom hit";
            return false;
        }

        var total = 0;
        foreach (var damage in hits) total += damage;
        var before = Shown(player.health);
        // Set before starting the coroutine so a second call in the meantime is refused.
        playing = true;
        var cause = withCause ? PlayCause(player) : why;
        Telemetry.Event("PHANTOM_HIT", hits.Length,
            FormattableString.Invariant($"x{hits.Length} hits {string.Join("/", hits)} = {total} (shown {before} -> {before - total}, real {player.health}) cause {cause}"));
        if (!PhantomAudio.Run(Run(player, hud, hits, tier == SanityTier.Breaking, withCause ? CauseLead : 0.1f)))
        {
            // The coroutine never ran, so its finally cannot clear the flag.
            playing = false;
            LastFailure = "nothing to run it on";
            return false;
        }

        return true;
    }

    /// <summary>
    /// ResetDay and ClearLost drop the debt at once, without the healed event Watch sends.
    /// </summary>
    internal override void ResetDay()
    {
        lost = 0;
        lostAtPeak = 0;
    }

    internal override void Watch(PlayerControllerB player)
    {
        if (lost <= 0 || playing) return;
        var hud = HUDManager.Instance;
        if (hud == null || player.isPlayerDead) return;
        var quiet = Mathf.Min(Time.time - lastHitAt, SanityMeter.SecondsSinceDamage);
        if (quiet < HoldSeconds)
        {
            // Pushing nextCreep forward while quiet makes the first step come CreepSeconds after
            // the hold ends.
            nextCreep = Time.time + CreepSeconds;
            return;
        }

        if (Time.time < nextCreep) return;
        nextCreep = Time.time + CreepSeconds;
        lost--;
        // Refreshes the HUD after each one-HP step so the bar follows the smaller debt.
        hud.UpdateHealthUI(player.health, false);
        if (lost <= 0)
        {
            Telemetry.Event("PHANTOM_HIT_HEALED", lostAtPeak, FormattableString.Invariant($"{lostAtPeak} crept back; health shown {player.health} (real)"));
            lostAtPeak = 0;
        }
    }

    internal static void ClearLost()
    {
        lost = 0;
        lostAtPeak = 0;
    }

    private static string PlayCause(PlayerControllerB player)
    {
        // Another phantom sound takes precedence; the returned text is only used for telemetry.
        if (PhantomAudio.IsPlaying) return "none (another phantom sound playing)";
        var ok = PhantomSoundSymptom.PlayCloseOneShot(player, CauseMinDistance, CauseMaxDistance, out var kind, out _);
        return !ok ? "none" : kind;
    }

    /// <summary>
    /// Room 24 keeps three hits since 3 × 8 fits; rolls 12/14/9 total 35, then trimming from the
    /// last gives 8/8/8 = 24. The count loop guarantees trimming to minimums always fits the room,
    /// and null means not even one minimum hit fits.
    /// </summary>
    private static int[] PlanHits(int shown, bool breaking)
    {
        var room = shown - LowestShownHealth;
        var count = PickCount() + (breaking ? 1 : 0);
        while (count > 0 && count * MinDamage > room) count--;
        if (count == 0) return null;
        var hits = new int[count];
        var total = 0;
        for (var i = 0; i < count; i++)
        {
            hits[i] = Random.Range(MinDamage, MaxDamage + 1);
            total += hits[i];
        }

        for (var i = count - 1; i >= 0 && total > room; i--)
        {
            var cut = Mathf.Min(hits[i] - MinDamage, total - room);
            hits[i] -= cut;
            total -= cut;
        }

        return hits;
    }

    private static int PickCount()
    {
        var roll = Random.value;
        for (var i = 0; i < HitCountOdds.Length; i++)
        {
            roll -= HitCountOdds[i];
            if (roll <= 0f) return i + 1;
        }

        // Reached only if float rounding leaves the roll above zero after all three odds.
        return 2;
    }

    private static IEnumerator Run(PlayerControllerB player, HUDManager hud, int[] hits, bool breaking, float lead)
    {
        // Health at start; any drop below it, death or leaving the moon stops the run, and HP
        // already added to lost stays.
        var real = player.health;
        var ended = "landed";
        try
        {
            var waited = 0f;
            // Steps frame by frame so the cause sound leads the first hit.
            while (waited < lead)
            {
                yield return null;
                waited += Time.deltaTime;
            }

            for (var i = 0; i < hits.Length; i++)
            {
                if (Interrupted(player, real))
                {
                    ended = "stopped by real damage, death or leaving";
                    yield break;
                }

                // Raised before the HUD refresh so anything reading Shown during it sees this hit.
                lost += hits[i];
                lostAtPeak = Mathf.Max(lostAtPeak, lost);
                lastHitAt = Time.time;
                hud.SetCracksOnVisor(player.health);
                hud.UpdateHealthUI(player.health, true);
                LethalHudCompat.OnFakeHit(player);
                var round = StartOfRound.Instance;
                if (round != null && round.damageSFX != null) hud.UIAudio.PlayOneShot(round.damageSFX);
                // The last hit of a breaking run gets a small shake, every other hit a big one.
                hud.ShakeCamera(breaking && i == hits.Length - 1 ? ScreenShakeType.Small : ScreenShakeType.Big);
                Flinch(player, hits[i]);
                if (i == 0) FearSpike(player);

                // No gap after the last hit; during a gap, interruption is checked every frame.
                var gap = i < hits.Length - 1 ? Random.Range(MinSpacing, MaxSpacing) : 0f;
                for (var waiting = 0f; waiting < gap; waiting += Time.deltaTime)
                {
                    if (Interrupted(player, real))
                    {
                        ended = "stopped by real damage, death or leaving";
                        yield break;
                    }

                    yield return null;
                }
            }

            // Reached only when every hit landed, since an interruption leaves by yield break.
            if (breaking) SanityDirector.Peak("phantom hits");
            if (instance != null) Chains.Trigger(instance, "landed", Vector3.zero, Vector3.zero);
        }
        finally
        {
            // Runs on completion, on yield break, or if the coroutine is disposed early; the
            // player null checks keep the end event from throwing.
            playing = false;
            Telemetry.Event("PHANTOM_HIT_END", lost,
                FormattableString.Invariant($"{ended}; health shown {Shown(player != null ? player.health : 0)} real {(player != null ? player.health : 0)}"));
        }
    }

    /// <summary>
    ///     The damage flinch: a sprint drain on bigger hits, the body animator's Damage
    ///     trigger when no other animation holds the body, and a quick special animation.
    /// </summary>
    private static void Flinch(PlayerControllerB player, int damage)
    {
        // Hits of 10 or more add damage/125 to the sprint meter, e.g. 15 adds 0.12, clamped to
        // 0..1.
        if (damage >= 10) player.sprintMeter = Mathf.Clamp(player.sprintMeter + damage / 125f, 0f, 1f);
        if (player.playerBodyAnimator == null) return;
        // Set before the animation calls so HoldAnimationSync covers the whole flinch.
        flinchUntil = Time.time + FlinchSyncHold;
        if (!player.inSpecialInteractAnimation && !player.twoHandedAnimation)
            player.playerBodyAnimator.SetTrigger("Damage");
        player.specialAnimationWeight = 1f;
        player.PlayQuickSpecialAnimation(MinSpacing);
    }

    /// <summary>
    ///     Raises fear to HitFear unless it is already that high, flagged so the sanity
    ///     meter knows the jump came from a phantom hit.
    /// </summary>
    private static void FearSpike(PlayerControllerB player)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.fearLevel >= HitFear) return;
        // The flag is on only around the call, and finally clears it even if JumpToFearLevel
        // throws.
        SanityMeter.PhantomJump = true;
        try
        {
            player.JumpToFearLevel(HitFear);
        }
        finally
        {
            SanityMeter.PhantomJump = false;
        }

        SanityMeter.NotePhantomJump();
    }

    private static bool Interrupted(PlayerControllerB player, int real)
    {
        // A null player also counts as interrupted, so Run ends instead of touching it.
        return player == null || player.isPlayerDead || player.health < real || !SanityMeter.OnMoon;
    }
}
