namespace Zalbevan
{
    using System;

    /// <summary>
    /// Names shared by the core and the plug-ins.
    /// </summary>
    public static class CommonStrings
    {
        public const String DefaultImageLibraryName = "Default";

        public const String DefaultModeName = "Default";

        /// <summary>
        /// The service's own actions (the '@' ones), which belong to no plug-in.
        /// </summary>
        public const String GenericPluginName = "Generic";

        /// <summary>
        /// The desktop plug-in on Windows and on the Mac.
        /// </summary>
        public const String DefaultPluginNameWin = "DefaultWin";

        public const String DefaultPluginNameMac = "DefaultMac";

        /// <summary>
        /// The setting (in section SettingsTab) naming a plug-in whose licence is taken away, to try a
        /// plug-in without one while developing it.
        /// </summary>
        public const String SettingsPluginNameRemoveLicense = "PluginNameRemoveLicense";

        public const String SettingsTab = "Settings";
    }
}
