namespace Zalbevan.StreamlabsPlugin
{
    using System;

    /// <summary>
    /// The method that the plug-in's image events call when button images may have changed.
    /// </summary>
    public delegate void ImageChangedEventHandler(Object sender, EventArgs e);
}
