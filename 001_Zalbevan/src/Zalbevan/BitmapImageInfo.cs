namespace Zalbevan
{
    using System;

    /// <summary>
    /// The size of a bitmap image in pixels.
    /// </summary>
    public class BitmapImageInfo
    {
        public BitmapImageInfo(Int32 width, Int32 height)
        {
            this.Width = width;
            this.Height = height;
        }

        public Int32 Width { get; }

        public Int32 Height { get; }
    }
}
