// Stand-in for the engine's input system (UnityEngine.InputSystem): a key or an action the host
// presses reads as pressed for the one frame that follows.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        private int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f7Key { get; } = new KeyControl();
        public KeyControl f8Key { get; } = new KeyControl();
    }

    public sealed class InputAction
    {
        private readonly KeyControl control = new KeyControl();

        public bool WasPressedThisFrame() => control.wasPressedThisFrame;

        public void Press() => control.Press();
    }

    public sealed class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();

        /// <summary>
        /// An unknown name creates and keeps a new action in this stub, unlike the Input System,
        /// whose FindAction returns null for a name it cannot find.
        /// </summary>
        public InputAction FindAction(string actionNameOrId) =>
            actions.TryGetValue(actionNameOrId, out InputAction action) ? action : actions[actionNameOrId] = new InputAction();
    }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; } = new InputActionAsset();
    }
}
