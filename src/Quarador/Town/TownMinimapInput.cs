/*
 * Draws a rotatable arrow marker and turns pointer input on a minimap rect into callbacks. A left
 * click inside the ellipse inscribed in the rect is mapped to -1..1 coordinates, optionally passed
 * through CapturePoint, and held for half a second of unscaled time before Walk fires. A click
 * with clickCount of two or more drops the pending walk and fires Open instead. Non-left drags
 * report normalized Pan deltas, and scrolling reports a Zoom step of -1 or 1.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quarador.Town
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TownMinimapArrow : MaskableGraphic
    {
        public Vector2 Direction = Vector2.up;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = rectTransform.rect;
            float size = Mathf.Min(rect.width, rect.height);
            // Right is the clockwise perpendicular of Direction, so shape y runs along Direction;
            // a zero Direction collapses every vertex onto the rect center.
            Vector2 forward = Direction.normalized;
            Vector2 right = new Vector2(forward.y, -forward.x);
            // Maps shape coordinates, given as fractions of the smaller rect side, into rect
            // space; e.g. with Direction (1,0) the tip (0, .46) lands at center + (.46 * size, 0).
            Vector2 P(Vector2 p) => rect.center + (right * p.x + forward * p.y) * size;
            // Each tint is multiplied by the Graphic's color.
            void Triangle(Vector2 a, Vector2 b, Vector2 c, Color tint)
            {
                int i = mesh.currentVertCount;
                mesh.AddVert(P(a), tint * color, Vector2.zero);
                mesh.AddVert(P(b), tint * color, Vector2.zero);
                mesh.AddVert(P(c), tint * color, Vector2.zero);
                mesh.AddTriangle(i, i + 1, i + 2);
            }
            void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint) { Triangle(a, b, c, tint); Triangle(a, c, d, tint); }
            Color outline = new Color(.30f, .23f, .13f), light = new Color(.83f, .72f, .47f), shadow = new Color(.53f, .41f, .24f), gold = new Color(.96f, .86f, .63f);
            // The outline pieces go in first and the light and shadow halves over them, so later
            // triangles cover the dark shapes except at their edges.
            Quad(new Vector2(-.105f, -.34f), new Vector2(.105f, -.34f), new Vector2(.105f, .14f), new Vector2(-.105f, .14f), outline);
            Triangle(new Vector2(-.34f, .05f), new Vector2(.34f, .05f), new Vector2(0, .46f), outline);
            Quad(new Vector2(0, -.44f), new Vector2(.14f, -.29f), new Vector2(0, -.18f), new Vector2(-.14f, -.29f), outline);
            Quad(new Vector2(-.055f, -.29f), new Vector2(0, -.29f), new Vector2(0, .14f), new Vector2(-.055f, .14f), light);
            Quad(new Vector2(0, -.29f), new Vector2(.055f, -.29f), new Vector2(.055f, .14f), new Vector2(0, .14f), shadow);
            Triangle(new Vector2(-.25f, .1f), new Vector2(0, .1f), new Vector2(0, .38f), light);
            Triangle(new Vector2(0, .1f), new Vector2(.25f, .1f), new Vector2(0, .38f), shadow);
            Triangle(new Vector2(-.025f, .11f), new Vector2(.018f, .11f), new Vector2(0, .38f), gold);
            Triangle(new Vector2(-.075f, -.29f), new Vector2(0, -.22f), new Vector2(0, -.37f), light);
            Triangle(new Vector2(0, -.37f), new Vector2(0, -.22f), new Vector2(.075f, -.29f), shadow);
        }
    }

    public sealed class TownMinimapInput : MonoBehaviour, IPointerClickHandler, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public Action<Vector2> Walk, Pan;
        public Func<Vector2, Vector2> CapturePoint;
        public Action Open;
        public Action<int> Zoom;
        private bool dragging;
        private int dragEndedFrame = -1;
        private float deadline = -1;
        private Vector2 pending;

        /// <summary>
        /// Rescales local to -1..1 across the rect and reports whether it lies in the inscribed
        /// ellipse; e.g. a 200x100 rect centered at 0 maps (50,25) to (.5,.5), inside, and (80,40)
        /// to (.8,.8), outside since .8² + .8² = 1.28.
        /// </summary>
        public static bool MapPoint(Rect rect, Vector2 local, out Vector2 normalized)
        {
            normalized = new Vector2((local.x - rect.center.x) / rect.width * 2, (local.y - rect.center.y) / rect.height * 2);
            return normalized.sqrMagnitude <= 1;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Ignores clicks during a drag or in the frame one ended, so releasing a drag doesn't
            // also queue a walk.
            if (dragging || dragEndedFrame == Time.frameCount || e.button != PointerEventData.InputButton.Left) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, e.position, e.pressEventCamera, out Vector2 local) || !MapPoint(((RectTransform)transform).rect, local, out Vector2 mapped)) return;
            if (e.clickCount >= 2)
            {
                deadline = -1;
                Open?.Invoke();
                return;
            }
            // With no CapturePoint handler the mapped point is used as is; Update sends it once
            // the deadline passes unless a double click or OnDisable resets deadline to -1 first.
            pending = CapturePoint?.Invoke(mapped) ?? mapped;
            deadline = Time.unscaledTime + .5f;
        }
        private void Update()
        {
            if (deadline >= 0 && Time.unscaledTime >= deadline) { deadline = -1; Walk?.Invoke(pending); }
        }
        private void OnDisable() { deadline = -1; dragging = false; }
        public void OnBeginDrag(PointerEventData e)
        {
            // Left-button drags never pan; other buttons start a pan and drop any pending walk.
            if (e.button == PointerEventData.InputButton.Left) return;
            dragging = true; deadline = -1;
        }
        public void OnDrag(PointerEventData e)
        {
            if (!dragging) return;
            RectTransform r = (RectTransform)transform;
            // Converts the last pointer movement to MapPoint's -1..1 scale, negated; e.g. moving
            // 10 units right on a 200-wide rect pans by (-.1, 0). Nothing is sent if either point
            // fails to project.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.pressEventCamera, out Vector2 now) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position - e.delta, e.pressEventCamera, out Vector2 before)) Pan?.Invoke(new Vector2(-(now.x - before.x) / r.rect.width * 2, -(now.y - before.y) / r.rect.height * 2));
        }
        public void OnEndDrag(PointerEventData e)
        {
            if (!dragging) return;
            dragging = false;
            dragEndedFrame = Time.frameCount;
        }
        /// <summary>
        /// Any scroll whose y is not above zero, including a purely horizontal scroll, counts as
        /// +1.
        /// </summary>
        public void OnScroll(PointerEventData e) { Zoom?.Invoke(e.scrollDelta.y > 0 ? -1 : 1); }
    }
}
