/*
 * Runs a simulated game session from text commands. Run splits each line into words, finds the
 * handler for the first word in the command table and passes it the remaining words. A HostError
 * or any other exception from a handler becomes a single 'error:' line. Handlers change the shared
 * World directly (players, doors, items, round, clock, breaker), then call Frames so that game and
 * plug-in code see the change before the result is printed. Local is the first-person player, and
 * teammates are found by name. Show and Things read the same state back as a report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// Plays the game's part: keeps the world, runs frames at a fixed 50 a second, and carries out
    /// the host's commands, one a line. An unknown or malformed command prints one error line.
    /// </summary>
    internal sealed class Host
    {
        /// <summary>
        /// Every frame advances the engine by 0.02 s, so one second of game time is 50 frames;
        /// Wait, Talk and the grab delay all count on this rate.
        /// </summary>
        internal const float FrameSeconds = 0.02f;
        // Taking an item takes half a second, as the game's grab does.
        private const int GrabFrames = 25;
        /// <summary>
        /// Speeds are in metres per second and the step values are seconds between footsteps. Reach
        /// is the farthest distance, measured from the camera, at which Open accepts a door. At
        /// walk speed one frame moves 2.6 × 0.02 = 0.052 m.
        /// </summary>
        private const float WalkSpeed = 2.6f, SprintSpeed = 5.5f, WalkStep = 0.5f, SprintStep = 0.32f, Reach = 3.5f;

        /// <summary>
        /// Keys are lower case, and Run lowers the typed word before the lookup, so 'LAND' and
        /// 'land' reach the same handler.
        /// </summary>
        private readonly Dictionary<string, Action<string[]>> commands;

        /// <summary>
        /// Rebuild replaces this world, so handlers read it each time instead of keeping the
        /// instance.
        /// </summary>
        internal World World { get; private set; }
        /// <summary>
        /// Set only by the quit command, after the engine loop has been told to quit.
        /// </summary>
        internal bool Quitting { get; private set; }

        /// <summary>
        /// Goes through World on every read, so after a Rebuild it follows the new world's local
        /// player.
        /// </summary>
        private PlayerControllerB Local => World.Local;

        internal Host()
        {
            World = new World();
            // Each command word maps to a handler that takes the words after it; a new command
            // needs an entry here and nothing else.
            commands = new Dictionary<string, Action<string[]>>
            {
                ["land"] = Land, ["orbit"] = Orbit, ["wait"] = Wait, ["time"] = SetTime, ["go"] = Go, ["move"] = Move,
                ["walk"] = Walk, ["turn"] = Turn, ["look"] = Look, ["grab"] = Grab, ["drop"] = Drop, ["use"] = Use,
                ["open"] = Open, ["pick"] = Pick, ["talk"] = Talk, ["hurt"] = Hurt, ["scare"] = Scare, ["die"] = Die,
                ["revive"] = Revive, ["spawn"] = Spawn, ["sync"] = Sync, ["key"] = Key, ["action"] = PressAction,
                ["click"] = Click, ["slide"] = Slide, ["config"] = Config, ["breaker"] = Breaker, ["doors"] = Doors, ["prompt"] = Prompt,
                ["camera"] = CameraCommand, ["disconnect"] = Disconnect, ["show"] = Show, ["seed"] = Seed, ["quit"] = Quit,
            };
        }

        // A fresh world in place of the old one, back in orbit.
        internal void Rebuild()
        {
            World.Destroy();
            // One frame runs between tearing down the old world and building the new one, so any
            // destruction the engine defers to a frame's end happens before the new objects exist.
            Frames(1);
            World = new World();
        }

        internal void Run(string line)
        {
            // A null separator array splits on any whitespace, and empty entries are dropped, so
            // runs of spaces or tabs never produce empty words.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped silently and are
            // not echoed.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            // Every other line is echoed after '> ', so the transcript pairs each command with its
            // output.
            Console.WriteLine("> " + line.Trim());
            if (!commands.TryGetValue(words[0].ToLowerInvariant(), out Action<string[]> command))
            {
                Console.WriteLine($"error: unknown command '{words[0]}'");
                return;
            }
            // Any exception is printed as one error line and the next line still runs. Changes a
            // handler made before it threw are kept.
            try { command(words.Skip(1).ToArray()); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }

        /// <summary>
        /// Thrown for bad input; its message becomes the text after 'error:'.
        /// </summary>
        private sealed class HostError : Exception { internal HostError(string message) : base(message) { } }

        private static void Frames(int count)
        {
            // Each pass runs one engine frame of fixed length, so a count of zero or less runs
            // nothing.
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(FrameSeconds);
        }

        private static float Number(string[] words, int index, string what)
        {
            // Parses with the invariant culture, so '1.5' reads the same under any locale. A
            // missing word, or one that is not a number, throws 'expected' followed by the
            // description.
            if (index >= words.Length || !float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                throw new HostError("expected " + what);
            return value;
        }

        /// <summary>
        /// Returns the word as typed; callers lower or upper it themselves before matching.
        /// </summary>
        private static string Word(string[] words, int index, string what) =>
            index < words.Length ? words[index] : throw new HostError("expected " + what);

        // ---- the day ----------------------------------------------------------

        // land [WEATHER] [DAY SPEED]
        private void Land(string[] words)
        {
            // Landing is only allowed from orbit, so a second land without an orbit in between
            // fails.
            if (!World.Round.inShipPhase) throw new HostError("already on the moon");
            LevelWeatherType weather = LevelWeatherType.None;
            // Weather names are matched against LevelWeatherType without regard to case; with no
            // word the weather is None.
            if (words.Length > 0 && !Enum.TryParse(words[0], true, out weather)) throw new HostError("no weather called " + words[0]);
            World.Level.currentWeather = weather;
            // The day speed defaults to 1. 'land Rainy 2' sets Rainy weather and a day speed of 2.
            World.Level.DaySpeedMultiplier = words.Length > 1 ? Number(words, 1, "a day speed") : 1f;
            World.Round.inShipPhase = false;
            // The clock restarts at zero and is marked as started, so the next frame begins the
            // day from its start.
            World.Clock.currentDayTime = 0f;
            World.Clock.normalizedTimeOfDay = 0f;
            World.Clock.currentDayTimeStarted = true;
            Frames(1);
            Console.WriteLine($"landed on {World.Level.PlanetName}, weather {weather}, day speed x{World.Level.DaySpeedMultiplier}");
        }

        private void Orbit(string[] words)
        {
            // Ending the day puts the round back in ship phase, stops the clock and clears fear.
            World.Round.inShipPhase = true;
            World.Clock.currentDayTimeStarted = false;
            World.Round.fearLevel = 0f;
            // Each player, dead or alive, is revived to full health and placed in the ship.
            // Teammates stand 2 m to the right of the ship spot, clear of the local player.
            foreach (PlayerControllerB player in World.Players)
            {
                Bring(player);
                Place(player, "ship", World.ShipSpot + (player == Local ? Vector3.zero : Vector3.right * 2f));
            }
            Frames(1);
            Console.WriteLine("back in orbit; the day is over");
        }

        /// <summary>
        /// Seconds become whole frames at 50 a second: 'wait 1.3' runs 65 frames. 'wait 0.01' gives
        /// 0.5, which RoundToInt rounds to 0, so no frame runs. A negative number also runs
        /// nothing.
        /// </summary>
        private void Wait(string[] words) => Frames(Mathf.RoundToInt(Number(words, 0, "seconds") / FrameSeconds));

        // time HH:MM sets the day's clock, which reads from 06:00.
        private void SetTime(string[] words)
        {
            string[] parts = Word(words, 0, "HH:MM").Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int hours) || !int.TryParse(parts[1], out int minutes))
                throw new HostError("expected HH:MM");
            TimeOfDay clock = World.Clock;
            // The hours after 06:00 are divided by the clock's number of hours and clamped to
            // 0..1. With an 18-hour day, 12:30 gives (12.5 − 6) / 18 ≈ 0.361, and 05:00 clamps to
            // 0.
            float fraction = Mathf.Clamp01((hours + minutes / 60f - 6f) / clock.numberOfHours);
            // The time and its normalised fraction are set together so the two readings agree.
            clock.currentDayTime = fraction * clock.totalTime;
            clock.normalizedTimeOfDay = fraction;
            Frames(1);
            Console.WriteLine(FormattableString.Invariant($"the day's clock is at {fraction:F3} of the day"));
        }

        // ---- moving -----------------------------------------------------------

        private void Go(string[] words)
        {
            string place = Word(words, 0, "inside, outside or ship").ToLowerInvariant();
            // 'inside' puts the player 1 m along z from the facility origin. Any other word throws
            // before the player moves.
            Vector3 spot = place == "inside" ? World.FacilityOrigin + new Vector3(0f, 0f, 1f)
                : place == "outside" ? World.OutsideSpot
                : place == "ship" ? World.ShipSpot
                : throw new HostError("expected inside, outside or ship");
            // The lowered word is passed as the area, so the area flags and the footstep surface
            // match the chosen spot.
            Place(Local, place, spot);
            Frames(1);
            Console.WriteLine($"{Local.playerUsername} is {Where(Local)}");
        }

        // move NAME inside|outside|ship|near|far
        private void Move(string[] words)
        {
            PlayerControllerB mate = Teammate(Word(words, 0, "a teammate"));
            string place = Word(words, 1, "a place").ToLowerInvariant();
            string area = Local.isInsideFactory ? "inside" : "outside";
            switch (place)
            {
                // Inside and outside use the first spot of each list.
                case "inside": Place(mate, place, World.InsideSpots[0]); break;
                case "outside": Place(mate, place, World.OutsideSpots[0]); break;
                case "ship": Place(mate, place, World.ShipSpot + Vector3.right * 2f); break;
                case "near":
                    // The teammate stands 2 m to the local player's right, turned with the local
                    // player's facing, and takes the local player's area: inside first, then ship,
                    // else outside.
                    Place(mate, Local.isInsideFactory ? "inside" : Local.isInHangarShipRoom ? "ship" : "outside",
                        Local.transform.position + Local.transform.rotation * Vector3.right * 2f);
                    break;
                case "far":
                    // From the spots of the local player's area, with the ship counting as
                    // outside, the one farthest from the local player is picked. An empty list
                    // makes First throw, which prints an error line.
                    Vector3[] spots = area == "inside" ? World.InsideSpots : World.OutsideSpots;
                    Place(mate, area, spots.OrderByDescending(s => Vector3.Distance(s, Local.transform.position)).First());
                    break;
                default: throw new HostError("expected inside, outside, ship, near or far");
            }
            Frames(1);
            Console.WriteLine(FormattableString.Invariant($"{mate.playerUsername} is {Where(mate)}, {Vector3.Distance(mate.transform.position, Local.transform.position):F1} m from you"));
        }

        /// <summary>
        /// Moves a player without physics and turns body and camera to face world forward. 'inside'
        /// and 'ship' set their own flags, and any other word clears both. The footstep surface is
        /// 0 inside, 1 outside and 2 for any other word, which includes 'ship'.
        /// </summary>
        private static void Place(PlayerControllerB player, string place, Vector3 spot)
        {
            player.transform.position = spot;
            player.transform.rotation = Quaternion.identity;
            // The camera is null after 'camera off', and then only the body is reset.
            if (player.gameplayCamera != null) player.gameplayCamera.transform.rotation = Quaternion.identity;
            player.isInsideFactory = place == "inside";
            player.isInHangarShipRoom = place == "ship";
            player.currentFootstepSurfaceIndex = place == "inside" ? 0 : place == "outside" ? 1 : 2;
        }

        // walk METRES [sprint]: straight ahead (back, for less than nothing) at a walk or a sprint,
        // with footsteps; a wall or a closed door stops the walk, and a door's trigger is touched
        // on the way in.
        private void Walk(string[] words)
        {
            // A negative distance walks backwards: its sign becomes the direction, and its
            // absolute value the distance.
            float metres = Number(words, 0, "metres"), back = metres < 0f ? -1f : 1f;
            metres = Mathf.Abs(metres);
            bool sprint = words.Length > 1 && words[1].Equals("sprint", StringComparison.OrdinalIgnoreCase);
            float speed = sprint ? SprintSpeed : WalkSpeed, interval = sprint ? SprintStep : WalkStep;
            Collider body = Local.GetComponent<Collider>();
            // Triggers the player already overlaps at the start count as touched, so standing in a
            // doorway does not fire that trigger again.
            HashSet<InteractTrigger> touching = new HashSet<InteractTrigger>(TriggersAt(Local.transform.position));
            Local.isSprinting = sprint;
            float walked = 0f, sinceStep = 0f;
            // An empty reason means keep walking. A hit sets the reason, and the loop ends after
            // that frame's shortened step.
            string stopped = "";
            while (walked < metres && stopped.Length == 0)
            {
                Vector3 ahead = Flat(Local.transform.forward) * back;
                // Each frame moves speed × 0.02 m, and the last step is cut to what is left.
                // Walking 1 m at 2.6 m/s takes 19 steps of 0.052 m (0.988 m) and then one of 0.012
                // m, 20 frames in all.
                float step = Mathf.Min(speed * FrameSeconds, metres - walked);
                Vector3 chest = Local.transform.position + Vector3.up;
                // The ray starts 1 m above the feet and reaches a step plus 0.3 m ahead, against
                // the room layer only and ignoring trigger colliders. On a hit, the step is cut so
                // the body stops 0.3 m short of the hit, or does not move if it is already closer.
                if (Physics.Raycast(new Ray(chest, ahead), out RaycastHit hit, step + 0.3f, 1 << World.RoomLayer, QueryTriggerInteraction.Ignore))
                {
                    step = Mathf.Max(0f, hit.distance - 0.3f);
                    stopped = "bumped into " + hit.collider.name;
                }
                Local.transform.position += ahead * step;
                walked += step;
                sinceStep += FrameSeconds;
                // Footsteps keep their own timer: one every 0.5 s (25 frames) when walking, one
                // every 0.32 s when sprinting. The remainder carries over, so the rhythm does not
                // drift.
                if (sinceStep >= interval) { sinceStep -= interval; Local.PlayFootstepLocal(); }
                // Each trigger entered for the first time on this walk has its non-public
                // OnTriggerEnter called by reflection with the player's collider, as physics would
                // on contact. A trigger fires at most once per walk, even if the player leaves it
                // and comes back.
                foreach (InteractTrigger trigger in TriggersAt(Local.transform.position))
                    if (touching.Add(trigger))
                        typeof(InteractTrigger).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(trigger, new object[] { body });
                Frames(1);
            }
            // Sprinting is cleared at the end, including when a wall stops the walk.
            Local.isSprinting = false;
            Console.WriteLine(FormattableString.Invariant($"walked {walked:F1} m{(stopped.Length > 0 ? ", " + stopped : "")}"));
        }

        /// <summary>
        /// A trigger counts when its collider is enabled and its bounds contain the point 1 m above
        /// the feet. Every InteractTrigger in the scene is scanned on each call, which is once per
        /// frame of a walk.
        /// </summary>
        private static IEnumerable<InteractTrigger> TriggersAt(Vector3 feet) =>
            UnityEngine.Object.FindObjectsOfType<InteractTrigger>()
                .Where(t => t.GetComponent<Collider>() is Collider box && box.enabled && box.bounds.Contains(feet + Vector3.up));

        private void Turn(string[] words)
        {
            float degrees = Number(words, 0, "degrees");
            // Multiplying on the left by a turn about world up turns the body from its current
            // facing; positive degrees turn clockwise as seen from above.
            Local.transform.rotation = Quaternion.AngleAxis(degrees, Vector3.up) * Local.transform.rotation;
            Frames(1);
            Console.WriteLine(FormattableString.Invariant($"facing {Local.transform.eulerAngles.y:F0}°"));
        }

        // Turns body and view to face the named thing.
        private void Look(string[] words)
        {
            string name = Word(words, 0, "a thing");
            Vector3 target = Aim(name);
            Transform eye = Local.gameplayCamera.transform;
            Vector3 toward = target - eye.position;
            // Yaw follows Unity's convention that 0° faces +z and 90° faces +x. A target 1 m along
            // x and 1 m along z gives 45°.
            float yaw = (float)(Math.Atan2(toward.x, toward.z) * 180.0 / Math.PI);
            // Pitch is negated because a positive x rotation tilts the view down. A target 1 m
            // above eye level and 1 m away gives −45°, which looks up.
            float pitch = (float)(-Math.Atan2(toward.y, new Vector3(toward.x, 0f, toward.z).magnitude) * 180.0 / Math.PI);
            // The body turns only about the vertical; the pitch goes on the camera alone.
            Local.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            eye.rotation = Quaternion.Euler(pitch, yaw, 0f);
            Frames(1);
            Console.WriteLine(FormattableString.Invariant($"looking at {name}, {toward.magnitude:F1} m away"));
        }

        /// <summary>
        /// The lookup order decides which thing wins when names collide. Doors come first, then
        /// items (aimed 0.2 m above), lights, players by name without regard to case (1.5 m up) and
        /// enemies (1 m up). For enemies, the most recently added one with that name wins. The word
        /// 'breaker' is checked last.
        /// </summary>
        private Vector3 Aim(string name)
        {
            if (World.Doors.TryGetValue(name, out DoorLock door)) return door.transform.position;
            if (World.Items.TryGetValue(name, out GrabbableObject item)) return item.transform.position + Vector3.up * 0.2f;
            Light light = World.Lights.FirstOrDefault(l => l.name == name);
            if (light != null) return light.transform.position;
            PlayerControllerB player = World.Players.FirstOrDefault(p => p.playerUsername.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (player != null) return player.transform.position + Vector3.up * 1.5f;
            EnemyAI enemy = World.Enemies.LastOrDefault(e => e != null && e.name == name);
            if (enemy != null) return enemy.transform.position + Vector3.up;
            if (name == "breaker") return World.Breaker.transform.position;
            throw new HostError("nothing called " + name);
        }

        // ---- hands --------------------------------------------------------------

        // grab THING [NAME]: you take it if it is in reach; a teammate takes it wherever it is.
        private void Grab(string[] words)
        {
            string name = Word(words, 0, "an item");
            // An entry whose item has been destroyed compares equal to null under Unity's rules,
            // so it counts as missing.
            if (!World.Items.TryGetValue(name, out GrabbableObject item) || item == null) throw new HostError("no item called " + name);
            PlayerControllerB player = words.Length > 1 ? Teammate(words[1]) : Local;
            if (item.isHeld || item.isPocketed) throw new HostError(name + " is already held");
            // Distance is measured from 1.6 m above the player's feet. Only the local player is
            // limited, to the game's grab distance plus 0.5 m.
            float distance = Vector3.Distance(item.transform.position, player.transform.position + Vector3.up * 1.6f);
            if (player == Local && distance > Local.grabDistance + 0.5f) throw new HostError(FormattableString.Invariant($"{name} is out of reach ({distance:F1} m)"));
            // A false result from World.Hold is reported as full slots.
            if (!World.Hold(player, item)) throw new HostError(player.playerUsername + "'s slots are full");
            // Only the local player's grab also presses the Interact action, so input-driven code
            // sees a press.
            if (player == Local) InputSystem.actions.FindAction("Interact").Press();
            // The 25 frames of the half-second grab pass before the result is printed.
            Frames(GrabFrames);
            Console.WriteLine($"{player.playerUsername} took {item.itemProperties.itemName}");
        }

        // drop [NAME]: lets go of the held item where the player stands.
        private void Drop(string[] words)
        {
            PlayerControllerB player = words.Length > 0 ? Teammate(words[0]) : Local;
            GrabbableObject item = player.currentlyHeldObjectServer;
            if (item == null) throw new HostError(player.playerUsername + " holds nothing");
            // The held item's slot is found by looking the item up, then cleared.
            player.ItemSlots[Array.IndexOf(player.ItemSlots, item)] = null;
            player.currentlyHeldObjectServer = null;
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            item.transform.SetParent(null);
            // The item is unparented and put 0.5 m ahead along the flattened facing, at the height
            // of the player's feet. Its colliders are turned back on so it can be found and
            // grabbed again.
            item.transform.position = player.transform.position + Flat(player.transform.forward) * 0.5f;
            foreach (Collider box in item.GetComponentsInChildren<Collider>()) box.enabled = true;
            bool inShip = player.isInHangarShipRoom;
            // Whether the item counts as in the ship follows where the player stands.
            player.SetItemInElevator(inShip, inShip, item);
            item.GetComponent<AudioSource>()?.PlayOneShot(item.itemProperties.dropSFX);
            Frames(1);
            Console.WriteLine($"{player.playerUsername} let go of {item.itemProperties.itemName}{(inShip ? " in the ship" : "")}");
        }

        private void Use(string[] words)
        {
            GrabbableObject held = Local.currentlyHeldObjectServer;
            if (held == null) throw new HostError("you hold nothing");
            // Toggles use: an item that is not in use is activated, and one in use is turned off.
            held.ItemActivate(!held.isBeingUsed);
            Frames(1);
            // Walkie-talkies also report whether they are now on or off.
            Console.WriteLine(held != null ? $"used {held.itemProperties.itemName}{(held is WalkieTalkie ? held.isBeingUsed ? ": on" : ": off" : "")}" : "used it up");
        }

        // open DOOR [NAME]: the interact press on a door in reach; a door that won't answer is
        // rattled. A teammate opens it on their own machine, where nothing fakes it.
        private void Open(string[] words)
        {
            // An unknown door name throws before anything changes.
            DoorLock door = Door(words);
            if (words.Length > 1)
            {
                PlayerControllerB mate = Teammate(words[1]);
                // With a teammate named, the door is toggled for them at once, with no reach check
                // and no input press.
                door.OpenOrCloseDoor(mate);
                Frames(1);
                Console.WriteLine($"{mate.playerUsername} {(door.isDoorOpened ? "opened" : "closed")} {door.name}");
                return;
            }
            // Reach is measured from the local player's camera, so after 'camera off' the command
            // ends in an error line.
            float distance = Vector3.Distance(door.transform.position, Local.gameplayCamera.transform.position);
            if (distance > Reach) throw new HostError(FormattableString.Invariant($"{door.name} is out of reach ({distance:F1} m)"));
            // The Interact press happens whether or not the door answers, so input hooks see it
            // either way.
            InputSystem.actions.FindAction("Interact").Press();
            // A door whose trigger is interactable toggles. Otherwise the hold-interact is played
            // and the trigger's disabled tip is printed.
            if (door.doorTrigger.interactable)
            {
                door.OpenOrCloseDoor(Local);
                Console.WriteLine($"{door.name} is {(door.isDoorOpened ? "open" : "closed")}");
            }
            else
            {
                door.OnHoldInteract();
                Console.WriteLine($"{door.name} won't open: \"{door.doorTrigger.disabledHoverTip}\"");
            }
            // Unlike most commands, the frame runs after the output line.
            Frames(1);
        }

        // pick DOOR: a picked lock is the server's unlock.
        private void Pick(string[] words)
        {
            DoorLock door = Door(words);
            door.UnlockDoorSyncWithServer();
            Frames(1);
            // The printed state is read back from the door after the unlock call.
            Console.WriteLine($"{door.name} picked: {(door.isLocked ? "locked" : "unlocked")}");
        }

        private DoorLock Door(string[] words)
        {
            string name = Word(words, 0, "a door");
            return World.Doors.TryGetValue(name, out DoorLock door) ? door : throw new HostError("no door called " + name);
        }

        // The talk button of a powered walkie in hand, held for a second.
        private void Talk(string[] words)
        {
            // The command needs a walkie-talkie in hand that is switched on.
            if (!(Local.currentlyHeldObjectServer is WalkieTalkie walkie) || !walkie.isBeingUsed) throw new HostError("no powered walkie in your hand");
            Local.speakingToWalkieTalkie = true;
            // The talk flag stays set for 50 frames, one second at the fixed rate, so per-frame
            // walkie code sees continuous speech.
            Frames(50);
            Local.speakingToWalkieTalkie = false;
            Console.WriteLine("talked on the walkie for 1 s");
        }

        // ---- body ---------------------------------------------------------------

        private void Hurt(string[] words)
        {
            // The amount is truncated toward zero, so 'hurt 12.9' deals 12. The cause defaults to
            // Unknown.
            int amount = (int)Number(words, 0, "an amount");
            CauseOfDeath cause = CauseOfDeath.Unknown;
            if (words.Length > 1 && !Enum.TryParse(words[1], true, out cause)) throw new HostError("no cause called " + words[1]);
            Local.DamagePlayer(amount, cause);
            Frames(1);
            Console.WriteLine($"{Local.playerUsername} took {amount} damage ({cause}), health {Local.health}");
        }

        private void Scare(string[] words)
        {
            Local.JumpToFearLevel(Number(words, 0, "a fear level"));
            Frames(1);
            // Fear is read back from the round after the jump.
            Console.WriteLine(FormattableString.Invariant($"fear is {World.Round.fearLevel:F2}"));
        }

        private void Die(string[] words)
        {
            PlayerControllerB player = words.Length > 0 ? Teammate(words[0]) : Local;
            // Every death from this command uses Mauling as its cause.
            player.KillPlayer(CauseOfDeath.Mauling);
            Frames(1);
            Console.WriteLine($"{player.playerUsername} died");
        }

        private void Revive(string[] words)
        {
            PlayerControllerB player = words.Length > 0 ? Teammate(words[0]) : Local;
            // Reviving does not move the player.
            Bring(player);
            Frames(1);
            Console.WriteLine($"{player.playerUsername} is alive");
        }

        // Back to life at full health.
        private void Bring(PlayerControllerB player)
        {
            // Only the dead flag and health are reset. The HUD is updated for the local player
            // alone.
            player.isPlayerDead = false;
            player.health = 100;
            if (player == Local) World.Hud.UpdateHealthUI(100, false);
        }

        // spawn ENEMY [near|far]: a live one behind you, on your side of the facility door.
        private void Spawn(string[] words)
        {
            // The accepted kinds appear in both the prompt and the error, and kinds are matched in
            // lower case.
            string kind = Word(words, 0, "an enemy: " + string.Join(", ", World.EnemyKinds)).ToLowerInvariant();
            if (!World.EnemyKinds.Contains(kind)) throw new HostError("no enemy called " + kind + "; try " + string.Join(", ", World.EnemyKinds));
            // Any second word other than 'far', including 'near' or none, gives 6 m.
            float away = words.Length > 1 && words[1].Equals("far", StringComparison.OrdinalIgnoreCase) ? 40f : 6f;
            // The enemy is placed behind the player along the flattened facing, at the height of
            // the feet, so a tilted view neither raises nor buries it.
            EnemyAI enemy = World.Enemy(kind, null, Local.transform.position - Flat(Local.transform.forward) * away);
            enemy.isOutside = !Local.isInsideFactory;
            // The enemy is added to both lists, so Aim and Things can find it by name and the
            // round's spawned list includes it.
            World.Enemies.Add(enemy);
            World.Rounds.SpawnedEnemies.Add(enemy);
            // No frame runs here; the enemy first acts during the next command's frames.
            Console.WriteLine(FormattableString.Invariant($"a live {kind} is {away:F0} m behind you"));
        }

        // The server's values for the scrap still out on the moon.
        private void Sync(string[] words)
        {
            // Only live scrap that is not in the ship is sent, paired in order with the value each
            // item already has.
            GrabbableObject[] scrap = World.Items.Values.Where(i => i != null && i.itemProperties.isScrap && !i.isInShipRoom).ToArray();
            // The client-side RPC is called directly, as if the server had sent these values.
            World.Rounds.SyncScrapValuesClientRpc(scrap, scrap.Select(i => i.scrapValue).ToArray());
            Frames(1);
            Console.WriteLine($"the server's scrap values arrived: {scrap.Length} items worth {scrap.Sum(i => i.scrapValue)}");
        }

        // ---- keys and screen ----------------------------------------------------

        private void Key(string[] words)
        {
            string name = Word(words, 0, "F7 or F8").ToUpperInvariant();
            (name == "F7" ? Keyboard.current.f7Key : name == "F8" ? Keyboard.current.f8Key : throw new HostError("expected F7 or F8")).Press();
            Frames(1);
        }

        private void PressAction(string[] words)
        {
            InputSystem.actions.FindAction(Word(words, 0, "an action")).Press();
            Frames(1);
        }

        private void Click(string[] words)
        {
            // The remaining words are joined with single spaces, so labels with spaces need no
            // quotes, and repeated spaces inside a label collapse to one.
            string label = string.Join(" ", words);
            if (!GUI.Click(label)) throw new HostError($"nothing called '{label}' on the screen");
            Frames(1);
        }

        private void Slide(string[] words)
        {
            GUI.Slide(Number(words, 0, "a value"));
            Frames(1);
        }

        // config SECTION.KEY VALUE
        private void Config(string[] words)
        {
            string[] name = Word(words, 0, "SECTION.KEY").Split('.');
            // A name that does not split into exactly two parts at the dot is reported as an
            // unknown setting.
            ConfigEntryBase entry = name.Length == 2 ? Loader.Plugin.Config[name[0], name[1]] : null;
            if (entry == null) throw new HostError("no setting called " + words[0]);
            // Everything after the name is joined with spaces and handed to the entry to parse.
            entry.SetSerializedValue(string.Join(" ", words.Skip(1)));
            Frames(1);
            // The value is read back from the entry, so the output shows what the setting holds
            // after parsing.
            Console.WriteLine($"{words[0]} = {entry.GetSerializedValue()}");
        }

        private void Breaker(string[] words)
        {
            // Any word other than 'on' turns the power off. No frame runs, so the change is seen
            // during the next command's frames.
            World.Breaker.isPowerOn = Word(words, 0, "on or off").Equals("on", StringComparison.OrdinalIgnoreCase);
            Console.WriteLine("the facility's power is " + (World.Breaker.isPowerOn ? "on" : "off"));
        }

        // doors open|closed: the ship's door button.
        private void Doors(string[] words)
        {
            string state = Word(words, 0, "open or closed").ToLowerInvariant();
            if (state != "open" && state != "closed") throw new HostError("expected open or closed, not " + words[0]);
            // Any word other than 'open' or 'closed' was rejected above, so only those two states
            // reach this line.
            World.Round.hangarDoorsClosed = state == "closed";
            Frames(1);
            Console.WriteLine("the ship's doors are " + state);
        }

        // prompt off makes the game's interaction prompt fail to show.
        private void Prompt(string[] words)
        {
            // Any word other than 'on' disables the cursor tip. No frame runs here.
            Local.cursorTip.enabled = Word(words, 0, "on or off").Equals("on", StringComparison.OrdinalIgnoreCase);
            Console.WriteLine("the game's prompt is " + (Local.cursorTip.enabled ? "working" : "broken"));
        }

        // camera off: the game loses the player's camera, as after a game change the plug-in doesn't
        // know of, so its hooks that read it fail.
        private void CameraCommand(string[] words)
        {
            bool on = Word(words, 0, "on or off").Equals("on", StringComparison.OrdinalIgnoreCase);
            // The camera is kept when it is taken away, so 'camera on' can restore it. A second
            // 'off' keeps the first camera, because the player's camera is already null by then.
            if (!on && Local.gameplayCamera != null) lostCamera = Local.gameplayCamera;
            // Turning the camera on when none was kept leaves the current camera in place.
            Local.gameplayCamera = on ? lostCamera ?? Local.gameplayCamera : null;
            Frames(1);
            Console.WriteLine(on ? "your camera is back" : "your camera is gone");
        }

        /// <summary>
        /// Holds the last camera removed by 'camera off'. It stays set after 'on' and is not
        /// cleared by Rebuild.
        /// </summary>
        private Camera lostCamera;

        // The round goes away under the player, as when the connection drops.
        private void Disconnect(string[] words)
        {
            UnityEngine.Object.Destroy(World.Round.gameObject);
            // Destroy takes effect at the end of a frame, so a second frame runs after the round
            // is already gone.
            Frames(2);
            Console.WriteLine("disconnected: the round is gone");
        }

        private void Seed(string[] words)
        {
            // The number is truncated to an int, and the same seed gives the same random sequence
            // from this point on.
            UnityEngine.Random.InitState((int)Number(words, 0, "a seed"));
            Console.WriteLine("seeded");
        }

        private void Quit(string[] words)
        {
            EngineLoop.Quit();
            Quitting = true;
            Console.WriteLine("bye");
        }

        // ---- show ---------------------------------------------------------------

        private void Show(string[] words)
        {
            Console.WriteLine(FormattableString.Invariant($"== {Time.time:F1}s, frame {Time.frameCount} =="));
            Console.WriteLine("screen:");
            // Blank screen lines are dropped, and each kept line is indented with trailing spaces
            // removed.
            foreach (string line in GUI.ScreenText.Split('\n')) if (line.Trim().Length > 0) Console.WriteLine("  " + line.TrimEnd());
            HUDManager hud = World.Hud;
            Console.WriteLine(FormattableString.Invariant(
                $"hud: health {hud.healthShown}, visor {hud.visorHealth:F0}, clock {hud.clockText} ({hud.clockIcon}), shakes {(hud.shakes.Count > 0 ? string.Join(" ", hud.shakes) : "-")}, prompt \"{Local.cursorTip.text}\"{(Local.cursorTip.enabled ? "" : " (broken)")}"));
            // Fear reads as 0 once the round object is gone.
            Console.WriteLine(FormattableString.Invariant(
                $"you: {Local.playerUsername} {Where(Local)} at {Local.transform.position} facing {Local.transform.eulerAngles.y:F0}°, health {Local.health}{(Local.isPlayerDead ? " (dead)" : "")}, fear {(World.Round != null ? World.Round.fearLevel : 0f):F2}, holding {Held(Local)}, flinch trigger \"{Local.playerBodyAnimator.lastTrigger}\", animation syncs {Local.animationSyncsSent}"));
            foreach (PlayerControllerB mate in World.Players.Where(p => p != Local))
                Console.WriteLine(FormattableString.Invariant(
                    $"teammate: {mate.playerUsername} {Where(mate)} {Vector3.Distance(mate.transform.position, Local.transform.position):F1} m away{(mate.isPlayerDead ? " (dead)" : "")}, holding {Held(mate)}"));
            TimeOfDay clock = World.Clock;
            Console.WriteLine(FormattableString.Invariant(
                $"round: {(World.Round == null ? "gone" : World.Round.inShipPhase ? "in orbit" : $"on {World.Level.PlanetName} ({World.Level.currentWeather})")}, day {clock.normalizedTimeOfDay:F3}, sun {clock.sunAnimator.GetFloat("timeOfDay"):F3}, power {(World.Breaker.isPowerOn ? "on" : "off")}, lights flickered {World.Rounds.flickerCount}x{(World.Rounds.flickerCount > 0 ? " (last: " + World.Rounds.lastFlicker + ")" : "")}"));
            foreach (string thing in Things()) Console.WriteLine("  " + thing);
            // Every registered plug-in except this one is listed by its instance.
            foreach (PluginInfo mod in Chainloader.PluginInfos.Values.Where(p => p.Instance != Loader.Plugin))
                Console.WriteLine("mod: " + mod.Instance);
        }

        // What is within 25 m, nearest first.
        private IEnumerable<string> Things()
        {
            Vector3 here = Local.transform.position;
            // Each entry pairs a distance from the local player with a description. The list is
            // cut to 25 m, sorted nearest first, and printed with the distance right-aligned to
            // five characters and one decimal, as in '  3.2 m  ' followed by the description.
            var things = new List<(float, string)>();
            foreach (var pair in World.Doors)
                things.Add((Vector3.Distance(pair.Value.transform.position, here), $"{pair.Key} {(pair.Value.isDoorOpened ? "open" : "closed")}{(pair.Value.isLocked ? ", locked" : "")}, prompt \"{Tip(pair.Value.doorTrigger)}\""));
            // Held and pocketed items are skipped. Each listed item notes when it has no enabled
            // renderer, no scan node or a disabled collider, and whether it is in the ship.
            foreach (var pair in World.Items.Where(i => i.Value != null && !i.Value.isHeld && !i.Value.isPocketed))
            {
                GrabbableObject item = pair.Value;
                bool seen = item.GetComponentsInChildren<Renderer>().Any(r => r.enabled);
                bool scanned = item.GetComponentInChildren<ScanNodeProperties>() != null;
                things.Add((Vector3.Distance(item.transform.position, here), $"{pair.Key} ({item.itemProperties.itemName}, value {item.scrapValue}){(seen ? "" : " GONE: not rendered")}{(scanned ? "" : ", no scan node")}{(item.GetComponent<Collider>().enabled ? "" : ", no collider")}{(item.isInShipRoom ? ", in the ship" : "")}"));
            }
            foreach (Light light in World.Lights) things.Add((Vector3.Distance(light.transform.position, here), light.name));
            foreach (EnemyAI enemy in World.Enemies.Where(e => e != null)) things.Add((Vector3.Distance(enemy.transform.position, here), "live " + enemy.name));
            // Renderers named exactly Sanity.PresenceMarker are reported as the Presence.
            foreach (Renderer shape in UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.name == "Sanity.PresenceMarker"))
                things.Add((Vector3.Distance(shape.transform.position, here), "a red ball (the Presence)"));
            return things.Where(t => t.Item1 <= 25f).OrderBy(t => t.Item1).Select(t => FormattableString.Invariant($"{t.Item1,5:F1} m  {t.Item2}"));
        }

        /// <summary>
        /// Shows the tip a player would see: the hover tip when the trigger is interactable, the
        /// disabled tip otherwise.
        /// </summary>
        private static string Tip(InteractTrigger trigger) => trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip;

        private static string Held(PlayerControllerB player) =>
            player.currentlyHeldObjectServer == null ? "nothing"
                : player.currentlyHeldObjectServer.itemProperties.itemName + (player.currentlyHeldObjectServer is WalkieTalkie w ? (w.isBeingUsed ? " (on)" : " (off)") : "");

        /// <summary>
        /// Inside is checked first, so a player flagged both inside and in the ship reads as inside
        /// the facility.
        /// </summary>
        private static string Where(PlayerControllerB player) =>
            player.isInsideFactory ? "inside the facility" : player.isInHangarShipRoom ? "in the ship" : "outside";

        /// <summary>
        /// The local player is excluded, so your own name never matches. The first player in list
        /// order whose name matches without regard to case is returned.
        /// </summary>
        private PlayerControllerB Teammate(string name) =>
            World.Players.FirstOrDefault(p => p != Local && p.playerUsername.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new HostError("no teammate called " + name);

        /// <summary>
        /// The vertical part is dropped before normalising, so a view pitched 30° still gives a
        /// full-length horizontal direction. A vector pointing straight up or down gives zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;
    }
}
