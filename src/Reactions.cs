/*
 * Records how the local player looked and moved after each symptom and after silent control
 * events, and logs each event as one REACTION telemetry line. Tick keeps a 3 s rolling record of
 * yaw change and horizontal distance in 0.1 s bins, plus a smoothed speed. It also schedules
 * control probes at random exponential gaps, advances every open probe, and emits and drops each
 * one once its window ends. OnSymptom opens real probes, NoteConfound and Flush mark open probes
 * as spoiled, Flush emits them early, and Reset clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace Sanity
{
    // Measures whether the player turned, stopped or fled after a symptom. Real
    // symptoms and randomly timed control events, where nothing plays, get the
    // same probe so the two can be compared. Yaw and speed over the 3 s after
    // each event are compared with the 3 s before.
    internal static class Reactions
    {
        private const float Window = 6f;
        private const float WalkieWindow = 20f;     // walkie chatter runs on its own clock
        private const float AfterSeconds = 3f;
        private const float BinSeconds = 0.1f;
        private const int Bins = 30;                // 3 s rolling buffer
        /// <summary>
        /// Mean gap in seconds between control events; NextGap draws each gap from an exponential
        /// distribution with this mean.
        /// </summary>
        private const float ControlMeanGap = 40f;   // Poisson control events
        private const float ControlQuietBefore = 10f;
        // A turn counts once the view comes within this many degrees of the source.
        private const float TurnCone = 30f;
        private const float TurnStartMin = 90f;      // only turns that start with the source behind
        /// <summary>
        /// Speeds in metres per second: a probe counts as stopped only if the player moved at 2 or
        /// more before the event and the smoothed speed falls to 0.6 or less within the first 3 s.
        /// </summary>
        private const float StopFrom = 2f;
        private const float StopTo = 0.6f;
        private const float MoveMetres = 2f;

        /// <summary>
        /// One measured event; an empty Confound means nothing spoiled it, and only the first
        /// reason written is kept.
        /// </summary>
        private sealed class Probe
        {
            internal bool Real;
            internal string Name = "";
            internal float T0;
            internal bool Directional;
            internal Vector3 Source;
            internal float StartAngle;
            internal bool Turned;
            internal float TurnTime = -1f;
            /// <summary>
            /// The Before values are degrees per second and metres per second averaged over the 3 s
            /// ring; the After values are running totals that Emit divides by 3.
            /// </summary>
            internal float YawBefore;
            internal float SpeedBefore;
            internal float YawAfter;
            internal float DistAfter;
            internal bool Stopped;
            internal bool Sprinted;
            internal bool SprintingAtStart;
            internal bool Scan;
            internal bool Use;
            internal bool Walkie;
            internal bool HasWalkie;
            internal bool Away;
            internal bool Toward;
            internal bool Moved;
            internal Vector3 StartPos;
            internal string Confound = "";
            internal string Context = "";
        }

        private static readonly List<Probe> Open = new List<Probe>();
        /// <summary>
        /// Ring buffers of per-bin sums: bin is the slot being filled and binTime is the time
        /// already counted into it.
        /// </summary>
        private static readonly float[] YawBins = new float[Bins];
        private static readonly float[] DistBins = new float[Bins];
        private static int bin;
        private static float binTime;
        private static float lastYaw;
        private static bool hasYaw;
        private static Vector3 lastPos;
        private static bool hasPos;
        /// <summary>
        /// With a 0.3 s time constant, a frame with dt 0.0167 moves it about 5.4% of the way to the
        /// new speed.
        /// </summary>
        private static float smoothSpeed;             // exp-filtered, for "stopped"
        private static float nextControl = -1f;

        /// <summary>
        /// Every open probe, real ones included, is marked before controls are dropped, and this
        /// marking happens even when telemetry is off or there is no local player.
        /// </summary>
        internal static void OnSymptom(Symptoms.Symptom symptom, Vector3? source)
        {
            foreach (var probe in Open)
                if (probe.Confound.Length == 0) probe.Confound = "another symptom";
            Open.RemoveAll(p => !p.Real);   // a real symptom drops open controls

            var player = Local();
            if (player == null || !Plugin.TelemetryEnabled.Value) return;
            Open.Add(NewProbe(player, true, symptom.ConfigKey, source));
        }

        internal static void NoteConfound(string why)
        {
            foreach (var probe in Open)
                if (probe.Confound.Length == 0) probe.Confound = why;
        }

        /// <summary>
        /// Clearing hasYaw and hasPos makes the next Tick start fresh instead of counting the jump
        /// from the old view or position.
        /// </summary>
        internal static void Reset()
        {
            Open.Clear();
            hasYaw = hasPos = false;
            nextControl = -1f;
            System.Array.Clear(YawBins, 0, Bins);
            System.Array.Clear(DistBins, 0, Bins);
        }

        /// <summary>
        /// Each frame the measurements are taken and binned first, then a control may be opened,
        /// and last each open probe is updated with this frame's yaw change and distance.
        /// </summary>
        internal static void Tick(PlayerControllerB player)
        {
            float dt = Time.deltaTime;
            float yaw = player.gameplayCamera.transform.eulerAngles.y;
            // DeltaAngle handles the wrap at 360, so a turn from 350 to 10 degrees counts as 20.
            float yawDelta = hasYaw ? Mathf.Abs(Mathf.DeltaAngle(lastYaw, yaw)) : 0f;
            lastYaw = yaw;
            hasYaw = true;

            Vector3 pos = player.transform.position;
            Vector3 move = hasPos ? pos - lastPos : Vector3.zero;
            move.y = 0f;
            // A jump of 4 m or more in one frame is a teleport (elevators), not movement.
            float dist = move.magnitude < 4f ? move.magnitude : 0f;
            lastPos = pos;
            hasPos = true;
            // Skipped when dt is 0, which would divide by zero.
            if (dt > 0f)
                smoothSpeed = Mathf.Lerp(smoothSpeed, dist / dt, 1f - Mathf.Exp(-dt / 0.3f));

            binTime += dt;
            YawBins[bin] += yawDelta;
            DistBins[bin] += dist;
            // The bin closes when the time reaches 0.1 s, and any excess is carried into the next
            // bin. The new slot is zeroed before reuse because it still holds data from 3 s
            // earlier.
            if (binTime >= BinSeconds)
            {
                binTime -= BinSeconds;
                bin = (bin + 1) % Bins;
                YawBins[bin] = 0f;
                DistBins[bin] = 0f;
            }

            if (nextControl < 0f) nextControl = Time.time + NextGap();
            if (Time.time >= nextControl)
            {
                // Rescheduled whether or not a control is opened, so skipped events are not made
                // up later.
                nextControl = Time.time + NextGap();
                if (SanityDirector.SecondsSinceLast >= ControlQuietBefore
                    && !player.isPlayerDead && !player.quickMenuManager.isMenuOpen)
                {
                    // Same placement rule as a real knock, but nothing plays:
                    // this stands in for a silent "nothing at all".
                    var direction = Symptoms.PhantomPlacement.RandomBehindDirection(
                        Symptoms.PhantomPlacement.LookDirection(player));
                    // The source placed 8 m behind makes the control directional, so its turn and
                    // movement measures compare with those of real symptoms.
                    Open.Add(NewProbe(player, false, "control", pos + direction * 8f));
                }
            }

            // The loop runs backwards so RemoveAt doesn't skip the next probe.
            for (int i = Open.Count - 1; i >= 0; i--)
            {
                var probe = Open[i];
                float elapsed = Time.time - probe.T0;
                // Update runs before the window check, so the frame that closes a probe is still
                // counted.
                Update(player, probe, elapsed, yawDelta, dist);
                // Players carrying a powered walkie get a longer window to catch
                // them talking over it.
                float window = probe.HasWalkie ? WalkieWindow : Window;
                if (elapsed >= window)
                {
                    Emit(probe);
                    Open.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Emits every open probe at once, however short its time so far, and tags unspoiled ones
        /// with why so that cut-short rows can be told apart.
        /// </summary>
        internal static void Flush(string why)
        {
            foreach (var probe in Open)
            {
                if (probe.Confound.Length == 0) probe.Confound = why;
                Emit(probe);
            }
            Open.Clear();
        }

        private static float NextGap()
        {
            // Inverse-CDF sampling gives -ln(U) times 40, so U = 0.5 gives about 27.7 s; the
            // 0.0001 floor avoids ln(0) and caps a gap at about 368 s.
            return -Mathf.Log(Mathf.Max(0.0001f, UnityEngine.Random.value)) * ControlMeanGap;
        }

        private static Probe NewProbe(PlayerControllerB player, bool real, string name, Vector3? source)
        {
            float yawRecent = 0f, distRecent = 0f;
            // Sums all 30 bins, which cover the last 3 s; dividing by 3 below turns, say, 90
            // degrees of turning into 30 degrees per second.
            for (int i = 0; i < Bins; i++) { yawRecent += YawBins[i]; distRecent += DistBins[i]; }

            var probe = new Probe
            {
                Real = real,
                Name = name,
                T0 = Time.time,
                Directional = source.HasValue,
                Source = source ?? Vector3.zero,
                YawBefore = yawRecent / 3f,
                SpeedBefore = distRecent / 3f,
                SprintingAtStart = player.isSprinting,
                HasWalkie = CarriesPoweredWalkie(player),
                StartPos = player.transform.position,
            };
            if (probe.Directional)
                probe.StartAngle = Symptoms.PhantomPlacement.AngleFromLook(player, probe.Source);

            string place = player.isInsideFactory ? "inside"
                         : player.isInHangarShipRoom ? "ship" : "outside";
            // Invariant formatting keeps the decimal point the same under any system locale;
            // moving=1 means at least 1 m/s before the event.
            probe.Context = FormattableString.Invariant(
                $"place={place} company={(SanityMeter.NearTeammate ? 1 : 0)} moving={(probe.SpeedBefore >= 1f ? 1 : 0)} tier={SanityMeter.Tier} fear={SanityMeter.Fear:F2} light={(LightOn(player) ? 1 : 0)} has_walkie={(probe.HasWalkie ? 1 : 0)}");
            return probe;
        }

        private static void Update(PlayerControllerB player, Probe probe, float elapsed, float yawDelta, float dist)
        {
            // A dead player's probe stops collecting but stays open and is still emitted when its
            // window ends.
            if (player.isPlayerDead)
            {
                if (probe.Confound.Length == 0) probe.Confound = "died";
                return;
            }

            // Real fear or damage since the event spoils the measurement.
            if (probe.Confound.Length == 0)
            {
                // A fear or damage time below elapsed means it happened after the probe opened. At
                // elapsed 2 with fear 1.5 s ago, the fear came 0.5 s in.
                if (SanityMeter.SecondsSinceRealFear < elapsed) probe.Confound = "real fear";
                else if (SanityMeter.SecondsSinceDamage < elapsed) probe.Confound = "damage";
            }

            // These are totals over the first 3 s; Emit divides them by AfterSeconds to match the
            // per-second before values.
            if (elapsed <= AfterSeconds)
            {
                probe.YawAfter += yawDelta;
                probe.DistAfter += dist;
                if (probe.SpeedBefore >= StopFrom && smoothSpeed <= StopTo) probe.Stopped = true;
                if (!probe.SprintingAtStart && player.isSprinting) probe.Sprinted = true;
            }

            // Scan, use, turn and movement are limited to Window, even for walkie probes that stay
            // open 20 s.
            if (elapsed <= Window)
            {
                probe.Scan |= InputWatch.Pressed("PingScan");
                probe.Use |= InputWatch.Pressed("Interact");

                // The first time the view comes within the cone of the source is
                // recorded; looking away again doesn't undo it.
                if (probe.Directional && !probe.Turned && probe.StartAngle >= TurnStartMin
                    && Symptoms.PhantomPlacement.AngleFromLook(player, probe.Source) <= TurnCone)
                {
                    probe.Turned = true;
                    probe.TurnTime = elapsed;
                }

                // Judged once, on the first frame at or after 4 s: the horizontal displacement is
                // dotted with the Flat source-to-start vector. A result of at least MoveMetres
                // counts as away, at most minus MoveMetres as toward, and anything in between as
                // neither.
                if (probe.Directional && !probe.Moved && elapsed >= 4f)
                {
                    probe.Moved = true;
                    var outward = Symptoms.PhantomPlacement.Flat(probe.StartPos - probe.Source);
                    var motion = player.transform.position - probe.StartPos;
                    motion.y = 0f;
                    float along = Vector3.Dot(motion, outward);
                    probe.Away = along >= MoveMetres;
                    probe.Toward = along <= -MoveMetres;
                }
            }

            if (probe.HasWalkie && player.speakingToWalkieTalkie) probe.Walkie = true;
        }

        /// <summary>
        /// Builds one line of space-separated key=value pairs and logs it with value 1 for real and
        /// 0 for control; turn_s is -1.0 when no turn happened.
        /// </summary>
        private static void Emit(Probe probe)
        {
            Text.Clear();
            Text.Append("kind=").Append(probe.Real ? "real" : "control")
                .Append(" name=").Append(probe.Name)
                .Append(" dir=").Append(probe.Directional ? 1 : 0);
            if (probe.Directional)
            {
                Text.Append(FormattableString.Invariant(
                    $" start_angle={probe.StartAngle:F0} turned={(probe.Turned ? 1 : 0)} turn_s={probe.TurnTime:F1} away={(probe.Away ? 1 : 0)} toward={(probe.Toward ? 1 : 0)}"));
            }
            // yaw_a and v_a divide the after totals by 3 s so they compare directly with yaw_b and
            // v_b. Spaces in the confound become underscores, so "real fear" stays one token.
            Text.Append(FormattableString.Invariant(
                    $" yaw_b={probe.YawBefore:F0} yaw_a={probe.YawAfter / AfterSeconds:F0} v_b={probe.SpeedBefore:F1} v_a={probe.DistAfter / AfterSeconds:F1}"))
                .Append(FormattableString.Invariant(
                    $" stopped={(probe.Stopped ? 1 : 0)} sprinted={(probe.Sprinted ? 1 : 0)} scan={(probe.Scan ? 1 : 0)} use={(probe.Use ? 1 : 0)} walkie={(probe.Walkie ? 1 : 0)}"))
                .Append(' ').Append(probe.Context)
                .Append(" confound=").Append(probe.Confound.Length == 0 ? "none" : probe.Confound.Replace(' ', '_'));
            Telemetry.Event("REACTION", probe.Real ? 1f : 0f, Text.ToString());
        }

        /// <summary>
        /// True if any slot holds a walkie whose isBeingUsed is set; empty slots fail the type
        /// test.
        /// </summary>
        private static bool CarriesPoweredWalkie(PlayerControllerB player)
        {
            if (player.ItemSlots == null) return false;
            foreach (var item in player.ItemSlots)
                if (item is WalkieTalkie walkie && walkie.isBeingUsed) return true;
            return false;
        }

        internal static bool LightOn(PlayerControllerB player)
        {
            if (player.helmetLight != null && player.helmetLight.enabled) return true;
            return (player.currentlyHeldObjectServer as FlashlightItem)?.isBeingUsed == true;
        }

        private static PlayerControllerB Local()
        {
            // Null when there is no network manager, which OnSymptom treats as no player.
            return GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
        }

        private static readonly StringBuilder Text = new StringBuilder(400);
    }
}
