namespace Zalbevan
{
    using System;

    /// <summary>
    /// The other half of the zoom wheel tool: its name, description and image.
    /// </summary>
    public partial class WheelToolZoom
    {
        private const String Actionname = "Zoom";

        private const String NotUndoableZoom = "Zoom in and out of the photo";

        private const String WheelImage = "LightroomPlugin.Resources.Icons.WheelZoom.ZoomWheel-icon.png";
    }
}
