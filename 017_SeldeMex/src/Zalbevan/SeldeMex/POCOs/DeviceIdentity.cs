namespace Zalbevan.SeldeMex.POCOs
{
    /// <summary>
    /// A device's serial number, MCU id and device name, as the device registration sends them.
    /// </summary>
    internal class DeviceIdentity<TSerialNumber, TMcuId, TDeviceName>
    {
        public DeviceIdentity(TSerialNumber serialNumber, TMcuId mcuId, TDeviceName deviceName)
        {
            this.SerialNumber = serialNumber;
            this.McuId = mcuId;
            this.DeviceName = deviceName;
        }

        public TSerialNumber SerialNumber { get; }

        public TMcuId McuId { get; }

        public TDeviceName DeviceName { get; }
    }
}
