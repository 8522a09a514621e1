namespace Zalbevan
{
    using System;

    /// <summary>
    /// Tells Zalbevan devices by their USB vendor and product IDs, given as numbers or inside a device
    /// ID or path ("USB\VID_03EB&amp;PID_2061\...", "\\?\USB#VID_03EB&amp;PID_2061#..."). The first console,
    /// Zalbevan1, is built on an Atmel controller and carries Atmel's vendor ID; it is the one device
    /// known here by its USB IDs.
    /// </summary>
    public static class DeviceHelpers
    {
        public const Int32 AtmelVendorId = 0x03EB;

        public const Int32 Zalbevan1ProductId = 0x2061;

        public static Boolean IsZalbevan1Device(Int32 vendorId, Int32 productId) => vendorId == AtmelVendorId && productId == Zalbevan1ProductId;

        /// <summary>
        /// False for null.
        /// </summary>
        public static Boolean IsZalbevan1Device(String deviceId) => IsAtmelDevice(deviceId) && deviceId.ContainsNoCase($"PID_{Zalbevan1ProductId:X4}");

        public static Boolean IsAtmelDevice(String deviceId) => deviceId != null && deviceId.ContainsNoCase($"VID_{AtmelVendorId:X4}");

        /// <summary>
        /// A device of the Zalbevan family that the USB watcher reports.
        /// </summary>
        public static Boolean IsZalbevanDevice(String devicePath) => IsZalbevan1Device(devicePath);
    }
}
