/*
 * Bit flags naming kinds of device detectors, combinable with bitwise OR; All sets every non-sign
 * bit.
 */
namespace EvteFen.Devices
{
    using System;

    [Flags]
    public enum DeviceDetectorType
    {
        None = 0x00,
        Midi = 0x01,
        NetworkAdapter = 0x02,
        Bluetooth = 0x04,
        FileSystem = 0x08,
        Serial = 0x10,
        Remote = 0x20,
        Hid = 0x40,
        All = Int32.MaxValue
    }
}
