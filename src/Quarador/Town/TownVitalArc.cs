/*
 * Draws an elliptical arc as a strip of 49 vertex pairs from startAngle toward endAngle. It covers
 * only the Fill fraction of the sweep, with thickness measured along each radial direction.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town {
/// <summary>Luminous health/stamina/mana arc.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TownVitalArc : MaskableGraphic {
    public float startAngle = 180f, endAngle = 96f, thickness = 6f;
    float fill = 1f;
    /// <summary>
    /// Clamped to 0..1, and tiny changes are ignored so the mesh is not rebuilt for nothing.
    /// </summary>
    public float Fill { get => fill; set { value = Mathf.Clamp01(value); if (Mathf.Abs(fill - value) > .0001f) { fill = value; SetVerticesDirty(); } } }
    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear(); if (fill <= 0) return;
        float radiusX = rectTransform.rect.width * .5f, radiusY = rectTransform.rect.height * .5f;
        const int steps = 48;
        for (int i = 0; i <= steps; i++) {
            float a = Mathf.Lerp(startAngle, endAngle, i / (float)steps * fill) * Mathf.Deg2Rad;
            Vector2 n = new Vector2(Mathf.Cos(a), Mathf.Sin(a)), p = new Vector2(n.x * radiusX, n.y * radiusY);
            vh.AddVert(p - n * thickness * .5f, color, Vector2.zero);
            vh.AddVert(p + n * thickness * .5f, color, Vector2.one);
            // Pair i occupies vertices 2i and 2i+1, and two triangles join it to the previous
            // pair.
            if (i > 0) { int o = i * 2; vh.AddTriangle(o - 2, o - 1, o); vh.AddTriangle(o, o - 1, o + 1); }
        }
    }
} }
