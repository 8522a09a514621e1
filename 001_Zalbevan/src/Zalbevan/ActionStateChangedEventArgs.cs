namespace Zalbevan
{
    using System;

    /// <summary>
    /// An action (or one parameter of it) whose image, or whose shown value, changed.
    /// </summary>
    public class ActionStateChangedEventArgs : EventArgs
    {
        public Plugin Plugin { get; }

        public String ActionName { get; }

        public String ActionParameter { get; }

        /// <summary>
        /// True when the value shown for an adjustment changed, false when the image changed.
        /// </summary>
        public Boolean IsValueChanged { get; }

        public ActionStateChangedEventArgs(Plugin plugin, String actionName, String actionParameter, Boolean isValueChanged)
        {
            this.Plugin = plugin;
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
            this.IsValueChanged = isValueChanged;
        }
    }
}
