/*
 * Builds a full-screen loading screen entirely in code. Create makes a stretched root object and
 * adds this component, whose Awake builds a backdrop, shade, safe-area container, logo and a
 * console card holding labels, a progress track and one random tip. SetStage updates the card's
 * texts and progress and relies on the fields Awake assigns. Update reruns the layout every frame
 * from the current screen, so rotation and resizing need no extra handling.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ArMmo
{
    /// <summary>Warm welcome shown before the world is allowed to appear.</summary>
    public sealed class QuaradorLoadingView : MonoBehaviour
    {
        private static readonly string[] Tips =
        {
            "A well-packed backpack is the beginning of a good expedition.",
            "Know your enemy. Different creatures reward different tactics.",
            "Beyond the town gates, every journey has a story.",
            "Steel, spell or bow — make your own mark on Quarador."
        };

        private RawImage backdrop;
        private RectTransform safe, logo, card;
        private Text stage, detail, tip;
        private Image fill;
        private RectTransform track;

        public static QuaradorLoadingView Create(Transform parent)
        {
            var root = Rect(parent, "Quarador world entrance");
            Stretch(root);
            return root.gameObject.AddComponent<QuaradorLoadingView>();
        }

        private void Awake()
        {
            backdrop = Rect(transform, "Ruined Gate").gameObject.AddComponent<RawImage>();
            Stretch(backdrop.rectTransform);
            backdrop.texture = Resources.Load<Texture2D>("Brand/quarador-splash-portrait-v1");
            var shade = Rect(transform, "Atmosphere").gameObject.AddComponent<Image>();
            Stretch(shade.rectTransform); shade.color = new Color(.015f, .022f, .025f, .48f);
            safe = Rect(transform, "Safe area"); Stretch(safe);
            logo = Rect(safe, "Quarador"); var mark = logo.gameObject.AddComponent<Image>();
            mark.sprite = Resources.Load<Sprite>("Brand/quarador-logo-transparent-v1"); mark.preserveAspect = true; mark.raycastTarget = false;

            card = Rect(safe, "Loading console"); card.gameObject.AddComponent<Image>();
            FantasyFrame.Attach(card, FantasyFrame.Style.Panel);
            var mark_label = Label(card, "THE WORLD AWAITS", 12); Place(mark_label.rectTransform, 22, 166, -22, 188); mark_label.color = new Color(.63f, .57f, .4f);
            stage = Label(card, "Opening the gates", 24); stage.font = Resources.Load<Font>("UI/Cinzel"); Place(stage.rectTransform, 22, 119, -22, 161);
            detail = Label(card, "Preparing your adventure…", 14); Place(detail.rectTransform, 24, 72, -24, 115);
            track = Rect(card, "Measured loading progress"); track.gameObject.AddComponent<Image>().color = new Color(.1f, .14f, .14f); Place(track, 28, 57, -28, 60);
            fill = Rect(track, "Progress").gameObject.AddComponent<Image>(); Stretch(fill.rectTransform); fill.color = new Color(.42f, .64f, .57f);
            // Random.Range with int bounds excludes the upper bound, so the index is always a
            // valid tip.
            tip = Label(card, Tips[Random.Range(0, Tips.Length)], 12); Place(tip.rectTransform, 26, 13, -26, 49); tip.color = new Color(.64f, .69f, .68f);
            SetStage("Opening the gates", "Preparing your adventure…");
        }

        public void SetStage(string title, string message, float progress = -1)
        {
            // A negative progress, the default, hides the track entirely.
            stage.text = title; detail.text = message; track.gameObject.SetActive(progress >= 0);
            // With the fill stretched inside the track, anchorMax.x is the filled fraction: 0.3
            // fills 30% of the track's width.
            fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(progress), 1);
        }

        private void Update()
        {
            var r = Screen.safeArea;
            // The safe area comes in pixels and is divided by screen size to get anchors; a
            // 2400-pixel-high screen with a 100-pixel bottom inset gives anchorMin.y of about
            // 0.042.
            safe.anchorMin = new Vector2(r.xMin / Screen.width, r.yMin / Screen.height);
            safe.anchorMax = new Vector2(r.xMax / Screen.width, r.yMax / Screen.height);
            // Max(1, …) prevents division by zero while the host has no height yet.
            var host = (RectTransform)transform; float viewport = host.rect.width / Mathf.Max(1, host.rect.height);
            var image = backdrop.texture; float image_ratio = image ? (float)image.width / image.height : 1f;
            // Crops the backdrop to cover the view without stretching: with a viewport ratio of
            // 0.5 and an image ratio of 0.75, the visible width is 0.667 of the image, starting at
            // 0.167 so the crop stays centred.
            backdrop.uvRect = viewport < image_ratio
                ? new Rect((1 - viewport / image_ratio) * .5f, 0, viewport / image_ratio, 1)
                : new Rect(0, (1 - image_ratio / viewport) * .5f, 1, image_ratio / viewport);
            // The logo takes the smallest of 440, the safe width minus a 48 margin, and 75% of the
            // safe height, and keeps a 3:2 box.
            float width = safe.rect.width, height = safe.rect.height, logo_size = Mathf.Min(440f, width - 48f, height * .75f);
            logo.anchorMin = logo.anchorMax = new Vector2(.5f, .68f);
            logo.sizeDelta = new Vector2(logo_size, logo_size * 2f / 3f);
            logo.anchoredPosition = Vector2.zero;
            card.anchorMin = card.anchorMax = new Vector2(.5f, 0);
            card.pivot = new Vector2(.5f, 0);
            // The card sits on the bottom centre, raised by 116 or 12% of the safe height,
            // whichever is larger.
            card.anchoredPosition = new Vector2(0, Mathf.Max(116f, height * .12f));
            card.sizeDelta = new Vector2(Mathf.Min(580f, width - 40f), 204f);
        }

        private static RectTransform Rect(Transform parent, string name)
        {
            // SetParent with false keeps the new object's local layout values instead of adjusting
            // them to preserve a world position.
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false); return r;
        }

        private static void Stretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }

        private static void Place(RectTransform r, float left, float bottom, float right, float top)
        {
            // Anchors span the parent's bottom edge, so left and right are horizontal insets
            // (right given as negative) and bottom and top are heights above the parent's bottom;
            // in the 204-high card, 166 to 188 is a band near the top.
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.right; r.offsetMin = new Vector2(left, bottom); r.offsetMax = new Vector2(right, top);
        }

        private static Text Label(Transform parent, string value, int size)
        {
            // Each label's object is named after its initial text.
            var result = Rect(parent, value).gameObject.AddComponent<Text>();
            result.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); result.fontSize = size;
            result.text = value; result.color = new Color(.91f, .85f, .72f); result.alignment = TextAnchor.MiddleCenter;
            // Rich text is off, so any markup in stage or detail messages shows literally.
            result.raycastTarget = false; result.supportRichText = false;
            return result;
        }
    }
}
