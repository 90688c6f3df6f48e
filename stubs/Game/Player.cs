// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB, GameNetworkManager,
// QuickMenuManager, CauseOfDeath): the fields the plug-in reads and writes, and methods that do the
// plain thing their names say. Update shows the prompt of what the player faces in reach and sends
// the animation state on, as the game does.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public CauseOfDeath causeOfDeath;
        public Vector3 placeOfDeath;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isSprinting;
        public float movementSpeed = 4.6f;
        public float sprintMeter = 1f;
        public int currentFootstepSurfaceIndex;
        public AudioSource movementAudio;

        public bool isClimbingLadder;
        public bool inSpecialInteractAnimation;
        public bool inSpecialMenu;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool isHoldingInteract;
        public bool isGrabbingObjectAnimation;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool disableLookInput;
        public QuickMenuManager quickMenuManager;

        public Camera gameplayCamera;
        public Light helmetLight;
        public Animator playerBodyAnimator;
        public float specialAnimationWeight;
        public int animationSyncsSent;

        public float grabDistance = 3f;
        public int interactableObjectsMask = (1 << 6) | (1 << 8) | (1 << 9);
        public TextMeshProUGUI cursorTip;
        public InteractTrigger hoveringOverTrigger;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool speakingToWalkieTalkie;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!IsOwner) return;
            hoveringOverTrigger = null;
            string tip = "";
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : null;
            if (!isPlayerDead && eye != null
                && Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, grabDistance, interactableObjectsMask))
            {
                InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>();
                GrabbableObject item = hit.collider.GetComponent<GrabbableObject>();
                if (trigger != null)
                {
                    hoveringOverTrigger = trigger;
                    tip = trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip;
                }
                else if (hit.collider.CompareTag("PhysicsProp") && item != null && item.grabbable)
                {
                    tip = "Grab : [E]";
                }
            }
            if (cursorTip != null) cursorTip.text = tip;
            UpdatePlayerAnimationsToOtherClients();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerAnimationsToOtherClients() => animationSyncsSent++;

        // Raises the round's fear to the level, or sets it outright when it may also go down.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && (!onlyGoUp || targetFearLevel > round.fearLevel)) round.fearLevel = targetFearLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) { KillPlayer(causeOfDeath); return; }
            if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            placeOfDeath = transform.position;
            if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(0, false);
        }

        // One footstep of the floor under the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepLocal()
        {
            FootstepSurface[] surfaces = StartOfRound.Instance != null ? StartOfRound.Instance.footstepSurfaces : null;
            if (movementAudio == null || surfaces == null || currentFootstepSurfaceIndex >= surfaces.Length) return;
            AudioClip[] clips = surfaces[currentFootstepSurfaceIndex].clips;
            movementAudio.PlayOneShot(clips[Random.Range(0, clips.Length)], isSprinting ? 1f : 0.6f);
        }

        // Marks where a dropped item landed; scrap new to the ship room joins the round's list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemInElevator(bool droppedInHangarShip, bool droppedInShipRoom, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInHangarShip;
            RoundManager rounds = RoundManager.Instance;
            if (droppedInShipRoom && !gObject.isInShipRoom && gObject.itemProperties.isScrap
                && rounds != null && !rounds.scrapDroppedInShip.Contains(gObject))
                rounds.scrapDroppedInShip.Add(gObject);
            gObject.isInShipRoom = droppedInShipRoom;
        }

        /// <summary>
        /// This stub removes and destroys the held item locally only, unlike the game, which
        /// despawns it through the server.
        /// </summary>
        public void DespawnHeldObject()
        {
            GrabbableObject held = currentlyHeldObjectServer;
            if (held == null) return;
            for (int slot = 0; slot < ItemSlots.Length; slot++)
                if (ItemSlots[slot] == held) ItemSlots[slot] = null;
            currentlyHeldObjectServer = null;
            Object.Destroy(held.gameObject);
        }

        // Slot 50 is the utility slot.
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            // Nothing is synced in this stub. The slot is emptied and the item destroyed on this
            // side only, while the game's method also tells the server and the other clients.
            GrabbableObject item = itemSlot == 50 ? ItemOnlySlot : ItemSlots[itemSlot];
            if (item == null) return;
            if (itemSlot == 50) ItemOnlySlot = null;
            else ItemSlots[itemSlot] = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            Object.Destroy(item.gameObject);
        }

        // The body's short special animation: nothing to draw here.
        public void PlayQuickSpecialAnimation(float animTime) { }
    }
}
