namespace Zalbevan
{
    using System;

    /// <summary>
    /// An action that a plug-in offers: a command (button) or an adjustment (encoder), run through
    /// Plugin.RunCommand or Plugin.ApplyAdjustment by its name.
    /// </summary>
    public class PluginAction
    {
        public String Name { get; }

        public String DisplayName { get; set; }

        public String Description { get; }

        public String GroupName { get; }

        /// <summary>
        /// The top group of the action in the configuration's list.
        /// </summary>
        public String SuperGroupName { get; set; }

        /// <summary>
        /// The application's own shortcut that the action sends; null for none.
        /// </summary>
        public KeyboardShortcut KeyboardShortcut { get; }

        /// <summary>
        /// True when the action runs with one of the values that Plugin.GetActionParameterValues lists.
        /// </summary>
        public Boolean HasParameter { get; }

        /// <summary>
        /// True for an adjustment whose value the button of the same control resets.
        /// </summary>
        public Boolean HasReset { get; }

        /// <summary>
        /// An action that sends an application shortcut. Whether it is an adjustment is not kept: the
        /// service runs every action as a command or an adjustment by the control it is on.
        /// </summary>
        public PluginAction(String name, String displayName, String description, String groupName, Boolean hasParameter, Boolean hasReset, Boolean isAdjustment, KeyboardShortcut keyboardShortcut)
            : this(name, displayName, description, groupName, hasParameter, hasReset)
        {
            this.KeyboardShortcut = keyboardShortcut;
        }

        public PluginAction(Boolean commandSupported, String ActionName, String displayName, String description, String category, Boolean groupAction = false, Boolean setAction = false, KeyboardShortcut KB = null)
            : this(ActionName, displayName, description, category, groupAction, setAction, !commandSupported, KB)
        {
        }

        public PluginAction(String name, String displayName, String description, String groupName, Boolean hasParameter = false, Boolean hasReset = false)
        {
            this.Name = name;
            this.DisplayName = displayName ?? name;
            this.Description = description;
            this.GroupName = groupName;
            this.HasParameter = hasParameter;
            this.HasReset = hasReset;
        }

        /// <summary>
        /// The command that resets the adjustment, e.g. "ResetExposure".
        /// </summary>
        public String GetResetActionName() => "Reset" + this.Name;
    }
}
