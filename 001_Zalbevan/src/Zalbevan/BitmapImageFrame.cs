namespace Zalbevan
{
    /// <summary>
    /// One frame of an animated image, the one to draw next.
    /// </summary>
    public class BitmapImageFrame
    {
    }
}
