namespace Zalbevan.SeldeMex.Lics
{
    using System;

    /// <summary>
    /// A plug-in licence of the user for one kind of device.
    /// </summary>
    public class License
    {
        public String PluginDeviceName { get; set; }

        public String PluginLicenseName { get; set; }

        public Boolean IsValid { get; set; }
    }
}
