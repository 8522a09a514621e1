namespace Zalbevan
{
    using System;

    /// <summary>
    /// Device types by name, as settings and layout file names keep them.
    /// </summary>
    public static class DeviceTypeExtensions
    {
        /// <summary>
        /// Parses a device type name, ignoring case; the default value when the name is unknown.
        /// </summary>
        public static DeviceType ToDeviceType(this String name, DeviceType defaultValue)
            => Enum.TryParse(name, true, out DeviceType deviceType) ? deviceType : defaultValue;

        public static DeviceType GetDeviceType(this String name) => name.ToDeviceType(DeviceType.Unknown);
    }
}
