/*
 * Lets one symptom schedule another a moment later. When a symptom calls Trigger, every link in
 * the Links table whose source key, trigger text and minimum tier match rolls its chance. Each
 * link that passes is queued with a random due time and the tier at that moment. Tick is called
 * with the player, plays whatever has come due and logs the outcome to telemetry. Reset empties
 * the shared queue.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Sanity.Symptoms;
using UnityEngine;

namespace Sanity;

// A flicker that means something: one symptom may be followed by another a beat later. Sometimes.
static class Chains
{
	/// <summary>
	/// One line in invariant culture, for example "PhantomSteps:reached you-&gt;PhantomHit 0.6
	/// Breaking+", with the tier shown by its enum name.
	/// </summary>
	internal static string TuningSummary
	{
		get
		{
			var parts = new List<string>();
			foreach (var l in Links)
				parts.Add(FormattableString.Invariant($"{l.From}:{l.Trigger}->{l.To} {l.Chance:0.##} {l.MinTier}+"));
			return "chains " + string.Join(", ", parts);
		}
	}

	sealed class Link
	{
		internal string From = "", Trigger = "", To = "";
		internal float Chance;
		internal SanityTier MinTier;
		internal float MinDelay, MaxDelay;
		/// <summary>
		/// If a link never sets Play, this default text comes back as the block reason, so the link
		/// is logged as not played.
		/// </summary>
		internal Func<PlayerControllerB, SanityTier, Vector3, Vector3, string> Play = (_, _, _, _) => "no action"; // empty if it played, else why not
	}

	// Declarative: "when A does X, maybe follow with B." Chance per occurrence,
	// placed a beat later. Re-balance by editing chances - no event wiring to change.
	static readonly Link[] Links =
	{
		new() { From = "PhantomSteps", Trigger = "reached you", To = "PhantomHit", Chance = 0.6f,
			MinTier = SanityTier.Breaking, MinDelay = 0.1f, MaxDelay = 0.3f,
			Play = (p, t, _, _) => PlayHit(p, t, "the rush reached you") },
		new() { From = "PhantomWalkie", Trigger = "death static", To = "PhantomDread", Chance = 0.5f,
			MinTier = SanityTier.Breaking, MinDelay = 3f, MaxDelay = 6f,
			Play = (p, t, _, _) => PlayCard("PhantomDread", p, t) },
		new() { From = "PhantomSound", Trigger = "approaching", To = "Flicker", Chance = 0.3f,
			MinTier = SanityTier.Breaking, MinDelay = 0.5f, MaxDelay = 1.5f,
			Play = (p, t, _, _) => FlickerSymptom.FlickNow(p, t) },
		new() { From = "LostTime", Trigger = "shown", To = "PhantomWalkie", Chance = 0.25f,
			MinTier = SanityTier.Uneasy, MinDelay = 3f, MaxDelay = 6f,
			Play = (p, _, _, _) => PlayCard("PhantomWalkie", p, SanityTier.Uneasy) },
	};

	/// <summary>
	/// Returns "" on success, otherwise a reason. LastFailure is cleared before TryPlay, so a false
	/// result reports this attempt's failure rather than an older one.
	/// </summary>
	static string PlayCard(string key, PlayerControllerB player, SanityTier tier) // empty if it played, else why not
	{
		var entry = SanityDirector.Find(key);
		if (entry == null) return "no such symptom";
		var cantPlay = entry.CantPlayReason(player); if (cantPlay.Length > 0) return cantPlay;
		entry.LastFailure = "";
		return entry.TryPlay(player, tier) ? "" : entry.LastFailure;
	}

	/// <summary>
	/// Only works when the registered "PhantomHit" entry is a PhantomHitSymptom. It calls Start
	/// directly instead of TryPlay.
	/// </summary>
	static string PlayHit(PlayerControllerB player, SanityTier tier, string why)
	{
		if (SanityDirector.Find("PhantomHit") is not PhantomHitSymptom hit) return "no such symptom";
		var cantPlay = hit.CantPlayReason(player); if (cantPlay.Length > 0) return cantPlay;
		return hit.Start(player, tier, false, why) ? "" : hit.LastFailure;
	}

	static readonly List<Pending> Queue = new List<Pending>();
	/// <summary>
	/// The tier is captured when the chain is scheduled, so the follow-up plays at that tier even
	/// if sanity has changed by the time it is due.
	/// </summary>
	struct Pending { internal Link Link; internal float At; internal SanityTier Tier; internal Vector3 Point; internal Vector3 Direction; }

	// Called when a symptom does something; schedules every link that fires on it.
	internal static void Trigger(Symptom from, string trigger, Vector3 point = default, Vector3 direction = default)
	{
		var tier = SanityMeter.Tier;
		foreach (var link in Links)
		{
			// Relies on the SanityTier values being in rising order.
			if (link.From != from.ConfigKey || link.Trigger != trigger || tier < link.MinTier) continue;
			// Passes when the roll is below Chance. With Chance 0.25, about a quarter of
			// occurrences pass. ChainsAlways skips the roll entirely.
			if (!SanityDirector.ChainsAlways && UnityEngine.Random.value >= link.Chance) continue;
			var target = SanityDirector.Find(link.To);
			// Only a known but disabled target is skipped. An unknown name is still queued and
			// later fails with "no such symptom".
			if (target != null && !target.Enabled) continue;
			// For example, with Time.time at 100 and a delay of 3–6, the entry comes due somewhere
			// between 103 and 106.
			Queue.Add(new Pending { Link = link, At = Time.time + UnityEngine.Random.Range(link.MinDelay, link.MaxDelay), Tier = tier, Point = point, Direction = direction });
			Telemetry.Event("CHAIN", 0, link.From + " " + link.Trigger + " -> " + link.To + " scheduled");
		}
	}

	internal static string PendingSummary
	{
		get
		{
			if (Queue.Count == 0) return "";
			var parts = new List<string>();
			// Clamped at zero for entries that are already due but wait for the next Tick.
			foreach (var p in Queue) parts.Add(FormattableString.Invariant($"{p.Link.From} -> {p.Link.To} in {Mathf.Max(0f, p.At - Time.time):F1}s"));
			return string.Join(", ", parts);
		}
	}

	internal static void Tick(PlayerControllerB player)
	{
		// Walks backwards so RemoveAt does not shift entries that have not been visited yet.
		for (var i = Queue.Count - 1; i >= 0; i--)
		{
			var p = Queue[i];
			if (Time.time < p.At) continue;
			// The entry is removed before the death check, so a chain that comes due while the
			// player is dead is dropped, not held.
			Queue.RemoveAt(i);
			if (player.isPlayerDead) continue;
			var blocked = p.Link.Play(player, p.Tier, p.Point, p.Direction);
			var link = p.Link;
			if (blocked.Length == 0)
			{
				var target = SanityDirector.Find(link.To);
				if (target != null) SanityDirector.NoteChained(target, p.Tier, link.From);
				Telemetry.Event("CHAIN", 1, link.From + " " + link.Trigger + " -> " + link.To + " played");
			}
			else Telemetry.Event("CHAIN", 0, link.From + " " + link.Trigger + " -> " + link.To + " didn't play: " + blocked);
		}
	}

	internal static void Reset() => Queue.Clear();
}
