using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Sanity;

// Polls the game's input actions by name.
static class InputWatch
{
	static readonly Dictionary<string, InputAction> Actions = new Dictionary<string, InputAction>();

	// Each action is looked up once and cached. Any failure to resolve or poll reads as not pressed.
	internal static bool Pressed(string name)
	{
		try
		{
			// A cached null is looked up again.
			if (!Actions.TryGetValue(name, out var action) || action == null)
			{
				// A name that cannot be found is not cached, so it is searched for again on every
				// call.
				if (InputSystem.actions?.FindAction(name) is not { } found) return false;
				Actions[name] = action = found;
			}
			// Comes from the Input System and is true only in the frame the press began, not while
			// held.
			return action.WasPressedThisFrame();
		}
		catch (System.Exception) { return false; }
	}
}
