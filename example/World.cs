/*
 * Builds the whole scene in code from the constructor. The round, clock and round manager share
 * one "Round" object; then come the HUD, a trigger box for the ship's inner room, a 64-unit
 * facility strip of walls, doors, lights and props, and inactive enemy prefabs listed on the
 * level, and last the three players and two walkies. Every top-level object goes through Root so
 * that Destroy can remove it. Rooms, doors and items are also kept by name or in lists so the host
 * can reach them. Hold puts an item straight into a player's hands with no pickup step, and Enemy
 * makes one enemy for a given word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The small world the host plays in: the ship, the outside, and a facility far below reached by a
    /// jump, as in the game - a corridor of four rooms with powered lights, walls between them, a single
    /// door, a double door and a locked storeroom door, a breaker box, scrap, a key and a lamp. Three
    /// players: the local one and two teammates, one carrying a powered walkie.
    /// </summary>
    internal sealed class World
    {
        /// <summary>
        /// Layers set on the built objects: props get 6, walls and door panels 8, door triggers 9
        /// and player bodies 3.
        /// </summary>
        internal const int PropLayer = 6, RoomLayer = 8, InteractLayer = 9, PlayerLayer = 3;
        /// <summary>
        /// A room is 16 long along z, the corridor runs from x -4 to 4, and walls are 3 high, so
        /// four rooms make the 64-unit strip that BuildFacility lays out.
        /// </summary>
        internal const float RoomLength = 16f, HalfWidth = 4f, Height = 3f;
        /// <summary>
        /// The facility lies 150 below and 500 ahead of the ship, so none of it overlaps the ship
        /// or the outside spots.
        /// </summary>
        internal static readonly Vector3 FacilityOrigin = new Vector3(0f, -150f, 500f);
        internal static readonly Vector3 ShipSpot = Vector3.zero, OutsideSpot = new Vector3(0f, 0f, 12f);

        /// <summary>
        /// Holds every object made by Root, so Destroy can find them all.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();

        internal readonly StartOfRound Round;
        internal readonly TimeOfDay Clock;
        internal readonly RoundManager Rounds;
        internal readonly HUDManager Hud;
        internal readonly SelectableLevel Level;
        internal readonly PlayerControllerB Local;
        internal readonly PlayerControllerB[] Players;
        internal BreakerBox Breaker { get; private set; }
        /// <summary>
        /// Doors are keyed by the names given to Door ("door1", "door2", "door2b", "door3"). Items
        /// are keyed by the short names given to Scrap, Walkie and the key.
        /// </summary>
        internal readonly Dictionary<string, DoorLock> Doors = new Dictionary<string, DoorLock>();
        internal readonly Dictionary<string, GrabbableObject> Items = new Dictionary<string, GrabbableObject>();
        internal readonly List<Light> Lights = new List<Light>();
        internal readonly List<EnemyAI> Enemies = new List<EnemyAI>();

        // Spots each place offers for a teammate, and the kinds of enemy by the word the host takes.
        internal static readonly Vector3[] InsideSpots = Enumerable.Range(0, 3).Select(i => FacilityOrigin + new Vector3(0f, 0f, RoomLength * i + RoomLength / 2f)).ToArray();
        /// <summary>
        /// InsideSpots above, for i from 0 to 2, are the centres of the first three rooms on the
        /// facility floor: z 508, 524 and 540. The fourth room, behind the locked door, gets none.
        /// These outside spots lie just past OutsideSpot and out to either side.
        /// </summary>
        internal static readonly Vector3[] OutsideSpots = { new Vector3(0f, 0f, 15f), new Vector3(30f, 0f, 40f), new Vector3(-30f, 0f, 40f) };
        /// <summary>
        /// These are the same six words that Enemy's switch accepts; any other word makes Enemy
        /// throw an ArgumentException.
        /// </summary>
        internal static readonly string[] EnemyKinds = { "bug", "spider", "thumper", "dog", "fox", "hawk" };

        internal World()
        {
            // The round, clock, round manager, network manager and quick menu all sit on this one
            // object, which is why GetComponent on it finds the network manager again below.
            GameObject round = Root("Round");
            Round = round.AddComponent<StartOfRound>();
            Clock = round.AddComponent<TimeOfDay>();
            Rounds = round.AddComponent<RoundManager>();
            round.AddComponent<GameNetworkManager>();
            QuickMenuManager menu = round.AddComponent<QuickMenuManager>();
            Clock.sunAnimator = round.AddComponent<Animator>();
            Level = new SelectableLevel { PlanetName = "41 Experimentation" };
            // Round and clock share one level object, so the enemies BuildEnemies adds to Level
            // are seen through both.
            Round.currentLevel = Clock.currentLevel = Level;
            Round.damageSFX = Clip("damage hit", 0.5f);
            // The order matters: players start with footstep surface index 2, which is Metal here.
            Round.footstepSurfaces = new[]
            {
                new FootstepSurface { surfaceTag = "Concrete", clips = Clips("step on concrete", 4, 0.3f) },
                new FootstepSurface { surfaceTag = "Grass", clips = Clips("step on grass", 4, 0.3f) },
                new FootstepSurface { surfaceTag = "Metal", clips = Clips("step on metal", 4, 0.3f) },
            };
            Rounds.dungeonFlowTypes = new[] { new IndoorMapType { dungeonFlow = new UnityEngine.Object { name = "Facility" } } };
            // Index 0 picks the only flow type above.
            Rounds.currentDungeonType = 0;

            // The HUD must exist before the players, because the local player's cursor tip is
            // parented under it.
            Hud = BuildHud();
            GameObject ship = Root("Ship inner room", new Vector3(0f, 1.5f, 0f));
            ship.layer = 2;
            // A trigger 10 by 3 by 8 centred at (0, 1.5, 0) spans x -5 to 5, y 0 to 3 and z -4 to
            // 4. ShipSpot, both teammates and the loose walkie start inside it; OutsideSpot at z
            // 12 does not.
            Round.shipInnerRoomBounds = Box(ship, new Vector3(10f, 3f, 8f), true);

            BuildFacility();
            BuildEnemies();

            // The local player is built first and is also Players[0].
            Local = Player("Ava", ShipSpot, true);
            Players = new[] { Local, Player("Ben", new Vector3(2f, 0f, 1f), false), Player("Cleo", new Vector3(-2f, 0f, 1f), false) };
            foreach (PlayerControllerB player in Players) player.quickMenuManager = menu;
            Round.allPlayerScripts = Players;
            // Counts everyone but the local player, so three players give 2.
            Round.connectedPlayersAmount = Players.Length - 1;
            round.GetComponent<GameNetworkManager>().localPlayerController = Local;

            // The loose walkie lies in the ship beside the spawn. The second goes straight into
            // the hands of Ben (Players[1]) and is then marked in use.
            Items["walkie"] = Walkie("walkie", new Vector3(1.5f, 0f, 1f));
            WalkieTalkie teammates = Walkie("walkie2", Vector3.zero);
            Hold(Players[1], teammates);
            teammates.isBeingUsed = true;
            Items["walkie2"] = teammates;
        }

        // Everything the world made goes at the end of the frame, wherever it was carried to.
        internal void Destroy()
        {
            foreach (GameObject root in roots) UnityEngine.Object.Destroy(root);
            // Walkies are made with no parent, so they sit under no root and are removed here.
            foreach (GrabbableObject item in Items.Values) UnityEngine.Object.Destroy(item.gameObject);
            foreach (EnemyAI enemy in Enemies) UnityEngine.Object.Destroy(enemy.gameObject);
        }

        /// <summary>
        /// Makes a top-level object and registers it so that Destroy will remove it.
        /// </summary>
        internal GameObject Root(string name, Vector3 at = default)
        {
            GameObject made = Make(name, at);
            roots.Add(made);
            return made;
        }

        /// <summary>
        /// Unlike Root, this does not register the object; with no parent it stays loose unless a
        /// list such as Items keeps it.
        /// </summary>
        internal static GameObject Make(string name, Vector3 at, Transform parent = null)
        {
            GameObject made = new GameObject(name);
            made.transform.position = at;
            // Callers pass world positions here, such as a prop's scan node at the prop's own spot
            // plus 0.3 up.
            if (parent != null) made.transform.SetParent(parent);
            return made;
        }

        /// <summary>
        /// Adds one collider shape per call. Center offsets the box from the object: a player's box
        /// 1.8 tall, centred 0.9 up, stands on the object's spot.
        /// </summary>
        internal static Collider Box(GameObject on, Vector3 size, bool trigger = false, Vector3 center = default)
        {
            Collider box = on.AddComponent<Collider>();
            box.size = size;
            box.center = center;
            box.isTrigger = trigger;
            return box;
        }

        /// <summary>
        /// Makes a mono, unstreamed clip at 44,100 samples a second. Its length is seconds times
        /// 44,100, cut to an integer, so 0.8 seconds gives 35,280 samples.
        /// </summary>
        internal static AudioClip Clip(string name, float seconds = 0.8f) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

        /// <summary>
        /// Clips are numbered from 1: Clips("step on metal", 4) names them "step on metal 1" to
        /// "step on metal 4".
        /// </summary>
        internal static AudioClip[] Clips(string name, int count, float seconds = 0.8f) =>
            Enumerable.Range(1, count).Select(i => Clip(name + " " + i, seconds)).ToArray();

        /// <summary>
        /// The defaults of 2 and 30 serve the HUD and enemy voices; players, props, doors and
        /// walkie speakers pass shorter ranges.
        /// </summary>
        internal static AudioSource Source(GameObject on, float min = 2f, float max = 30f)
        {
            AudioSource source = on.AddComponent<AudioSource>();
            source.minDistance = min;
            source.maxDistance = max;
            return source;
        }

        private HUDManager BuildHud()
        {
            GameObject hud = Root("HUD");
            HUDManager manager = hud.AddComponent<HUDManager>();
            manager.UIAudio = Source(hud);
            // Four item slot icons and a separate utility slot icon, all made under the HUD
            // object.
            manager.itemSlotIcons = Enumerable.Range(0, 4).Select(i => Make("slot icon " + i, default, hud.transform).AddComponent<Behaviour>()).ToArray();
            manager.itemOnlySlotIcon = Make("utility slot icon", default, hud.transform).AddComponent<Behaviour>();
            return manager;
        }

        /// <summary>
        /// All three players start in the ship room on the Metal surface. Only the local player,
        /// the one with IsOwner set, gets a camera, an audio listener, a helmet light and a cursor
        /// tip.
        /// </summary>
        private PlayerControllerB Player(string name, Vector3 at, bool local)
        {
            GameObject body = Root(name, at);
            body.layer = PlayerLayer;
            // The box is 0.6 wide and 1.8 tall, centred 0.9 up, so it runs from the feet to head
            // height.
            Box(body, new Vector3(0.6f, 1.8f, 0.6f), false, new Vector3(0f, 0.9f, 0f));
            PlayerControllerB player = body.AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.IsOwner = local;
            player.isInHangarShipRoom = true;
            player.currentFootstepSurfaceIndex = 2;
            player.movementAudio = Source(body, 1f, 20f);
            player.playerBodyAnimator = body.AddComponent<Animator>();
            if (!local) return player;
            // The eye is 1.6 up. The helmet light sits at the eye and starts switched off.
            GameObject eye = Make(name + " camera", at + new Vector3(0f, 1.6f, 0f), body.transform);
            player.gameplayCamera = eye.AddComponent<Camera>();
            // The round's audio listener is set only here, so it always belongs to the local
            // player.
            Round.audioListener = eye.AddComponent<AudioListener>();
            player.helmetLight = Make(name + " helmet light", eye.transform.position, eye.transform).AddComponent<Light>();
            player.helmetLight.enabled = false;
            player.cursorTip = Make("cursor tip", default, Hud.transform).AddComponent<TextMeshProUGUI>();
            return player;
        }

        private void BuildFacility()
        {
            GameObject facility = Root("Facility", FacilityOrigin);
            Vector3 o = FacilityOrigin;
            // The strip is 64 units long, so in world space the rooms run from z 500 to 564.
            float length = RoomLength * 4f;
            // The shell: side walls, end walls, floor and ceiling.
            Wall(facility, "west wall", o + new Vector3(-HalfWidth, 1.5f, length / 2f), new Vector3(0.2f, Height, length));
            Wall(facility, "east wall", o + new Vector3(HalfWidth, 1.5f, length / 2f), new Vector3(0.2f, Height, length));
            Wall(facility, "entrance wall", o + new Vector3(0f, 1.5f, 0f), new Vector3(HalfWidth * 2f, Height, 0.2f));
            Wall(facility, "end wall", o + new Vector3(0f, 1.5f, length), new Vector3(HalfWidth * 2f, Height, 0.2f));
            Wall(facility, "floor", o + new Vector3(0f, -0.1f, length / 2f), new Vector3(HalfWidth * 2f, 0.2f, length));
            Wall(facility, "ceiling", o + new Vector3(0f, Height + 0.1f, length / 2f), new Vector3(HalfWidth * 2f, 0.2f, length));
            // Partitions, each with its doorway.
            Partition(facility, 1, 1f);
            Partition(facility, 2, 1.5f);
            Partition(facility, 3, 1f);
            Door(facility, "door1", o + new Vector3(0f, 0f, RoomLength), 2f, false);
            // The double door is two 1.5-wide panels at x -0.75 and 0.75, which together fill the
            // 3-wide doorway of partition 2. Only the left panel points to the right one through
            // twinDoor, not the other way round.
            DoorLock left = Door(facility, "door2", o + new Vector3(-0.75f, 0f, RoomLength * 2f), 1.5f, false);
            left.twinDoor = Door(facility, "door2b", o + new Vector3(0.75f, 0f, RoomLength * 2f), 1.5f, false);
            // Only door3 starts locked; it closes off the fourth room, where the mantel clock
            // lies.
            Door(facility, "door3", o + new Vector3(0f, 0f, RoomLength * 3f), 2f, true);

            // One light per room, 2.8 up just under the 3-high ceiling, at each room's middle: z
            // 508, 524, 540 and 556. Each is also registered with the round manager as a powered
            // light with its own animator.
            for (int room = 0; room < 4; room++)
            {
                GameObject fitting = Make("light" + (room + 1), o + new Vector3(0f, 2.8f, RoomLength * room + RoomLength / 2f), facility.transform);
                Light light = fitting.AddComponent<Light>();
                Lights.Add(light);
                Rounds.allPoweredLights.Add(light);
                Rounds.allPoweredLightsAnimators.Add(fitting.AddComponent<Animator>());
            }
            // The breaker hangs on the east wall at x 3.8, 2 units into the second room.
            GameObject breaker = Make("breaker box", o + new Vector3(HalfWidth - 0.2f, 1.2f, RoomLength + 2f), facility.transform);
            Breaker = breaker.AddComponent<BreakerBox>();

            // The key is a KeyItem rather than scrap, with value 0. It lies at z 510 in the first
            // room, before door1, and Items gets it directly rather than through Scrap.
            Item keyKind = new Item { itemName = "Key", itemId = 14, dropSFX = Clip("key drop", 0.4f) };
            Items["key"] = Prop<KeyItem>(facility, "key", keyKind, o + new Vector3(0f, 0f, 10f), 0);
            Scrap(facility, "bell", "Brass bell", 48, o + new Vector3(-2f, 0f, 4f));
            Scrap(facility, "cup", "Golden cup", 64, o + new Vector3(2f, 0f, 8f));
            // The lamp in the second room carries its own light of range 4, besides the room
            // light.
            GrabbableObject lamp = Scrap(facility, "lamp", "Fancy lamp", 72, o + new Vector3(-2f, 0f, RoomLength + 6f));
            lamp.gameObject.AddComponent<Light>().range = 4f;
            Scrap(facility, "phone", "Old phone", 36, o + new Vector3(2.5f, 0f, RoomLength + 9f));
            Scrap(facility, "robot", "Toy robot", 56, o + new Vector3(0f, 0f, RoomLength * 2f + 6f));
            Scrap(facility, "clock", "Mantel clock", 40, o + new Vector3(0f, 0f, RoomLength * 3f + 6f));
        }

        /// <summary>
        /// Each half wall runs from the doorway edge to the side wall. For halfGap 1 the width is 3
        /// and the centre is at x ±2.5, so the walls cover 1 to 4 on each side and leave a 2-wide
        /// gap. For halfGap 1.5 the width is 2.5 at ±2.75, leaving a 3-wide gap.
        /// </summary>
        private void Partition(GameObject facility, int index, float halfGap)
        {
            Vector3 at = FacilityOrigin + new Vector3(0f, 1.5f, RoomLength * index);
            float width = HalfWidth - halfGap;
            Wall(facility, "partition " + index + " west", at + new Vector3(-(halfGap + width / 2f), 0f, 0f), new Vector3(width, Height, 0.2f));
            Wall(facility, "partition " + index + " east", at + new Vector3(halfGap + width / 2f, 0f, 0f), new Vector3(width, Height, 0.2f));
        }

        /// <summary>
        /// Walls are solid, non-trigger boxes on RoomLayer, made as children of the facility.
        /// </summary>
        private static void Wall(GameObject facility, string name, Vector3 at, Vector3 size)
        {
            GameObject wall = Make(name, at, facility.transform);
            wall.layer = RoomLayer;
            Box(wall, size);
        }

        // A door panel that blocks when closed, with its trigger reaching a little way either side.
        private DoorLock Door(GameObject facility, string name, Vector3 floor, float width, bool locked)
        {
            // The panel's centre is 1.1 up, so its 2.2-high box runs from the floor to 2.2.
            GameObject panel = Make(name, floor + new Vector3(0f, 1.1f, 0f), facility.transform);
            panel.layer = RoomLayer;
            Box(panel, new Vector3(width, 2.2f, 0.1f));
            panel.AddComponent<AnimatedObjectTrigger>();
            DoorLock door = panel.AddComponent<DoorLock>();
            door.isLocked = locked;
            door.doorLockSFX = Source(panel, 1f, 15f);
            door.unlockSFX = Clip("door unlock", 0.6f);
            door.lockedRattleSFX = Clip("locked door rattle", 0.6f);
            GameObject trigger = Make(name + " trigger", panel.transform.position, panel.transform);
            trigger.layer = InteractLayer;
            // The trigger is as wide and high as the panel but 1.2 deep, so it reaches 0.6 past
            // either face. It is a trigger, so it never blocks movement.
            Box(trigger, new Vector3(width, 2.2f, 1.2f), true);
            trigger.AddComponent<TriggerPointToDoor>().pointToDoor = door;
            door.doorTrigger = trigger.AddComponent<InteractTrigger>();
            door.doorTrigger.hoverTip = "Open door : [E]";
            door.doorTrigger.disabledHoverTip = "Locked";
            // A locked door's trigger starts non-interactable, matching what DoorLock keeps it at
            // while locked.
            door.doorTrigger.interactable = !locked;
            Doors[name] = door;
            return door;
        }

        /// <summary>
        /// Makes a scrap item with its own drop clip and registers it in Items under its short
        /// name.
        /// </summary>
        private GrabbableObject Scrap(GameObject facility, string name, string itemName, int value, Vector3 at)
        {
            GrabbableObject item = Prop<GrabbableObject>(facility, name, new Item { itemName = itemName, isScrap = true, dropSFX = Clip(name + " drop", 0.5f) }, at, value);
            Items[name] = item;
            return item;
        }

        // An item on the floor: a prop-tagged box on the item layer, a renderer, its own sound, and
        // a scan node on a child.
        private static T Prop<T>(GameObject parent, string name, Item kind, Vector3 at, int value) where T : GrabbableObject, new()
        {
            // A null parent leaves the item at the top level, as the walkies are.
            GameObject body = Make(name, at, parent != null ? parent.transform : null);
            body.layer = PropLayer;
            body.tag = "PhysicsProp";
            Box(body, new Vector3(0.4f, 0.4f, 0.4f), false, new Vector3(0f, 0.2f, 0f));
            body.AddComponent<Renderer>();
            Source(body, 1f, 15f);
            // The scan node sits 0.3 up, above the middle of the 0.4 box, which is centred at 0.2.
            Make(name + " scan node", at + new Vector3(0f, 0.3f, 0f), body.transform).AddComponent<ScanNodeProperties>();
            // The item component is added after the collider, renderer and audio source, then gets
            // its kind and value.
            T item = body.AddComponent<T>();
            item.itemProperties = kind;
            item.scrapValue = value;
            return item;
        }

        private static WalkieTalkie Walkie(string name, Vector3 at)
        {
            WalkieTalkie walkie = Prop<WalkieTalkie>(null, name, new Item { itemName = "Walkie-talkie", dropSFX = Clip("walkie drop", 0.4f) }, at, 0);
            walkie.isInShipRoom = true;
            // The walkie's own sound is the source Prop put on its body. Target is a separate
            // speaker source on a child, with a range of 10.
            walkie.thisAudio = walkie.GetComponent<AudioSource>();
            walkie.target = Source(Make(name + " speaker", at, walkie.transform), 1f, 10f);
            walkie.startTransmissionSFX = new[] { Clip("walkie click on", 0.2f) };
            walkie.stopTransmissionSFX = new[] { Clip("walkie click off", 0.2f) };
            walkie.playerDieOnWalkieTalkieSFX = Clip("walkie death static", 2f);
            return walkie;
        }

        // Into the first free slot and into the hand; what was in the hand goes into its pocket.
        internal static bool Hold(PlayerControllerB player, GrabbableObject item)
        {
            // Takes the first null slot; when every slot is full it returns false and changes
            // nothing.
            int slot = Array.IndexOf(player.ItemSlots, null);
            if (slot < 0) return false;
            // The previously held item keeps its slot and is only marked pocketed.
            if (player.currentlyHeldObjectServer != null) player.currentlyHeldObjectServer.isPocketed = true;
            player.ItemSlots[slot] = item;
            player.currentlyHeldObjectServer = item;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = player;
            // The item's owner flag follows the player's, so only items held by the local player
            // are owned.
            item.IsOwner = player.IsOwner;
            item.transform.SetParent(player.transform);
            item.transform.position = player.transform.position + new Vector3(0f, 1f, 0f);
            // Every collider on the item and its children is switched off, so the held item's box
            // no longer stands where it lay.
            foreach (Collider box in item.GetComponentsInChildren<Collider>()) box.enabled = false;
            return true;
        }

        private void BuildEnemies()
        {
            // The prefab root is inactive, so the enemies made under it as prefabs stay inactive.
            GameObject prefabs = Root("Prefabs");
            prefabs.SetActive(false);
            // Each call to Spawn builds a fresh prefab under the inactive root.
            EnemyType Kind(string word) => new EnemyType { enemyPrefab = Enemy(word, prefabs.transform, Vector3.zero).gameObject };
            SpawnableEnemyWithRarity Spawn(string word, int rarity) => new SpawnableEnemyWithRarity { enemyType = Kind(word), rarity = rarity };
            // The inside enemies are bug, spider and thumper with rarities 50, 30 and 20. Dog and
            // fox go in the outside list, and the hawk in the daytime list.
            Level.Enemies.AddRange(new[] { Spawn("bug", 50), Spawn("spider", 30), Spawn("thumper", 20) });
            Level.OutsideEnemies.AddRange(new[] { Spawn("dog", 40), Spawn("fox", 20) });
            Level.DaytimeEnemies.Add(Spawn("hawk", 50));
        }

        // One of the enemy kinds, its voice sources and clips named for what they are.
        internal static EnemyAI Enemy(string word, Transform parent, Vector3 at)
        {
            // Every kind gets two sources on its body with the default 2 to 30 range,
            // creatureVoice and creatureSFX. Spider and fox also get child sources for feet, calls
            // and growls.
            GameObject body = Make(word, at, parent);
            EnemyAI ai;
            switch (word)
            {
                case "bug":
                    HoarderBugAI bug = body.AddComponent<HoarderBugAI>();
                    bug.chitterSFX = Clips("Hoarding bug chitter", 3);
                    bug.angryScreechSFX = Clips("Hoarding bug angry screech", 2);
                    ai = bug;
                    break;
                case "spider":
                    SandSpiderAI spider = body.AddComponent<SandSpiderAI>();
                    spider.footstepSFX = Clips("Bunker spider footstep", 4, 0.2f);
                    spider.footstepAudio = Source(Make("spider feet", at, body.transform), 1f, 20f);
                    ai = spider;
                    break;
                case "thumper":
                    CrawlerAI thumper = body.AddComponent<CrawlerAI>();
                    thumper.longRoarSFX = Clips("Thumper roar", 2, 1.5f);
                    ai = thumper;
                    break;
                case "dog":
                    MouthDogAI dog = body.AddComponent<MouthDogAI>();
                    dog.breathingSFX = Clip("Eyeless dog breathing", 1.2f);
                    ai = dog;
                    break;
                case "fox":
                    BushWolfEnemy fox = body.AddComponent<BushWolfEnemy>();
                    fox.callsFar = Clips("Kidnapper fox call", 2, 1.5f);
                    fox.callFar = Source(Make("fox call", at, body.transform), 5f, 80f);
                    fox.growlSFX = Clips("Kidnapper fox growl", 2);
                    fox.growlAudio = Source(Make("fox growl", at, body.transform));
                    ai = fox;
                    break;
                case "hawk":
                    BaboonBirdAI hawk = body.AddComponent<BaboonBirdAI>();
                    hawk.cawLaughSFX = Clips("Baboon hawk caw", 2);
                    hawk.cawScreamSFX = Clips("Baboon hawk scream", 1);
                    ai = hawk;
                    break;
                default:
                    throw new ArgumentException("no enemy called " + word);
            }
            ai.creatureVoice = Source(body);
            ai.creatureSFX = Source(body);
            return ai;
        }
    }
}
