// Stand-in for Unity's UI Toolkit (engine host): the events the game listens to, sent to a target and bubbled to its ancestors.
using UnityEngine;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public partial interface IEventHandler { }

    public abstract partial class EventBase
    {
        internal bool stopped, bubbles = true, pointer;
        public IEventHandler target { get; internal set; }
        public IEventHandler currentTarget { get; internal set; }
        public void StopPropagation() => stopped = true;
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    internal partial interface IPointerEventData { void SetLocal(Rect currentTargetBound); }

    public abstract partial class PointerEventBase<T> : EventBase<T>, IPointerEventData where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { pointer = true; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
        public int button { get; internal set; }
        void IPointerEventData.SetLocal(Rect b) => localPosition = new Vector3(position.x - b.x, position.y - b.y, 0);
    }

    public partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public partial class ClickEvent : PointerEventBase<ClickEvent> { }
    public partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }

    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }
}
