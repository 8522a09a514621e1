namespace Zalbevan.ObsStudioPlugin
{
    using System;

    /// <summary>
    /// Represents the method that allows Action Editor DynamicCommands update Title and/or Image.
    /// </summary>
    public delegate void ImageChangedEventHandler(Object sender, EventArgs e);
}
