// Stand-in for the game's round, clock and HUD (StartOfRound, TimeOfDay, RoundManager, HUDManager,
// SelectableLevel and the enemy spawn lists, FootstepSurface, IndoorMapType, and the enums
// DayMode, ScreenShakeType, LevelWeatherType). Each is a singleton set in Awake; the HUD keeps what
// it shows, so the host can print it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum DayMode { Dawn, Noon, Sundown, Midnight }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class EnemyType
{
    public GameObject enemyPrefab;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel
{
    public string PlanetName = "";
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool planetHasTime = true;
    public float DaySpeedMultiplier = 1f;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class FootstepSurface
{
    public string surfaceTag = "";
    public AudioClip[] clips;
}

public class IndoorMapType
{
    public Object dungeonFlow;
}

public class StartOfRound : NetworkBehaviour
{
    // How fast fear settles back to nothing, per second.
    private const float FearFade = 0.05f;

    public static StartOfRound Instance { get; private set; }

    public float fearLevel;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed;
    public SelectableLevel currentLevel;
    public int connectedPlayersAmount;
    public PlayerControllerB[] allPlayerScripts;
    public Collider shipInnerRoomBounds;
    public AudioListener audioListener;
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public FootstepSurface[] footstepSurfaces;
    public AudioClip damageSFX;
    public bool localPlayerUsingController;

    private void Awake() => Instance = this;

    private void Update() => fearLevel = Mathf.Max(0f, fearLevel - FearFade * Time.deltaTime);
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public SelectableLevel currentLevel;
    public bool currentDayTimeStarted;
    public float totalTime = 1600f;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public int numberOfHours = 16;
    public float globalTimeSpeedMultiplier = 1f;
    public DayMode dayMode;
    public Animator sunAnimator;

    private void Awake() => Instance = this;

    // The day's clock runs while the day has started; the sun and the HUD clock follow it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!currentDayTimeStarted || currentLevel == null) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier * currentLevel.DaySpeedMultiplier);
        normalizedTimeOfDay = currentDayTime / totalTime;
        dayMode = GetDayPhase(normalizedTimeOfDay);
        if (sunAnimator != null) sunAnimator.SetFloat("timeOfDay", Mathf.Clamp(normalizedTimeOfDay, 0f, 0.99f));
        RefreshClockUI();
    }

    public void RefreshClockUI()
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;
        hud.SetClock(normalizedTimeOfDay, numberOfHours);
        hud.SetClockIcon(dayMode);
    }

    public DayMode GetDayPhase(float time) =>
        time < 0.3f ? DayMode.Dawn : time < 0.63f ? DayMode.Noon : time < 0.9f ? DayMode.Sundown : DayMode.Midnight;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<Light> allPoweredLights = new List<Light>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public bool powerOffPermanently;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GrabbableObject> scrapDroppedInShip = new List<GrabbableObject>();
    public IndoorMapType[] dungeonFlowTypes;
    public int currentDungeonType = -1;
    public int flickerCount;
    public string lastFlicker = "";

    private void Awake() => Instance = this;

    // The facility's powered lights dip and swell back; the flashlights may flicker too.
    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
        // This stub records a line of text instead. The flashlight arguments only change that
        // text, unlike the game, which also flickers the players' flashlights when asked.
        foreach (Animator light in allPoweredLightsAnimators) light.SetTrigger("Flicker");
        flickerCount++;
        lastFlicker = System.FormattableString.Invariant($"{allPoweredLightsAnimators.Count} lights at {Time.time:F1}s")
            + (flickerFlashlights ? ", flashlights too" : "") + (disableFlashlights ? ", violently" : "");
    }

    // The server's values for the round's scrap reach this client.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(GrabbableObject[] spawnedScrap, int[] allScrapValue)
    {
        // This is a plain call in this stub: values are written at once on the caller's side, and
        // no ClientRpc is sent over the network.
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            spawnedScrap[i].scrapValue = allScrapValue[i];
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public AudioSource UIAudio;
    public Behaviour[] itemSlotIcons;
    public Behaviour itemOnlySlotIcon;

    public int healthShown = 100;
    public float visorHealth = 100f;
    public string clockText = "";
    public DayMode clockIcon;
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealthUI(int health, bool hurtPlayer = true) => healthShown = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCracksOnVisor(float health) => visorHealth = health;

    // The clock reads from six in the morning.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetClock(float timeNormalized, float numberOfHours)
    {
        // This gives a 24-hour hh:mm text. For example, 0.5 of 16 hours is (6 + 8) * 60 = 840
        // minutes, shown as 14:00. The game's clock shows a 12-hour time with AM or PM.
        int minutes = Mathf.FloorToInt((6f + timeNormalized * numberOfHours) * 60f);
        clockText = $"{minutes / 60 % 24:00}:{minutes % 60:00}";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetClockIcon(DayMode dayMode) => clockIcon = dayMode;

    /// <summary>
    /// This stub only records the kind of shake, and no camera moves.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => shakes.Add(shakeType);
}
