/*
 * Draws a UI crosshair mesh out of thin quads: a 32-segment circle of radius 10, four dark-backed
 * ticks and, when Blocked, a diagonal slash, all in the graphic's color. SetState changes the tint
 * and the flag, then marks vertices dirty so the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town {
/// <summary>Readable rune crosshair: a ring with four ticks and a slash when blocked.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TownRuneCrosshair : MaskableGraphic {
    public bool Blocked;
    public void SetState(Color tint, bool blocked) { color = tint; Blocked = blocked; SetVerticesDirty(); }
    void Stroke(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint) {
        // Perpendicular to a→b and scaled to width, so the quad is 2*width thick.
        Vector2 dir = new Vector2(-(b - a).y, (b - a).x).normalized * width;
        int i = mesh.currentVertCount;
        Vector2[] o = { a - dir, b - dir, b + dir, a + dir };
        foreach (Vector2 p in o) mesh.AddVert(new Vector3(p.x, p.y, 0), tint, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
    }
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear();
        for (int i = 0; i < 32; i++) {
            float a = i * Mathf.PI / 16f, b = (i + 1) * Mathf.PI / 16f;
            Stroke(mesh, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 10f, new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * 10f, 1f, color);
        }
        foreach (Vector2 d in new[] { Vector2.up, Vector2.down, Vector2.left, Vector2.right }) {
            // This wider near-black stroke is drawn under the tinted one, giving each tick a dark
            // outline.
            Stroke(mesh, d * 5f, d * 17f, 2f, new Color(0,0,0,.9f));
            Stroke(mesh, d * 5f, d * 17f, .8f, color);
        }
        if (Blocked) {
            Stroke(mesh, new Vector2(-7,-7), new Vector2(7,7), 1.2f, color);
        }
    }
} }
