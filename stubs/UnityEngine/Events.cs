// Stand-in for the Unity engine: UnityEvent and the EventSystem with its pointer events, raycasts and handler interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> calls = new();
        public void RemoveAllListeners() => calls.Clear();
        protected void InvokeAll(params object[] args)
        {
            foreach (var call in calls.ToList())
                try { call.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() => InvokeAll();
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(arg0);
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }
    public abstract class BaseRaycaster : UIBehaviour { }
    public abstract class BaseInputModule : UIBehaviour { }

    public abstract class AbstractEventData { public bool used { get; private set; } public void Use() => used = true; }
    /// <summary>
    /// The eventSystem argument is ignored and not stored, unlike Unity, whose BaseEventData keeps
    /// it to answer currentInputModule and selectedObject.
    /// </summary>
    public class BaseEventData : AbstractEventData { public BaseEventData(EventSystem eventSystem) { } }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public Vector2 delta { get; set; }
        public bool eligibleForClick { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerEnter { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        /// <summary>
        /// Both cameras are always null in this stub, unlike Unity, which returns the event camera
        /// of the raycaster that was hit; there it is null only for cases such as screen-space
        /// overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
        public Camera enterEventCamera => null;
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }
    public struct RaycastResult
    {
        public BaseRaycaster module;
        public GameObject gameObject { get; set; }
        public Vector2 screenPosition;
        public int depth;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem currentValue;
        GameObject selected;
        public static EventSystem current { get => currentValue; set => currentValue = value; }
        public GameObject currentSelectedGameObject => selected ? selected : null;
        protected override void OnEnable() { base.OnEnable(); if (!currentValue) currentValue = this; }
        protected override void OnDisable() { base.OnDisable(); if (currentValue == this) currentValue = FindObjectsByType<EventSystem>(FindObjectsSortMode.None).FirstOrDefault(e => e != this && e.isActiveAndEnabled); }
        public void SetSelectedGameObject(GameObject target)
        {
            if (target == selected) return;
            var previous = selected; selected = target;
            if (previous) foreach (var s in previous.GetComponents<Selectable>()) s.OnSelectChange(false);
            if (target) foreach (var s in target.GetComponents<Selectable>()) s.OnSelectChange(true);
        }
        public bool IsPointerOverGameObject() => Pointing.Over(Pointing.Position).Any();
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var g in Pointing.Over(eventData.position)) raycastResults.Add(new RaycastResult { gameObject = g.gameObject, module = g.canvas ? g.canvas.rootCanvas.GetComponent<BaseRaycaster>() : null, screenPosition = eventData.position });
        }
    }
}
