/*
 * Makes an eligible item the player reaches for disappear, then brings it back. TryFire polls
 * LookedAtItem every ScanSeconds and fires when the looked-at item comes within grab reach. Hide
 * then switches the item's parts off and records them in the four lists and scanNode. While
 * hiding, WatchAlways checks the end conditions on each call, keeps recorded renderers and lights
 * off, and reruns HideParts every half second. Any ending goes through Restore, which switches
 * back on only what was recorded, clears that state and sends VANISH_END telemetry.
 */
namespace Sanity.Symptoms;

using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Sanity.Patches;
using UnityEngine;

// Hides a grabbable item the player walks up to or looks at within reach: renderers, lights,
// colliders, sounds and scan node are switched off until the player looks away, walks away,
// the item is moved or picked up, or time runs out.
internal sealed class VanishingItemSymptom : ArmedSymptom
{
    /// <summary>
    /// Degrees, since Vector3.Angle returns degrees; the widest angle from the view centre that
    /// LookedAtItem accepts.
    /// </summary>
    private const float LookCone = 12f;
    /// <summary>
    /// Items are searched out to grab distance plus 6 m, beyond firing reach. An item can then be
    /// recorded as out of reach before the player walks up to it, which is what makes walkedUp
    /// true.
    /// </summary>
    private const float LookAhead = 6f;
    /// <summary>
    /// The walk-away test adds this on top of the firing reach. With grabDistance 3 the item
    /// vanishes at 4 m or closer and comes back beyond 5 m, so a small step back does not end it.
    /// </summary>
    internal const float Lead = 1f;
    private const float ComeBackSlack = 1f;
    private const float OffScreenSeconds = 0.3f;
    /// <summary>
    /// Viewport coordinates may go 10% past each screen edge and still count as on screen.
    /// </summary>
    private const float ScreenMargin = 0.1f;
    private const float MovedDistance = 0.3f;
    private const float MaxSeconds = 180f;
    private const float ScanSeconds = 0.1f;
    private const float RecheckSeconds = 0.5f;
    /// <summary>
    /// Layer mask with bits 6 and 9 set (576).
    /// </summary>
    private const int ItemLayers = (1 << 6) | (1 << 9);

    /// <summary>
    /// Shared buffers for OverlapSphereNonAlloc, which returns at most 48 colliders per query.
    /// </summary>
    private static readonly Collider[] Nearby = new Collider[48];
    private static readonly Collider[] Around = new Collider[48];

    /// <summary>
    /// Only parts this class switched off are listed, so Restore never turns on a part that was
    /// already off.
    /// </summary>
    private readonly List<Renderer> renderers = new List<Renderer>();
    private readonly List<Light> lights = new List<Light>();
    private readonly List<Collider> colliders = new List<Collider>();
    private readonly List<AudioSource> muted = new List<AudioSource>();

    /// <summary>
    /// The item and its reach state from the previous scan; TryFire compares the current scan
    /// against them.
    /// </summary>
    private GrabbableObject lastLooked;
    private bool lastInReach;
    private float nextScan;
    private int grabTries;
    private int scans;

    private bool hiding;
    private GrabbableObject hidden;
    private Vector3 hiddenAt;
    private Bounds hiddenBounds;
    private float hiddenSince;
    private float offScreenFor;
    private float nextRecheck;
    private GameObject scanNode;
    /// <summary>
    /// Counts how often WatchAlways found a hidden renderer or light switched back on.
    /// </summary>
    private int reshown;
    /// <summary>
    /// Starting far in the past makes the first scan after arming look like a gap longer than half
    /// a second.
    /// </summary>
    private float lastScanAt = -9999f;
    private string how = "";

    internal override string Name => "Vanishing item";
    internal override string ConfigKey => "VanishingItem";
    internal override string Family => "sight";

    internal override SanityTier MinTier => SanityTier.Disturbed;
    internal override float BaseWeight => 1.6f;
    internal override float RecoverySeconds => 240f;

    protected override float ExpireSeconds => 300f;
    internal override string Waits => "an item in reach you look at";
    protected override bool Showing => this.hiding;

    protected override string CantArmReason(PlayerControllerB player)
    {
        if (StartOfRound.Instance == null) return "no round";
        if (player.isInHangarShipRoom) return "in ship";
        return "";
    }

    protected override void OnArmed()
    {
        // What someone was already looking at when armed does not count as walking up to it.
        this.lastLooked = null;
        this.lastInReach = false;

        // The first scan after arming gets held; see TryFire.
        this.lastScanAt = -9999f;
    }

    internal override string MomentStatus(PlayerControllerB player)
    {
        if (this.hiding) return "an item is gone right now";

        // Uses the same search as TryFire, so the reported item is the one that would vanish.
        GrabbableObject item = LookedAtItem(player, out float distance, out Bounds _);
        if (item == null) return "no item on the ground where you look";

        string name = item.itemProperties != null ? item.itemProperties.itemName : item.name;

        // Fires once the player is inside their own reach plus the slack.
        return FormattableString.Invariant($"looking at {name} {distance:F1} m (fires at {player.grabDistance + ComeBackSlack:F1} m, walking up or turning to it)");
    }

    protected override bool TryFire(PlayerControllerB player, SanityTier tier)
    {
        if (player.isInHangarShipRoom || player.isPlayerDead || Time.time < this.nextScan) return false;

        // More than half a second since the last scan, as after arming or a pause, marks the scan
        // as held. A held scan only records lastLooked and lastInReach and never fires, so the
        // next scan compares against fresh state.
        bool held = Time.time - this.lastScanAt > 0.5f;
        this.lastScanAt = Time.time;
        this.nextScan = Time.time + ScanSeconds;

        float reach = player.grabDistance + ComeBackSlack;
        GrabbableObject item = LookedAtItem(player, out float distance, out Bounds bounds);
        bool inReach = item != null && distance <= reach;

        // What was already in reach when looked at last time does not count as coming for it.
        bool walkedUp = item != null && item == this.lastLooked && !this.lastInReach;
        // The same item in reach two scans running never fires. After arming, an item already at
        // 3.5 m with reach 4 is recorded by the held scan and then counts as alreadyNear; it fires
        // only once the player looks away and back, or steps out and in again.
        bool alreadyNear = item != null && item == this.lastLooked && this.lastInReach;
        this.lastLooked = item;
        this.lastInReach = inReach;

        if (held || item == null || !inReach || alreadyNear) return false;

        how = walkedUp ? "walked up to it" : "looked at it in reach";
        this.Hide(item, bounds);
        // The chain is triggered four times the PhantomPlacement.Flat direction past the item's
        // centre, on the far side from the player.
        Vector3 away = PhantomPlacement.Flat(bounds.center - player.transform.position);
        Chains.Trigger(this, "vanished", bounds.center + away * 4f, away);
        this.lastLooked = null; // the item is hidden now; what it was before does not count

        string itemName = item.itemProperties != null ? item.itemProperties.itemName : item.gameObject.name;
        Telemetry.Event("VANISH", item.scrapValue, FormattableString.Invariant($"{itemName} value {item.scrapValue} at {distance:F1}m (reach {player.grabDistance:F1}m + {ComeBackSlack:F0}m) {how} {(player.isInsideFactory ? "inside" : "outside")}, {OthersNear(item, bounds.center)} other items within 2.5 m"));
        return true;
    }

    // Other eligible items around where it vanished.
    private static int OthersNear(GrabbableObject item, Vector3 at)
    {
        // One item can have several colliders, so the HashSet counts each GrabbableObject once.
        int n = Physics.OverlapSphereNonAlloc(at, 2.5f, Around, ItemLayers, QueryTriggerInteraction.Collide);
        var others = new HashSet<GrabbableObject>();
        for (int i = 0; i < n; i++)
        {
            Collider c = Around[i];
            GrabbableObject grabbable = c != null && c.CompareTag("PhysicsProp") ? c.GetComponentInParent<GrabbableObject>() : null;
            if (grabbable != null && grabbable != item && Eligible(grabbable)) others.Add(grabbable);
        }
        return others.Count;
    }

    /// <summary>
    /// An item counts only if it is active, grabbable, not deactivated, and held by no one. It must
    /// also be outside the ship and elevator, have a fallTime of at least 1, not be a ragdoll, a
    /// docked lung or a hive.
    /// </summary>
    private static bool Eligible(GrabbableObject item)
    {
        if (!item.gameObject.activeInHierarchy || !item.grabbable || item.deactivated) return false;
        if (item.isHeld || item.isPocketed || item.playerHeldBy != null || item.isHeldByEnemy) return false;
        if (item.isInShipRoom || item.isInElevator || item.fallTime < 1f) return false;
        if (item is RagdollGrabbableObject) return false;
        if (item is LungProp lung && lung.isLungDocked) return false;   // docked = in the machine
        return !IsBeeHive(item);
    }

    // A hive guarded by a spawned swarm is never taken.
    private static bool IsBeeHive(GrabbableObject item)
    {
        // Walks every spawned enemy on each call. Without a RoundManager or enemy list, no item
        // counts as a hive.
        RoundManager roundManager = RoundManager.Instance;
        if (roundManager == null || roundManager.SpawnedEnemies == null) return false;
        foreach (EnemyAI enemy in roundManager.SpawnedEnemies)
        {
            if (enemy is RedLocustBees bees && bees.hive == item) return true;
        }
        return false;
    }

    /// <summary>
    /// Only the first matching ending in the chain below is recorded. A missing item is checked
    /// first, so the later tests never dereference null.
    /// </summary>
    protected override void WatchAlways(PlayerControllerB player)
    {
        if (!this.Showing) return;

        GrabbableObject item = this.hidden;
        string ended = "";

        if (item == null) ended = "item gone";
        else if (player.isPlayerDead) ended = "died";
        else if (!SanityMeter.OnMoon) ended = "left the moon";
        else if (player.isInHangarShipRoom) ended = "entered the ship";
        else if (item.isHeld || item.isPocketed || item.playerHeldBy != null || item.isHeldByEnemy) ended = "picked up by someone";
        else if ((item.transform.position - this.hiddenAt).sqrMagnitude > MovedDistance * MovedDistance) ended = "moved";
        else if (Time.time - this.hiddenSince > MaxSeconds) ended = "timed out";
        else
        {
            // The moment is over once the item is past the player's reach or has been off screen
            // for a moment. Measured to the closest point of the bounds, not its centre.
            var eye = player.gameplayCamera.transform;
            // hiddenBounds is taken at hiding time; it stays valid because moving the item over
            // 0.3 m ends the moment anyway.
            float distance = Vector3.Distance(eye.position, this.hiddenBounds.ClosestPoint(eye.position));
            // With grabDistance 3, a distance of 5.2 m ends the moment, while 4.8 m keeps it
            // going.
            if (distance > player.grabDistance + ComeBackSlack + Lead) ended = FormattableString.Invariant($"walked away ({distance:F1}m)");
            else
            {
                bool onScreen = OnScreen(player, this.hiddenBounds.center);
                // Off-screen time adds up frame by frame and drops to zero whenever the point is
                // back on screen.
                this.offScreenFor = onScreen ? 0f : this.offScreenFor + Time.deltaTime;
                if (this.offScreenFor >= OffScreenSeconds) ended = "looked away";
                else if (onScreen && distance <= player.grabDistance + ComeBackSlack)
                {
                    // Presses are counted only while the spot is on screen and within firing
                    // reach, purely for the end telemetry.
                    if (InputWatch.Pressed("Interact")) this.grabTries++;
                    if (InputWatch.Pressed("PingScan")) this.scans++;
                }
            }
        }

        if (ended.Length > 0)
        {
            this.Restore(ended);
            return;
        }

        // Renderers and lights are checked every call; colliders and sounds are checked only by
        // the half-second HideParts.
        foreach (Renderer each in this.renderers)
        {
            if (each != null && each.enabled) { each.enabled = false; this.reshown++; }
        }

        foreach (Light each in this.lights)
        {
            if (each != null && each.enabled) { each.enabled = false; this.reshown++; }
        }

        // Re-asserted every half second, in case the item switches its own parts back on.
        if (item != null && Time.time >= this.nextRecheck)
        {
            this.nextRecheck = Time.time + RecheckSeconds;
            this.HideParts(item);
        }
    }

    protected override void StopShowing(string why) { if (this.Showing) this.Restore(why); }

    /// <summary>
    /// Only the look memory is cleared; a moment in progress is left to StopShowing.
    /// </summary>
    protected override void ResetDayState()
    {
        this.lastLooked = null;
    }

    // The eligible GrabbableObject closest to the centre of view within the cone, with a clear
    // line to it, and how far away it is.
    internal static GrabbableObject LookedAtItem(PlayerControllerB player, out float reachDistance, out Bounds bounds)
    {
        // A null result leaves the distance at 0 and default bounds.
        reachDistance = 0f;
        bounds = default;

        StartOfRound round = StartOfRound.Instance;
        Transform eye = player.gameplayCamera.transform;
        int hits = Physics.OverlapSphereNonAlloc(eye.position, player.grabDistance + LookAhead, Nearby, ItemLayers, QueryTriggerInteraction.Collide);

        GrabbableObject best = null;
        // bestAngle starts at the cone and shrinks with each accepted hit, so each later candidate
        // must be nearer the view centre.
        float bestAngle = LookCone;
        for (int i = 0; i < hits; i++)
        {
            Collider hit = Nearby[i];
            if (hit == null || !hit.CompareTag("PhysicsProp")) continue;

            GrabbableObject grabbable = hit.GetComponent<GrabbableObject>();
            if (grabbable == null) grabbable = hit.GetComponentInParent<GrabbableObject>();
            // Further colliders of the current best item are skipped.
            if (grabbable == null || grabbable == best || !Eligible(grabbable)) continue;
            Bounds each = hit.bounds;

            float angle = Vector3.Angle(eye.forward, each.center - eye.position);
            if (angle > bestAngle) continue;
            // Items behind level geometry are dropped; when there is no StartOfRound, the line
            // check is skipped.
            if (round != null && Physics.Linecast(eye.position, each.center, round.collidersAndRoomMask, QueryTriggerInteraction.Ignore)) continue;

            best = grabbable;
            bestAngle = angle;
            // The distance is measured to the closest point of that one collider, and the bounds
            // returned are that collider's alone, not the whole item's.
            reachDistance = Vector3.Distance(eye.position, hit.ClosestPoint(eye.position));
            bounds = each;
        }
        return best;
    }

    private static bool OnScreen(PlayerControllerB player, Vector3 point)
    {
        // A z value above 0 means the point is in front of the camera.
        Vector3 screen = player.gameplayCamera.WorldToViewportPoint(point);
        return screen.z > 0f && screen.x > -ScreenMargin && screen.x < 1f + ScreenMargin && screen.y > -ScreenMargin && screen.y < 1f + ScreenMargin;
    }

    private void Hide(GrabbableObject item, Bounds bounds)
    {
        this.hiding = true;
        this.hidden = item;
        this.grabTries = 0;
        this.scans = 0;
        this.hiddenAt = item.transform.position;
        this.hiddenBounds = bounds;
        this.hiddenSince = Time.time;
        this.offScreenFor = 0f;
        this.nextRecheck = Time.time + RecheckSeconds;
        // Per-moment counters start again, so the end telemetry covers only this vanish.
        this.reshown = 0;

        HideParts(item);

        // Scan nodes sit on their own object, off the hide list.
        var node = item.GetComponentInChildren<ScanNodeProperties>();
        // Only an active node on a child object is switched off and remembered; a node on the
        // item's own object is left as it is.
        if (node != null && node.gameObject != item.gameObject && node.gameObject.activeSelf)
        {
            this.scanNode = node.gameObject;
            this.scanNode.SetActive(false);
        }
    }

    // Each enabled part once, remembered so Restore can switch it back on.
    private void HideParts(GrabbableObject item)
    {
        // The Contains checks let the half-second recheck add newly enabled parts without listing
        // any part twice.
        foreach (Renderer each in item.GetComponentsInChildren<Renderer>())
        {
            if (each.enabled && !this.renderers.Contains(each))
            {
                each.enabled = false;
                this.renderers.Add(each);
            }
        }

        foreach (Light each in item.GetComponentsInChildren<Light>())
        {
            if (each.enabled && !this.lights.Contains(each))
            {
                each.enabled = false;
                this.lights.Add(each);
            }
        }

        foreach (Collider each in item.GetComponentsInChildren<Collider>())
        {
            if (each.enabled && !this.colliders.Contains(each))
            {
                each.enabled = false;
                this.colliders.Add(each);
            }
        }

        foreach (AudioSource each in item.GetComponentsInChildren<AudioSource>())
        {
            if (!each.mute && !this.muted.Contains(each))
            {
                each.mute = true;
                this.muted.Add(each);
            }
        }
    }

    private void Restore(string ended)
    {
        foreach (Renderer each in this.renderers)
        {
            // Parts destroyed while hidden compare equal to null in Unity and are skipped.
            if (each != null) each.enabled = true;
        }

        foreach (Light each in this.lights)
        {
            if (each != null) each.enabled = true;
        }

        foreach (Collider each in this.colliders)
        {
            if (each != null) each.enabled = true;
        }

        foreach (AudioSource each in this.muted)
        {
            if (each != null) each.mute = false;
        }

        if (this.scanNode != null) this.scanNode.SetActive(true);

        // Built before the lists are cleared, so the counts are of what this moment hid.
        string parts = FormattableString.Invariant($"{this.renderers.Count} renderers {this.lights.Count} lights {this.colliders.Count} colliders {this.muted.Count} sounds{(this.scanNode != null ? " + scan node" : "")}");
        this.renderers.Clear();
        this.lights.Clear();
        this.colliders.Clear();
        this.muted.Clear();
        this.scanNode = null;

        this.hidden = null;
        // Clearing hiding makes Showing false, so later WatchAlways calls return at once.
        this.hiding = false;

        float seconds = Time.time - this.hiddenSince;
        Telemetry.Event("VANISH_END", seconds, FormattableString.Invariant($"{ended} after {seconds:F1}s, grab pressed {this.grabTries}x, scanned {this.scans}x, hid {parts}, parts switched back on by the item {this.reshown}x"));
    }
}
