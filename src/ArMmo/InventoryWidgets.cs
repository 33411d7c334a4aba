/*
 * Builds the inventory and map UI out of uGUI objects from code: every helper creates a child
 * RectTransform through Rect, then adds an Image, Text, Button, Scrollbar or custom graphic to it.
 * Shared palette colours keep slots, labels and scrollbars consistent. Icon picks item art in a
 * fixed order and falls back to InventoryGlyph, a MaskableGraphic that draws each item kind as
 * thick line segments scaled to its rect. Nothing here keeps state between calls apart from the
 * readonly colours.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Quarador.Town;

namespace ArMmo
{
    /// Small UI construction helpers shared by the independent inventory and map tablets.
    public static class InventoryWidgets
    {
        // Palette: dark slate with antique gold.
        public static readonly Color Gold = new Color(0.84f, 0.78f, 0.58f);
        public static readonly Color Ink = new Color(0.028f, 0.034f, 0.042f);
        public static readonly Color Muted = new Color(0.58f, 0.64f, 0.66f);
        public static readonly Color Teal = new Color(0.36f, 0.62f, 0.58f);
        public static readonly Color TealDim = new Color(0.18f, 0.34f, 0.33f);
        public static readonly Color GoldLine = new Color(0.55f, 0.46f, 0.30f);
        // Recessed slot well: just a touch of set-back so the icon reads.
        public static readonly Color SlotFill = new Color(0.062f, 0.072f, 0.088f);
        public static readonly Color SlotEmpty = new Color(0.045f, 0.052f, 0.064f);
        public static readonly Color SlotBorder = new Color(0.20f, 0.22f, 0.26f);

        /// <summary>
        /// Calls Resources.Load on each access, so callers that use it repeatedly may want to keep
        /// the result.
        /// </summary>
        public static Font TitleFont => Resources.Load<Font>("UI/Cinzel");

        /// <summary>
        /// Offsets are relative to the anchors: with anchors (1,0)-(1,1) and offsets
        /// (-8,6)-(-2,-6), as in AddScrollbar, the result is a strip 6 units wide on the right
        /// edge, inset 6 units top and bottom.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name, Vector2 min, Vector2 max, Vector2 low, Vector2 high)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // Passing false keeps the local anchors and offsets set below in the parent's space
            // rather than preserving a world position.
            rt.SetParent(parent, false);
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = low; rt.offsetMax = high;
            return rt;
        }

        public static RectTransform Panel(Transform parent, string name, Vector2 min, Vector2 max, Vector2 low, Vector2 high)
        {
            var rt = Rect(parent, name, min, max, low, high);
            // The Image goes on before the frame is attached; the frame is then switched to its
            // modern look.
            rt.gameObject.AddComponent<Image>();
            // Modern holographic glass frame: sharp gunmetal corners, cyan glow, neon rim.
            var frame = FantasyFrame.Attach(rt, FantasyFrame.Style.Panel);
            frame.modern = true;
            return rt;
        }

        public static Text Label(Transform parent, string name, string text, int size,
            Vector2 min, Vector2 max, Vector2 low, Vector2 high)
        {
            var rt = Rect(parent, name, min, max, low, high);
            var label = rt.gameObject.AddComponent<Text>();
            // Uses the engine's built-in runtime font, so labels render without any asset in
            // Resources; raycastTarget is off so text never intercepts clicks meant for the
            // control underneath.
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = size;
            label.text = text;
            label.color = Gold;
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// The name is also the visible caption, through the Label added at the end.
        /// </summary>
        public static Button Button(Transform parent, string name, Vector2 min, Vector2 max, Vector2 low, Vector2 high, UnityEngine.Events.UnityAction action)
        {
            var rt = Rect(parent, name, min, max, low, high);
            rt.gameObject.AddComponent<Image>();
            var button = rt.gameObject.AddComponent<Button>();
            var frame = FantasyFrame.Attach(rt, FantasyFrame.Style.Button);
            frame.modern = true;
            // The frame, not the plain Image, is the tint target, so the hover, press and disabled
            // colours below are applied to the frame.
            button.targetGraphic = frame;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.04f, 1.02f, 0.96f);
            colors.pressedColor = new Color(0.82f, 0.80f, 0.74f);
            colors.disabledColor = new Color(0.62f, 0.64f, 0.66f, 0.55f);
            button.colors = colors;
            button.onClick.AddListener(action);
            // The label is inset 6 units left and right and 2 units top and bottom so the caption
            // clears the frame's border.
            Label(rt, "Label", name, 13, Vector2.zero, Vector2.one, new Vector2(6, 2), new Vector2(-6, -2)).color = Gold;
            return button;
        }

        /// Recessed well for an item slot: dark fill, a fine border.
        public static void StyleItemSlot(Image background, Outline border, bool occupied)
        {
            // Only the fill changes with occupancy; the border colour and its one-unit
            // right-and-down offset are the same for empty and filled slots.
            background.color = occupied ? SlotFill : SlotEmpty;
            border.effectColor = SlotBorder;
            border.effectDistance = new Vector2(1, -1);
        }

        /// <summary>
        /// Adds a thin track on the right edge of host and connects it to scroll, so the ScrollRect
        /// drives the handle and dragging the handle scrolls the content.
        /// </summary>
        public static void AddScrollbar(ScrollRect scroll, RectTransform host)
        {
            var track = Rect(host, "Scroll track", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-8, 6), new Vector2(-2, -6));
            track.gameObject.AddComponent<Image>().color = new Color(0.08f, 0.10f, 0.12f, 0.85f);
            // The handle fills the track apart from one unit at each side.
            var handle = Rect(track, "Scroll handle", new Vector2(0, 0), new Vector2(1, 1), new Vector2(1, 0), new Vector2(-1, 0));
            var hi = handle.gameObject.AddComponent<Image>();
            hi.color = TealDim;
            var bar = track.gameObject.AddComponent<Scrollbar>();
            // Bottom-to-top matches the ScrollRect's vertical position, where 0 is the bottom and
            // 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handle;
            bar.targetGraphic = hi;
            scroll.verticalScrollbar = bar;
            // AutoHide hides the bar while the content fits in the viewport; the sensitivity sets
            // how far one mouse-wheel step scrolls.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            scroll.scrollSensitivity = 22f;
        }

        public static Color Rarity(string rarity)
        {
            // Matching is exact and case-sensitive, so null, an empty string or a value such as
            // "Rare" all get the default grey-green.
            switch (rarity)
            {
                case "legendary": return new Color(1.00f, 0.63f, 0.25f);
                case "epic": return new Color(0.75f, 0.48f, 0.90f);
                case "rare": return new Color(0.35f, 0.65f, 1.00f);
                case "uncommon": return new Color(0.40f, 0.80f, 0.52f);
                default: return new Color(0.76f, 0.78f, 0.72f);
            }
        }

        /// Resolution order: per-item PNG (Resources/Inventory/Icons/{code}), catalog sprite, then
        /// the code-drawn kind tile.
        public static void Icon(Transform parent, string code, string kind, Color tint,
            Vector2 min, Vector2 max, Vector2 low, Vector2 high)
        {
            var rt = Rect(parent, "Item icon", min, max, low, high);
            // A sprite found here always wins, including for rune codes; the engraved plate below
            // is drawn only when no sprite exists.
            Sprite sprite = InventoryIconCatalog.Resolve(code);
            // Runes without art draw their ability sigil engraved on a dark plate.
            if (!sprite && code != null && code.EndsWith("_rune"))
            {
                var plate = rt.gameObject.AddComponent<Image>();
                plate.color = new Color(0.13f, 0.16f, 0.20f);
                plate.raycastTarget = false;
                var glyph = Rect(rt, "Rune engraving", Vector2.zero, Vector2.one, new Vector2(5, 5), new Vector2(-5, -5));
                var sigil = glyph.gameObject.AddComponent<TownAbilityIcon>();
                sigil.Code = code;
                sigil.raycastTarget = false;
                return;
            }
            // preserveAspect keeps non-square sprites undistorted inside the slot's rect.
            if (sprite)
            {
                var img = rt.gameObject.AddComponent<Image>();
                img.sprite = sprite;
                img.preserveAspect = true;
                img.raycastTarget = false;
            }
            else
            {
                // Null or unknown codes land here too; the glyph picks its shape from kind and
                // takes its colour from tint.
                var glyph = rt.gameObject.AddComponent<InventoryGlyph>();
                glyph.kind = kind;
                glyph.color = tint;
                glyph.raycastTarget = false;
            }
        }
    }

    /// Code-drawn item icons: simple polygon glyphs (quad segments for thick strokes) per item
    /// kind, in a -12..12 viewBox.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class InventoryGlyph : MaskableGraphic
    {
        /// <summary>
        /// Compared exactly against the names in OnPopulateMesh; any other value, including null,
        /// draws the sack shape.
        /// </summary>
        public string kind;

        /// <summary>
        /// Rebuilds the mesh whenever the graphic is dirtied, for example on a resize or colour
        /// change, so the shape always matches the current rect.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var c = rectTransform.rect.center;
            // Scaling by the shorter side over 32 keeps the glyph square and centred; the farthest
            // points, at 14 viewBox units, land 14/32 of the side from the centre, still inside
            // the rect. A 64x48 rect gives s = 1.5, so a point at x = 12 lands 18 units right of
            // centre.
            float s = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) / 32f;
            if (kind == "currency")
            {
                Seg(-5, -3, 8, ref v, ref c, ref s); Seg(5, 5, 8, ref v, ref c, ref s); Seg(5, 5, 4, ref v, ref c, ref s);
                Bar(-9, -4, -3, -4, ref v, ref c, ref s);
            }
            else if (kind == "material")
            {
                Bar(-12, -6, 0, -11, ref v, ref c, ref s); Bar(0, -11, 12, -5, ref v, ref c, ref s);
                Bar(12, -5, 7, 5, ref v, ref c, ref s); Bar(7, 5, -3, 8, ref v, ref c, ref s); Bar(-3, 8, -12, -6, ref v, ref c, ref s);
                Bar(-3, 8, 0, -11, ref v, ref c, ref s); Bar(-3, 8, 12, -5, ref v, ref c, ref s);
            }
            else if (kind == "person")
            {
                Seg(0, 10, 4, ref v, ref c, ref s); Bar(0, 5, 0, -4, ref v, ref c, ref s, 5);
                Bar(-7, 2, 7, 2, ref v, ref c, ref s, 3); Bar(-7, 2, -10, -7, ref v, ref c, ref s); Bar(7, 2, 10, -7, ref v, ref c, ref s);
                Bar(0, -4, -5, -14, ref v, ref c, ref s, 3); Bar(0, -4, 5, -14, ref v, ref c, ref s, 3);
            }
            else if (kind == "consumable")
            {
                Bar(-4, 12, 4, 12, ref v, ref c, ref s, 3); Bar(-3, 10, -3, 5, ref v, ref c, ref s); Bar(3, 10, 3, 5, ref v, ref c, ref s);
                Bar(-3, 5, -9, -1, ref v, ref c, ref s); Bar(3, 5, 9, -1, ref v, ref c, ref s); Bar(-9, -1, -8, -10, ref v, ref c, ref s);
                Bar(9, -1, 8, -10, ref v, ref c, ref s); Bar(-8, -10, 8, -10, ref v, ref c, ref s); Bar(-5, -5, 5, -5, ref v, ref c, ref s, 3);
            }
            else if (kind == "ring" || kind == "neck")
            {
                Seg(0, 0, 9, ref v, ref c, ref s); Bar(-4, 10, 0, 14, ref v, ref c, ref s); Bar(0, 14, 4, 10, ref v, ref c, ref s);
            }
            else if (kind == "weapon" || kind == "main_hand")
            {
                Bar(-9, -12, 10, 11, ref v, ref c, ref s, 3); Bar(10, 11, 6, 10, ref v, ref c, ref s); Bar(10, 11, 10, 6, ref v, ref c, ref s);
                Bar(-8, -2, 0, -9, ref v, ref c, ref s, 3);
            }
            else if (kind == "off_hand")
            {
                Bar(-10, 10, 10, 10, ref v, ref c, ref s); Bar(-10, 10, -8, -4, ref v, ref c, ref s); Bar(10, 10, 8, -4, ref v, ref c, ref s);
                Bar(-8, -4, 0, -13, ref v, ref c, ref s); Bar(8, -4, 0, -13, ref v, ref c, ref s); Bar(0, 8, 0, -8, ref v, ref c, ref s);
            }
            else if (kind == "armor" || kind == "chest")
            {
                Bar(-4, 12, -12, 6, ref v, ref c, ref s); Bar(4, 12, 12, 6, ref v, ref c, ref s); Bar(-12, 6, -8, 1, ref v, ref c, ref s);
                Bar(12, 6, 8, 1, ref v, ref c, ref s); Bar(-8, 1, -6, -11, ref v, ref c, ref s); Bar(8, 1, 6, -11, ref v, ref c, ref s);
                Bar(-6, -11, 6, -11, ref v, ref c, ref s); Bar(-4, 12, 0, 8, ref v, ref c, ref s); Bar(4, 12, 0, 8, ref v, ref c, ref s);
            }
            else if (kind == "head")
            {
                Seg(0, 1, 10, ref v, ref c, ref s); Bar(-10, 0, 10, 0, ref v, ref c, ref s); Bar(0, 0, 0, -9, ref v, ref c, ref s);
            }
            else // sack
            {
                Bar(-9, -10, 9, -10, ref v, ref c, ref s); Bar(9, -10, 11, 5, ref v, ref c, ref s); Bar(11, 5, 4, 10, ref v, ref c, ref s);
                Bar(4, 10, -4, 10, ref v, ref c, ref s); Bar(-4, 10, -11, 5, ref v, ref c, ref s); Bar(-11, 5, -9, -10, ref v, ref c, ref s);
                Bar(-8, 3, 8, 3, ref v, ref c, ref s); Bar(0, 5, 0, -2, ref v, ref c, ref s, 3);
            }
        }

        /// <summary>
        /// Draws one thick stroke as a quad from (x,y) to (xx,yy) in viewBox units; width is also
        /// in viewBox units, so strokes get thicker as the icon gets larger.
        /// </summary>
        void Bar(float x, float y, float xx, float yy, ref VertexHelper v, ref Vector2 ct, ref float s, float width = 2f)
        {
            var a = ct + new Vector2(x, y) * s;
            var b = ct + new Vector2(xx, yy) * s;
            // n is perpendicular to the segment with half the stroke width, so the four corners
            // a-n, a+n, b+n, b-n form a rectangle centred on the line. If both ends coincide,
            // normalized returns zero and the quad collapses to nothing.
            var n = new Vector2(-(b - a).y, (b - a).x).normalized * width * s * 0.5f;
            // Indices for the two triangles are relative to the vertex count before this stroke,
            // so strokes can be added in any order.
            var vi = v.currentVertCount;
            foreach (var p in new[] { a - n, a + n, b + n, b - n })
                v.AddVert(p, color, Vector2.zero);
            v.AddTriangle(vi, vi + 1, vi + 2);
            v.AddTriangle(vi, vi + 2, vi + 3);
        }

        /// <summary>
        /// Draws a ring outline, not a filled disc: sixteen chords around the centre.
        /// </summary>
        void Seg(float x, float y, float radius, ref VertexHelper v, ref Vector2 ct, ref float s)
        {
            for (int i = 0; i < 16; i++)
            {
                // Each chord spans pi/8, so sixteen of them cover the full 2*pi circle.
                float a0 = i * Mathf.PI / 8f, a1 = (i + 1) * Mathf.PI / 8f;
                Bar(x + Mathf.Cos(a0) * radius, y + Mathf.Sin(a0) * radius,
                    x + Mathf.Cos(a1) * radius, y + Mathf.Sin(a1) * radius, ref v, ref ct, ref s);
            }
        }
    }
}
