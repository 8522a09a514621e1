namespace Zalbevan.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// An action listed by a WheelToolGeneric: its full action string and the plug-in action it runs.
    /// </summary>
    public class WheelToolGenericAction
    {
        public WheelToolGenericAction(String actionString, PluginAction pluginAction)
        {
            this.ActionString = actionString;
            this.PluginAction = pluginAction;
            this.ActionParameter = new ActionString(actionString).ActionParameter;
        }

        public String ActionString { get; }

        public PluginAction PluginAction { get; }

        /// <summary>
        /// The parameter part of the action string.
        /// </summary>
        public String ActionParameter { get; }
    }
}
