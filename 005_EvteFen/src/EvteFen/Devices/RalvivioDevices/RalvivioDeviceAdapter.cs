namespace EvteFen.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// The connection a Ralvivio console is reached through, by name.
    /// </summary>
    public class RalvivioDeviceAdapter
    {
        public String Name { get; set; }
    }
}
