// Stand-in for Unity's UI Toolkit (engine host): the element tree with queries, classes, callbacks, plain layout and picking.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : IEventHandler
    {
        /// <summary>
        /// Layout assumes a fixed 1920 by 1080 screen, and an element with no in-flow children
        /// measures LeafW wide and RowH high whatever its text, whereas Unity sizes the panel to
        /// the screen and measures text.
        /// </summary>
        internal const float ScreenW = 1920, ScreenH = 1080, RowH = 20, LeafW = 100;
        internal readonly List<VisualElement> kids = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly List<(Type type, Delegate cb, bool trickle, Action<EventBase> run)> handlers = new List<(Type, Delegate, bool, Action<EventBase>)>();
        internal bool fillsParent; // a document root or the panel's tree: covers its parent (or the screen)
        internal Panel ownPanel;

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        // ---- hierarchy ----
        public int childCount => kids.Count;
        public VisualElement this[int index] => kids[index];
        public IEnumerable<VisualElement> Children() => kids.ToArray();
        public int IndexOf(VisualElement element) => kids.IndexOf(element);
        public void Add(VisualElement child) => Insert(kids.Count, child);
        public void Insert(int index, VisualElement child)
        {
            if (child.parent == this && kids.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            kids.Insert(Math.Clamp(index, 0, kids.Count), child);
            child.parent = this;
        }
        public void Remove(VisualElement child)
        {
            if (child == null || child.parent != this) throw new ArgumentException("This VisualElement is not my child");
            kids.Remove(child);
            child.parent = null;
        }
        public void RemoveAt(int index) => Remove(kids[index]);
        public void Clear() { foreach (var c in kids) c.parent = null; kids.Clear(); }
        public void RemoveFromHierarchy() => parent?.Remove(this);
        public IPanel panel { get { var e = this; while (e.parent != null) e = e.parent; return e.ownPanel; } }

        // ---- classes ----
        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);

        // ---- queries (the element itself included, depth first) ----
        public T Q<T>(string name = null, string className = null) where T : VisualElement => Query<T>(name, className).First();
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);
        internal void Collect<T>(string n, string c, List<T> into) where T : VisualElement
        {
            if (this is T t && (n == null || name == n) && (c == null || classes.Contains(c))) into.Add(t);
            foreach (var k in kids) k.Collect(n, c, into);
        }

        // ---- drawing ----
        public void MarkDirtyRepaint() => generateVisualContent?.Invoke(new MeshGenerationContext());

        // ---- callbacks and dispatch: trickle-down callbacks root to target, then bubbling target to root ----
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool tr = useTrickleDown == TrickleDown.TrickleDown;
            if (handlers.Exists(h => h.type == typeof(TEventType) && h.trickle == tr && h.cb.Equals(callback))) return;
            handlers.Add((typeof(TEventType), callback, tr, e => callback((TEventType)e)));
        }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool tr = useTrickleDown == TrickleDown.TrickleDown;
            handlers.RemoveAll(h => h.type == typeof(TEventType) && h.trickle == tr && h.cb.Equals(callback));
        }
        internal static void Dispatch(VisualElement target, EventBase e)
        {
            e.target = target;
            var path = new List<VisualElement>();
            for (var p = target; p != null && (e.bubbles || path.Count == 0); p = p.parent) path.Add(p);
            for (int i = path.Count - 1; i >= 0; i--) path[i].Run(e, true);
            for (int i = 0; i < path.Count; i++) path[i].Run(e, false);
        }
        void Run(EventBase e, bool trickle)
        {
            if (e.pointer && !enabledInHierarchy) return; // disabled elements get no pointer events
            e.currentTarget = this;
            foreach (var h in handlers.ToArray())
                if (h.trickle == trickle && h.type == e.GetType())
                {
                    try { h.run(e); } catch (Exception ex) { Debug.LogError(ex.ToString()); }
                }
        }

        // ---- plain layout: absolute at left/top, others stacked in the parent's flex direction ----
        internal bool Shown => style.display.value != DisplayStyle.None && style.visibility.value != Visibility.Hidden;
        internal virtual bool ShowsChildren => true;
        internal bool ShownInHierarchy()
        {
            for (var e = this; e != null; e = e.parent)
                if (!e.Shown || (e.parent != null && !e.parent.ShowsChildren)) return false;
            return true;
        }
        bool Absolute => style.position.value == Position.Absolute;
        bool Row => style.flexDirection.value == FlexDirection.Row || style.flexDirection.value == FlexDirection.RowReverse;
        static float? Px(StyleLength s, float parentSize) =>
            s.keyword != StyleKeyword.Undefined ? (float?)null : s.value.unit == LengthUnit.Percent ? parentSize * s.value.value / 100f : s.value.value;

        /// <summary>
        /// Size comes from width and height alone, in px or percent, or else from the children;
        /// margins, padding, borders, min and max sizes, flex-grow and flex-shrink, which Unity's
        /// layout applies, are not read.
        /// </summary>
        Vector2 Measure(float pw, float ph, bool inRow)
        {
            if (style.display.value == DisplayStyle.None) return new Vector2(0, 0);
            if (fillsParent) return new Vector2(pw, ph);
            float w = Px(style.width, pw) ?? (inRow && !Absolute ? ContentW() : pw);
            return new Vector2(w, Px(style.height, ph) ?? ContentH(w));
        }
        float ContentH(float w)
        {
            float sum = 0, max = 0; bool any = false;
            foreach (var k in kids)
                if (!k.Absolute && !k.fillsParent) { any = true; float h = k.Measure(w, 0, Row).y; sum += h; max = Math.Max(max, h); }
            return !any ? RowH : Row ? max : sum;
        }
        float ContentW()
        {
            float sum = 0, max = 0; bool any = false;
            foreach (var k in kids)
                if (!k.Absolute && !k.fillsParent) { any = true; float w = k.Measure(0, 0, Row).x; sum += w; max = Math.Max(max, w); }
            return !any ? LeafW : Row ? sum : max;
        }
        internal List<(VisualElement e, Rect r)> ChildRects(Rect me)
        {
            var list = new List<(VisualElement, Rect)>();
            float off = 0;
            foreach (var c in kids)
            {
                var s = c.Measure(me.width, me.height, Row);
                float x = Px(c.style.left, me.width) ?? 0, y = Px(c.style.top, me.height) ?? 0;
                if (c.fillsParent) list.Add((c, me));
                else if (c.Absolute) list.Add((c, new Rect(me.x + x, me.y + y, s.x, s.y)));
                else
                {
                    // Children stack in list order from the start edge even for RowReverse and
                    // ColumnReverse, and justifyContent is never read, while Unity reverses those
                    // directions and justifies along the main axis.
                    list.Add((c, Row ? new Rect(me.x + off + x, me.y + y, s.x, s.y) : new Rect(me.x + x, me.y + off + y, s.x, s.y)));
                    off += Row ? s.x : s.y;
                }
            }
            return list;
        }
        // Laid out with every turn left out; worldBound then turns it by its own and its ancestors' turns.
        internal Rect LayoutBound
        {
            get
            {
                if (parent == null)
                {
                    var s = fillsParent ? new Vector2(ScreenW, ScreenH) : Measure(ScreenW, ScreenH, false);
                    return new Rect(0, 0, s.x, s.y);
                }
                return parent.ChildRects(parent.LayoutBound).Find(t => t.e == this).r;
            }
        }
        public Rect worldBound
        {
            get
            {
                var r = LayoutBound;
                for (var a = this; a != null; a = a.parent)
                {
                    int q = a.Quarters;
                    if (q != 0) r = Turn(r, a.LayoutBound.center, q);
                }
                return r;
            }
        }

        // ---- stylesheet turns: `rotate` of a class rule, in quarter turns clockwise about the element's centre ----
        internal Dictionary<string, int> sheetTurns; // class → quarter turns, from a stylesheet referenced here
        int Quarters
        {
            get
            {
                for (var a = this; a != null; a = a.parent)
                    if (a.sheetTurns != null)
                        foreach (var c in classes) if (a.sheetTurns.TryGetValue(c, out int q)) return q;
                return 0;
            }
        }
        static Vector2 Turn(Vector2 p, Vector2 c, int quarters)
        {
            for (int i = 0; i < (quarters % 4 + 4) % 4; i++) p = new Vector2(c.x - (p.y - c.y), c.y + (p.x - c.x));
            return p;
        }
        static Rect Turn(Rect r, Vector2 c, int quarters)
        {
            Vector2 a = Turn(new Vector2(r.xMin, r.yMin), c, quarters), b = Turn(new Vector2(r.xMax, r.yMax), c, quarters);
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(a.x - b.x), Math.Abs(a.y - b.y));
        }

        // me is the unturned layout rect; the point is turned back into it before testing.
        internal VisualElement PickIn(Vector2 point, Rect me)
        {
            if (!Shown) return null;
            point = Turn(point, me.center, -Quarters);
            if (ShowsChildren)
            {
                var rects = ChildRects(me);
                for (int i = rects.Count - 1; i >= 0; i--)
                {
                    var hit = rects[i].e.PickIn(point, rects[i].r);
                    if (hit != null) return hit;
                }
            }
            return pickingMode == PickingMode.Position && me.Contains(point) ? this : null;
        }

        internal virtual string ScreenLine => null;
        internal void DumpInto(List<string> lines, string prefix)
        {
            if (!Shown) return;
            var line = ScreenLine;
            if (!string.IsNullOrEmpty(line)) lines.Add(prefix + line);
            if (ShowsChildren) foreach (var k in kids) k.DumpInto(lines, prefix);
        }
    }

    public partial struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root; readonly string name, className;
        public UQueryBuilder(VisualElement root, string name, string className) { this.root = root; this.name = name; this.className = className; }
        public List<T> ToList() { var l = new List<T>(); root?.Collect(name, className, l); return l; }
        public T First() { var l = ToList(); return l.Count > 0 ? l[0] : null; }
    }

    public partial interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    // The one panel every UIDocument attaches to (documents share a panel, as with shared PanelSettings).
    internal partial class Panel : IPanel
    {
        internal static Panel Shared = new Panel();
        public VisualElement visualTree { get; } = new VisualElement { name = "PanelRoot", fillsParent = true, pickingMode = PickingMode.Ignore };
        Panel() { visualTree.ownPanel = this; }
        internal static void Reset() => Shared = new Panel();
        public VisualElement Pick(Vector2 point) => visualTree.PickIn(point, visualTree.LayoutBound);
    }
}
