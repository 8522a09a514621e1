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

        //#######################################################################

        /// <summary>
        /// The first touch-screen console.
        /// </summary>
        public static Boolean IsRalvivio0(this DeviceType deviceType) => deviceType == DeviceType.Ralvivio0;

        /// <summary>
        /// The CT consoles: the family type and its primary and secondary units.
        /// </summary>
        public static Boolean IsZalbevan30(this DeviceType deviceType)
            => deviceType == DeviceType.ZalbevanCtfamily || deviceType == DeviceType.ZalbevanCtPrimary || deviceType == DeviceType.ZalbevanCtSecondary;

        /// <summary>
        /// The Live consoles, with their S models.
        /// </summary>
        public static Boolean IsZalbevan40(this DeviceType deviceType)
            => deviceType == DeviceType.Live || deviceType == DeviceType.Live_S || deviceType == DeviceType.ZalbevanLive || deviceType == DeviceType.ZalbevanLiveS;
    }
}
