/*
 * Shows a fill fraction either as a rounded bar mesh or, with Orb set, as a single quad whose
 * second UV channel passes fill data to the material. SetValue sets the target; Advance, which
 * must be called with frame time, eases DisplayFill toward it and, for non-mana losses, lets
 * DamageFill linger behind as a trail. WarnInsufficientMana flashes a mana frame and low health
 * pulses it; the mesh is rebuilt only when a shown value changed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TownResourceBar : MaskableGraphic
    {
        private static readonly Color Charcoal = Hex("#141C24"), Border = Hex("#35434F"), Crimson = Hex("#B91C35"), Rose = Hex("#E34B59");
        private static readonly Color Sapphire = Hex("#1658A8"), Blue = Hex("#4399F0");
        public bool Mana, Orb;
        public float DisplayFill { get; private set; } = 1;
        public float DamageFill { get; private set; } = 1;
        private float trailElapsed;
        private float target = 1, start = 1, elapsed = .15f, trailStart = 1, trailDelay;
        private float clock, warning, danger;
        private bool initialized;
        public void SetValue(int current, int maximum)
        {
            // Max(1, maximum) guards against division by zero; e.g. 30 of 120 gives .25, while any
            // positive current with maximum 0 clamps to 1.
            float fraction = Mathf.Clamp01(current / (float)Mathf.Max(1, maximum));
            if (!initialized) { initialized = true; target = DisplayFill = DamageFill = fraction; SetVerticesDirty(); return; }
            // The first value snaps without animating; repeating the current target returns early
            // so a running animation isn't restarted.
            if (Mathf.Approximately(fraction, target)) return;
            start = DisplayFill; elapsed = 0;
            // A non-mana drop starts the trail from the higher of the lingering trail and the
            // shown fill, so back-to-back hits extend one trail; a rise marks the trail finished,
            // so a partial heal snaps it to the new target.
            if (!Mana && fraction < target) { trailStart = Mathf.Max(DamageFill, DisplayFill); DamageFill = trailStart; trailDelay = .18f; trailElapsed = 0; }
            else if (fraction > target) { trailDelay = 0; trailElapsed = .4f; }
            target = fraction;
        }
        public void WarnInsufficientMana() { if (Mana) { warning = .65f; SetVerticesDirty(); } }
        public void Advance(float dt)
        {
            dt = Mathf.Max(0, dt); clock += dt;
            float displayed = DisplayFill, damaged = DamageFill, warn = warning, dangerous = danger;
            // DisplayFill follows a 0.15 s smoothstep; e.g. easing 1 to .5, after .075 s p is .5
            // and the fill is .75.
            elapsed = Mathf.Min(.15f, elapsed + dt);
            float p = elapsed / .15f;
            DisplayFill = Mathf.Lerp(start, target, p * p * (3 - 2 * p));
            // Mana never trails, and a target at or above the trail collapses it onto the shown
            // fill.
            if (Mana || target >= DamageFill) DamageFill = DisplayFill;
            else
            {
                float remaining = dt;
                // The delay uses up dt first and only the rest advances the .4 s trail; e.g. dt .1
                // with .05 of delay left moves the trail by .05.
                if (trailDelay > 0) { float used = Mathf.Min(remaining, trailDelay); trailDelay -= used; remaining -= used; }
                trailElapsed = Mathf.Min(.4f, trailElapsed + remaining);
                float q = trailElapsed / .4f;
                DamageFill = Mathf.Max(DisplayFill, Mathf.Lerp(trailStart, target, q * q * (3 - 2 * q)));
            }
            warning = Mathf.Max(0, warning - dt);
            // The low-health pulse swings between .02 and .18 only while the target is above zero
            // and below a quarter.
            danger = !Mana && target > 0 && target < .25f ? .10f + .08f * Mathf.Sin(clock * 4) : 0;
            if (displayed != DisplayFill || damaged != DamageFill || warn != warning || dangerous != danger) { SetVerticesDirty(); if (Orb) SetMaterialDirty(); }
        }
        private static Color Hex(string value) { ColorUtility.TryParseHtmlString(value, out Color c); return c; }
        private void Quad(VertexHelper v, float x0, float x1, float y0, float y1, Color lower, Color upper)
        {
            int i = v.currentVertCount;
            v.AddVert(new Vector3(x0, y0), lower, Vector2.zero); v.AddVert(new Vector3(x0, y1), upper, Vector2.zero);
            v.AddVert(new Vector3(x1, y1), upper, Vector2.zero); v.AddVert(new Vector3(x1, y0), lower, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
        /// <summary>
        /// Approximates a rounded rectangle with 80 vertical slices, each trimmed top and bottom by
        /// the corner arc depth at whichever slice edge sits deeper in the corner; fill cuts the
        /// shape off at that fraction of the width.
        /// </summary>
        private void Rounded(VertexHelper v, Rect r, float radius, Color lower, Color upper, float fill = 1)
        {
            float Inset(float x)
            {
                float dx = Mathf.Max(r.xMin + radius - x, x - (r.xMax - radius));
                // At the outer edge dx equals radius and the inset is the full radius; where the
                // corner arc begins dx is 0 and so is the inset.
                if (dx <= 0) return 0; return radius - Mathf.Sqrt(Mathf.Max(0, radius * radius - dx * dx));
            }
            if (fill <= 0) return;
            float clippedRight = r.xMin + r.width * Mathf.Clamp01(fill);
            const int slices = 80;
            for (int n = 0; n < slices; n++)
            {
                float x0 = r.xMin + r.width * n / slices, x1 = Mathf.Min(clippedRight, r.xMin + r.width * (n + 1) / slices);
                if (x0 >= clippedRight) break;
                float inset = Mathf.Max(Inset(x0), Inset(x1));
                Quad(v, x0, x1, r.yMin + inset, r.yMax - inset, lower, upper);
            }
        }
        private void Symbol(VertexHelper v, Vector2 center)
        {
            Vector2[] points = Mana ? new[]
            {
                new Vector2(0, 6), new Vector2(4, 0), new Vector2(0, -6), new Vector2(-4, 0)
            } : new[]
            {
                new Vector2(0, -5), new Vector2(-5, 0), new Vector2(-5, 3), new Vector2(-3, 5), new Vector2(-1, 5),
                new Vector2(0, 3), new Vector2(1, 5), new Vector2(3, 5), new Vector2(5, 3), new Vector2(5, 0)
            };
            int i = v.currentVertCount;
            Color c = Mana ? new Color(.68f, .84f, 1) : new Color(1, .76f, .79f);
            v.AddVert(center, c, Vector2.zero);
            foreach (Vector2 p in points) v.AddVert(center + p, c, Vector2.zero);
            // The modulo joins the last point back to the first, closing the fan.
            for (int n = 0; n < points.Length; n++) v.AddTriangle(i, i + 1 + n, i + 1 + (n + 1) % points.Length);
        }
        /// <summary>
        /// Returns, on a 0..1 scale, the height of the horizontal line below which a unit disk
        /// holds the given share of its area; e.g. .5 gives .5. Bisection runs 18 steps over -1..1
        /// using the area below v divided by π.
        /// </summary>
        public static float OrbSurfaceForFraction(float fraction)
        {
            fraction = Mathf.Clamp01(fraction);
            if (fraction == 0 || fraction == 1) return fraction;
            float low = -1f, high = 1f;
            for (int n = 0; n < 18; n++)
            {
                float v = (low + high) * .5f;
                float area = (Mathf.Asin(v) + v * Mathf.Sqrt(Mathf.Max(0, 1 - v * v)) + Mathf.PI * .5f) / Mathf.PI;
                if (area < fraction) low = v; else high = v;
            }
            return ((low + high) * .5f + 1) * .5f;
        }
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            if (Orb)
            {
                // uv1 carries the surface heights for the shown and trailing fills, a mana flag,
                // and the warning or danger level clamped to 0..1.
                Vector4 data = new Vector4(OrbSurfaceForFraction(DisplayFill), OrbSurfaceForFraction(DamageFill), Mana ? 1 : 0, Mathf.Clamp01(Mana ? warning : danger));
                void Vertex(Vector2 position, Vector2 uv)
                {
                    UIVertex vertex = UIVertex.simpleVert;
                    vertex.position = position; vertex.color = color; vertex.uv0 = uv; vertex.uv1 = data;
                    v.AddVert(vertex);
                }
                Vertex(new Vector2(r.xMin, r.yMin), new Vector2(0, 0));
                Vertex(new Vector2(r.xMin, r.yMax), new Vector2(0, 1));
                Vertex(new Vector2(r.xMax, r.yMax), new Vector2(1, 1));
                Vertex(new Vector2(r.xMax, r.yMin), new Vector2(1, 0));
                v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3); return;
            }
            // Bars smaller than 30 by 10 units draw nothing.
            if (r.width < 30 || r.height < 10) return;
            Rect shadow = r; shadow.xMin -= 2; shadow.xMax += 2; shadow.yMin -= 3; shadow.yMax -= 1;
            Rounded(v, shadow, 6, new Color(0, 0, 0, .35f), new Color(0, 0, 0, .35f));
            // As warning counts down from .65, the sine climbs from 0 to a .55 peak at .325 and
            // falls back, so the frame flashes once.
            float alarm = Mana ? Mathf.Sin(warning / .65f * Mathf.PI) * .55f : danger;
            Color frame = Color.Lerp(Border, new Color(.95f, .24f, .29f), alarm);
            Rounded(v, r, 5, frame, frame);
            Rect tube = new Rect(r.xMin + 1, r.yMin + 1, r.width - 2, r.height - 2);
            Rounded(v, tube, 4, Charcoal * .72f, Charcoal);
            // The fill starts 22 units in, leaving room for the symbol centred 11 units from the
            // left.
            Rect fill = new Rect(r.xMin + 22, r.yMin + 2, r.width - 24, r.height - 4);
            // The trail goes first so the main fill covers its left part.
            if (!Mana && DamageFill > DisplayFill) Rounded(v, fill, 3, new Color(.6f, .29f, .3f), new Color(.92f, .57f, .55f), DamageFill);
            Rounded(v, fill, 3, Mana ? Sapphire : Crimson, Mana ? Blue : Rose, DisplayFill);
            if (DisplayFill > 0)
            {
                float right = fill.xMin + fill.width * DisplayFill;
                // Max keeps the highlight quad from inverting when the fill is very short.
                Quad(v, fill.xMin + 3, Mathf.Max(fill.xMin + 3, right - 3), fill.yMax - 2, fill.yMax - 1, new Color(1, 1, 1, .07f), new Color(1, 1, 1, .24f));
            }
            Symbol(v, new Vector2(r.xMin + 11, r.center.y));
        }
    }
}
