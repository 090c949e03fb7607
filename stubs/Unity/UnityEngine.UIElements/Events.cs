// Stand-in for Unity's UI Toolkit (engine host): the events the game listens to, sent to a target and bubbled to its ancestors.
using UnityEngine;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public partial interface IEventHandler { }

    public abstract partial class EventBase
    {
        internal bool bubbles = true, pointer;
        public IEventHandler target { get; internal set; }
        public IEventHandler currentTarget { get; internal set; }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract partial class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { pointer = true; }
        public Vector3 position { get; internal set; }
        public int button { get; internal set; }
    }

    public partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public partial class ClickEvent : PointerEventBase<ClickEvent> { }
    public partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }

    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>
        /// Only newValue is carried here, while Unity's ChangeEvent also has previousValue.
        /// </summary>
        public T newValue { get; internal set; }
    }
}
