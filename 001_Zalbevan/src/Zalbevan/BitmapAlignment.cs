namespace Zalbevan
{
    /// <summary>
    /// Where BitmapBuilder puts a text in its rectangle.
    /// </summary>
    public enum BitmapAlignment
    {
        Near = 0,
        Center = 1,
        Far = 2,
    }
}
