// Stand-in for the Unity engine: the legacy Input's location service (a GPS fix from the UNITY_GPS_* settings), immediate-mode GUI that records the controls each OnGUI pass draws (for the console), the cursor and the clipboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum LocationServiceStatus { Stopped = 0, Initializing = 1, Running = 2, Failed = 3 }

    public struct LocationInfo
    {
        public float latitude { get; internal set; }
        public float longitude { get; internal set; }
        public float horizontalAccuracy { get; internal set; }
        public double timestamp { get; internal set; }
    }

    /// <summary>
    /// A GPS that has a fix when UNITY_GPS_LATITUDE and UNITY_GPS_LONGITUDE are set (degrees; UNITY_GPS_ACCURACY in meters, default 5; the console's location command sets them):
    /// Start goes Initializing for a second of real time, then Running with that fix, or Failed without one.
    /// </summary>
    public class LocationService
    {
        double startedAt = -1;
        internal LocationService() { }
        public bool isEnabledByUser => true;
        static double? Setting(string name) => double.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
        static bool HasFix => Setting("UNITY_GPS_LATITUDE") is { } lat && Setting("UNITY_GPS_LONGITUDE") is { } lon && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
        public LocationServiceStatus status => startedAt < 0 ? LocationServiceStatus.Stopped : Time.realtimeSinceStartupAsDouble - startedAt < 1 ? LocationServiceStatus.Initializing : HasFix ? LocationServiceStatus.Running : LocationServiceStatus.Failed;
        public LocationInfo lastData => status != LocationServiceStatus.Running ? default : new LocationInfo
        {
            latitude = (float)Setting("UNITY_GPS_LATITUDE").Value, longitude = (float)Setting("UNITY_GPS_LONGITUDE").Value,
            horizontalAccuracy = (float)(Setting("UNITY_GPS_ACCURACY") is { } a && a > 0 ? a : 5), timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0
        };
        public void Start(float desiredAccuracyInMeters, float updateDistanceInMeters) { if (startedAt < 0) startedAt = Time.realtimeSinceStartupAsDouble; }
        public void Stop() => startedAt = -1;
    }

    public class Input
    {
        static readonly LocationService service = new();
        public static LocationService location => service;
    }

    public class Cursor { public static bool visible { get; set; } = true; }

    public class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }
    public class GUIStyle { public GUIStyle() { } }
    public sealed class GUISkin : ScriptableObject { public GUIStyle box { get; set; } = new(); }

    /// <summary>
    /// Immediate-mode GUI draws nothing here: each OnGUI pass records its labels, buttons, toggles and sliders for the console's
    /// `screen`; a `click` or `type` waits for the next pass, where the control with that text returns pressed (or the slider the value).
    /// </summary>
    public class GUI
    {
        static GUISkin skinValue;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => skinValue ? skinValue : skinValue = ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static bool Button(Rect position, string text) => GUILayout.Button(text);
        internal sealed record Control(string kind, string text, string state);
        internal static List<Control> drawn = new(), drawing = new();
        internal static readonly Dictionary<string, float> pending = new();
        internal static IReadOnlyList<Control> Drawn => drawn;
        internal static void BeginPass() => drawing = new();
        internal static void EndPass() { drawn = drawing; pending.Clear(); }
        internal static bool Take(string text, out float value) => pending.Remove(text, out value);
    }

    public class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.drawing.Add(new("button", text, "")); return GUI.Take(text, out _); }
        /// <summary>A slider has no text: it is named "slider N", N counting the sliders of the pass from 1.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            string name = "slider " + (GUI.drawing.Count(c => c.kind == "slider") + 1);
            if (GUI.Take(name, out var set)) value = Mathf.Clamp(set, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
            GUI.drawing.Add(new("slider", name, string.Format(CultureInfo.InvariantCulture, "{0:0.###} ({1:0.###} to {2:0.###})", value, leftValue, rightValue)));
            return value;
        }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.drawing.Add(new("label", text, ""));
        public static void Space(float pixels) { }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { if (GUI.Take(text, out _)) value = !value; GUI.drawing.Add(new("toggle", text, value ? "on" : "off")); return value; }
    }
}
