namespace EvteFen.Devices
{
    using System;

    /// <summary>
    /// The base of the device manager's connect and disconnect events.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
    }
}
