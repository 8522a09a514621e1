namespace Zalbevan
{
    using System;

    /// <summary>
    /// The full name of a plug-in action, "Zalbevan.Plugins.&lt;plug-in&gt;.&lt;action&gt;" with ";&lt;parameter&gt;" when it has one.
    /// </summary>
    public class ActionString
    {
        public const String Prefix = "Zalbevan.Plugins.";

        public String PluginName { get; }

        public String ActionName { get; }

        public String ActionParameter { get; }

        public Boolean IsValid => !String.IsNullOrEmpty(this.PluginName) && !String.IsNullOrEmpty(this.ActionName);

        public ActionString(String pluginName, String actionName, String actionParameter)
        {
            this.PluginName = pluginName;
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
        }

        /// <summary>
        /// Parses a full action name; IsValid is false when it lacks the prefix, the plug-in or the action.
        /// </summary>
        public ActionString(String actionString)
        {
            if (actionString == null || !actionString.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return;
            }

            var combined = new CombinedString(actionString.Substring(Prefix.Length));
            var names = combined.String1.SplitByFirst('.');
            if (names.Length == 2)
            {
                this.PluginName = names[0];
                this.ActionName = names[1];
                this.ActionParameter = combined.String2;
            }
        }

        public override String ToString() => Prefix + this.PluginName + "." + CombinedString.Combine(this.ActionName, this.ActionParameter);

        /// <summary>
        /// The action of an empty slot in a folder's lists: the service's "@None", which runs nothing.
        /// </summary>
        public const String NoAction = "@None";
    }

    public static class ActionStringExtensions
    {
        public static String MakeActionString(this String pluginName, String actionName, String actionParameter)
            => new ActionString(pluginName, actionName, actionParameter).ToString();
    }
}
