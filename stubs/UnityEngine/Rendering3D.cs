// Stand-in for the Unity engine: meshes, renderers, materials, shaders, lights, render textures and the built-in primitives, as holders that keep what is set. Nothing is drawn; bounds are computed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    /// <summary>Vertex data and sub-meshes of triangles; the getters hand out copies, as the engine does.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        readonly Vector2[][] uvs = new Vector2[8][];
        List<int[]> subMeshes = new() { new int[0] };
        public Mesh() { }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])(uvs[0] ?? new Vector2[0]).Clone(); set => uvs[0] = (Vector2[])value?.Clone(); }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes = new() { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); } }
        public int subMeshCount { get => subMeshes.Count; set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 0 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); } }
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;
        /// <summary>
        /// Always reports Triangles once the index is in range. Unity returns the topology the
        /// sub-mesh was given, for example by SetIndices with Lines or Points.
        /// </summary>
        public MeshTopology GetTopology(int submesh) { _ = subMeshes[submesh]; return MeshTopology.Triangles; }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(verts); }
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => cols = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ToArray();
        /// <summary>
        /// A sub-mesh index past the end grows subMeshCount here. Unity instead reports an error
        /// for an out-of-range sub-mesh and leaves the mesh unchanged.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; subMeshes[submesh] = triangles.ToArray(); RecalculateBounds(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0]; foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
        }
        /// <summary>Each vertex gets the normalized sum of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            foreach (var s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var n = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    sum[s[i]] += n; sum[s[i + 1]] += n; sum[s[i + 2]] += n;
                }
            norms = sum.Select(n => n.normalized).ToArray();
        }
        /// <summary>Tangents from the first UV channel per triangle, made orthogonal to the normals.</summary>
        public void RecalculateTangents()
        {
            var tan = new Vector3[verts.Length]; var uv0 = uvs[0];
            if (uv0 != null && uv0.Length == verts.Length)
                foreach (var s in subMeshes)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a]; Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        float det = d1.x * d2.y - d2.x * d1.y; if (MathF.Abs(det) < 1e-12f) continue;
                        var t = (e1 * d2.y - e2 * d1.y) / det; tan[a] += t; tan[b] += t; tan[c] += t;
                    }
            tans = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var n = i < norms.Length ? norms[i] : Vector3.up; var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t.sqrMagnitude == 0) t = Vector3.Cross(n, MathF.Abs(n.x) < .9f ? Vector3.right : Vector3.up).normalized;
                tans[i] = new Vector4(t.x, t.y, t.z, 1);
            }
        }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            List<Vector3> v = new(), n = new(); List<Vector2> uv0 = new(); List<Color> c = new(); List<int[]> subs = new(); List<int> merged = new();
            foreach (var part in combine)
            {
                var m = part.mesh; if (m is null) continue;
                int offset = v.Count; var matrix = useMatrices ? part.transform : Matrix4x4.identity;
                v.AddRange(m.verts.Select(p => matrix.MultiplyPoint3x4(p)));
                n.AddRange(m.norms.Length == m.verts.Length ? m.norms.Select(d => matrix.MultiplyVector(d).normalized) : m.verts.Select(_ => Vector3.zero));
                uv0.AddRange(m.uvs[0]?.Length == m.verts.Length ? m.uvs[0] : m.verts.Select(_ => Vector2.zero));
                c.AddRange(m.cols.Length == m.verts.Length ? m.cols : m.verts.Select(_ => Color.white));
                var indices = m.subMeshes[Math.Clamp(part.subMeshIndex, 0, m.subMeshes.Count - 1)].Select(i => i + offset).ToArray();
                if (mergeSubMeshes) merged.AddRange(indices); else subs.Add(indices);
            }
            verts = v.ToArray(); norms = n.ToArray(); uvs[0] = uv0.ToArray(); cols = c.ToArray();
            subMeshes = mergeSubMeshes || subs.Count == 0 ? new() { merged.ToArray() } : subs;
            RecalculateBounds();
        }
        internal void CopyFrom(Mesh m, Vector3 scale)
        {
            verts = m.verts.Select(p => Vector3.Scale(p, scale)).ToArray(); norms = m.norms; tans = m.tans; cols = m.cols; indexFormat = m.indexFormat;
            subMeshes = m.subMeshes.Select(s => (int[])s.Clone()).ToList(); for (int i = 0; i < uvs.Length; i++) uvs[i] = m.uvs[i];
            RecalculateBounds();
        }
        internal override Object CloneAsset() { var copy = new Mesh(); copy.CopyFrom(this, Vector3.one); copy.bounds = bounds; return copy; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    /// <summary>Keeps its materials and property blocks; bounds are its local bounds carried through the transform.</summary>
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        readonly HashSet<Material> instances = new();
        Bounds? setBounds;
        internal MaterialPropertyBlock properties = new();
        internal readonly Dictionary<int, MaterialPropertyBlock> materialProperties = new();
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = mats.Length == 0 ? new Material[1] : (Material[])mats.Clone(); mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>Per-renderer copies of the shared materials, made on first use, as the engine does.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] && !instances.Contains(mats[i])) { mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" }; instances.Add(mats[i]); }
                return (Material[])mats.Clone();
            }
            set { mats = (Material[])(value ?? new Material[0]).Clone(); foreach (var m in mats) if (m) instances.Add(m); }
        }
        public Bounds bounds
        {
            get
            {
                if (setBounds is { } fixedBounds) return fixedBounds;
                if (LocalBounds() is not { } local) return new Bounds(transform.position, Vector3.zero);
                return WorldSpace ? local : Transformed(transform, local);
            }
            set => setBounds = value;
        }
        internal virtual Bounds? LocalBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
        internal virtual bool WorldSpace => false;
        internal static Bounds Transformed(Transform t, Bounds local)
        {
            Vector3 lo = local.min, hi = local.max; var b = new Bounds(t.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return b;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(this.properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { this.properties = new MaterialPropertyBlock(); if (properties != null) this.properties.CopyFrom(properties); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { var block = new MaterialPropertyBlock(); if (properties != null) block.CopyFrom(properties); materialProperties[materialIndex] = block; }
        internal override void CloneFrom(Component source, Func<Object, Object> remap) { var r = (Renderer)source; setBounds = r.setBounds; properties.CopyFrom(r.properties); foreach (var p in r.materialProperties) SetPropertyBlock(p.Value, p.Key); }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds? LocalBounds() => sharedMesh?.bounds;
        /// <summary>Nothing is skinned: the baked mesh is the shared mesh, scaled by the transform when asked.</summary>
        public void BakeMesh(Mesh mesh, bool useScale) { if (sharedMesh is not null && mesh is not null) mesh.CopyFrom(sharedMesh, useScale ? transform.lossyScale : Vector3.one); }
    }
    public sealed class SpriteRenderer : Renderer { public Sprite sprite { get; set; } internal override Bounds? LocalBounds() => sprite ? sprite.bounds : null; }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = { Vector3.zero, Vector3.forward };
        float start = 1, end = 1;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get => start; set { start = value; curve = null; } }
        public float endWidth { get => end; set { end = value; curve = null; } }
        AnimationCurve curve;
        public AnimationCurve widthCurve { get => curve ?? AnimationCurve.Linear(0, start, 1, end); set { curve = value; if (value != null) { start = value.Evaluate(0); end = value.Evaluate(1); } } }
        public float widthMultiplier { get; set; } = 1;
        internal override bool WorldSpace => useWorldSpace;
        internal override Bounds? LocalBounds() { if (points.Length == 0) return null; var b = new Bounds(points[0], Vector3.zero); foreach (var p in points) b.Encapsulate(p); return b; }
        internal override void CloneFrom(Component source, Func<Object, Object> remap) { base.CloneFrom(source, remap); var l = (LineRenderer)source; points = (Vector3[])l.points.Clone(); start = l.start; end = l.end; curve = l.curve; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        /// <summary>
        /// The bounds are a zero-size box at the transform's position, whatever the trail has
        /// covered. Unity's trail bounds span the points the trail has emitted.
        /// </summary>
        internal override Bounds? LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; }
        public float characterSize { get; set; } = 1;
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0; }
    }
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        internal int forced = -1;
        public int lodCount => lods.Length;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] lods) => this.lods = (LOD[])(lods ?? new LOD[0]).Clone();
        public void ForceLOD(int index) => forced = index;
        /// <summary>
        /// Does nothing here. Unity recomputes the group's reference point and size from the bounds
        /// of its renderers.
        /// </summary>
        public void RecalculateBounds() { }
        internal override void CloneFrom(Component source, Func<Object, Object> remap) { var g = (LODGroup)source; forced = g.forced; lods = g.lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.Select(r => (Renderer)remap(r)).ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray(); }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        Shader() { }
        /// <summary>Any name is found: the stand-in has every shader, one object per name.</summary>
        public static Shader Find(string name) { if (name == null) return null; if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name }; return s; }
        /// <summary>
        /// Always true. Unity reports false when the shader cannot run on the current hardware.
        /// </summary>
        public bool isSupported => true;
    }

    /// <summary>Properties, keywords and tags kept in dictionaries; color is _Color and mainTexture _MainTex, as for the built-in shaders.</summary>
    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new();
        internal readonly HashSet<string> keywords = new();
        internal readonly Dictionary<string, string> tags = new();
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; values["_Color"] = Color.white; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var p in source.values) values[p.Key] = p.Value; keywords.UnionWith(source.keywords); foreach (var t in source.tags) tags[t.Key] = t.Value;
        }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// The setter writes zero into the offset half of _MainTex_ST. Unity keeps the current
        /// offset when only the scale is set. For example, an offset of (0.5, 0) is lost after
        /// mainTextureScale = (2, 2).
        /// </summary>
        public Vector2 mainTextureScale { get => values.TryGetValue("_MainTex_ST", out var v) && v is Vector4 st ? new Vector2(st.x, st.y) : Vector2.one; set => values["_MainTex_ST"] = new Vector4(value.x, value.y, 0, 0); }
        /// <summary>
        /// With no queue set this gives Geometry (2000) for every shader. Unity falls back to the
        /// queue declared by the material's shader, such as 3000 for a transparent one.
        /// </summary>
        public int renderQueue { get => queue >= 0 ? queue : (int)RenderQueue.Geometry; set => queue = value; }
        /// <summary>
        /// True only for names set on this material, plus _Color from the Shader constructor. Unity
        /// answers true for every property the shader declares, even one never set.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : new Color(0, 0, 0, 0);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        internal override Object CloneAsset() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public MaterialPropertyBlock() { }
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); foreach (var p in other.values) values[p.Key] = p.Value; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public float shadowBias { get; set; } = .05f;
        public float shadowNormalBias { get; set; } = .4f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
    }

    public sealed class RenderSettings : Object
    {
        RenderSettings() { }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new(.212f, .227f, .259f);
        public static Color ambientSkyColor { get; set; } = new(.212f, .227f, .259f);
        public static Color ambientEquatorColor { get; set; } = new(.114f, .125f, .133f);
        public static Color ambientGroundColor { get; set; } = new(.047f, .043f, .035f);
        public static float ambientIntensity { get; set; } = 1;
        public static bool fog { get; set; }
        public static float reflectionIntensity { get; set; } = 1;
        public static Cubemap customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
    }

    public sealed class QualitySettings : Object { QualitySettings() { } public static float shadowDistance { get; set; } = 150; }

    public class RenderTexture : Texture
    {
        int w, h;
        public RenderTexture(int width, int height, int depth) { w = width; h = height; this.depth = depth; }
        public static RenderTexture active { get; set; }
        public override int width { get => w; set => w = value; }
        public override int height { get => h; set => h = value; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTextureFormat format { get; set; } = RenderTextureFormat.ARGB32;
        public void Release() { }
        /// <summary>
        /// Each call builds a new texture and nothing is pooled. Unity may hand back a texture
        /// released earlier with matching settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new(width, height, depthBuffer) { format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format };
        /// <summary>
        /// The texture is not returned to any pool and stays as it was. Unity makes it available
        /// for reuse by later GetTemporary calls.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain) { this.width = width; height = width; }
        public void SetPixels(Color[] colors, CubemapFace face) => faces[(int)face] = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Graphics
    {
        /// <summary>
        /// Neither Blit overload copies pixels or runs the material, so the destination keeps
        /// whatever it held. In Unity, Blit draws the source into the destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    /// <summary>GameObject.CreatePrimitive: the engine's primitive shapes as low-poly meshes of the same size, with the default material and matching collider.</summary>
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new();
        static Material standard;
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!meshes.TryGetValue(type, out var mesh) || !mesh) meshes[type] = mesh = Build(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (!standard) standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = standard;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule or PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
        /// <summary>A grid of (nu+1)x(nv+1) vertices; triangles face where Cross(d/dv, d/du) points.</summary>
        static void Grid(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri, int nu, int nv, Func<int, int, (Vector3 p, Vector3 normal)> at)
        {
            int start = v.Count;
            for (int i = 0; i <= nu; i++) for (int j = 0; j <= nv; j++) { var (p, normal) = at(i, j); v.Add(p); n.Add(normal); uv.Add(new Vector2(i / (float)nu, j / (float)nv)); }
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++)
                {
                    int a = start + i * (nv + 1) + j, b = a + 1, d = a + nv + 1, c = d + 1;
                    tri.AddRange(new[] { a, b, c, a, c, d });
                }
        }
        static Mesh Build(PrimitiveType type)
        {
            List<Vector3> v = new(), n = new(); List<Vector2> uv = new(); List<int> tri = new();
            const int around = 24;
            static (Vector3, Vector3) Ring(int i, float angle, float radius, float y, Vector3 offset)
            {
                float phi = i * MathF.PI * 2 / around; var dir = new Vector3(MathF.Cos(phi) * MathF.Cos(angle), MathF.Sin(angle), MathF.Sin(phi) * MathF.Cos(angle));
                return (dir * radius + offset + new Vector3(0, y, 0), dir);
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var up = f.y == 0 ? Vector3.up : Vector3.forward; var side = Vector3.Cross(f, up);
                        Grid(v, n, uv, tri, 1, 1, (i, j) => (f * .5f + side * (i - .5f) + up * (j - .5f), f));
                    }
                    break;
                case PrimitiveType.Quad: Grid(v, n, uv, tri, 1, 1, (i, j) => (new Vector3(i - .5f, j - .5f, 0), Vector3.back)); break;
                case PrimitiveType.Plane: Grid(v, n, uv, tri, 10, 10, (i, j) => (new Vector3(i - 5f, 0, j - 5f), Vector3.up)); break;
                case PrimitiveType.Sphere: Grid(v, n, uv, tri, around, 12, (i, j) => Ring(i, (j / 12f - .5f) * MathF.PI, .5f, 0, Vector3.zero)); break;
                case PrimitiveType.Capsule: Grid(v, n, uv, tri, around, 15, (i, j) => j <= 7 ? Ring(i, (j / 7f - 1) * MathF.PI / 2, .5f, -.5f, Vector3.zero) : Ring(i, (j - 8) / 7f * MathF.PI / 2, .5f, .5f, Vector3.zero)); break;
                default:
                    Grid(v, n, uv, tri, around, 1, (i, j) => { var (p, d) = Ring(i, 0, .5f, 0, Vector3.zero); return (p + new Vector3(0, j * 2 - 1, 0), d); });
                    Grid(v, n, uv, tri, around, 1, (i, j) => (j == 0 ? Ring(i, 0, .5f, 1, Vector3.zero).Item1 : Vector3.up, Vector3.up));
                    Grid(v, n, uv, tri, around, 1, (i, j) => (j == 1 ? Ring(i, 0, .5f, -1, Vector3.zero).Item1 : Vector3.down, Vector3.down));
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateTangents();
            return mesh;
        }
    }
}
