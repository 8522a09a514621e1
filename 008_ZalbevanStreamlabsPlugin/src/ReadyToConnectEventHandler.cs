namespace Zalbevan.StreamlabsPlugin
{
    using System;

    /// <summary>
    /// The method that the plug-in calls when the pipe connection is ready for the event subscription.
    /// </summary>
    public delegate void ReadyToConnectEventHandler(Object sender, EventArgs e);
}
