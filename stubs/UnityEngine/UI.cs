// Stand-in for the Unity engine: the uGUI classes (graphics, text, controls, layout, masks) the game builds its screens from. Nothing is drawn; meshes are built into a VertexHelper.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the uGUI classes without drawing anything. A graphic's Rebuild fills a VertexHelper
    /// with one quad over its rect, lets enabled mesh effects change it, and keeps only the
    /// triangle count. Text builds no mesh; its size is measured from a fixed glyph size. Controls
    /// react to pointer calls and fire their UnityEvents. Layout.Run walks a rect tree from the top
    /// down, applying a content size fitter, then an aspect ratio fitter, then the layout group,
    /// before it recurses into each child.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    public sealed class CanvasRenderer : Component { }
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
    public struct UIVertex { public Vector3 position; public Color32 color; public Vector4 uv0, uv1; public static UIVertex simpleVert => new() { color = new Color32(255, 255, 255, 255) }; }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<UIVertex> vertices = new();
        internal readonly List<int> indices = new();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(UIVertex v) => vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => vertices[i] = vertex;
    }

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color colorValue = Color.white;
        internal bool dirty = true;
        internal Rect builtFor;
        /// <summary>Triangles of the last mesh built, for those who check that a graphic has content.</summary>
        internal int triangles;
        public virtual Color color { get => colorValue; set { if (colorValue == value) return; colorValue = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        static Material defaultMaterial;
        Material materialValue;
        public static Material defaultGraphicMaterial => defaultMaterial ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        public virtual Material material { get => materialValue ?? defaultGraphicMaterial; set => materialValue = value; }
        public virtual void SetVerticesDirty() => dirty = true;
        public virtual void SetMaterialDirty() { }
        public virtual void SetAllDirty() => dirty = true;
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect; vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero); vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.up);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.one); vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.right);
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        internal void Rebuild()
        {
            var r = rectTransform.rect;
            if (!dirty && r == builtFor) return;
            dirty = false; builtFor = r;
            var vh = new VertexHelper(); OnPopulateMesh(vh);
            foreach (var effect in GetComponents<BaseMeshEffect>()) if (effect.enabled) effect.ModifyMesh(vh);
            triangles = vh.currentIndexCount / 3;
        }
        protected override void OnEnable() { base.OnEnable(); dirty = true; }
        internal virtual float PreferredWidth => 0;
        internal virtual float PreferredHeightFor(float width) => 0;
    }

    public abstract class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        Sprite spriteValue; float fill = 1;
        public Sprite sprite { get => spriteValue; set { spriteValue = value; SetVerticesDirty(); } }
        public bool preserveAspect { get; set; }
        /// <summary>
        /// The type, fill and preserveAspect settings do not change the mesh in this stub, and
        /// every image draws as one quad over its whole rect. In Unity, sliced, tiled and filled
        /// images build different meshes.
        /// </summary>
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get => fill; set { fill = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public override Material material { get => base.material; set => base.material = value; }
        internal override float PreferredWidth => sprite ? sprite.rect.width : 0;
        internal override float PreferredHeightFor(float width) => sprite ? sprite.rect.height : 0;
    }

    public class RawImage : MaskableGraphic
    {
        Texture textureValue;
        public Texture texture { get => textureValue; set { textureValue = value; SetVerticesDirty(); } }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public class Text : MaskableGraphic
    {
        string value = "";
        int size = 14;
        public virtual string text { get => value; set { this.value = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get => size; set { size = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        /// <summary>The text as it shows: rich-text tags stripped where rich text is on.</summary>
        internal string Shown => supportRichText ? System.Text.RegularExpressions.Regex.Replace(value, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : value;
        // Glyphs are measured as the engine's built-in font roughly is: half the font size wide, 1.15 lines high.
        float Glyph => size * .5f;
        float Line => size * 1.15f * lineSpacing;
        /// <summary>
        /// In this stub a text builds no glyph quads, so its triangle count stays zero whatever it
        /// holds. In Unity, one quad is built for each visible character.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        public virtual float preferredWidth => PreferredWidth;
        public virtual float preferredHeight => PreferredHeightFor(rectTransform.rect.width);
        internal override float PreferredWidth => Shown.Split('\n').Max(l => l.Length) * Glyph;
        internal override float PreferredHeightFor(float width)
        {
            if (Shown.Length == 0) return 0;
            int lines = 0; int perLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0 ? Math.Max(1, (int)(width / Glyph)) : int.MaxValue;
            foreach (var line in Shown.Split('\n')) lines += Math.Max(1, (int)Math.Ceiling(line.Length / (double)perLine));
            return lines * Line;
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour { public virtual void ModifyMesh(VertexHelper vh) { } }
    /// <summary>
    /// Shadow and Outline add no vertices in this stub, because ModifyMesh keeps the base class's
    /// empty body. In Unity, these effects add offset copies of the graphic's mesh in the effect
    /// color.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new() { normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f), selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.78f, .78f, .78f, .5f), colorMultiplier = 1, fadeDuration = .1f };
    }
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Navigation() { mode = Mode.Automatic; }
        public Mode mode { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new();
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t is not null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>()) { if (!g.enabled) continue; if (!g.interactable) return false; if (g.ignoreParentGroups) stop = true; }
                if (stop) break;
            }
            return true;
        }
        public virtual void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        public virtual void OnPointerDown(PointerEventData eventData) { if (IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left) Select(); }
        /// <summary>
        /// Pointer up, enter and exit do nothing in this stub, and the colors and transition are
        /// never applied to the target graphic. In Unity, these events change the selection state
        /// and tint the graphic.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        internal virtual void OnSelectChange(bool selected) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }
        string value = "";
        Text textValue;
        Graphic placeholderValue;
        bool focused;
        public OnChangeEvent onValueChanged { get; set; } = new();
        public EndEditEvent onEndEdit { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public Text textComponent { get => textValue; set { textValue = value; Show(); } }
        public Graphic placeholder { get => placeholderValue; set { placeholderValue = value; Show(); } }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public bool isFocused => focused && IsActive();
        public string text { get => value; set { if (Set(value)) onValueChanged.Invoke(this.value); } }
        public void SetTextWithoutNotify(string input) => Set(input);
        bool Set(string input)
        {
            input ??= "";
            if (contentType == ContentType.IntegerNumber) input = new string(input.Where((c, i) => char.IsDigit(c) || (i == 0 && c == '-')).ToArray());
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == value) return false;
            value = input; caretPosition = selectionAnchorPosition = selectionFocusPosition = value.Length; Show(); return true;
        }
        void Show()
        {
            if (textValue) textValue.text = contentType is ContentType.Password or ContentType.Pin ? new string('*', value.Length) : value;
            if (placeholderValue) placeholderValue.enabled = value.Length == 0;
        }
        public void ActivateInputField() { if (!IsActive() || !IsInteractable()) return; focused = true; if (EventSystem.current && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject); caretPosition = value.Length; }
        public void DeactivateInputField() { if (!focused) return; focused = false; onEndEdit.Invoke(value); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        internal override void OnSelectChange(bool selected) { if (selected) ActivateInputField(); else DeactivateInputField(); }
        protected override void OnDisable() { base.OnDisable(); focused = false; }
        /// <summary>Typing as the keyboard does it: replaces the text, then Enter on a single line submits and ends the edit.</summary>
        internal void Type(string typed) { ActivateInputField(); if (!readOnly) text = typed; }
    }

    public class Slider : Selectable, IDragHandler
    {
        public class SliderEvent : UnityEvent<float> { }
        float valueField;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new();
        public virtual float value { get => valueField; set { if (Set(value)) onValueChanged.Invoke(valueField); } }
        public float normalizedValue => Mathf.Approximately(minValue, maxValue) ? 0 : Mathf.InverseLerp(minValue, maxValue, valueField);
        public virtual void SetValueWithoutNotify(float input) => Set(input);
        bool Set(float input)
        {
            input = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (wholeNumbers) input = Mathf.Round(input);
            if (input == valueField) return false;
            valueField = input;
            if (fillRect) { fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = new Vector2(normalizedValue, 1); }
            if (handleRect) { handleRect.anchorMin = new Vector2(normalizedValue, 0); handleRect.anchorMax = new Vector2(normalizedValue, 1); }
            return true;
        }
        /// <summary>A press or drag sets the value where the pointer is along the slider, left to right.</summary>
        void Follow(PointerEventData data)
        {
            var r = ((RectTransform)transform).ScreenRect;
            if (IsActive() && IsInteractable() && r.width > 0) value = Mathf.Lerp(minValue, maxValue, (data.position.x - r.xMin) / r.width);
        }
        public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); Follow(eventData); }
        public virtual void OnDrag(PointerEventData eventData) => Follow(eventData);
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// In this stub the value is stored exactly as given: it is not clamped, and the handle
        /// does not move. In Unity, the value is clamped to 0..1 and the handle's anchors are
        /// updated.
        /// </summary>
        public float value { get; set; }
        public float size { get; set; } = .2f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        Vector2 dragStart, contentStart;
        RectTransform View => viewport ? viewport : (RectTransform)transform;
        float Overflow => content ? Mathf.Max(0, content.rect.height - View.rect.height) : 0;
        /// <summary>1 at the top, 0 at the bottom, as the engine counts it.</summary>
        public float verticalNormalizedPosition
        {
            get => Overflow <= 0 ? 1 : 1 - Mathf.Clamp01(content.anchoredPosition.y / Overflow);
            set { if (!content) return; var p = content.anchoredPosition; p.y = (1 - Mathf.Clamp01(value)) * Overflow; content.anchoredPosition = p; }
        }
        public virtual void StopMovement() { }
        void MoveTo(Vector2 position)
        {
            if (!content) return;
            var p = content.anchoredPosition;
            // Elastic movement clamps at once, the same as Clamped, and horizontal movement is
            // never clamped here. In Unity, elastic content can overshoot and then springs back,
            // and clamping applies to both axes.
            if (vertical) p.y = movementType == MovementType.Unrestricted ? position.y : Mathf.Clamp(position.y, 0, Overflow);
            if (horizontal) p.x = position.x;
            content.anchoredPosition = p;
        }
        public virtual void OnBeginDrag(PointerEventData eventData) { dragStart = eventData.position; contentStart = content ? content.anchoredPosition : Vector2.zero; }
        public virtual void OnDrag(PointerEventData eventData) => MoveTo(contentStart + (eventData.position - dragStart) / Mathf.Max(.01f, ((RectTransform)transform).lossyScale.y));
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData data) { if (content) MoveTo(content.anchoredPosition + new Vector2(data.scrollDelta.x, -data.scrollDelta.y) * scrollSensitivity); }
    }

    /// <summary>
    /// Neither RectMask2D nor Mask clips anything in this stub. In Unity, children outside the
    /// masking rect or the mask graphic are hidden.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1;
        internal float Factor()
        {
            // ConstantPhysicalSize also returns scaleFactor unchanged in this stub. In Unity, that
            // mode derives the factor from the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Mathf.Log(Screen.width / referenceResolution.x, 2), h = Mathf.Log(Screen.height / referenceResolution.y, 2);
            return Mathf.Pow(2, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster { }

    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1;
        public virtual float minHeight { get; set; } = -1;
        public virtual float preferredWidth { get; set; } = -1;
        public virtual float preferredHeight { get; set; } = -1;
        public virtual float flexibleWidth { get; set; } = -1;
        public virtual float flexibleHeight { get; set; } = -1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
        internal IEnumerable<RectTransform> Children => transform.children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf && !(c.GetComponent<LayoutElement>()?.ignoreLayout ?? false)).ToList();
        internal abstract void Arrange(RectTransform self);
        internal abstract float PreferredHeightFor(float width);
        internal abstract float PreferredWidth { get; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        protected bool IsVertical;
        float ChildWidth(RectTransform c, float inner) => IsVertical ? (childControlWidth ? (childForceExpandWidth || Layout.Flexible(c, 0) > 0 ? inner : Mathf.Min(inner, Layout.Preferred(c, 0, inner))) : c.rect.width) : 0;
        internal override float PreferredWidth
        {
            get
            {
                var kids = Children.ToList();
                var widths = kids.Select(c => childControlWidth ? Layout.Preferred(c, 0, 0) : c.rect.width);
                return padding.horizontal + (IsVertical ? (widths.Any() ? widths.Max() : 0) : widths.Sum() + spacing * Math.Max(0, kids.Count - 1));
            }
        }
        internal override float PreferredHeightFor(float width)
        {
            var kids = Children.ToList(); float inner = width - padding.horizontal;
            var widths = IsVertical ? kids.Select(c => ChildWidth(c, inner)).ToList() : Split(kids, inner);
            var heights = kids.Select((c, i) => childControlHeight ? Layout.Preferred(c, 1, widths[i]) : c.rect.height).ToList();
            return padding.vertical + (IsVertical ? heights.Sum() + spacing * Math.Max(0, kids.Count - 1) : (heights.Any() ? heights.Max() : 0));
        }
        List<float> Split(List<RectTransform> kids, float inner)
        {
            var sizes = kids.Select(c => childControlWidth ? Layout.Preferred(c, 0, 0) : c.rect.width).ToList();
            float free = inner - sizes.Sum() - spacing * Math.Max(0, kids.Count - 1);
            if (childControlWidth)
            {
                var flex = kids.Select(c => Mathf.Max(Layout.Flexible(c, 0), childForceExpandWidth ? 1 : 0)).ToList(); float total = flex.Sum();
                if (free > 0 && total > 0) for (int i = 0; i < sizes.Count; i++) sizes[i] += free * flex[i] / total;
                else if (free < 0) { float scale = Mathf.Max(0, inner - spacing * Math.Max(0, kids.Count - 1)) / Mathf.Max(1, sizes.Sum()); for (int i = 0; i < sizes.Count; i++) sizes[i] = Mathf.Max(Layout.Min(kids[i], 0), sizes[i] * scale); }
            }
            return sizes;
        }
        internal override void Arrange(RectTransform self)
        {
            var kids = Children.ToList(); var r = self.rect;
            float innerW = r.width - padding.horizontal, innerH = r.height - padding.vertical;
            if (IsVertical)
            {
                var widths = kids.Select(c => ChildWidth(c, innerW)).ToList();
                var heights = kids.Select((c, i) => childControlHeight ? Layout.Preferred(c, 1, widths[i]) : c.rect.height).ToList();
                float free = innerH - heights.Sum() - spacing * Math.Max(0, kids.Count - 1);
                if (childControlHeight && free > 0) { var flex = kids.Select(c => Mathf.Max(Layout.Flexible(c, 1), childForceExpandHeight ? 1 : 0)).ToList(); float total = flex.Sum(); if (total > 0) for (int i = 0; i < heights.Count; i++) heights[i] += free * flex[i] / total; }
                // Children in a vertical group always start at the top padding, whatever
                // childAlignment says. In Unity, the column shifts down by part of the spare
                // height when the children do not fill the group.
                float y = padding.top;
                for (int i = 0; i < kids.Count; i++)
                {
                    float x = padding.left + (innerW - widths[i]) * ((int)childAlignment % 3) / 2f;
                    kids[i].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, x, widths[i]);
                    kids[i].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, y, heights[i]);
                    y += heights[i] + spacing;
                }
            }
            else
            {
                // Children in a horizontal group always start at the left padding, whatever
                // childAlignment says. In Unity, the row shifts right by part of the spare width
                // when the children do not fill the group.
                var widths = Split(kids, innerW); float x = padding.left;
                for (int i = 0; i < kids.Count; i++)
                {
                    float h = childControlHeight ? (childForceExpandHeight ? innerH : Mathf.Min(innerH, Layout.Preferred(kids[i], 1, widths[i]))) : kids[i].rect.height;
                    kids[i].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, x, widths[i]);
                    kids[i].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, padding.top + (innerH - h) * ((int)childAlignment / 3) / 2f, h);
                    x += widths[i] + spacing;
                }
            }
        }
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { public VerticalLayoutGroup() { IsVertical = true; } }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { public HorizontalLayoutGroup() { IsVertical = false; } }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Vector2 cellSize { get; set; } = new(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        int Columns(float width) => constraint == Constraint.FixedColumnCount ? Math.Max(1, constraintCount)
            : constraint == Constraint.FixedRowCount ? Math.Max(1, (int)Math.Ceiling(Children.Count() / (float)Math.Max(1, constraintCount)))
            : Math.Max(1, (int)((width - padding.horizontal + spacing.x) / (cellSize.x + spacing.x)));
        internal override float PreferredWidth => padding.horizontal + Columns(float.MaxValue / 4) * (cellSize.x + spacing.x) - spacing.x;
        internal override float PreferredHeightFor(float width) { int n = Children.Count(), rows = (n + Columns(width) - 1) / Columns(width); return padding.vertical + Math.Max(0, rows * (cellSize.y + spacing.y) - spacing.y); }
        internal override void Arrange(RectTransform self)
        {
            int columns = Columns(self.rect.width), i = 0;
            foreach (var c in Children)
            {
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, padding.left + i % columns * (cellSize.x + spacing.x), cellSize.x);
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, padding.top + i / columns * (cellSize.y + spacing.y), cellSize.y);
                i++;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1;
        internal void Fit(RectTransform self)
        {
            // WidthControlsHeight and HeightControlsWidth return here without changing anything.
            // In Unity, these modes set one side of the rect from the other side and aspectRatio.
            if (aspectMode is not (AspectMode.FitInParent or AspectMode.EnvelopeParent) || self.parent is not RectTransform parent) return;
            var p = parent.rect.size; if (p.x <= 0 || p.y <= 0 || aspectRatio <= 0) return;
            bool byWidth = (p.x / p.y < aspectRatio) == (aspectMode == AspectMode.FitInParent);
            var size = byWidth ? new Vector2(p.x, p.x / aspectRatio) : new Vector2(p.y * aspectRatio, p.y);
            self.anchorMin = Vector2.zero; self.anchorMax = Vector2.one; self.anchoredPosition = Vector2.zero; self.sizeDelta = size - p;
        }
    }

    public class CanvasUpdateRegistry { internal static bool rebuilding; public static bool IsRebuildingGraphics() => rebuilding; }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => Layout.Preferred(rect, 1, rect.rect.width);
        public static float GetPreferredWidth(RectTransform rect) => Layout.Preferred(rect, 0, 0);
    }
    public class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Layout.Run(layoutRoot); }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.UI;

    /// <summary>The layout pass: sizes that layout groups, layout elements and content size fitters ask for.</summary>
    static class Layout
    {
        internal static float Min(RectTransform c, int axis)
        {
            var e = c.GetComponent<LayoutElement>(); float v = e && e.enabled ? (axis == 0 ? e.minWidth : e.minHeight) : -1; return Mathf.Max(0, v);
        }
        internal static float Flexible(RectTransform c, int axis)
        {
            var e = c.GetComponent<LayoutElement>(); return e && e.enabled ? Mathf.Max(0, axis == 0 ? e.flexibleWidth : e.flexibleHeight) : 0;
        }
        /// <summary>The engine's rule: the largest of the min size and the preferred sizes that the object's layout components report.</summary>
        internal static float Preferred(RectTransform c, int axis, float width)
        {
            float value = 0;
            var group = c.GetComponent<LayoutGroup>();
            if (group && group.enabled) value = axis == 0 ? group.PreferredWidth : group.PreferredHeightFor(width);
            foreach (var g in c.GetComponents<Graphic>()) if (g.enabled) value = Mathf.Max(value, axis == 0 ? g.PreferredWidth : g.PreferredHeightFor(width));
            var e = c.GetComponent<LayoutElement>();
            if (e && e.enabled) { float p = axis == 0 ? e.preferredWidth : e.preferredHeight; if (p >= 0) value = p; }
            return Mathf.Max(value, Min(c, axis));
        }
        internal static void Run(RectTransform root)
        {
            if (!root || !root.gameObject.activeInHierarchy) return;
            var fitter = root.GetComponent<ContentSizeFitter>();
            if (fitter && fitter.enabled)
            {
                // MinSize is not applied in this stub; only PreferredSize resizes the rect. In
                // Unity, MinSize sets the rect to the minimum size that its layout components
                // report.
                if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize) root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Preferred(root, 0, 0));
                if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize) root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Preferred(root, 1, root.rect.width));
            }
            var aspect = root.GetComponent<AspectRatioFitter>();
            if (aspect && aspect.enabled) aspect.Fit(root);
            var group = root.GetComponent<LayoutGroup>();
            if (group && group.enabled) group.Arrange(root);
            foreach (var child in root.children.OfType<RectTransform>().ToList()) Run(child);
        }
    }
}
