// Stand-in for Unity's UI Toolkit VisualElement, focus, panel, queries and scheduler (plain tree, plain layout in Layout.cs, no renderer); not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position, Ignore
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }

        /// <summary>The focus controller of the panel the element is on; null off a panel.</summary>
        public abstract FocusController focusController { get; }

        /// <summary>Takes the focus when focusable and enabled: FocusOut to the old element, FocusIn to this.</summary>
        public void Focus()
        {
            if (focusable && (this as VisualElement)?.enabledInHierarchy != false)
            {
                focusController?.Set(this);
            }
        }

        public void Blur()
        {
            if (focusController?.focusedElement == this)
            {
                focusController.Set(null);
            }
        }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void Set(Focusable f)
        {
            Focusable old = focusedElement;
            if (old == f)
            {
                return;
            }
            focusedElement = f;
            old?.SendEvent(new FocusOutEvent { target = old });
            f?.SendEvent(new FocusInEvent { target = f });
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    internal sealed class Panel : IPanel
    {
        public Panel(VisualElement root) => visualTree = root;

        public VisualElement visualTree { get; }

        public FocusController focusController { get; } = new FocusController();
    }

    public class VisualElement : Focusable, IResolvedStyle, IVisualElementScheduler
    {
        /// <summary>Which element holds each pointer id.</summary>
        private static readonly Dictionary<int, VisualElement> Captures = new Dictionary<int, VisualElement>();

        private readonly List<VisualElement> kids = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private Panel onPanel;

        public string name { get; set; }

        public string tooltip { get; set; }

        public object userData { get; set; }

        public PickingMode pickingMode { get; set; }

        public IStyle style { get; } = new InlineStyle();

        public IResolvedStyle resolvedStyle => this;

        public VisualElement parent { get; private set; }

        public IPanel panel => onPanel;

        public override FocusController focusController => onPanel?.focusController;

        public bool enabledSelf { get; private set; } = true;

        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IVisualElementScheduler schedule => this;

        public int childCount => kids.Count;

        public VisualElement this[int i] => kids[i];

        public IEnumerable<VisualElement> Children() => kids;

        public void SetEnabled(bool value) => enabledSelf = value;

        public void Add(VisualElement c)
        {
            c.RemoveFromHierarchy();
            Insert(childCount, c);
        }

        /// <summary>Moves the child here from wherever it was; it joins this element's panel.</summary>
        public void Insert(int i, VisualElement c)
        {
            c.RemoveFromHierarchy();
            kids.Insert(i, c);
            c.parent = this;
            c.SetPanel(onPanel);
        }

        public void Remove(VisualElement c)
        {
            if (c.parent != this)
            {
                throw new ArgumentException("not a child of this element");
            }
            kids.Remove(c);
            c.parent = null;
            c.SetPanel(null);
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        public void Clear()
        {
            foreach (VisualElement c in kids.ToArray())
            {
                Remove(c);
            }
        }

        /// <summary>Moves it last among its siblings, so it draws over them.</summary>
        public void BringToFront()
        {
            if (parent != null)
            {
                parent.kids.Remove(this);
                parent.kids.Add(this);
            }
        }

        /// <summary>Joins or leaves a panel with the whole subtree: DetachFromPanelEvent while still on the old
        /// one (focus and pointer captures let go first), AttachToPanelEvent once on the new one.</summary>
        internal void SetPanel(Panel p)
        {
            if (onPanel == p)
            {
                return;
            }
            if (onPanel != null)
            {
                Blur();
                foreach (int id in Captures.Where(c => c.Value == this).Select(c => c.Key).ToList())
                {
                    ReleasePointer(id);
                }
                Send(new DetachFromPanelEvent());
            }
            onPanel = p;
            if (p != null)
            {
                Send(new AttachToPanelEvent());
            }
            foreach (VisualElement c in kids.ToArray())
            {
                c.SetPanel(p);
            }
        }

        internal void Send(EventBase e)
        {
            e.target = this;
            SendEvent(e);
        }

        public void AddToClassList(string c)
        {
            if (!classes.Contains(c))
            {
                classes.Add(c);
            }
        }

        public void RemoveFromClassList(string c) => classes.Remove(c);

        public bool ClassListContains(string c) => classes.Contains(c);

        public void EnableInClassList(string c, bool enable)
        {
            if (enable)
            {
                AddToClassList(c);
            }
            else
            {
                RemoveFromClassList(c);
            }
        }

        /// <summary>This element and its descendants (depth first, this first) that are T and match the name and class.</summary>
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);

        public T Q<T>(string name = null, string className = null) where T : VisualElement => Query<T>(name, className).ToList().FirstOrDefault();

        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        /// <summary>The box in the parent, from the plain flex layout (see Layout), computed when read.</summary>
        public Rect layout => Layout.Place(this, out _);

        public Rect worldBound
        {
            get
            {
                Layout.Place(this, out Rect w);
                return w;
            }
        }

        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);

        public Rect WorldToLocal(Rect r)
        {
            Rect w = worldBound;
            return new Rect(r.x - w.x, r.y - w.y, r.width, r.height);
        }

        DisplayStyle IResolvedStyle.display => style.display.value;

        float IResolvedStyle.height => layout.height;

        float IResolvedStyle.left => layout.x;

        float IResolvedStyle.opacity => style.opacity.keyword == StyleKeyword.Undefined ? style.opacity.value : 1f;

        float IResolvedStyle.top => layout.y;

        /// <summary>Inherited from the parent when not set.</summary>
        Visibility IResolvedStyle.visibility => style.visibility.keyword == StyleKeyword.Undefined ? style.visibility.value : parent?.resolvedStyle.visibility ?? Visibility.Visible;

        float IResolvedStyle.width => layout.width;

        /// <summary>No renderer: nothing is redrawn.</summary>
        public void MarkDirtyRepaint()
        {
        }

        /// <summary>Pointer events with this id go to this element until released; the old holder gets
        /// PointerCaptureOutEvent.</summary>
        public void CapturePointer(int id)
        {
            Captures.TryGetValue(id, out VisualElement old);
            if (old != this)
            {
                Captures[id] = this;
                old?.Send(new PointerCaptureOutEvent());
            }
        }

        public bool HasPointerCapture(int id) => Captures.TryGetValue(id, out VisualElement e) && e == this;

        public void ReleasePointer(int id)
        {
            if (HasPointerCapture(id))
            {
                Captures.Remove(id);
                Send(new PointerCaptureOutEvent());
            }
        }

        internal static VisualElement CaptureOf(int id) => Captures.TryGetValue(id, out VisualElement e) ? e : null;

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action a) => new ScheduledItem(this, a);
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly string name, className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        public List<T> ToList()
        {
            var found = new List<T>();
            Walk(root, found);
            return found;
        }

        /// <summary>Runs over the matches found before the first call, so the action may change the tree.</summary>
        public void ForEach(Action<T> a) => ToList().ForEach(a);

        private void Walk(VisualElement e, List<T> found)
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                found.Add(t);
            }
            foreach (VisualElement c in e.Children())
            {
                Walk(c, found);
            }
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action a);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long ms);
        IVisualElementScheduledItem StartingIn(long ms);
        void Pause();
        void Resume();
    }

    /// <summary>Runs once after its delay, or every interval with Every, from EngineLoop.AfterUpdate by Time.time,
    /// while its element is on a panel.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private static readonly List<ScheduledItem> Active = new List<ScheduledItem>();
        private readonly VisualElement owner;
        private readonly Action action;
        private long delay, interval;
        private double start, last;

        static ScheduledItem() => EngineLoop.AfterUpdate += Tick;

        internal ScheduledItem(VisualElement owner, Action action)
        {
            this.owner = owner;
            this.action = action;
            Resume();
        }

        /// <summary>Whole milliseconds, so the fixed frame step does not drift past an interval.</summary>
        private static double Now => Math.Round(Time.time * 1000.0);

        public IVisualElementScheduledItem Every(long ms)
        {
            interval = ms;
            return this;
        }

        public IVisualElementScheduledItem StartingIn(long ms)
        {
            delay = ms;
            return this;
        }

        public void Pause() => Active.Remove(this);

        /// <summary>Starts the timing again from now.</summary>
        public void Resume()
        {
            if (!Active.Contains(this))
            {
                Active.Add(this);
                start = Now;
                last = -1;
            }
        }

        private static void Tick()
        {
            foreach (ScheduledItem s in Active.ToArray())
            {
                double now = Now;
                bool due = s.last < 0 ? now - s.start >= s.delay : now - s.last >= s.interval;
                if (!due || s.owner.panel == null || !Active.Contains(s))
                {
                    continue;
                }
                s.last = now;
                if (s.interval <= 0)
                {
                    Active.Remove(s);
                }
                s.action();
            }
        }
    }

    public enum FillRule
    {
        NonZero, OddEven
    }

    /// <summary>Handed to generateVisualContent; no renderer calls it here.</summary>
    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// <summary>Vector drawing; no renderer, so every call draws nothing.</summary>
    public class Painter2D
    {
        public Color fillColor { get; set; }

        public void BeginPath()
        {
        }

        public void MoveTo(Vector2 p)
        {
        }

        public void LineTo(Vector2 p)
        {
        }

        public void ClosePath()
        {
        }

        public void Fill(FillRule r = FillRule.NonZero)
        {
        }
    }
}
