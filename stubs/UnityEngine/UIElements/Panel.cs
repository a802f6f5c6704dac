// Stand-in for the Unity engine (UI Toolkit): panels, panel settings and the UIDocument component.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    /// <summary>A panel: the root of a tree, its focused element and the pointers held by elements.</summary>
    internal sealed class Panel : IPanel
    {
        private readonly Dictionary<int, VisualElement> _captures = new Dictionary<int, VisualElement>();
        public VisualElement visualTree { get; }
        internal VisualElement focusedElement { get; private set; }

        internal Panel()
        {
            visualTree = new VisualElement { name = "PanelRoot" };
            visualTree._ownerPanel = this;
            UIScheduler.Panels.Add(this);
        }

        internal void SetFocus(VisualElement element)
        {
            if (focusedElement == element) return;
            focusedElement = element;
            // Only FocusInEvent is sent; the engine also sends FocusOut, Blur and Focus events
            // around a focus change, and this stub sends nothing when focus is cleared.
            if (element != null)
                using (var e = FocusInEvent.GetPooled()) { e.target = element; element.SendEvent(e); }
        }

        internal VisualElement CapturingElement(int pointerId) => _captures.TryGetValue(pointerId, out var e) ? e : null;

        internal void Capture(VisualElement element, int pointerId)
        {
            var old = CapturingElement(pointerId);
            if (old == element) return;
            _captures[pointerId] = element;
            // Unlike the engine, the element that gains the pointer gets no PointerCaptureEvent
            // here; only the previous holder is told, through PointerCaptureOutEvent.
            if (old != null) SendCaptureOut(old, pointerId);
        }

        internal void Release(VisualElement element, int pointerId)
        {
            if (CapturingElement(pointerId) != element) return;
            _captures.Remove(pointerId);
            SendCaptureOut(element, pointerId);
        }

        private static void SendCaptureOut(VisualElement element, int pointerId)
        {
            if (element.panel == null) return;
            using (var e = PointerCaptureOutEvent.GetPooled()) { e.pointerId = pointerId; e.target = element; element.SendEvent(e); }
        }

        internal void ElementDetached(VisualElement root)
        {
            if (focusedElement != null && (focusedElement == root || root.Contains(focusedElement))) focusedElement = null;
            foreach (var pair in new List<KeyValuePair<int, VisualElement>>(_captures))
                if (pair.Value == root || root.Contains(pair.Value)) _captures.Remove(pair.Key);
        }
    }

    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public class PanelSettings : ScriptableObject
    {
        private Panel _panel;
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public RenderTexture targetTexture { get; set; }

        /// <summary>Every UIDocument using these settings shares this panel, as in the engine.</summary>
        internal Panel panel => _panel ??= new Panel();
    }

    public sealed class UIDocument : MonoBehaviour
    {
        private PanelSettings _panelSettings;
        private VisualElement _root;

        public PanelSettings panelSettings
        {
            get => _panelSettings;
            set
            {
                if (_panelSettings == value) return;
                Detach();
                _panelSettings = value;
                if (enabled && gameObject.activeInHierarchy) Attach();
            }
        }

        /// <summary>The document's root; it is in the panel of panelSettings while the component is enabled.</summary>
        public VisualElement rootVisualElement => _root ??= new VisualElement { name = gameObject.name + "-container" };

        private void Attach()
        {
            if (_panelSettings == null) return;
            var root = rootVisualElement;
            if (root.parent == null) _panelSettings.panel.visualTree.Add(root);
        }

        private void Detach() => _root?.RemoveFromHierarchy();

        private void OnEnable() => Attach();
        private void OnDisable() => Detach();
        private void OnDestroy() => Detach();
    }

    public static class PointerCaptureHelper
    {
        /// <summary>Gives the pointer to the element; true when the element is in a panel and now holds it.</summary>
        public static bool CapturePointer(this IEventHandler handler, int pointerId)
        {
            // The engine's CapturePointer returns nothing; this stub's version returns a bool
            // instead.
            if (!(handler is VisualElement element) || !(element.panel is Panel panel)) return false;
            panel.Capture(element, pointerId);
            return true;
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler is VisualElement element && element.panel is Panel panel && panel.CapturingElement(pointerId) == element;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement element && element.panel is Panel panel) panel.Release(element, pointerId);
        }
    }
}
