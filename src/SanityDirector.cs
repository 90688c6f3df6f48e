namespace Sanity;

using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Sanity.Symptoms;
using UnityEngine;
using UnityEngine.InputSystem;
using static System.FormattableString;

// How the story feels: symptoms come at the player's pace, in waves, and
// some days are kinder. This file is the decision rolls and how each
// symptom is funnelled (config, F8, and every may-it-fire check).
//
// Tuning knobs (file-local consts):
//
//   MaxChancePerSecond  The base rate, per second, before the multipliers.
//   DepthFloor          The depth factor at or above the calm line; it rises
//                       to 1 at zero sanity.
//   DipFloor            Reported in the tuning summary.
//   DipRecoverySeconds  Time constant for the rate to recover after a
//                       symptom played (it drops to a tenth).
//   TensionDoublingSeconds  Quiet seconds after which the rate has doubled.
//
// Per-symptom rejection (SanityDirector.TryPlay): after a symptom is
// picked, a roll of the dice decides whether it lands; it lands with a
// probability equal to its Recovery value.
//
// Peak():  Peaking is a global pause.
// Relax(seconds): pauses the rolls; a shorter pause never cuts a longer one.

internal static class SanityDirector
{
  // Probability per second before the multipliers.
  private const float MaxChancePerSecond = 0.044f;
  private const float DepthFloor = 0.4f;
  private const float DipFloor = 0.1f;
  private const float DipRecoverySeconds = 8f;
  private const float TensionDoublingSeconds = 120f;
  private const float PeakRelaxSeconds = 50f;

  internal static bool Paused;
  internal static float ChancePerSecond;
  /// <summary>
  /// A large start value means "long ago", so the first roll has no recovery dip.
  /// </summary>
  internal static float SecondsSinceLast = 9999f;
  internal static float SecondsSinceVisible = 9999f; // last symptom the player noticed
  internal static string LastSymptom = "none";

  // Is this roll skipping the recovery check? Set by SetContext.
  internal static bool GapsIgnored { get; private set; }

  // Is this roll skipping the toggle, tier and condition checks?
  internal static bool ConditionsIgnored { get; private set; }

  // True while a forced roll or a debug fire is being decided.
  internal static bool ForcedContext { get; private set; }

  internal static float RelaxLeft => Mathf.Max(0f, relaxUntil - Time.time);

  // No rolls until this time.
  private static float relaxUntil;

  internal static bool Relaxing => Time.time < relaxUntil;

  // Pauses the rolls; only ever moves the end of the pause later.
  internal static void Relax(float seconds, string why)
  {
    var until = Time.time + seconds;
    // Only ever extends the pause, and the RELAX event is logged only when it does.
    if (until > relaxUntil)
    {
      relaxUntil = until;
      Telemetry.Event("RELAX", seconds, why);
    }
  }

    // Seconds of eligible time since a symptom last played.
  internal static float QuietSeconds => quietSeconds;

  // The tuning constants and those of the waves, day mood and chains.
  internal static string TuningSummary =>
      Invariant($"chance {MaxChancePerSecond}/s floor {DepthFloor} dip {DipFloor}/{DipRecoverySeconds}s ") +
      Invariant($"tension x2 per {TensionDoublingSeconds}s; ") +
      Waves.TuningSummary + "; " + DayMood.TuningSummary + "; " +
      Chains.TuningSummary;
  

  // Every symptom, in roll order.
  private static readonly List<Symptom> AllSymptoms = new()
  {
    new FlickerSymptom(),
    new PhantomFearSymptom(),
    new PhantomDreadSymptom(),
    new PhantomSoundSymptom(),
    new PhantomHitSymptom(),
    new PhantomStepsSymptom(),
    new PhantomWalkieSymptom(),
    new FakeLockedDoorSymptom(),
    new VanishingItemSymptom(),
    new LostTimeSymptom(),
    new PresenceSymptom(),
  };

  private static readonly List<Symptom> Eligible = new();

  // The text of the current roll, sent with the ROLL event.
  private static readonly StringBuilder RollText = new(320);

  internal static IReadOnlyList<Symptom> Symptoms => AllSymptoms;

  // One toggle per symptom; each change is recorded.
  internal static void BindConfig(ConfigFile config)
  {
    foreach (var symptom in AllSymptoms)
    {
      // Defaults to on. The description warns that the debug menu can still fire a symptom that is
      // toggled off.
      var entry = config.Bind("Symptoms", symptom.ConfigKey, true,
          $"Allow the {symptom.Name} symptom. Off: it never happens on its own (the debug menu can still fire it).");
      // The handler reports this symptom and reads this entry each time the setting changes.
      var captured = symptom;
      entry.SettingChanged += (_, _) => Telemetry.Event(
          "SYMPTOM_TOGGLED", entry.Value ? 1f : 0f, captured.Name + " " + (entry.Value ? "on" : "off"));
      symptom.EnabledEntry = entry;
    }
  }

  // How long the player has had nothing, which tension-doubling runs on
  private static float quietSeconds;

  private static float secondsOnMoon;
  

  // Per frame: F8 forces a roll; on a moon the timers run and a roll may happen.
  internal static void Tick(GameNetcodeStuff.PlayerControllerB player)
  {
    // Handled before the moon check, so F8 forces a roll even off the moon.
    if (Plugin.DebugKeys.Value && Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame)
    {
      TryPlay(player, forced: true);
    }

    // Everything below is reset every frame off the moon, and the method returns before any timer
    // or roll runs.
    if (!SanityMeter.OnMoon)
    {
      // Reset per-round state so the next round does not start mid tension
      quietSeconds = 0f;
      ChancePerSecond = 0f;
      SecondsSinceLast = 9999f;
      SecondsSinceVisible = 9999f;
      LastSymptom = "none";
      relaxUntil = 0f;
      secondsOnMoon = 0f;
      DayMood.Reset();
      Waves.Reset();
      Chains.Reset();

      // Each symptom's cooldown and day state start over.
      foreach (var symptom in AllSymptoms)
      {
        symptom.SecondsSincePlayed = 9999f;
        symptom.ResetDay();
      }

      return;
    }

    // Timers run before the roll checks, since armed and chained symptoms
    // fire without passing through a roll.
    var delta = Time.deltaTime;
    SecondsSinceLast += delta;
    SecondsSinceVisible += delta;
    secondsOnMoon += delta;

    // The day's mood is rolled once two seconds have passed on the moon.
    if (secondsOnMoon > 2f)
    {
      DayMood.EnsureRolled();
    }

    Waves.Tick(delta);
    foreach (var symptom in AllSymptoms)
    {
      symptom.SecondsSincePlayed += delta;
      symptom.Watch(player);
    }
    Chains.Tick(player);

    // No rolls while dead or calm.
    if (player.isPlayerDead || SanityMeter.Tier == SanityTier.Calm)
    {
      ChancePerSecond = 0f;
      return;
    }

    if (Relaxing)
    {
      ChancePerSecond = 0f;
      return;
    }

    // Grows only on frames where a roll is possible, so death, Calm and relax pauses do not build
    // tension.
    quietSeconds += delta;
    EligibilityLog.Tick(player, delta);

    var calmLine = SanityMeter.CalmLine;

    // How far below the calm line sanity is.
    float depth = DepthFloor + (1f - DepthFloor) * Mathf.Clamp01((calmLine - SanityMeter.Value) / calmLine);

    // Recovery breathes back up to speed after a symptom landed.
    float recovery = 1f - 0.9f * Mathf.Exp(-SecondsSinceLast / DipRecoverySeconds);

    // Tension grows with quiet time.
    float tension = 1f + quietSeconds / TensionDoublingSeconds;

    // Worked example: at zero sanity (depth 1), 120 quiet seconds (tension 2), long after the last
    // symptom (recovery about 1) and with wave and mood at 1, the rate is 0.044 × 2 = 0.088 per
    // second. The per-frame test below multiplies it by delta, so at 60 fps one frame has a chance
    // of about 0.0015.
    ChancePerSecond = MaxChancePerSecond * depth * recovery * tension * Waves.Multiplier * DayMood.Rate;
    
    // Paused keeps the rate up to date but stops natural rolls.
    if (!Paused && Random.value < ChancePerSecond * delta)
    {
      TryPlay(player, forced: false);
    }
  }

  // Sets the flags the checks consult while a roll or a debug fire is
  // decided: debug demos are told apart from real rolls.
  private static void SetContext(bool forced)
  {
    // Conditions can only be ignored on a forced roll; natural rolls always apply them.
    ConditionsIgnored = forced && IgnoreConditions;
    ForcedContext = forced;
    // A forced roll ignores the recovery check if either forced switch is on. A natural roll only
    // ever consults IgnoreGapsNatural.
    GapsIgnored = forced ? IgnoreConditions || IgnoreGapsForced : IgnoreGapsNatural;
  }

  // Debug switches: skip the conditions (forced only) or the recovery check.
  // Defaults: off; all rules on.
  internal static bool IgnoreGapsNatural;
  internal static bool IgnoreGapsForced;
  internal static bool IgnoreConditions;
  internal static bool ChainsAlways;

  private static void TryPlay(GameNetcodeStuff.PlayerControllerB player, bool forced)
  {
    // Every refusal is recorded with its reason, not discarded.
    SetContext(forced);
    // The finally block restores the natural flags even if a check or play throws, so no forced or
    // ignore state leaks into later checks.
    try
    {
      var tier = SanityMeter.Tier;

      // With conditions ignored, Calm rolls as Uneasy.
      if (ConditionsIgnored && tier == SanityTier.Calm)
      {
        tier = SanityTier.Uneasy;
      }

      var placeNow = SanityMeter.Inside ? "inside" : SanityMeter.InShip ? "ship" : "outside";

      RollText.Clear();
      RollText.Append(Invariant($"{tier} {placeNow} {(SanityMeter.NearTeammate ? "company" : "alone")} ") +
                  Invariant($"chance {ChancePerSecond:F3} wave {(Waves.High ? "high" : "low")} ") +
                  Invariant($"mood {DayMood.Name}{(forced ? " F8" : "")} |"));

      Eligible.Clear();
      var eligibleWeight = 0f;
      foreach (var symptom in AllSymptoms)
      {
        // Only eligible symptoms are weighed; the others log why not.
        var why = WhyNot(symptom, player, tier);
        if (why.Length == 0)
        {
          Eligible.Add(symptom);
          var weight = Weight(symptom);
          eligibleWeight += weight;
          RollText.Append(Invariant($" {symptom.ConfigKey}=w{weight:0.##}"));
        }
        else
        {
          RollText.Append(' ').Append(symptom.ConfigKey).Append("=[").Append(why).Append(']');
        }
      }
      RollText.Append(" |");

      if (Eligible.Count == 0)
      {
        // Nothing can play.
        Telemetry.Event("ROLL_NOTHING_ELIGIBLE", (int)tier, forced ? "F8" : "");
      }

      var outcome = "none";
      // Symptoms are drawn until one plays or the list runs out. A rejected or failed symptom is
      // dropped and the draw repeats among the rest, so at most one symptom plays per roll.
      while (Eligible.Count > 0)
      {
        var symptom = Pick(eligibleWeight);
        var gap = symptom.Recovery;
        var roll = Random.value;
        // Recovery is the probability of landing. With recovery 0.25, a uniform roll lands only
        // when it is below 0.25, so about a quarter of the picks land.
        if (!GapsIgnored && roll >= gap)
        {
          Telemetry.Event("SYMPTOM_REJECTED", gap,
              Invariant($"{symptom.Name} turned down (recovery {gap * 100f:F0}%)") +
              (forced ? " (F8)" : ""));
          RollText.Append(Invariant($" {symptom.ConfigKey}:rejected[recovery {gap:F2} roll {roll:F2}]"));
        }
        else if (PlayChosen(player, symptom, tier, forced ? "F8" : ""))
        {
          RollText.Append(' ').Append(symptom.ConfigKey)
              .Append(symptom is ArmedSymptom ? ":armed" : ":played");
          outcome = symptom.ConfigKey;
          break;
        }
        else
        {
          RollText.Append(' ').Append(symptom.ConfigKey).Append(":failed[")
              .Append(symptom.LastFailure).Append(']');
        }

        // Keeps the total passed to Pick equal to the summed weights of what is left in Eligible.
        // This relies on Weight returning the same value as when the total was built, so
        // DayMood.Tilt must not change during a roll.
        eligibleWeight -= Weight(symptom);
        Eligible.Remove(symptom);
      }
      RollText.Append(" -> ").Append(outcome);
      Telemetry.Event("ROLL", ChancePerSecond, RollText.ToString());
      if (forced && outcome == "none")
      {
        Plugin.Log.LogInfo("Debug: no symptom could play here right now.");
      }
    }
    finally
    {
      SetContext(false);
    }
  }

  // The debug menu fires a symptom directly, without the rate roll, but
  // through the same toggle, tier and condition checks unless Ignore
  // conditions is on, and through the recovery check unless gaps are ignored.
  internal static string DebugFire(GameNetcodeStuff.PlayerControllerB player, Symptom symptom, SanityTier tier)
  {
    SetContext(true);
    try
    {
      if (!ConditionsIgnored)
      {
        if (!symptom.Enabled)
        {
          return $"{symptom.Name} is off (tick it, or turn on Ignore conditions).";
        }

        // Checks the live tier, not the tier argument, which only sets the strength it plays at.
        if (SanityMeter.Tier < symptom.MinTier)
        {
          return $"{symptom.Name} needs {symptom.MinTier} or lower; you're {SanityMeter.Tier}.";
        }

        var blocked = symptom.CantPlayReason(player);
        if (blocked.Length > 0)
        {
          return $"{symptom.Name} can't play here: {blocked}.";
        }
      }

      if (!GapsIgnored && Random.value >= symptom.Recovery)
      {
        Telemetry.Event("SYMPTOM_REJECTED", symptom.Recovery,
            Invariant($"{symptom.Name} turned down (recovery {symptom.Recovery * 100f:F0}%) (debug menu)"));
        return Invariant($"{symptom.Name} was turned down by the recovery check ({symptom.Recovery * 100f:F0}% recovered).");
      }

      if (!PlayChosen(player, symptom, tier, "debug menu"))
      {
        return $"{symptom.Name} couldn't play: {symptom.LastFailure}.";
      }

      return symptom is ArmedSymptom armed
          ? $"Armed {symptom.Name}: it fires on its own at {armed.Waits}."
          : $"Fired {symptom.Name} at {tier} strength.";
    }
    finally
    {
      SetContext(false);
    }
  }

  // What a natural roll would judge, without playing or the recording a
  // roll makes.
  internal static string NaturalCantPlayReason(Symptom symptom, GameNetcodeStuff.PlayerControllerB player)
  {
    // Forces the natural flags first, so a caller sees the same judgement an unforced roll would
    // make. The flags are left in their natural state afterwards.
    SetContext(false);
    return symptom.CantPlayReason(player);
  }

  internal static string NaturalWhyNot(Symptom symptom, GameNetcodeStuff.PlayerControllerB player)
  {
    SetContext(false);
    return WhyNot(symptom, player, SanityMeter.Tier);
  }

  // "" if this symptom could play right now: the same gates TryPlay / DebugFire
  // apply.
  private static string WhyNot(Symptom symptom, GameNetcodeStuff.PlayerControllerB player, SanityTier tier)
  {
    if (!symptom.Enabled)
    {
      return "off";
    }

    // With conditions ignored, only the toggle counts.
    if (ConditionsIgnored)
    {
      return "";
    }

    return tier < symptom.MinTier
        ? "tier: needs " + symptom.MinTier
        : symptom.CantPlayReason(player);
  }

  // Plays a picked symptom and records it; false if it failed.
  private static bool PlayChosen(GameNetcodeStuff.PlayerControllerB player, Symptom symptom, SanityTier tier, string source)
  {
    // Cleared first so a failure report never carries the reason from an earlier attempt.
    symptom.LastFailure = "";
    var from = source.Length == 0 ? "" : $" ({source})";
    if (!symptom.TryPlay(player, tier))
    {
      Telemetry.Event("SYMPTOM_FAILED", (int)tier, $"{symptom.Name}{from}: {symptom.LastFailure}");
      return false;
    }

    // An armed play resets the rate dip and the tension but not SecondsSinceVisible, since nothing
    // has been seen yet.
    symptom.SecondsSincePlayed = 0f;
    SecondsSinceLast = 0f;
    quietSeconds = 0f;

    // An armed symptom isn't a symptom having happened: the player sees nothing yet.
    if (symptom is ArmedSymptom armed)
    {
      LastSymptom = symptom.Name + " (armed)";
      Telemetry.Event("SYMPTOM_ARMED", (int)tier, $"{symptom.Name}{from}: waits for {armed.Waits}");
      return true;
    }

    LastSymptom = symptom.Name;
    SecondsSinceVisible = 0f;
    Telemetry.Event("SYMPTOM", (int)tier, symptom.Name + from);
    Probe(symptom);
    Chains.Trigger(symptom, "played", default, default);
    return true;
  }

  // Passes a played symptom on to the reactions and clears its source.
  private static void Probe(Symptom symptom)
  {
    Reactions.OnSymptom(symptom, symptom.LastSource);
    // Cleared after use so a later play without a source does not report this one.
    symptom.LastSource = null;
  }

  internal static float Weight(Symptom symptom) => symptom.BaseWeight * DayMood.Tilt(symptom.Family);

  // Looks a symptom up by its config key.
  internal static Symptom Find(string key)
  {
    foreach (var symptom in AllSymptoms)
    {
      if (symptom.ConfigKey == key) return symptom;
    }

    return null;
  }

  private static Symptom Pick(float totalWeight)
  {
    // TotalWeight <= 0 means every eligible symptom is weighted out; in
    // that case it picks among them at equal odds.
    if (totalWeight <= 0f)
    {
      // The int overload of Random.Range excludes the upper bound, so every index is valid.
      return Eligible[UnityEngine.Random.Range(0, Eligible.Count)];
    }

    // r lies in [0, total). Subtracting each weight finds the bucket r falls in, so higher weights
    // are picked more often.
    float r = UnityEngine.Random.value * totalWeight;
    foreach (var symptom in Eligible)
    {
      r -= Weight(symptom);
      if (r <= 0f) return symptom;
    }

    // Reached only when float rounding leaves r slightly above zero after the last subtraction.
    return Eligible[Eligible.Count - 1];
  }

  // A peak pauses the rolls.
  internal static void Peak(string why)
  {
    SanityReliefs.NotePeak();
    Relax(PeakRelaxSeconds, "peak: " + why);
  }

  // Records a symptom that played as part of a chain.
  internal static void NoteChained(Symptom symptom, SanityTier tier, string from)
  {
    // A chained play counts as visible but leaves SecondsSinceLast and quietSeconds alone, so
    // chains do not dip the natural rate.
    symptom.SecondsSincePlayed = 0f;
    SecondsSinceVisible = 0f;
    LastSymptom = symptom.Name;
    Telemetry.Event("SYMPTOM", (int)tier, symptom.Name + " (chain from " + from + ")");
    Probe(symptom);
    Chains.Trigger(symptom, "played", default, default);
  }

  // Records an armed symptom that has now fired.
  internal static void NoteFired(Symptom symptom, SanityTier tier, float waited, string extra = "")
  {
    symptom.SecondsSincePlayed = 0f;
    SecondsSinceLast = 0f;
    SecondsSinceVisible = 0f;
    LastSymptom = symptom.Name;
    Telemetry.Event("SYMPTOM", (int)tier, Invariant($"{symptom.Name} (armed {waited:F0} s before)") + extra);
    Probe(symptom);
    Chains.Trigger(symptom, "played", default, default);
  }
}
