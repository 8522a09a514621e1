namespace EvteFen.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// The micro-controller registers a Ralvivio console reports: its CPU id and its debug-unit id,
    /// as numbers and in hex.
    /// </summary>
    public class RalvivioDeviceHardwareInfo
    {
        public UInt32 CpuId { get; set; }

        public UInt32 DbgMcuRegister { get; set; }

        public String CpuIdString => this.CpuId.ToString("X8");

        public String DbgMcuRegisterString => this.DbgMcuRegister.ToString("X8");
    }
}
