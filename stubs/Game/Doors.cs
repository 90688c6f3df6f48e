// Stand-in for the game's doors and fittings (DoorLock, InteractTrigger, TriggerPointToDoor,
// AnimatedObjectTrigger, BreakerBox, OccludeAudio): a door's Update keeps its trigger answering only
// while it is unlocked, as the game does.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = "";
    public string disabledHoverTip = "";
    public string holdTip = "";
    public float timeToHold;
    public bool isPlayingSpecialAnimation;

    // Something walked into the trigger; a door's trigger has nothing to do with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other) { }
}

public class TriggerPointToDoor : MonoBehaviour
{
    public DoorLock pointToDoor;
}

public class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;
}

public class BreakerBox : MonoBehaviour
{
    public bool isPowerOn = true;
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isPickingLock;
    public bool isDoorOpened;
    public bool canBeLocked = true;
    public bool hauntedDoor;
    public DoorLock twinDoor;
    public InteractTrigger doorTrigger;
    public InteractTrigger doorTriggerB;
    public AudioSource doorLockSFX;
    public AudioClip unlockSFX;
    public AudioClip lockedRattleSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (doorTrigger != null) doorTrigger.interactable = !isLocked;
        if (doorTriggerB != null) doorTriggerB.interactable = !isLocked;
    }

    // Holding interact on a locked door only rattles it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoldInteract()
    {
        if (isLocked && doorLockSFX != null) doorLockSFX.PlayOneShot(lockedRattleSFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        isDoorOpened = !isDoorOpened;
        Collider panel = GetComponent<Collider>();
        if (panel != null) panel.enabled = !isDoorOpened;
        AnimatedObjectTrigger animated = GetComponent<AnimatedObjectTrigger>();
        if (animated != null) animated.boolValue = isDoorOpened;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockDoor()
    {
        isLocked = false;
        if (doorLockSFX != null) doorLockSFX.PlayOneShot(unlockSFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockDoorSyncWithServer() => UnlockDoor();
}
