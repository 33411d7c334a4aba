/*
 * Holds outfit entries looked up by code, tags objects with an outfit code, draws a blocky figure
 * from boxes, and routes right clicks to the owning TownPrototype. Find scans linearly and returns
 * the first entry whose code matches, or null.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed class TownOutfitCatalog : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            public string code, name;
            public string variant;
            public GameObject prefab;
            public Sprite portrait;
        }

        public Entry[] entries = Array.Empty<Entry>();

        public Entry Find(string code) => Array.Find(entries, e => e.code == code);
    }

    public sealed class TownOutfitVisual : MonoBehaviour
    {
        public string Code;
    }

    public sealed class TownPartyFigure : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Draw(vh, rectTransform.rect.center, color, Mathf.Min(rectTransform.rect.width, rectTransform.rect.height));
        }
        /// <summary>
        /// Every box is given in fractions of size around p, so callers can add a figure to any
        /// mesh; OnPopulateMesh passes the rect center and smaller side.
        /// </summary>
        public static void Draw(VertexHelper vh, Vector2 p, Color tint, float size)
        {
            void Box(float x, float y, float w, float h, Color c)
            {
                int i = vh.currentVertCount;
                Vector2 a = p + new Vector2(x, y) * size, b = a + new Vector2(w, h) * size;
                vh.AddVert(a, c, Vector2.zero); vh.AddVert(new Vector3(a.x, b.y), c, Vector2.zero); vh.AddVert(b, c, Vector2.zero); vh.AddVert(new Vector3(b.x, a.y), c, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
            }
            void Silhouette(Color c, float grow)
            {
                Box(-.14f - grow, .2f - grow, .28f + 2 * grow, .28f + 2 * grow, c);
                Box(-.20f - grow, -.14f - grow, .40f + 2 * grow, .31f + 2 * grow, c);
                Box(-.34f - grow, -.08f - grow, .15f + 2 * grow, .23f + 2 * grow, c);
                Box(.19f - grow, -.08f - grow, .15f + 2 * grow, .23f + 2 * grow, c);
                Box(-.20f - grow, -.45f - grow, .16f + 2 * grow, .32f + 2 * grow, c);
                Box(.04f - grow, -.45f - grow, .16f + 2 * grow, .32f + 2 * grow, c);
            }
            // The dark copy, grown by .07 on every side, goes first so the tinted copy drawn over
            // it leaves a dark edge.
            Silhouette(new Color(.02f, .04f, .05f, .95f), .07f);
            Silhouette(tint, 0);
        }
    }

    public sealed class TownSelfOutfitClick : MonoBehaviour, IPointerClickHandler
    {
        public TownPrototype Owner;
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Right) return;
            var keyboard = Keyboard.current;
            // A missing keyboard reads as no Shift and falls through to OpenOutfits; with no Owner
            // nothing happens.
            if (keyboard?.leftShiftKey.isPressed == true || keyboard?.rightShiftKey.isPressed == true) Owner?.OpenSelfContext(e.position);
            else Owner?.OpenOutfits();
        }
    }
}
