// Stand-in for the Unity Input System (UnityEngine.InputSystem): keyboard, mouse and the project-wide actions.
// Stand-in only: every button (ButtonControl, KeyControl) and InputAction has Press(bool down), which the example and
// tests call. A change made while frame N is current shows from frame N + 1 on (the next Engine.Step), and
// wasPressedThisFrame / wasReleasedThisFrame are true for exactly that frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public partial class InputControl
    {
        public string name { get; protected set; }
        public InputDevice device { get; internal set; }
        public override string ToString() => name;
    }

    public partial class InputDevice : InputControl
    {
    }

    public partial class Keyboard : InputDevice
    {
        private static readonly Keyboard instance = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current => instance;

        public Keyboard()
        {
            name = "Keyboard";
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None && key != Key.IMESelected && !keys.ContainsKey(key))
                    keys[key] = new KeyControl(key) { device = this };
        }

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl control) ? control : throw new ArgumentOutOfRangeException(nameof(key));

        public KeyControl zKey => this[Key.Z];
        public KeyControl f10Key => this[Key.F10];
    }

    public partial class Mouse : InputDevice
    {
        private static readonly Mouse instance = new Mouse();

        public static Mouse current => instance;

        public Mouse()
        {
            name = "Mouse";
            leftButton = new ButtonControl("leftButton") { device = this };
            rightButton = new ButtonControl("rightButton") { device = this };
            middleButton = new ButtonControl("middleButton") { device = this };
            forwardButton = new ButtonControl("forwardButton") { device = this };
            backButton = new ButtonControl("backButton") { device = this };
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        /// <summary>Mouse5 (the "forward" side button).</summary>
        public ButtonControl forwardButton { get; }
        /// <summary>Mouse4 (the "back" side button).</summary>
        public ButtonControl backButton { get; }
    }

    /// <summary>
    /// The Input System's project-wide actions. The stand-in asset holds the game's named actions (Interact and the
    /// other ones the game binds); FindAction looks them up by name, case-insensitively, optionally as "Map/Name".
    /// </summary>
    public static partial class InputSystem
    {
        private static InputActionAsset actionAsset;

        public static InputActionAsset actions
        {
            get => actionAsset ??= InputActionAsset.GameActions();
            set => actionAsset = value;
        }
    }

    public partial class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> list = new List<InputAction>();

        /// <summary>The game's own action map ("Movement"), the actions the player binds.</summary>
        internal static InputActionAsset GameActions()
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.name = "InputActions";
            foreach (string action in new[] { "Move", "Look", "Jump", "Sprint", "Crouch", "Interact", "ActivateItem", "ItemSecondaryUse",
                         "ItemTertiaryUse", "Discard", "SwitchItem", "Emote1", "Emote2", "PingScan", "OpenMenu", "EnableChat", "SubmitChat",
                         "InspectItem", "BuildMode", "ConfirmBuildMode", "Delete", "SetFreeCamera", "ReloadBatteries", "VoiceButton" })
                asset.list.Add(new InputAction(action) { mapName = "Movement" });
            return asset;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            int slash = actionNameOrId.IndexOf('/');
            string map = slash >= 0 ? actionNameOrId.Substring(0, slash) : null;
            string name = slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId;
            foreach (InputAction action in list)
                if (string.Equals(action.name, name, StringComparison.OrdinalIgnoreCase)
                    && (map == null || string.Equals(action.mapName, map, StringComparison.OrdinalIgnoreCase)))
                    return action;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this.name}'", nameof(actionNameOrId));
            return null;
        }
    }

    /// <summary>An action driven by Press(bool down), with the same frame rules as a button.</summary>
    public partial class InputAction
    {
        private readonly ButtonControl state;

        public string name { get; }
        internal string mapName;
        public bool enabled { get; private set; } = true;

        public InputAction(string name = null)
        {
            this.name = name;
            state = new ButtonControl(name);
        }

        public bool IsPressed() => enabled && state.isPressed;
        public bool WasPressedThisFrame() => enabled && state.wasPressedThisFrame;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            object value = IsPressed() ? 1f : 0f;
            if (typeof(TValue) == typeof(float)) return (TValue)value;
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)IsPressed();
            return default;
        }

        /// <summary>Stand-in only: holds (true) or lets go of (false) the action.</summary>
        public void Press(bool down) => state.Press(down);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button whose state changes through Press(bool down); a change shows from the next frame on.</summary>
    public partial class ButtonControl : InputControl
    {
        private bool down, before;
        private int changeFrame = int.MinValue, pressFrame = int.MinValue, releaseFrame = int.MinValue;

        public ButtonControl() { }
        public ButtonControl(string name) { this.name = name; }

        private static int Frame => Time.frameCount;

        public bool isPressed => Frame >= changeFrame ? down : before;
        public bool wasPressedThisFrame => pressFrame == Frame;
        public bool wasReleasedThisFrame => releaseFrame == Frame;

        /// <summary>Stand-in only: presses (true) or releases (false) the button, seen from the next frame on.</summary>
        public void Press(bool down)
        {
            int next = Frame + 1;
            if (changeFrame != next) before = isPressed;
            bool latest = changeFrame == next ? this.down : isPressed;
            if (latest == down) return;
            this.down = down;
            changeFrame = next;
            if (down) pressFrame = next; else releaseFrame = next;
        }
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        public KeyControl(Key key) : base(key.ToString()) { keyCode = key; }
    }
}
