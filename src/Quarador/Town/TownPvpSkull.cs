/*
 * Draws a skull from ellipse fans and quads in fixed local units around the rect's pivot, not
 * scaled to the rect; Armed switches the bone tint. The socket-coloured shapes are drawn after the
 * bone shapes so they cover them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TownPvpSkull : MaskableGraphic
    {
        public bool Armed;

        /// <summary>
        /// Builds a fan: one center vertex, then 25 rim vertices from angle 0 to 2π with the last
        /// repeating the first, giving 24 triangles; x and y are the horizontal and vertical radii.
        /// </summary>
        private void Disk(VertexHelper v, Vector2 c, float x, float y, Color tint)
        {
            int i = v.currentVertCount;
            v.AddVert(c, tint, Vector2.zero);
            for (int n = 0; n <= 24; n++)
            {
                float a = n * Mathf.PI / 12;
                v.AddVert(c + new Vector2(Mathf.Cos(a) * x, Mathf.Sin(a) * y), tint, Vector2.zero);
                if (n > 0) v.AddTriangle(i, i + n, i + n + 1);
            }
        }
        private void Quad(VertexHelper v, float x, float y, float w, float h, Color tint)
        {
            int i = v.currentVertCount;
            foreach (var p in new[] { new Vector2(x, y), new Vector2(x + w, y), new Vector2(x + w, y + h), new Vector2(x, y + h) }) v.AddVert(p, tint, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Color bone = Armed ? new Color(1, .26f, .22f) : new Color(.36f, .87f, .53f);
            Color socket = new Color(.035f, .045f, .052f);
            Disk(v, new Vector2(0, 3), 9, 8, bone);
            Quad(v, -5, -7, 10, 8, bone);
            Disk(v, new Vector2(-4, 3), 2.4f, 2.8f, socket);
            Disk(v, new Vector2(4, 3), 2.4f, 2.8f, socket);
            Disk(v, new Vector2(0, -1), 1.3f, 1.7f, socket);
            // Three 1-wide socket strips at x offsets -3, 0 and 3 cut into the lower bone quad.
            for (int i = -1; i <= 1; i++) Quad(v, i * 3 - .5f, -7, 1, 3, socket);
        }
    }
}
