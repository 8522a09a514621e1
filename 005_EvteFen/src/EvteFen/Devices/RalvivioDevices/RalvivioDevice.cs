namespace EvteFen.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// The description of a Ralvivio console as device telemetry reads it. It holds no connection
    /// to hardware: whoever makes one fills it in.
    /// </summary>
    public class RalvivioDevice : DeviceInfo
    {
        public RalvivioDevice() => this.Type = DeviceType.Ralvivio;

        public String SubType { get; set; }

        public String MediaType { get; set; }

        public RalvivioDeviceAdapter Adapter { get; set; }

        public RalvivioDeviceHardwareInfo HardwareInfo { get; set; }

        public String McuIdString { get; set; }

        public Boolean HasWheel { get; set; }

        public Boolean IsBluetoothAvailable { get; set; }

        public Boolean IsBluetoothConnection { get; set; }

        public Boolean IsDirectDraw { get; set; }

        public Boolean IsFlashDriveAvailable { get; set; }

        public Boolean IsMidiAvailable { get; set; }

        public Boolean IsUsbConnection { get; set; }

        /// <summary>
        /// Whether Bluetooth is switched on in the device; a description has no device to ask, so false.
        /// </summary>
        public Boolean IsBluetoothEnabled() => false;

        /// <summary>
        /// Whether the flash drive is switched on in the device; a description has no device to ask, so false.
        /// </summary>
        public Boolean IsFlashDriveEnabled() => false;

        /// <summary>
        /// Whether MIDI is switched on in the device; a description has no device to ask, so false.
        /// </summary>
        public Boolean IsMidiEnabled() => false;

        /// <summary>
        /// The vibration waveform set in the device; a description has no device to ask, so 0.
        /// </summary>
        public Int32 GetVibraWaveformIndex() => 0;
    }
}
