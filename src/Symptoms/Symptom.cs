namespace Sanity.Symptoms;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

// A symptom is a moment someone can have. The detector decides when one happens, never why.
internal abstract class Symptom
{
    /// <summary>
    /// Shown in status and telemetry; ConfigKey names the config entry that switches it on or off.
    /// </summary>
    internal abstract string Name { get; }
    internal abstract string ConfigKey { get; }
    internal abstract SanityTier MinTier { get; }

    internal ConfigEntry<bool> EnabledEntry;
    internal Vector3? LastSource;

    /// <summary>
    /// With no config entry bound the symptom counts as enabled.
    /// </summary>
    internal bool Enabled => this.EnabledEntry == null || this.EnabledEntry.Value;
    internal virtual float BaseWeight => 1f;

    internal virtual string Family => "sound";

    // In seconds.
    internal virtual float RecoverySeconds => 60f;

    /// <summary>
    /// Rises from 0 right after playing towards 1; with the default 60 s, 60 s after playing gives
    /// 1 - e^-1, about 0.63.
    /// </summary>
    internal float Recovery => 1f - Mathf.Exp(-this.SecondsSincePlayed / this.RecoverySeconds);

    internal string LastFailure = "";
    /// <summary>
    /// Starts large so a symptom that never played reads as fully recovered.
    /// </summary>
    internal float SecondsSincePlayed = 9999f;

    internal virtual IReadOnlyList<Symptom> FollowUps => Array.Empty<Symptom>();

    internal bool CanPlay(PlayerControllerB player) => this.CantPlayReason(player).Length == 0;

    // Empty when the symptom can play.
    internal abstract string CantPlayReason(PlayerControllerB player);

    // Plays once if the world is ready. Returns false unless something actually played.
    internal abstract bool TryPlay(PlayerControllerB player, SanityTier tier);

    // What the detector is waiting for right now. Empty when there is nothing to report.
    internal virtual string RunningState(PlayerControllerB player) => "";

    /// <summary>
    /// Called with the player while the symptom may be running; the base does nothing.
    /// </summary>
    internal virtual void Watch(PlayerControllerB player) { }

    internal virtual void ResetDay() { }
}
