/*
 * Builds a review scene under this component: a child named "Review instances" holds optional
 * reference objects and a square grid of candidate prefab copies, with their scripts, colliders
 * and root motion turned off. Rebuild recreates that child from the inspector fields, then
 * reapplies the forced LOD and walking state, resets frame statistics and recomputes the stats
 * text. Update samples unscaled frame times after a one-second warmup and recomputes the mean and
 * 95th percentile about once per second. OnGUI draws those figures and routes its buttons to the
 * zoom, LOD, population, animation and candidate-cycling methods. The candidates list holds only
 * grid copies, so references are never rotated, LOD-forced or triggered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Quarador.AssetReview
{
    /// <summary>
    /// Debug-only bench for asset candidates. It uses the production
    /// orthographic angle; the copy count makes load comparisons repeatable.
    /// </summary>
    public sealed class QuaradorAssetReview : MonoBehaviour
    {
        public const float CloseZoom = 6.8f, NormalZoom = 10.2f, FarZoom = 13.6f;
        public Camera ReviewCamera;
        public GameObject[] Choices = Array.Empty<GameObject>();
        public GameObject CandidatePrefab;
        public GameObject PlayerReference, TreeReference, CivicReference;
        [Range(1, 144)] public int Copies = 1;
        [Range(.1f, 5)] public float CandidateScale = 1;
        public bool ShowReferences = true, AnimateWalking;
        public bool ShowOverlay = true;
        public int ForcedLOD = -1;
        public string Status = "";
        Transform instances;
        readonly List<GameObject> candidates = new List<GameObject>();
        void Start()
        {
            Rebuild();
        }
        public void Rebuild()
        {
            // Remove the previous instances child immediately.
            Transform oldGround = transform.Find("Review instances");
            // Deactivating hides the old set at once, because in play mode Destroy only takes
            // effect at the end of the frame.
            if (oldGround) { oldGround.gameObject.SetActive(false); Remove(oldGround.gameObject); }
            candidates.Clear();
            instances = new GameObject("Review instances").transform;
            instances.SetParent(transform, false);
            // The Range attribute only limits the Inspector, so values set from code are clamped
            // here too.
            Copies = Mathf.Clamp(Copies, 1, 144);
            if (ShowReferences)
            {
                Add(PlayerReference, new Vector3(-3, 0, -1), 1.15f, false, "Player reference");
                Add(TreeReference, new Vector3(-6, 0, 3), 1, false, "Tree reference");
                Add(CivicReference, new Vector3(5, 0, -3), 1, false, "Civic reference");
            }
            // Columns are the rounded-up square root of the count: 16 copies give 4 columns, 144
            // give 12 and 10 give 4.
            int columns = Mathf.CeilToInt(Mathf.Sqrt(Copies));
            for (int i = 0; i < Copies; i++)
            {
                // A single copy sits 1.5 to the side of the origin. Otherwise copies are 2.2 apart
                // and centred on the column count: with 4 columns, i = 0 gives (0 - 1.5) * 2.2 =
                // -3.3 and i = 3 gives 3.3.
                float x = Copies == 1 ? 1.5f : (i % columns - (columns - 1) * 0.5f) * 2.2f;
                // Rows use the same centring offset as columns, so 10 copies in 4 columns and 3
                // rows land at z = -3.3, -1.1 and 1.1.
                float z = Copies == 1 ? 0 : (i / columns - (columns - 1) * 0.5f) * 2.2f;
                GameObject copy = Add(CandidatePrefab, new Vector3(x, 0, z), CandidateScale, true, "Candidate " + (i + 1));
                // Add returns null when no prefab is assigned, so an empty slot adds nothing to
                // the list.
                if (copy) candidates.Add(copy);
            }
            // Frame samples are cleared and the warmup clock restarts, so timings from the
            // previous population never mix with the new one.
            SetLOD(ForcedLOD); SetWalking(AnimateWalking); frameSamples.Clear(); sampleClock = 0; frameMean = frameP95 = 0; RefreshStats();
        }
        /// <summary>
        /// Instantiates under the current instances root, names the copy "label - prefab name",
        /// keeps the prefab's own rotation and multiplies its scale. A missing prefab yields null.
        /// </summary>
        GameObject Add(GameObject prefab, Vector3 position, float scale, bool candidate, string label)
        {
            if (!prefab) return null;
            GameObject instance = Instantiate(prefab, instances);
            instance.name = label + " - " + prefab.name;
            instance.transform.localPosition = position;
            instance.transform.localRotation = prefab.transform.localRotation;
            instance.transform.localScale = prefab.transform.localScale * scale;
            // Review instances run no scripts, root motion or collisions.
            foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
            // Components on inactive children are included, so objects that are enabled later
            // still stay inert.
            foreach (Animator animator in instance.GetComponentsInChildren<Animator>(true))
            {
                animator.applyRootMotion = false;
                // Outside play mode the Animator is rebound and evaluated once
                // so the instance shows its pose.
                if (!Application.isPlaying && animator.runtimeAnimatorController)
                {
                    animator.Rebind();
                    animator.Update(0);
                }
            }
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            return instance;
        }
        /// <summary>
        /// Every call snaps the camera back to a fixed pose that does not depend on the zoom. Only
        /// the orthographic size changes, clamped between CloseZoom and FarZoom.
        /// </summary>
        public void SetZoom(float size)
        {
            if (!ReviewCamera) return;
            ReviewCamera.orthographic = true;
            ReviewCamera.orthographicSize = Mathf.Clamp(size, CloseZoom, FarZoom);
            ReviewCamera.transform.rotation = Quaternion.Euler(52, 25, 0);
            // The offset (0, 17, -13.3) is turned by the same 25° yaw as the view, and atan(17 /
            // 13.3) ≈ 52° matches the pitch, so the camera looks at the world origin.
            ReviewCamera.transform.position = Quaternion.Euler(0, 25, 0) * new Vector3(0, 17, -13.3f);
        }
        public void SetLOD(int level)
        {
            // -1 means automatic LOD selection. Higher levels are clamped per group, so level 2 on
            // a two-level group forces LOD1.
            ForcedLOD = level;
            foreach (GameObject copy in candidates)
                foreach (LODGroup group in copy.GetComponentsInChildren<LODGroup>(true))
                    group.ForceLOD(level < 0 ? -1 : Mathf.Min(level, group.lodCount - 1));
            RefreshStats();
        }
        public void SetWalking(bool walking)
        {
            AnimateWalking = walking;
            // Before the first Rebuild there are no instances, but the flag is still stored and
            // Rebuild applies it later.
            if (!instances) return;
            // Unlike SetLOD, this reaches the reference objects too, because it scans everything
            // under the instances root.
            foreach (Animator animator in instances.GetComponentsInChildren<Animator>(true))
                if (animator.runtimeAnimatorController)
                    foreach (AnimatorControllerParameter parameter in animator.parameters)
                        if (parameter.name == "Speed" && parameter.type == AnimatorControllerParameterType.Float) animator.SetFloat("Speed", walking ? 1 : 0);
        }
        /// <summary>
        /// Fires only on candidate animators that declare a Trigger parameter with exactly this
        /// name. Others are left untouched.
        /// </summary>
        public void TriggerAnimation(string parameterName)
        {
            foreach (GameObject copy in candidates)
                foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
                    if (animator.runtimeAnimatorController && animator.parameters.Any(p => p.name == parameterName && p.type == AnimatorControllerParameterType.Trigger))
                        animator.SetTrigger(parameterName);
        }
        /// <summary>
        /// Counts only submeshes with triangle topology, at three indices per triangle, so 36
        /// indices give 12. Line, point and quad submeshes count as zero, and so does a null mesh.
        /// </summary>
        public static long TriangleCount(Mesh mesh)
        {
            if (!mesh) return 0;
            long count = 0;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
                if (mesh.GetTopology(sub) == MeshTopology.Triangles) count += mesh.GetIndexCount(sub) / 3;
            return count;
        }
        // Skinned renderers store their mesh in sharedMesh, not in a
        // MeshFilter; without this, imported characters would report zero geometry.
        public static Mesh RendererMesh(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            // Any other renderer without a MeshFilter returns null, which TriangleCount reports as
            // zero.
            return filter ? filter.sharedMesh : null;
        }
        /// <summary>
        /// Reads the prefab asset rather than the spawned copies, so every figure is per copy and
        /// includes inactive children.
        /// </summary>
        public void RefreshStats()
        {
            if (!CandidatePrefab) { stats = "Assign a prefab or imported FBX in the Inspector."; return; }
            Renderer[] renderers = CandidatePrefab.GetComponentsInChildren<Renderer>(true);
            LODGroup[] groups = CandidatePrefab.GetComponentsInChildren<LODGroup>(true);
            // Slots count every material entry, including empty ones. The next line counts only
            // distinct, non-null materials.
            int slots = renderers.Sum(r => r.sharedMaterials.Length);
            int materials = renderers.SelectMany(r => r.sharedMaterials).Where(m => m).Distinct().Count();
            // Sums every renderer, so all LOD levels are added together. This is the storage total
            // that the overlay warns about.
            long triangles = renderers.Sum(r => TriangleCount(RendererMesh(r)));
            List<string> lines = new List<string> { CandidatePrefab.name, $"{Copies} copies; all stored LOD meshes: {triangles:N0} triangles per copy", $"{renderers.Length} renderers; {slots} material slots; {materials} shared materials" };
            foreach (LODGroup group in groups)
            {
                LOD[] items = group.GetLODs();
                // Each LOD counts its distinct, non-null renderers, so a renderer listed twice in
                // one level is counted once.
                for (int i = 0; i < items.Length; i++) lines.Add($"LOD{i}: {items[i].renderers.Where(r => r).Distinct().Sum(r => TriangleCount(RendererMesh(r))):N0} tris; screen ratio {items[i].screenRelativeTransitionHeight:0.000}");
            }
            if (groups.Length == 0) lines.Add("No LODGroup: LOD buttons leave this asset unchanged.");
            stats = string.Join("\n", lines);
        }
        void Update()
        {
            refreshClock += Time.unscaledDeltaTime;
            sampleClock += Time.unscaledDeltaTime;
            // Samples are taken only after one second since the last Rebuild, and zero-length
            // frames are skipped.
            if (sampleClock > 1 && Time.unscaledDeltaTime > 0) frameSamples.Add(Time.unscaledDeltaTime * 1000);
            // Keeps at most the 600 newest samples by dropping the oldest.
            if (frameSamples.Count > 600) frameSamples.RemoveAt(0);
            if (refreshClock < 1) return;
            refreshClock = 0;
            if (frameSamples.Count > 0)
            {
                frameMean = frameSamples.Average();
                float[] sorted = frameSamples.OrderBy(v => v).ToArray();
                // Nearest-rank percentile: with 600 samples, ceil(570) - 1 = index 569, and a
                // single sample uses index 0.
                frameP95 = sorted[Mathf.Clamp(Mathf.CeilToInt(sorted.Length * .95f) - 1, 0, sorted.Length - 1)];
            }
        }
        void OnGUI()
    {
        if (!ShowOverlay) { if (GUI.Button(new Rect(16, 16, 130, 32), "Show controls")) ShowOverlay = true; return; }
        // Scales the overlay against a 900-pixel-high reference, so a 1080-pixel screen gives 1.2,
        // limited to 0.75–1.4.
        float scale = Mathf.Clamp(Screen.height / 900f, .75f, 1.4f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        // The area height is in scaled units, so the screen height is divided by the scale before
        // the 32-unit margin is taken off.
        GUILayout.BeginArea(new Rect(16, 16, 350, Mathf.Min(790, Screen.height / scale - 32)), GUI.skin.box);
        scroll = GUILayout.BeginScrollView(scroll);
        GUILayout.Label("QUARADOR / ASSET REVIEW");
        if (GUILayout.Button("Hide controls")) ShowOverlay = false;
        GUILayout.Label("Same orthographic camera and Built-in materials as the game.");
        GUILayout.Space(8f);
        GUILayout.Label(stats);
        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Close")) SetZoom(CloseZoom);
        if (GUILayout.Button("Middle")) SetZoom(NormalZoom);
        if (GUILayout.Button("Far")) SetZoom(FarZoom);
        GUILayout.EndHorizontal();
        // The slider is evaluated on every GUI pass, so SetZoom runs continuously and holds the
        // camera in its fixed pose while ReviewCamera is set.
        if (ReviewCamera) SetZoom(GUILayout.HorizontalSlider(ReviewCamera.orthographicSize, CloseZoom, FarZoom));
        GUILayout.Label("Forced candidate detail: " + (ForcedLOD < 0 ? "Auto" : "LOD" + ForcedLOD));
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Auto")) SetLOD(-1);
        for (int i = 0; i < 3; i++) if (GUILayout.Button("LOD" + i)) SetLOD(i);
        GUILayout.EndHorizontal();
        GUILayout.Label("Population (spacing 2.2 tiles)");
        GUILayout.BeginHorizontal();
        foreach (int count in new[] { 1, 16, 64, 144 }) if (GUILayout.Button(count.ToString())) { Copies = count; Rebuild(); }
        GUILayout.EndHorizontal();
        bool references = GUILayout.Toggle(ShowReferences, "Show player, tree and civic references");
        // References are only created inside Rebuild, so toggling them rebuilds the whole scene.
        if (references != ShowReferences) { ShowReferences = references; Rebuild(); }
        bool walking = GUILayout.Toggle(AnimateWalking, "Animate Walk / Speed");
        if (walking != AnimateWalking) SetWalking(walking);
        GUILayout.BeginHorizontal();
        foreach (string trigger in new[] { "Attack", "Hit", "Shoot" }) if (GUILayout.Button(trigger)) TriggerAnimation(trigger);
        GUILayout.EndHorizontal();
        // Rotations add up on each press and are lost on the next Rebuild, which spawns fresh
        // copies.
        if (GUILayout.Button("Turn candidates 45 degrees")) foreach (GameObject copy in candidates) copy.transform.Rotate(0, 45, 0);
        if (Choices != null && Choices.Length > 0 && GUILayout.Button("Next existing candidate"))
        {
            // choiceIndex starts at 0, so the first press picks the second entry. With a single
            // entry it stays on index 0.
            choiceIndex = (choiceIndex + 1) % Choices.Length;
            CandidatePrefab = Choices[choiceIndex];
            Rebuild();
        }
        GUILayout.Space(8f);
        GUILayout.Label($"Frame mean: {frameMean:0.0} ms | p95: {frameP95:0.0} ms\nSamples: {frameSamples.Count} (one second warmup)");
        GUILayout.Label("This is wall-clock frame time, including VSync and Editor overhead. Use Profiler + Frame Debugger for CPU/GPU, batches and memory.");
        GUILayout.Label("All-LOD totals are storage complexity, not a rendered-triangle estimate. Dense view is a repeatable stress fixture; profile the populated world too.");
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        }
        /// <summary>
        /// Edit mode does not allow Destroy, so DestroyImmediate is used there.
        /// </summary>
        static void Remove(UnityEngine.Object value) { if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }
        readonly List<float> frameSamples = new List<float>(600);
        string stats = "";
        float sampleClock, frameMean, frameP95, refreshClock;
        int choiceIndex;
        Vector2 scroll;
    }
}
