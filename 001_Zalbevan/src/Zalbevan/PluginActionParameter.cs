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
    }
}
