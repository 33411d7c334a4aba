using UnityEngine;
using UnityEngine.UI;

namespace ArMmo
{
    /// <summary>
    /// The compass band over the map: the directions within 90° either side of the heading slide
    /// along a strip, the tracked target sits at its bearing (pinned to an edge when it is
    /// further round), and two lines read out the heading and the target.
    /// </summary>
    public sealed class RpgCompassStrip : MonoBehaviour
    {
        /// <summary>
        /// Degrees either side of the heading that the band spans, centre to edge.
        /// </summary>
        const float HalfView = 90f;
        static readonly string[] Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        RectTransform strip, marker;
        /// <summary>
        /// There is one label per entry of Points, and point i lies at bearing i × 45°.
        /// </summary>
        readonly Text[] ticks = new Text[Points.Length];
        Text headingText, targetText;
        Image markerIcon;

        public void Initialize(RectTransform panel)
        {
            var root = (RectTransform)transform;
            root.SetParent(panel, false);
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            root.offsetMin = new Vector2(10, 6); root.offsetMax = new Vector2(-10, -6);
            strip = InventoryWidgets.Rect(root, "Compass band", Vector2.up, Vector2.one, new Vector2(0, -34), Vector2.zero);
            strip.gameObject.AddComponent<RectMask2D>();
            var band = strip.gameObject.AddComponent<Image>(); band.raycastTarget = false;
            band.color = new Color(InventoryWidgets.Ink.r, InventoryWidgets.Ink.g, InventoryWidgets.Ink.b, .85f);
            for (int i = 0; i < Points.Length; i++)
            {
                // Even indices are the four cardinal points and get the larger font; N is tinted.
                ticks[i] = InventoryWidgets.Label(strip, "Compass " + Points[i], Points[i], i % 2 == 0 ? 15 : 11, new Vector2(.5f, 0), new Vector2(.5f, 1), new Vector2(-18, 0), new Vector2(18, 0));
                if (i == 0) ticks[i].color = new Color(1f, .45f, .32f);
            }
            var needle = InventoryWidgets.Rect(strip, "Compass needle", new Vector2(.5f, 0), new Vector2(.5f, 1), new Vector2(-1, 0), new Vector2(1, 0));
            var line = needle.gameObject.AddComponent<Image>(); line.color = InventoryWidgets.Gold; line.raycastTarget = false;
            marker = InventoryWidgets.Rect(strip, "Compass target", new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-13, -13), new Vector2(13, 13));
            markerIcon = marker.gameObject.AddComponent<Image>();
            markerIcon.preserveAspect = true; markerIcon.raycastTarget = false;
            headingText = InventoryWidgets.Label(root, "Compass heading", "", 12, Vector2.zero, Vector2.one, new Vector2(0, 0), new Vector2(0, -36));
            headingText.rectTransform.anchorMax = new Vector2(.4f, 1); headingText.alignment = TextAnchor.MiddleLeft;
            targetText = InventoryWidgets.Label(root, "Compass target reading", "", 12, new Vector2(.4f, 0), Vector2.one, Vector2.zero, new Vector2(0, -36));
            targetText.alignment = TextAnchor.MiddleRight; targetText.color = new Color(.84f, .89f, .85f);
        }

        /// <summary>
        /// heading and bearing are degrees clockwise from true north; distance is in metres. Without
        /// a valid heading the band stays blank and the status explains why.
        /// </summary>
        public void Render(float heading, bool headingValid, string status, bool targeted, float bearing, double distance, string label, Sprite icon)
        {
            if (!strip) return;
            // Half the band's width in pixels stands for 90°. With a 400 px band and heading 30°,
            // E (delta 60°) sits 60 / 90 × 200 ≈ 133 px right of the needle.
            float half = strip.rect.width * .5f;
            for (int i = 0; i < ticks.Length; i++)
            {
                // DeltaAngle wraps into −180..180, so at heading 350° N is +10° rather than −350°.
                float delta = Mathf.DeltaAngle(heading, i * 45f);
                bool shown = headingValid && Mathf.Abs(delta) <= HalfView;
                ticks[i].gameObject.SetActive(shown);
                if (shown) ticks[i].rectTransform.anchoredPosition = new Vector2(delta / HalfView * half, 0);
            }
            marker.gameObject.SetActive(targeted && headingValid);
            if (targeted && headingValid)
            {
                // Clamping pins a target more than 90° round to the nearer edge. half − 13 keeps
                // the 26 px marker wholly inside the band.
                float delta = Mathf.Clamp(Mathf.DeltaAngle(heading, bearing), -HalfView, HalfView);
                marker.anchoredPosition = new Vector2(delta / HalfView * (half - 13), 0);
                // Without a sprite the marker stays visible as a gold square.
                markerIcon.sprite = icon; markerIcon.color = icon ? Color.white : InventoryWidgets.Gold;
            }
            // Rounding and then Repeat makes 359.6° read 0° rather than 360°.
            headingText.text = headingValid ? string.Format("{0} {1:0}°", MapDirection.Cardinal(heading), Mathf.Repeat(Mathf.Round(heading), 360f)) : status;
            if (!targeted) { targetText.text = ""; return; }
            // Within the battle radius the reading is "within reach", below 1000 m whole metres,
            // and beyond that kilometres to one decimal; 1530 m reads "1.5 km".
            string away = distance <= WorldMap.BattleRadius ? "within reach" : distance < 1000 ? string.Format("{0:0} m", distance) : string.Format("{0:0.0} km", distance / 1000);
            // Without a heading no turn can be given, so the target's own compass point and
            // bearing are shown.
            targetText.text = string.Format("{0} · {1} · {2}", label, away,
                headingValid ? MapDirection.Turn(heading, bearing) : string.Format("{0} {1:0}°", MapDirection.Cardinal(bearing), Mathf.Repeat(Mathf.Round(bearing), 360f)));
        }
    }
}
