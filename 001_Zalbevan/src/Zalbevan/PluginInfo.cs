namespace Zalbevan
{
    using System;

    /// <summary>
    /// What the service shows of a plug-in.
    /// </summary>
    public class PluginInfo
    {
        public String DisplayName { get; set; }

        public String Version { get; set; }

        public String SupportedDevices { get; set; }
    }
}
