/*
 * Fakes a walkie-talkie transmission on the local player's powered walkie, as if it came from
 * another living player who holds a powered walkie but is out of sight. CantPlayReason and TryPlay
 * both call FindSenders, which refills the shared senders list. TryPlay then picks a sender,
 * chooses the content by tier and hands the Transmit coroutine to PhantomAudio.Run. The static
 * playing flag blocks a second transmission until Transmit's finally block clears it, and
 * deathStaticUsedToday allows death static only once until ResetDay. Transmit checks Interrupted
 * every frame and, once it ends, watches for up to 20 seconds for the player to press their own
 * walkie.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Sanity.Symptoms
{
    // A fake transmission on the player's own powered walkie, implying a
    // teammate who holds a walkie out of sight. The clicks play through
    // the walkie's own speaker, the relayed content through its target.
    internal sealed class PhantomWalkieSymptom : Symptom
    {
        // A sender closer than this with a clear line of sight counts as seen.
        private const float SenderViewRadius = 15f;

        // ----- Transmitter clicks -----
        private const float ClickMinPitch = 0.94f;
        private const float ClickMaxPitch = 1.06f;
        /// <summary>
        /// Click draws pitch from the range above and volume from this range independently for each
        /// click.
        /// </summary>
        private const float ClickMinVolume = 0.82f;
        private const float ClickMaxVolume = 1f;
        // ----- Relayed content -----
        private const float RelayMaxVolume = 0.6f;
        private const float RelayRange = 6f;
        // ----- Uneasy: click, silence, click -----
        private const float UneasyMinSilence = 0.6f;
        private const float UneasyMaxSilence = 1.8f;
        /// <summary>
        /// Silence after the opening click before Steps or Faint content starts. Nothing uses the
        /// Uneasy range instead, and Close uses its own 0.2–0.5 s lead.
        /// </summary>
        private const float LeadMin = 0.3f;
        private const float LeadMax = 0.7f;
        // ----- Disturbed: steps or a faint monster -----
        private const float DisturbedMinContent = 2f;
        private const float DisturbedMaxContent = 4f;
        /// <summary>
        /// Footsteps repeat every 0.46–0.54 s, so a 3 s content window relays about six steps.
        /// </summary>
        private const float WalkInterval = 0.5f;
        private const float WalkJitter = 0.04f;
        private const float StepVolume = 0.6f;
        /// <summary>
        /// Distance passed to Relay for steps. At 0.5–1 the gain is 0.6·(1−d/9), about 0.57–0.53,
        /// and times StepVolume that gives about 0.34–0.32.
        /// </summary>
        private const float OwnStepsMinDistance = 0.5f;
        private const float OwnStepsMaxDistance = 1f;
        /// <summary>
        /// At 4–6 the Relay gain falls to about 0.33–0.20 before the sound's own volume is applied.
        /// </summary>
        private const float FaintMinDistance = 4f;
        private const float FaintMaxDistance = 6f;
        // ----- Breaking: a close monster, cut short, or death static -----
        private const float CloseMinDistance = 1f;
        /// <summary>
        /// At 1–2 the Relay gain is about 0.53–0.47, louder than Faint.
        /// </summary>
        private const float CloseMaxDistance = 2f;
        private const float CutMinSeconds = 0.6f;
        /// <summary>
        /// A Close clip is stopped after this many seconds, or after the clip's length if that is
        /// shorter.
        /// </summary>
        private const float CutMaxSeconds = 1.5f;
        /// <summary>
        /// Rolled only at Breaking, only while death static is unused today, and only if the walkie
        /// has a death clip.
        /// </summary>
        private const float DeathStaticChance = 0.25f;
        private const float DeathStaticMinWait = 0.8f;
        /// <summary>
        /// Lead silence between the opening click and the death clip.
        /// </summary>
        private const float DeathStaticMaxWait = 2.5f;
        private const float AfterStaticMin = 0.15f;
        /// <summary>
        /// Wait after the death clip before the release click.
        /// </summary>
        private const float AfterStaticMax = 0.35f;
        // Day fraction from which outside monsters join the pool.
        private const float SundownStart = 0.63f;
        // How long after a transmission a reply is still watched for.
        private const float ReplyWatchSeconds = 20f;

        /// <summary>
        /// Stores the symptom in the static instance so the static Transmit can pass it to
        /// Chains.Trigger. If several are constructed, the last one wins.
        /// </summary>
        internal PhantomWalkieSymptom()
        {
            instance = this;
        }

        internal override string Name { get { return "Phantom walkie"; } }
        internal override string ConfigKey { get { return "PhantomWalkie"; } }
        internal override string Family { get { return "sound"; } }
        /// <summary>
        /// TryPlay gives any tier other than Disturbed or Breaking the plain click-silence-click
        /// content.
        /// </summary>
        internal override SanityTier MinTier { get { return SanityTier.Uneasy; } }
        internal override float BaseWeight { get { return 0.8f; } }
        internal override float RecoverySeconds { get { return 150f; } }

        /// <summary>
        /// Set in TryPlay before Transmit starts. It is cleared by Transmit's finally block or by a
        /// failed Run, and being static it is shared across instances.
        /// </summary>
        private static bool playing;
        private static PhantomWalkieSymptom instance;
        /// <summary>
        /// Other players holding a powered walkie out of sight. Each FindSenders call rebuilds it,
        /// so a caller relies only on the list from its own call.
        /// </summary>
        private readonly List<GameNetcodeStuff.PlayerControllerB> senders = new List<GameNetcodeStuff.PlayerControllerB>();
        /// <summary>
        /// Scratch list so that a holder with several powered walkies is counted once.
        /// </summary>
        private readonly List<GameNetcodeStuff.PlayerControllerB> counted = new List<GameNetcodeStuff.PlayerControllerB>();
        /// <summary>
        /// Candidate monsters with one pair per catalog entry. TryPickMonster empties it as it
        /// draws from it.
        /// </summary>
        private readonly List<KeyValuePair<MonsterEntry, EnemyAI>> monsters = new List<KeyValuePair<MonsterEntry, EnemyAI>>();
        private static bool deathStaticUsedToday;

        /// <summary>
        /// Returns "" when the symptom can play, else the first failing reason. OwnWalkie is called
        /// twice to tell "no walkie" apart from "walkie off". FindSenders overwrites senders as a
        /// side effect. For example, two other holders both in view give spotted 2 with senders
        /// empty, which yields "all 2 in plain view".
        /// </summary>
        internal override string CantPlayReason(GameNetcodeStuff.PlayerControllerB player)
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.allPlayerScripts == null)
                return "no round";
            if (playing)
                return "already playing";
            if (OwnWalkie(player, false) == null)
                return "no walkie";
            if (OwnWalkie(player, true) == null)
                return "walkie off";
            if (player.speakingToWalkieTalkie)
                return "you're transmitting";
            if (SomeoneTransmitting(startOfRound))
                return "someone's talking";
            var spotted = FindSenders(player, startOfRound);
            if (spotted == 0)
                return "nobody else has a walkie on";
            // Some holders exist but every one of them passed the sight test.
            if (senders.Count == 0)
                return FormattableString.Invariant($"sender in view: all {spotted} in plain view");
            return "";
        }

        /// <summary>
        /// Returns false with LastFailure set when it cannot play. On success the coroutine is
        /// running and a PHANTOM_WALKIE telemetry event is logged.
        /// </summary>
        internal override bool TryPlay(GameNetcodeStuff.PlayerControllerB player, SanityTier tier)
        {
            var startOfRound = StartOfRound.Instance;
            var own = OwnWalkie(player, true);
            if (startOfRound == null || own == null || playing)
            {
                LastFailure = "no powered walkie on you, or one is already playing";
                return false;
            }
            // Senders are gathered again here rather than reused from CantPlayReason.
            if (FindSenders(player, startOfRound) == 0 || senders.Count == 0)
            {
                LastFailure = "nobody out of sight has a walkie on";
                return false;
            }
            // Click indexes its clip arrays without a length check and Relay needs target, so
            // empty or missing ones are rejected here.
            if (own.startTransmissionSFX == null || own.startTransmissionSFX.Length == 0
                || own.stopTransmissionSFX == null || own.stopTransmissionSFX.Length == 0
                || own.thisAudio == null || own.target == null)
            {
                LastFailure = "this walkie has no transmission sounds";
                return false;
            }

            // The integer Random.Range excludes its upper bound, so every sender from 0 to Count−1
            // can be picked.
            var sender = senders[UnityEngine.Random.Range(0, senders.Count)];
            // TryPickMonster keeps enemies whose isOutside differs from this flag, so monsters
            // come from the sender's side.
            var insideSender = sender.isInsideFactory;
            Content content = Content.Nothing;
            string monsterName = "";
            MonsterSound hostileSound = null;
            AudioClip[] hostileClips = null;
            // Disturbed is a coin flip between Steps and Faint. Faint needs a rhythmic monster
            // sound (softOnly), and without one it falls back to Steps.
            if (tier == SanityTier.Disturbed)
            {
                content = UnityEngine.Random.value < 0.5f ? Content.Steps : Content.Faint;
                if (content == Content.Faint
                    && !TryPickMonster(insideSender, true, out monsterName, out hostileSound, out hostileClips))
                    content = Content.Steps;
            }
            else if (tier == SanityTier.Breaking)
            {
                // Breaking tries death static first at 25%. Otherwise it tries a close monster
                // with any sound, and if none has clips it plays Steps.
                bool playingDeathStatic = !deathStaticUsedToday && own.playerDieOnWalkieTalkieSFX != null
                    && UnityEngine.Random.value < DeathStaticChance;
                if (playingDeathStatic)
                    content = Content.DeathStatic;
                else if (TryPickMonster(insideSender, false, out monsterName, out hostileSound, out hostileClips))
                    content = Content.Close;
                else
                    content = Content.Steps;
            }
            // The daily flag is set as soon as death static is chosen.
            if (content == Content.DeathStatic)
                deathStaticUsedToday = true;

            // Raised before the coroutine is handed over. Transmit's finally block lowers it
            // again, and so does a failed Run below.
            playing = true;
            if (!PhantomAudio.Run(Transmit(player, own, sender, content, hostileSound, hostileClips)))
            {
                playing = false;
                LastFailure = "nothing to run it on";
                return false;
            }
            var distance = Vector3.Distance(player.transform.position, sender.transform.position);
            // Label for telemetry only. For example, Steps on surface 2 reads "footsteps " plus
            // that surface's tag.
            var what = content == Content.Nothing ? "click"
                : content == Content.Steps ? "footsteps " + SurfaceName(startOfRound, sender.currentFootstepSurfaceIndex)
                : content == Content.Faint ? "faint " + monsterName + " " + (hostileSound != null ? hostileSound.Name : "")
                : content == Content.Close ? "close " + monsterName + " " + (hostileSound != null ? hostileSound.Name : "")
                : "death static";
            // The powered walkie was found in the inventory rather than in hand.
            var pocketed = player.currentlyHeldObjectServer != own;
            Telemetry.Event("PHANTOM_WALKIE", distance,
                FormattableString.Invariant($"{what} implied sender {sender.playerUsername} {distance:F0}m ({(insideSender ? "inside" : "outside")}) your walkie {(pocketed ? "pocketed" : "held")}"));
            return true;
        }

        internal override void ResetDay()
        {
            // Lets death static be chosen again on the next day.
            deathStaticUsedToday = false;
        }

        private enum Content
        {
            Nothing = 0,
            Steps = 1,
            Faint = 2,
            Close = 3,
            DeathStatic = 4,
        }

        // ----- The transmission itself -----
        // Every interruption ends it at once; the stop click only plays
        // when it ran to its end. Afterwards a reply is watched for.
        private static IEnumerator Transmit(GameNetcodeStuff.PlayerControllerB player,
            WalkieTalkie walkie, GameNetcodeStuff.PlayerControllerB sender, Content content,
            MonsterSound sound, AudioClip[] clips)
        {
            // "" means still running. Any other text is the reason the transmission ended, which
            // is logged and decides whether a reply is watched for.
            string ended = "";
            bool clickedOff = false;
            var started = Time.time;
            // The clicks set a pitch of their own on the walkie's source; its own pitch is put back
            // for the death clip and when the transmission ends.
            var pitch = walkie.thisAudio.pitch;
            try
            {
                Click(walkie, walkie.startTransmissionSFX);
                // Lead silence by content. For example, Nothing waits 0.6–1.8 s and then goes
                // straight to the release click.
                var wait = content == Content.Nothing ? UnityEngine.Random.Range(UneasyMinSilence, UneasyMaxSilence)
                    : content == Content.Close ? UnityEngine.Random.Range(0.2f, 0.5f)
                    : content == Content.DeathStatic ? UnityEngine.Random.Range(DeathStaticMinWait, DeathStaticMaxWait)
                    : UnityEngine.Random.Range(LeadMin, LeadMax);
                // Each pass yields first and then checks, so at least one frame passes and t sums
                // the frame times.
                var t = 0f;
                while (t < wait && ended == "")
                {
                    yield return null;
                    ended = Interrupted(player, walkie);
                    t += Time.deltaTime;
                }
                if (ended == "" && (content == Content.Steps || content == Content.Faint))
                {
                    // Absolute end time for the whole content phase, 2–4 s from now.
                    var end = Time.time + UnityEngine.Random.Range(DisturbedMinContent, DisturbedMaxContent);
                    while (ended == "" && Time.time < end)
                    {
                        float nextWalk;
                        if (content == Content.Steps)
                        {
                            // With no sender the first footstep surface is used.
                            int surface = sender != null ? sender.currentFootstepSurfaceIndex : 0;
                            Relay(walkie, FootstepClip(surface),
                                UnityEngine.Random.Range(OwnStepsMinDistance, OwnStepsMaxDistance), StepVolume);
                            nextWalk = WalkInterval + UnityEngine.Random.Range(-WalkJitter, WalkJitter);
                        }
                        else
                        {
                            var clip = clips != null && clips.Length != 0
                                ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
                            Relay(walkie, clip, UnityEngine.Random.Range(FaintMinDistance, FaintMaxDistance),
                                sound != null ? UnityEngine.Random.Range(sound.MinVolume, sound.MaxVolume) : 1f);
                            // GapAfterClip adds the clip's length so the next clip starts after
                            // this one ends. The result never drops below 0.12 s.
                            nextWalk = sound != null ? UnityEngine.Random.Range(sound.MinGap, sound.MaxGap) : 1f;
                            if (sound != null && sound.GapAfterClip && clip != null)
                                nextWalk += clip.length;
                            nextWalk = Mathf.Max(0.12f, nextWalk);
                        }
                        // The wait is clipped to the time left in the window. For example, a 0.5 s
                        // gap with 0.2 s left waits 0.2 s, and then the outer loop ends.
                        wait = Mathf.Min(nextWalk, Mathf.Max(0f, end - Time.time));
                        for (float w = 0f; w < wait && ended == ""; w += Time.deltaTime)
                        {
                            yield return null;
                            ended = Interrupted(player, walkie);
                        }
                    }
                }
                else if (ended == "" && content == Content.Close)
                {
                    var clip = clips != null && clips.Length != 0
                        ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
                    if (clip != null)
                    {
                        Relay(walkie, clip, UnityEngine.Random.Range(CloseMinDistance, CloseMaxDistance),
                            sound != null ? UnityEngine.Random.Range(sound.MinVolume, sound.MaxVolume) : 1f);
                        // The monster clip is cut at 0.6–1.5 s, or plays in full if it is shorter.
                        wait = Mathf.Min(UnityEngine.Random.Range(CutMinSeconds, CutMaxSeconds), clip.length);
                        t = 0f;
                        while (t < wait && ended == "")
                        { yield return null; ended = Interrupted(player, walkie); t += Time.deltaTime; }
                        // Stop halts everything playing on the target source, which cuts the
                        // relayed clip off.
                        if (ended == "" && walkie.target != null)
                            walkie.target.Stop(); // the voice cuts mid-clip
                    }
                }
                else if (ended == "" && content == Content.DeathStatic
                         && walkie.playerDieOnWalkieTalkieSFX != null)
                {
                    // The walkie's own pitch is restored so the death clip does not play at a
                    // click's random pitch.
                    walkie.thisAudio.pitch = pitch;
                    walkie.thisAudio.PlayOneShot(walkie.playerDieOnWalkieTalkieSFX);
                    // Death static reports a peak to SanityDirector and fires any chains tied to
                    // this symptom.
                    SanityDirector.Peak("death static");
                    if (instance != null) Chains.Trigger(instance, "death static");
                    wait = UnityEngine.Random.Range(AfterStaticMin, AfterStaticMax);
                    t = 0f;
                    while (t < wait && ended == "")
                    { yield return null; ended = Interrupted(player, walkie); t += Time.deltaTime; }
                }
                // The transmitter's release click
                if (ended == "" && walkie != null)
                {
                    Click(walkie, walkie.stopTransmissionSFX);
                    clickedOff = true;
                    ended = "finished";
                }
            }
            finally
            {
                // Runs when the try block ends, whether normally or through an exception. It frees
                // the flag, restores the pitch and logs how long the transmission lasted.
                playing = false;
                if (walkie != null && walkie.thisAudio != null) walkie.thisAudio.pitch = pitch;
                var duration = Time.time - started;
                Telemetry.Event("PHANTOM_WALKIE_END", duration,
                    FormattableString.Invariant($"{ended}{(clickedOff ? "" : " (no release click)")} after {duration:F1}s"));
            }

            // Pressing the walkie during the transmission counts as an immediate reply. Any other
            // ending starts the watch below.
            if (ended == "you pressed your walkie")
            {
                Telemetry.Event("PHANTOM_WALKIE_REPLY", 0f, "you pressed your walkie during it");
            }
            else
            {
                // Logs only the first press within 20 s. The watch stops early on death, on
                // leaving the moon or on a null player, and it keeps running after playing has
                // been cleared.
                var settled = Time.time;
                while (Time.time - settled < ReplyWatchSeconds)
                {
                    if (player == null || player.isPlayerDead || !SanityMeter.OnMoon)
                        break;
                    if (player.speakingToWalkieTalkie)
                    {
                        var dwell = Time.time - settled;
                        Telemetry.Event("PHANTOM_WALKIE_REPLY", dwell,
                            FormattableString.Invariant($"you pressed your walkie {dwell:F1}s after"));
                        break;
                    }
                    yield return null;
                }
            }
        }

        // Why the transmission must stop now, or "" to go on.
        private static string Interrupted(GameNetcodeStuff.PlayerControllerB player, WalkieTalkie walkie)
        {
            if (player == null || player.isPlayerDead)
                return "died";
            if (!SanityMeter.OnMoon)
                return "left the moon";
            // Covers the walkie being dropped, handed over or destroyed.
            if (walkie == null || walkie.playerHeldBy != player)
                return "walkie left your inventory";
            if (!walkie.isBeingUsed)
                return "walkie switched off";
            if (player.speakingToWalkieTalkie)
                return "you pressed your walkie";
            var startOfRound = StartOfRound.Instance;
            // Any controlled player speaking on a walkie ends it. The local player's own press is
            // caught one check earlier.
            if (startOfRound != null && SomeoneTransmitting(startOfRound))
                return "someone really transmitted";
            return "";
        }

        /// <summary>
        /// TryPlay ensures clips is non-empty. A null entry skips the click instead of failing.
        /// </summary>
        private static void Click(WalkieTalkie walkie, AudioClip[] clips)
        {
            var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip == null || walkie.thisAudio == null)
                return;
            // Pitch is a property of the AudioSource; Transmit puts the walkie's own back.
            walkie.thisAudio.pitch = UnityEngine.Random.Range(ClickMinPitch, ClickMaxPitch);
            walkie.thisAudio.PlayOneShot(clip, UnityEngine.Random.Range(ClickMinVolume, ClickMaxVolume));
        }

        // A relayed clip through the walkie's target, quieter with distance.
        private static void Relay(WalkieTalkie walkie, AudioClip clip, float distance, float volume)
        {
            if (clip == null || walkie.target == null)
                return;
            // Mathf.Lerp clamps its fraction, so the gain falls linearly from 0.6 at distance 0 to
            // 0 at 9 and beyond. For example, d = 5 gives about 0.27.
            var gain = Mathf.Lerp(RelayMaxVolume, 0f, distance / 9f);
            walkie.target.PlayOneShot(clip, gain * volume);
        }

        // ----- Wiring -----
        // The player's walkie: the one in hand, else the first in the inventory.
        private static WalkieTalkie OwnWalkie(GameNetcodeStuff.PlayerControllerB player, bool poweredOnly)
        {
            var held = player.currentlyHeldObjectServer as WalkieTalkie;
            if (held != null && (!poweredOnly || held.isBeingUsed))
                return held;
            if (player.ItemSlots == null)
                return null;
            foreach (var item in player.ItemSlots)
            {
                var walkie = item as WalkieTalkie;
                if (walkie != null && (!poweredOnly || walkie.isBeingUsed))
                    return walkie;
            }
            return null;
        }

        private static bool SomeoneTransmitting(StartOfRound startOfRound)
        {
            // The local player is included in this scan as well.
            foreach (var other in startOfRound.allPlayerScripts)
                if (other != null && other.isPlayerControlled && other.speakingToWalkieTalkie)
                    return true;
            return false;
        }

        // Counts other living players holding a powered walkie; those out
        // of sight are collected as possible senders.
        private int FindSenders(GameNetcodeStuff.PlayerControllerB player, StartOfRound startOfRound)
        {
            // Both lists are rebuilt on every call.
            senders.Clear();
            counted.Clear();
            var spotted = 0;
            foreach (var walkie in WalkieTalkie.allWalkieTalkies)
            {
                // Only powered walkies count, and their holders must be other living, controlled
                // players.
                var holder = walkie != null && walkie.isBeingUsed ? walkie.playerHeldBy : null;
                if (holder == null || holder == player || !holder.isPlayerControlled || holder.isPlayerDead)
                    continue;
                // One holder with several powered walkies is counted once, in sight or not.
                var already = false;
                foreach (var other in counted)
                    already |= other == holder;
                if (already)
                    continue;
                counted.Add(holder);
                spotted++;
                // Sight test to a point 1.4 units above the holder. It needs both distance within
                // 15 units and a linecast unblocked by colliders and rooms, ignoring triggers. For
                // example, a holder 20 units away in the open counts as out of sight and becomes a
                // sender.
                var position = holder.transform.position + Vector3.up * 1.4f;
                var view = Vector3.Distance(player.gameplayCamera.transform.position, position) <= SenderViewRadius
                    && !Physics.Linecast(player.gameplayCamera.transform.position, position,
                        startOfRound.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
                if (!view)
                    senders.Add(holder);
            }
            return spotted;
        }

        // One monster from those alive on the other side of the sender, or
        // spawnable there on this level, whose configured sounds have clips.
        private bool TryPickMonster(bool inside, bool softOnly,
            out string name, out MonsterSound sound, out AudioClip[] clips)
        {
            // The outs are cleared first so a false return leaves them empty.
            name = "";
            sound = null;
            clips = null;
            monsters.Clear();
            var startOfRound = StartOfRound.Instance;
            var roundManager = RoundManager.Instance;
            if (startOfRound == null || startOfRound.currentLevel == null || roundManager == null)
                return false;
            // Living spawned enemies on the sender's side come first, so their live instances are
            // kept over prefab examples.
            foreach (var enemy in roundManager.SpawnedEnemies)
            {
                if (enemy != null && !enemy.isEnemyDead && enemy.isOutside != inside)
                    AddMonster(enemy);
            }
            var level = startOfRound.currentLevel;
            // Inside senders draw from the level's inside enemies. Outside senders always get
            // daytime enemies, and outside enemies join from the sundown fraction on or while
            // Weather.NightHeadStart is positive.
            if (inside)
                AddSpawnable(level.Enemies);
            else
            {
                AddSpawnable(level.DaytimeEnemies);
                if (SanityMeter.DayFraction >= SundownStart || Weather.NightHeadStart > 0f)
                    AddSpawnable(level.OutsideEnemies);
            }
            // Draws entries at random without replacement, so each entry is tried once. Within an
            // entry, sounds are tried in catalog order and the first one with clips wins.
            for (int left = monsters.Count; left > 0; left--)
            {
                int j = UnityEngine.Random.Range(0, monsters.Count);
                var pick = monsters[j];
                monsters.RemoveAt(j);
                foreach (var candidate in pick.Key.Sounds)
                {
                    // Faint content accepts only rhythmic sounds.
                    if (softOnly && !candidate.Rhythmic)
                        continue;
                    var found = candidate.Clips(pick.Value);
                    if (found != null && found.Length > 0)
                    {
                        name = pick.Key.Name;
                        sound = candidate;
                        clips = found;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Entries with no rarity, no type or no prefab are skipped. The prefab's EnemyAI component
        /// stands in for a live enemy.
        /// </summary>
        private void AddSpawnable(List<SpawnableEnemyWithRarity> list)
        {
            if (list == null)
                return;
            foreach (var spawnable in list)
            {
                if (spawnable == null || spawnable.rarity <= 0 || spawnable.enemyType == null
                    || spawnable.enemyType.enemyPrefab == null)
                    continue;
                var example = spawnable.enemyType.enemyPrefab.GetComponent<EnemyAI>();
                if (example != null)
                    AddMonster(example);
            }
        }

        /// <summary>
        /// Enemies without a catalog entry are ignored. The first example found for an entry is
        /// kept and later ones are dropped.
        /// </summary>
        private void AddMonster(EnemyAI example)
        {
            var entry = MonsterSoundCatalog.Find(example);
            if (entry == null)
                return;
            foreach (var other in monsters)
                if (other.Key == entry)
                    return;
            monsters.Add(new KeyValuePair<MonsterEntry, EnemyAI>(entry, example));
        }

        // A random footstep clip from the given surface, or the first surface
        // when the index is out of range.
        private static AudioClip FootstepClip(int surface)
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.footstepSurfaces == null
                || startOfRound.footstepSurfaces.Length == 0)
                return null;
            if (surface < 0 || surface >= startOfRound.footstepSurfaces.Length)
                surface = 0;
            // A null surface entry or an empty clip list yields no clip, and Relay then skips the
            // step.
            var clips = startOfRound.footstepSurfaces[surface]?.clips;
            if (clips == null || clips.Length == 0)
                return null;
            return clips[UnityEngine.Random.Range(0, clips.Length)];
        }

        /// <summary>
        /// Used only for telemetry. A missing or out-of-range surface reads "surface " followed by
        /// its index.
        /// </summary>
        private static string SurfaceName(StartOfRound startOfRound, int surface)
        {
            if (startOfRound.footstepSurfaces == null || surface < 0
                || surface >= startOfRound.footstepSurfaces.Length || startOfRound.footstepSurfaces[surface] == null)
                return "surface " + surface;
            return startOfRound.footstepSurfaces[surface].surfaceTag;
        }
    }
}
