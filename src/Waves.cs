using System;
using UnityEngine;

namespace Sanity;

// The day's arc: trouble comes in waves - a busy stretch, then a quiet one, then busy again.
// It only slows down or speeds up what the sanity tier and the day mood already pick.
static class Waves
{
	const float HighMultiplier = 1.6f, LowMultiplier = 0.4f;
	const float HighMeanSeconds = 120f, LowMeanSeconds = 90f;

	internal static bool High { get; private set; } = true;
	internal static float Multiplier => High ? HighMultiplier : LowMultiplier;
	internal static string TuningSummary => FormattableString.Invariant($"waves x{HighMultiplier} ~{HighMeanSeconds}s / x{LowMultiplier} ~{LowMeanSeconds}s");

	internal static void Tick(float dt)
	{
		// Per-tick flip chance dt/mean gives stretches that last about the mean on average, e.g.
		// 0.016/120 per frame while busy.
		if (UnityEngine.Random.value < dt / (High ? HighMeanSeconds : LowMeanSeconds)) High = !High;
	}

	/// <summary>
	/// Starts busy with probability 120/210, about 0.57, the share of time spent busy.
	/// </summary>
	internal static void Reset() => High = UnityEngine.Random.value < HighMeanSeconds / (HighMeanSeconds + LowMeanSeconds); // starts busy as often as a day is busy
}
