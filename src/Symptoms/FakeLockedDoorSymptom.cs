using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Sanity.Symptoms
{
    // A closed door you look at reads "Locked", although it opens fine.
    //
    // Things that say it is real: a door a player used in the last 30 s (it was
    // just gone through); a door that has really been locked at some point;
    // haunted doors; a monster near; Fear at or above 0.4.
    //
    // Double doors are one door for this: both halves (the twin, and anything
    // whose twin is this door) read Locked together.
    //
    // Closed doors near a player are pre-locked as the player comes up on
    // them, so the prompt already reads Locked when they look. Looking at one
    // is the show; it ends when the player looks away, the door is opened or
    // really locked, the lock is picked or a key is used on it. A key used on
    // the door is taken and its drop sound plays.
    internal sealed class FakeLockedDoorSymptom : ArmedSymptom
    {
        private const float HighFear = 0.4f;

        // A monster this close makes a locked door plausible.
        private const float MonsterClearRadius = 10f;

        // A door a player used this recently was just gone through.
        private const float RecentUseSeconds = 30f;

        // Doors within this range (or the player's grab reach plus 4 m) are
        // pre-locked.
        private const float PreLockRadius = 8f;

        // How often the pre-lock pass runs.
        private const float PreLockRefreshSeconds = 0.1f;

        // A door seen with its normal prompt this recently is not pre-locked.
        private const float SeenNormalSeconds = 10f;

        // How long off all of the group before the look ends.
        private const float LookAwaySeconds = 0.2f;

        // Ray reach for using the key on the door.
        private const float KeyReach = 3f;

        // Layers the key's ray can hit.
        private const int KeyLayers = 2816;

        // Facility key item id.
        private const int KeyItemId = 14;

        // Hold time set on a changed trigger.
        private const float LockedHoldSeconds = 30f;

        // Volume of the key drop on the HUD audio.
        private const float DropLoudness = 1.5f;

        // How long the door list is kept before it is searched again.
        private const float DoorListSeconds = 20f;

        // How long after the show an opened door still counts as the one that
        // looked locked.
        private const float AfterSeconds = 60f;

        // Per-door state is keyed by DoorLock.
        private static readonly Dictionary<DoorLock, float> LastUsed = new Dictionary<DoorLock, float>();
        /// <summary>
        /// Doors that were really unlocked at some point; they are never faked.
        /// </summary>
        private static readonly HashSet<DoorLock> WasLocked = new HashSet<DoorLock>();

        // The group on show, for "did the player use THIS door afterwards".
        private static readonly List<DoorLock> ShownGroup = new List<DoorLock>();

        // The group last shown (lastDoor is the pair's representative).
        private static readonly List<DoorLock> LastGroup = new List<DoorLock>();

        // Scratch: the group being considered, reused across builds.
        private static readonly List<DoorLock> Group = new List<DoorLock>();

        // Scratch for Assess.
        private static readonly List<DoorLock> AssessGroup = new List<DoorLock>();

        // Doors pre-locked as a player comes up on them.
        private static readonly HashSet<DoorLock> PreLocked = new HashSet<DoorLock>();

        // Scratch for releasing PreLocked - Unchange edits the set.
        private static readonly List<DoorLock> PreLockedScratch = new List<DoorLock>();

        // When a door last showed its plain prompt to the player.
        private static readonly Dictionary<DoorLock, float> SeenNormal = new Dictionary<DoorLock, float>();
        private static float nextPreLockRefresh;
        private static DoorLock touchedPreLocked;

        /// <summary>
        /// -1 means the player's cursor is on the shown group.
        /// </summary>
        private static float cursorOffSince = -1f;

        // The state this effect changed, so every restore is complete.
        private struct SavedTrigger
        {
            internal DoorLock Door;
            internal InteractTrigger Trigger;
            internal bool Interactable;
            internal string DisabledTip, HoverTip, HoldTip;
            internal float TimeToHold;
        }

        /// <summary>
        /// Only entries in this list are ever restored; a trigger has at most one entry.
        /// </summary>
        private static readonly List<SavedTrigger> Changed = new List<SavedTrigger>();

        // The door in the centre of the current show, for the key's aim.
        private static DoorLock shownDoor;
        private static float shownSince;
        /// <summary>
        /// Starts far in the past so the 60 s window after a show holds nothing before the first
        /// show.
        /// </summary>
        private static float lastEnded = -9999f;
        private static int tries;
        private static bool pickable;
        private static DoorLock lastDoor;

        private static DoorLock[] doors = Array.Empty<DoorLock>();
        private static float doorsFoundAt = -9999f;

        /// <summary>
        /// The trigger that last logged a Miss, so a Miss is logged only once per trigger.
        /// </summary>
        private static InteractTrigger lastMissTrigger;

        internal override string Name => "Locked door";
        internal override string ConfigKey => "FakeLockedDoor";
        internal override string Family => "sight";
        internal override SanityTier MinTier => SanityTier.Disturbed;
        internal override float BaseWeight => 1.6f;
        internal override float RecoverySeconds => 300f;
        protected override float ExpireSeconds => 360f;
        internal override string Waits => "a closed door you look at";
        protected override bool Showing => ShownGroup.Count > 0;

        protected override string CantArmReason(PlayerControllerB player)
        {
            if (StartOfRound.Instance == null || RoundManager.Instance == null)
                return "no round";
            if (!player.isInsideFactory)
                return "not inside";
            return "";
        }

        internal override string MomentStatus(PlayerControllerB player)
        {
            if (ShownGroup.Count > 0)
                return "showing a locked door";
            if (PreLocked.Count > 0)
                return FormattableString.Invariant(
                    $"{PreLocked.Count} doors near you read as locked: look at one");
            if (!player.isInsideFactory)
                return "not inside";
            return "no door pre-locked (none eligible within 8 m, or held back)";
        }

        protected override bool TryFire(PlayerControllerB player, SanityTier tier)
        {
            StartOfRound round = StartOfRound.Instance;
            InteractTrigger focus = player.hoveringOverTrigger;
            DoorLock touched = touchedPreLocked;
            // touchedPreLocked is cleared on every call, so a bump counts for one TryFire at most.
            touchedPreLocked = null;
            if (round == null || !player.isInsideFactory)
            {
                lastMissTrigger = null;
                return false;
            }
            // A door bumped into through BeginLockedLook wins over the hovered trigger, but only
            // if it is still pre-locked.
            DoorLock door = touched != null && PreLocked.Contains(touched)
                ? touched : (focus != null ? DoorOf(focus) : null);
            if (door == null)
            {
                lastMissTrigger = null;
                return false;
            }
            if (!PreLocked.Contains(door))
            {
                // One Miss per trigger; repeat looks at the same door stay silent.
                if (focus != null && focus != lastMissTrigger)
                {
                    string why = Assess(player, focus);
                    Miss(why.Length > 0 ? why : "seen unlocked");
                    lastMissTrigger = focus;
                }
                return false;
            }
            // Counted before Show, which releases the other pre-locked doors.
            int closedDoors = PreLocked.Count;
            GroupOf(door, Group);
            Show(door, Group, player);
            float distance = Vector3.Distance(player.transform.position,
                                              door.transform.position);
            Vector3 away = PhantomPlacement.Flat(door.transform.position - player.transform.position);
            // The point is pushed 1.5 m past the door away from the player, e.g. a door 3 m ahead
            // gives a point 4.5 m ahead.
            Chains.Trigger(this, "shown", door.transform.position + away * 1.5f, away);
            Telemetry.Event("FAKE_DOOR", distance, FormattableString.Invariant(
                $"{door.gameObject.name} {distance:F1}m shows \"{LockedText(player)}\"{(ShownGroup.Count > 1 ? " (double door)" : "")} holding {HeldName(player)}, {(touched != null ? "bumped into" : "looked at")}, {closedDoors} doors were pre-locked"));
            return true;
        }

        protected override void WatchAlways(PlayerControllerB player)
        {
            // Order matters: SeenNormal is noted before the pre-lock pass, so a door in view this
            // frame is held back. WatchShown runs before WatchPreLocked, whose check on
            // ShownGroup.Count then sees any show that just ended.
            NoteSeenNormal(player);
            WatchShown(player);
            WatchPreLocked(player);
        }

        // The player looking at a door that reads normal: remember when, so it
        // is not pre-locked under their eyes.
        private static void NoteSeenNormal(PlayerControllerB player)
        {
            InteractTrigger focus = player.hoveringOverTrigger;
            if (focus == null) return;
            DoorLock door = DoorOf(focus);
            if (door == null || PreLocked.Contains(door) || ShownGroup.Contains(door)) return;
            GroupOf(door, Group);
            foreach (DoorLock half in Group)
                SeenNormal[half] = Time.time;
        }

        // Pre-lock: closed, eligible doors in range of the player read Locked
        // before they look; the whole group must be eligible, and a door the
        // player is looking at right now is left alone.
        private void WatchPreLocked(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            bool allowed = IsArmed && HeldBy.Length == 0 && ShownGroup.Count == 0
                && round != null && SanityMeter.OnMoon && !player.isPlayerDead
                && player.isInsideFactory && round.fearLevel < HighFear
                && !MonsterNear(player);
            if (!allowed)
            {
                ReleasePreLocked();
                return;
            }
            // The eligibility check above runs every frame so release is immediate. Only the scan
            // is throttled to every 0.1 s.
            if (Time.time < nextPreLockRefresh) return;
            nextPreLockRefresh = Time.time + PreLockRefreshSeconds;
            // With a grab distance of 5 m, the range becomes 9 m instead of 8 m.
            float range = Mathf.Max(PreLockRadius, player.grabDistance + 4f);
            Vector3 feet = player.transform.position;
            InteractTrigger focus = player.hoveringOverTrigger;
            string text = LockedText(player);
            foreach (DoorLock door in Doors())
            {
                if (door == null) continue;
                GroupOf(door, Group);
                bool near = false, eligible = true, focused = false;
                foreach (DoorLock half in Group)
                {
                    // A group is near if any half is in range, and eligible only if every half is.
                    // Because of this, both leaves lock or unlock together.
                    near |= half != null
                        && Vector3.Distance(feet, half.transform.position) <= range;
                    eligible &= half != null && Lockable(half) && !WasLocked.Contains(half)
                        && !UsedRecently(half) && !half.hauntedDoor
                        && (!SeenNormal.TryGetValue(half, out float seen)
                            || Time.time - seen >= SeenNormalSeconds);
                    // Pre-locking a door in focus would switch its prompt under the player's eyes.
                    focused |= half != null && focus != null
                        && (half.doorTrigger == focus || half.doorTriggerB == focus);
                }
                // Every door is visited on its own, so each half of a pair checks the whole group
                // again. Change skips triggers that are already saved, so the repeat is harmless.
                if (PreLocked.Contains(door))
                {
                    if (!near || !eligible)
                    {
                        foreach (DoorLock half in Group)
                            Unchange(half);
                    }
                }
                else if (near && eligible && !focused)
                {
                    foreach (DoorLock half in Group)
                    {
                        Change(half, half.doorTrigger, text);
                        Change(half, half.doorTriggerB, text);
                        PreLocked.Add(half);
                    }
                }
            }
        }

        private static void ReleasePreLocked()
        {
            if (PreLocked.Count == 0) return;
            // Copied to scratch because Unchange removes from PreLocked while it is being walked.
            PreLockedScratch.Clear();
            PreLockedScratch.AddRange(PreLocked);
            foreach (DoorLock door in PreLockedScratch)
                Unchange(door);
            PreLocked.Clear();
        }

        private static void WatchShown(PlayerControllerB player)
        {
            if (ShownGroup.Count == 0) return;
            bool onShown = IsShownTrigger(player.hoveringOverTrigger);
            string ended = "";
            if (player.isPlayerDead)
                ended = "died";
            else if (!SanityMeter.OnMoon)
                ended = "left the moon";
            else if (!player.isInsideFactory)
                ended = "left the facility";
            else if (shownDoor == null)
                ended = "door gone";
            else if (!GroupLockable())
                ended = "door opened or really locked";
            else if (onShown)
            {
                cursorOffSince = -1f;
                // A lock-picking mod turned our disabled trigger back on.
                pickable |= Changed.Count > 0 && Changed[0].Trigger != null
                    && Changed[0].Trigger.interactable;
                if (InputWatch.Pressed("Interact"))
                    tries++;
            }
            else if (cursorOffSince < 0f)
                cursorOffSince = Time.time;
            else if (Time.time - cursorOffSince >= LookAwaySeconds)
                ended = "looked away";
            if (ended.Length > 0)
                Restore(ended);
        }

        protected override void StopShowing(string why)
        {
            if (ShownGroup.Count > 0)
                Restore(why);
            ReleasePreLocked();
        }

        protected override void ResetDayState()
        {
            ReleasePreLocked();
            SeenNormal.Clear();
            touchedPreLocked = null;
            LastUsed.Clear();
            WasLocked.Clear();
            LastGroup.Clear();
            doors = Array.Empty<DoorLock>();
            doorsFoundAt = -9999f;
            lastDoor = null;
            lastMissTrigger = null;
        }

        // Why a door would not be shown as locked right now; "" if it would.
        internal static string Assess(PlayerControllerB player, InteractTrigger trigger)
        {
            StartOfRound round = StartOfRound.Instance;
            DoorLock door = trigger != null ? DoorOf(trigger) : null;
            if (door == null || round == null) return "not a door";
            // Every group half must be a door that is ours to lock.
            GroupOf(door, AssessGroup);
            // Reasons are checked in a fixed order, so a door both used and haunted reports "used
            // recently".
            bool closedAndFree = true, used = false, wasLocked = false, haunted = false;
            foreach (DoorLock half in AssessGroup)
            {
                closedAndFree &= Lockable(half);
                // Last used by anyone: the door was just gone through.
                used |= UsedRecently(half);
                // Really locked earlier: a plausible real state.
                wasLocked |= WasLocked.Contains(half);
                haunted |= half.hauntedDoor;
            }
            if (!closedAndFree) return "open or unlockable";
            if (wasLocked) return "really locked earlier";
            if (used) return "used recently";
            if (haunted) return "haunted door";
            if (round.fearLevel >= HighFear) return "fear";
            if (MonsterNear(player)) return "monster";
            return "";
        }

        /// <summary>
        /// Marks the door isLocked so the game's own interaction treats it as locked. It returns
        /// false when there is nothing to undo.
        /// </summary>
        internal static bool BeginLockedLook(DoorLock door)
        {
            // Only effective while something is changed, and never on a door that is really
            // locked. The caller must undo this with EndLockedLook.
            if (Changed.Count == 0 || door == null || door.isLocked) return false;
            if (!IsShown(door) && !PreLocked.Contains(door)) return false;
            door.isLocked = true;
            return true;
        }

        internal static DoorLock BeginLockedLook(InteractTrigger trigger)
        {
            if (Changed.Count == 0 || trigger == null) return null;
            foreach (SavedTrigger saved in Changed)
            {
                if (saved.Trigger == trigger && saved.Door != null)
                {
                    // A bump on a pre-locked door is saved for the next TryFire, so that door
                    // fires even if the player is not looking at it.
                    if (PreLocked.Contains(saved.Door))
                        touchedPreLocked = saved.Door;
                    return BeginLockedLook(saved.Door) ? saved.Door : null;
                }
            }
            return null;
        }

        internal static void EndLockedLook(DoorLock door)
        {
            if (door != null) door.isLocked = false;
        }

        // A picked lock on a shown or pre-locked door: play the unlock sound
        // and give the door back.
        internal static bool TryUnlockShown(DoorLock door)
        {
            // A pre-locked door is unchanged as a group without ending any show. A shown door goes
            // through Restore, which also records telemetry.
            bool preLocked = door != null && PreLocked.Contains(door);
            if (door == null || (!IsShown(door) && !preLocked)) return false;
            if (door.doorLockSFX != null && door.unlockSFX != null)
            {
                door.doorLockSFX.Stop();
                door.doorLockSFX.PlayOneShot(door.unlockSFX);
            }
            if (preLocked)
            {
                GroupOf(door, Group);
                foreach (DoorLock half in Group)
                    Unchange(half);
            }
            else
            {
                Restore("picked the lock");
            }
            return true;
        }

        // A key used on the shown door is taken and the show ends.
        internal static bool TryUseKey(KeyItem key)
        {
            DoorLock door = shownDoor;
            PlayerControllerB holder = key != null ? key.playerHeldBy : null;
            GameNetworkManager network = GameNetworkManager.Instance;
            // Only the owner of the key who is the local player can take it; on other clients the
            // key works as normal.
            if (Changed.Count == 0 || door == null || key == null || holder == null
                || !key.IsOwner || network == null
                || holder != network.localPlayerController)
                return false;
            Transform eye = holder.gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit,
                    KeyReach, KeyLayers))
                return false;
            // The ray may hit the door's trigger point, not the DoorLock itself.
            DoorLock target = hit.transform.GetComponent<DoorLock>();
            if (target == null)
            {
                TriggerPointToDoor point = hit.transform.GetComponent<TriggerPointToDoor>();
                target = point != null ? point.pointToDoor : null;
            }
            if (target == null || !ShownGroup.Contains(target)) return false;
            // The clip, audio source and position are read before TakeKey despawns or destroys the
            // key.
            AudioClip drop = key.itemProperties != null ? key.itemProperties.dropSFX : null;
            AudioSource keyAudio = key.GetComponent<AudioSource>();
            Vector3 feet = holder.transform.position;
            string from = TakeKey(holder, key);
            PlayDrop(drop, keyAudio, feet);
            Restore("used a key (" + from + ")");
            return true;
        }

        private static string TakeKey(PlayerControllerB player, KeyItem key)
        {
            HUDManager hud = HUDManager.Instance;
            // The held item is despawned; an item in the utility or other slots is destroyed by
            // slot, and the HUD icon is hidden first. 50 is the slot number passed for the utility
            // slot.
            if (player.currentlyHeldObjectServer == key)
            {
                player.DespawnHeldObject();
                return "held";
            }
            if (player.ItemOnlySlot == key)
            {
                if (hud != null && hud.itemOnlySlotIcon != null)
                    hud.itemOnlySlotIcon.enabled = false;
                player.DestroyItemInSlotAndSync(50);
                return "utility slot";
            }
            for (int slot = 0; slot < player.ItemSlots.Length; slot++)
            {
                if (player.ItemSlots[slot] != key) continue;
                if (hud != null && hud.itemSlotIcons != null && slot < hud.itemSlotIcons.Length
                    && hud.itemSlotIcons[slot] != null)
                    hud.itemSlotIcons[slot].enabled = false;
                player.DestroyItemInSlotAndSync(slot);
                return "slot " + slot;
            }
            return "not in a slot";
        }

        private static void PlayDrop(AudioClip drop, AudioSource keyAudio, Vector3 feet)
        {
            if (drop == null) return;
            HUDManager hud = HUDManager.Instance;
            if (hud != null && hud.UIAudio != null)
                hud.UIAudio.PlayOneShot(drop, DropLoudness);
            AudioSource source = PhantomAudio.CreateSource("Sanity.KeyDrop", keyAudio, feet, false, 1f);
            source.PlayOneShot(drop, 1f);
            // The half-second of margin lets the clip finish before the source is destroyed.
            UnityEngine.Object.Destroy(source.gameObject, drop.length + 0.5f);
        }

        internal static void OnDoorUsed(DoorLock door)
        {
            if (door == null) return;
            LastUsed[door] = Time.time;
            // Counts only a door from the last shown group opened within 60 s. It is reported
            // once, then cleared.
            if (lastDoor != null && LastGroup.Contains(door)
                && Time.time - lastEnded <= AfterSeconds)
            {
                float later = Time.time - lastEnded;
                Telemetry.Event("FAKE_DOOR_AFTER", later, FormattableString.Invariant(
                    $"opened the door that looked locked {later:F0}s later"));
                lastDoor = null;
                LastGroup.Clear();
            }
        }

        /// <summary>
        /// A door that was once really locked always counts as plausibly locked until
        /// ResetDayState.
        /// </summary>
        internal static void OnReallyUnlocked(DoorLock door)
        {
            if (door != null)
                WasLocked.Add(door);
        }

        private static void Show(DoorLock door, List<DoorLock> group, PlayerControllerB player)
        {
            shownDoor = door;
            ShownGroup.Clear();
            ShownGroup.AddRange(group);
            shownSince = Time.time;
            cursorOffSince = -1f;
            tries = 0;
            pickable = false;
            string text = LockedText(player);
            foreach (DoorLock half in ShownGroup)
            {
                // Removed from PreLocked first so ReleasePreLocked below skips this group. Change
                // then finds the triggers already saved and leaves them changed.
                PreLocked.Remove(half);
                Change(half, half.doorTrigger, text);
                Change(half, half.doorTriggerB, text);
            }
            // All other pre-locked doors read normal again while one door is on show.
            ReleasePreLocked();
        }

        private static void Change(DoorLock door, InteractTrigger trigger, string text)
        {
            // Skips triggers that are already saved, so a second Change cannot save the Locked
            // text as the "original". Disabled triggers are left alone so a restore never turns
            // one on.
            if (trigger == null || IsChanged(trigger) || !trigger.interactable) return;
            Changed.Add(new SavedTrigger
            {
                Door = door,
                Trigger = trigger,
                Interactable = trigger.interactable,
                DisabledTip = trigger.disabledHoverTip,
                HoverTip = trigger.hoverTip,
                HoldTip = trigger.holdTip,
                TimeToHold = trigger.timeToHold
            });
            // Turning interactable off makes the game show disabledHoverTip, which holds the
            // Locked text. hoverTip and holdTip only show if something turns the trigger back on,
            // as a lock-picking mod does.
            trigger.interactable = false;
            trigger.timeToHold = LockedHoldSeconds;
            trigger.hoverTip = "Locked (pickable)";
            trigger.holdTip = "Picking lock";
            trigger.disabledHoverTip = text;
        }

        private static void Restore(string ended)
        {
            DoorLock door = shownDoor;
            // If any half is now really locked, the saved prompts are dropped and not put back, so
            // the game's own locked state stays on the trigger.
            bool reallyLocked = false;
            foreach (DoorLock half in ShownGroup)
                reallyLocked |= half != null && half.isLocked;
            // Walks backwards so RemoveAt does not skip entries. Entries whose door is null are
            // dropped along with the group's.
            for (int index = Changed.Count - 1; index >= 0; index--)
            {
                SavedTrigger saved = Changed[index];
                if (saved.Door != null && !ShownGroup.Contains(saved.Door)) continue;
                if (saved.Trigger != null && !reallyLocked)
                    Put(saved);
                Changed.RemoveAt(index);
            }
            // Saved for OnDoorUsed, which reports when a door that looked locked is opened soon
            // after.
            lastDoor = door;
            LastGroup.Clear();
            LastGroup.AddRange(ShownGroup);
            ShownGroup.Clear();
            lastEnded = Time.time;
            shownDoor = null;
            float shownFor = Time.time - shownSince;
            Telemetry.Event("FAKE_DOOR_END", shownFor, FormattableString.Invariant(
                $"{ended} after {shownFor:F1}s, use pressed {tries}x{(pickable ? ", pickable (lock-picking mod)" : "")}"));
        }

        private static void Unchange(DoorLock door)
        {
            PreLocked.Remove(door);
            for (int index = Changed.Count - 1; index >= 0; index--)
            {
                SavedTrigger saved = Changed[index];
                if (saved.Door != door) continue;
                // A door that is locked now keeps its current trigger state; its saved entry is
                // still removed so Changed never holds a stale door.
                if (saved.Trigger != null && door != null && !door.isLocked)
                    Put(saved);
                Changed.RemoveAt(index);
            }
        }

        private static void Put(SavedTrigger saved)
        {
            saved.Trigger.interactable = saved.Interactable;
            saved.Trigger.disabledHoverTip = saved.DisabledTip;
            saved.Trigger.hoverTip = saved.HoverTip;
            saved.Trigger.holdTip = saved.HoldTip;
            saved.Trigger.timeToHold = saved.TimeToHold;
        }

        private static bool IsChanged(InteractTrigger trigger)
        {
            if (trigger == null) return false;
            foreach (SavedTrigger saved in Changed)
            {
                if (saved.Trigger == trigger) return true;
            }
            return false;
        }

        private static bool IsShownTrigger(InteractTrigger trigger)
        {
            if (trigger == null) return false;
            foreach (DoorLock half in ShownGroup)
            {
                if (half != null && (half.doorTrigger == trigger || half.doorTriggerB == trigger))
                    return true;
            }
            return false;
        }

        private static bool IsShown(DoorLock door)
        {
            return ShownGroup.Count > 0 && door != null && ShownGroup.Contains(door);
        }

        private static bool GroupLockable()
        {
            foreach (DoorLock half in ShownGroup)
            {
                if (half == null || !Lockable(half)) return false;
            }
            return ShownGroup.Count > 0;
        }

        // The door, its twin, and any door whose twin is this door.
        private static void GroupOf(DoorLock door, List<DoorLock> group)
        {
            group.Clear();
            group.Add(door);
            // A door whose twin is itself is not added twice.
            if (door.twinDoor != null && door.twinDoor != door)
                group.Add(door.twinDoor);
            // Catches a door that names this one as its twin when this one names no twin back.
            foreach (DoorLock other in Doors())
            {
                if (other != null && other != door && other.twinDoor == door && !group.Contains(other))
                    group.Add(other);
            }
        }

        private static string LockedText(PlayerControllerB player)
        {
            GrabbableObject held = player.currentlyHeldObjectServer;
            // A player holding the facility key sees the key prompt, not "Locked", so the fake
            // matches the game's own locked-door prompt.
            if (held != null && held.itemProperties != null && held.itemProperties.itemId == KeyItemId)
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null || !round.localPlayerUsingController)
                    return "Use key: [ LMB ]";
                return "Use key: [R-trigger]";
            }
            return "Locked";
        }

        private static string HeldName(PlayerControllerB player)
        {
            GrabbableObject held = player.currentlyHeldObjectServer;
            if (held == null || held.itemProperties == null)
                return "nothing";
            return held.itemProperties.itemName;
        }

        // The door list, searched again when it is old or holds a destroyed door.
        private static DoorLock[] Doors()
        {
            // The list is found again after 20 s, or as soon as any entry has been destroyed.
            bool stale = Time.time - doorsFoundAt > DoorListSeconds;
            if (!stale)
            {
                foreach (DoorLock door in doors)
                    stale |= door == null;
            }
            if (stale)
            {
                doors = UnityEngine.Object.FindObjectsOfType<DoorLock>();
                doorsFoundAt = Time.time;
            }
            return doors;
        }

        private static DoorLock DoorOf(InteractTrigger trigger)
        {
            // A trigger on the DoorLock's own object is checked first, which saves a scan of the
            // whole list.
            DoorLock own = trigger.GetComponent<DoorLock>();
            if (own != null && (own.doorTrigger == trigger || own.doorTriggerB == trigger))
                return own;
            foreach (DoorLock door in Doors())
            {
                if (door != null && (door.doorTrigger == trigger || door.doorTriggerB == trigger))
                    return door;
            }
            return null;
        }

        // A closed, unlocked door that can be locked and is not being picked.
        private static bool Lockable(DoorLock door)
        {
            if (door == null || !door.canBeLocked || door.isLocked || door.isPickingLock
                || door.isDoorOpened)
                return false;
            // Also counts as open if the door's animation bool is true, even when isDoorOpened is
            // false.
            AnimatedObjectTrigger animated = door.GetComponent<AnimatedObjectTrigger>();
            return animated == null || !animated.boolValue;
        }

        private static bool UsedRecently(DoorLock door)
        {
            return LastUsed.TryGetValue(door, out float used)
                && Time.time - used < RecentUseSeconds;
        }

        private static bool MonsterNear(PlayerControllerB player)
        {
            RoundManager manager = RoundManager.Instance;
            if (manager == null || manager.SpawnedEnemies == null) return false;
            foreach (EnemyAI enemy in manager.SpawnedEnemies)
            {
                if (enemy != null && !enemy.isEnemyDead
                    && Vector3.Distance(enemy.transform.position, player.transform.position)
                        <= MonsterClearRadius)
                    return true;
            }
            return false;
        }
    }
}
