/*
 * Builds a panel background mesh from axis-aligned quads sized to the RectTransform, each tinted
 * by its own color multiplied by the graphic's color. The modern flag picks a flat panel with a
 * one-pixel border and a header strip, whose height is 22 when slim and HeaderHeight otherwise.
 * Without modern it draws a stone look with scattered faint streaks, bronze edges and optional
 * corner studs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town {
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TownStoneFrame : MaskableGraphic {
    public bool showCornerStuds = true;
    public float HeaderHeight = 82f;
    /// <summary>Modern style: low-contrast flat panels with thin edges.</summary>
    public bool modern;
    /// <summary>Modern style with a slim header strip.</summary>
    public bool slim;
    protected override void OnPopulateMesh(VertexHelper v) {
        void Quad(float x, float y, float width, float height, Color tint) {
            // Multiplying by the graphic color lets one tint or fade apply to every piece.
            tint *= color;
            int start = v.currentVertCount;
            v.AddVert(new Vector3(x, y), tint, Vector2.zero);
            v.AddVert(new Vector3(x + width, y), tint, Vector2.zero);
            v.AddVert(new Vector3(x + width, y + height), tint, Vector2.zero);
            v.AddVert(new Vector3(x, y + height), tint, Vector2.zero);
            v.AddTriangle(start, start + 1, start + 2); v.AddTriangle(start, start + 2, start + 3);
        }
        v.Clear(); Rect r = rectTransform.rect;
        if (modern) {
            Color line = new Color(.22f, .23f, .25f), panel = new Color(.04f, .047f, .058f, .995f);
            Quad(r.x, r.y, r.width, r.height, line);
            // Inset by one on each side, leaving the first quad visible as a one-pixel border.
            Quad(r.x + 1, r.y + 1, r.width - 2, r.height - 2, panel);
            float head = slim ? 22f : HeaderHeight;
            Quad(r.x + 1, r.yMax - head, r.width - 2, head - 1, new Color(.055f, .065f, .078f));
            Quad(r.x + 12, r.yMax - 1, r.width - 24, 1, new Color(.50f, .43f, .31f, .85f));
            if (!slim) {
                Quad(r.x + 16, r.yMax - head, r.width - 32, 1, new Color(.25f,.23f,.18f,.65f));
                Quad(r.x + 1, r.y + 1, r.width - 2, 1, new Color(.08f,.10f,.12f,.6f));
            }
            return;
        }
        Quad(r.x, r.y, r.width, r.height, new Color(.065f, .063f, .061f, .99f));
        Quad(r.x + 5, r.y + 5, r.width - 10, r.height - 10, new Color(.025f, .029f, .034f, .98f));
        for (int i = 0; i < 40; i++) {
            // Spread from fixed multipliers taken mod 997 and 991. Streak 1 sits at 71/997 of the
            // inner width and 137/991 of the inner height, so the pattern is the same on every
            // rebuild.
            float xx = r.x + 7 + ((i * 71) % 997) / 997f * (r.width - 14), yy = r.y + 7 + ((i * 137) % 991) / 991f * (r.height - 14);
            // Width is capped so a streak never runs closer than 5 units to the right edge.
            Quad(xx, yy, Mathf.Min(22, r.xMax - xx - 5), 1, new Color(.4f,.39f,.35f,.025f));
        }
        Color bronze = new Color(.35f,.29f,.2f);
        Quad(r.x + 2, r.y + 2, r.width - 4, 1, bronze); Quad(r.x + 2, r.yMax - 3, r.width - 4, 1, new Color(.52f,.44f,.30f));
        Quad(r.x + 2, r.y, 1, r.height, bronze); Quad(r.xMax - 3, r.y, 1, r.height, bronze);
        if (showCornerStuds) {
            foreach (float x in new[]{r.x + 5, r.xMax - 10}) foreach (float y in new[]{r.y + 5, r.yMax - 10}) {
                Quad(x, y, 5, 5, new Color(.17f,.18f,.19f)); Quad(x + 1, y + 3, 3, 1, new Color(.62f,.52f,.34f));
            }
        }
    }
} }
