/*
 * Draws one of six flat rune shapes as a UI graphic by building its mesh directly out of
 * triangles. Three local helpers share the VertexHelper: Tri appends three vertices and one
 * triangle, Line turns a segment into a quad made of two Tri calls, and Poly fans Tri calls out
 * from the average of its points. Flame, Frost and Heal scale with the shorter side of the rect
 * and are centered on it. Reticle tick widths, dot sizes and the Border/Hurt line widths are fixed
 * in rect units. Every vertex takes its tint from the graphic's color, so alpha changes fade the
 * whole shape.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ArMmo.Presentation
{
    [ExecuteAlways]
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class RuneGraphic : MaskableGraphic
    {
        /// <summary>
        /// Border, Hurt and any value outside the first four all reach the final outline branch.
        /// </summary>
        public enum Shape { Flame, Frost, Heal, Reticle, Border, Hurt }

        public Shape shape;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            void Tri(Vector2 a, Vector2 b, Vector2 c, Color tint)
            {
                // Triangles refer to absolute vertex indices, so the index of the first new vertex
                // must be read before the AddVert calls.
                var i = vh.currentVertCount;
                vh.AddVert(a, tint, Vector2.zero); vh.AddVert(b, tint, Vector2.zero); vh.AddVert(c, tint, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2);
            }
            void Line(Vector2 a, Vector2 b, float width, Color tint)
            {
                // The perpendicular is scaled to half the width, so the quad sits centered on the
                // segment; a=(0,0), b=(10,0), width 2 gives n=(0,1) and a strip from y=-1 to y=1.
                // When a equals b the normal is zero and both triangles have no area.
                var n = new Vector2(-(b - a).y, (b - a).x).normalized * width / 2;
                Tri(a - n, a + n, b + n, tint); Tri(a - n, b + n, b - n, tint);
            }
            void Poly(Vector2[] points, Color tint)
            {
                // The fan hub is the plain average of the points, not an area centroid.
                var s = Vector2.zero; foreach (var p in points) s += p; s /= points.Length;
                for (var i = 0; i < points.Length; i++) Tri(s, points[i], points[(i + 1) % points.Length], tint);
            }
            // Clearing first stops repeated rebuilds from stacking vertices. Using the shorter
            // side lets shapes fit any rect: a 200×100 rect gives r=100.
            vh.Clear(); var rect = rectTransform.rect; var r = Mathf.Min(rect.width, rect.height); var center = rect.center;
            if (shape == Shape.Flame)
            {
                // Outline points are fractions of r with y pointing up, roughly ±0.3 wide and
                // -0.40 to 0.43 tall.
                var flame = new[] {new Vector2(-.30f,-.18f), new Vector2(-.18f,.11f), new Vector2(-.10f,-.02f), new Vector2(.04f,.43f), new Vector2(.19f,.18f), new Vector2(.32f,-.14f), new Vector2(.18f,-.35f), new Vector2(-.10f,-.40f)};
                for (var i = 0; i < flame.Length; i++) flame[i] = center + flame[i] * r;
                // The lighter inner triangle keeps the graphic's alpha, so it fades together with
                // the outer flame.
                Poly(flame, color); Poly(new[]{center + new Vector2(-.10f,-.25f)*r, center + new Vector2(.06f,.04f)*r, center + new Vector2(.14f,-.25f)*r}, new Color(1,.94f,.65f,color.a));
            }
            else if (shape == Shape.Frost)
            {
                // Six spokes spaced PI/3 (60°) apart.
                for (var spoke = 0; spoke < 6; spoke++)
                {
                    var angle = spoke * Mathf.PI / 3; var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); var perp = new Vector2(-dir.y, dir.x);
                    Line(center, center + dir * r * .40f, r * .045f, color);
                    // Each barb leaves the spoke at 0.22r and ends 0.29r out along the spoke and
                    // 0.10r to one side; the next line mirrors it.
                    Line(center + dir * r * .22f, center + (dir * .29f + perp * .10f) * r, r * .03f, color);
                    Line(center + dir * r * .22f, center + (dir * .29f - perp * .10f) * r, r * .03f, color);
                }
            }
            else if (shape == Shape.Heal)
            {
                // A plus sign whose arms are 0.6r long and 0.16r thick.
                Line(center + Vector2.down * r * .30f, center + Vector2.up * r * .30f, r * .16f, color);
                Line(center + Vector2.left * r * .30f, center + Vector2.right * r * .30f, r * .16f, color);
            }
            else if (shape == Shape.Reticle)
            {
                for (var i = 0; i < 4; i++)
                {
                    var angle = i * Mathf.PI / 2; var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    // Ticks at 0°, 90°, 180° and 270°, running from 0.28r to 0.45r. Their width
                    // stays at 1.5 units whatever the size.
                    Line(center + dir * r * .28f, center + dir * r * .45f, 1.5f, color);
                }
                // A diamond reaching 3 units from the center serves as the center dot.
                Poly(new[]{center + Vector2.up*3, center + Vector2.right*3, center + Vector2.down*3, center + Vector2.left*3}, color);
            }
            else
            {
                // Lines are centered on the rect edges, so half of the 12-unit Hurt width falls
                // outside the rect.
                var width = shape == Shape.Hurt ? 12f : 1.3f; var corners = new[]{new Vector2(rect.xMin,rect.yMin), new Vector2(rect.xMin,rect.yMax), new Vector2(rect.xMax,rect.yMax), new Vector2(rect.xMax,rect.yMin)};
                for (var i = 0; i < 4; i++) Line(corners[i], corners[(i + 1) % 4], width, color);
                // Border adds a 3-unit diamond on each corner.
                if (shape == Shape.Border) foreach (var corner in corners) Poly(new[]{corner + Vector2.up*3, corner + Vector2.right*3, corner + Vector2.down*3, corner + Vector2.left*3}, color);
            }
        }
    }
}
