/*
 * Turns a UI RectTransform into a desktop-style window that can be moved, resized and locked
 * inside its parent rectangle, and remembers its placement in LocalPreferences. Initialize must
 * run first: it sets the window and parent rects and the preference key, restores or defaults the
 * geometry, and builds invisible handle children plus a lock button. Each handle's
 * TownWindowHandle forwards pointer events to Begin, Drag and End with its own edge direction.
 * Begin snapshots the start state, Drag derives new geometry from the pointer delta, and End saves
 * it. SetGeometry does all clamping and is also re-applied from LateUpdate when the parent is
 * resized.
 */
using System;
using System.Collections.Generic;
using Quarador.Local;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed class TownDesktopWindow : MonoBehaviour, IPointerDownHandler
    {
        /// <summary>
        /// Saved form: x and y are fractions of the parent size, while width and height are
        /// absolute units.
        /// </summary>
        [Serializable] private class Placement { public float x; public float y; public float width; public float height; }
        public float TitleDragHeight = 44f;
        public float HeaderButtonsWidth = 102f;
        public float GripSize = 28f;
        public float ControlSize = 24f;
        public Vector2 Minimum = new Vector2(360, 430);
        /// <summary>
        /// Infinite by default, so in practice the parent size is the upper bound.
        /// </summary>
        public Vector2 Maximum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        /// <summary>
        /// A zero width means the 600-unit fallback width is used. UniformResize and ScaledContent
        /// also rely on this being positive.
        /// </summary>
        public Vector2 DefaultSize = Vector2.zero;
        /// <summary>
        /// A negative x means no fixed default spot, so the window goes near the parent's right
        /// edge.
        /// </summary>
        public Vector2 DefaultPosition = new Vector2(-1, -1);
        public Vector2 LockButtonPosition = new Vector2(-52, -8);
        public bool Locked { get; private set; }
        public Button LockButton { get; private set; }
        public bool UniformResize;
        public RectTransform ScaledContent;
        private RectTransform rect, area;
        private string key;
        /// <summary>
        /// Invoked after each lock toggle, drag step and drag end, leaving it to the caller to
        /// decide what handling the pointer means.
        /// </summary>
        private Action consume;
        /// <summary>
        /// origin, size and pointerStart are captured in Begin. Drag always works from these rather
        /// than from the current geometry, so small errors do not build up between frames.
        /// </summary>
        private Vector2 origin, size, pointerStart, edge, lastArea;
        private bool dragging;
        private readonly List<GameObject> handles = new List<GameObject>();
        private TownWindowIcon lockIcon;

        public void Initialize(string preference, Action consumePointer)
        {
            rect = (RectTransform)transform;
            area = (RectTransform)rect.parent;
            key = preference; consume = consumePointer;
            // Anchors and pivot at the bottom-left make sizeDelta equal the window size and
            // anchoredPosition its corner offset from the parent's bottom-left, which is what the
            // clamping in SetGeometry assumes.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            Canvas.ForceUpdateCanvases();
            string json = LocalPreferences.GetString(key, "");
            Placement saved = null;
            try
            {
                if (json.Length > 0)
                {
                    saved = JsonUtility.FromJson<Placement>(json);
                }
            }
            catch (ArgumentException) { }
            Vector2 current = area.rect.size;
            // With no save and no defaults in a 1920x1080 parent, the size becomes (600, 886) and
            // the position (1304, 150), 16 units in from the right edge. SetGeometry then clamps
            // both.
            SetGeometry(saved != null ? new Vector2(saved.x * current.x, saved.y * current.y) : DefaultPosition.x >= 0 ? DefaultPosition : new Vector2(current.x - (DefaultSize.x > 0 ? DefaultSize.x : 600) - 16, 150),
                saved != null ? new Vector2(saved.width, saved.height) : DefaultSize.x > 0 ? DefaultSize : new Vector2(600, current.y - 194));
            // A zero edge direction means move. With a title height the drag strip spans the
            // header but leaves HeaderButtonsWidth free on the right. Without one, a grip tab is
            // placed just above the window's top edge.
            if (TitleDragHeight > 0)
            {
                Handle("Move window", Vector2.up, Vector2.one, new Vector2(10, -TitleDragHeight), new Vector2(-HeaderButtonsWidth, -4), Vector2.zero);
            }
            else
            {
                RectTransform grip = Handle("Move toolbar", Vector2.up, Vector2.one, new Vector2(0, 2), new Vector2(-26, 20), Vector2.zero);
                grip.GetComponent<Image>().color = new Color(0.04f, 0.05f, 0.06f, 0.9f);
                GameObject symbol = new GameObject("Move grip", typeof(RectTransform), typeof(TownWindowIcon));
                symbol.transform.SetParent(grip, false); RectTransform icon = (RectTransform)symbol.transform;
                icon.anchorMax = icon.anchorMin = new Vector2(0.5f, 0.5f); icon.sizeDelta = new Vector2(24, 14);
                symbol.GetComponent<TownWindowIcon>().Kind = TownWindowIcon.Symbol.Move; symbol.GetComponent<TownWindowIcon>().raycastTarget = false;
            }
            // Each strip straddles one border by a few units, and its direction says which sides
            // Drag moves: negative for left or bottom, positive for right or top.
            Handle("Resize left", Vector2.zero, Vector2.up, new Vector2(-5, 10), new Vector2(7, -10), new Vector2(-1, 0));
            Handle("Resize right", Vector2.right, Vector2.one, new Vector2(-7, 10), new Vector2(5, -10), new Vector2(1, 0));
            Handle("Resize top", Vector2.up, Vector2.one, new Vector2(10, -6), new Vector2(-10, 6), new Vector2(0, 1));
            Handle("Resize bottom", Vector2.zero, Vector2.right, new Vector2(10, -6), new Vector2(-10, 8), new Vector2(0, -1));
            // Anchored at the bottom-right with direction (1,-1), so one drag resizes both the
            // right and bottom edges.
            RectTransform corner = Handle("Resize corner", Vector2.right, Vector2.right,
                new Vector2(-GripSize, 0), new Vector2(4, GripSize), new Vector2(1, -1));
            // Three diagonal strokes at 20%, 40% and 60% across the corner. They ignore raycasts
            // so presses reach the corner handle underneath.
            for (int i = 0; i < 3; i++)
            {
                GameObject line = new GameObject("Grip line", typeof(RectTransform), typeof(Image));
                line.transform.SetParent(corner, false);
                RectTransform stroke = (RectTransform)line.transform;
                stroke.anchorMin = stroke.anchorMax = new Vector2(0.2f + i * 0.2f, 0.2f + i * 0.2f);
                stroke.pivot = new Vector2(0.5f, 0.5f);
                stroke.sizeDelta = new Vector2(GripSize * 0.45f, 1);
                stroke.localRotation = Quaternion.Euler(0, 0, -45);
                line.GetComponent<Image>().color = new Color(0.62f, 0.54f, 0.36f, 0.65f);
                line.GetComponent<Image>().raycastTarget = false;
            }
            LockButton = TownWindowIcon.Button(rect, "Window lock", LockButtonPosition,
                ControlSize, TownWindowIcon.Symbol.Lock, () => SetLocked(!Locked));
            lockIcon = LockButton.GetComponentInChildren<TownWindowIcon>();
            // The lock is restored only after LockButton and lockIcon exist, so RefreshLock can
            // update them as well as the handles.
            Locked = LocalPreferences.GetInt(key + ".locked", 0) == 1; RefreshLock();
            // Recording the current parent size stops LateUpdate from re-applying geometry until
            // the parent actually changes size.
            lastArea = current;
        }
        private RectTransform Handle(string name, Vector2 min, Vector2 max, Vector2 insetMin, Vector2 insetMax, Vector2 direction)
        {
            // A clear Image is invisible but still a raycast target, so the handle receives
            // presses. It is added to handles so RefreshLock can hide it.
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(TownWindowHandle));
            gameObject.transform.SetParent(transform, false); handles.Add(gameObject);
            RectTransform handle = (RectTransform)gameObject.transform;
            handle.anchorMin = min; handle.anchorMax = max; handle.offsetMin = insetMin; handle.offsetMax = insetMax;
            gameObject.GetComponent<Image>().color = Color.clear;
            TownWindowHandle behavior = gameObject.GetComponent<TownWindowHandle>();
            behavior.Window = this; behavior.Edge = direction;
            return handle;
        }
        public void SetLocked(bool value)
        {
            // End runs first so a drag in progress is finished and saved before the handles are
            // deactivated. The lock is persisted only when a key was given.
            End(); Locked = value; RefreshLock();
            if (!string.IsNullOrEmpty(key)) { LocalPreferences.SetInt(key + ".locked", value ? 1 : 0); LocalPreferences.Save(); }
            consume?.Invoke();
        }
        private void RefreshLock()
        {
            foreach (GameObject handle in handles)
            {
                if (handle)
                {
                    handle.SetActive(!Locked);
                }
            }
            if (lockIcon)
            {
                lockIcon.Locked = Locked;
                lockIcon.SetVerticesDirty();
            }
            if (LockButton)
            {
                LockButton.name = Locked ? "Unlock window" : "Lock window";
            }
        }
        /// <summary>
        /// Becoming the last sibling draws the window above the other siblings.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { transform.SetAsLastSibling(); }
        public void Begin(PointerEventData e, Vector2 direction)
        {
            if (Locked || e.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            OnPointerDown(e); consume?.Invoke(); edge = direction; origin = rect.anchoredPosition; size = rect.sizeDelta;
            // Dragging starts only if the press maps into the parent's local plane, so Drag
            // ignores presses it cannot place.
            dragging = RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out pointerStart);
        }
        private Vector2 ConstrainSize(Vector2 dimensions, Vector2 available)
        {
            // lower is capped by upper, so a parent smaller than Minimum still gives a valid
            // range.
            Vector2 upper = Vector2.Min(Maximum, available), lower = Vector2.Min(Minimum, upper);
            if (UniformResize && DefaultSize.x > 0 && DefaultSize.y > 0)
            {
                // Uniform mode keeps DefaultSize proportions, with the scale taken from the width
                // and clamped so both axes fit. For DefaultSize (400,500) in a parent of
                // (800,600), the scale range is 0.86 to 1.2, so a width of 1000 comes out as
                // (480,600).
                float scaleLow = Mathf.Min(lower.x / DefaultSize.x, lower.y / DefaultSize.y),
                    scaleHigh = Mathf.Min(upper.x / DefaultSize.x, upper.y / DefaultSize.y);
                return DefaultSize * Mathf.Clamp(dimensions.x / DefaultSize.x, scaleLow, scaleHigh);
            }
            return new Vector2(Mathf.Clamp(dimensions.x, lower.x, upper.x), Mathf.Clamp(dimensions.y, lower.y, upper.y));
        }
        public void Drag(PointerEventData e)
        {
            if (Locked) return;
            Vector2 local; if (!dragging || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out local)) return;
            Vector2 delta = local - pointerStart, position = origin, dimensions = size, available = area.rect.size, minimum = Vector2.Min(Minimum, available);
            if (edge == Vector2.zero) position += delta;
            else if (UniformResize)
            {
                // A corner drag projects the delta onto the edge-signed DefaultSize diagonal. With
                // DefaultSize (400,500), edge (1,-1) and delta (40,-50), that gives 41000/410000,
                // a scale change of 0.1. A side drag divides the delta on that axis by that side
                // of DefaultSize.
                float projection = edge.x != 0 && edge.y != 0
                    ? Vector2.Dot(delta, new Vector2(edge.x * DefaultSize.x, edge.y * DefaultSize.y)) / DefaultSize.sqrMagnitude
                    : edge.x != 0 ? edge.x * delta.x / DefaultSize.x : edge.y * delta.y / DefaultSize.y;
                dimensions = ConstrainSize(DefaultSize * (size.x / DefaultSize.x + projection), available);
                // For left or bottom edges the position moves by the size change, so the opposite
                // side stays fixed.
                if (edge.x < 0) position.x = origin.x + size.x - dimensions.x;
                if (edge.y < 0) position.y = origin.y + size.y - dimensions.y;
            }
            else
            {
                // Right and top edges grow with the delta, capped at the parent's far edge. Left
                // and bottom move the edge between 0 and the point that leaves the minimum size,
                // then size is recomputed so the far side stays put. With origin.x 100, width 500,
                // minimum 360 and delta -150, x becomes 0 and width 600.
                if (edge.x > 0) dimensions.x = Mathf.Clamp(size.x + delta.x, minimum.x, available.x - origin.x);
                if (edge.x < 0) { position.x = Mathf.Clamp(origin.x + delta.x, 0, origin.x + size.x - minimum.x); dimensions.x = origin.x + size.x - position.x; }
                if (edge.y > 0) dimensions.y = Mathf.Clamp(size.y + delta.y, minimum.y, available.y - origin.y);
                if (edge.y < 0) { position.y = Mathf.Clamp(origin.y + delta.y, 0, origin.y + size.y - minimum.y); dimensions.y = origin.y + size.y - position.y; }
            }
            SetGeometry(position, dimensions); consume?.Invoke();
        }
        public void End()
        {
            if (!dragging)
            {
                return;
            }
            dragging = false; consume?.Invoke(); Save();
        }
        public void SetGeometry(Vector2 position, Vector2 dimensions)
        {
            Vector2 available = area.rect.size;
            // When the parent is under 1 unit on either axis, the geometry is left unchanged.
            if (available.x < 1 || available.y < 1) { return; }
            dimensions = ConstrainSize(dimensions, available);
            // Max(0, ...) keeps the range valid when the window is larger than the parent. The 22
            // units reserved at the top keep the toolbar grip inside the parent.
            position = new Vector2(Mathf.Clamp(position.x, 0, Mathf.Max(0, available.x - dimensions.x)),
                Mathf.Clamp(position.y, 0, Mathf.Max(0, available.y - dimensions.y - (TitleDragHeight <= 0 ? 22 : 0))));
            rect.sizeDelta = dimensions; rect.anchoredPosition = position;
            // Content keeps its design size and is scaled by the width ratio, so a window 1.5
            // times DefaultSize.x shows it at 1.5x.
            if (ScaledContent) { ScaledContent.sizeDelta = DefaultSize; ScaledContent.localScale = Vector3.one * (dimensions.x / DefaultSize.x); }
        }
        public void Save()
        {
            if (!rect || !area || string.IsNullOrEmpty(key)) return;
            Vector2 available = area.rect.size, position = rect.anchoredPosition, dimensions = rect.sizeDelta;
            // Position is stored as a fraction of the parent, so x 1304 in a 1920-wide parent
            // saves as about 0.68 and scales with a new resolution. Max(1, ...) guards a
            // zero-sized parent.
            LocalPreferences.SetString(key, JsonUtility.ToJson(new Placement { x = position.x / Mathf.Max(1, available.x), y = position.y / Mathf.Max(1, available.y), width = dimensions.x, height = dimensions.y }));
            LocalPreferences.Save();
        }
        /// <summary>
        /// When the parent is resized, the current geometry is re-applied so the window is clamped
        /// back inside it.
        /// </summary>
        private void LateUpdate() { if (area && area.rect.size != lastArea) { lastArea = area.rect.size; SetGeometry(rect.anchoredPosition, rect.sizeDelta); } }
        /// <summary>
        /// Disabling ends any drag and saves, so a window hidden mid-drag keeps its last placement.
        /// </summary>
        private void OnDisable() { End(); Save(); }
    }

    public sealed class TownWindowHandle : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public TownDesktopWindow Window;
        public Vector2 Edge;
        /// <summary>
        /// Turning off the drag threshold lets OnDrag arrive without an initial movement threshold,
        /// so the window follows the pointer from the press.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { e.useDragThreshold = false; Window.Begin(e, Edge); }
        public void OnBeginDrag(PointerEventData e) { }
        public void OnDrag(PointerEventData e) { Window.Drag(e); }
        public void OnEndDrag(PointerEventData e) { Window.End(); }
    }

    public sealed class TownEmbeddedEquipment : MonoBehaviour
    {
    }
}
