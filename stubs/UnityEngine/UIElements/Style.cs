// Stand-in for Unity's UI Toolkit style types (the inline style as set, no style sheets); not the real engine.
using System;
using System.Collections.Generic;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    /// <summary>Null (the default of every style value) means not set inline; Undefined means a value is set.</summary>
    public enum StyleKeyword
    {
        /// <summary>
        /// Unity's StyleKeyword runs Undefined, Null, Auto, None, Initial, so Undefined is its zero
        /// value. This stub puts Null first, so a style value left at its default reads as never
        /// set, and casting these keywords to or from int gives other numbers than in Unity.
        /// </summary>
        Null, Undefined, Auto, None, Initial
    }

    public enum LengthUnit
    {
        Pixel, Percent
    }

    public record struct Length(float value, LengthUnit unit = LengthUnit.Pixel)
    {
        public static Length Percent(float v) => new Length(v, LengthUnit.Percent);

        public static implicit operator Length(float v) => new Length(v);
    }

    public record struct StyleLength(Length value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public StyleLength(float v) : this(new Length(v))
        {
        }

        public StyleLength(StyleKeyword k) : this(default, k)
        {
        }

        public static implicit operator StyleLength(float v) => new StyleLength(v);

        public static implicit operator StyleLength(Length v) => new StyleLength(v);

        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    /// <summary>
    /// Unity's StyleFloat, StyleColor and StyleEnum also convert implicitly from a StyleKeyword. In
    /// this stub only StyleLength, StyleFont and StyleFontDefinition do, so assigning a keyword to
    /// these styles does not compile here.
    /// </summary>
    public record struct StyleFloat(float value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public record struct StyleColor(Color value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public record struct StyleEnum<T>(T value, StyleKeyword keyword = StyleKeyword.Undefined) where T : struct, IConvertible
    {
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public record struct StyleFont(Font value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public static implicit operator StyleFont(Font v) => new StyleFont(v);

        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(null, k);
    }

    public record struct FontDefinition(FontAsset fontAsset)
    {
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition(f);
    }

    public record struct StyleFontDefinition(FontDefinition value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);

        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(default, k);
    }

    public record struct StyleList<T>(List<T> value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
    }

    public record struct Translate(Length x, Length y);

    public record struct StyleTranslate(Translate value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    /// <summary>The image of a background: here the sprite it was made from.</summary>
    public record struct StyleBackground(Sprite value, StyleKeyword keyword = StyleKeyword.Undefined);

    public enum BackgroundSizeType
    {
        Length, Contain
    }

    public record struct BackgroundSize(BackgroundSizeType sizeType);

    public record struct StyleBackgroundSize(BackgroundSize value, StyleKeyword keyword = StyleKeyword.Undefined)
    {
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    public enum TimeUnit
    {
        Second, Millisecond
    }

    public record struct TimeValue(float value, TimeUnit unit);

    /// <summary>A style property named as in USS, e.g. "background-color".</summary>
    public record struct StylePropertyName(string name);

    public enum Align
    {
        /// <summary>
        /// Unity's Align also has FlexEnd, between Center and Stretch, so Stretch is 4 there but 3
        /// in this stub.
        /// </summary>
        Auto, FlexStart, Center, Stretch
    }

    public enum Justify
    {
        /// <summary>
        /// Unity's Justify also has FlexEnd before SpaceBetween, and SpaceAround and SpaceEvenly
        /// after it, so SpaceBetween is 3 there but 2 in this stub.
        /// </summary>
        FlexStart, Center, SpaceBetween
    }

    public enum FlexDirection
    {
        /// <summary>
        /// Unity's FlexDirection is Column, ColumnReverse, Row, RowReverse. This stub has no
        /// reverse directions, so Row is 1 here and 2 in Unity.
        /// </summary>
        Column, Row
    }

    public enum Wrap
    {
        /// <summary>
        /// Unity's Wrap also has WrapReverse, which this stub lacks.
        /// </summary>
        NoWrap, Wrap
    }

    public enum DisplayStyle
    {
        Flex, None
    }

    public enum Visibility
    {
        Visible, Hidden
    }

    public enum Overflow
    {
        Visible, Hidden
    }

    public enum Position
    {
        Relative, Absolute
    }

    public enum TextOverflow
    {
        Clip, Ellipsis
    }

    public enum WhiteSpace
    {
        Normal, NoWrap
    }

    /// <summary>The inline style of an element: each property as last set, keyword Null when never set.</summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleLength top { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleList<StylePropertyName> transitionProperty { get; set; }
        StyleTranslate translate { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleBackgroundSize backgroundSize { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleLength bottom { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength left { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength right { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; }
        public StyleLength top { get; set; }
        public StyleList<TimeValue> transitionDuration { get; set; }
        public StyleList<StylePropertyName> transitionProperty { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleFont unityFont { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength width { get; set; }
    }

    /// <summary>The style in use, read from the inline style; sizes and places are the layout's.</summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float height { get; }
        float left { get; }
        float opacity { get; }
        float top { get; }
        Visibility visibility { get; }
        float width { get; }
    }
}
