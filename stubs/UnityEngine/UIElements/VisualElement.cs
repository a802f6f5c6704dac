// Stand-in for the Unity engine (UI Toolkit): the retained element tree, held in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private VisualElement _parent;
        internal Panel _ownerPanel;        // set only on a panel's visualTree
        internal Vector2 _scrollShift;     // set by ScrollView on its content container
        internal bool _repaintDirty = true;
        internal Rect _lastLayout;
        private bool _enabledSelf = true;
        private InlineStyle _style;
        private ResolvedStyle _resolved;
        private Scheduler _scheduler;

        public string name { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => _style ??= new InlineStyle();
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        internal List<StyleSheet> _styleSheets;

        // ---- hierarchy ----
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public IPanel panel
        {
            get
            {
                var e = this;
                while (e._parent != null) e = e._parent;
                return e._ownerPanel;
            }
        }

        public struct Hierarchy
        {
            private readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public VisualElement parent => _owner._parent;
            public void Add(VisualElement child) => Insert(_owner._children.Count, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot insert null child");
                if (child == _owner || child.Contains(_owner)) throw new ArgumentException("Cannot insert an element into itself or its own descendant");
                if (index < 0 || index > _owner._children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Index out of range: " + index);
                if (child._parent == _owner)
                {
                    // Moving within the same parent: the element lands before what was at index.
                    int old = _owner._children.IndexOf(child);
                    _owner._children.RemoveAt(old);
                    if (old < index) index--;
                    _owner._children.Insert(index, child);
                    return;
                }
                child.RemoveFromHierarchy();
                child._parent = _owner;
                _owner._children.Insert(index, child);
            }
            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot remove null child");
                if (child._parent != _owner) throw new ArgumentException("This VisualElement is not my child");
                _owner._children.Remove(child);
                child.Detached();
            }
        }

        private void Detached()
        {
            var oldPanel = panel;
            _parent = null;
            // Losing the panel releases focus and pointer capture held in the removed subtree, as in the engine.
            if (oldPanel is Panel p) p.ElementDetached(this);
        }

        public void Add(VisualElement child)
        {
            var c = contentContainer;
            if (c == this) hierarchy.Add(child); else c.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            var c = contentContainer;
            if (c == this) hierarchy.Insert(index, element); else c.Insert(index, element);
        }

        public void Clear()
        {
            var c = contentContainer;
            if (c != this) { c.Clear(); return; }
            foreach (var child in _children.ToArray()) hierarchy.Remove(child);
        }

        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);

        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();

        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);

        /// <summary>True when child is one of this element's descendants (not the element itself), as in the engine.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?._parent; e != null; e = e._parent) if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = _parent; e != null; e = e._parent) if (e is T t) return t;
            return null;
        }

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        public void SendToBack()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        internal IEnumerable<VisualElement> PhysicalChildren => _children;

        // ---- classes ----
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
            _classes.Add(className);
        }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public IEnumerable<string> GetClasses() => _classes.ToArray();

        // ---- enabled state ----
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e._parent) if (!e._enabledSelf) return false;
                return true;
            }
        }
        public void SetEnabled(bool value) => _enabledSelf = value;

        // ---- focus ----
        public override void Focus()
        {
            if (!(panel is Panel p) || !focusable || !enabledInHierarchy) return;
            p.SetFocus(this);
        }

        // ---- events ----
        public override void SendEvent(EventBase e)
        {
            // As in the engine, an element outside any panel dispatches nothing.
            if (panel == null || e == null) return;
            EventDispatcher.Send(e, this);
        }

        // ---- geometry, from inline pixel values only (no layout engine) ----
        public Rect layout { get { Geometry(out var l, out _, out _); return l; } }

        public Rect contentRect { get { Geometry(out _, out var c, out _); return c; } }

        public Rect worldBound { get { Geometry(out var l, out _, out var world); return new Rect(world, l.size); } }

        public Vector2 LocalToWorld(Vector2 p) { Geometry(out _, out _, out var world); return p + world; }

        /// <summary>Computes the geometry down the ancestor chain, from the root to this element.</summary>
        private void Geometry(out Rect layout, out Rect content, out Vector2 world)
        {
            // Every read of layout, contentRect or worldBound recomputes the geometry from the
            // root, so an inline style change shows at once, whereas Unity reports the result of
            // its last layout pass. LocalToWorld adds offsets only and applies no transform, scale
            // or rotation.
            var chain = new List<VisualElement>();
            for (var e = this; e != null; e = e._parent) chain.Add(e);
            Rect parentContent = default, l = default;
            Vector2 origin = default;
            bool hidden = false;
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                hidden |= chain[i].SelfHidden;
                l = chain[i].LayoutIn(parentContent, hidden);
                origin += l.position;
                parentContent = chain[i].ContentOf(l);
            }
            layout = l; content = parentContent; world = origin;
        }

        internal bool SelfHidden => _style != null && _style.display.keyword == StyleKeyword.Undefined && _style.display.value == DisplayStyle.None;

        /// <summary>The layout inside a parent whose content rect is given; an element not displayed has none.</summary>
        internal Rect LayoutIn(Rect parentContent, bool hidden)
        {
            if (hidden) return default;
            // Unlike Unity's flexbox layout, siblings do not stack. Each child sits at its
            // parent's content origin, moved only by its own offsets. An unset width or height
            // gives 0 rather than stretching, and margins, flexGrow and alignment are ignored.
            float w = Size(style.width, style.minWidth, style.maxWidth, parentContent.width);
            float h = Size(style.height, style.minHeight, style.maxHeight, parentContent.height);
            float x = parentContent.x + Offset(style.left, style.right, w, parentContent.width);
            float y = parentContent.y + Offset(style.top, style.bottom, h, parentContent.height);
            return new Rect(x + _scrollShift.x, y + _scrollShift.y, w, h);
        }

        /// <summary>The layout less the inline padding, in the element's own space.</summary>
        internal Rect ContentOf(Rect l)
        {
            float pl = Pixels(style.paddingLeft, l.width), pr = Pixels(style.paddingRight, l.width);
            float pt = Pixels(style.paddingTop, l.height), pb = Pixels(style.paddingBottom, l.height);
            return new Rect(pl, pt, Math.Max(0f, l.width - pl - pr), Math.Max(0f, l.height - pt - pb));
        }

        private static float Pixels(StyleLength s, float parentSize)
        {
            if (s.keyword != StyleKeyword.Undefined) return 0f;
            return s.value.unit == LengthUnit.Percent ? parentSize * s.value.value / 100f : s.value.value;
        }

        private static float Size(StyleLength size, StyleLength min, StyleLength max, float parentSize)
        {
            float v = Pixels(size, parentSize);
            if (max.keyword == StyleKeyword.Undefined) v = Math.Min(v, Pixels(max, parentSize));
            if (min.keyword == StyleKeyword.Undefined) v = Math.Max(v, Pixels(min, parentSize));
            return v;
        }

        private float Offset(StyleLength near, StyleLength far, float size, float parentSize)
        {
            if (near.keyword == StyleKeyword.Undefined) return Pixels(near, parentSize);
            // An absolute element placed from the far edge only.
            if (far.keyword == StyleKeyword.Undefined && style.position.value == Position.Absolute && style.position.keyword == StyleKeyword.Undefined)
                return parentSize - Pixels(far, parentSize) - size;
            return 0f;
        }

        public void MarkDirtyRepaint() => _repaintDirty = true;

        // ---- queries ----
        internal bool Matches(string name, string className) =>
            (name == null || this.name == name) && (className == null || _classes.Contains(className));
    }

    /// <summary>The style sheets attached to an element, kept as a list (no rule is applied).</summary>
    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement _owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { _owner = owner; }
        /// <summary>
        /// Only Add and Remove exist here, while Unity's set also has Clear, Contains, count and an
        /// indexer. Attached sheets are kept in a list and never matched against elements.
        /// </summary>
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            _owner._styleSheets ??= new List<StyleSheet>();
            if (!_owner._styleSheets.Contains(styleSheet)) _owner._styleSheets.Add(styleSheet);
        }
        public bool Remove(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            return _owner._styleSheets != null && _owner._styleSheets.Remove(styleSheet);
        }
    }

    public class StyleSheet : ScriptableObject { }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return First<T>(e, name, className);
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return new UQueryBuilder<T>(e, name, className);
        }

        // Depth-first over the whole hierarchy, the element itself first, as the engine's query does.
        private static T First<T>(VisualElement e, string name, string className) where T : VisualElement
        {
            if (e is T t && e.Matches(name, className)) return t;
            foreach (var c in e.PhysicalChildren)
            {
                var found = First<T>(c, name, className);
                if (found != null) return found;
            }
            return null;
        }

        internal static void Collect<T>(VisualElement e, string name, string className, List<T> result) where T : VisualElement
        {
            if (e is T t && e.Matches(name, className)) result.Add(t);
            foreach (var c in e.PhysicalChildren) Collect(c, name, className, result);
        }
    }

    /// <summary>
    /// Only ToList is offered here. Unity's query builder also has First, Last, AtIndex and
    /// ForEach, among others.
    /// </summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name, _className;
        internal UQueryBuilder(VisualElement root, string name, string className) { _root = root; _name = name; _className = className; }

        public List<T> ToList()
        {
            var result = new List<T>();
            UQueryExtensions.Collect(_root, _name, _className, result);
            return result;
        }
    }
}
