/*
 * Builds the town's procedural look and the player's floating vitals. A chamfered unit cube is
 * built once and cached, and its vertices are stamped into batches keyed by a group name and an
 * 8-unit grid cell (street tiles, curb stones) or into one mesh per house roof. Batched geometry
 * only appears once FlushVisualBatches turns each batch into a single mesh object under
 * environmentParent and empties the batch table. Walls, lanterns and house trim are placed as
 * separate primitives instead. The same file also sets up scene lighting, screen-space health and
 * mana arcs that follow the player, and a tapered weapon line.
 */
using System.Collections.Generic;
using Quarador.Local;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
public sealed partial class TownPrototype : MonoBehaviour
{
    void SetBattleVisible(bool value)
    {
        // Stores the flag, toggles the dock only if it exists, writes the choice as 1 or 0 and
        // saves at once, then hides the interface hint.
        battleVisible = value;
        if (battleDock) battleDock.gameObject.SetActive(value);
        LocalPreferences.SetInt("quarador.battle.visible", value ? 1 : 0);
        LocalPreferences.Save();
        HideInterfaceHint();
    }

/// <summary>
/// Built on the first call and cached in bevelMesh, so every later call returns the same instance.
/// It spans -0.5 to 0.5 on each axis with a 0.07 chamfer. There are 6 inset face quads, 12 edge
/// quads and 8 corner triangles, each with its own vertices: 24+48+24 = 96 vertices and 44
/// triangles.
/// </summary>
Mesh BeveledCube()
{
    if (bevelMesh) return bevelMesh;
    const float bevel = 0.07f;
    List<Vector3> vertices = new();
    List<int> triangles = new();
    List<Vector2> uvs = new();
    // Builds a point whose components on axes a, b and c are aValue, bValue and cValue; the three indices
    // are always a permutation of 0..2, so every component is set exactly once.
    Vector3 P(int a, float aValue, int b, float bValue, int c, float cValue)
    {
        Vector3 p = Vector3.zero; p[a] = aValue; p[b] = bValue; p[c] = cValue; return p;
    }
    // Every face gets its own vertices and flat normal to restore masonry edges.
    void Face(Vector3[] p)
    {
        // First index of this face's vertices, used as the hub of the triangle fan below.
        int start = vertices.Count;
        // Only the sign of the dot product matters, so the summed corners serve as the direction
        // from the cube's centre. If the winding normal points inward, the points are reversed so
        // the face points outward.
        Vector3 normal = Vector3.Cross(p[1] - p[0], p[2] - p[0]);
        Vector3 center = Vector3.zero; foreach (Vector3 q in p) center += q;
        if (Vector3.Dot(normal, center) < 0f) System.Array.Reverse(p);
        foreach (Vector3 q in p)
        {
            vertices.Add(q);
            // Recomputed after the possible reversal. The UV projection uses the dominant axis:
            // mostly-Y faces take xz, mostly-X faces take zy, and the rest take xy. The +0.5
            // shifts -0.5..0.5 into 0..1.
            Vector3 actualNormal = Vector3.Cross(p[1] - p[0], p[2] - p[0]);
            uvs.Add(Mathf.Abs(actualNormal.y) > Mathf.Max(Mathf.Abs(actualNormal.x), Mathf.Abs(actualNormal.z))
                ? new Vector2(q.x + 0.5f, q.z + 0.5f)
                : Mathf.Abs(actualNormal.x) > Mathf.Abs(actualNormal.z)
                    ? new Vector2(q.z + 0.5f, q.y + 0.5f)
                    : new Vector2(q.x + 0.5f, q.y + 0.5f));
        }
        // Fan triangulation: a quad gives (0,1,2) and (0,2,3), and a corner triangle gives only
        // (0,1,2).
        for (int i = 1; i < p.Length - 1; i++) { triangles.Add(start); triangles.Add(start + i); triangles.Add(start + i + 1); }
    }
    // six faces (+-X outward, +-Y outward, +-Z outward), each inset by the bevel
    for (int a = 0; a < 3; a++)
    {
        // b and c are the two other axes in cyclic order, e.g. a = 1 gives b = 2 and c = 0.
        int b = (a + 1) % 3, c = (a + 2) % 3;
        foreach (int s in new[] { -1, 1 })
        {
            // each face is inset in its two remaining in-plane axes
            Face(new[]
            {
                P(a,s*0.5f, b,-0.5f+bevel, c,-0.5f+bevel), P(a,s*0.5f, b, 0.5f-bevel, c,-0.5f+bevel),
                P(a,s*0.5f, b, 0.5f-bevel, c, 0.5f-bevel), P(a,s*0.5f, b,-0.5f+bevel, c, 0.5f-bevel)
            });
        }
    }
    // twelve edge bevels, one per pair of axes/signs
    for (int i = 0; i < 3; i++) for (int j = i + 1; j < 3; j++)
    {
        // The three axis indices sum to 3, so k is the one left over. For example, i=0 and j=1
        // give k=2.
        int k = 3 - i - j;
        // Each edge quad links the inset borders of two neighbouring faces and spans the inset
        // range along k.
        foreach (int s in new[] { -1, 1 }) foreach (int t in new[] { -1, 1 })
            Face(new[]
            {
                P(i, s*0.5f, j, t*(0.5f - bevel), k,-0.5f+bevel), P(i, s*(0.5f - bevel), j, t*0.5f, k,-0.5f+bevel),
                P(i, s*(0.5f - bevel), j, t*0.5f, k, 0.5f-bevel), P(i, s*0.5f, j, t*(0.5f - bevel), k, 0.5f-bevel)
            });
    }
    // eight corner caps
    foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
        Face(new[] { new Vector3(x*0.5f, y*(0.5f - bevel), z*(0.5f - bevel)),
                     new Vector3(x*(0.5f - bevel), y*0.5f, z*(0.5f - bevel)),
                     new Vector3(x*(0.5f - bevel), y*(0.5f - bevel), z*0.5f) });
    bevelMesh = new Mesh { name = "Quarador chamfered masonry" };
    bevelMesh.SetVertices(vertices); bevelMesh.SetUVs(0, uvs); bevelMesh.SetTriangles(triangles, 0);
    // Normals are recalculated from vertices that no face shares, so shading stays flat per face.
    // Tangents need the UVs set just above.
    bevelMesh.RecalculateNormals(); bevelMesh.RecalculateTangents(); bevelMesh.RecalculateBounds();
    architectureMeshes.Add(bevelMesh);
    return bevelMesh;
}

/// <summary>
/// Appends a transformed cube to the batch for its group and 8-unit cell. For example, group
/// "Street edging" at x=13.2, z=-3 gives floor(1.65)=1 and floor(-0.375)=-1, so the key is "Street
/// edging:1:-1". The material is fixed by the first call for a key, and later mat arguments for
/// that key are ignored. Rotation is about Y only, and tone becomes a grey vertex colour.
/// </summary>
void BatchStone(string group, Vector3 position, Vector3 scale, Material mat, float tone = 1f, float rotation = 0f)
{
    string key = group + ":" + Mathf.FloorToInt(position.x / 8f) + ":" + Mathf.FloorToInt(position.z / 8f);
    if (!visualBatches.TryGetValue(key, out VisualMeshBatch batch)) visualBatches.Add(key, batch = new VisualMeshBatch { material = mat });
    Mesh mesh = BeveledCube();
    Matrix4x4 matrix = Matrix4x4.TRS(position, Quaternion.Euler(0f, rotation, 0f), scale);
    // Cube indices are offset by this count so they point at the vertices appended below.
    int start = batch.vertices.Count;
    Vector3[] vertices = mesh.vertices, normals = mesh.normals;
    Vector2[] uvs = mesh.uv;
    for (int i = 0; i < vertices.Length; i++)
    {
        batch.vertices.Add(matrix.MultiplyPoint3x4(vertices[i]));
        // Normals go through the inverse transpose so that non-uniform scale keeps them
        // perpendicular to the stretched faces.
        batch.normals.Add(matrix.inverse.transpose.MultiplyVector(normals[i]).normalized);
        batch.uvs.Add(uvs[i]); batch.colors.Add(new Color(tone, tone, tone, 1f));
    }
    foreach (int triangle in mesh.triangles) batch.indices.Add(start + triangle);
}

/// <summary>
/// Turns each pending batch into one mesh and one GameObject named after its key. The supplied
/// normals are kept as they are, and only tangents and bounds are recalculated. Shadow casting
/// follows each batch's shadows flag.
/// </summary>
void FlushVisualBatches()
{
    foreach (var pair in visualBatches)
    {
        VisualMeshBatch b = pair.Value;
        // UInt32 indices let a single cell's batch go past 65535 vertices.
        Mesh mesh = new Mesh { name = pair.Key, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(b.vertices); mesh.SetNormals(b.normals); mesh.SetUVs(0, b.uvs); mesh.SetColors(b.colors);
        mesh.SetTriangles(b.indices, 0); mesh.RecalculateTangents(); mesh.RecalculateBounds();
        architectureMeshes.Add(mesh);
        var go = new GameObject(pair.Key, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(environmentParent, false);
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        go.GetComponent<MeshRenderer>().sharedMaterial = b.material;
        go.GetComponent<MeshRenderer>().shadowCastingMode = b.shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    // Clearing means later BatchStone calls start new batches. A second flush with nothing added
    // creates no objects.
    visualBatches.Clear();
}

/// <summary>
/// Deterministic hash of integer coordinates into 0..1: the same x, z and salt always give the same
/// value. It relies on integer multiplication wrapping. The low 16 bits divided by 65535 make both
/// 0 and 1 reachable.
/// </summary>
static float VisualNoise(int x, int z, int salt = 0)
{
    int n = x * 374761393 + z * 668265263 + salt * 1447 + 12345;
    return ((uint)((n ^ (int)((uint)n >> 13)) * 1274126177) & 0xffff) / 65535f;
}

/// <summary>
/// Lays a 1x1 cobbled patch centred on (x,z) as a 9x9 vertex grid (8x8 quads, 128 triangles) in the
/// cell batch that uses the cobble material. Curb stones are added on each side whose neighbour is
/// not an authored road.
/// </summary>
void ModernRoadTile(int x, int z)
{
    string key = "Cobbled street:" + Mathf.FloorToInt(x / 8f) + ":" + Mathf.FloorToInt(z / 8f);
    if (!visualBatches.TryGetValue(key, out VisualMeshBatch b)) visualBatches.Add(key, b = new VisualMeshBatch { material = cobble });
    int start = b.vertices.Count;
    for (int zz = 0; zz <= 8; zz++) for (int xx = 0; xx <= 8; xx++)
    {
        float sx = x - 0.5f + xx / 8f, sz = z - 0.5f + zz / 8f;
        // Perlin noise lifts each vertex between 0.004 and 0.022 above the ground for a slightly
        // uneven surface.
        float w = 0.004f + Mathf.PerlinNoise(sx * 7f, sz * 7f) * 0.018f;
        b.vertices.Add(new Vector3(sx, w, sz)); b.normals.Add(Vector3.up); b.uvs.Add(new Vector2(sx, sz));
        b.colors.Add(Color.white);
    }
    for (int zz = 0; zz < 8; zz++) for (int xx = 0; xx < 8; xx++)
    {
        // The row stride is 9 vertices, so quad (xx,zz) uses i, i+1, i+9 and i+10 as two
        // triangles.
        int i = start + zz * 9 + xx;
        b.indices.AddRange(new[] { i, i + 9, i + 1, i + 1, i + 9, i + 10 });
    }
    foreach (Vector2Int d in new[] { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left })
    {
        // Edging is skipped where the street continues into a neighbouring road.
        if (authoredRoads.Contains(new Vector2Int(x + d.x, z + d.y))) continue;
        // Three stones are placed per open side, 0.47 out from the centre. For d = up, they sit at
        // z+0.47 and x-0.33, x, x+0.33, each 0.32 long along x. Tone varies between 0.95 and 1.05.
        for (int k = -1; k <= 1; k++)
            BatchStone("Street edging", new Vector3(x + d.x * 0.47f + (d.x == 0 ? k * 0.33f : 0), 0.035f, z + d.y * 0.47f + (d.y == 0 ? k * 0.33f : 0)),
                d.x == 0 ? new Vector3(0.32f, 0.13f, 0.15f) : new Vector3(0.15f, 0.13f, 0.32f), curb, 0.95f + VisualNoise(x + k, z, 9) * 0.10f);
    }
}

void ModernWall(int x, int z, bool crypt = false)
{
    // Crypt walls get five courses and a higher coping than the four courses of a town wall.
    float top = crypt ? 1.65f : 1.3f;
    var wall = new GameObject(crypt ? "Crypt masonry" : "Town wall"); wall.transform.SetParent(environmentParent, false);
    // Two columns of stones per course, and odd courses shift 0.10 in x for a staggered bond. Only
    // these stones are parented to the wall object.
    for (int row = 0; row < (crypt ? 5 : 4); row++) for (int side = 0; side < 2; side++)
    {
        float off = row % 2 * 0.10f;
        Shape("Dressed wall stone", PrimitiveType.Cube, new Vector3(x + (side - 0.5f) * 0.48f + off, row * 0.30f + 0.15f, z), new Vector3(0.46f, 0.29f, 0.88f), darkStone).transform.SetParent(wall.transform, true);
    }
    Shape("Weathered coping", PrimitiveType.Cube, new Vector3(x, top, z), new Vector3(1.02f, 0.19f, 0.96f), curb);
    // Battlements appear where (x+z)%3 is 0. With C# remainders, negative sums such as -3 also
    // qualify.
    if (!crypt && (x + z) % 3 == 0) foreach (int s in new[] { -1, 1 }) Shape("Battlement", PrimitiveType.Cube, new Vector3(x + s * 0.29f, top + 0.26f, z), new Vector3(0.32f, 0.38f, 0.82f), stone);
}
/// <summary>
/// Created on first use and cached in ironwork, so every caller shares one material.
/// </summary>
Material WroughtIron()
{
    if (!ironwork)
    {
        ironwork = Mat("Weathered wrought iron", new Color(0.085f, 0.092f, 0.10f));
        ironwork.SetFloat("_Metallic", 0.62f); ironwork.SetFloat("_Glossiness", 0.24f);
    }
    return ironwork;
}

/// <summary>
/// Created once and cached. Blending is One / OneMinusSrcAlpha with premultiplied alpha, depth
/// writes are off, and it draws in the transparent queue.
/// </summary>
Material LanternGlass()
{
    if (!lanternGlass)
    {
        lanternGlass = Mat("Smoke-tinted lantern glass", new Color(0.25f, 0.18f, 0.09f, 0.22f));
        lanternGlass.SetFloat("_Mode", 3f);
        lanternGlass.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        lanternGlass.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        lanternGlass.SetInt("_ZWrite", 0);
        lanternGlass.EnableKeyword("_ALPHAPREMULTIPLY_ON");
        lanternGlass.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }
    return lanternGlass;
}

/// <summary>
/// When PlaceMeshyTest returns true, only MeshyLampLight is added and none of the primitive lantern
/// parts are built.
/// </summary>
void ModernLantern(int x, int z)
{
    if (PlaceMeshyTest("Lamppost", x, z)) { MeshyLampLight(x, z); return; }
    Shape("Lantern stone footing", PrimitiveType.Cube, new Vector3(x, 0.13f, z), new Vector3(0.35f, 0.26f, 0.35f), darkStone);
    Shape("Lantern post", PrimitiveType.Cylinder, new Vector3(x, 1f, z), new Vector3(0.095f, 0.95f, 0.095f), wood);
    Beam("Lantern iron arm", new Vector3(x, 1.92f, z), new Vector3(x + 0.32f, 1.92f, z), 0.055f, WroughtIron());
    // The glass box sits at x+0.28, under the end of the 0.32-long iron arm.
    GameObject lanternBody = Shape("Lantern", PrimitiveType.Cube, new Vector3(x + 0.28f, 1.72f, z), new Vector3(0.20f, 0.28f, 0.20f), LanternGlass());
    foreach (float capY in new[] { 1.55f, 1.89f })
        Shape("Lantern wrought iron rim", PrimitiveType.Cube, new Vector3(x + 0.28f, capY, z), new Vector3(0.25f, 0.06f, 0.25f), WroughtIron());
    foreach (int dx in new[] { -1, 1 }) foreach (int dz in new[] { -1, 1 })
        Shape("Lantern cage", PrimitiveType.Cube, new Vector3(x + 0.28f + dx * 0.105f, 1.72f, z + dz * 0.105f), new Vector3(0.025f, 0.31f, 0.025f), WroughtIron());
    lanternBody.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    WorldFlame(new Vector3(x + 0.28f, 1.6f, z), null, 0.65f);
    // The amber point light reaches 4 units and casts no shadows.
    var light = new GameObject("Lantern amber light").AddComponent<Light>(); light.transform.SetParent(environmentParent, false);
    light.transform.position = new Vector3(x + 0.28f, 1.75f, z); light.type = LightType.Point; light.color = new Color(1f, 0.5f, 0.16f);
    light.intensity = 1.35f; light.range = 4f; light.shadows = LightShadows.None;
    // The seed comes from the cell, for example (4,2) gives 14. Different cells can share a seed:
    // (0,3) and (1,0) both give 3.
    var firelight = light.gameObject.AddComponent<TownFirelight>(); firelight.Light = light; firelight.BaseIntensity = 1.35f; firelight.Seed = x * 3 + z;
}

/// <summary>
/// Dresses the front face of a house, which lies at fz = z - d/2. Door trim is centred on doorX,
/// and the shrub and herb seeds come from the house coordinates, so the same layout repeats on
/// every build.
/// </summary>
void AddHouseModernDetails(string name, int x, int z, int w, int d, int doorX, int doorZ)
{
    float fz = z - d * 0.5f; LayerRoofTiles(x, z, w, d, name);
    HouseSconce(doorX - 0.98f, fz - 0.12f);
    HouseHeraldry(doorX + 0.95f, fz - 0.18f);
    // Foundation stones start 0.26 in from the left edge and step 0.5. For x=0 and w=4 that is
    // -1.74 up to 1.76. Stones within 0.76 of doorX are left out to keep the doorway open.
    for (int course = 0; course < 2; course++) for (float px = x - w * 0.5f + 0.26f; px < x + w * 0.5f; px += 0.50f)
        if (Mathf.Abs(px - doorX) >= 0.76f)
            Shape("Foundation dressed stone", PrimitiveType.Cube, new Vector3(px, 0.18f + course * 0.28f, fz - 0.04f), new Vector3(0.48f, 0.27f, 0.30f), darkStone);
    // Eight quoins per corner, alternating 0.38 and 0.24 wide.
    foreach (int side in new[] { -1, 1 }) for (int step = 0; step < 8; step++)
        Shape("Corner quoin", PrimitiveType.Cube, new Vector3(x + side * (w * 0.5f + 0.01f), 0.20f + step * 0.35f, fz), new Vector3(step % 2 == 0 ? 0.38f : 0.24f, 0.32f, 0.35f), stone);
    for (int d2 = -1; d2 <= 1; d2 += 2) { float jambX = doorX + d2 * 0.69f; for (int step = 0; step < 7; step++)
        Shape("Carved door jamb", PrimitiveType.Cube, new Vector3(jambX, 0.19f + step * 0.32f, fz - 0.18f), new Vector3(0.21f, 0.30f, 0.30f), curb); }
    // Five arch stones peak at the centre: shift 0 sits at 2.56 and shifts of ±2 sit at 2.48.
    for (int shift = -2; shift <= 2; shift++)
        Shape("Stone door arch", PrimitiveType.Cube, new Vector3(doorX + shift * 0.29f, 2.42f + (0.14f - Mathf.Abs(shift) * 0.04f), fz - 0.18f), new Vector3(0.28f, 0.26f, 0.32f), curb);
    foreach (int side in new[] { -1, 1 })
    {
        float px = x + side * w * 0.31f;
        LeafCluster("Facade rosemary shrub", new Vector3(px, 0.31f, fz + 0.10f), new Vector3(0.40f, 0.34f, 0.31f), 260, x * 37 + z * 11 + side, false);
        Shape("Window box", PrimitiveType.Cube, new Vector3(px, 1.14f, fz - 0.30f), new Vector3(1.10f, 0.20f, 0.36f), wood);
        for (int herb = -2; herb <= 2; herb++) LeafCluster("Window herb garden", new Vector3(px + herb * 0.18f, 1.32f, fz - 0.30f), new Vector3(0.15f, 0.13f, 0.12f), 36, x * 19 + z + herb, false);
    }
    Shape("Market side barrel", PrimitiveType.Cylinder, new Vector3(x - w * 0.5f - 0.48f, 0.40f, fz + 0.40f), new Vector3(0.64f, 0.40f, 0.64f), wood);
    foreach (float hoopY in new[] { 0.14f, 0.65f })
        Shape("Barrel iron hoop", PrimitiveType.Cylinder, new Vector3(x - w * 0.5f - 0.48f, hoopY, fz + 0.40f), new Vector3(0.66f, 0.025f, 0.66f), steel);
    Shape("Stacked supply crate", PrimitiveType.Cube, new Vector3(x + w * 0.5f + 0.40f, 0.28f, fz + 0.80f), new Vector3(0.60f, 0.56f, 0.60f), wood);
    Beam("Crate brace", new Vector3(x + w * 0.5f + 0.09f, 0.04f, fz + 0.49f), new Vector3(x + w * 0.5f + 0.70f, 0.52f, fz + 0.49f), 0.065f, wood);
}

/// <summary>
/// Builds a gable of cube tiles on two slopes into one mesh per house, outside the cell batches.
/// The ridge is at 4.42 and each eave sits 1.40 lower.
/// </summary>
void LayerRoofTiles(int x, int z, int w, int d, string houseName)
{
    List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
    List<Vector2> uvs = new List<Vector2>();
    List<Color> colors = new List<Color>();
    List<int> indices = new List<int>();
    Mesh tile = BeveledCube(); Vector3[] tv = tile.vertices, tn = tile.normals; Vector2[] tu = tile.uv;
    float halfLength = w * 0.5f + 0.30f, rise = 1.40f;
    // For w=4 and d=3, halfLength is 2.3, across = ceil(4.79) = 5 and down = ceil(8.69) = 9. That
    // gives 2*5*9 = 90 tiles, or 8640 vertices.
    int across = Mathf.CeilToInt(halfLength / 0.48f), down = Mathf.CeilToInt((d + 0.65f) / 0.42f);
    float normalLength = Mathf.Sqrt(halfLength * halfLength + rise * rise);
    for (int side = -1; side <= 1; side += 2) for (int course = 0; course < across; course++) for (int row = 0; row < down; row++)
    {
        float stagger = row % 2 == 0 ? 0f : 0.14f;
        // Odd rows are pushed 0.14 further down the slope. The clamp keeps staggered tiles from
        // passing the eave.
        float distance = Mathf.Min(halfLength - 0.08f, (course + 0.5f) * halfLength / across + stagger);
        Matrix4x4 matrix = Matrix4x4.TRS(new Vector3(
            x + side * distance,
            4.35f - distance * rise / halfLength + 0.07f,
            z - (d + 0.65f) * 0.5f + (row + 0.5f) * (d + 0.65f) / down),
            Quaternion.Euler(0, 0, -side * Mathf.Atan2(rise, halfLength) * Mathf.Rad2Deg),
            new Vector3(normalLength / across + 0.025f, 0.075f, (d + 0.65f) / down + 0.035f));
        int start = vertices.Count;
        for (int i = 0; i < tv.Length; i++)
        {
            vertices.Add(matrix.MultiplyPoint3x4(tv[i])); normals.Add(matrix.inverse.transpose.MultiplyVector(tn[i]).normalized);
            uvs.Add(tu[i] * 0.12f + new Vector2(0.035f, 0.03f));
            // Brightness varies from 0.86 to 1.08 per tile. The side*83 term keeps the two slopes
            // from sharing a pattern.
            colors.Add(Color.white * (0.86f + VisualNoise(course, row + side * 83, 0) * 0.22f));
        }
        foreach (int t in tile.triangles) indices.Add(start + t);
    }
    Mesh roofMesh = new Mesh { name = "Overlapping slate tiles", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
    roofMesh.SetVertices(vertices); roofMesh.SetNormals(normals); roofMesh.SetUVs(0, uvs); roofMesh.SetColors(colors);
    roofMesh.SetTriangles(indices, 0); roofMesh.RecalculateTangents(); roofMesh.RecalculateBounds();
    architectureMeshes.Add(roofMesh);
    // The tint is chosen by name substring, and "Copper" is checked before "Apothecary".
    Color slate = houseName.Contains("Copper") ? new Color(0.51f, 0.40f, 0.30f) : houseName.Contains("Apothecary") ? new Color(0.41f, 0.49f, 0.42f) : new Color(0.43f, 0.49f, 0.53f);
    Material mat = TownMaterial("Slate", slate, Vector2.one); mat.SetFloat("_Glossiness", 0.20f);
    var go = new GameObject("Overlapping slate roof", typeof(MeshFilter), typeof(MeshRenderer));
    go.transform.SetParent(environmentParent, false);
    go.GetComponent<MeshFilter>().sharedMesh = roofMesh;
    go.GetComponent<MeshRenderer>().sharedMaterial = mat;
}

/// <summary>
/// Needs a child named "Afternoon sun" with a Light. Each call adds another TownAtmosphere
/// component to the camera.
/// </summary>
void ApplyModernLighting()
{
    BuildReflectionSky();
    RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
    RenderSettings.ambientSkyColor = new Color(0.26f, 0.31f, 0.37f); RenderSettings.ambientEquatorColor = new Color(0.20f, 0.23f, 0.25f); RenderSettings.ambientGroundColor = new Color(0.11f, 0.10f, 0.085f); RenderSettings.ambientIntensity = 1f;
    Light sun = transform.Find("Afternoon sun").GetComponent<Light>();
    sun.color = new Color(1f, 0.94f, 0.85f); sun.intensity = 1.50f; sun.shadowStrength = 0.78f; sun.shadowBias = 0.035f; sun.shadowNormalBias = 0.18f; sun.shadowResolution = UnityEngine.Rendering.LightShadowResolution.High;
    sun.transform.rotation = Quaternion.Euler(48f, -38f, 0f);
    // The depth-normals texture is switched on for the camera here.
    View.allowHDR = true; View.allowMSAA = true; View.depthTextureMode = DepthTextureMode.DepthNormals;
    View.gameObject.AddComponent<TownAtmosphere>().Material = Resources.Load<Material>("TownArt/Atmosphere");
}

/// <summary>
/// True on any non-mobile platform, where the floating vitals stay hidden.
/// </summary>
bool DesktopCombat => !Application.isMobilePlatform;
TownVitalArc VitalArc(string name, float from, float to, float width, Color color)
{
    // A 180x190 rect centred in vitalRoot. raycastTarget is off so the arcs never catch pointer
    // input.
    var arc = UIRect(vitalRoot, name, new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, new Vector2(180,190)).gameObject.AddComponent<TownVitalArc>();
    arc.startAngle = from; arc.endAngle = to; arc.thickness = width; arc.color = color; arc.raycastTarget = false; return arc;
}

void BuildPlayerVitals()
{
    vitalRoot = UIRect(safe,"Player floating vitals",new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(210,220));
    // Taking mmoRoot's sibling index inserts the vitals just before it in the parent's draw order.
    vitalRoot.SetSiblingIndex(mmoRoot.GetSiblingIndex());
    // Each bar stacks rim, track and fill in that order, so later siblings draw on top and the
    // fill ends up uppermost.
    foreach (bool health in new[] { true, false })
    {
        float from = health ? 225 : -45, to = health ? 135 : 45;
        VitalArc("Vital gold rim",from,to,12,new Color(.12f,.17f,.17f,.62f));
        VitalArc("Vital empty track",from,to,9,new Color(.02f,.04f,.045f,.48f));
        var arc = VitalArc(health?"Health arc":"Mana arc",from,to,7,health?new Color(.27f,.73f,.39f,.78f):new Color(.22f,.56f,.92f,.78f));
        if (health) healthArc=arc; else manaArc=arc;
    }
    arcHealthText=UIText(UIRect(vitalRoot,"HP number",new Vector2(.5f,.5f),new Vector2(.5f,.5f),new Vector2(-83,-86),new Vector2(80,30)),"",11);
    arcHealthText.alignment=TextAnchor.MiddleCenter; arcHealthText.gameObject.AddComponent<Shadow>();
    arcManaText=UIText(UIRect(vitalRoot,"MP number",new Vector2(.5f,.5f),new Vector2(.5f,.5f),new Vector2(83,-86),new Vector2(80,30)),"",11);
    arcManaText.alignment=TextAnchor.MiddleCenter; arcManaText.gameObject.AddComponent<Shadow>();
}

/// <summary>
/// Does nothing until the vitals are built and a player exists. The rect is repositioned every
/// frame even while hidden.
/// </summary>
void TickPlayerVitals()
{
    if (!vitalRoot || !player) return;
    Vector3 p = View.WorldToScreenPoint(player.position + Vector3.up * .85f);
    // Hidden on desktop, when the point is behind the camera (z not above 0), while a menu is
    // open, or before the network is ready in network mode.
    vitalRoot.gameObject.SetActive(!DesktopCombat && p.z>0 && !menuVisible && (!networkMode || networkReady));
    // An overlay canvas needs a null camera for this conversion, while other render modes need
    // View.
    Vector2 local; RectTransformUtility.ScreenPointToLocalPointInRectangle(safe,p,canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:View,out local);
    vitalRoot.anchoredPosition=local;
    int maxHp = ownState?.max_hp ?? 100, mana=ownState?.mana ?? 0, maxMana=ownState?.max_mana ?? 0;
    // Frame-rate independent easing: at 1/60 s, fall is about 0.18, so roughly 18% of the gap
    // closes each frame. Unscaled time keeps it moving when the time scale is 0.
    float fall = 1f-Mathf.Exp(-12f*Time.unscaledDeltaTime);
    healthArc.Fill=Mathf.Lerp(healthArc.Fill,(float)PlayerHealth/Mathf.Max(1,maxHp),fall);
    // Max(1, …) avoids dividing by zero. With no state, maxMana is 0 and the target becomes 0/1 =
    // 0.
    manaArc.Fill=Mathf.Lerp(manaArc.Fill,(float)mana/Mathf.Max(1,maxMana),fall);
    arcHealthText.text=PlayerHealth+" HP"; arcManaText.text=mana+" MP";
}

/// <summary>
/// All weapon lines share one emissive material, created on first use. The width tapers from 0 at
/// each end to full at 35% of the length.
/// </summary>
LineRenderer WeaponLine(string name, int points, float width)
{
    if (!weaponGlint)
    {
        weaponGlint = Mat("Weapon glint", new Color(.86f,.87f,.79f));
        weaponGlint.EnableKeyword("_EMISSION");
        weaponGlint.SetColor("_EmissionColor", new Color(.35f,.32f,.23f));
    }
    GameObject o = new(name); o.transform.SetParent(transform);
    LineRenderer line = o.AddComponent<LineRenderer>();
    line.sharedMaterial = weaponGlint; line.positionCount = points; line.widthMultiplier = width; line.numCapVertices = 2;
    line.widthCurve = new AnimationCurve(new Keyframe(0,0), new Keyframe(0.35f,1), new Keyframe(1,0));
    return line;
}
}
}
