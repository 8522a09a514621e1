namespace Zalbevan
{
    using System;

    /// <summary>
    /// A short message shown over the screen for a moment.
    /// </summary>
    public interface INativeOverlay
    {
        /// <summary>
        /// Shows the text, with an image and a second line when given; a negative duration is the overlay's own.
        /// </summary>
        void Show(String text, BitmapImage image, String subText, Int32 durationMilliseconds);
    }
}
