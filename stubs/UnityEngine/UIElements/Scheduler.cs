// Stand-in for the Unity engine (UI Toolkit): element schedules, run on the player clock once per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        /// <summary>
        /// Only the Action overload exists in this stub. Unity also has an Execute overload that
        /// takes an Action&lt;TimerState&gt;.
        /// </summary>
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>
    /// Unity's scheduled item also has Until, ForDuration and ExecuteLater. This stub offers only
    /// the members below.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement _element;
        internal Scheduler(VisualElement element) { _element = element; }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(_element, updateEvent);
            item.Resume();
            return item;
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action _action;
        internal long StartMs, DelayMs, IntervalMs;
        internal bool Detached;
        public VisualElement element { get; }
        public bool isActive { get; private set; }

        internal ScheduledItem(VisualElement element, Action action) { this.element = element; _action = action; }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            StartMs = UIScheduler.NowMs;
            UIScheduler.Items.Add(this);
        }

        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            UIScheduler.Items.Remove(this);
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { DelayMs = delayMs; return this; }

        public IVisualElementScheduledItem Every(long intervalMs) { IntervalMs = intervalMs; return this; }

        internal void Run(long now)
        {
            try { _action?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            StartMs = now;
            DelayMs = IntervalMs;
            // Without Every the item runs once.
            if (IntervalMs <= 0) Pause();
        }
    }

    /// <summary>
    /// Called by the player loop once per frame: runs the due scheduled items of elements that are in a
    /// panel, then sends GeometryChangedEvent where an element's geometry changed, then repaints
    /// (calls generateVisualContent of) the elements marked dirty.
    /// </summary>
    internal static class UIScheduler
    {
        internal static readonly List<ScheduledItem> Items = new List<ScheduledItem>();
        internal static readonly List<Panel> Panels = new List<Panel>();

        internal static long NowMs => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        internal static void Tick()
        {
            long now = NowMs;
            foreach (var item in Items.ToArray())
            {
                if (!item.isActive) continue;
                if (item.element.panel == null) { item.Detached = true; continue; }
                // An item whose element left the panel starts its wait again when the element is back.
                if (item.Detached) { item.Detached = false; item.StartMs = now; }
                if (now - item.StartMs >= item.DelayMs) item.Run(now);
            }
            foreach (var panel in Panels.ToArray())
            {
                var changed = new List<(VisualElement element, Rect old, Rect now)>();
                var dirty = new List<VisualElement>();
                Walk(panel.visualTree, default, false, changed, dirty);
                foreach (var (element, old, rect) in changed)
                    using (var e = GeometryChangedEvent.GetPooled(old, rect)) { e.target = element; element.SendEvent(e); }
                foreach (var element in dirty)
                {
                    element._repaintDirty = false;
                    try { element.generateVisualContent(new MeshGenerationContext(element)); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        /// <summary>
        /// Positions come only from inline lengths, padding, display and scroll shift, not from
        /// Unity's flexbox layout, so GeometryChangedEvent follows changes to those values and
        /// never to content size.
        /// </summary>
        private static void Walk(VisualElement e, Rect parentContent, bool hidden, List<(VisualElement, Rect, Rect)> changed, List<VisualElement> dirty)
        {
            hidden |= e.SelfHidden;
            var rect = e.LayoutIn(parentContent, hidden);
            if (rect != e._lastLayout) { changed.Add((e, e._lastLayout, rect)); e._lastLayout = rect; }
            if (e._repaintDirty && e.generateVisualContent != null) dirty.Add(e);
            var content = e.ContentOf(rect);
            foreach (var c in e.PhysicalChildren) Walk(c, content, hidden, changed, dirty);
        }
    }
}
