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
        /// True when the action runs with one of the values that Plugin.GetActionParameterValues lists.
        /// </summary>
        public Boolean HasParameter { get; }

        /// <summary>
        /// True for an adjustment whose value the button of the same control resets.
        /// </summary>
        public Boolean HasReset { get; }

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
