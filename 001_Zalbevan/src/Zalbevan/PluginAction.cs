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

        public String DisplayName { get; }

        public String Description { get; }

        public String GroupName { get; }

        /// <summary>
        /// True when the action runs with one of the values that Plugin.GetActionParameterValues lists.
        /// </summary>
        public Boolean HasParameter { get; }

        public PluginAction(String name, String displayName, String description, String groupName, Boolean hasParameter = false)
        {
            this.Name = name;
            this.DisplayName = displayName ?? name;
            this.Description = description;
            this.GroupName = groupName;
            this.HasParameter = hasParameter;
        }
    }
}
