/*
 * Draws a small map marker from coloured rectangles and triangles in local units around the pivot,
 * with no scaling to the rect size. The skeleton flag switches between two complete drawings.
 * Later shapes are drawn over earlier ones, so each outline is laid down before the face that
 * covers it.
 */
using UnityEngine;
using UnityEngine.UI;
using Quarador.Town;

namespace ArMmo
{
    /// Hand-coded goblin / skeleton smiley for the world map.
    public sealed class MapGoblinIcon : MaskableGraphic
    {
        /// <summary>
        /// When true, the goblin part is never built because the method returns after the skeleton.
        /// </summary>
        public bool skeleton;

        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            if (skeleton)
            {
                // Bone smiley: dark eye sockets, cyan eyes, a jagged mouth.
                var bone = new Color(0.90f, 0.87f, 0.70f);
                // The cranium and jaw overlap from y = -5 upward, so the head reads as one shape.
                Rect(v, -10, -5, 10, 11, bone);        // bone cranium
                Rect(v, -7, -11, 7, -5, bone);         // jaw
                Rect(v, -8, -1, -2, 4, new Color(0.10f, 0.20f, 0.20f));   // eye sockets
                Rect(v, 2, -1, 8, 4, new Color(0.10f, 0.20f, 0.20f));
                Rect(v, -6, 0, -4, 2, Color.cyan); Rect(v, 4, 0, 6, 2, Color.cyan);       // glowing eyes
                // The teeth loop runs with x = -5, -2, 1 and 4, giving four teeth one unit wide,
                // drawn over the jaw.
                Rect(v, -2, -5, 2, -2, Color.black);   // nose gap
                // teeth
                for (int x = -5; x <= 5; x += 3) Rect(v, x, -11, x + 1, -7, new Color(0.30f, 0.30f, 0.25f));
                return;
            }
            var green = new Color(0.43f, 0.67f, 0.23f);
            var dark = new Color(0.18f, 0.34f, 0.12f);
            // ears
            Triangle(v, new Vector2(-10, 4), new Vector2(-19, 10), new Vector2(-12, -6), green);
            Triangle(v, new Vector2(10, 4), new Vector2(19, 2 + 8), new Vector2(12, -6), green);
            // face: dark outline under bright face
            Rect(v, -11, -10, 11, 9, dark);
            Rect(v, -10, -6, 10, 10, green);
            // bright glowing eyes
            Rect(v, -8, 0, -2, 3, new Color(1f, 0.83f, 0.19f));
            Rect(v, 2, 0, 8, 3, new Color(1f, 0.83f, 0.19f));
            // The black pupils are drawn after the yellow eyes so they stay visible in the middle
            // of each eye.
            Rect(v, -6, 0, -4, 3, Color.black);
            Rect(v, 4, 0, 6, 3, Color.black);
            // smile + two tusks
            Rect(v, -5, -7, 5, -5, dark);
            Triangle(v, new Vector2(-5, -5), new Vector2(-3, -5), new Vector2(-4, -2), Color.white);
            Triangle(v, new Vector2(3, -5), new Vector2(5, -5), new Vector2(4, -2), Color.white);
        }

        /// <summary>
        /// Splits the box along its diagonal from (x,y) to (xx,yy) into two triangles with the same
        /// winding.
        /// </summary>
        static void Rect(VertexHelper v, float x, float y, float xx, float yy, Color c)
        {
            Triangle(v, new Vector2(x, y), new Vector2(xx, y), new Vector2(xx, yy), c);
            Triangle(v, new Vector2(x, y), new Vector2(xx, yy), new Vector2(x, yy), c);
        }

        /// <summary>
        /// Each triangle adds three new vertices that are not shared, so neighbouring shapes can
        /// use different colours without the colours blending.
        /// </summary>
        static void Triangle(VertexHelper v, Vector2 a, Vector2 b, Vector2 c, Color color)
        {
            int i = v.currentVertCount;
            v.AddVert(a, color, Vector2.zero); v.AddVert(b, color, Vector2.zero); v.AddVert(c, color, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2);
        }
    }
}
