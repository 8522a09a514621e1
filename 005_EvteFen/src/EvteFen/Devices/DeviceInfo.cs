namespace EvteFen.Devices
{
    using System;

    /// <summary>
    /// What is known of a device: its type, its id and the firmware and serial number it reports.
    /// A copy made with the copy constructor no longer follows the device.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceType Type { get; protected set; }

        public String DeviceId { get; protected set; }

        public String FirmwareVersionString { get; protected set; }

        public String SerialNumberString { get; protected set; }

        protected DeviceInfo()
        {
        }

        public DeviceInfo(DeviceInfo deviceInfo)
        {
            this.Type = deviceInfo.Type;
            this.DeviceId = deviceInfo.DeviceId;
            this.FirmwareVersionString = deviceInfo.FirmwareVersionString;
            this.SerialNumberString = deviceInfo.SerialNumberString;
        }
    }
}
