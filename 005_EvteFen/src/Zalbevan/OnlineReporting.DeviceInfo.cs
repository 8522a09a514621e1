namespace Zalbevan
{
    public partial class OnlineReporting
    {
        /// <summary>
        /// The first console that is connected (its type, firmware and hashed serial number) and the
        /// last one seen.
        /// </summary>
        private string GetDeviceInfo()
        {
            var device = this._deviceManager.GetZalbevan1ConnectedDevice();
            var serialNumber = device?.SerialNumberString;
            return
                $"\"DeviceType\": \"{device?.Type ?? DeviceType.NoDevice}\", " +
                $"\"DeviceFirmwareVersion\": \"{device?.FirmwareVersionString ?? ""}\", " +
                $"\"DeviceSerialNumber\": \"{(serialNumber == null ? "" : this._hashAlgorithm.GetHashString(serialNumber))}\", " +
                $"\"LastSeenDevice\": \"{this._deviceManager.GetLastSeenDevice()}\"";
        }
    }
}
