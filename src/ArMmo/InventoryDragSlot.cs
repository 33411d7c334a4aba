using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem;

namespace ArMmo
{
    /// Drag source/target for one inventory slot, bag frame or container block. Dragging an item
    /// dispatches the same authoritative move, split and merge commands the existing taps send.
    public sealed class InventoryDragSlot : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        public InventoryView Owner;
        public string ItemId;
        public string Slot;
        public string ContainerId;
        /// <summary>
        /// -1 means the slot is not a container position; it is passed on unchanged to
        /// BeginItemDrag.
        /// </summary>
        public int ContainerSlot = -1;
        public bool Unclaimed;
        float pressedAt;
        bool scrolling, dragging;
        ScrollRect scroll;

        public void OnPointerDown(PointerEventData e)
        { pressedAt = Time.unscaledTime; }

        public void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            scroll = GetComponentInParent<ScrollRect>();
            // Mouse and pen drags may inspect immediately. Touch pauses briefly, otherwise a finger
            // resting on the pane remains a vertical scroll gesture.
            bool touch = e is ExtendedPointerEventData eep
                ? eep.pointerType == UIPointerType.Touch
                : e.pointerId >= 0;
            // An empty slot, an unclaimed item or a touch held under 0.25 s hands the whole
            // gesture to the parent ScrollRect, so one drag is never both a scroll and an item
            // move.
            scrolling = ItemId == null || Unclaimed || touch && Time.unscaledTime - pressedAt < 0.25f;
            // Forwarding to the ScrollRect by hand is needed because this handler consumes the
            // drag events the scroll view would otherwise receive.
            if (scrolling) { if (scroll) scroll.OnBeginDrag(e); return; }
            dragging = Owner.BeginItemDrag(ItemId, Slot, ContainerId, ContainerSlot, e);
            // Suppress only the implicit click which normally ends the press.
            e.eligibleForClick = false;
        }

        public void OnDrag(PointerEventData e)
        {
            // The mode chosen at begin-drag holds for the whole gesture; only OnEndDrag resets it.
            if (scrolling) { if (scroll) scroll.OnDrag(e); return; }
            if (dragging) Owner.MoveItemDrag(e);
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (scrolling) { if (scroll) scroll.OnEndDrag(e); }
            else if (dragging) Owner.FinishItemDrag(e);
            // Both flags reset after every gesture, so a later press starts undecided even if
            // BeginItemDrag returned false.
            scrolling = dragging = false;
        }
        public void OnDrop(PointerEventData e)
        {
            // Unclaimed targets accept no drops, matching the way they refuse to start a drag.
            if (Unclaimed) return;
            var source = e.pointerDrag ? e.pointerDrag.GetComponent<InventoryDragSlot>() : null;
            // The drag source's owner handles the drop, so dragging between two views runs the
            // command in the view the item came from; with no slot source this view's owner is
            // used.
            var owner = source ? source.Owner : Owner;
            // Equipment slots take priority over container positions; shift only affects container
            // drops.
            if (Slot != null) owner.DropItem(Slot);
            else if (ContainerId != null) owner.DropOnContainer(this, ShiftHeld());
        }

        // The new input system exposes live modifier state on the keyboard; the legacy
        // Input.GetKey query must stay out of the project because it throws while the new
        // system is active.
        static bool ShiftHeld()
        {
            var kb = Keyboard.current;
            // With no keyboard attached, shift counts as not held.
            return kb != null && (kb.shiftKey.isPressed || kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
        }
    }
}
