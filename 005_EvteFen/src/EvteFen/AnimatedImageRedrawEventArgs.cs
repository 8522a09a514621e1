/*
 * Event data for redrawing one animated-image frame; the constructor copies ButtonIndex, X and Y
 * from the image, so handlers get them without it.
 */
namespace EvteFen
{
    using System;

    public class AnimatedImageRedrawEventArgs : EventArgs
    {
        public BitmapImageFrame Frame { get; }
        public int ButtonIndex { get; }
        public int X { get; }
        public int Y { get; }

        public AnimatedImageRedrawEventArgs(AnimatedImage image, BitmapImageFrame frame)
        {
            this.Frame = frame;
            this.ButtonIndex = image.ButtonIndex;
            this.X = image.X;
            this.Y = image.Y;
        }
    }
}
