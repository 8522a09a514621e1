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

        public BitmapImage Icon16x16 { get; set; }

        public BitmapImage Icon32x32 { get; set; }

        public BitmapImage Icon48x48 { get; set; }

        public BitmapImage Icon256x256 { get; set; }
    }
}
