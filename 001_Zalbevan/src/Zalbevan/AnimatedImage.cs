namespace Zalbevan
{
    using System;

    /// <summary>
    /// An animated image shown on a device: the button it is drawn on and its position there.
    /// </summary>
    public class AnimatedImage
    {
        public Int32 ButtonIndex { get; set; }

        public Int32 X { get; set; }

        public Int32 Y { get; set; }
    }
}
