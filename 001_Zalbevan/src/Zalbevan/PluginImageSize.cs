namespace Zalbevan
{
    /// <summary>
    /// The size of an action's image and display name; a width's value is its width in pixels.
    /// </summary>
    public enum PluginImageSize
    {
        None = 0,
        Width60 = 60,
        Width90 = 90,
    }
}
