namespace Zalbevan
{
    using System;
    using System.Drawing;

    /// <summary>
    /// A colour of BitmapBuilder's drawing, with its opacity.
    /// </summary>
    public class BitmapColor
    {
        public static readonly BitmapColor Black = new BitmapColor(0, 0, 0);

        public static readonly BitmapColor White = new BitmapColor(255, 255, 255);

        public BitmapColor(Int32 red, Int32 green, Int32 blue)
            => this.Color = Color.FromArgb(red, green, blue);

        /// <summary>
        /// The colour at an opacity from 0 (transparent) to 255.
        /// </summary>
        public BitmapColor(BitmapColor color, Int32 alpha)
            => this.Color = Color.FromArgb(alpha, color.Color);

        internal Color Color { get; }
    }
}
