// Stand-in for the Unity engine's Input System: the keyboard and mouse the console presses, no touchscreen, the compass sensors fed by UNITY_COMPASS_HEADING, and the UI input module.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9, Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14, A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27, N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40, Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50, LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56, LeftMeta = 57, RightMeta = 58, ContextMenu = 59, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65, PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73, PrintScreen = 74, ScrollLock = 75, Pause = 76, NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81, NumpadPeriod = 82, NumpadEquals = 83, Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93, F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105 }

    public class InputControl { public string name { get; internal set; } }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;
        internal Func<TValue> source;
        public TValue ReadValue() => source != null ? source() : value;
        /// <summary>
        /// Controls here have no processors, so the unprocessed value is always the same as
        /// ReadValue; in the Input System the two differ once processors are applied.
        /// </summary>
        public TValue ReadUnprocessedValue() => ReadValue();
    }
    public class InputDevice : InputControl
    {
        public bool added { get; internal set; } = true;
        public bool enabled { get; internal set; } = true;
        internal double lastUpdate;
        public double lastUpdateTime => Sampled();
        internal virtual double Sampled() => lastUpdate;
    }
    public static class InputSystem
    {
        public static void EnableDevice(InputDevice device) => device.enabled = true;
        /// <summary>
        /// keepSendingEvents is ignored in this stub; in the Input System it keeps the backend
        /// sending events for the disabled device.
        /// </summary>
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false) { if (device.enabled) device.lastUpdate = device.Sampled(); device.enabled = false; }
    }

    /// <summary>
    /// The phone the compass sensors belong to exists only when UNITY_COMPASS_HEADING is set (degrees clockwise from magnetic north that the back camera faces;
    /// the console's heading command sets it).
    /// It is held upright in the screen's orientation, so gravity points to the bottom of the screen (0, -9.81, 0 in portrait), and the magnetic field
    /// (20 µT horizontal towards magnetic north, 40 µT down) is what that heading gives. Device axes: x right, y top and z out of the screen in portrait.
    /// </summary>
    public class Sensor : InputDevice
    {
        internal Sensor() { enabled = false; }
        internal static float? Heading => float.TryParse(Environment.GetEnvironmentVariable("UNITY_COMPASS_HEADING"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) && float.IsFinite(h) ? h : null;
        internal static Vector3 Gravity => -9.81f * Screen.orientation switch { ScreenOrientation.LandscapeLeft => Vector3.left, ScreenOrientation.LandscapeRight => Vector3.right, ScreenOrientation.PortraitUpsideDown => Vector3.down, _ => Vector3.up };
        internal static Vector3 MagneticField
        {
            get
            {
                Vector3 down = Gravity.normalized, facing = Vector3.back, side = Vector3.Cross(facing, down); float h = (Heading ?? 0) * Mathf.Deg2Rad;
                return (facing * MathF.Cos(h) - side * MathF.Sin(h)) * 20 + down * 40;
            }
        }
        /// <summary>An enabled sensor sends a sample every frame.</summary>
        internal override double Sampled() => enabled ? LowLevel.InputState.currentTime : lastUpdate;
    }
    public class MagneticFieldSensor : Sensor
    {
        static readonly MagneticFieldSensor instance = new();
        MagneticFieldSensor() { magneticField = new Vector3Control { name = "magneticField", source = () => MagneticField }; }
        public static MagneticFieldSensor current => Heading.HasValue ? instance : null;
        public Vector3Control magneticField { get; protected set; }
    }
    public class GravitySensor : Sensor
    {
        static readonly GravitySensor instance = new();
        GravitySensor() { gravity = new Vector3Control { name = "gravity", source = () => Gravity }; }
        public static GravitySensor current => Heading.HasValue ? instance : null;
        public Vector3Control gravity { get; protected set; }
    }
    /// <summary>At rest it reads gravity, as the engine's accelerometer does.</summary>
    public class Accelerometer : Sensor
    {
        static readonly Accelerometer instance = new();
        Accelerometer() { acceleration = new Vector3Control { name = "acceleration", source = () => Gravity }; }
        public static Accelerometer current => Heading.HasValue ? instance : null;
        public Vector3Control acceleration { get; protected set; }
    }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard instance = new();
        readonly Dictionary<Key, KeyControl> keys = new();
        public static Keyboard current => instance;
        Keyboard() { foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) keys[k] = new KeyControl { keyCode = k, name = k.ToString().ToLowerInvariant() }; shiftKey = new ButtonControl { name = "shift" }; ctrlKey = new ButtonControl { name = "ctrl" }; altKey = new ButtonControl { name = "alt" }; allKeys = new List<KeyControl>(keys.Values); }
        public KeyControl this[Key key] => keys[key];
        public IReadOnlyList<KeyControl> allKeys { get; }
        public ButtonControl shiftKey { get; protected set; }
        public ButtonControl ctrlKey { get; protected set; }
        public ButtonControl altKey { get; protected set; }
        public KeyControl aKey => keys[Key.A]; public KeyControl dKey => keys[Key.D]; public KeyControl sKey => keys[Key.S]; public KeyControl wKey => keys[Key.W];
        public KeyControl enterKey => keys[Key.Enter]; public KeyControl numpadEnterKey => keys[Key.NumpadEnter]; public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl tabKey => keys[Key.Tab]; public KeyControl spaceKey => keys[Key.Space]; public KeyControl f11Key => keys[Key.F11];
        public KeyControl leftShiftKey => keys[Key.LeftShift]; public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl leftMetaKey => keys[Key.LeftMeta]; public KeyControl rightMetaKey => keys[Key.RightMeta];
        public KeyControl upArrowKey => keys[Key.UpArrow]; public KeyControl downArrowKey => keys[Key.DownArrow]; public KeyControl leftArrowKey => keys[Key.LeftArrow]; public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl numpadPlusKey => keys[Key.NumpadPlus]; public KeyControl numpadMinusKey => keys[Key.NumpadMinus];
    }

    public class Pointer : InputDevice
    {
        /// <summary>
        /// This is always the mouse here, unlike the Input System, where Pointer.current is the
        /// pointer device that was last used or added.
        /// </summary>
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; protected set; } = new() { name = "position" };
        public ButtonControl press { get; protected set; } = new() { name = "press" };
    }
    public class Mouse : Pointer
    {
        static readonly Mouse instance = new();
        public static new Mouse current => instance;
        Mouse() { press = leftButton; }
        public ButtonControl leftButton { get; protected set; } = new() { name = "leftButton" };
        public ButtonControl rightButton { get; protected set; } = new() { name = "rightButton" };
        public Vector2Control scroll { get; protected set; } = new() { name = "scroll" };
    }
    /// <summary>A desktop has no touchscreen: current is null.</summary>
    public class Touchscreen : Pointer
    {
        Touchscreen() { }
        public static new Touchscreen current => null;
        public TouchControl primaryTouch { get; protected set; } = new();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct TouchState { public Vector2 position; public int touchId; }
    public static class InputState { public static double currentTime => Time.realtimeSinceStartupAsDouble; }
}

namespace UnityEngine.InputSystem.OnScreen
{
    public abstract class OnScreenControl : MonoBehaviour { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }
    public class ButtonControl : AxisControl
    {
        internal int pressedFrame = -1, releasedFrame = -1;
        internal bool held;
        public bool isPressed => held;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        internal void Set(bool down) { if (held == down) return; held = down; value = down ? 1 : 0; if (down) pressedFrame = Time.frameCount; else releasedFrame = Time.frameCount; }
    }
    public class KeyControl : ButtonControl { public Key keyCode { get; internal set; } }
    public class Vector2Control : InputControl<Vector2> { internal void Set(Vector2 v) => value = v; }
    public class Vector3Control : InputControl<Vector3> { }
    public class TouchPressControl : ButtonControl { }
    public class TouchControl : InputControl<LowLevel.TouchState>
    {
        public Vector2Control position { get; set; } = new() { name = "position" };
        public TouchPressControl press { get; set; } = new() { name = "press" };
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// AssignDefaultActions has an empty body here; in the Input System it creates the default UI
    /// actions and binds the module's point, click, scroll and navigation actions to them.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule { public void AssignDefaultActions() { } }
    public enum UIPointerType { None = 0, MouseOrPen = 1, Touch = 2, Tracked = 3 }
    public class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public UIPointerType pointerType { get; set; }
    }
}
