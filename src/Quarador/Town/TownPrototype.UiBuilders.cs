using System;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Body text face for every town label; the engine's built-in runtime font, loaded once.
        /// </summary>
        Font BodyFont { get { if (!bodyFont) bodyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); return bodyFont; } }

        /// <summary>
        /// A child rect pinned to one anchor point: anchorMin = anchorMax = anchor, then pivot,
        /// position and size. Callers stretch it afterwards through anchorMax and the offsets.
        /// </summary>
        RectTransform UIRect(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 anchoredPosition, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor; rect.pivot = pivot;
            rect.anchoredPosition = anchoredPosition; rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// A Text child stretched over its parent in the town's body font and paper colour,
        /// left-aligned and vertically centred; it never catches the pointer.
        /// </summary>
        Text UIText(Transform parent, string text, int fontSize)
        {
            var rect = UIRect(parent, "Text", Vector2.zero, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero); rect.anchorMax = Vector2.one;
            var label = rect.gameObject.AddComponent<Text>();
            label.font = BodyFont; label.fontSize = fontSize; label.color = Paper; label.text = text;
            label.alignment = TextAnchor.MiddleLeft; label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// A HUD-teal button with a centred label child (the first Text under it) that runs onClick.
        /// </summary>
        Button UIButton(Transform parent, string label, Vector2 anchor, Vector2 pivot, Vector2 anchoredPosition, Vector2 size, Action onClick)
        {
            var rect = UIRect(parent, string.IsNullOrEmpty(label) ? "Button" : label, anchor, pivot, anchoredPosition, size);
            var face = rect.gameObject.AddComponent<Image>(); face.color = HudFace;
            var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = face; HudButtonPalette(button, face.color);
            var text = UIText(rect, label, 14); text.alignment = TextAnchor.MiddleCenter;
            text.rectTransform.offsetMin = new Vector2(6, 2); text.rectTransform.offsetMax = new Vector2(-6, -2);
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>Backs a rect with a flat Image of the colour and a thin bronze Outline.</summary>
        void Plate(RectTransform target, Color color)
        {
            target.gameObject.AddComponent<Image>().color = color;
            var edge = target.gameObject.AddComponent<Outline>(); edge.effectColor = new Color(.44f, .38f, .26f, .55f); edge.effectDistance = new Vector2(1, -1);
        }

        /// <summary>
        /// Desktop pages that open in the smaller management window, with tighter cards and their
        /// own saved layout ("quarador.window.panel.compact.v2." + page).
        /// </summary>
        bool CompactManagementPage(string page) => DesktopCombat && page is "Loot" or "Skills" or "Journal" or "Social" or "Friends" or "Party";

        /// <summary>The navigation hint box reused for a hovered loot slot: item name and quantity.</summary>
        public void ShowLootHint(string caption, RectTransform anchor)
        {
            if (!safe || !anchor) return;
            ShowInterfaceHint("Loot", anchor);
            interfaceHintTitle.text = caption;
            interfaceHintBody.text = "Click to take it. Stand within one tile.";
        }
    }
}
