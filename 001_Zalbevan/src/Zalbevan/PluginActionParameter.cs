namespace Zalbevan
{
    using System;

    /// <summary>
    /// One value that a parameterised action can take.
    /// </summary>
    public class PluginActionParameter
    {
        public String Value { get; }

        public String DisplayName { get; set; }

        public String GroupName { get; }

        public PluginActionParameter(String value, String displayName, String groupName)
        {
            this.Value = value;
            this.DisplayName = displayName;
            this.GroupName = groupName;
        }

        /// <summary>
        /// The value, by which the parameter is named.
        /// </summary>
        public String Name => this.Value;

        public String SuperGroupName { get; }

        /// <summary>
        /// The operating systems where the value applies; null for all.
        /// </summary>
        public String SupportedOs { get; }

        public PluginActionParameter(String value, String displayName, String groupName, String superGroupName, String supportedOs)
            : this(value, displayName, groupName)
        {
            this.SuperGroupName = superGroupName;
            this.SupportedOs = supportedOs;
        }
    }
}
