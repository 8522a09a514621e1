namespace Zalbevan
{
    /// <summary>
    /// The rotation an image is drawn with on a device.
    /// </summary>
    public enum BitmapRotation
    {
        None = 0,
    }
}
