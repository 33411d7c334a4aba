/*
 * Turns a pointer press and drag into Axis, a vector of length at most 1, and moves Knob to match;
 * release zeroes both. Every event sets Consumed.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Quarador.Town
{
    public sealed class TownStick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public Vector2 Axis;
        public RectTransform Knob;
        public bool Consumed;
        public void OnPointerDown(PointerEventData e) => OnDrag(e);
        public void OnDrag(PointerEventData e)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, e.position, e.pressEventCamera, out Vector2 local);
            // Measures from local (73,73), with 55 units reaching full deflection; e.g. local
            // (128,73) gives (1,0).
            Axis = Vector2.ClampMagnitude((local - new Vector2(73, 73)) / 55, 1);
            Knob.anchoredPosition = Axis * 42;
            Consumed = true;
        }
        public void OnPointerUp(PointerEventData e) { Axis = Vector2.zero; Knob.anchoredPosition = Vector2.zero; Consumed = true; }
    }
}
