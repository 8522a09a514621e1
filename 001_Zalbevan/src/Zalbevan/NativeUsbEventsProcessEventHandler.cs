namespace Zalbevan
{
    using System;

    /// <summary>
    /// A USB device came or went: its device path and its vendor and product IDs.
    /// </summary>
    public delegate void NativeUsbEventsProcessEventHandler(String devicePath, Int32 vendorId, Int32 productId);
}
