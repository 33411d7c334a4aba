/*
 * Draws a line-art icon for the page named by Page, built entirely from thick segments whose
 * coordinates are fractions of the rect. P maps a 0..1 point into the rect, Segment turns two
 * mapped points into a quad, and Polyline and Circle chain Segment calls. Each switch case lists
 * the strokes of one icon. An unmatched or null Page falls to the default of three horizontal
 * bars.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town {
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TownUtilityIcon : MaskableGraphic {
    public string Page;
    protected override void OnPopulateMesh(VertexHelper v) {
        v.Clear(); Rect r = rectTransform.rect;
        // In a 40x40 rect with xMin and yMin at -20, (.5,.5) maps to (0,0).
        Vector2 P(Vector2 p) => new Vector2(r.xMin + p.x * r.width, r.yMin + p.y * r.height);
        void Segment(Vector2 a, Vector2 b, float width = .055f) {
            a = P(a); b = P(b);
            // Half-thickness is width times rect width over two, so the default .055 gives a
            // stroke 5.5% of the icon width wide, whatever the height.
            Vector2 n = new Vector2(-(b - a).y, (b - a).x).normalized * r.width * width / 2f;
            int i = v.currentVertCount;
            foreach (Vector2 p in new[]{a - n,b - n,b + n,a + n}) v.AddVert(p, color, Vector2.zero);
            v.AddTriangle(i, i+1, i+2); v.AddTriangle(i, i+2, i+3);
        }
        // Consecutive pairs are joined, so n points yield n-1 segments, and fewer than two points
        // draw nothing.
        void Polyline(Vector2[] points) { for (int i=1;i<points.Length;i++) Segment(points[i - 1], points[i]); }
        void Circle(Vector2 center, float radius) {
            for (int i = 0; i < 20; i++) {
                // Twenty steps of pi/10 close a full circle. Radius is in normalized units, so a
                // non-square rect gives an ellipse.
                float a = i * Mathf.PI / 10f, b = (i + 1) * Mathf.PI / 10f;
                Segment(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius,
                  center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
            }
        }
        switch (Page) {
        case "Inventory":
            // The first and last points match, closing the outline.
            Polyline(new[]{new Vector2(.20f,.15f),new Vector2(.18f,.65f),new Vector2(.30f,.76f),new Vector2(.70f,.76f),new Vector2(.82f,.65f),new Vector2(.80f,.15f),new Vector2(.20f,.15f)});
            Polyline(new[]{new Vector2(.35f,.76f),new Vector2(.35f,.90f),new Vector2(.65f,.90f),new Vector2(.65f,.76f)});
            Polyline(new[]{new Vector2(.30f,.20f),new Vector2(.30f,.48f),new Vector2(.70f,.48f),new Vector2(.70f,.20f)});
            Segment(new Vector2(.45f,.60f),new Vector2(.55f,.60f));
            break;
        case "Skills":
            Polyline(new[]{new Vector2(.20f,.20f),new Vector2(.20f,.82f)});
            Polyline(new[]{new Vector2(.20f,.20f),new Vector2(.85f,.20f)});
            Polyline(new[]{new Vector2(.3f,.35f),new Vector2(.45f,.55f),new Vector2(.58f,.45f),new Vector2(.8f,.8f)});
            Polyline(new[]{new Vector2(.61f,.78f),new Vector2(.8f,.8f),new Vector2(.8f,.6f)});
            break;
        case "Journal":
            // Traces both page outlines and ends by running up the spine at x .5.
            Polyline(new[]{new Vector2(.5f,.20f),new Vector2(.22f,.28f),new Vector2(.15f,.24f),new Vector2(.15f,.82f),new Vector2(.25f,.85f),new Vector2(.50f,.76f),new Vector2(.75f,.85f),new Vector2(.85f,.82f),new Vector2(.85f,.24f),new Vector2(.78f,.28f),new Vector2(.50f,.20f),new Vector2(.50f,.76f)});
            for (int i=0;i<3;i++) {
                Segment(new Vector2(.24f,.64f-i*.12f),new Vector2(.40f,.59f-i*.12f),.03f);
                Segment(new Vector2(.60f,.59f-i*.12f),new Vector2(.76f,.64f-i*.12f),.03f);
            }
            break;
        case "Social":
            Circle(new Vector2(.5f,.70f), .14f);
            Polyline(new[]{new Vector2(.25f,.20f),new Vector2(.28f,.40f),new Vector2(.42f,.49f),new Vector2(.58f,.49f),new Vector2(.72f,.40f),new Vector2(.75f,.20f)});
            Circle(new Vector2(.18f,.57f), .09f); Circle(new Vector2(.82f,.57f), .09f);
            Polyline(new[]{new Vector2(.06f,.22f),new Vector2(.08f,.38f),new Vector2(.18f,.43f)});
            Polyline(new[]{new Vector2(.82f,.43f),new Vector2(.92f,.38f),new Vector2(.94f,.22f)});
            break;
        case "Chat":
            Polyline(new[]{new Vector2(.15f,.80f),new Vector2(.85f,.80f),new Vector2(.85f,.32f),new Vector2(.45f,.32f),new Vector2(.25f,.14f),new Vector2(.25f,.32f),new Vector2(.15f,.32f),new Vector2(.15f,.80f)});
            // Short, thick segments (.02 long, .09 wide) read as three dots.
            for (int i=0;i<3;i++) Segment(new Vector2(.3f+i*.2f,.56f),new Vector2(.32f+i*.2f,.56f),.09f);
            break;
        case "Battle":
            // Each blade is an open outline from hilt to tip and back, with a separate thick
            // stroke across it.
            Polyline(new[]{new Vector2(.20f,.18f),new Vector2(.72f,.75f),new Vector2(.83f,.85f),new Vector2(.8f,.67f),new Vector2(.27f,.13f)});
            Segment(new Vector2(.22f,.40f),new Vector2(.42f,.20f),.07f);
            Polyline(new[]{new Vector2(.8f,.18f),new Vector2(.28f,.75f),new Vector2(.17f,.85f),new Vector2(.2f,.67f),new Vector2(.73f,.13f)});
            Segment(new Vector2(.58f,.20f),new Vector2(.78f,.40f),.07f);
            break;
        default:
            // Bars sit at heights .26, .50 and .74.
            for (int i=0;i<3;i++) Segment(new Vector2(.2f,.26f+i*.24f),new Vector2(.8f,.26f+i*.24f),.07f);
            break;
        }
    }
} }
