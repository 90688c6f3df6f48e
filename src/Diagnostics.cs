using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace Sanity;

// Watches the game's interaction prompt: twice a second, while the player looks at something that should
// show a prompt, checks that the prompt is actually on screen, and reports after three misses in a row.
static class Diagnostics
{
	const float CheckSeconds = 0.5f;
	const float ReportGapSeconds = 30f; // never more often
	static float nextCheck;
	static int missingChecks;
	static float lastReport = -9999f;

	internal static string LastProblem { get; private set; } = ""; // empty = fine as far as we can see; "<seconds>s: no prompt over <what was expected>"

	internal static void Tick(PlayerControllerB player)
	{
		// Dead players and a missing prompt object are skipped without resetting the miss count,
		// so a streak resumes when they return.
		if (Time.time < nextCheck || player.isPlayerDead || player.cursorTip == null) return;
		// The next check is scheduled before the menu test, so even skipped checks still wait half
		// a second.
		nextCheck = Time.time + CheckSeconds;
		// Menus and animations: the prompt may legitimately be missing right now.
		if (player.isGrabbingObjectAnimation || player.inSpecialMenu || player.inTerminalMenu || player.isTypingChat
			|| (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
			|| player.inSpecialInteractAnimation || player.twoHanded) { missingChecks = 0; return; }
		var expected = Expected(player);
		var shown = player.cursorTip.enabled && player.cursorTip.gameObject.activeInHierarchy
			&& !string.IsNullOrEmpty(player.cursorTip.text);
		// Any frame where nothing is expected or the prompt shows breaks the streak; three misses
		// must be consecutive checks, about 1.5 seconds.
		if (expected.Length == 0 || shown) { missingChecks = 0; return; }
		missingChecks++;
		// Misses keep counting while the report gap holds, so the first check after 30 seconds
		// reports at once if the prompt is still gone.
		if (missingChecks < 3 || Time.time - lastReport < ReportGapSeconds) return;
		lastReport = Time.time;
		LastProblem = FormattableString.Invariant($"{Time.time:F0}s: no prompt over {expected}");
		string ctx = FormattableString.Invariant($"over {expected}; tip enabled {player.cursorTip.enabled} active {player.cursorTip.gameObject.activeInHierarchy} text \"{player.cursorTip.text}\"; ")
			+ FormattableString.Invariant($"sanity: debug menu {(DebugMenu.IsOpen ? 1 : 0)}, presence {(Sanity.Symptoms.PresenceSymptom.Active ? 1 : 0)}, last symptom {SanityDirector.LastSymptom}, fake hp {Sanity.Symptoms.PhantomHitSymptom.Lost}");
		Telemetry.Event("PROMPT_MISSING", 0, ctx);
	}

	static string Expected(PlayerControllerB player)
	{
		var trigger = player.hoveringOverTrigger;
		if (trigger != null)
		{
			// An empty result means nothing should be shown, which the caller treats as no miss.
			if (player.isHoldingInteract || trigger.isPlayingSpecialAnimation) return ""; // hold progress replaces the prompt
			var line = trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip;
			return string.IsNullOrEmpty(line) ? "" : "a trigger (" + trigger.gameObject.name + ")";
		}
		var ray = player.gameplayCamera.transform;
		// The ray mirrors the grab test: same camera, distance and mask, excluding layers 8 and
		// 30, and only colliders tagged PhysicsProp.
		if (Physics.Raycast(new Ray(ray.position, ray.forward), out var hit, player.grabDistance, player.interactableObjectsMask)
			&& hit.collider.gameObject.layer != 8 && hit.collider.gameObject.layer != 30 && hit.collider.CompareTag("PhysicsProp"))
		{
			var item = hit.collider.GetComponent<GrabbableObject>();
			// A prop without a GrabbableObject, or one that cannot be grabbed, expects no prompt.
			if (item == null || !item.grabbable) return "";
			return "an item (" + item.name + ")";
		}
		return "";
	}
}
