/*
 * Draws one of several line-art icons, chosen by exact match on symbol, as flat triangles written
 * straight into the UI mesh. Each shape is laid out on a 32-unit grid centred on the rect and
 * built from straight strokes. The local Seg function turns each stroke into a quad. A null or
 * unmatched symbol draws a pin.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ArMmo
{
    // Native UI vector icons, instead of low-fidelity fonts or external art
    public sealed class MapNavigationIcon : MaskableGraphic
    {
        /// <summary>
        /// This is a plain field, so assigning it does not by itself mark the graphic for a mesh
        /// rebuild.
        /// </summary>
        public string symbol;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            // Clearing first keeps vertices from an earlier rebuild from piling up under the new
            // shape.
            v.Clear();
            Vector2 c = rectTransform.rect.center;
            // Example: a 64×48 rect gives s = 1.5, so grid coordinates of ±16 span the 48-pixel
            // side and a 1.5 stroke becomes 2.25 pixels.
            float s = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) / 32f;
            if (symbol == "World Map") {
                // Folded map outline with two crease lines
                Seg(-12, -9, -12, 10, 1.5f); Seg(-12, 10, -4, 7, 1.5f);
                Seg(-4, 7, 4, 11, 1.5f); Seg(4, 11, 12, 8, 1.5f);
                Seg(12, 8, 12, -11, 1.5f); Seg(12, -11, 4, -8, 1.5f);
                Seg(4, -8, -4, -12, 1.5f); Seg(-4, -12, -12, -9, 1.5f);
                Seg(-4, -12, -4, 7, 1.5f); Seg(4, -8, 4, 11, 1.5f);
                return;
            }
            if (symbol == "Inventory") {
                // bag handle + tapered body
                Seg(-10, -11, 10, -11, 1.5f); Seg(10, -11, 12, 5, 1.5f); Seg(12, 5, 5, 9, 1.5f);
                Seg(5, 9, -5, 9, 1.5f); Seg(-5, 9, -12, 5, 1.5f); Seg(-12, 5, -10, -11, 1.5f);
                Seg(-5, 9, -5, 13, 1.5f); Seg(-5, 13, 5, 13, 1.5f); Seg(5, 13, 5, 9, 1.5f);
                Seg(-10, 3, 10, 3, 1.5f); Seg(0, 5, 0, -2, 3);
                return;
            }
            if (symbol == "Skills") {
                // This draws four arrows at 0, 90, 180 and 270 degrees. Each runs from radius 3 to
                // 14, and its two head strokes return to 7 along the arrow and 4 to either side.
                for (int branch = 0; branch < 4; branch++) {
                    float theta = branch * Mathf.PI / 2;
                    float cx = Mathf.Cos(theta), sy = Mathf.Sin(theta);
                    Seg(cx * 3, sy * 3, cx * 14, sy * 14, 1.5f);
                    Seg(cx * 14, sy * 14, cx * 7 - sy * 4, sy * 7 + cx * 4, 1.5f);
                    Seg(cx * 14, sy * 14, cx * 7 + sy * 4, sy * 7 - cx * 4, 1.5f);
                }
                return;
            }
            // A page outline with three text lines, the last one shorter.
            if (symbol == "Quests") { Seg(-9, -12, -9, 12, 1.5f); Seg(-9, 12, 9, 12, 1.5f); Seg(9, 12, 9, -12, 1.5f); Seg(9, -12, -9, -12, 1.5f); Seg(-5, 6, 5, 6, 1.5f); Seg(-5, 1, 5, 1, 1.5f); Seg(-5, -4, 2, -4, 1.5f); return; }
            if (symbol == "Camp") {
                Seg(-12, -10, 12, -10, 2); Seg(-10, -10, 0, 12, 1.5f); Seg(0, 12, 10, -10, 1.5f);
                Seg(-4, -10, 0, 1, 1.5f); Seg(0, 1, 4, -10, 1.5f); Seg(0, 12, 0, 15, 1.5f); return;
            }
            // Any other symbol: pin marker
            Seg(0, 14, -9, -9, 1.5f); Seg(-9, -9, 0, -4, 1.5f); Seg(0, -4, 9, -9, 1.5f);
            Seg(9, -9, 0, 14, 1.5f); Seg(0, 11, 0, -1, 1.5f);
            // Grid coordinates are scaled by s and offset to the rect centre, so the icon stays
            // square in any rect. The stroke width is scaled by the same factor.
            void Seg(float x, float y, float xx, float yy, float width = 1.5f)
            {
                Vector2 a = c + new Vector2(x, y) * s;
                Vector2 b = c + new Vector2(xx, yy) * s;
                // n is the unit perpendicular to the stroke times half its width, so the quad's
                // edges sit width/2 on each side.
                Vector2 n = new Vector2(-(b - a).y, (b - a).x).normalized * width * s / 2;
                // Triangle indexes start at the current vertex count, so each quad refers only to
                // its own four vertices.
                int i = v.currentVertCount;
                foreach (Vector2 p in new[] { a - n, a + n, b + n, b - n }) v.AddVert(p, color, Vector2.zero);
                // The four corners go round the quad in order, so the triangles (0,1,2) and
                // (0,2,3) cover it without overlap.
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
        }
    }
}
