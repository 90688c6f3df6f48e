using UnityEngine;

namespace Sanity;

// The per-day random day: mostly normal, sometimes "whispers" (hears more), "tricks" (sees more), "nerves"
// (feels hits harder). Rolled once and kept until reset.
static class DayMood
{
	struct Mood { internal string Name; internal float Rate, Sound, Sight, Body, Odds; }

	/// <summary>
	/// Odds sum to 1.0: 0.30 + 3 x 0.175 + 2 x 0.0875. Changing one means rebalancing the others.
	/// </summary>
	static readonly Mood[] Moods =
	{
		new Mood { Name = "steady",   Rate = 1.0f,  Sound = 1.0f, Sight = 1.0f, Body = 1.0f, Odds = 0.30f },
		new Mood { Name = "whispers", Rate = 1.0f,  Sound = 1.5f, Sight = 0.8f, Body = 0.8f, Odds = 0.175f },
		new Mood { Name = "tricks",   Rate = 1.0f,  Sound = 0.8f, Sight = 1.5f, Body = 0.8f, Odds = 0.175f },
		new Mood { Name = "nerves",   Rate = 1.0f,  Sound = 0.8f, Sight = 0.8f, Body = 1.5f, Odds = 0.175f },
		new Mood { Name = "quiet",    Rate = 0.85f, Sound = 1.0f, Sight = 1.0f, Body = 1.0f, Odds = 0.0875f },
		new Mood { Name = "restless", Rate = 1.15f, Sound = 1.0f, Sight = 1.0f, Body = 1.0f, Odds = 0.0875f },
	};

	// The whole mood table in one line.
	internal static string TuningSummary
	{
		get
		{
			var parts = new System.Collections.Generic.List<string>();
			foreach (var m in Moods)
				parts.Add(System.FormattableString.Invariant($"{m.Name} {m.Odds:0.###} rate x{m.Rate} sound/sight/body x{m.Sound}/{m.Sight}/{m.Body}"));
			return "moods " + string.Join(", ", parts);
		}
	}
	static int index = -1; // today's mood, -1 until rolled

	internal static string Name => index < 0 ? "none" : Moods[index].Name;
	internal static float Rate => index < 0 ? 1f : Moods[index].Rate;

	// The mood's tilt for a trigger family, 1.0 when unrolled.
	internal static float Tilt(string family) => index < 0 ? 1f : family switch
	{
		"sound" => Moods[index].Sound, "sight" => Moods[index].Sight, "body" => Moods[index].Body, _ => 1f,
	};

	internal static void EnsureRolled()
	{
		// Repeat calls keep the same mood until Reset; only the first call logs the MOOD event.
		if (index >= 0) return;
		// The last mood is the fallback if float rounding leaves the roll above zero after the
		// loop.
		var roll = Random.value; index = Moods.Length - 1;
		// Walks the cumulative odds: a roll of 0.4 passes steady (0.30) and lands in whispers
		// (0.475).
		for (var i = 0; i < Moods.Length; i++) { roll -= Moods[i].Odds; if (roll <= 0f) { index = i; break; } }
		var today = Moods[index];
		Telemetry.Event("MOOD", today.Rate, System.FormattableString.Invariant($"{today.Name}: rate x{today.Rate} sound x{today.Sound} sight x{today.Sight} body x{today.Body}"));
	}

	internal static void Reset() => index = -1;
}
