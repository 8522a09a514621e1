/*
 * Immutable event arguments bundling a device type, a device mode and an application name; the
 * constructor fixes each one and a getter-only property exposes it.
 */
namespace EvteFen
{
    using System;

    public class DeviceModeChangedEventArgs : EventArgs
    {
        public DeviceType DeviceType { get; }
        public DeviceMode DeviceMode { get; }
        public string ApplicationName { get; }

        public DeviceModeChangedEventArgs(DeviceType deviceType, DeviceMode deviceMode, string applicationName)
        {
            this.DeviceType = deviceType;
            this.DeviceMode = deviceMode;
            this.ApplicationName = applicationName;
        }
    }
}
