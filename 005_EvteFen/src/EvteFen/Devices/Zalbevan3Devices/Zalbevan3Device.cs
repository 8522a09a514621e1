namespace EvteFen.Devices.Zalbevan3Devices
{
    using System;

    /// <summary>
    /// The description of a Zalbevan3 console as device telemetry reads it. It holds no connection
    /// to hardware: whoever makes one fills it in.
    /// </summary>
    public class Zalbevan3Device : DeviceInfo
    {
        public Zalbevan3Device() => this.Type = DeviceType.Zalbevan3;

        public String DeviceModel { get; set; }
    }
}
