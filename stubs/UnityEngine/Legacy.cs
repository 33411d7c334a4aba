// Stand-in for the Unity engine: the legacy Input's location service (a GPS fix from the UNITY_GPS_* settings), immediate-mode GUI as no-op holders, the cursor and the clipboard.
using System;
using System.Globalization;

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
    /// A GPS that has a fix when UNITY_GPS_LATITUDE and UNITY_GPS_LONGITUDE are set (degrees; UNITY_GPS_ACCURACY in meters, default 5):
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

    /// <summary>Immediate-mode GUI draws nothing here: buttons are never clicked, controls return what they were given.</summary>
    public class GUI
    {
        static GUISkin skinValue;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => skinValue ? skinValue : skinValue = ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static bool Button(Rect position, string text) => false;
    }

    public class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Space(float pixels) { }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
    }
}
