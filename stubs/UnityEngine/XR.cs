// Stand-in for the Unity engine: AR Foundation 6 as a session that is tracking (or in the state UNITY_AR_SESSION names) one horizontal floor plane at y = 0 and, from UNITY_AR_WALL, a wall, seen through the main camera;
// the subsystem types its managers are declared with, Awaitable<T> for TryAddAnchorAsync, and NativeArray<T>.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.SubsystemsImplementation;
using UnityEngine.XR.ARSubsystems;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public bool IsCreated => items != null;
        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace UnityEngine
{
    /// <summary>Here an awaitable is always already finished with its result.</summary>
    public class Awaitable<T>
    {
        readonly T result;
        internal Awaitable(T result) { this.result = result; }
        public Awaiter GetAwaiter() => new(this);
        public struct Awaiter : INotifyCompletion
        {
            readonly Awaitable<T> owner;
            internal Awaiter(Awaitable<T> owner) { this.owner = owner; }
            public bool IsCompleted => true;
            public T GetResult() => owner.result;
            public void OnCompleted(Action continuation) => continuation();
        }
    }
}

namespace UnityEngine.SubsystemsImplementation
{
    public abstract class SubsystemWithProvider { }
    public abstract class SubsystemWithProvider<TSubsystem, TSubsystemDescriptor, TProvider> : SubsystemWithProvider where TSubsystem : SubsystemWithProvider, new() where TSubsystemDescriptor : SubsystemDescriptorWithProvider where TProvider : SubsystemProvider<TSubsystem> { }
    public abstract class SubsystemDescriptorWithProvider { }
    public abstract class SubsystemDescriptorWithProvider<TSubsystem, TProvider> : SubsystemDescriptorWithProvider where TSubsystem : SubsystemWithProvider, new() where TProvider : SubsystemProvider<TSubsystem> { }
    public abstract class SubsystemProvider { }
    public abstract class SubsystemProvider<TSubsystem> : SubsystemProvider where TSubsystem : SubsystemWithProvider, new() { }
}

namespace UnityEngine.XR
{
    /// <summary>No XR display: the AR session stands in for the device.</summary>
    public static class XRSettings { public static bool enabled => false; }
}

namespace UnityEngine.XR.ARSubsystems
{
    [Flags] public enum PlaneDetectionMode { None = 0, Horizontal = 1, Vertical = 2 }
    [Flags] public enum TrackableType { None = 0, PlaneWithinPolygon = 1, PlaneWithinBounds = 2, PlaneWithinInfinity = 4, PlaneEstimated = 8, Planes = 15, FeaturePoint = 16, Image = 32, Face = 64, BoundingBox = 128, Depth = 256, AllTypes = 511 }
    public enum TrackingState { None = 0, Limited = 1, Tracking = 2 }
    public struct TrackableId : IEquatable<TrackableId>
    {
        readonly ulong one, two;
        internal TrackableId(ulong one, ulong two) { this.one = one; this.two = two; }
        static ulong next;
        internal static TrackableId Next() => new(1, ++next);
        public bool Equals(TrackableId other) => one == other.one && two == other.two;
        public override bool Equals(object obj) => obj is TrackableId t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(one, two);
        public static bool operator ==(TrackableId a, TrackableId b) => a.Equals(b);
        public static bool operator !=(TrackableId a, TrackableId b) => !a.Equals(b);
        public override string ToString() => one.ToString("X16") + "-" + two.ToString("X16");
    }
    public interface ITrackable { TrackableId trackableId { get; } Pose pose { get; } TrackingState trackingState { get; } }
    public struct BoundedPlane : ITrackable { public TrackableId trackableId { get; internal set; } public Pose pose { get; internal set; } public TrackingState trackingState { get; internal set; } }
    public struct XRAnchor : ITrackable { public TrackableId trackableId { get; internal set; } public Pose pose { get; internal set; } public TrackingState trackingState { get; internal set; } }
    public struct XRRaycast : ITrackable { public TrackableId trackableId { get; internal set; } public Pose pose { get; internal set; } public TrackingState trackingState { get; internal set; } }
    public struct XRResultStatus { readonly bool success; internal XRResultStatus(bool success) { this.success = success; } public bool IsSuccess() => success; }
    public struct Result<T> { internal Result(XRResultStatus status, T value) { this.status = status; this.value = value; } public XRResultStatus status { get; } public T value { get; } }

    public abstract class TrackingSubsystem<TTrackable, TSubsystem, TSubsystemDescriptor, TProvider> : SubsystemWithProvider<TSubsystem, TSubsystemDescriptor, TProvider> where TTrackable : struct, ITrackable where TSubsystem : SubsystemWithProvider, new() where TSubsystemDescriptor : SubsystemDescriptorWithProvider<TSubsystem, TProvider> where TProvider : SubsystemProvider<TSubsystem> { }
    public class XRSessionSubsystem : SubsystemWithProvider<XRSessionSubsystem, XRSessionSubsystemDescriptor, XRSessionSubsystem.Provider> { public abstract class Provider : SubsystemProvider<XRSessionSubsystem> { } }
    public class XRSessionSubsystemDescriptor : SubsystemDescriptorWithProvider<XRSessionSubsystem, XRSessionSubsystem.Provider> { }
    public class XRCameraSubsystem : SubsystemWithProvider<XRCameraSubsystem, XRCameraSubsystemDescriptor, XRCameraSubsystem.Provider> { public abstract class Provider : SubsystemProvider<XRCameraSubsystem> { } }
    public class XRCameraSubsystemDescriptor : SubsystemDescriptorWithProvider<XRCameraSubsystem, XRCameraSubsystem.Provider> { }
    public class XRPlaneSubsystem : TrackingSubsystem<BoundedPlane, XRPlaneSubsystem, XRPlaneSubsystemDescriptor, XRPlaneSubsystem.Provider> { public abstract class Provider : SubsystemProvider<XRPlaneSubsystem> { } }
    public class XRPlaneSubsystemDescriptor : SubsystemDescriptorWithProvider<XRPlaneSubsystem, XRPlaneSubsystem.Provider> { }
    public class XRAnchorSubsystem : TrackingSubsystem<XRAnchor, XRAnchorSubsystem, XRAnchorSubsystemDescriptor, XRAnchorSubsystem.Provider> { public abstract class Provider : SubsystemProvider<XRAnchorSubsystem> { } }
    public class XRAnchorSubsystemDescriptor : SubsystemDescriptorWithProvider<XRAnchorSubsystem, XRAnchorSubsystem.Provider> { }
    public class XRRaycastSubsystem : TrackingSubsystem<XRRaycast, XRRaycastSubsystem, XRRaycastSubsystemDescriptor, XRRaycastSubsystem.Provider> { public abstract class Provider : SubsystemProvider<XRRaycastSubsystem> { } }
    public class XRRaycastSubsystemDescriptor : SubsystemDescriptorWithProvider<XRRaycastSubsystem, XRRaycastSubsystem.Provider> { }
}

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState { None = 0, Unsupported = 1, CheckingAvailability = 2, NeedsInstall = 3, Installing = 4, Ready = 5, SessionInitializing = 6, SessionTracking = 7 }

    public class SubsystemLifecycleManager<TSubsystem, TSubsystemDescriptor, TProvider> : MonoBehaviour where TSubsystem : SubsystemWithProvider<TSubsystem, TSubsystemDescriptor, TProvider>, new() where TSubsystemDescriptor : SubsystemDescriptorWithProvider<TSubsystem, TProvider> where TProvider : SubsystemProvider<TSubsystem> { }

    public sealed class ARSession : SubsystemLifecycleManager<XRSessionSubsystem, XRSessionSubsystemDescriptor, XRSessionSubsystem.Provider>
    {
        /// <summary>Tracking, unless the setting UNITY_AR_SESSION names another state (for example Unsupported).</summary>
        public static ARSessionState state => Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_AR_SESSION"), out ARSessionState s) ? s : ARSessionState.SessionTracking;
    }
    public sealed class ARCameraManager : SubsystemLifecycleManager<XRCameraSubsystem, XRCameraSubsystemDescriptor, XRCameraSubsystem.Provider> { }

    public abstract class ARTrackable : MonoBehaviour
    {
        public abstract TrackableId trackableId { get; }
        public abstract TrackingState trackingState { get; }
    }
    public class ARTrackable<TSessionRelativeData, TTrackable> : ARTrackable where TSessionRelativeData : struct, ITrackable where TTrackable : ARTrackable<TSessionRelativeData, TTrackable>
    {
        internal TrackableId id = TrackableId.Next();
        public override TrackableId trackableId => id;
        /// <summary>
        /// In this stub every trackable reports Tracking for its whole life, whereas AR Foundation
        /// reports the state the session last gave it, which can be Limited or None.
        /// </summary>
        public override TrackingState trackingState => TrackingState.Tracking;
    }
    public sealed class ARAnchor : ARTrackable<XRAnchor, ARAnchor> { }
    public sealed class ARRaycast : ARTrackable<XRRaycast, ARRaycast> { }
    /// <summary>A plane at its transform (y up); the boundary is in the plane's own x/z.</summary>
    public sealed class ARPlane : ARTrackable<BoundedPlane, ARPlane>
    {
        internal Vector2[] points = new Vector2[0];
        public NativeArray<Vector2> boundary => new((Vector2[])points.Clone());
        /// <summary>
        /// This is always null here; in AR Foundation, a plane merged into another points to the
        /// plane that absorbed it.
        /// </summary>
        public ARPlane subsumedBy => null;
    }

    public struct TrackableCollection<TTrackable>
    {
        readonly List<TTrackable> items;
        internal TrackableCollection(List<TTrackable> items) { this.items = items; }
        public Enumerator GetEnumerator() => new(items);
        public bool TryGetTrackable(TrackableId trackableId, out TTrackable trackable)
        {
            trackable = (items ?? new List<TTrackable>()).Find(t => t is ARTrackable a && a.trackableId.Equals(trackableId));
            return trackable != null;
        }
        public struct Enumerator
        {
            List<TTrackable>.Enumerator inner;
            internal Enumerator(List<TTrackable> items) { inner = (items ?? new List<TTrackable>()).GetEnumerator(); }
            public TTrackable Current => inner.Current;
            public bool MoveNext() => inner.MoveNext();
        }
    }

    public abstract class ARTrackableManager<TSubsystem, TSubsystemDescriptor, TProvider, TSessionRelativeData, TTrackable> : SubsystemLifecycleManager<TSubsystem, TSubsystemDescriptor, TProvider> where TSubsystem : TrackingSubsystem<TSessionRelativeData, TSubsystem, TSubsystemDescriptor, TProvider>, new() where TSubsystemDescriptor : SubsystemDescriptorWithProvider<TSubsystem, TProvider> where TProvider : SubsystemProvider<TSubsystem> where TSessionRelativeData : struct, ITrackable where TTrackable : ARTrackable<TSessionRelativeData, TTrackable>
    {
        internal readonly List<TTrackable> tracked = new();
        internal virtual void Discover() { }
        public TrackableCollection<TTrackable> trackables { get { Discover(); tracked.RemoveAll(t => !t); return new(new List<TTrackable>(tracked)); } }
    }

    /// <summary>Finds the floor: one horizontal plane at y = 0, ten meters square around the origin, once it is asked for; and, when
    /// the setting UNITY_AR_WALL gives "x1,z1,x2,z2" (meters), a wall two meters high standing on the floor from (x1, z1) to (x2, z2).</summary>
    public sealed class ARPlaneManager : ARTrackableManager<XRPlaneSubsystem, XRPlaneSubsystemDescriptor, XRPlaneSubsystem.Provider, BoundedPlane, ARPlane>
    {
        public PlaneDetectionMode requestedDetectionMode { get; set; } = PlaneDetectionMode.Horizontal | PlaneDetectionMode.Vertical;
        internal override void Discover()
        {
            // Planes are made on the first read of trackables, and only while the manager is
            // enabled and horizontal detection is requested; AR Foundation instead adds planes as
            // the device detects them over frames. The wall also needs vertical detection.
            if (tracked.Count > 0 || !isActiveAndEnabled || (requestedDetectionMode & PlaneDetectionMode.Horizontal) == 0) return;
            var floor = new GameObject("ARPlane (floor)").AddComponent<ARPlane>();
            floor.points = new[] { new Vector2(-5, -5), new Vector2(5, -5), new Vector2(5, 5), new Vector2(-5, 5) };
            tracked.Add(floor);
            var wall = (Environment.GetEnvironmentVariable("UNITY_AR_WALL") ?? "").Split(',');
            if (wall.Length != 4 || (requestedDetectionMode & PlaneDetectionMode.Vertical) == 0 || !Array.TrueForAll(wall, v => float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))) return;
            var at = Array.ConvertAll(wall, v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
            Vector3 a = new(at[0], 0, at[1]), b = new(at[2], 0, at[3]);
            if ((b - a).sqrMagnitude < 1e-4f) return;
            // The plane's y is its normal (level), its z points up, so the boundary's x runs along the wall and its y up it.
            var vertical = new GameObject("ARPlane (wall)").AddComponent<ARPlane>();
            vertical.transform.position = (a + b) / 2 + Vector3.up;
            vertical.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.Cross(b - a, Vector3.up));
            float half = Vector3.Distance(a, b) / 2;
            vertical.points = new[] { new Vector2(-half, -1), new Vector2(half, -1), new Vector2(half, 1), new Vector2(-half, 1) };
            tracked.Add(vertical);
        }
    }

    public struct ARRaycastHit
    {
        readonly Pose hitPose; readonly float hitDistance;
        internal ARRaycastHit(Pose pose, float distance, ARTrackable trackable) { hitPose = pose; hitDistance = distance; this.trackable = trackable; }
        public readonly float distance => hitDistance;
        public Pose pose => hitPose;
        public ARTrackable trackable { get; }
    }

    /// <summary>Rays from the main camera through the screen point meet the floor plane at y = 0.</summary>
    public sealed class ARRaycastManager : ARTrackableManager<XRRaycastSubsystem, XRRaycastSubsystemDescriptor, XRRaycastSubsystem.Provider, XRRaycast, ARRaycast>
    {
        public bool Raycast(Vector2 screenPoint, List<ARRaycastHit> hitResults, TrackableType trackableTypes = TrackableType.AllTypes)
        {
            hitResults.Clear();
            var camera = Camera.Main;
            if (!camera || (trackableTypes & TrackableType.Planes) == 0) return false;
            var ray = camera.ScreenPointToRay(screenPoint);
            // The ray is tested against an unbounded plane at y = 0, so points beyond the floor's
            // ten-meter boundary still hit and the wall is never hit. Any trackableTypes that
            // include a plane flag get this same test, unlike AR Foundation, which tests the
            // detected planes themselves.
            if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float enter)) return false;
            var planes = FindObjectsByType<ARPlaneManager>(FindObjectsSortMode.None);
            // The hit's trackable is the first plane of the first manager found, not the plane
            // that was struck. It stays null when no ARPlaneManager is in the scene, where AR
            // Foundation would report no hit at all.
            ARTrackable plane = null; foreach (var manager in planes) foreach (var p in manager.trackables) { plane = p; break; }
            var hit = ray.GetPoint(enter);
            hitResults.Add(new ARRaycastHit(new Pose(hit, Quaternion.identity), Vector3.Distance(camera.transform.position, hit), plane));
            return true;
        }
    }

    /// <summary>Anchors are objects placed at the pose, added at once.</summary>
    public sealed class ARAnchorManager : ARTrackableManager<XRAnchorSubsystem, XRAnchorSubsystemDescriptor, XRAnchorSubsystem.Provider, XRAnchor, ARAnchor>
    {
        public Awaitable<Result<ARAnchor>> TryAddAnchorAsync(Pose pose)
        {
            var go = new GameObject("Anchor");
            go.transform.position = pose.position; go.transform.rotation = pose.rotation;
            var anchor = go.AddComponent<ARAnchor>(); tracked.Add(anchor);
            // Adding an anchor here always reports success, and the anchor is tracked before the
            // method returns; AR Foundation can report failure.
            return new Awaitable<Result<ARAnchor>>(new Result<ARAnchor>(new XRResultStatus(true), anchor));
        }
    }
}
