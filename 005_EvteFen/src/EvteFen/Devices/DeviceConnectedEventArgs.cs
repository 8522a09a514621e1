namespace EvteFen.Devices
{
    using System;

    /// <summary>
    /// A device was connected: its index (-1 for the first console, which has none), type and id.
    /// </summary>
    public class DeviceConnectedEventArgs : DeviceEventArgs
    {
        public Int32 DeviceIndex { get; }

        public DeviceType DeviceType { get; }

        public String DeviceId { get; }

        public DeviceConnectedEventArgs(Int32 deviceIndex, DeviceType deviceType, String deviceId)
        {
            this.DeviceIndex = deviceIndex;
            this.DeviceType = deviceType;
            this.DeviceId = deviceId;
        }
    }
}
