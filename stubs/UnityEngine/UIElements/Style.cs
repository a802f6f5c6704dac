// Stand-in for the Unity engine (UI Toolkit): inline style values; no style sheets are applied.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>
    /// Unity defines == and != for StyleLength. This stub, like StyleFloat and StyleColor below,
    /// has neither, so compare values with Equals.
    /// </summary>
    public struct StyleLength : IEquatable<StyleLength>
    {
        private Length _value;
        private StyleKeyword _keyword;
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { _value = v; _keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { _value = default; _keyword = keyword; }
        public Length value { get => _keyword == StyleKeyword.Undefined ? _value : default; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public bool Equals(StyleLength other) => _keyword == other._keyword && _value == other._value;
        public override bool Equals(object obj) => obj is StyleLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
        public override string ToString() => _keyword == StyleKeyword.Undefined ? _value.ToString() : _keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        private float _value;
        private StyleKeyword _keyword;
        public StyleFloat(float v) { _value = v; _keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { _value = 0f; _keyword = keyword; }
        public float value { get => _keyword == StyleKeyword.Undefined ? _value : 0f; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public bool Equals(StyleFloat other) => _keyword == other._keyword && _value.Equals(other._value);
        public override bool Equals(object obj) => obj is StyleFloat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        private Color _value;
        private StyleKeyword _keyword;
        public StyleColor(Color v) { _value = v; _keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { _value = default; _keyword = keyword; }
        public Color value { get => _keyword == StyleKeyword.Undefined ? _value : default; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public bool Equals(StyleColor other) => _keyword == other._keyword && _value.Equals(other._value);
        public override bool Equals(object obj) => obj is StyleColor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        private T _value;
        private StyleKeyword _keyword;
        public StyleEnum(T v) { _value = v; _keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { _value = default; _keyword = keyword; }
        public T value { get => _keyword == StyleKeyword.Undefined ? _value : default; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public bool Equals(StyleEnum<T> other) => _keyword == other._keyword && EqualityComparer<T>.Default.Equals(_value, other._value);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => _keyword == StyleKeyword.Undefined ? _value.ToString() : _keyword.ToString();
    }

    public struct StyleList<T> : IEquatable<StyleList<T>>
    {
        private List<T> _value;
        private StyleKeyword _keyword;
        public StyleList(List<T> v) { _value = v; _keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword keyword) { _value = null; _keyword = keyword; }
        public List<T> value { get => _keyword == StyleKeyword.Undefined ? _value : null; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
        public bool Equals(StyleList<T> other) => _keyword == other._keyword && ReferenceEquals(_value, other._value);
        public override bool Equals(object obj) => obj is StyleList<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
    }

    /// <summary>
    /// Unity's FontDefinition also carries a font asset for SDF text. This stub holds and compares
    /// only the Font.
    /// </summary>
    public struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public bool Equals(FontDefinition other) => ReferenceEquals(font, other.font);
        public override bool Equals(object obj) => obj is FontDefinition other && Equals(other);
        public override int GetHashCode() => font == null ? 0 : font.GetHashCode();
    }

    public struct StyleFontDefinition : IEquatable<StyleFontDefinition>
    {
        private FontDefinition _value;
        private StyleKeyword _keyword;
        public StyleFontDefinition(FontDefinition v) { _value = v; _keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword keyword) { _value = default; _keyword = keyword; }
        public FontDefinition value { get => _keyword == StyleKeyword.Undefined ? _value : default; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword keyword) => new StyleFontDefinition(keyword);
        public bool Equals(StyleFontDefinition other) => _keyword == other._keyword && _value.Equals(other._value);
        public override bool Equals(object obj) => obj is StyleFontDefinition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
    }

    public enum FilterFunctionType { Custom, Tint, Opacity, Invert, Grayscale, Sepia, Blur, Contrast, HueRotate, DropShadow }

    public struct FilterParameter : IEquatable<FilterParameter>
    {
        internal readonly bool isColor;
        internal readonly float floatValue;
        internal readonly Color colorValue;
        public FilterParameter(float value) { isColor = false; floatValue = value; colorValue = default; }
        public FilterParameter(Color value) { isColor = true; floatValue = 0f; colorValue = value; }
        public bool Equals(FilterParameter other) => isColor == other.isColor && floatValue.Equals(other.floatValue) && colorValue.Equals(other.colorValue);
        public override bool Equals(object obj) => obj is FilterParameter other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(isColor, floatValue, colorValue);
    }

    public struct FilterFunction
    {
        private List<FilterParameter> _parameters;
        internal readonly FilterFunctionType type;
        public FilterFunction(FilterFunctionType type) { this.type = type; _parameters = new List<FilterParameter>(); }
        internal IReadOnlyList<FilterParameter> parameters => _parameters;
        public void AddParameter(FilterParameter p) { (_parameters ??= new List<FilterParameter>()).Add(p); }
    }

    /// <summary>Inline style of an element, as set from code.</summary>
    public interface IStyle
    {
        /// <summary>
        /// This is a subset of Unity's IStyle. Properties such as marginLeft, marginRight and the
        /// border widths and colors do not exist here.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength fontSize { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleFloat opacity { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleList<FilterFunction> filter { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
    }

    /// <summary>The values in use: the inline value where one is set, else the engine default.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Only these four properties exist. Unity's IResolvedStyle also resolves values such as
        /// color, fontSize, margins and paddings.
        /// </summary>
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
        float borderTopLeftRadius { get; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleFontDefinition unityFontDefinition { get; set; } = StyleKeyword.Null;
        public StyleList<FilterFunction> filter { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _owner;
        internal ResolvedStyle(VisualElement owner) { _owner = owner; }
        public DisplayStyle display => _owner.style.display.keyword == StyleKeyword.Undefined ? _owner.style.display.value : DisplayStyle.Flex;
        /// <summary>
        /// Width and height come from the stub's layout, which is recomputed from inline values on
        /// each read rather than taken from a finished layout pass as in Unity.
        /// </summary>
        public float width => _owner.layout.width;
        public float height => _owner.layout.height;
        // No style sheet is applied: an inline pixel radius, else the engine default of 0.
        public float borderTopLeftRadius => _owner.style.borderTopLeftRadius.keyword == StyleKeyword.Undefined ? _owner.style.borderTopLeftRadius.value.value : 0f;
    }
}
