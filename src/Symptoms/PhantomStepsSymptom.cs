using System;
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace Sanity.Symptoms;

/// <summary>
/// Footsteps that have no one behind them.
///
/// At Uneasy a few steps walk past you somewhere behind or beside you. At
/// Disturbed they keep pace behind you on your own trail, one step for each of
/// yours. At Breaking they come at you hard from behind.
///
/// The sounds are the footstep set of the floor they land on, walking unless
/// they are sprinting, pitch-shifted per step so they never match the real
/// steps, one emitter moved step to step.
/// </summary>
internal sealed class PhantomStepsSymptom : Symptom
{
    internal override string Name => "Phantom steps";
    internal override string ConfigKey => "PhantomSteps";
    internal override string Family => "sound";
    internal override SanityTier MinTier => SanityTier.Uneasy;
    internal override float BaseWeight => 0.9f;
    internal override float RecoverySeconds => 120f;

    private const float TeammateRadius = 15f;
    private const float WalkVolume = 0.85f;
    private const float SprintVolume = 1f;
    private const float MinPitch = 0.93f;
    private const float MaxPitch = 1.07f;
    private const float StepHeight = 0.3f;              // sound reads as sole level with the floor

    private const float WalkInterval = 0.50f;           // Disturbed: footsteps walked
    private const float WalkJitter = 0.04f;
    private const float SprintInterval = 0.32f;         // Breaking: footsteps sprinted
    private const float SprintJitter = 0.03f;

    private const int PassMinSteps = 3;                 // Uneasy: a few steps walk past
    private const int PassMaxSteps = 6;
    private const float PassMinDistance = 8f;           // how far away it is when the first step lands
    private const float PassMaxDistance = 13f;
    private const float Stride = 0.75f;

    private const int FollowMinSteps = 6;               // Disturbed: they keep pace
    private const int FollowMaxSteps = 14;
    private const float FollowMinDistance = 6f;         // how far behind your stride theirs lands
    private const float FollowMaxDistance = 9f;
    private const float FollowDrift = 0.3f;             // small wander, so it is two walkers, not a metronome
    private const float FollowMinStraight = 4f;         // your "straight line" must be this long or we wait

    private const float FollowMinLag = 0.24f;           // seconds behind YOUR footsteps
    private const float FollowMaxLag = 0.42f;
    private const float FollowLagJitter = 0.08f;        // per-step variation around that lag
    private const float FollowLagDrift = 0.03f;         // how fast the lag itself wanders

    private const float WalkingRecently = 0.8f;         // a local footstep this recent counts as "walking"
    private const float FollowGiveUpSeconds = 8f;       // stopped this long and they stop (you caught them)

    private const float RushMinStart = 10f;             // they start between these, behind you
    private const float RushMaxStart = 12f;
    private const float RushMinClear = 8f;              // the lane behind you must be open this far
    private const float RushMinEnd = 1.5f;              // and they stop this far from you, not on you
    private const float RushMaxEnd = 2.5f;
    private const float RushMinSeconds = 2f;            // the whole approach takes at least this long
    private const float RushMaxSeconds = 3f;

    private const float LookAngle = 60f;                // within this of where you're facing = seen it; held 0.3s, so a glance doesn't count
    private const float LookSeconds = 0.3f;
    private const int PlacementAttempts = 12;

    private const float TrailSpacing = 0.5f;            // metres between recorded points
    private const int TrailLength = 160;                // ~80 metres of path
    private const float TrailJump = 4f;                 // too-big jump = you teleported: start over

    // where you've actually been walking -
    // Disturbed steps are laid out BEHIND you along this, not around you
    private static readonly Vector3[] trailPoints = new Vector3[TrailLength];
    private static readonly int[] trailSurfaces = new int[TrailLength];
    private static int trailCount;
    private static int trailNewest;
    private static bool trailInside;
    private static Vector3 lastPosition;

    private static float lastLocalStep = -9999f;        // last footstep YOU played
    private static bool following;
    private static float followLag;                     // seconds behind your own footstep
    private const int PendingMax = 4;                   // most of their steps queued at once
    private static int pendingCount;
    private static readonly float[] pendingAt = new float[PendingMax];
    private static readonly bool[] pendingSprint = new bool[PendingMax];

    private static PhantomStepsSymptom instance;

    // the three ways they come
    private enum Mode { Pass, Follow, Rush }

    /// <summary>
    /// The constructor records the most recent instance; Rush uses it to trigger chains, since its
    /// body is static.
    /// </summary>
    internal PhantomStepsSymptom() => instance = this;

    internal override string CantPlayReason(PlayerControllerB player)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.footstepSurfaces == null || round.footstepSurfaces.Length == 0)
            return "no round";
        if (player.isInHangarShipRoom) return "in ship";
        if (PhantomAudio.IsPlaying) return "already playing";
        if (player.isClimbingLadder) return "busy: on a ladder";
        if (player.inSpecialInteractAnimation) return "busy: in an animation";
        if (player.isSprinting) return "busy: sprinting";

        var teammate = NearestTeammate(player, round);
        // A negative distance means no living teammate was found, and that case is allowed.
        if (teammate >= 0f && teammate <= TeammateRadius)
            return FormattableString.Invariant($"teammate close: {teammate:F0} m (needs over {TeammateRadius:F0})");

        return "";
    }

    internal override bool TryPlay(PlayerControllerB player, SanityTier tier)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.footstepSurfaces == null || round.footstepSurfaces.Length == 0)
        {
            LastFailure = "no footstep sounds";
            return false;
        }

        if (PhantomAudio.IsPlaying)
        {
            LastFailure = "a phantom sound is already playing";
            return false;
        }

        var mode = tier == SanityTier.Breaking
            ? Mode.Rush
            : tier == SanityTier.Disturbed ? Mode.Follow : Mode.Pass;

        // the floor you're on now
        int surface = player.currentFootstepSurfaceIndex;

        Vector3[] stops = null;
        var origin = Vector3.zero;
        float distance = 0f, to = 0f, seconds = 0f;
        int steps;
        string plan;

        switch (mode)
        {
            case Mode.Pass:
                steps = UnityEngine.Random.Range(PassMinSteps, PassMaxSteps + 1);
                stops = PlanPass(player, steps);
                if (stops == null)
                {
                    LastFailure = "no floor behind or beside you";
                    return false;
                }
                distance = Vector3.Distance(player.transform.position, stops[0]);
                plan = FormattableString.Invariant($"pass x{steps} {SurfaceName(surface)} {distance:F0}m {PhantomPlacement.Side(player, stops[0])}");
                break;

            case Mode.Follow:
                // they only follow while you're walking
                if (Time.time - lastLocalStep > WalkingRecently)
                {
                    LastFailure = "you're standing still (they only follow while you walk)";
                    return false;
                }

                // their first step lands a few metres back along your own trail
                distance = UnityEngine.Random.Range(FollowMinDistance, FollowMaxDistance);
                Vector3 spot; int spotSurface;
                if (!TryTrailPoint(player.transform.position, distance, out spot, out spotSurface)
                    || PhantomPlacement.FlatDistance(player.transform.position, spot) < FollowMinStraight)
                {
                    LastFailure = "no path behind you yet (you haven't walked far enough)";
                    return false;
                }

                // they keep going as long as you keep walking, up to this many steps
                steps = UnityEngine.Random.Range(FollowMinSteps, FollowMaxSteps + 1);
                // Follow's real positions are picked step by step in Follow; this single point
                // only places the emitter and gives LastSource a value.
                stops = new[] { spot + Vector3.up * StepHeight };
                // The first follow step uses the surface recorded on your trail at that spot, not
                // the one under you now.
                surface = spotSurface;
                plan = FormattableString.Invariant($"follow x{steps} {SurfaceName(surface)} {distance:F0}m behind on your path");
                break;

            default:
                if (!PlanRush(player, out origin, out distance))
                {
                    LastFailure = "no open floor behind you";
                    return false;
                }

                to = UnityEngine.Random.Range(RushMinEnd, RushMaxEnd);
                seconds = UnityEngine.Random.Range(RushMinSeconds, RushMaxSeconds);
                // Steps fit the sprint cadence across the whole approach: 2.5 s / 0.32 gives 7.8,
                // which rounds to 8, plus 1 makes 9 steps, the first landing at time zero.
                steps = Mathf.Max(2, Mathf.RoundToInt(seconds / SprintInterval) + 1);
                // the real endpoint is recomputed every step - stops is just enough
                // for the sound and the log to have something real to show
                stops = new[] { RushPoint(player, origin, distance) };
                plan = FormattableString.Invariant($"rush x{steps} {SurfaceName(surface)} {distance:F0}->{to:F0}m over {seconds:F1}s {PhantomPlacement.Side(player, stops[0])}");
                break;
        }

        // The claim is taken only after planning succeeds, so a failed plan never holds the shared
        // phantom audio slot.
        if (!PhantomAudio.TryClaim())
        {
            LastFailure = "a phantom sound is already playing";
            return false;
        }

        var source = PhantomAudio.CreateSource(
            "Sanity.PhantomSteps",
            FootstepTemplate(player, round),
            stops[0],
            true,
            1f);

        IEnumerator body = mode switch
        {
            Mode.Pass => Pass(player, source, stops, surface),
            Mode.Follow => Follow(player, source, steps, distance),
            _ => Rush(player, source, origin, distance, to, seconds, steps, surface),
        };

        // If the coroutine cannot start, undo both the emitter and the claim here, because Finish
        // will never run.
        if (!PhantomAudio.Run(body))
        {
            UnityEngine.Object.Destroy(source.gameObject);
            PhantomAudio.Release();
            LastFailure = "nothing to run it on";
            return false;
        }

        LastSource = stops[0];

        var moving = player.isSprinting ? "sprinting"
            : Time.time - lastLocalStep <= WalkingRecently ? "walking" : "still";
        Telemetry.Event("PHANTOM_STEPS", distance,
            plan + $" (you {moving})");
        return true;
    }

    internal override void Watch(PlayerControllerB player)
    {
        var position = player.transform.position;

        // new day, or the elevator - don't let a followed path carry across a
        // teleport, it would read as a phantom walking through a wall
        bool teleported = (position - lastPosition).sqrMagnitude > TrailJump * TrailJump;
        lastPosition = position;

        // The trail also restarts on death and when crossing the facility boundary, so a followed
        // path never spans inside and outside.
        if (player.isPlayerDead || teleported || player.isInsideFactory != trailInside)
        {
            trailCount = 0;
            trailInside = player.isInsideFactory;
        }

        // Nothing is recorded while dead or on a ladder, so ladder rungs never become trail
        // points.
        if (player.isPlayerDead || player.isClimbingLadder)
            return;

        // a little way from the last point, not every frame, or a slow walker's
        // trail is thirty guesses and a fast one's is three points
        if (trailCount == 0
            || (position - trailPoints[trailNewest]).sqrMagnitude >= TrailSpacing * TrailSpacing)
        {
            // On the first point the ring restarts at slot 0; after that the newest slot advances
            // and overwrites the oldest once all 160 are filled.
            trailNewest = trailCount == 0 ? 0 : (trailNewest + 1) % TrailLength;
            trailPoints[trailNewest] = position;
            trailSurfaces[trailNewest] = player.currentFootstepSurfaceIndex;
            trailCount = Mathf.Min(trailCount + 1, TrailLength);
        }
    }

    internal override void ResetDay()
    {
        // lastLocalStep goes back to a far-past time, so no follow can start until you take a
        // fresh step.
        trailCount = 0;
        lastLocalStep = -9999f;
    }

    /// <summary>One of your own footsteps: while they follow, it queues one of
    /// theirs a beat behind it.</summary>
    internal static void OnLocalStep(PlayerControllerB player)
    {
        lastLocalStep = Time.time;
        // The queue is capped at PendingMax, and extra steps of yours are dropped rather than
        // queued, so they never bunch up a long backlog to play after you stop.
        if (!following || pendingCount >= PendingMax)
            return;

        // The lag random-walks by at most 0.03 s per step and stays clamped to 0.24 to 0.42 s;
        // each queued step then adds its own up to ±0.08 s on top.
        followLag = Mathf.Clamp(
            followLag + UnityEngine.Random.Range(-FollowLagDrift, FollowLagDrift),
            FollowMinLag, FollowMaxLag);
        pendingAt[pendingCount] = Time.time + followLag + UnityEngine.Random.Range(-FollowLagJitter, FollowLagJitter);
        pendingSprint[pendingCount] = player.isSprinting;
        pendingCount++;
    }

    // ------------------------------------------------------------------
    // bodies: every frame they sit still until their time comes, then step

    private static IEnumerator Pass(
        PlayerControllerB player,
        AudioSource source,
        Vector3[] path,
        int surface,
        string mode = "pass")
    {
        bool inside = player.isInsideFactory;
        int played = 0;
        string ended = "";
        float started = Time.time;

        try
        {
            float looked = 0f;

            for (int i = 0; i < path.Length && ended.Length == 0; i++)
            {
                PlayStep(source, path[i], surface, false);
                played++;

                float wait = i < path.Length - 1
                    ? WalkInterval + UnityEngine.Random.Range(-WalkJitter, WalkJitter)
                    : 0f;

                for (float elapsed = 0f; elapsed < wait && ended.Length == 0; elapsed += Time.deltaTime)
                {
                    yield return null;

                    ended = Interrupted(player, inside);
                    if (ended.Length == 0 && Watched(player, path[i], ref looked, LookSeconds))
                        ended = "looked toward them";
                }
            }

            if (ended.Length == 0)
                ended = "walked past";

            // This tail lets the last one-shot ring out before Finish destroys the source.
            yield return new WaitForSeconds(0.6f);
        }
        finally
        {
            // Finish runs even when the coroutine is stopped from outside, so the emitter is
            // destroyed and the audio claim released on every exit.
            Finish(source, mode, played, path.Length, ended, started);
        }
    }

    private static IEnumerator Follow(PlayerControllerB player, AudioSource source, int planned, float distance)
    {
        bool inside = player.isInsideFactory;
        int played = 0;
        string ended = "";
        float started = Time.time;

        // start a beat or two behind your own footsteps, drifting within the band
        followLag = UnityEngine.Random.Range(FollowMinLag, FollowMaxLag);
        pendingCount = 0;
        following = true;

        try
        {
            // where their last step actually landed
            var heard = source.transform.position;
            float looked = 0f;

            while (played < planned)
            {
                yield return null;

                ended = Interrupted(player, inside);
                if (ended.Length > 0)
                    break;

                // only once they've had their first footstep
                if (played > 0 && Watched(player, heard, ref looked, LookSeconds))
                {
                    ended = "looked back";
                    break;
                }

                // gave up waiting for you to walk again - means you stopped, not
                // that you outran them (outrunning is allowed and expected)
                if (Time.time - lastLocalStep > FollowGiveUpSeconds)
                {
                    ended = "you stopped";
                    break;
                }

                // one step per step they heard you take, at the same moment plus
                // their own beat of timing - never ahead of it, so they can't be
                // hitting the floor a beat early even if you speed up (sprint)
                // or stop dead (1:1, can't run ahead of an empty pending queue)
                if (pendingCount > 0 && Time.time >= pendingAt[0])
                {
                    bool sprint = pendingSprint[0];
                    for (int i = 1; i < pendingCount; i++)
                    {
                        pendingAt[i - 1] = pendingAt[i];
                        pendingSprint[i - 1] = pendingSprint[i];
                    }
                    pendingCount--;

                    distance = Mathf.Clamp(
                        distance + UnityEngine.Random.Range(-FollowDrift, FollowDrift),
                        FollowMinDistance, FollowMaxDistance);

                    int surface;
                    Vector3 where;
                    // A step whose trail point is missing or too close in a straight line is
                    // dropped, but its queue slot is still used, so played can lag behind the
                    // steps you took.
                    if (TryTrailPoint(player.transform.position, distance, out where, out surface)
                        && PhantomPlacement.FlatDistance(player.transform.position, where) >= FollowMinStraight)
                    {
                        heard = where + Vector3.up * StepHeight;
                        PlayStep(source, heard, surface, sprint);
                        played++;
                    }
                }
            }

            if (ended.Length == 0)
                ended = "finished";

            // Stop queueing before the trailing wait so your steps during the 0.6 s tail add
            // nothing; finally clears it again in case the coroutine is stopped early.
            following = false;
            yield return new WaitForSeconds(0.6f);
        }
        finally
        {
            // The shared static state is reset here so a stopped or finished Follow never leaves
            // the next run with a stale queue.
            following = false;
            pendingCount = 0;
            Finish(source, "follow", played, planned, ended, started);
        }
    }

    private static IEnumerator Rush(
        PlayerControllerB player,
        AudioSource source,
        Vector3 behind,
        float startDistance,
        float endDistance,
        float seconds,
        int steps,
        int surface,
        string mode = "rush")
    {
        bool inside = player.isInsideFactory;
        int played = 0;
        string ended = "";
        float started = Time.time;

        try
        {
            // steps is at least 2 (TryPlay takes Mathf.Max(2, ...)), so steps - 1 never divides by
            // zero; 2.5 s over 9 steps gives a gap of about 0.31 s.
            float gap = seconds / (steps - 1);
            float looked = 0f;
            int i = 0;

            while (i < steps && ended.Length == 0)
            {
                // recomputed from where you are at the moment each step lands
                var at = RushPoint(player, behind, Mathf.Lerp(startDistance, endDistance, (float)i / (steps - 1)));

                PlayStep(source, at, surface, true);
                played++;

                float wait = i < steps - 1
                    ? gap + UnityEngine.Random.Range(-SprintJitter, SprintJitter)
                    : 0f;

                for (float elapsed = 0f; elapsed < wait && ended.Length == 0; elapsed += Time.deltaTime)
                {
                    yield return null;

                    ended = Interrupted(player, inside);
                    // A zero hold means any frame spent looking toward the last step ends a rush;
                    // only Pass and Follow need the look held.
                    if (ended.Length == 0 && Watched(player, at, ref looked, 0f))
                        ended = "looked back";
                }

                i++;
            }

            if (ended.Length == 0)
            {
                ended = "reached you";

                if (mode == "rush" && instance != null)
                {
                    SanityDirector.Peak("a rush reached you");
                    Chains.Trigger(instance, "reached you");
                }
            }

            yield return new WaitForSeconds(0.6f);
        }
        finally
        {
            Finish(source, mode, played, steps, ended, started);
        }
    }

    // ------------------------------------------------------------------

    internal static void PlayStep(AudioSource source, Vector3 position, int surface, bool sprinting)
    {
        var clips = SurfaceClips(surface);
        if (clips == null)
            return;

        int i = UnityEngine.Random.Range(0, clips.Length);
        // Never repeat the previous clip index back to back; with one clip the index wraps to
        // itself.
        if (i == previousClip)
            i = (i + 1) % clips.Length;
        previousClip = i;

        source.transform.position = position;
        source.pitch = UnityEngine.Random.Range(MinPitch, MaxPitch);
        // Pitch and position are set even when the clip is null, so a null slot just plays silence
        // for that step.
        if (clips[i] != null)
            source.PlayOneShot(clips[i], sprinting ? SprintVolume : WalkVolume);
    }

    private static int previousClip = -1;

    private static void Finish(AudioSource source, string mode, int played, int planned, string ended, float started)
    {
        if (source != null)
            UnityEngine.Object.Destroy(source.gameObject);

        PhantomAudio.Release();

        var lived = Time.time - started;
        Telemetry.Event("PHANTOM_STEPS_END", played,
            FormattableString.Invariant($"{mode} {played}/{planned} steps ended {ended} after {lived:F1}s"));
    }

    /// <summary>Why a body in the middle of its steps should stop: the scene it
    /// was placed into is gone.</summary>
    private static string Interrupted(PlayerControllerB player, bool inside)
    {
        if (player == null || player.isPlayerDead) return "died";
        if (!SanityMeter.OnMoon) return "left the moon";
        // The facility state is captured when the body starts; crossing it in either direction
        // ends the body.
        if (player.isInsideFactory != inside) return inside ? "left the facility" : "went inside";
        if (player.isInHangarShipRoom) return "entered the ship";
        return "";
    }

    /// <summary>True once you've been looking toward a body for holdSeconds
    /// straight. A glance doesn't count - you have to stop and hold it,
    /// because that's the point: you saw nothing.</summary>
    private static bool Watched(PlayerControllerB player, Vector3 point, ref float looked, float holdSeconds)
    {
        // The look counter resets the moment you face away, so the hold must be continuous.
        if (PhantomPlacement.AngleFromLook(player, point) < LookAngle)
        {
            looked += Time.deltaTime;
            return looked >= holdSeconds;
        }

        looked = 0f;
        return false;
    }

    private static Vector3[] PlanPass(PlayerControllerB player, int steps)
    {
        var origin = player.transform.position;
        var look = PhantomPlacement.LookDirection(player);
        // The navmesh sample margin is wider outside, where the floor is more open.
        float floorMargin = player.isInsideFactory ? 3.5f : 8f;

        for (int attempt = 0; attempt < PlacementAttempts; attempt++)
        {
            var dir = PhantomPlacement.RandomBehindDirection(look);
            float first = UnityEngine.Random.Range(PassMinDistance, PassMaxDistance);

            if (!PhantomPlacement.TrySample(origin, origin + dir * first, floorMargin, 5.6f, out var start))
                continue;

            // the whole walk runs roughly perpendicular to where they appear,
            // not toward you - walking at you reads as menace, not as ignorance
            var side = Vector3.Cross(Vector3.up, PhantomPlacement.Flat(start - origin));
            if (UnityEngine.Random.value < 0.5f)
                side = -side;

            // if the stride won't fit that way, take the other side if it's clearer
            float needed = Stride * (steps - 1);
            float clear = PhantomPlacement.ClearWalk(start, side, needed);
            if (clear < needed)
            {
                float other = PhantomPlacement.ClearWalk(start, -side, needed);
                if (other > clear)
                {
                    side = -side;
                    clear = other;
                }
            }

            // steps spaced along the clear walk, each snapped to the navmesh
            float spacing = steps > 1 ? Mathf.Min(Stride, clear / (steps - 1)) : 0f;
            var pass = new Vector3[steps];
            for (int i = 0; i < steps; i++)
            {
                var spot = start + side * (spacing * i);
                // The snap radius reuses RushMinEnd (1.5 m); a step with no navmesh within it
                // keeps its raw position.
                if (NavMesh.SamplePosition(spot, out var hit, RushMinEnd, NavMesh.AllAreas))
                    spot = hit.position;
                pass[i] = spot + Vector3.up * StepHeight;
            }
            return pass;
        }

        return null;
    }

    private static bool PlanRush(PlayerControllerB player, out Vector3 direction, out float start)
    {
        direction = Vector3.zero;
        start = 0f;

        // the floor under you is where the lane is measured from
        if (!PhantomPlacement.TryFloorUnder(player, out var floor))
            return false;

        var look = PhantomPlacement.LookDirection(player);

        for (int attempt = 0; attempt < PlacementAttempts; attempt++)
        {
            var dir = PhantomPlacement.RandomBehindDirection(look);

            // walked, not a line-of-sight count - that line can run straight into a
            // wall or a ledge
            float walked = PhantomPlacement.ClearWalk(floor, dir, RushMaxStart);
            // Fewer than 8 m clear behind in this direction means another random direction is
            // tried, up to 12 attempts.
            if (walked < RushMinClear)
                continue;

            direction = dir;
            // The start is kept at least 0.5 m short of where the clear walk ends, so it never
            // sits at the obstacle.
            start = Mathf.Min(UnityEngine.Random.Range(RushMinStart, RushMaxStart), walked - 0.5f);
            return true;
        }

        return false;
    }

    // where the rush is at `distance` along its direction from you, snapped to
    // the navmesh when there is some close by
    private static Vector3 RushPoint(PlayerControllerB player, Vector3 direction, float distance)
    {
        var point = player.transform.position + direction * distance;

        // Off the navmesh, for example over a drop, the raw point is used unsnapped.
        if (NavMesh.SamplePosition(point, out var hit, RushMinEnd, NavMesh.AllAreas))
            point = hit.position;

        return point + Vector3.up * StepHeight;
    }

    /// <summary>A point on your own recorded path, `distance` metres behind you.</summary>
    internal static bool TryTrailPoint(Vector3 here, float distance, out Vector3 point, out int surface)
    {
        point = Vector3.zero;
        surface = 0;

        float remaining = distance;
        var current = here;

        // The first leg runs from your current position to the newest recorded point, so the
        // distance is measured along the path, not as a straight line.
        for (int i = 0; i < trailCount; i++)
        {
            // Walk the ring buffer from newest to oldest; adding TrailLength keeps the index
            // non-negative before the modulo.
            int index = (trailNewest - i + TrailLength) % TrailLength;
            var from = trailPoints[index];

            float leg = Vector3.Distance(current, from);
            // The point lies on this leg, so interpolate by the remaining fraction; a zero-length
            // leg yields the leg's start instead of dividing by zero.
            if (leg >= remaining)
            {
                point = Vector3.Lerp(current, from, leg > 0f ? remaining / leg : 0f);
                surface = trailSurfaces[index];
                return true;
            }

            remaining -= leg;
            current = from;
        }

        // False when the recorded path is shorter than the distance asked for, for example right
        // after the trail was reset.
        return false;
    }

    /// <summary>The monster's own step bank, found by name, or null.</summary>
    internal static MonsterSound FootstepsOf(MonsterEntry entry)
    {
        foreach (var sound in entry.Sounds)
            if (sound.Name == "footsteps") return sound;
        return null;
    }

    /// <summary>One step of theirs, with pitch and volume jitter.</summary>
    internal static void PlayMonsterStep(AudioSource source, Vector3 position, MonsterSound feet, AudioClip[] clips)
    {
        var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        if (clip == null)
            return;

        source.transform.position = position;
        source.pitch = UnityEngine.Random.Range(feet.MinPitch, feet.MaxPitch);
        source.PlayOneShot(clip, UnityEngine.Random.Range(feet.MinVolume, feet.MaxVolume));
    }

    private static AudioClip[] SurfaceClips(int surface)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.footstepSurfaces == null || round.footstepSurfaces.Length == 0)
            return null;

        // An out-of-range surface index falls back to surface 0 rather than failing.
        if (surface < 0 || surface >= round.footstepSurfaces.Length)
            surface = 0;

        var clips = round.footstepSurfaces[surface]?.clips;
        return clips != null && clips.Length > 0 ? clips : null;
    }

    private static string SurfaceName(int surface)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.footstepSurfaces == null ||
            surface < 0 || surface >= round.footstepSurfaces.Length ||
            round.footstepSurfaces[surface] == null)
            return "surface " + surface;

        return round.footstepSurfaces[surface].surfaceTag;
    }

    /// <summary>
    /// Another player's movement audio, used as a template for routing and
    /// mixing - this class creates its own emitter.
    /// </summary>
    internal static AudioSource FootstepTemplate(PlayerControllerB player, StartOfRound startOfRound)
    {
        if (startOfRound.allPlayerScripts != null)
        {
            foreach (var candidate in startOfRound.allPlayerScripts)
            {
                // The first other player with movement audio is used, in allPlayerScripts order.
                if (candidate == null || candidate == player) continue;
                if (candidate.movementAudio == null) continue;
                return candidate.movementAudio;
            }
        }

        // nobody else - fall back to your own routing
        return player.movementAudio;
    }

    private static float NearestTeammate(PlayerControllerB player, StartOfRound startOfRound)
    {
        float nearest = -1f;

        if (startOfRound.allPlayerScripts == null) return nearest;

        foreach (var candidate in startOfRound.allPlayerScripts)
        {
            if (candidate == null || candidate == player) continue;
            if (!candidate.isPlayerControlled || candidate.isPlayerDead) continue;

            float distance = Vector3.Distance(player.transform.position, candidate.transform.position);
            // Nearest stays -1 until a living, controlled teammate is seen.
            if (nearest < 0f || distance < nearest) nearest = distance;
        }

        return nearest;
    }
}
