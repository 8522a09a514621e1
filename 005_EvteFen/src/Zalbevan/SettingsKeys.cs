namespace Zalbevan
{
    using System;

    /// <summary>
    /// Keys of the core's own entries in ZalbevanSettings.
    /// </summary>
    public static class SettingsKeys
    {
        /// <summary>
        /// The DeviceType name of the device last opened.
        /// </summary>
        public const String LastKnownDevice = nameof(LastKnownDevice);
    }
}
