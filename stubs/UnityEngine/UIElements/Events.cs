// Stand-in for the Unity engine (UI Toolkit): event objects, callbacks and their dispatch.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        internal bool _bubbles = true, _tricklesDown = true, _input;
        internal bool isPropagationStopped;
        public IEventHandler target { get; set; }
        /// <summary>
        /// The engine exposes currentTarget publicly; here only code in this assembly can read it.
        /// </summary>
        internal IEventHandler currentTarget { get; set; }
        /// <summary>The callbacks still to run on the current element run; no further element gets the event.</summary>
        public void StopPropagation() => isPropagationStopped = true;
        // Events are not pooled here: each GetPooled makes a new one, so Dispose has nothing to return.
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue; e.newValue = newValue;
            return e;
        }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerLocal where T : PointerEventBase<T>, new()
    {
        /// <summary>
        /// The engine maps the position through the element's full world-to-local transform; this
        /// stub only subtracts the world bound's corner, so scale and rotation are ignored.
        /// </summary>
        void IPointerLocal.Localize(VisualElement element) => localPosition = position - (Vector3)element.worldBound.position;

        protected PointerEventBase() { _input = true; }
        public int pointerId { get; protected set; } = PointerId.mousePointerId;
        public string pointerType { get; protected set; } = "mouse";
        public Vector3 position { get; protected set; }
        public Vector3 localPosition { get; internal set; }
        public int button { get; protected set; } = -1;
        public bool shiftKey { get; protected set; }

        /// <summary>Builds the event from an IMGUI mouse event: its position, button and Shift key.</summary>
        public static T GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            e.position = systemEvent.mousePosition;
            e.localPosition = systemEvent.mousePosition;
            // A move changes no button, so its button is -1 as in the engine.
            e.button = typeof(T) == typeof(PointerMoveEvent) ? -1 : systemEvent.button;
            e.shiftKey = systemEvent.shift;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        /// <summary>
        /// In the engine pointerId is public on this event; here code outside this assembly cannot
        /// read it.
        /// </summary>
        internal int pointerId { get; set; }
    }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
        public NavigationSubmitEvent() { _input = true; }
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyDownEvent() { _input = true; }
        public KeyCode keyCode { get; private set; }
        public bool shiftKey { get; private set; }
        public bool ctrlKey { get; private set; }
        public bool commandKey { get; private set; }

        public static KeyDownEvent GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            e.keyCode = systemEvent.keyCode;
            e.shiftKey = systemEvent.shift; e.ctrlKey = systemEvent.control; e.commandKey = systemEvent.command;
            return e;
        }
    }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public WheelEvent() { _input = true; }
        public Vector3 delta { get; private set; }
        public static WheelEvent GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            e.delta = systemEvent.delta;
            return e;
        }
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { _bubbles = false; _tricklesDown = false; }
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect; e.newRect = newRect;
            return e;
        }
    }

    public static class PointerId
    {
        public static readonly int mousePointerId = 0;
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            internal Type EventType;
            internal Delegate Callback;
            internal Action<EventBase> Invoke;
            internal bool TrickleDown;
        }

        private List<Registration> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            _callbacks ??= new List<Registration>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            // Registering the same callback twice for the same phase is ignored, as in the engine.
            foreach (var r in _callbacks)
                if (r.EventType == typeof(TEventType) && r.TrickleDown == trickle && Equals(r.Callback, callback)) return;
            _callbacks.Add(new Registration { EventType = typeof(TEventType), Callback = callback, TrickleDown = trickle, Invoke = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (_callbacks == null) return;
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            _callbacks.RemoveAll(r => r.EventType == typeof(TEventType) && r.TrickleDown == trickle && Equals(r.Callback, callback));
        }

        public abstract void SendEvent(EventBase e);

        internal void Invoke(EventBase evt, bool trickleDown)
        {
            if (_callbacks == null) return;
            var type = evt.GetType();
            foreach (var r in _callbacks.ToArray())
            {
                if (r.EventType != type || r.TrickleDown != trickleDown) continue;
                // A callback removed by an earlier one in this pass is not called.
                if (!_callbacks.Contains(r)) continue;
                try { r.Invoke(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public abstract void Focus();
    }

    /// <summary>
    /// Dispatch as the engine does it: trickle down from the root to the target, then bubble up from
    /// the target to the root. An event sent while another is being dispatched waits until that one is done.
    /// </summary>
    internal static class EventDispatcher
    {
        // One queue per thread: a dispatch on one thread never picks up another thread's events.
        [ThreadStatic] private static Queue<(EventBase evt, VisualElement target)> _queue;
        [ThreadStatic] private static bool _dispatching;

        internal static void Send(EventBase evt, VisualElement target)
        {
            var queue = _queue ??= new Queue<(EventBase, VisualElement)>();
            queue.Enqueue((evt, target));
            if (_dispatching) return;
            _dispatching = true;
            try
            {
                while (queue.Count > 0)
                {
                    var (e, t) = queue.Dequeue();
                    try { Dispatch(e, t); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            finally { _dispatching = false; }
        }

        private static void Dispatch(EventBase evt, VisualElement target)
        {
            if (evt.target is VisualElement explicitTarget) target = explicitTarget;
            // Pointer events go to the element that holds the pointer, when one does.
            int pointerId = PointerIdOf(evt);
            if (pointerId >= 0 && target.panel is Panel panel && panel.CapturingElement(pointerId) is VisualElement capturing) target = capturing;
            evt.target = target;
            var path = new List<VisualElement>();
            for (var e = target; e != null; e = e.hierarchy.parent) path.Add(e);
            // Input events reach no disabled element.
            if (evt._input) path.RemoveAll(e => !e.enabledInHierarchy);
            if (evt._tricklesDown)
            {
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) Deliver(evt, path[i], true);
            }
            else if (path.Count > 0 && path[0] == target)
                Deliver(evt, target, true);
            if (evt._bubbles)
            {
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++) Deliver(evt, path[i], false);
            }
            else if (!evt.isPropagationStopped && path.Count > 0 && path[0] == target)
                Deliver(evt, target, false);
            evt.currentTarget = null;
        }

        private static void Deliver(EventBase evt, VisualElement element, bool trickleDown)
        {
            evt.currentTarget = element;
            if (evt is IPointerLocal local) local.Localize(element);
            element.Invoke(evt, trickleDown);
        }

        private static int PointerIdOf(EventBase evt) => evt switch
        {
            PointerDownEvent e => e.pointerId,
            PointerMoveEvent e => e.pointerId,
            PointerUpEvent e => e.pointerId,
            PointerCancelEvent e => e.pointerId,
            _ => -1
        };
    }

    internal interface IPointerLocal { void Localize(VisualElement element); }
}
