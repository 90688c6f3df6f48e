/*
 * Runs one roaming phantom near the player during low sanity, with all state kept in static fields
 * shared by every call. TryPlay finds a hidden floor point, claims the shared phantom audio slot,
 * picks a mask (a catalogued monster or a plain person) with its voice and step sounds, and sets
 * the starting phase and duration. Watch runs every frame: it measures the player's horizontal
 * speed, calls Run while active and updates the debug marker. Run checks exit and phase rules,
 * reacts to being faced or seen, then Move walks the point along a NavMesh path in bursts that
 * play step sounds. End frees the audio slot, starts the cooldown and resets the play timer of the
 * last-constructed instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace Sanity.Symptoms;

// The Presence. Under low sanity something is out there with you: it holds
// spots a few metres off, follows, may close in, then goes. When it is seen up
// close it relocates to a hidden spot, and when nobody looks it repositions.
internal sealed class PresenceSymptom : Symptom
{
    /// <summary>
    /// The most recently constructed instance, kept so the static End can reset its
    /// SecondsSincePlayed.
    /// </summary>
    private static PresenceSymptom instance;

    internal PresenceSymptom() => instance = this;

    internal override string Name => "Presence";
    internal override string ConfigKey => "Presence";
    internal override string Family => "sound";
    internal override SanityTier MinTier => SanityTier.Uneasy;
    internal override float BaseWeight => 0.9f;
    internal override float RecoverySeconds => 240f;

    /// <summary>
    /// Seconds after End, counted from endedAt, before CantPlayReason allows another encounter.
    /// </summary>
    private const float CooldownSeconds = 120f;
    /// <summary>
    /// Distance in metres at which a living teammate makes Run switch to Withdraw.
    /// </summary>
    private const float TeammateRadius = 8f;
    /// <summary>
    /// Beyond this many metres Seen returns false without any camera or line check.
    /// </summary>
    private const float SeenRange = 30f;
    /// <summary>
    /// Being seen only relocates it within this range; Goal also uses it as how far past its spot
    /// the Withdraw goal lies.
    /// </summary>
    private const float RelocateIfSeenWithin = 15f;
    /// <summary>
    /// Seconds it must be seen without a break, tracked in seenFor, before it relocates.
    /// </summary>
    private const float RelocateAfterSeen = 1f;
    /// <summary>
    /// Seconds between NavMesh path recalculations in Move.
    /// </summary>
    private const float RepathSeconds = 0.4f;
    /// <summary>
    /// Step timing: stepBank restarts at a random value within ±StepJitter, so a walking step comes
    /// every 0.46 to 0.54 s and a running one every 0.28 to 0.36 s.
    /// </summary>
    private const float WalkInterval = 0.5f;
    private const float RunInterval = 0.32f;
    private const float StepJitter = 0.04f;
    /// <summary>
    /// A goal speed at or above this counts as running: it picks RunInterval, plays sprint steps
    /// and counts toward burstRunLimit.
    /// </summary>
    private const float RunSpeed = 5.5f;
    /// <summary>
    /// A powered light must be within FlickerRange metres of it to flicker; FlickerGap seconds must
    /// pass between flickers and MaxFlickers caps them per encounter.
    /// </summary>
    private const float FlickerRange = 6f;
    private const float FlickerGap = 25f;
    private const int MaxFlickers = 2;
    /// <summary>
    /// Degrees from the player's look direction within which a turn toward it counts.
    /// </summary>
    private const float TurnAngle = 50f;
    private const float ArmChance = 0.5f;
    /// <summary>
    /// Chance it stays a plain person: PickMask is tried only when the random roll is at or above
    /// this, so about 60% of starts try for a monster mask.
    /// </summary>
    private const float PersonChance = 0.4f;
    /// <summary>
    /// A burst whose goal speed drops to zero keeps walking at base pace until it has taken this
    /// many steps.
    /// </summary>
    private const int MinBurstSteps = 5;
    private const float VoiceLoudness = 1.4f;
    /// <summary>
    /// A new burst will not start while it is already within this many metres of its goal.
    /// </summary>
    private const float StartBurstDistance = 3.5f;

    /// <summary>
    /// Starts far in the past so the cooldown has already passed on the first encounter.
    /// </summary>
    private static float endedAt = -9999f;
    /// <summary>
    /// One NavMeshPath reused by every CalculatePath call in Move.
    /// </summary>
    private static readonly NavMeshPath Path = new NavMeshPath();
    /// <summary>
    /// Current path points; corner indexes the next one to reach, and an empty array means no path.
    /// </summary>
    private static Vector3[] corners = Array.Empty<Vector3>();
    /// <summary>
    /// Times for the voice and the resumption after the player turns toward it; -1 means nothing is
    /// pending.
    /// </summary>
    private static float voiceAt = -1f;
    private static float resumeAt = -1f;
    private static float lastFlicker = -9999f;
    private static string log = "";
    /// <summary>
    /// Newest note first, cut to 160 characters by Note.
    /// </summary>
    internal static string LastNotes { get; private set; } = "";

    /// <summary>
    /// Stalk circles about 10 m out, Follow trails behind the player, CloseIn heads straight for
    /// the player, and Withdraw moves away until far enough or out of time.
    /// </summary>
    private enum Phase { Stalk, Follow, CloseIn, Withdraw }

    // Speed of the player on the moon, measured here rather than read.
    private static float playerSpeed;
    /// <summary>
    /// Previous player position for the speed measurement; ResetDay clears hasLastPosition so no
    /// speed is computed from a stale position.
    /// </summary>
    private static Vector3 lastPlayerPosition;
    private static bool hasLastPosition;

    /// <summary>
    /// Gates Run, TryPlay and the marker; set in TryPlay and cleared only in End.
    /// </summary>
    private static bool active;
    private static Phase phase;
    /// <summary>
    /// Where it stands; all distance, sight, flicker and sound placement use this point.
    /// </summary>
    private static Vector3 position;
    /// <summary>
    /// Whether the player was inside the factory at the start; any change ends the encounter.
    /// </summary>
    private static bool inside;
    private static MonsterEntry mask;
    private static EnemyAI maskExample;
    private static MonsterSound maskVoice;
    private static AudioClip[] maskClips;
    // The voice used when it speaks on its own while unseen.
    private static MonsterSound idleVoice;
    private static AudioClip[] idleClips;
    // How it moves, when the mask has a catalogued way: the heard walk of a
    // resolved entry, else a sound the monster makes while moving.
    // Vanilla characters keep the generic step.
    private static MonsterSound maskSteps;
    private static AudioClip[] maskStepClips;
    /// <summary>
    /// Fallback sound played while moving, used only when the mask has no footsteps entry.
    /// </summary>
    private static MonsterSound maskCue;
    private static AudioClip[] maskCueClips;
    /// <summary>
    /// Step source created in TryPlay at the start point; End destroys it.
    /// </summary>
    private static AudioSource feet;
    private static float nextMonsterStep;
    private static float nextCue;
    // When the mask speaks on its own while unseen; float.MaxValue once it has spoken.
    private static float idleVoiceAt;
    /// <summary>
    /// Planned end time; Begin(Withdraw) overwrites it with the current time.
    /// </summary>
    private static float endsAt;
    private static float startedAt;
    private static float nextRepath;
    /// <summary>
    /// When Run next rolls its 50% chance to relocate.
    /// </summary>
    private static float nextReposition;
    private static int corner;

    /// <summary>
    /// Burst state: steps taken and run steps so far, the random targets that end the burst, and
    /// the pause before the next burst.
    /// </summary>
    private static bool inBurst;
    private static int burstSteps;
    private static int burstTarget;
    private static int burstRunSteps;
    private static int burstRunLimit;
    private static float pauseUntil;
    /// <summary>
    /// Set when the player turns toward it; while set, Run only handles the voice and the
    /// resumption.
    /// </summary>
    private static bool silencedByTurn;
    /// <summary>
    /// Steps heard since the start or since the last resumption; turn detection needs at least one
    /// or two.
    /// </summary>
    private static int steps;
    /// <summary>
    /// Time banked toward the next generic step or counted step.
    /// </summary>
    private static float stepBank;
    /// <summary>
    /// Seconds it has been seen without a break; reset to zero on any unseen frame.
    /// </summary>
    private static float seenFor;
    private static int flickers;

    internal static bool Active => active;

    /// <summary>
    /// Works while inactive too, measuring to the last position it held.
    /// </summary>
    internal static float DistanceTo(Vector3 point) => Vector3.Distance(point, position);

    internal override string RunningState(PlayerControllerB player) =>
        active ? DebugState(player) : "";

    /// <summary>
    /// While the debug marker is on, every Seen check is skipped, so the visible sphere does not
    /// make it relocate.
    /// </summary>
    private static bool MarkerShown => Plugin.ShowPresence.Value;

    /// <summary>
    /// An empty string means it may play; otherwise the first failing check is returned. For
    /// example, 100 s after an end it reports "cooldown: 20 s left".
    /// </summary>
    internal override string CantPlayReason(PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.footstepSurfaces == null || RoundManager.Instance == null) return "no round";
        if (active) return "already here";
        if (Time.time - endedAt < CooldownSeconds) return FormattableString.Invariant($"cooldown: {CooldownSeconds - (Time.time - endedAt):F0} s left");
        if (player.isInHangarShipRoom) return "in ship";
        if (PhantomAudio.IsPlaying) return "already playing";

        // NearestTeammate returns -1 when no other living, controlled player exists, so the mate
        // >= 0 test lets that case through.
        float mate = NearestTeammate(player, round);
        if (mate >= 0f && mate <= 12f) return FormattableString.Invariant($"teammate close: {mate:F0} m (needs over {12f:F0})");
        return "";
    }

    /// <summary>
    /// A hidden point is found before the audio slot is claimed, so a failed placement never holds
    /// the claim.
    /// </summary>
    internal override bool TryPlay(PlayerControllerB player, SanityTier tier)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || active)
        {
            LastFailure = "not now";
            return false;
        }

        // Uneasy places it 8 to 12 m away; other tiers 5 to 8 m.
        float min = BandFor(tier, out float max);
        if (!TryHiddenPoint(player, min, max, out Vector3 point))
        {
            LastFailure = "no hidden floor near you";
            return false;
        }
        if (!PhantomAudio.TryClaim())
        {
            LastFailure = "a phantom sound is playing";
            return false;
        }

        // Clears the previous encounter's mask so a failed or skipped pick leaves a plain person.
        mask = null;
        maskExample = null;
        maskVoice = null;
        maskClips = null;
        idleVoice = null;
        idleClips = null;
        // Short-circuit: PickMask runs only when the roll passes PersonChance.
        if (UnityEngine.Random.value >= PersonChance
            && PhantomSoundSymptom.PickMask(player, out MonsterEntry pick, out EnemyAI example,
                                          out MonsterSound pickVoice, out AudioClip[] pickClips))
        {
            mask = pick;
            maskExample = example;
            maskVoice = pickVoice;
            maskClips = pickClips;
        }

        // The idle voice keeps the picked one; the spoken voice prefers the
        // first sound of the mask's attacker entry when it has clips.
        idleVoice = maskVoice;
        idleClips = maskClips;
        if (maskExample != null)
        {
            MonsterEntry attacker = MonsterSoundCatalog.Find(MonsterSoundCatalog.Attackers, maskExample);
            // The attacker's first sound is taken only when it yields at least one clip for this
            // example; otherwise the picked voice stays.
            AudioClip[] attackClips = attacker != null && attacker.Sounds.Length > 0 ? attacker.Sounds[0].Clips(maskExample) : null;
            if (attacker != null && attackClips != null && attackClips.Length > 0) { maskVoice = attacker.Sounds[0]; maskClips = attackClips; }
        }

        // The steps the player would hear: the mask's footsteps entry, else the
        // entry's own cue, else the generic surface step.
        maskCue = null;
        maskSteps = null;
        maskCueClips = null;
        maskStepClips = null;
        // The generic surface step template; replaced below when the mask has its own sound.
        AudioSource stepSource = PhantomStepsSymptom.FootstepTemplate(player, round);
        if (mask != null && maskExample != null)
        {
            MonsterSound sound = PhantomStepsSymptom.FootstepsOf(mask);
            AudioClip[] clips = sound?.Clips(maskExample);
            if (sound != null && clips != null && clips.Length > 0)
            {
                maskSteps = sound;
                maskStepClips = clips;
                // Falls back to the example's creatureSFX when the sound names no source.
                stepSource = sound.Source(maskExample) ?? maskExample.creatureSFX;
            }
            else
            {
                // Keeps the first sound that has clips, replaced only by a rhythmic one while the
                // kept one is not rhythmic.
                foreach (MonsterSound movement in mask.Sounds)
                {
                    AudioClip[] cue = movement.Clips(maskExample);
                    if (cue == null || cue.Length == 0) continue;
                    // A sound the monster makes while moving beats a still one.
                    if (maskCue == null || (movement.Rhythmic && !maskCue.Rhythmic)) { maskCue = movement; maskCueClips = cue; }
                }
                // With no usable cue the step source falls back to the example's creatureVoice.
                stepSource = maskCue?.Source(maskExample) ?? maskExample.creatureVoice;
            }
        }

        active = true;
        position = point;
        inside = player.isInsideFactory;
        startedAt = Time.time;
        // Duration by tier: Breaking 40 to 60 s, Disturbed 45 to 70 s, otherwise 30 to 45 s.
        endsAt = Time.time + (tier == SanityTier.Breaking ? UnityEngine.Random.Range(40f, 60f)
                             : tier == SanityTier.Disturbed ? UnityEngine.Random.Range(45f, 70f)
                             : UnityEngine.Random.Range(30f, 45f));
        // Uneasy starts by stalking; higher tiers start following.
        phase = tier == SanityTier.Uneasy ? Phase.Stalk : Phase.Follow;
        corners = Array.Empty<Vector3>();
        // Zero forces a path calculation on the first Move.
        nextRepath = 0;
        nextReposition = Time.time + UnityEngine.Random.Range(8f, 14f);
        stepBank = 0;
        steps = 0;
        seenFor = 0;
        silencedByTurn = false;
        voiceAt = resumeAt = -1f;
        flickers = 0;
        log = "";
        LastNotes = "";
        inBurst = false;
        pauseUntil = 0;
        nextMonsterStep = nextCue = 0;
        // The idle voice is scheduled 10 to 25 s in only when a mask exists; float.MaxValue
        // disables it.
        idleVoiceAt = mask != null ? Time.time + UnityEngine.Random.Range(10f, 25f) : float.MaxValue;
        feet = PhantomAudio.CreateSource("Sanity.Presence", stepSource, position, true, 1f);
        LastSource = position;

        // Returns a suffix such as ", armed VanishingItem" for the telemetry line, or an empty
        // string.
        string armed = TryArmCompanion(player, tier);
        Telemetry.Event("PRESENCE", Vector3.Distance(player.transform.position, position),
            FormattableString.Invariant($"{MaskName} ({(maskSteps != null ? "its footsteps" : maskCue != null ? "its " + maskCue.Name + " as it moves" : "footsteps")}) {Vector3.Distance(player.transform.position, position):F0}m {PhantomPlacement.Side(player, position)} {phase} for {endsAt - startedAt:F0}s{armed}"));
        return true;
    }

    internal override void Watch(PlayerControllerB player)
    {
        // Speed is measured every frame, active or not, so it is already settled when an encounter
        // starts.
        Vector3 now = player.transform.position;
        if (hasLastPosition && Time.deltaTime > 0f)
        {
            Vector3 step = now - lastPlayerPosition;
            step.y = 0f;
            // A horizontal jump of 4 m or more in one frame keeps the previous speed rather than
            // counting as motion.
            float measured = step.magnitude < 4f ? step.magnitude / Time.deltaTime : playerSpeed;
            // Exponential smoothing with a 0.5 s time constant: at 60 fps each frame moves about
            // 3.3% toward the new reading.
            playerSpeed = Mathf.Lerp(playerSpeed, measured, 1f - Mathf.Exp(-Time.deltaTime / 0.5f));
        }
        lastPlayerPosition = now;
        hasLastPosition = true;

        if (active) Run(player);
        UpdateMarker();
    }

    private static string MaskName => mask == null ? "a person" : mask.Name;

    /// <summary>
    /// Shown while inactive too, reporting the cooldown left.
    /// </summary>
    internal static string DebugState(PlayerControllerB player)
    {
        if (!active)
        {
            float left = CooldownSeconds - (Time.time - endedAt);
            return left > 0f ? FormattableString.Invariant($"gone (cooldown {left:F0} s)") : "gone";
        }
        return FormattableString.Invariant(
               $"{phase}, {MaskName}, {Vector3.Distance(player.transform.position, position):F1} m ") +
               FormattableString.Invariant($"{PhantomPlacement.Side(player, position)}, {Mathf.Max(0f, endsAt - Time.time):F0} s left") +
               (silencedByTurn ? ", silent (you turned)" : inBurst ? ", moving" : ", still");
    }

    // Debug aid: a red sphere where it stands.
    private static GameObject marker;

    /// <summary>
    /// The sphere is created lazily, loses its collider so it blocks nothing, and gets a red HDRP
    /// unlit material when that shader is found.
    /// </summary>
    private static void UpdateMarker()
    {
        if (active && Plugin.ShowPresence.Value)
        {
            if (marker == null)
            {
                marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                marker.name = "Sanity.PresenceMarker";
                UnityEngine.Object.Destroy(marker.GetComponent<Collider>());
                marker.transform.localScale = Vector3.one * 0.4f;
                Renderer view = marker.GetComponent<Renderer>();
                view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Shader unlit = Shader.Find("HDRP/Unlit");
                if (unlit != null)
                {
                    Material colour = new Material(unlit);
                    colour.SetColor("_UnlitColor", new Color(1f, 0.1f, 0.1f, 1f));
                    view.material = colour;
                }
            }
        }
        else if (marker != null)
        {
            UnityEngine.Object.Destroy(marker);
            marker = null;
        }

        // Kept 1.1 m above the point so it shows at about chest height.
        if (marker != null) marker.transform.position = position + Vector3.up * 1.1f;
    }

    /// <summary>
    /// Ends any running encounter and clears the cooldown and speed history, so a new day starts
    /// fresh.
    /// </summary>
    internal override void ResetDay()
    {
        if (active) End("day ended");
        hasLastPosition = false;
        endedAt = -9999f;
    }

    /// <summary>
    /// Exit checks come first, then phase changes, then the turn and sight reactions, and only then
    /// movement.
    /// </summary>
    private static void Run(PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        // The first matching reason wins; any non-empty reason ends the encounter at once.
        string leaveReason = player.isPlayerDead ? "died"
                           : !SanityMeter.OnMoon ? "left the moon"
                           : player.isInHangarShipRoom ? "you entered the ship"
                           : player.isInsideFactory != inside ? "you changed area"
                           : round == null ? "no round"
                           : "";
        if (leaveReason.Length > 0) { End(leaveReason); return; }

        // Company makes it withdraw.
        float mate = NearestTeammate(player, round);
        // Begin does nothing when already in that phase.
        if (phase != Phase.Withdraw && mate >= 0f && mate <= TeammateRadius) Begin(Phase.Withdraw, "company came");

        // Sanity recovering to Calm also ends it early. Begin(Withdraw) sets endsAt to now, so
        // the 20 s grace below counts from the start of the withdrawal.
        if (phase != Phase.Withdraw && (Time.time >= endsAt || SanityMeter.Tier == SanityTier.Calm))
            Begin(Phase.Withdraw, "time's up");
        // Only Follow under Breaking escalates, and only once the encounter is more than 8 s old.
        if (phase == Phase.Follow && SanityMeter.Tier == SanityTier.Breaking && Time.time - startedAt > 8f)
            Begin(Phase.CloseIn, "closing in");

        float distance = Vector3.Distance(player.transform.position, position);

        // Withdraw ends once it is over 22 m away, or 20 s after endsAt whatever the distance.
        if (phase == Phase.Withdraw && distance > 22f) { End("withdrew"); return; }
        if (phase == Phase.Withdraw && Time.time >= endsAt + 20f) { End("withdrew (time)"); return; }

        // Turning toward it silences it; after a moment it speaks, then relocates.
        if (!silencedByTurn && steps >= (maskCue != null ? 1 : 2) && PhantomPlacement.AngleFromLook(player, position) < TurnAngle && distance < 20f)
        {
            // It must have taken a step (two without a moving cue) and be within 50° of the look
            // and 20 m. The voice follows 0.8 to 1.5 s later and movement resumes 3 to 6 s after
            // the voice.
            silencedByTurn = true;
            inBurst = false;
            voiceAt = Time.time + UnityEngine.Random.Range(0.8f, 1.5f);
            resumeAt = voiceAt + UnityEngine.Random.Range(3f, 6f);
            Note("you turned toward it");
        }

        if (silencedByTurn)
        {
            if (voiceAt > 0f && Time.time >= voiceAt)
            {
                // Cleared so the voice fires only once per turn.
                voiceAt = -1f;
                // If it is still in view when the voice is due, it first slips to a nearby unseen
                // spot.
                if (!MarkerShown && Seen(player, distance)) MoveOutOfSightNear(player);
                Speak(player);
            }
            // On resuming, the step count restarts, so the player must hear it move again before
            // another turn counts.
            if (Time.time >= resumeAt)
            {
                silencedByTurn = false;
                steps = 0;
                Relocate(player, "after the voice");
                if (phase != Phase.Withdraw && UnityEngine.Random.value < 0.4f) Begin(Phase.Withdraw, "after you turned");
            }
            // While silenced it neither moves nor checks sight.
            return;
        }

        bool seen = !MarkerShown && Seen(player, distance);
        // seenFor accumulates only over unbroken seen frames.
        seenFor = seen ? seenFor + Time.deltaTime : 0f;
        if (seen)
        {
            inBurst = false;
            // Seen but farther than 15 m, it simply stands still.
            if (seenFor >= RelocateAfterSeen && distance <= RelocateIfSeenWithin) Relocate(player, "seen");
            return;
        }

        // Unseen and close: the mask speaks once on its own.
        if (Time.time >= idleVoiceAt && distance < 18f && phase != Phase.Withdraw)
        {
            // Set before speaking so the idle line plays at most once per encounter.
            idleVoiceAt = float.MaxValue;
            Speak(player, idle: true);
        }

        // While not closing in it now and then picks a new hidden spot.
        if (phase != Phase.CloseIn && Time.time >= nextReposition)
        {
            // Every 10 to 18 s, half the time, it jumps to a fresh hidden point.
            nextReposition = Time.time + UnityEngine.Random.Range(10f, 18f);
            if (UnityEngine.Random.value < 0.5f) Relocate(player, "repositioned");
        }

        Move(player, distance);
        TryFlicker(player);

        // Reaching within 4 m while closing in triggers the set piece, which ends the encounter.
        if (phase == Phase.CloseIn && distance <= 4f) SetPiece(player);
    }

    /// <summary>
    /// Move walks the point along a NavMesh path toward Goal in bursts, counting and sounding steps
    /// as it goes.
    /// </summary>
    private static void Move(PlayerControllerB player, float distance)
    {
        Vector3 goal = Goal(player, distance, out float speed);
        if (Time.time >= nextRepath)
        {
            nextRepath = Time.time + RepathSeconds;
            // A usable path needs at least two corners; corner 0 is the start, so walking begins
            // at corner 1.
            if (NavMesh.CalculatePath(position, goal, NavMesh.AllAreas, Path) && Path.corners.Length > 1)
            {
                corners = Path.corners;
                corner = 1;
            }
            else
            {
                corners = Array.Empty<Vector3>();
            }
        }

        // False when no path exists or every corner has been reached.
        bool canMove = corners.Length > 0 && corner < corners.Length;

        // Closing in never pauses.
        if (phase == Phase.CloseIn) pauseUntil = 0f;

        // It moves in bursts of steps, with pauses in between.
        if (!inBurst)
        {
            // A new burst needs the pause over, a goal speed above 0.2, a path, and the goal at
            // least 3.5 m away.
            if (Time.time < pauseUntil || speed <= 0.2f || !canMove || Vector3.Distance(position, goal) < StartBurstDistance) return;
            inBurst = true;
            burstSteps = 0;
            burstRunSteps = 0;
            // Integer Random.Range excludes its maximum: the burst lasts 7 to 14 steps and allows
            // 5 to 8 running steps.
            burstTarget = UnityEngine.Random.Range(7, 15);
            burstRunLimit = UnityEngine.Random.Range(5, 9);
        }
        else if (speed <= 0.2f)
        {
            // Once it has enough steps, a stop in goal speed ends the burst with a 0.6 to 1.5 s
            // pause.
            if (burstSteps >= MinBurstSteps) { EndBurst(UnityEngine.Random.Range(0.6f, 1.5f)); return; }
            speed = 2.6f * PaceScale(player);
        }

        // A burst that has used up its running steps ends, except while closing in.
        if (speed >= RunSpeed && burstRunSteps >= burstRunLimit && phase != Phase.CloseIn)
        {
            EndBurst(UnityEngine.Random.Range(1.2f, 2.5f));
            return;
        }

        if (!canMove)
        {
            // No walk path this frame: end the burst so it pauses here and finds a fresh path next time.
            EndBurst(0.5f);
            return;
        }

        // Distance for this frame spent corner by corner; for example 3 m/s at 0.02 s gives 0.06
        // m, and any leftover past a corner carries on toward the next.
        float travelled = speed * Time.deltaTime;
        float moved = 0f;
        while (travelled > 0f && corner < corners.Length)
        {
            Vector3 target = corners[corner];
            float remaining = Vector3.Distance(position, target);
            if (remaining <= travelled)
            {
                position = target;
                travelled -= remaining;
                moved += remaining;
                corner++;
            }
            else
            {
                position = Vector3.MoveTowards(position, target, travelled);
                moved += travelled;
                travelled = 0f;
            }
        }

        bool running = speed >= RunSpeed;
        // No sound or count when it did not actually move.
        if (moved <= 0f || feet == null) return;

        bool stepped = false;
        if (maskSteps != null && maskStepClips != null)
        {
            if (Time.time >= nextMonsterStep)
            {
                // Monster steps use the sound's own gap range, shortened by 20% when running.
                nextMonsterStep = Time.time + UnityEngine.Random.Range(maskSteps.MinGap, Mathf.Max(maskSteps.MinGap, maskSteps.MaxGap)) * (running ? 0.8f : 1f);
                PhantomStepsSymptom.PlayMonsterStep(feet, position + Vector3.up * 0.3f, maskSteps, maskStepClips);
                stepped = true;
            }
        }
        else if (maskCue != null && maskCueClips != null)
        {
            // A sound it makes while it moves, heard every few seconds.
            if (Time.time >= nextCue)
            {
                nextCue = Time.time + UnityEngine.Random.Range(2.5f, 5f);
                PhantomStepsSymptom.PlayMonsterStep(feet, position + Vector3.up * 0.8f, maskCue, maskCueClips);
                stepped = true;
            }
            // With a cue, steps are still counted on the walk or run rhythm without playing a
            // sound.
            stepBank += Time.deltaTime;
            if (stepBank >= (running ? RunInterval : WalkInterval))
            {
                stepBank = UnityEngine.Random.Range(-StepJitter, StepJitter);
                CountStep(running);
            }
        }
        else
        {
            stepBank += Time.deltaTime;
            if (stepBank >= (running ? RunInterval : WalkInterval))
            {
                stepBank = UnityEngine.Random.Range(-StepJitter, StepJitter);
                PhantomStepsSymptom.PlayStep(feet, position + Vector3.up * 0.3f, player.currentFootstepSurfaceIndex, running);
                stepped = true;
            }
        }
        if (stepped)
        {
            steps++;
            // With a cue, counting happens on the rhythm above, so a cue play is not counted
            // twice.
            if (maskCue == null) CountStep(running);
        }
    }

    /// <summary>
    /// CountStep ends the burst at its target, with a longer pause while stalking; while closing in
    /// the burst never ends this way.
    /// </summary>
    private static void CountStep(bool running)
    {
        burstSteps++;
        if (running) burstRunSteps++;
        if (burstSteps >= burstTarget && phase != Phase.CloseIn)
            EndBurst(phase == Phase.Stalk ? UnityEngine.Random.Range(1.5f, 4f) : UnityEngine.Random.Range(0.8f, 2f));
    }

    private static void EndBurst(float pause)
    {
        inBurst = false;
        pauseUntil = Time.time + pause;
    }

    // Moves it to a nearby spot the player cannot see; the path is repicked
    // from there.
    private static void MoveOutOfSightNear(PlayerControllerB player)
    {
        float near = player.isInsideFactory ? 3f : 6f;
        // Up to 12 tries, each 2 to 6 m in a random direction from the current point.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            Vector3 away = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward;
            if (!PhantomPlacement.TrySample(position, position + away * UnityEngine.Random.Range(2f, 6f), near, 1.5f, out Vector3 spot))
                continue;
            if (Seen(player, Vector3.Distance(player.transform.position, spot), at: spot))
                continue;
            position = spot;
            // The old path started elsewhere, so it is cleared and Move calculates a new one.
            corners = Array.Empty<Vector3>();
            Note("slipped out of sight before its voice");
            return;
        }

        // Nowhere unseen nearby: relocate it by the long way.
        Relocate(player, "out of sight before its voice");
    }

    // Where it heads for in each phase, and how fast.
    private static Vector3 Goal(PlayerControllerB player, float distance, out float speed)
    {
        Vector3 you = player.transform.position;
        float running = 2.6f * PaceScale(player);
        switch (phase)
        {
            case Phase.Follow:
                // Always 6.5 m behind the player.
                float trailDistance = Mathf.Lerp(5f, 8f, 0.5f);
                // Follow stands still when the player is nearly still and it is within 8.5 m;
                // otherwise it matches the player's speed, or 1.3 times its pace when over 9 m
                // away. For example, at pace 2.6, a player at 4 m/s and 12 m gives max(4, 3.38) =
                // 4.
                speed = playerSpeed < 0.5f && distance <= 8.5f ? 0f
                      : Mathf.Max(playerSpeed, distance > 9f ? running * 1.3f : 0f);
                // With no trail point the goal is its own position, so it does not move.
                return PhantomStepsSymptom.TryTrailPoint(you, trailDistance, out Vector3 trail, out _)
                    ? trail : position;
            case Phase.CloseIn:
                // Closing in is always at least 1.4 times its pace and 1.2 times the player's
                // measured speed.
                speed = Mathf.Max(playerSpeed * 1.2f, running * 1.4f);
                return you;
            case Phase.Withdraw:
                speed = running;
                // Withdraw aims 15 m further along the horizontal line from the player through its
                // spot.
                return position + PhantomPlacement.Flat(position - you) * RelocateIfSeenWithin;
            default:
                speed = running;
                // Stalk circles: the goal is kept 10 m out on its bearing from the player, turned
                // on by this frame's share of 6° per second of game time.
                Vector3 bearing = Quaternion.AngleAxis(Time.deltaTime * 6f, Vector3.up) * PhantomPlacement.Flat(position - you);
                // When it stands exactly above or below the player the bearing is zero, so the
                // goal falls behind the player's look instead.
                if (bearing == Vector3.zero) bearing = -PhantomPlacement.LookDirection(player);
                return you + bearing * 10f;
        }
    }

    // Its pace over yours.
    private static float PaceScale(PlayerControllerB player) =>
        Mathf.Clamp(player.movementSpeed / 4.6f, 0.6f, 2.5f);

    // A line in the mask's own voice from where it stands; without one, the
    // walkie fallback.
    private static void Speak(PlayerControllerB player, bool idle = false)
    {
        // The idle line uses the picked voice, other lines the attacker voice when one was found.
        MonsterSound sound = idle && idleVoice != null ? idleVoice : maskVoice;
        AudioClip[] clips = idle && idleClips != null ? idleClips : maskClips;
        if (mask != null && sound != null && clips != null && clips.Length > 0 && maskExample != null)
        {
            AudioClip cue = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (cue != null)
            {
                AudioSource source = sound.Source(maskExample) ?? maskExample.creatureVoice;
                AudioSource voice = PhantomAudio.CreateSource("Sanity.PresenceVoice", source, position + Vector3.up * 0.8f, true, VoiceLoudness);
                // A rhythmic sound repeats MinCount to MaxCount times inclusive; any other plays
                // once.
                int count = sound.Rhythmic ? UnityEngine.Random.Range(sound.MinCount, sound.MaxCount + 1) : 1;
                // A single line, or a burst that could not be started, plays once, and the source
                // is removed 0.5 s after the clip.
                if (count <= 1 || !PhantomAudio.Run(Burst(voice, sound, clips, count)))
                {
                    voice.pitch = UnityEngine.Random.Range(sound.MinPitch, sound.MaxPitch);
                    voice.PlayOneShot(cue, UnityEngine.Random.Range(sound.MinVolume, sound.MaxVolume));
                    UnityEngine.Object.Destroy(voice.gameObject, cue.length + 0.5f);
                }
                Note(FormattableString.Invariant($"its voice: {mask.Name} {sound.Name}{(count > 1 ? FormattableString.Invariant($" x{count}") : "")}"));
                return;
            }
        }
        // Nothing to speak with: fall back to a walkie.
        PhantomWalkieSymptom walkie = SanityDirector.Find("PhantomWalkie") as PhantomWalkieSymptom;
        // The walkie plays only when it is enabled and its own checks allow it.
        if (walkie != null && walkie.Enabled && walkie.CantPlayReason(player).Length == 0 && walkie.TryPlay(player, SanityTier.Uneasy))
            Note("your walkie clicked");
        else Note("silence");
    }

    // Plays several lines in a row, then removes the voice source.
    private static IEnumerator Burst(AudioSource voice, MonsterSound sound, AudioClip[] clips, int count)
    {
        // The finally block removes the voice object once the sequence is done.
        try
        {
            float tail = 0f;
            for (int step = 0; step < count && voice != null; step++)
            {
                AudioClip cue = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (cue != null)
                {
                    float pitch = UnityEngine.Random.Range(sound.MinPitch, sound.MaxPitch);
                    voice.pitch = pitch;
                    voice.PlayOneShot(cue, UnityEngine.Random.Range(sound.MinVolume, sound.MaxVolume));
                    // Playing time scales with pitch: a 2 s clip at pitch 0.8 lasts 2.5 s; pitch
                    // is floored at 0.1.
                    tail = cue.length / Mathf.Max(0.1f, pitch);
                }
                // With GapAfterClip the wait also covers the clip just started.
                yield return new WaitForSeconds(UnityEngine.Random.Range(sound.MinGap, sound.MaxGap) + (sound.GapAfterClip ? tail : 0f));
            }
            yield return new WaitForSeconds(tail + 0.2f);
        }
        finally
        {
            if (voice != null) UnityEngine.Object.Destroy(voice.gameObject);
        }
    }

    // Indoors, a powered light near where it passes flickers, a limited number
    // of times per encounter.
    private static void TryFlicker(PlayerControllerB player)
    {
        // Only inside the factory, at most twice per encounter, and 25 s apart.
        if (!inside || flickers >= MaxFlickers || Time.time - lastFlicker < FlickerGap) return;
        RoundManager roundManager = RoundManager.Instance;
        if (roundManager == null || roundManager.allPoweredLights == null) return;
        // Only the first active powered light within 6 m is tried; the loop returns after that one
        // attempt whether or not it flickered.
        foreach (Light light in roundManager.allPoweredLights)
        {
            if (light == null || !light.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(light.transform.position, position) > FlickerRange) continue;
            string flicked = FlickerSymptom.FlickNow(player, SanityMeter.Tier);
            // FlickNow returns an empty string on success, and only a success counts.
            if (flicked.Length == 0)
            {
                flickers++;
                lastFlicker = Time.time;
                Note("lights flickered as it passed");
            }
            return;
        }
    }

    // The set piece when it reaches you: a few distinct scares, then it ends.
    private static void SetPiece(PlayerControllerB player)
    {
        // Wants 2 or 3 different scares from up to 6 random picks; a repeated or failed pick
        // counts nothing.
        int want = UnityEngine.Random.Range(2, 4);
        string done = "";
        for (int attempt = 0; attempt < 6 && want > 0; attempt++)
        {
            int pick = UnityEngine.Random.Range(0, 5);
            string label = pick switch
            {
                0 => PlayIf(() => FlickerSymptom.FlickNow(player, SanityTier.Breaking), "lights"),
                1 => PlayCard("PhantomDread", player) ? "dread" : "",
                2 => SanityDirector.Find("PhantomHit") is PhantomHitSymptom hit
                     && hit.CantPlayReason(player).Length == 0
                     && hit.Start(player, SanityTier.Breaking, false, "the presence") ? "hits" : "",
                3 => SpeakNow(player),
                _ => LastSteps(player),
            };
            // Labels are joined with "+", and a repeat is caught by substring match on that
            // string.
            if (label.Length > 0 && !done.Contains(label)) { done += (done.Length > 0 ? "+" : "") + label; want--; }
        }
        Note("set piece: " + (done.Length > 0 ? done : "nothing could play"));
        // The set piece always ends the encounter, even when nothing could play.
        SanityDirector.Peak("presence");
        End("set piece");
    }

    private static string SpeakNow(PlayerControllerB player)
    {
        Speak(player);
        return "voice";
    }

    private static string LastSteps(PlayerControllerB player)
    {
        if (feet == null) return "";
        // The last step lands 1.5 m behind the player's look direction.
        Vector3 place = player.transform.position - PhantomPlacement.LookDirection(player) * 1.5f;
        if (maskSteps != null && maskStepClips != null)
            PhantomStepsSymptom.PlayMonsterStep(feet, place + Vector3.up * 0.3f, maskSteps, maskStepClips);
        else if (maskCue != null && maskCueClips != null)
            PhantomStepsSymptom.PlayMonsterStep(feet, place + Vector3.up * 0.8f, maskCue, maskCueClips);
        else
            PhantomStepsSymptom.PlayStep(feet, place + Vector3.up * 0.3f, player.currentFootstepSurfaceIndex, sprinting: true);
        return "last step";
    }

    /// <summary>
    /// Turns the empty-string success convention into the label, and any failure reason into an
    /// empty string.
    /// </summary>
    private static string PlayIf(Func<string> play, string label) => play().Length != 0 ? "" : label;

    private static bool PlayCard(string key, PlayerControllerB player)
    {
        Symptom card = SanityDirector.Find(key);
        return card != null && card.Enabled && card.CantPlayReason(player).Length == 0 && card.TryPlay(player, SanityTier.Breaking);
    }

    private static string TryArmCompanion(PlayerControllerB player, SanityTier tier)
    {
        // About as often as not, from Disturbed on: a symptom that waits for the player.
        if (tier < SanityTier.Disturbed || UnityEngine.Random.value >= ArmChance) return "";
        // Inside the factory it is a fake locked door half the time; otherwise a vanishing item.
        string key = player.isInsideFactory && UnityEngine.Random.value < 0.5f ? "FakeLockedDoor" : "VanishingItem";
        Symptom card = SanityDirector.Find(key);
        if (card is ArmedSymptom armed && armed.Enabled && armed.CantPlayReason(player).Length == 0 && armed.TryPlay(player, tier))
        {
            Telemetry.Event("SYMPTOM_ARMED", (int)tier, card.Name + " (by the presence): waits for " + armed.Waits);
            return ", armed " + key;
        }
        return "";
    }

    // Distance band for placing it: further off while uneasy.
    private static float BandFor(SanityTier tier, out float max)
    {
        if (tier == SanityTier.Uneasy)
        {
            max = 12f;
            return 8f;
        }
        max = 8f;
        return 5f;
    }

    private static bool TryHiddenPoint(PlayerControllerB player, float min, float max, out Vector3 point)
    {
        Vector3 you = player.transform.position;
        Vector3 look = PhantomPlacement.LookDirection(player);
        float near = player.isInsideFactory ? 3f : 6f;
        // Up to 14 tries behind the player; a point counts only if NavMesh sampling succeeds and
        // the player cannot see it.
        for (int i = 0; i < 14; i++)
        {
            Vector3 direction = PhantomPlacement.RandomBehindDirection(look);

            if (PhantomPlacement.TrySample(you, you + direction * UnityEngine.Random.Range(min, max),
                                           near, min * 0.6f, out point) && !Seen(player, Vector3.Distance(you, point), at: point))
                return true;
        }
        point = Vector3.zero;
        return false;
    }

    private static void Relocate(PlayerControllerB player, string why)
    {
        // Same bands as BandFor, chosen by phase: stalking relocates 8 to 12 m away, the others 5
        // to 8 m.
        float min = phase == Phase.Stalk ? 8f : 5f;
        float max = phase == Phase.Stalk ? 12f : 8f;
        // When no hidden point is found it stays where it is.
        if (TryHiddenPoint(player, min, max, out Vector3 point))
        {
            position = point;
            corners = Array.Empty<Vector3>();
            nextRepath = 0;
            seenFor = 0;
            Note("relocated (" + why + ")");
        }
    }

    private static bool Seen(PlayerControllerB player, float distance, Vector3? at = null)
    {
        // Aims 1.2 m above the floor point.
        Vector3 aim = (at ?? position) + Vector3.up * 1.2f;
        if (distance > SeenRange) return false;
        Vector3 view = player.gameplayCamera.WorldToViewportPoint(aim);
        // Behind the camera (z <= 0) or outside the view with a 5% margin counts as unseen.
        if (view.z <= 0f || view.x < -0.05f || view.x > 1.05f || view.y < -0.05f || view.y > 1.05f) return false;
        StartOfRound round = StartOfRound.Instance;
        // Seen when no room collider blocks the line from the camera; with no round it counts as
        // seen.
        return round == null || !Physics.Linecast(player.gameplayCamera.transform.position, aim,
                                                  round.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
    }

    private static void Begin(Phase next, string why)
    {
        if (phase == next) return;
        phase = next;
        // Entering Withdraw moves endsAt to now, starting the 20 s limit in Run.
        if (next == Phase.Withdraw) endsAt = Time.time;
        Note(next + " (" + why + ")");
    }

    private static void Note(string what)
    {
        // The running log stops growing at 400 characters.
        if (log.Length < 400) log += (log.Length > 0 ? "; " : "") + FormattableString.Invariant($"{Time.time - startedAt:F0}s {what}");
        Telemetry.Event("PRESENCE_EVENT", Time.time - startedAt, what);
        LastNotes = FormattableString.Invariant($"{Time.time - startedAt:F0}s {what}") + (LastNotes.Length > 0 ? " | " + LastNotes : "");
        if (LastNotes.Length > 160) LastNotes = LastNotes.Substring(0, 160);
    }

    private static void End(string why)
    {
        // Returns at once when inactive, so a second call does nothing.
        if (!active) return;
        active = false;
        endedAt = Time.time;
        inBurst = false;
        UpdateMarker();

        // The step source is destroyed after 0.8 s rather than at once.
        if (feet != null) { UnityEngine.Object.Destroy(feet.gameObject, 0.8f); feet = null; }
        PhantomAudio.Release();
        // Resets the symptom's play timer so the director counts from the end of the encounter.
        if (instance != null) instance.SecondsSincePlayed = 0f;
        Telemetry.Event("PRESENCE_END", Time.time - startedAt,
            FormattableString.Invariant($"{why} after {Time.time - startedAt:F0}s, {steps} steps since last turn"));
    }

    /// <summary>
    /// Returns the distance to the closest living, controlled other player, or -1 when there is
    /// none.
    /// </summary>
    private static float NearestTeammate(PlayerControllerB player, StartOfRound startOfRound)
    {
        float nearest = -1f;
        if (startOfRound.allPlayerScripts == null) return nearest;
        foreach (PlayerControllerB other in startOfRound.allPlayerScripts)
        {
            if (other == null || other == player || !other.isPlayerControlled || other.isPlayerDead) continue;
            float d = Vector3.Distance(player.transform.position, other.transform.position);
            if (nearest < 0 || d < nearest) nearest = d;
        }
        return nearest;
    }
}
