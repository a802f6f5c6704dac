// Stand-in for the Unity engine (UI Toolkit): the controls, with the child elements and class names the engine gives them.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        private string _text = string.Empty;
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text { get => _text; set => _text = value; }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        /// <summary>The action runs on a click or a navigation submit; a disabled button receives neither.</summary>
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => Click());
            RegisterCallback<NavigationSubmitEvent>(_ => Click());
        }

        private void Click()
        {
            try { clicked?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class Image : VisualElement
    {
        public Image() { AddToClassList("unity-image"); }
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;
        private string _label;

        public Label labelElement { get; }
        internal VisualElement visualInput { get; }

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList("unity-base-field");
            focusable = true;
            labelElement = new Label();
            labelElement.AddToClassList("unity-base-field__label");
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList("unity-base-field__input");
            hierarchy.Add(this.visualInput);
            this.label = label;
        }

        /// <summary>The label element is in the field only while the label has text, as in the engine.</summary>
        public string label
        {
            get => _label;
            set
            {
                _label = value;
                labelElement.text = value;
                if (!string.IsNullOrEmpty(value)) { if (labelElement.parent == null) hierarchy.Insert(0, labelElement); }
                else if (labelElement.parent == this) hierarchy.Remove(labelElement);
            }
        }

        internal TValueType rawValue => _value;

        /// <summary>A change sends ChangeEvent to the field (only while it is in a panel, as in the engine).</summary>
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, _value)) return;
                if (panel == null) return;
                using (var e = ChangeEvent<TValueType>.GetPooled(previous, _value)) { e.target = this; SendEvent(e); }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label, null)
        {
            AddToClassList("unity-text-field");
            SetValueWithoutNotify(string.Empty);
        }
        public bool isDelayed { get; set; }
        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
    }

    public abstract class TextValueField<TValueType> : BaseField<TValueType>
    {
        // No text is typed into the stand-in, so the length limit has nothing to limit.
        protected TextValueField(string label, int maxLength) : base(label, null) { }
        public bool isDelayed { get; set; }
        public string formatString { get; set; }
    }

    public class FloatField : TextValueField<float>
    {
        public FloatField() : this(null) { }
        public FloatField(string label, int maxLength = 1000) : base(label, maxLength)
        {
            AddToClassList("unity-float-field");
            formatString = "g7";
        }
    }

    public class IntegerField : TextValueField<int>
    {
        /// <summary>
        /// This stub gives IntegerField only the labelled constructor, unlike Unity, which also has
        /// a parameterless one.
        /// </summary>
        public IntegerField(string label, int maxLength = 1000) : base(label, maxLength) { AddToClassList("unity-integer-field"); }
    }

    public class Toggle : BaseField<bool>
    {
        private Label _text;

        public Toggle() : this(null) { }

        /// <summary>A click or a navigation submit flips the value.</summary>
        public Toggle(string label) : base(label, null)
        {
            AddToClassList("unity-toggle");
            RegisterCallback<ClickEvent>(_ => value = !value);
            RegisterCallback<NavigationSubmitEvent>(_ => value = !value);
        }

        /// <summary>The text beside the check box; null when none is set.</summary>
        public string text
        {
            get => _text?.text;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (_text == null) { _text = new Label(); _text.AddToClassList("unity-toggle__text"); visualInput.Add(_text); }
                    _text.text = value;
                }
                else if (_text != null) { _text.RemoveFromHierarchy(); _text = null; }
            }
        }
    }

    public enum SliderDirection { Horizontal, Vertical }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType _low, _high;

        internal BaseSlider(string label, TValueType start, TValueType end) : base(label, null)
        {
            AddToClassList("unity-base-slider");
            var dragContainer = new VisualElement();
            dragContainer.AddToClassList("unity-base-slider__drag-container");
            var dragger = new VisualElement();
            dragger.AddToClassList("unity-base-slider__dragger");
            dragContainer.Add(dragger);
            visualInput.Add(dragContainer);
            _low = start; _high = end;
            SetValueWithoutNotify(start);
        }

        /// <summary>Changing the range clamps the value again (and notifies when that changes it).</summary>
        public TValueType lowValue { get => _low; set { if (EqualityComparer<TValueType>.Default.Equals(_low, value)) return; _low = value; this.value = rawValue; } }
        public TValueType highValue { get => _high; set { if (EqualityComparer<TValueType>.Default.Equals(_high, value)) return; _high = value; this.value = rawValue; } }
        /// <summary>
        /// Unlike Unity, where turning showInputField on adds a text field beside the slider for
        /// typing the value, this stub only stores the flag and adds no element.
        /// </summary>
        public bool showInputField { get; set; }

        public override TValueType value { get => base.value; set => base.value = Clamp(value); }
        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));

        // The range may run either way (low above high), as in the engine.
        private TValueType Clamp(TValueType v)
        {
            TValueType min = _low, max = _high;
            if (min.CompareTo(max) > 0) (min, max) = (max, min);
            if (v.CompareTo(min) < 0) return min;
            if (v.CompareTo(max) > 0) return max;
            return v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }
        // Direction and page size only matter to dragging and drawing, which the stand-in does not do.
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end) { AddToClassList("unity-slider"); }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : this(null, start, end, direction, pageSize) { }
    }

    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        private List<TValueChoice> _choices = new List<TValueChoice>();
        internal BasePopupField(string label) : base(label, null) { AddToClassList("unity-base-popup-field"); }
        public virtual List<TValueChoice> choices { get => _choices; set => _choices = value ?? throw new ArgumentNullException(nameof(value)); }
    }

    public class DropdownField : BasePopupField<string, string>
    {
        // The format callbacks only shape the text shown in the popup, which the stand-in does not show.
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }

        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : base(label)
        {
            AddToClassList("unity-popup-field");
            this.choices = choices;
            SetValueWithoutNotify(defaultIndex >= 0 && defaultIndex < choices.Count ? choices[defaultIndex] : null);
        }

        /// <summary>The position of the value in choices, -1 when it is not one of them; setting it selects that choice.</summary>
        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        private readonly Toggle _toggle;
        private readonly VisualElement _container;
        private bool _value = true;

        /// <summary>A header toggle and a content container; Add puts children in the container.</summary>
        public Foldout()
        {
            AddToClassList("unity-foldout");
            _toggle = new Toggle();
            _toggle.AddToClassList("unity-foldout__toggle");
            _toggle.SetValueWithoutNotify(true);
            _toggle.RegisterValueChangedCallback(e => { value = _toggle.value; e.StopPropagation(); });
            hierarchy.Add(_toggle);
            _container = new VisualElement { name = "unity-content" };
            _container.AddToClassList("unity-foldout__content");
            hierarchy.Add(_container);
        }

        public override VisualElement contentContainer => _container;

        public string text { get => _toggle.text; set => _toggle.text = value; }

        /// <summary>Expanded state: a collapsed foldout hides its content.</summary>
        public bool value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using (var e = ChangeEvent<bool>.GetPooled(previous, value)) { e.target = this; SendEvent(e); }
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            _value = newValue;
            _toggle.SetValueWithoutNotify(newValue);
            _container.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;
        private Vector2 _offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        /// <summary>
        /// The stub builds only the viewport and the content container, unlike Unity, whose
        /// ScrollView also puts horizontal and vertical Scroller children in its hierarchy.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            hierarchy.Add(contentViewport);
            _content = new VisualElement { name = "unity-content-container" };
            _content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(_content);
            mode = scrollViewMode;
        }

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        /// <summary>Held within the scrollable range: content size minus viewport size, never below zero.</summary>
        public Vector2 scrollOffset
        {
            get => _offset;
            set
            {
                var content = _content.layout; var viewport = contentViewport.layout;
                _offset = new Vector2(Math.Clamp(value.x, 0f, Math.Max(0f, content.width - viewport.width)),
                                      Math.Clamp(value.y, 0f, Math.Max(0f, content.height - viewport.height)));
                _content._scrollShift = -_offset;
            }
        }

        /// <summary>Scrolls the least that brings the child into the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (!_content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            var origin = _content.worldBound; var bound = child.worldBound; var viewport = contentViewport.layout;
            float top = bound.yMin - origin.yMin, left = bound.xMin - origin.xMin;
            var offset = _offset;
            if (top < offset.y) offset.y = top;
            else if (top + bound.height > offset.y + viewport.height) offset.y = top + bound.height - viewport.height;
            if (left < offset.x) offset.x = left;
            else if (left + bound.width > offset.x + viewport.width) offset.x = left + bound.width - viewport.width;
            scrollOffset = offset;
        }
    }
}
