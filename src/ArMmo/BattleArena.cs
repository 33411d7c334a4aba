/*
 * Builds a self-contained battle scene far from the AR world and hands rendering over to it.
 * Initialize disables the given world camera and every enabled AR session, AR camera manager and
 * light it finds, and saves the global ambient and fog settings. It then creates a camera,
 * materials, primitives and two lights that are all tied to layer 30. Objects show in that camera
 * only after Include moves them onto the layer. Frame aims the camera at a bounds, and LateUpdate
 * re-aims it when the aspect changes. OnDestroy restores the saved settings and frees the
 * generated meshes and materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace ArMmo
{
    public sealed class BattleArena : MonoBehaviour
    {
        /// <summary>
        /// Null until Initialize creates it. Frame and LateUpdate read it, so Initialize must run
        /// before Frame.
        /// </summary>
        public Camera Camera { get; private set; }
        /// <summary>
        /// World position of the arena root, which is (1000, 0, 1000) once Initialize has moved it.
        /// Reframe measures the camera distance back from its z.
        /// </summary>
        public Vector3 Spawn => transform.position;
        /// <summary>
        /// The world camera and its enabled state at Initialize, put back in OnDestroy.
        /// </summary>
        private Camera previous;
        private bool cameraWasEnabled;
        /// <summary>
        /// Global render settings captured before Initialize overwrites them, and restored in
        /// OnDestroy.
        /// </summary>
        private Color ambient;
        private UnityEngine.Rendering.AmbientMode ambientMode;
        private bool fog;
        /// <summary>
        /// Materials created at runtime are not freed with the GameObjects, so OnDestroy destroys
        /// them from this list.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Holds only the behaviours this arena turned off, so OnDestroy re-enables those and
        /// leaves already-disabled ones alone.
        /// </summary>
        private readonly List<Behaviour> suspended = new List<Behaviour>();
        /// <summary>
        /// One layer is shared by every arena object, the arena camera's culling mask and both
        /// arena lights.
        /// </summary>
        private const int Layer = 30;
        /// <summary>
        /// Bounds last passed to Frame. framed stays false until the first call, so LateUpdate does
        /// nothing before then.
        /// </summary>
        private Bounds subject;
        private bool framed;
        private float lastAspect;

        /// <summary>
        /// Stores the bounds and places the camera at once. Later aspect changes re-run the same
        /// computation from LateUpdate.
        /// </summary>
        public void Frame(Bounds bounds)
        {
            subject = bounds;
            framed = true;
            Reframe();
        }

        void LateUpdate()
        {
            // The 0.001 threshold ignores float noise, so the camera moves only on a real aspect
            // change.
            if (framed && Mathf.Abs(Camera.aspect - lastAspect) > 0.001f) Reframe();
        }

        void Reframe()
        {
            lastAspect = Camera.aspect;
            // vertical is the tangent of half the vertical field of view. The distance is the
            // largest of a 5.5 floor, a height fit and a width fit, where the width fit uses the
            // aspect floored at 0.3. At 42 degrees, vertical is about 0.384. A 2 by 3 subject at
            // aspect 1.5 gives 2 / (0.58 * 0.384) ≈ 8.98 against 3 / (1.56 * 0.384 * 1.5) ≈ 3.34,
            // so the distance is 8.98.
            float vertical = Mathf.Tan(Camera.fieldOfView * Mathf.Deg2Rad / 2f);
            float distance = Mathf.Max(5.5f, subject.size.y / (0.58f * vertical),
                subject.size.x / (1.56f * vertical * Mathf.Max(0.3f, lastAspect)));
            // x and height follow the subject, but z is measured back from the arena spawn, not
            // from the subject centre.
            Camera.transform.position = new Vector3(subject.center.x,
                subject.center.y + 1.2f, Spawn.z - distance);
            // The aim point sits below the centre by 0.3 of the half-height visible at that
            // distance, which raises the subject in the frame.
            Camera.transform.LookAt(subject.center - Vector3.up * (distance * vertical * 0.3f));
        }

        public void Initialize(Camera worldCamera)
        {
            previous = worldCamera;
            // Unity's bool conversion treats a null or destroyed camera as false. Such a camera
            // records false and is skipped here and in OnDestroy.
            cameraWasEnabled = previous && previous.enabled;
            if (previous) previous.enabled = false;
            foreach (var session in Object.FindObjectsByType<ARSession>(FindObjectsSortMode.None))
                Suspend(session);
            foreach (var manager in Object.FindObjectsByType<ARCameraManager>(FindObjectsSortMode.None))
                Suspend(manager);
            // Lights are collected before the arena lights are created at the end, so the arena's
            // own lights are never suspended.
            foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                Suspend(light);
            // Saved before the writes below so OnDestroy can put the scene's ambient and fog back.
            ambient = RenderSettings.ambientLight;
            ambientMode = RenderSettings.ambientMode;
            fog = RenderSettings.fog;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.30f, 0.38f, 0.35f);
            RenderSettings.fog = false;
            // The root moves before any child is made. Children are parented with local
            // coordinates, so everything below lands around (1000, 0, 1000).
            transform.position = new Vector3(1000f, 0f, 1000f);

            var camera = new GameObject("Arena camera");
            camera.transform.SetParent(transform, false);
            Camera = camera.AddComponent<Camera>();
            Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.backgroundColor = new Color(0.055f, 0.105f, 0.115f);
            // The camera clears to a solid colour and renders only the arena layer, so objects on
            // other layers never appear in it.
            Camera.cullingMask = 1 << Layer;
            Camera.nearClipPlane = 0.1f;
            Camera.farClipPlane = 60f;
            Camera.fieldOfView = 42f;
            camera.transform.localPosition = new Vector3(0, 1.65f, -6.5f);
            // LookAt takes a world point, which is why the already-moved spawn position is used.
            camera.transform.LookAt(Spawn + Vector3.up * 0.65f);

            // Every piece uses these through sharedMaterial, so no per-renderer copies are made.
            var grass = Mat(new Color(0.16f, 0.23f, 0.14f));
            var dirt = Mat(new Color(0.30f, 0.25f, 0.16f));
            var stone = Mat(new Color(0.28f, 0.32f, 0.30f));
            var trunk = Mat(new Color(0.17f, 0.12f, 0.08f));
            var canopy = Mat(new Color(0.075f, 0.19f, 0.13f));
            var gold = Mat(new Color(0.38f, 0.30f, 0.16f));
            // Unity's cylinder primitive is 2 units tall. The floor's 0.15 y scale makes a 0.3
            // slab from y -0.33 to -0.03, and the clearing spans -0.05 to 0 with radius 3.5.
            Shape(PrimitiveType.Cylinder, "Forest floor", new Vector3(0, -0.18f, 2f), new Vector3(32, 0.15f, 32), grass);
            Shape(PrimitiveType.Cylinder, "Battle clearing", new Vector3(0, -0.025f, 0), new Vector3(7, 0.025f, 7), dirt);
            // Sixteen stones sit 22.5 degrees apart at radius 3.8, just outside the clearing edge.
            // For i = 4 the angle is pi/2, giving (3.8, 0.12, 0).
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI * 2f / 16f;
                var stoneObject = Shape(PrimitiveType.Sphere, "Boundary stone",
                    new Vector3(Mathf.Sin(angle) * 3.8f, 0.12f, Mathf.Cos(angle) * 3.8f),
                    new Vector3(0.65f, 0.40f, 0.5f), stone);
                // Per-index Euler angles tilt each stone differently without randomness, so the
                // layout is the same every time.
                stoneObject.transform.localRotation = Quaternion.Euler(i * 17f, i * 43f, 0);
            }
            for (int i = 0; i < 18; i++)
            {
                // Angles run from -0.8 pi at i = 0 to 0.8 pi at i = 17. The 18 trees therefore
                // cover a 288 degree arc and leave a 72 degree gap toward -z, the side the camera
                // starts on. Radius cycles through 7, 8 and 9, and height through 3.4, 3.95, 4.5
                // and 5.05.
                float angle = i / 17f * Mathf.PI * 1.6f - Mathf.PI * 0.8f;
                float radius = 7f + i % 3;
                Vector3 position = new Vector3(Mathf.Sin(angle) * radius, 0, Mathf.Cos(angle) * radius + 3);
                float height = 3.4f + (i % 4) * 0.55f;
                // With the 2-unit cylinder, a y scale of 0.4 height centred at 0.4 height runs the
                // trunk from the ground to 0.8 height. For height 3.4 that is 0 to 2.72.
                Shape(PrimitiveType.Cylinder, "Pine trunk", position + Vector3.up * height * 0.4f,
                    new Vector3(0.30f, height * 0.4f, 0.30f), trunk);
                // Three tiers start at 0.35 height and rise 0.75 each, with radii 1.4, 1.15 and
                // 0.9 and a height of 2.1, so they overlap one another.
                for (int layer = 0; layer < 3; layer++)
                    Cone(position + Vector3.up * (height * 0.35f + layer * 0.75f),
                        1.4f - layer * 0.25f, 2.1f, canopy);
            }
            // side takes only -1 and 1, which mirrors a gate post at x = ±2.7, z = 3.
            for (int side = -1; side <= 1; side += 2)
            {
                Shape(PrimitiveType.Cube, "Ruined gate base", new Vector3(side * 2.7f, 0.2f, 3),
                    new Vector3(1, 0.4f, 1), stone);
                // Blocks 0.58 tall are centred at 0.6, 1.25 and 1.9. The first sinks into the
                // base, which tops out at 0.4, and the others leave 0.07 gaps.
                for (int level = 0; level < 3; level++)
                    Shape(PrimitiveType.Cube, "Weathered pillar", new Vector3(side * 2.7f, 0.6f + level * 0.65f, 3),
                        new Vector3(0.68f, 0.58f, 0.68f), stone);
                // The pillar front face is at z = 3 - 0.34 = 2.66, so this 0.02-deep inset centred
                // at 2.65 rests on the camera-facing side.
                Shape(PrimitiveType.Cube, "Aged gold inset", new Vector3(side * 2.7f, 1.25f, 2.65f),
                    new Vector3(0.16f, 0.5f, 0.02f), gold);
            }
            // Both lights are directional, so only their rotations matter.
            Light("Warm canopy light", new Color(1f, 0.84f, 0.59f), 1.15f, new Vector3(40, -35, 0), LightShadows.Soft);
            Light("Cool forest rim", new Color(0.4f, 0.75f, 0.85f), 0.7f, new Vector3(30, 155, 0), LightShadows.None);
        }

        void Suspend(Behaviour b)
        {
            // Already-disabled behaviours are skipped, so they are never re-enabled later.
            if (!b.enabled) return;
            b.enabled = false;
            suspended.Add(b);
        }
        Material Mat(Color color)
        {
            // Shader.Find runs on each call. A glossiness of 0.08 keeps surfaces mostly matte.
            var material = new Material(Shader.Find("Standard"));
            material.color = color;
            material.SetFloat("_Glossiness", 0.08f);
            materials.Add(material);
            return material;
        }
        GameObject Shape(PrimitiveType type, string name, Vector3 p, Vector3 size, Material material)
        {
            var o = GameObject.CreatePrimitive(type);
            o.name = name;
            o.transform.SetParent(transform, false);
            o.transform.localPosition = p;
            o.transform.localScale = size;
            o.layer = Layer;
            // The primitive's built-in collider is removed. Destroy takes effect at the end of the
            // frame.
            Destroy(o.GetComponent<Collider>());
            o.GetComponent<MeshRenderer>().sharedMaterial = material;
            return o;
        }
        void Cone(Vector3 p, float radius, float height, Material material)
        {
            // Builds an open 8-sided cone with no base cap. Each side is its own triangle of base
            // vertex, apex and next base vertex. No vertex is shared, so RecalculateNormals gives
            // flat facets. Every call makes a new Mesh, and its name is what OnDestroy matches to
            // free it.
            var o = new GameObject("Pine canopy", typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(transform, false);
            o.transform.localPosition = p;
            o.layer = Layer;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            const int sides = 8;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides;
                float a1 = (i + 1) * Mathf.PI * 2f / sides;
                int at = vertices.Count;
                vertices.Add(new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius));
                vertices.Add(Vector3.up * height);
                vertices.Add(new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius));
                triangles.AddRange(new[] { at, at + 1, at + 2 });
            }
            var mesh = new Mesh { name = "Faceted canopy" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            o.GetComponent<MeshFilter>().sharedMesh = mesh;
            o.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
        void Light(string name, Color color, float intensity, Vector3 rotation, LightShadows shadows)
        {
            var o = new GameObject(name);
            o.transform.SetParent(transform, false);
            o.transform.localEulerAngles = rotation;
            var light = o.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = shadows;
            // The mask keeps these lights from affecting anything off the arena layer.
            light.cullingMask = 1 << Layer;
        }

        public void Include(GameObject o)
        {
            // Moves the object and every descendant, inactive ones included, onto the arena layer
            // so the arena camera and lights reach them. OnDestroy does not move them back.
            foreach (var t in o.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
        }

        void OnDestroy()
        {
            if (previous) previous.enabled = cameraWasEnabled;
            // if (b) skips behaviours destroyed while the arena was up.
            foreach (var b in suspended) if (b) b.enabled = true;
            RenderSettings.ambientLight = ambient;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.fog = fog;
            // Canopy meshes were never stored, so they are found by name among the children. The
            // built-in primitive meshes are not matched and are left alone.
            foreach (var filter in GetComponentsInChildren<MeshFilter>())
                if (filter.sharedMesh && filter.sharedMesh.name == "Faceted canopy")
                    Destroy(filter.sharedMesh);
            foreach (var material in materials) Destroy(material);
        }
    }
}
