// Stand-in for the Unity engine: colliders (their shapes kept, their world bounds computed) and Physics.Raycast against the enabled colliders of active objects. Nothing moves by physics.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    static class Scene3D
    {
        /// <summary>The components of type T on every active object of the loaded scenes, parents before children.</summary>
        internal static List<T> Components<T>()
        {
            var found = new List<T>();
            void Walk(Transform t) { if (!t.gameObject.activeInHierarchy) return; found.AddRange(t.gameObject.GetComponents<T>()); foreach (var child in t.children.ToArray()) Walk(child); }
            foreach (var root in Engine.Roots()) Walk(root.transform);
            return found;
        }
    }
}

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The world-space box around the collider's shape.</summary>
        public Bounds bounds => Renderer.Transformed(transform, LocalBox());
        internal virtual Bounds LocalBox() => new(Vector3.zero, Vector3.zero);
        /// <summary>The ray against the shape's local box; a ray starting inside hits nothing, as in the engine.</summary>
        internal virtual bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = default; var t = transform; var box = LocalBox();
            var origin = t.InverseTransformPoint(ray.origin); var direction = t.InverseTransformPoint(ray.origin + ray.direction) - origin;
            if (box.Contains(origin) || !box.IntersectRay(new Ray(origin, direction), out float along)) return false;
            var local = origin + direction.normalized * along; var normal = Vector3.zero; float best = -1;
            for (int i = 0; i < 3; i++)
            {
                float e = box.extents[i], d = e > 0 ? MathF.Abs(local[i] - box.center[i]) / e : 1, side = MathF.Sign(local[i] - box.center[i]);
                if (d > best) { best = d; normal = Vector3.zero; normal[i] = side != 0 ? side : -MathF.Sign(direction[i]); }
            }
            var point = t.TransformPoint(local);
            hit = new RaycastHit { point = point, normal = (t.rotation * normal).normalized, distance = Vector3.Distance(ray.origin, point), collider = this };
            return true;
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() => new(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        internal override Bounds LocalBox() => new(center, Vector3.one * radius * 2);
        internal override bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = default; var s = transform.lossyScale; var c = transform.TransformPoint(center);
            float r = radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))), b = Vector3.Dot(ray.origin - c, ray.direction), q = (ray.origin - c).sqrMagnitude - r * r, disc = b * b - q;
            if (q <= 0 || disc < 0 || -b - MathF.Sqrt(disc) < 0) return false;
            float along = -b - MathF.Sqrt(disc); var point = ray.GetPoint(along);
            hit = new RaycastHit { point = point, normal = (point - c).normalized, distance = along, collider = this };
            return true;
        }
    }
    /// <summary>Raycasts meet the capsule's box.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox() { var size = Vector3.one * radius * 2; size[Math.Clamp(direction, 0, 2)] = MathF.Max(height, radius * 2); return new Bounds(center, size); }
    }
    /// <summary>Raycasts meet the mesh's box (a flat mesh is a flat box).</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox() => sharedMesh?.bounds ?? new Bounds();
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public class Physics
    {
        /// <summary>The nearest hit among the enabled colliders (triggers too, as by default) of active objects not on the Ignore Raycast layer.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default; bool any = false;
            foreach (var c in StandIn.Scene3D.Components<Collider>())
                if (c.enabled && c.gameObject.layer != 2 && c.Raycast(ray, out var hit) && hit.distance <= maxDistance && (!any || hit.distance < hitInfo.distance)) { hitInfo = hit; any = true; }
            return any;
        }
    }
}
