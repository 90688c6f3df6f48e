/*
 * Writes one CSV file per session that logs the player's sanity and surroundings while on a moon.
 * Tick integrates Time.deltaTime, so it is meant to run every frame with the player. It detects
 * landing and leaving to open and close a day, adds to the day tallies and the per-sample
 * evidence, and writes one S row each time a second of frames has built up. Event writes
 * timestamped E rows and raises day counters by name, and DetectChanges, DetectGrabs, LocalDied
 * and ScrapIntoShip all report through it. The file opens lazily on the first row. Any write
 * exception sets failed and closes the writer, which stops telemetry for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Sanity;

// A session note for someone else to read: what the mod decided, when, and
// what the yard looked like at the time. One file per session under
//   BepInEx/Sanity_Telemetry/
// Rows: S = one sample per second on the moon, E = events (SESSION,
// DAY_START/DAY_END, TIER, DAMAGE, DIED, SYMPTOM...). The file is flushed every
// sample so a crash loses at most a few seconds, and every write is wrapped so
// telemetry can never break the mod it is observing.
//
// Each S row carries the inputs: part_*, fear, weather, interior, day_fraction,
// players, moon/day, plus the per-sample movement and hand activity.
internal static class Telemetry
{
    /// <summary>
    /// Invariant culture keeps decimals as "1.5" rather than "1,5"; a comma there would split one
    /// value into two CSV columns.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Num = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Becomes part of the file name, so it must be set before the first row; Tick refreshes it
    /// every call.
    /// </summary>
    private static string username = "player";

    /// <summary>
    /// Once true, this stays true, because no code here ever clears failed.
    /// </summary>
    internal static bool Failed => failed;
    /// <summary>
    /// Stays empty until Open succeeds.
    /// </summary>
    internal static string FilePath = "";
    // One S row every second on the moon.
    private const float SampleInterval = 1f;

    /// <summary>
    /// Each entry is matched case-insensitively as a substring of loaded plugin IDs in ModsSummary.
    /// Only matching names are written, in this list's order.
    /// </summary>
    private static readonly string[] WatchedMods =
    {
        "GeneralImprovements", "LethalHUD", "MoreShipUpgrades", "WeatherRegistry",
        "GoodItemScan", "CullFactory", "ReservedItemSlot", "LethalLevelLoader",
        "MoreCompany", "LateCompany",
    };

    /// <summary>
    /// Null until WriteRow first calls Open, and null again after Close.
    /// </summary>
    private static StreamWriter writer;
    private static bool failed;
    /// <summary>
    /// Event ignores everything until Tick has run once, so no event can create the file before a
    /// username has been read.
    /// </summary>
    private static bool playerSeen;
    /// <summary>
    /// The realtime reading taken at Open; the t column counts seconds from it.
    /// </summary>
    private static float sessionStart;
    /// <summary>
    /// Holds OnMoon as of the previous Tick. Its rising and falling edges start and end days, and
    /// Lifecycle and Close read it to find an open day.
    /// </summary>
    private static bool wasOnMoon;
    /// <summary>
    /// Goes up once per landing, so the first day logged is 1.
    /// </summary>
    private static int day;
    private static float sampleTimer;
    /// <summary>
    /// Copied from the player on every Tick. While set, Tick stops adding to tallies, and Event
    /// drops all but day-boundary and revive events.
    /// </summary>
    private static bool dead;
    private static int health = 100;
    /// <summary>
    /// "?" means the interior has not been resolved yet; Tick retries at each sample until it has a
    /// name.
    /// </summary>
    private static string interior = "?";
    /// <summary>
    /// Counts the player plus connectedPlayersAmount, and falls back to 1 when there is no round.
    /// </summary>
    private static int players = 1;

    // Day tallies.
    private static readonly float[] tierSeconds = new float[4];
    /// <summary>
    /// Reset to 100 at StartDay and lowered by Tick through Mathf.Min.
    /// </summary>
    private static float minSanity;
    private static float secondsInside;
    private static float secondsAlone;
    private static float secondsOnMoon;
    private static int damageHits;
    private static int fearJumps;
    private static int symptoms;
    private static int nearbyDeaths;
    private static bool diedToday;
    private static int revives;
    private static int grabs;
    private static int grabValue;
    private static int delivered;
    private static int deliveredValue;
    private static float walked;
    private static float sprintSeconds;
    /// <summary>
    /// Counts Ticks on the moon while alive. EndDay divides it by secondsOnMoon to get average fps,
    /// so 3000 frames over 60 s reads as 50.
    /// </summary>
    private static int frames;
    /// <summary>
    /// 9999 is a marker for "no sample yet"; EndDay writes 0 while it is still in place.
    /// </summary>
    private static float minFps = 9999f;
    /// <summary>
    /// These level and loot figures are copied from other classes every Tick, so the day summary
    /// shows the last value seen on the moon.
    /// </summary>
    private static int dayLevelTotal;
    private static int dayLevelItems;
    private static string dayScrapSource = "";
    private static float dayLootSanity;
    private static float dayLengthFactor = 1f;

    // Per-sample evidence.
    private static int sampleFrames;
    /// <summary>
    /// Horizontal metres walked since the last S row; the speed column divides it by the sample's
    /// elapsed time.
    /// </summary>
    private static float sampleWalked;
    private static bool sprintingNow;
    /// <summary>
    /// Total absolute degrees turned since the last S row.
    /// </summary>
    private static float sampleTurn;
    private static int sampleScans;
    private static int sampleUses;
    private static float lastYaw;
    /// <summary>
    /// lastYaw is only meaningful once this is true; StartDay clears it so the first frame of a day
    /// adds no turn.
    /// </summary>
    private static bool hasYaw;
    /// <summary>
    /// These four are copied on each Tick and written on the next S row.
    /// </summary>
    private static Vector3 position;
    private static float yawNow;
    private static bool talkingNow;
    private static bool lightNow;

    private static Vector3 lastPosition;
    /// <summary>
    /// Cleared at StartDay so the first frame of a day adds no distance from the previous day's
    /// last position.
    /// </summary>
    private static bool hasLastPosition;

    /// <summary>
    /// Holds what the slots contained on the previous frame; a new grab is anything in heldNow that
    /// is not in this set.
    /// </summary>
    private static readonly HashSet<GrabbableObject> heldBefore = new HashSet<GrabbableObject>();
    /// <summary>
    /// A scratch set that is rebuilt from the slots on every DetectGrabs call.
    /// </summary>
    private static readonly HashSet<GrabbableObject> heldNow = new HashSet<GrabbableObject>();
    /// <summary>
    /// Holds every object picked up during the day, tools included; it marks repeat grabs and keeps
    /// scrap from being counted twice.
    /// </summary>
    private static readonly HashSet<GrabbableObject> grabbedToday = new HashSet<GrabbableObject>();
    /// <summary>
    /// False after StartDay, so items already in hand at landing are taken as the baseline rather
    /// than logged as grabs.
    /// </summary>
    private static bool slotsPrimed;

    /// <summary>
    /// These hold the previous values that DetectChanges compares against. StartDay seeds them from
    /// the current state so landing does not fire a burst of change events.
    /// </summary>
    private static bool prevInside;
    private static bool prevInShip;
    private static bool prevNearTeammate;
    private static bool prevDoorsClosed;
    private static int prevFearZone;
    private static SanityTier prevTier;

    // ---- lifecycle -----------------------------------------------------------

    internal static void Tick(PlayerControllerB player)
    {
        // Disabled or failed telemetry does nothing at all, not even day edge detection.
        if (!Plugin.TelemetryEnabled.Value || failed) return;
        playerSeen = true;
        username = player.playerUsername;

        dead = player.isPlayerDead;
        health = player.health;

        // connectedPlayersAmount is given one extra for the player, so a solo round reads 1.
        players = StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 1;
        bool onMoon = SanityMeter.OnMoon;
        // Edge detection runs before the dead check, so days still start and end while the player
        // is dead.
        if (onMoon && !wasOnMoon) StartDay();
        else if (!onMoon && wasOnMoon) EndDay("left");
        wasOnMoon = onMoon;

        // Off the moon or dead, nothing is tallied and the sample timer does not advance, so no S
        // rows are written.
        if (!onMoon || dead) return;

        float dt = Time.deltaTime;
        // The tier is cast to int to index the four-slot array, in the same order as the calm,
        // uneasy, disturbed and breaking fields of the EndDay summary.
        tierSeconds[(int)SanityMeter.Tier] += dt;
        minSanity = Mathf.Min(minSanity, SanityMeter.Value);
        if (SanityMeter.Inside) secondsInside += dt;
        if (!SanityMeter.NearTeammate) secondsAlone += dt;
        secondsOnMoon += dt;
        frames++;
        sampleFrames++;
        dayLevelTotal = LootRecovery.LevelTotal;
        dayLevelItems = LootRecovery.LevelItems;
        dayScrapSource = LootRecovery.CountSource;
        dayLootSanity = LootRecovery.GainedToday;
        dayLengthFactor = DayLength.Factor;
        // The helpers below read the current frame's state and may write E rows before this
        // frame's S row.
        TrackMovement(player, dt);
        DetectGrabs(player);
        DetectChanges();
        Reactions.Tick(player);
        Insights.Tick(player, secondsOnMoon);

        // Turning: degrees turned since the last sample.
        float yaw = player.gameplayCamera.transform.eulerAngles.y;
        // DeltaAngle gives the shortest difference between two angles, so turning from 359 to 1
        // degrees adds 2, not 358.
        sampleTurn += hasYaw ? Mathf.Abs(Mathf.DeltaAngle(lastYaw, yaw)) : 0f;
        lastYaw = yaw;
        hasYaw = true;
        // How busy the hands were between samples: ping-scan presses and the
        // interact key since the last S row.
        if (InputWatch.Pressed("PingScan")) sampleScans++;
        if (InputWatch.Pressed("Interact")) sampleUses++;
        // This snapshot is what the next S row reports for position, yaw, walkie-talkie use and
        // light.
        position = player.transform.position;
        yawNow = yaw;
        talkingNow = player.speakingToWalkieTalkie;
        lightNow = Reactions.LightOn(player);

        // The timer is reset to zero rather than reduced by one second, so time past the second is
        // not carried over. Two 0.6 s frames give one row with game_dt 1.200.
        sampleTimer += Time.deltaTime;
        if (sampleTimer >= SampleInterval)
        {
            // gameStep is the real width of the window; the fps, speed and game_dt figures are all
            // based on it.
            float gameStep = sampleTimer;
            sampleTimer = 0f;
            if (interior == "?") interior = InteriorName(); // resolves once the run finishes generating
            // Frames divided by elapsed time, so 55 frames over 1.02 s gives a minimum candidate
            // of about 53.9.
            if (gameStep > 0f) minFps = Mathf.Min(minFps, sampleFrames / gameStep);
            sprintingNow = player.isSprinting;
            // A non-negative gameStep is what makes WriteRow fill the per-sample columns.
            WriteRow("S", "", "", "", gameStep);
            // The per-sample counters are cleared only after the row is written, so each row
            // covers exactly one window.
            sampleFrames = 0;
            sampleWalked = 0f;
            sampleTurn = 0f;
            sampleScans = 0;
            sampleUses = 0;
            // Flushing on every sample bounds how much a crash can lose.
            Flush();
        }
    }

    // A thing that happened, timestamped; detail is short free text.
    internal static void Event(string name, float value, string detail)
    {
        // The debug note is written before any guard, so it is recorded even when telemetry is off
        // or has failed.
        DebugLog.Note(name, detail);
        if (!Plugin.TelemetryEnabled.Value || failed || !playerSeen) return;
        // The check reads dead as of the last Tick, so a DIED event sent before the next Tick
        // still gets through.
        if (dead && name != "DAY_START" && name != "DAY_END" && name != "DAY_ELIGIBILITY" && name != "REVIVED")
            return; // Stray symptom/damage events after death are noise, not findings
        // Names that are not listed are written without changing any counter; DEPOSIT_TEAMMATE and
        // GRAB, for example, only produce rows.
        switch (name)
        {
            case "REVIVED": revives++; break;
            case "DAMAGE": damageHits++; break;
            case "FEAR_JUMP": fearJumps++; break;
            case "SYMPTOM": symptoms++; break;
            case "TEAMMATE_DIED_NEARBY": nearbyDeaths++; break;
            // The value is truncated to int for the delivered total, so 12.9 adds 12.
            case "DEPOSIT": delivered++; deliveredValue += (int)value; break;
        }
        // Written with up to three decimals and no trailing zeros: 3 becomes "3" and 0.25 becomes
        // "0.25".
        WriteRow("E", name, value.ToString("0.###", Num), detail);
    }

    // Local death moment: flush held reactions, log the cause and flush the file.
    internal static void LocalDied(CauseOfDeath cause)
    {
        // Because dead only updates on Tick, this runs once per death, and only on a moon.
        if (!Plugin.TelemetryEnabled.Value || failed || !SanityMeter.OnMoon || dead) return;
        diedToday = true;
        // Pending reactions are written before the DIED row, so they come before it in the file.
        Reactions.Flush("died");
        Event("DIED", 0f, cause.ToString());
        // Flushed straight away so the death row reaches the disk even if the game stops next.
        Flush();
    }

    // ---- file ----------------------------------------------------------------

    internal static void Create()
    {
        // The object is hidden and kept across scene loads, so Lifecycle keeps watching after the
        // round's scene goes away.
        var holder = new GameObject("Sanity.Telemetry");
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);
        holder.AddComponent<Lifecycle>();
    }

    // Disconnect safety net: ends the day when the round goes away while still on the moon.
    private sealed class Lifecycle : MonoBehaviour
    {
        private void Update()
        {
            // An open day with no StartOfRound means the round ended without Tick ever seeing the
            // player leave the moon.
            if (wasOnMoon && StartOfRound.Instance == null) RoundLost();
        }
        private void OnApplicationQuit() => Telemetry.Close();
    }

    // Process quit: end an open day and flush whatever we have.
    internal static void Close()
    {
        // wasOnMoon is cleared before EndDay so that Lifecycle and RoundLost cannot end the same
        // day again. After Fail, failed is already set, so this only disposes the writer.
        if (wasOnMoon && writer != null && !failed)
        {
            wasOnMoon = false;
            EndDay("quit");
        }
        // Errors during flush or dispose are swallowed, because the file is being abandoned
        // anyway.
        try { writer?.Flush(); writer?.Dispose(); } catch (Exception) { }
        writer = null;
    }

    private static void StartDay()
    {
        day++;
        var round = StartOfRound.Instance;
        // Falls back to "?" when there is no round or no current level.
        moon = round != null && round.currentLevel != null ? round.currentLevel.PlanetName : "?";
        // The interior may not be generated yet when we land; Tick retries
        // while it still reads "?".
        interior = InteriorName();

        // Every day tally and per-sample counter is reset here so the next summary covers only
        // this landing.
        Array.Clear(tierSeconds, 0, tierSeconds.Length);
        minSanity = 100f;
        secondsInside = secondsAlone = 0f;
        damageHits = fearJumps = symptoms = nearbyDeaths = 0;
        diedToday = false;
        revives = 0;
        sampleTimer = 0f;
        grabs = grabValue = 0;
        delivered = deliveredValue = 0;
        walked = sprintSeconds = 0f;
        frames = 0;
        minFps = 9999f;
        sampleFrames = 0;
        sampleWalked = 0f;
        sampleTurn = 0f;
        sampleScans = sampleUses = 0;
        secondsOnMoon = 0f;
        hasLastPosition = false;
        heldBefore.Clear();
        grabbedToday.Clear();
        slotsPrimed = false;
        dayLevelTotal = dayLevelItems = 0;
        dayScrapSource = "";
        dayLootSanity = 0f;
        EligibilityLog.Reset();
        Reactions.Reset();
        Insights.Reset();
        hasYaw = false;

        prevInside = SanityMeter.Inside;
        prevInShip = SanityMeter.InShip;
        prevNearTeammate = SanityMeter.NearTeammate;
        prevDoorsClosed = SanityMeter.DoorsClosed;
        prevTier = SanityMeter.Tier;
        prevFearZone = FearZone(SanityMeter.Fear);
        // Seeded with the same value CurrentDayMode returns when TimeOfDay is missing. With a real
        // TimeOfDay, the first DetectChanges logs the current phase.
        prevDayMode = (DayMode)(-1);

        var roundManager = RoundManager.Instance;
        // Written as "powered lights/animators", for example "24/24", or "?" when either list is
        // missing.
        string lights = roundManager != null && roundManager.allPoweredLights != null && roundManager.allPoweredLightsAnimators != null
            ? FormattableString.Invariant($"{roundManager.allPoweredLights.Count}/{roundManager.allPoweredLightsAnimators.Count}")
            : "?";
        // The DAY_START value column carries the day number.
        Event("DAY_START", day,
            FormattableString.Invariant($"{moon} weather {Weather.Summary} interior {interior} players {SanityMeter.PlayersAtStart} lobby x{SanityMeter.LobbyMultiplier} lights {lights}"));
    }

    private static void EndDay(string ended = "left")
    {
        // The summary is built before the reactions are flushed, so it reflects the tallies at the
        // moment of leaving. fps is frames over secondsOnMoon, and fps_min shows 0 when no sample
        // was taken.
        string summary = FormattableString.Invariant($"calm={tierSeconds[0]:F0}s uneasy={tierSeconds[1]:F0}s disturbed={tierSeconds[2]:F0}s breaking={tierSeconds[3]:F0}s ") +
            FormattableString.Invariant($"min_sanity={minSanity:F1} inside={secondsInside:F0}s alone={secondsAlone:F0}s ") +
            FormattableString.Invariant($"damage_hits={damageHits} fear_jumps={fearJumps} symptoms={symptoms} nearby_deaths={nearbyDeaths} died={diedToday} revived={revives} ") +
            FormattableString.Invariant($"grabs={grabs} grab_value={grabValue} delivered={delivered} delivered_value={deliveredValue} ") +
            FormattableString.Invariant($"walked={walked:F0}m sprint={sprintSeconds:F0}s level_scrap={dayLevelTotal} level_items={dayLevelItems} scrap_source={(dayScrapSource.Length > 0 ? dayScrapSource : "none")} loot_sanity={dayLootSanity:F1} ") +
            FormattableString.Invariant($"fps={(secondsOnMoon > 0 ? frames / secondsOnMoon : 0):F0} fps_min={(minFps < 9999f ? minFps : 0):F0} day_length={dayLengthFactor:F2} ended={ended}");
        // The order sets the row order at the end of a day: reactions, then insights, then
        // eligibility, then the summary.
        Reactions.Flush("day ended");
        Insights.WriteDay(day);
        // Eligibility goes in the file first so the summary is the last row of the day.
        Event("DAY_ELIGIBILITY", day, EligibilityLog.Summary());
        Event("DAY_END", day, summary);
        // Flushed so the finished day is on disk even if the session then stops.
        Flush();
        Plugin.Log.LogInfo($"Day {day} ({moon}) summary: {summary}");
    }

    // Scrap put into the ship during a moon day: logged as the local player's
    // delivery or as a teammate's.
    internal static void ScrapIntoShip(PlayerControllerB carrier, GrabbableObject item)
    {
        var roundManager = RoundManager.Instance;
        // Only scrap with a positive value that was not carried over from an earlier round is
        // considered.
        if (item.itemProperties == null || !item.itemProperties.isScrap || item.scrapValue <= 0 ||
            item.scrapPersistedThroughRounds) return; // kept from earlier rounds, not part of today's take
        // The check also returns when there is no RoundManager.
        if (roundManager == null || roundManager.scrapDroppedInShip.Contains(item)) return; // already counted in the ship
        // Only deliveries made while on the moon count.
        if (!SanityMeter.OnMoon) return;
        var net = GameNetworkManager.Instance;
        // The carrier is compared with the local controller; with no network manager, every
        // deposit is logged as a teammate's.
        bool mine = net != null && carrier == net.localPlayerController;
        string name = item.itemProperties.itemName;
        // Only DEPOSIT adds to delivered and delivered_value in Event; teammate deposits are
        // written as rows but not tallied.
        if (mine)
            Event("DEPOSIT", item.scrapValue,
                FormattableString.Invariant($"{name} value {item.scrapValue}"));
        else
            Event("DEPOSIT_TEAMMATE", item.scrapValue, FormattableString.Invariant($"{name} value {item.scrapValue} by {carrier.playerUsername}"));
    }

    // ---- evidence tallies (game state read only) -----------------------------

    // Distance from last position; implausible jumps (teleport, reconnect)
    // are treated as 0.
    private static void TrackMovement(PlayerControllerB player, float dt)
    {
        Vector3 pos = player.transform.position;
        if (hasLastPosition)
        {
            Vector3 delta = pos - lastPosition;
            // Height changes are dropped, so climbing 2 m straight up adds no distance.
            delta.y = 0f; // stairs and slopes aren't distance walked
            float step = delta.magnitude;
            // A frame step of 3 m or more is thrown away. At 60 fps that would be 180 m/s, far
            // beyond walking speed.
            if (step < 3f) { walked += step; sampleWalked += step; }
        }
        lastPosition = pos;
        hasLastPosition = true;
        // Sprint time is counted whenever the flag is set, even if the player is standing still.
        if (player.isSprinting) sprintSeconds += dt;
    }

    // Items that appear in the hand slots since the last frame are grabs. Scrap
    // counts toward the day's take once, and only if it isn't already collected.
    private static void DetectGrabs(PlayerControllerB player)
    {
        GrabbableObject[] slots = player.ItemSlots;
        // A null slot array skips the call without touching heldBefore, so the previous baseline
        // is kept.
        if (slots == null) return;
        heldNow.Clear();
        foreach (GrabbableObject obj in slots)
            if (obj != null) heldNow.Add(obj);

        // The first call after StartDay only records the baseline.
        if (slotsPrimed)
            foreach (GrabbableObject obj in heldNow)
            {
                // Items already held last frame, or with no item properties, are neither logged
                // nor added to grabbedToday.
                if (heldBefore.Contains(obj) || obj.itemProperties == null) continue;
                bool isScrap = obj.itemProperties.isScrap && obj.scrapValue > 0;
                // Items already in the ship room, or carried over from earlier rounds, are logged
                // but never counted toward the day's take.
                bool shipSide = obj.isInShipRoom || obj.scrapPersistedThroughRounds;
                // Add runs for every new item, tools included, and returns false when the object
                // was already picked up today; that is where "(again)" comes from.
                bool firstTimeScrap = grabbedToday.Add(obj);
                if (isScrap && !shipSide && firstTimeScrap)
                {
                    grabs++;
                    grabValue += obj.scrapValue;
                }
                string where = SanityMeter.Inside ? "inside" : SanityMeter.InShip ? "ship" : "outside";
                string what = !isScrap ? "tool" : shipSide ? "already collected" : "new scrap";
                // The value column is the object's scrapValue even when the item is a tool.
                Event("GRAB", obj.scrapValue, FormattableString.Invariant($"{obj.itemProperties.itemName} value {obj.scrapValue} {what} {where}{(firstTimeScrap ? "" : " (again)")}"));
            }
        // heldBefore is replaced with this frame's contents, so dropping an item and picking it up
        // again logs a second GRAB.
        slotsPrimed = true;
        heldBefore.Clear();
        heldBefore.UnionWith(heldNow);
    }

    // ---- this-moment readings (game state read only) -------------------------

    private static string moon = "-";

    private static string InteriorName()
    {
        try
        {
            var roundManager = RoundManager.Instance;
            // The bounds check keeps a missing list or an out-of-range index from throwing; it
            // just returns "?".
            if (roundManager == null || roundManager.dungeonFlowTypes == null ||
                roundManager.currentDungeonType < 0 || roundManager.currentDungeonType >= roundManager.dungeonFlowTypes.Length)
                return "?";
            // The current entry's dungeonFlow field names the interior; read by reflection.
            var entry = roundManager.dungeonFlowTypes[roundManager.currentDungeonType];
            // The field is looked up by name on the entry's runtime type. A missing field, or a
            // value that is not a Unity object, gives "?".
            var field = entry.GetType().GetField("dungeonFlow");
            // The second null check uses Unity's overloaded equality, so a destroyed flow object
            // also gives "?".
            return (field?.GetValue(entry) as UnityEngine.Object) is { } flow && flow != null
                ? flow.name
                : "?";
        }
        catch (Exception)
        {
            return "?";
        }
    }

    // ---- the session header: settings, help state, mods ----------------------
    // A week of data, and whoever reads it, needs to know the rules changed.

    private static void WriteSession()
    {
        // Open calls this right after the header, so SESSION is always the first data row in the
        // file.
        string build = Plugin.BuildVersion;
        // Each symptom is written as its config key followed by 1 when enabled or 0 when not.
        string symptoms = string.Join(" ", SanityDirector.Symptoms.Select(s =>
            $"{s.ConfigKey}={(s.Enabled ? 1 : 0)}"));
        // Tuning per symptom: minimum tier, base weight, recovery seconds.
        string tuning = string.Join(" ", SanityDirector.Symptoms.Select(s =>
            FormattableString.Invariant($"{s.ConfigKey}={s.MinTier}/w{s.BaseWeight}/r{s.RecoverySeconds}")));
        // The whole string goes into one detail cell; WriteRow's Clean turns any commas into
        // semicolons.
        string help = FormattableString.Invariant($"mod {build}; dials drain {Plugin.DrainMultiplier.Value} recovery {Plugin.RecoveryMultiplier.Value}; ")
            + $"debug keys {(Plugin.DebugKeys.Value ? 1 : 0)} readout {(Plugin.ShowReadout.Value ? 1 : 0)}; "
            + FormattableString.Invariant($"phantom loudness {PhantomAudio.Closer:0.##}x closer; ")
            + $"symptoms {symptoms}; cards {tuning}; tuning {SanityMeter.TuningSummary}; director {SanityDirector.TuningSummary}; weather {Weather.TableSummary}; loot {LootRecovery.TuningSummary}; "
            + $"mods {ModsSummary()}";
        WriteRow("E", "SESSION", "0", help);
    }

    internal static string ModsSummary()
    {
        try
        {
            // The keys are the loaded plugin IDs, and Count covers every plugin, not only the
            // watched ones.
            var all = Chainloader.PluginInfos.Keys;
            var watched = WatchedMods.Where(w => all.Any(id => id.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // For example, "42 plugins: LethalHUD CullFactory", or "42 plugins: none watched".
            return $"{all.Count} plugins: {(watched.Count > 0 ? string.Join(" ", watched) : "none watched")}";
        }
        catch (Exception) { return "?"; }
    }

    // Distance to the presence while it is active (empty otherwise).
    private static string PresenceDistance() =>
        Sanity.Symptoms.PresenceSymptom.Active
            ? Sanity.Symptoms.PresenceSymptom.DistanceTo(position).ToString("F1", Num)
            : "";

    // Symptoms armed right now ("" = none): +-joined config keys.
    private static string ArmedNow()
    {
        // Only ArmedSymptom instances that are currently armed are included, joined in list order
        // as "a+b".
        string joined = "";
        foreach (var s in SanityDirector.Symptoms)
            if (s is Sanity.Symptoms.ArmedSymptom a && a.IsArmed)
                joined = joined.Length == 0 ? s.ConfigKey : joined + "+" + s.ConfigKey;
        return joined;
    }

    private static void DetectChanges()
    {
        // Each call writes one event per flip and updates the stored value, so a state that holds
        // steady writes nothing.
        Changed(ref prevInside, SanityMeter.Inside, "ENTER_FACILITY", "LEAVE_FACILITY");
        Changed(ref prevInShip, SanityMeter.InShip, "ENTER_SHIP", "LEAVE_SHIP");
        Changed(ref prevNearTeammate, SanityMeter.NearTeammate, "COMPANY_ON", "COMPANY_OFF");
        Changed(ref prevDoorsClosed, SanityMeter.DoorsClosed, "DOORS_CLOSED", "DOORS_OPENED");

        // Only crossing a zone boundary is logged, so fear moving from 0.2 to 0.35 writes nothing,
        // while 0.35 to 0.45 writes "zone 1->2".
        int zone = FearZone(SanityMeter.Fear);
        if (zone != prevFearZone)
        {
            Event("FEAR_ZONE", zone, FormattableString.Invariant($"zone {prevFearZone}->{zone} (fear {SanityMeter.Fear:F2})"));
            prevFearZone = zone;
        }

        // The value column is the new tier as an int, and the detail reads "old->new".
        if (SanityMeter.Tier != prevTier)
        {
            Event("TIER", (int)SanityMeter.Tier, $"{prevTier}->{SanityMeter.Tier}");
            prevTier = SanityMeter.Tier;
        }

        // With no TimeOfDay this returns the same value as the seed, so no phase event is written
        // until a real mode appears.
        DayMode mode = CurrentDayMode();
        if (mode != prevDayMode)
        {
            Event("DAY_PHASE", (int)mode, mode.ToString());
            prevDayMode = mode;
        }
    }

    /// <summary>
    /// The previous value is passed by ref so the caller's stored field is updated in place.
    /// </summary>
    private static void Changed(ref bool previous, bool now, string becameTrue, string becameFalse)
    {
        if (now != previous)
        {
            Event(now ? becameTrue : becameFalse, 0f, "");
            previous = now;
        }
    }

    // 3 at fear 0.7 and up, 2 from 0.4, 1 from 0.1, otherwise 0.
    private static int FearZone(float fear) => fear >= 0.7f ? 3 : fear >= 0.4f ? 2 : fear >= 0.1f ? 1 : 0;

    /// <summary>
    /// The value -1 is also what CurrentDayMode returns without a TimeOfDay, so a missing TimeOfDay
    /// never triggers a phase change.
    /// </summary>
    private static DayMode prevDayMode = (DayMode)(-1);

    private static DayMode CurrentDayMode()
    {
        var time = TimeOfDay.Instance;
        // Returns -1 cast to DayMode when there is no TimeOfDay instance.
        return time != null ? time.dayMode : (DayMode)(-1);
    }

    // ---- writing -------------------------------------------------------------

    private static void WriteRow(string kind, string eventName, string value, string detail, float gameStep = -1f)
    {
        // The first row of a session opens the file; if Open fails, the row is dropped.
        if (writer == null && !Open()) return;
        try
        {
            // The values must stay in Header's column order, 50 in all. Event rows pass gameStep
            // -1, which leaves the last 18 columns empty so they still line up. Free-text fields
            // go through Clean, while the event name and the value are written as given.
            string row = string.Join(",",
                (Time.realtimeSinceStartup - sessionStart).ToString("F1", Num),
                day.ToString(Num),
                Clean(moon),
                kind,
                eventName,
                value,
                Clean(detail),
                SanityMeter.Value.ToString("F2", Num),
                SanityMeter.Rate.ToString("F3", Num),
                SanityMeter.Tier.ToString(),
                SanityMeter.PartInside.ToString("F3", Num),
                SanityMeter.PartNight.ToString("F3", Num),
                SanityMeter.PartFear.ToString("F3", Num),
                SanityMeter.PartShip.ToString("F3", Num),
                SanityMeter.PartOutside.ToString("F3", Num),
                Bit(SanityMeter.Inside),
                Bit(SanityMeter.InShip),
                Bit(SanityMeter.NearTeammate),
                Bit(SanityMeter.DoorsClosed),
                SanityMeter.DayFraction.ToString("F3", Num),
                CurrentDayMode().ToString(),
                SanityMeter.Fear.ToString("F2", Num),
                SanityMeter.TimeInside.ToString("F0", Num),
                Bit(dead),
                SanityDirector.ChancePerSecond.ToString("F4", Num),
                Bit(Plugin.ModEnabled.Value),
                health.ToString(Num),
                SanityMeter.NearestTeammateDistance.ToString("F1", Num),
                SanityMeter.NearestTeammateHeight.ToString("F1", Num),
                Clean(Weather.Name),
                Clean(interior),
                players.ToString(Num),
                // Per-sample evidence (empty on event rows so columns line up):
                gameStep >= 0 ? gameStep.ToString("F3", Num) : "", // actual elapsed: short batches still show their real width
                gameStep > 0f ? (sampleWalked / gameStep).ToString("F2", Num) : "", // m/s over the actual elapsed time
                gameStep >= 0 ? Bit(sprintingNow) : "",
                gameStep >= 0 ? ArmedNow() : "", // symptoms armed right now
                gameStep >= 0 ? position.x.ToString("F1", Num) : "",
                gameStep >= 0 ? position.y.ToString("F1", Num) : "",
                gameStep >= 0 ? position.z.ToString("F1", Num) : "",
                gameStep >= 0 ? yawNow.ToString("F0", Num) : "",
                gameStep >= 0 ? sampleTurn.ToString("F0", Num) : "",
                gameStep >= 0 ? sampleScans.ToString(Num) : "",
                gameStep >= 0 ? sampleUses.ToString(Num) : "",
                gameStep >= 0 ? Bit(talkingNow) : "",
                gameStep >= 0 ? Bit(lightNow) : "",
                gameStep >= 0 ? SanityReliefs.AloneSeconds.ToString("F0", Num) : "",
                gameStep >= 0 ? PresenceDistance() : "",         // live presence, empty otherwise
                gameStep >= 0 ? Sanity.Symptoms.PhantomHitSymptom.Lost.ToString(Num) : "",
                gameStep >= 0 ? (Waves.High ? "h" : "l") : "",
                gameStep >= 0 ? Clean(DayMood.Name) : "");
            // Any exception from building or writing the row shuts telemetry down through Fail.
            writer.WriteLine(row);
        }
        catch (Exception e) { Fail(e); }
    }

    private static bool Open()
    {
        try
        {
            // The folder sits under the BepInEx root, and CreateDirectory does nothing if it
            // already exists.
            string folder = Path.Combine(Paths.BepInExRootPath, "Sanity_Telemetry");
            Directory.CreateDirectory(folder);
            // The username can carry characters that file names forbid.
            string safe = string.Join("_", username.Split(Path.GetInvalidFileNameChars()));
            // The local time, down to the second, starts the name, so two sessions opened in the
            // same second with the same user would share a name.
            string path = Path.Combine(folder, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{safe}.csv");
            // Passing false overwrites any existing file rather than appending to it.
            writer = new StreamWriter(path, false);
            FilePath = path;
            writer.WriteLine(Header);
            // The clock starts after the header, so the SESSION row's t is close to 0.
            sessionStart = Time.realtimeSinceStartup;
            // WriteSession goes through WriteRow, and since writer is already set it does not call
            // Open again.
            WriteSession();
            Plugin.Log.LogInfo($"Telemetry: writing to {path}");
            return true;
        }
        catch (Exception e) { Fail(e); return false; }
    }

    private static void Flush()
    {
        try { writer?.Flush(); }
        catch (Exception e) { Fail(e); }
    }

    private static void Fail(Exception e)
    {
        // failed is set before Close, so Close skips ending the day and only disposes the writer.
        failed = true;
        Plugin.Log.LogWarning($"Telemetry disabled for this session: {e.Message}");
        Close();
    }

    /// <summary>
    /// No quoting is used, so commas and line breaks are replaced to keep each value in one cell on
    /// one line.
    /// </summary>
    private static string Clean(string text) => text.Replace(",", ";").Replace("\n", " ").Replace("\r", " ");
    private static string Bit(bool value) => value ? "1" : "0";

    private static void RoundLost()
    {
        // wasOnMoon is cleared even when nothing is written, so a later Tick on a moon counts as a
        // new landing.
        if (!wasOnMoon) return;
        wasOnMoon = false;
        if (writer != null && !failed && Plugin.TelemetryEnabled.Value)
            EndDay("disconnected");
    }

    /// <summary>
    /// One name per value in WriteRow, 50 in all; adding a column means changing both lists in the
    /// same position.
    /// </summary>
    private const string Header =
        "t,day,moon,kind,event,value,detail,sanity,rate,tier,part_inside,part_night,part_fear,part_ship,part_outside,"
        + "inside,in_ship,near_teammate,doors_closed,day_fraction,day_mode,fear,time_inside,dead,symptom_chance,"
        + "mod_enabled,health,nearest_teammate_m,teammate_dy,weather,interior,players,game_dt,speed,sprint,armed,"
        + "pos_x,pos_y,pos_z,yaw,turn,scans,uses,walkie_tx,light,alone_s,presence_m,lost_hp,wave,mood";
}
