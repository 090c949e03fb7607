// Stand-in for Unity's UI Toolkit (engine host): inline style values the game sets and the layout reads.
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }

    public partial struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
    }

    public partial struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public partial struct StyleEnum<T> where T : struct, IConvertible
    {
        /// <summary>
        /// Holds only a value, so an enum style never carries a keyword and an unset one reads as
        /// the enum's first member, such as Relative or Flex; Unity's StyleEnum also has a keyword
        /// property.
        /// </summary>
        public T value;
        public StyleEnum(T v) { value = v; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public partial struct Background
    {
        public Texture2D texture;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public partial struct StyleBackground
    {
        public Background value; public StyleKeyword keyword;
        public StyleBackground(Texture2D v) { value = Background.FromTexture2D(v); keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground { keyword = k };
    }

    public partial interface IStyle
    {
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    internal partial class InlineStyle : IStyle
    {
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
    }
}
