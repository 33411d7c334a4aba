/*
 * Supplies two UI helpers for the town prototype. TownWindowIcon draws a lock, an options gear or
 * three move bars as flat quads in OnPopulateMesh, with every point given as a 0–1 fraction of its
 * rect. Its static Button factory builds a square button anchored top-right with a dark background
 * and an inset icon that does not catch raycasts. TownWorldPointer tests whether a screen point
 * lands on the ground tile under a character's feet, and whether an object belongs to a nameplate
 * click handler.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Quarador.Town
{
    // Deterministic window decoration rather than a text-dependent localized glyph font.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TownWindowIcon : MaskableGraphic
    {
        public enum Symbol { Lock, Options, Move }

        public Symbol Kind;
        public bool Locked;
        /// <summary>
        /// Bundles the target rect, the vertex buffer and the colour so the drawing helpers can
        /// share them by ref.
        /// </summary>
        struct Stroke { public Rect rect; public VertexHelper mesh; public Color tint; }
        public static Button Button(RectTransform parent, string name, Vector2 position, float size, Symbol kind, Action click)
        {
            GameObject button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)button.transform;
            // With anchors and pivot at the top-right corner, position is an offset from the
            // parent's top-right, so negative values move the button inward.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(size, size);
            Image background = button.GetComponent<Image>();
            background.color = new Color(.055f, .065f, .075f, .96f);
            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(TownWindowIcon));
            iconObject.transform.SetParent(rect, false);
            RectTransform iconRect = (RectTransform)iconObject.transform;
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(3, 3);
            // Insets the icon 3 units on each side inside the button background.
            iconRect.offsetMax = new Vector2(-3, -3);
            TownWindowIcon icon = iconObject.GetComponent<TownWindowIcon>();
            icon.Kind = kind;
            icon.raycastTarget = false;
            Button result = button.GetComponent<Button>();
            result.targetGraphic = background;
            result.navigation = new Navigation { mode = Navigation.Mode.None };
            result.onClick.AddListener(() => click());
            return result;
        }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            Stroke stroke;
            stroke.mesh = mesh;
            stroke.mesh.Clear();
            stroke.rect = rectTransform.rect;
            // Locked switches to a warmer tint. Both tints are multiplied by the Graphic's own
            // colour.
            stroke.tint = (Locked ? new Color(.88f, .72f, .4f) : new Color(.68f, .72f, .72f)) * color;
            if (Kind == Symbol.Lock)
            {
                Polyline(new[] { new Vector2(.22f, .12f), new Vector2(.78f, .12f), new Vector2(.78f, .55f), new Vector2(.22f, .55f), new Vector2(.22f, .12f) }, ref stroke);
                // The shackle's last point drops to the body top at .55 when locked and stops at
                // .69 when open.
                Polyline(new[] { new Vector2(.34f, .55f), new Vector2(.34f, .75f), new Vector2(.42f, .87f), new Vector2(.59f, .87f), new Vector2(.68f, .75f), new Vector2(.68f, Locked ? .55f : .69f) }, ref stroke);
                Line(new Vector2(.5f, .27f), new Vector2(.5f, .4f), width: .09f, stroke: ref stroke);
            }
            else if (Kind == Symbol.Options)
            {
                // Gear outline and hub, each drawn as 24 segments, followed by eight teeth running
                // from radius .29 to .42.
                Circle(new Vector2(.5f, .5f), .27f, ref stroke);
                Circle(new Vector2(.5f, .5f), .1f, ref stroke);
                for (int angle = 0; angle < 8; angle++)
                {
                    Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.PI / 4), Mathf.Sin(angle * Mathf.PI / 4));
                    Line(new Vector2(.5f, .5f) + direction * .29f, new Vector2(.5f, .5f) + direction * .42f, width: .1f, stroke: ref stroke);
                }
            }
            else for (int i = 0; i < 3; i++) Line(new Vector2(.12f, .25f + i * .25f), new Vector2(.88f, .25f + i * .25f), width: .06f, stroke: ref stroke);
        }
        /// <summary>
        /// Maps a normalized point into the rect: for a rect with min (-10, -10) and size 20, (.5,
        /// .5) maps to (0, 0).
        /// </summary>
        static Vector2 ToRect(Vector2 p, ref Stroke stroke) { return stroke.rect.min + Vector2.Scale(p, stroke.rect.size); }
        static void Line(Vector2 a, Vector2 b, float width, ref Stroke stroke)
        {
            a = ToRect(a, ref stroke); b = ToRect(b, ref stroke);
            // Thickness is width times the rect's shorter side, so width .07 in a 20 × 20 rect
            // gives a 1.4-unit bar. A zero-length segment gets no thickness.
            Vector2 normal = new Vector2(-(b - a).y, (b - a).x).normalized * Mathf.Min(stroke.rect.width, stroke.rect.height) * width * .5f;
            // Indices start at the current vertex count, so each quad appends after earlier
            // strokes.
            int start = stroke.mesh.currentVertCount;
            foreach (Vector2 p in new[] { a - normal, b - normal, b + normal, a + normal }) stroke.mesh.AddVert(p, stroke.tint, Vector2.zero);
            stroke.mesh.AddTriangle(start, start + 1, start + 2);
            stroke.mesh.AddTriangle(start, start + 2, start + 3);
        }
        /// <summary>
        /// Draws n - 1 segments, so a closed shape must repeat its first point, as the lock body
        /// does.
        /// </summary>
        static void Polyline(Vector2[] p, ref Stroke stroke) { for (int i = 1; i < p.Length; i++) Line(p[i - 1], p[i], width: .07f, stroke: ref stroke); }
        static void Circle(Vector2 c, float r, ref Stroke stroke)
        {
            for (int i = 0; i < 24; i++)
            {
                // 24 steps of π/12 (15°) close the full circle.
                float a = i * Mathf.PI / 12f, b = (i + 1) * Mathf.PI / 12f;
                Line(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r, c + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * r, width: .07f, stroke: ref stroke);
            }
        }
    }

    public static class TownWorldPointer
    {
        // Hits the ground plane at foot height only within the tile centered on the feet.
        public static bool GroundTileHit(Camera camera, Vector2 screen, Vector3 feet, out float distance)
        {
            distance = float.PositiveInfinity;
            if (!camera) return false;
            Ray ray = camera.ScreenPointToRay(screen);
            // Fails when the ray is parallel to the horizontal plane at foot height or points away
            // from it.
            if (!new Plane(Vector3.up, new Vector3(0, feet.y, 0)).Raycast(ray, out float hit)) return false;
            Vector3 local = ray.GetPoint(hit) - feet;
            // Accepts hits within 0.48 of the feet on both x and z, just inside half a tile.
            if (Mathf.Abs(local.x) > .48f || Mathf.Abs(local.z) > .48f) return false;
            distance = hit;
            return true;
        }

        /// <summary>
        /// True if the object or any of its ancestors carries either nameplate click component.
        /// Null or destroyed objects give false.
        /// </summary>
        public static bool IsNameplate(GameObject item) { return item && (item.GetComponentInParent<TownSelfOutfitClick>() || item.GetComponentInParent<TownPlayerInspectClick>()); }
    }
}
