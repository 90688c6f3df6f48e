using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace Sanity.Symptoms
{
    /// <summary>
    /// A symptom that "arms" first and fires later, when its own moment comes. Sitting armed for too long
    /// it expires (Telemetry: SYMPTOM_DROPPED), and at most two are ever waiting unless conditions are
    /// being ignored.
    /// </summary>
    internal abstract class ArmedSymptom : Symptom
    {
        private const float MinGapSeconds = 5f;
        private const int MaxArmed = 2;
        private bool armed;
        private float armedFor;
        // Armed while conditions were ignored (no holds at all) or in a forced context (no gap or relax hold).
        private bool armedByDebug;
        private bool armedByMenu;
        private readonly Dictionary<string, int> misses = new Dictionary<string, int>();
        // How much of the wait was held back, and by what.
        private float heldByTier;
        private float heldByGap;
        /// <summary>What is currently holding an armed one back ("tier", "gap", "relax") - "" when nothing is.</summary>
        internal string HeldByNow => HeldBy;
        /// <summary>
        /// Recomputed every frame in Watch, so it reflects only the current frame's reason.
        /// </summary>
        protected string HeldBy { get; private set; } = "";
        /// <summary>What it is waiting for.</summary>
        internal abstract string Waits { get; }
        /// <summary>Reused for the wait summary.</summary>
        private static readonly StringBuilder Text = new StringBuilder(160);
        protected virtual float ExpireSeconds => 240f;
        protected bool ArmedByDebug => armedByDebug;
        /// <summary>Whether it is armed and waiting.</summary>
        internal bool IsArmed => armed;
        internal float ArmedFor => armedFor;
        /// <summary>Whether it is currently showing.</summary>
        internal bool IsShowing => Showing;
        internal float WaitLimit => ExpireSeconds;
        /// <summary>Extra status of the moment it waits for; "" unless a symptom says more.</summary>
        internal virtual string MomentStatus(GameNetcodeStuff.PlayerControllerB player) { return ""; }

        /// <summary>Counts a near miss of the given kind, reported when it fires or is dropped.</summary>
        protected void Miss(string kind)
        {
            // Counts grow until the next arm clears them, so a report covers one arming only.
            misses[kind] = misses.TryGetValue(kind, out int count) ? count + 1 : 1;
        }

        /// <summary>A short reason it can't arm now ("already armed", "armed cap") - empty when it can.</summary>
        internal sealed override string CantPlayReason(PlayerControllerB player)
        {
            if (armed) return FormattableString.Invariant($"already armed: waiting for {Waits} ({armedFor:F0} s)");
            if (Showing) return "already showing";
            int armedCount = ArmedCount();
            // The cap counts every armed symptom across the director, not just this kind; ignoring
            // conditions lets more than two wait.
            if (armedCount >= MaxArmed && !SanityDirector.ConditionsIgnored) return FormattableString.Invariant($"armed cap: {armedCount} already waiting");
            return CantArmReason(player);
        }

        protected virtual void OnArmed() { }

        protected abstract bool Showing { get; }
        protected abstract string CantArmReason(PlayerControllerB player);
        protected abstract bool TryFire(PlayerControllerB player, SanityTier tier);

        internal sealed override bool TryPlay(PlayerControllerB player, SanityTier tier)
        {
            if (armed || Showing) { LastFailure = "already armed or showing"; return false; }
            // The debug and forced flags are captured at arm time, so later changes to those modes
            // don't alter how this arm is held.
            armed = true; armedFor = 0f; armedByDebug = SanityDirector.ConditionsIgnored; armedByMenu = SanityDirector.ForcedContext;
            heldByTier = 0f; heldByGap = 0f;
            misses.Clear();
            HeldBy = "";
            OnArmed();
            return true;
        }

        internal sealed override void Watch(PlayerControllerB player)
        {
            // Order matters: a debug arm ignores every hold, and a forced context still respects
            // tier but skips the gap and relax holds.
            HeldBy = !armed || armedByDebug ? "" : SanityMeter.Tier < MinTier ? "tier"
                : armedByMenu ? "" : SanityDirector.SecondsSinceVisible < MinGapSeconds ? "gap" : SanityDirector.Relaxing ? "relax" : "";
            // Runs before the armed check so subclasses can track their moment even while unarmed.
            WatchAlways(player);
            if (!armed) return;
            armedFor += Time.deltaTime;
            if (player.isPlayerDead) { Drop("died"); return; }
            // A debug arm survives being switched off so it can still be tested.
            if (!Enabled && !armedByDebug) { Drop("switched off"); return; }  // switching it off releases the arm
            if (armedFor > ExpireSeconds) { Drop(FormattableString.Invariant($"nothing came up in {ExpireSeconds:F0} s")); return; }
            // While held, it neither tries to fire nor stops the expiry clock, which keeps running
            // in armedFor.
            if (HeldBy == "tier") { heldByTier += Time.deltaTime; return; }
            if (HeldBy == "gap" || HeldBy == "relax") { heldByGap += Time.deltaTime; return; }
            // Only a debug or forced arm can reach here below MinTier, so it plays at MinTier
            // instead of lower.
            SanityTier playAt = SanityMeter.Tier < MinTier ? MinTier : SanityMeter.Tier;
            if (TryFire(player, playAt))
            {
                // Left armed when TryFire fails, so it retries next frame until it fires or
                // expires.
                armed = false;
                SanityDirector.NoteFired(this, playAt, armedFor, WaitSummary());
            }
        }

        /// <summary>Every frame, armed or not.</summary>
        protected virtual void WatchAlways(PlayerControllerB player) { }

        /// <summary>Takes down whatever is on screen; called when the day ends.</summary>
        protected virtual void StopShowing(string why) { }

        protected virtual void ResetDayState() { }

        private static int ArmedCount()
        {
            int count = 0;
            foreach (Symptom symptom in SanityDirector.Symptoms)
            {
                if (symptom is ArmedSymptom armed && armed.armed) count++;
            }
            return count;
        }

        /// <summary>What the wait went into - "" when nothing notable happened.</summary>
        private string WaitSummary()
        {
            // Shared buffer; the returned string must be taken before another symptom calls this.
            Text.Clear();
            // Half a second is the threshold; shorter holds are too small to report and print as
            // 0s anyway.
            if (heldByTier >= 0.5f || heldByGap >= 0.5f)
            {
                Text.Append(FormattableString.Invariant($" held back: tier {heldByTier:F0}s gap {heldByGap:F0}s"));
            }
            // What it came close to while it waited.
            if (misses.Count > 0)
            {
                Text.Append(Text.Length > 0 ? ";" : "").Append(" near misses:");
                foreach (KeyValuePair<string, int> miss in misses) Text.Append(' ').Append(miss.Key.Replace(' ', '_')).Append('=').Append(miss.Value);
            }
            return Text.ToString();
        }

        internal sealed override void ResetDay()
        {
            // Drop runs first so its telemetry still sees this day's wait and near misses.
            if (armed) Drop("day ended");
            StopShowing("day ended");
            ResetDayState();
        }

        private void Drop(string why)
        {
            armed = false;
            Telemetry.Event("SYMPTOM_DROPPED", armedFor, Name + " armed but never fired: " + why + WaitSummary());
        }
    }
}
