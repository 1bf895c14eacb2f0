// Stand-in for the Unity engine's legacy Input class: reads the keys, mouse, touches and text
// that the player's script gives (InputState).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3
    }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum IMECompositionMode { Auto, On, Off }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public class Gyroscope
    {
        public bool enabled { get; set; }
        /// <summary>
        /// Always zero here, whatever enabled is set to, where Unity reports the device gyroscope's
        /// rotation rate.
        /// </summary>
        public Vector3 rotationRateUnbiased => Vector3.zero;
    }

    // What the player's script has pressed, moved and typed; read by Input, Event and the Input System.
    internal static class InputState
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        internal static Vector3 MousePosition;
        internal static Vector2 MouseDelta, Scroll;
        internal static string Text = "";
        internal static readonly List<Touch> Touches = new List<Touch>();
        // Events for IMGUI, in the order they happened this frame.
        internal struct RawEvent { public EventKind Kind; public KeyCode Key; public char Character; public Vector2 Mouse; public int Button; public Vector2 Delta; }
        internal enum EventKind { KeyDown, KeyUp, MouseDown, MouseUp, MouseMove, MouseDrag, Scroll }
        internal static readonly List<RawEvent> Events = new List<RawEvent>();

        internal static void KeyDown(KeyCode k)
        {
            if (!Held.Add(k)) return;
            Down.Add(k);
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                Events.Add(new RawEvent { Kind = EventKind.MouseDown, Button = k - KeyCode.Mouse0, Mouse = MousePosition });
            else Events.Add(new RawEvent { Kind = EventKind.KeyDown, Key = k, Character = CharOf(k) });
        }
        internal static void KeyUp(KeyCode k)
        {
            if (!Held.Remove(k)) return;
            Up.Add(k);
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                Events.Add(new RawEvent { Kind = EventKind.MouseUp, Button = k - KeyCode.Mouse0, Mouse = MousePosition });
            else Events.Add(new RawEvent { Kind = EventKind.KeyUp, Key = k });
        }
        internal static void MoveMouse(Vector2 p)
        {
            var d = p - (Vector2)MousePosition;
            MouseDelta += d;
            MousePosition = p;
            bool drag = Held.Contains(KeyCode.Mouse0) || Held.Contains(KeyCode.Mouse1);
            Events.Add(new RawEvent { Kind = drag ? EventKind.MouseDrag : EventKind.MouseMove, Mouse = p, Delta = d, Button = 0 });
        }
        internal static void Type(string s)
        {
            foreach (char c in s)
            {
                Text += c;
                Events.Add(new RawEvent { Kind = EventKind.KeyDown, Key = KeyCode.None, Character = c });
            }
        }
        static char CharOf(KeyCode k) => k == KeyCode.Return ? '\n' : k == KeyCode.Tab ? '\t' : '\0';

        internal static void BeginFrame() { }
        internal static void EndFrame()
        {
            Down.Clear(); Up.Clear(); Events.Clear();
            MouseDelta = Vector2.zero; Scroll = Vector2.zero; Text = "";
            for (int i = Touches.Count - 1; i >= 0; i--)
            {
                var t = Touches[i];
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) Touches.RemoveAt(i);
                else { t.phase = TouchPhase.Stationary; t.deltaPosition = Vector2.zero; Touches[i] = t; }
            }
        }
    }

    public static class Input
    {
        static readonly Gyroscope gyroscope = new Gyroscope();
        public static bool GetKey(KeyCode key) => InputState.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => InputState.Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => InputState.Up.Contains(key);
        public static bool GetMouseButton(int button) => InputState.Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => InputState.Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => InputState.Up.Contains(KeyCode.Mouse0 + button);
        public static bool anyKey => InputState.Held.Count > 0;
        public static bool anyKeyDown => InputState.Down.Count > 0;
        public static Vector3 mousePosition => InputState.MousePosition;
        public static Vector2 mouseScrollDelta => InputState.Scroll;
        public static bool mousePresent => !Application.isMobilePlatform;
        public static string inputString => InputState.Text;
        public static int touchCount => InputState.Touches.Count;
        public static Touch[] touches => InputState.Touches.ToArray();
        public static Touch GetTouch(int index) => InputState.Touches[index];
        public static bool touchSupported => Application.isMobilePlatform;
        /// <summary>
        /// Both flags are stored and read nowhere here; Unity uses them to simulate the mouse from
        /// touches and to allow more than one finger.
        /// </summary>
        public static bool multiTouchEnabled { get; set; } = true;
        public static bool simulateMouseWithTouches { get; set; } = true;
        /// <summary>
        /// A fixed value; Unity reads the device's accelerometer each frame.
        /// </summary>
        public static Vector3 acceleration => new Vector3(0f, 0f, -1f);
        public static Gyroscope gyro => gyroscope;
        public static IMECompositionMode imeCompositionMode { get; set; }
        /// <summary>
        /// Always empty; Unity returns the text the input method editor is still composing.
        /// </summary>
        public static string compositionString => "";
        public static Vector2 compositionCursorPos { get; set; }
        /// <summary>
        /// Always empty, so no joystick is ever reported.
        /// </summary>
        public static string[] GetJoystickNames() => new string[0];
        /// <summary>
        /// Only held keys and mouse movement are cleared: keys pressed or released this frame and
        /// the scroll delta still report, where Unity zeroes every axis and button for a frame.
        /// </summary>
        public static void ResetInputAxes() { InputState.Held.Clear(); InputState.MouseDelta = Vector2.zero; }

        // The axes and buttons of a new project's input settings.
        static float Keys(KeyCode neg, KeyCode pos, KeyCode neg2, KeyCode pos2)
            => (GetKey(pos) || GetKey(pos2) ? 1f : 0f) - (GetKey(neg) || GetKey(neg2) ? 1f : 0f);
        /// <summary>
        /// Only these five axes exist here; an axis that a project adds in Unity's input settings
        /// throws instead.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Keys(KeyCode.A, KeyCode.D, KeyCode.LeftArrow, KeyCode.RightArrow);
                case "Vertical": return Keys(KeyCode.S, KeyCode.W, KeyCode.DownArrow, KeyCode.UpArrow);
                case "Mouse X": return InputState.MouseDelta.x * 0.1f;
                case "Mouse Y": return InputState.MouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return InputState.Scroll.y * 0.1f;
            }
            throw new ArgumentException($"This player knows no input axis named '{axisName}'.");
        }
        /// <summary>
        /// Gives the raw value with no smoothing, where Unity's GetAxis eases keyboard axes toward
        /// their target over several frames.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        static KeyCode Button(string name) => name switch
        {
            "Fire1" => KeyCode.Mouse0, "Fire2" => KeyCode.Mouse1, "Fire3" => KeyCode.Mouse2,
            "Jump" => KeyCode.Space, "Submit" => KeyCode.Return, "Cancel" => KeyCode.Escape,
            _ => throw new ArgumentException($"This player knows no input button named '{name}'.")
        };
        public static bool GetButton(string buttonName) => GetKey(Button(buttonName));
        public static bool GetButtonDown(string buttonName) => GetKeyDown(Button(buttonName));
        public static bool GetButtonUp(string buttonName) => GetKeyUp(Button(buttonName));
    }
}

namespace UnityEngine.InputSystem
{
    // Stand-in for the Input System package's devices: no gamepad or joystick is plugged in here.
    public class InputDevice { public int deviceId { get; internal set; } }
    public class InputControl<T> where T : struct
    {
        internal T value;
        public T ReadValue() => value;
    }
    public class ButtonControl : InputControl<float>
    {
        internal bool pressed, pressedThisFrame;
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedThisFrame;
    }
    public class StickControl : InputControl<Vector2> { }
    public class DpadControl : InputControl<Vector2> { }
    public class Gamepad : InputDevice
    {
        /// <summary>
        /// Always null, as if no gamepad were connected, where the Input System gives the last used
        /// one.
        /// </summary>
        public static Gamepad current => null;
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
    }
    public class Joystick : InputDevice { public static Joystick current => null; }
}
