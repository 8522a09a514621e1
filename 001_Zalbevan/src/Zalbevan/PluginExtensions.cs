namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Look-ups by name, ignoring case.
    /// </summary>
    public static class PluginExtensions
    {
        public static Plugin ByName(this IEnumerable<Plugin> plugins, String name) => plugins?.FirstOrDefault(p => p.Name.EqualsNoCase(name));

        public static PluginAction ByName(this IEnumerable<PluginAction> actions, String name) => actions?.FirstOrDefault(a => a.Name.EqualsNoCase(name));

        public static PluginMode ByName(this IEnumerable<PluginMode> modes, String name) => modes?.FirstOrDefault(m => m.Name.EqualsNoCase(name));
    }
}
