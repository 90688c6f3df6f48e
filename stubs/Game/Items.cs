// Stand-in for the game's items (Item, GrabbableObject and the kinds the plug-in tests for: KeyItem,
// WalkieTalkie, FlashlightItem, RagdollGrabbableObject, LungProp; ScanNodeProperties): plain state,
// and ItemActivate doing what each item does when used.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item
{
    public string itemName = "";
    public int itemId;
    public bool isScrap;
    public AudioClip dropSFX;
}

public class ScanNodeProperties : MonoBehaviour { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool deactivated;
    public float fallTime = 1f;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public PlayerControllerB playerHeldBy;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool scrapPersistedThroughRounds;
    public bool isBeingUsed;

    // Switches the item on or off.
    public virtual void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used;
}

public class FlashlightItem : GrabbableObject { }

public class RagdollGrabbableObject : GrabbableObject { }

public class LungProp : GrabbableObject
{
    public bool isLungDocked;
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();

    public AudioSource thisAudio;
    public AudioSource target;
    public AudioClip[] startTransmissionSFX;
    public AudioClip[] stopTransmissionSFX;
    public AudioClip playerDieOnWalkieTalkieSFX;

    private void Awake() => allWalkieTalkies.Add(this);
}

public class KeyItem : GrabbableObject
{
    // A key used on a locked door within reach unlocks it and is spent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null) return;
        Transform eye = playerHeldBy.gameplayCamera.transform;
        if (!Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, 3f, 2816)) return;
        DoorLock door = hit.transform.GetComponent<DoorLock>();
        if (door == null && hit.transform.GetComponent<TriggerPointToDoor>() is TriggerPointToDoor point) door = point.pointToDoor;
        if (door == null || !door.isLocked || door.isPickingLock) return;
        door.UnlockDoorSyncWithServer();
        playerHeldBy.DespawnHeldObject();
    }
}
