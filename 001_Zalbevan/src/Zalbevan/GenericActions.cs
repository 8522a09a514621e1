namespace Zalbevan
{
    using System;

    /// <summary>
    /// The actions that the service itself runs for every plug-in; their names start with '@'.
    /// </summary>
    public static class GenericActions
    {
        /// <summary>
        /// The super group of the actions that drive the desktop rather than one application.
        /// </summary>
        public const String DesktopSuperGroupName = "Desktop";

        internal static readonly PluginAction[] Actions =
        {
            new PluginAction("@None", "None", null, null),
            new PluginAction("@ActivateZalbevanConfiguration", "Open configuration", null, null),
            new PluginAction("@ActivateClientApplication", "Activate application", null, null),
            new PluginAction("@ActivateAnyClientApplication", "Activate any application", null, null),
            new PluginAction("@ToggleKeyboardMode", "Toggle keyboard mode", null, null),
            new PluginAction("@MouseDoubleClick", "Mouse double click", null, null),
            new PluginAction("@MouseDragAndDropHorizontally", "Drag horizontally", null, null),
            new PluginAction("@MouseDragAndDropVertically", "Drag vertically", null, null),
        };
    }
}
