using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ArMmo
{
    /// Item inspection tooltip: quantity, rarity, slot and stats on hover. Spawned on a
    /// screen-space overlay rather than parented to the slot, so it draws above the ScrollRect
    /// mask (and, being siblings, above the pane's own backing image).
    public sealed class InventoryHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler
    {
        public string Caption;
        GameObject tooltip;

        public void OnPointerEnter(PointerEventData e)
        {
            // Mobile platforms have no hover, so no tooltip is built; an empty caption also shows
            // nothing.
            if (Application.isMobilePlatform || string.IsNullOrEmpty(Caption)) return;
            var canvas = GetComponentInParent<Canvas>();
            if (!canvas) return;
            // Spawning on the canvas root rather than on the slot is what keeps the tooltip
            // outside the ScrollRect mask.
            var layer = (RectTransform)canvas.transform;
            var tip = InventoryWidgets.Rect(layer, "Parchment item tooltip", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(250f, 110f));
            // Anchors pin the centre; the size must live on the rect itself or an empty label
            // collapses to nothing and the tooltip is never seen.
            tip.pivot = new Vector2(0.5f, 0.5f);
            tip.sizeDelta = new Vector2(250f, 110f);
            Vector2 local;
            // An overlay canvas needs a null camera here; other render modes convert through the
            // canvas camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(layer, e.position,
                canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, out local);
            // Offset up-left of the pointer, then clamped so the 250x110 box stays inside the
            // canvas: the x margin of 130 covers half the width plus 5, the y margin of 60 covers
            // half the height plus 5.
            tip.anchoredPosition = new Vector2(Mathf.Clamp(local.x - 140f, layer.rect.xMin + 130f, layer.rect.xMax - 130f),
                Mathf.Clamp(local.y + 60f, layer.rect.yMin + 60f, layer.rect.yMax - 60f));
            tooltip = tip.gameObject;
            // Opaque parchment with a dark walnut border, on top of the panel: the tooltip is a
            // reading surface, so it must not be the see-through part of the inventory.
            var img = tooltip.AddComponent<Image>();
            img.color = new Color(0.79f, 0.72f, 0.56f, 0.98f);
            // The tooltip must not catch raycasts, otherwise it would take the pointer and fire
            // OnPointerExit on the slot beneath.
            img.raycastTarget = false;
            var rim = tooltip.AddComponent<Outline>();
            rim.effectColor = new Color(0.24f, 0.18f, 0.1f);
            rim.effectDistance = new Vector2(2f, -2f);
            var label = InventoryWidgets.Label(tip, "Item", Caption, 13, Vector2.zero, Vector2.one,
                new Vector2(12f, 9f), new Vector2(-12f, -9f));
            label.color = new Color(0.16f, 0.12f, 0.08f);
            label.alignment = TextAnchor.UpperLeft;
            // Captions are shown literally, so tags in item text are not interpreted.
            label.supportRichText = false;
        }

        public void OnPointerExit(PointerEventData e) { Clear(); }
        public void OnBeginDrag(PointerEventData e) { Clear(); }
        void OnDisable() { Clear(); }
        /// <summary>
        /// Destroy runs later in the frame, so the field is cleared at once and a second call does
        /// nothing.
        /// </summary>
        void Clear() { if (tooltip) Destroy(tooltip); tooltip = null; }
    }
}
