// Stand-in for the Unity engine (UnityEngine and UnityEngine.InputSystem): keys and input actions.
// Input.Press and InputAction.Pressed are the stand-in's own: the host presses keys and buttons through them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        LeftShift = 304, LeftControl = 306, Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new(), down = new();

        /// <summary>True during the frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>The host presses a key for the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new();
    }

    public class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> map = new();
        public InputAction this[string name] => map.TryGetValue(name, out var a) ? a : throw new KeyNotFoundException(name);
        public InputAction Add(string name) => map[name] = new InputAction(name);
    }

    public class InputAction
    {
        private bool pressed;
        public InputAction(string name) => this.name = name;
        public string name { get; }
        public event Action<CallbackContext> performed, canceled;
        public bool IsPressed() => pressed;

        /// <summary>The host presses or releases the button; performed and canceled fire as they change.</summary>
        public bool Pressed
        {
            get => pressed;
            set
            {
                if (pressed == value) return;
                pressed = value;
                (value ? performed : canceled)?.Invoke(new CallbackContext(this));
            }
        }

        public readonly struct CallbackContext
        {
            public CallbackContext(InputAction action) => this.action = action;
            public InputAction action { get; }
        }
    }
}
