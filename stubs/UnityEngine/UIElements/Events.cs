// Stand-in for Unity's UI Toolkit events and their dispatch (trickle down, target, bubble up); not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in T>(T evt);

    public enum TrickleDown
    {
        NoTrickleDown, TrickleDown
    }

    public abstract class EventBase : IDisposable
    {
        internal bool Stopped;

        public CallbackEventHandler target { get; set; }

        /// <summary>The element whose callbacks run now.</summary>
        internal CallbackEventHandler Current;

        /// <summary>Whether the event trickles down from the root and bubbles up to it.</summary>
        internal virtual bool Propagates => true;

        /// <summary>The callbacks of the current element still run; its ancestors' do not.</summary>
        public void StopPropagation() => Stopped = true;

        public void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// <summary>Holds callbacks by event type and phase, and dispatches events.</summary>
    public abstract class CallbackEventHandler
    {
        private readonly List<(Type type, Delegate key, bool trickle, Action<EventBase> run)> callbacks = new();

        public void RegisterCallback<T>(EventCallback<T> cb, TrickleDown td = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            UnregisterCallback(cb, td);
            callbacks.Add((typeof(T), cb, td == TrickleDown.TrickleDown, e => cb((T)e)));
        }

        public void UnregisterCallback<T>(EventCallback<T> cb, TrickleDown td = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            callbacks.RemoveAll(c => c.key.Equals(cb) && c.trickle == (td == TrickleDown.TrickleDown));
        }

        /// <summary>Dispatches to the target (this when none is set): trickle-down callbacks of its ancestors from
        /// the root down, the target's own, then the bubbling callbacks of its ancestors up to the root.</summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            var path = new List<CallbackEventHandler>();
            for (var p = (e.target as VisualElement)?.parent; p != null && e.Propagates; p = p.parent)
            {
                path.Add(p);
            }
            for (int i = path.Count - 1; i >= 0 && !e.Stopped; i--)
            {
                path[i].Invoke(e, true);
            }
            if (!e.Stopped)
            {
                e.target.Invoke(e, true);
                e.target.Invoke(e, false);
            }
            for (int i = 0; i < path.Count && !e.Stopped; i++)
            {
                path[i].Invoke(e, false);
            }
        }

        private void Invoke(EventBase e, bool trickle)
        {
            e.Current = this;
            foreach (var c in callbacks.ToArray())
            {
                if (c.trickle == trickle && c.type == e.GetType())
                {
                    c.run(e);
                }
            }
        }
    }

    public class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool Propagates => false;
    }

    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool Propagates => false;
    }

    /// <summary>Declared for callers; with no layout engine nothing here sends it.</summary>
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool Propagates => false;

        public Rect newRect { get; set; }
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; set; }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        /// <summary>0 is the left (primary) button.</summary>
        public int button { get; set; }

        public int pointerId { get; set; }

        /// <summary>In panel coordinates.</summary>
        public Vector3 position { get; set; }

        /// <summary>The position relative to the element whose callbacks run.</summary>
        public Vector3 localPosition
        {
            get
            {
                Rect r = (Current as VisualElement)?.worldBound ?? default;
                return position - new Vector3(r.x, r.y, 0f);
            }
        }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Propagates => false;
    }

    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Propagates => false;
    }

    public class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    public class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
    }

    public class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
    }

    public class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }

    public class FocusInEvent : EventBase<FocusInEvent>
    {
    }

    public class FocusOutEvent : EventBase<FocusOutEvent>
    {
    }

    public class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
    }
}
