/*
 * Keeps running totals, in seconds, of how long each symptom could have fired naturally, split by
 * sanity tier and by place. Tick adds time in blocks of at least five seconds. For a blocked
 * symptom it adds that time to the blocking rule's name instead. Summary prints the whole table as
 * one line, and Reset zeroes the counts. The per-symptom arrays follow the order of
 * SanityDirector.Symptoms by index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;

namespace Sanity;

// For every symptom: how long, sampled every few seconds, it was eligible at each tier and place, and when it
// wasn't, which rule blocked it. Only recorded while telemetry is on.
static class EligibilityLog
{
	const float SampleSeconds = 5f;
	/// <summary>
	/// Indexed by (int)SanityMeter.Tier. Both print loops start at 1, so time in the first tier is
	/// counted but never shown.
	/// </summary>
	static readonly string[] TierLetters = { "C", "U", "D", "B" };
	static readonly string[] Places = { "inside", "outside", "ship" };

	static float timer;
	static readonly float[] sampledByTier = new float[4], sampledByPlace = new float[3];
	static float[,] eligibleByTier = new float[0, 4], eligibleByPlace = new float[0, 3]; // [symptom index, tier/place]
	static Dictionary<string, float>[] blockedBy = Array.Empty<Dictionary<string, float>>(); // [symptom index, block reason]

	internal static void Tick(PlayerControllerB player, float dt)
	{
		if (!Plugin.TelemetryEnabled.Value) return;
		timer += dt;
		if (timer < SampleSeconds) return;
		// Uses the whole accumulated timer, which can exceed five seconds after a long frame, so
		// the totals stay in real seconds.
		var elapsed = timer; timer = 0f;
		var entries = SanityDirector.Symptoms;
		EnsureSize(entries.Count);
		var tierIndex = (int)SanityMeter.Tier;
		// Inside is checked first. Index 0 is inside, 2 is the ship, and 1 is anywhere else.
		var placeIndex = SanityMeter.Inside ? 0 : SanityMeter.InShip ? 2 : 1;
		sampledByTier[tierIndex] += elapsed;
		sampledByPlace[placeIndex] += elapsed;
		for (var i = 0; i < entries.Count; i++)
		{
			// An empty reason means the symptom is eligible right now.
			var why = SanityDirector.NaturalWhyNot(entries[i], player);
			if (why.Length == 0)
			{
				eligibleByTier[i, tierIndex] += elapsed;
				eligibleByPlace[i, placeIndex] += elapsed;
				continue;
			}
			var kind = Kind(why);
			// When the reason is new, had stays 0, so its first entry is just elapsed.
			blockedBy[i].TryGetValue(kind, out var had);
			blockedBy[i][kind] = had + elapsed;
		}
	}

	static string Kind(string reason)
	{
		// With colon > 0, a reason that starts with a colon is kept whole.
		var colon = reason.IndexOf(':'); // "cooldown: 42s" groups under "cooldown"; reasons without a colon stay whole
		return colon > 0 ? reason.Substring(0, colon) : reason;
	}

	static void EnsureSize(int count)
	{
		// The three arrays are always rebuilt together, so checking one length covers all of them.
		// Any change in the symptom count throws away every total collected so far.
		if (blockedBy.Length == count) return;
		eligibleByTier = new float[count, TierLetters.Length];
		eligibleByPlace = new float[count, Places.Length];
		blockedBy = new Dictionary<string, float>[count];
		for (var i = 0; i < count; i++) blockedBy[i] = new Dictionary<string, float>();
	}

	static readonly StringBuilder Text = new StringBuilder(640);

	// One line: sampled seconds per tier and place, then each symptom's eligible seconds and block reasons.
	internal static string Summary()
	{
		var entries = SanityDirector.Symptoms;
		EnsureSize(entries.Count);
		Text.Clear();
		Text.Append("sampled");
		AppendTiersAndPlaces(sampledByTier, sampledByPlace);
		for (var i = 0; i < entries.Count; i++)
		{
			Text.Append(" | ").Append(entries[i].ConfigKey);
			for (var t = 1; t < TierLetters.Length; t++) Text.Append(FormattableString.Invariant($" {TierLetters[t]}={eligibleByTier[i, t]:F0}"));
			for (var p = 0; p < Places.Length; p++) Text.Append(FormattableString.Invariant($" {Places[p]}={eligibleByPlace[i, p]:F0}"));
			Text.Append(" blocked=");
			var first = true;
			// Writes each reason as name:seconds separated by "/", for example
			// "cooldown:15/disabled:40".
			foreach (var pair in blockedBy[i]) { Text.Append(first ? "" : "/").Append(pair.Key).Append(FormattableString.Invariant($":{pair.Value:F0}")); first = false; }
		}
		return Text.ToString();
	}

	static void AppendTiersAndPlaces(float[] byTier, float[] byPlace)
	{
		for (var t = 1; t < TierLetters.Length; t++) Text.Append(FormattableString.Invariant($" {TierLetters[t]}={byTier[t]:F0}"));
		for (var p = 0; p < Places.Length; p++) Text.Append(FormattableString.Invariant($" {Places[p]}={byPlace[p]:F0}"));
	}

	internal static void Reset()
	{
		timer = 0f;
		Array.Clear(sampledByTier, 0, sampledByTier.Length);
		Array.Clear(sampledByPlace, 0, sampledByPlace.Length);
		// On a two-dimensional array, Length is the total element count, so every cell is zeroed.
		Array.Clear(eligibleByTier, 0, eligibleByTier.Length);
		Array.Clear(eligibleByPlace, 0, eligibleByPlace.Length);
		foreach (var blocked in blockedBy) blocked.Clear();
	}
}
