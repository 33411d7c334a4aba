// Stand-in for the Unity engine: RectTransform (anchors, pivot, sizes and the rect computed from the parent's rect), RectOffset, RectTransformUtility and the scene's Canvas.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        Vector2 min = new(.5f, .5f), max = new(.5f, .5f), anchored, size = new(100, 100), pivotValue = new(.5f, .5f);
        float z;
        public Vector2 anchorMin { get => min; set => min = value; }
        public Vector2 anchorMax { get => max; set => max = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, pivotValue);
            set { var offset = value - offsetMin; size -= offset; anchored += Vector2.Scale(offset, Vector2.one - pivotValue); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - pivotValue);
            set { var offset = value - offsetMax; size += offset; anchored += Vector2.Scale(offset, pivotValue); }
        }
        /// <summary>The rect of the parent this one is laid out in; a root canvas covers the screen in canvas units.</summary>
        internal Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorSpan { get { var p = ParentRect; return Vector2.Scale(max - min, p.size); } }
        public Rect rect
        {
            get
            {
                if (gameObject && gameObject.GetComponent<Canvas>() is { } canvas && canvas.isRootCanvas)
                { float s = canvas.scaleFactor; var full = new Vector2(Screen.width / s, Screen.height / s); return new Rect(-Vector2.Scale(full, pivotValue), full); }
                var sz = AnchorSpan + size;
                return new Rect(-Vector2.Scale(sz, pivotValue), sz);
            }
        }
        internal override bool IsOverlayRoot => gameObject && gameObject.GetComponent<Canvas>() is { } canvas && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace;
        internal override Vector3 GetLocalPosition()
        {
            if (gameObject && gameObject.GetComponent<Canvas>() is { } canvas && canvas.isRootCanvas) return new Vector3(Screen.width * .5f, Screen.height * .5f, z);
            if (parent is not RectTransform) return new Vector3(anchored.x, anchored.y, z);
            var p = ParentRect; var reference = p.position + Vector2.Scale(p.size, Vector2.Lerp(min, max, 0) + Vector2.Scale(max - min, pivotValue));
            var local = reference + anchored; return new Vector3(local.x, local.y, z);
        }
        internal override void SetLocalPosition(Vector3 value)
        {
            var current = GetLocalPosition(); anchored += new Vector2(value.x - current.x, value.y - current.y); z = value.z;
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            var s = size; s[(int)axis] = value - AnchorSpan[(int)axis]; size = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float value)
        {
            int axis = edge is Edge.Top or Edge.Bottom ? 1 : 0; bool end = edge is Edge.Top or Edge.Right;
            var a = min; a[axis] = end ? 1 : 0; min = a; a = max; a[axis] = end ? 1 : 0; max = a;
            var s = size; s[axis] = value; size = s;
            var p = anchored; p[axis] = end ? -inset - value * (1 - pivotValue[axis]) : inset + value * pivotValue[axis]; anchored = p;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        /// <summary>The rect on screen, in pixels from the lower left (overlay canvases: world space is screen space).</summary>
        internal Rect ScreenRect
        {
            get { var c = new Vector3[4]; GetWorldCorners(c); var lo = Vector3.Min(c[0], c[2]); var hi = Vector3.Max(c[0], c[2]); return new Rect(lo.x, lo.y, hi.x - lo.x, hi.y - lo.y); }
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class RectTransformUtility
    {
        /// <summary>
        /// The cam argument is ignored and the point is tested against the rect's screen rect, so
        /// the result can differ from Unity for camera and world-space canvases, where Unity first
        /// projects the point through the camera.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect.ScreenRect.Contains(screenPoint);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Always returns true and ignores cam, taking the point straight onto the rect's own z
            // plane. Unity projects a ray through the camera and returns false when that ray
            // misses the rectangle's plane.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z)); return true;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4]; bool any = false; var bounds = new Bounds();
            foreach (var r in child.GetComponentsInChildren<RectTransform>())
            {
                r.GetWorldCorners(corners);
                foreach (var c in corners) { var p = root.InverseTransformPoint(c); if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; } else bounds.Encapsulate(p); }
            }
            return bounds;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float planeDistance { get; set; } = 100;
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        internal float scale = 1;
        public float scaleFactor { get => !isRootCanvas ? rootCanvas.scaleFactor : GetComponent<UI.CanvasScaler>() is { enabled: true } scaler ? scaler.Factor() : scale; set => scale = value; }
        public bool isRootCanvas => transform.parent is null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; while (!c.isRootCanvas) c = c.transform.parent.GetComponentInParent<Canvas>(); return c; } }
        public static void ForceUpdateCanvases() => UnityEngine.StandIn.UI.UpdateCanvases();
    }
}
