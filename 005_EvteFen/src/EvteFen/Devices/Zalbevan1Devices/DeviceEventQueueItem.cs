/*
 * Holds one queued device input, made of a control code, its modifier flags and a click count;
 * control and modifiers are fixed at construction, while the click count can change afterwards.
 */
using System;

namespace EvteFen.Devices.Zalbevan1Devices
{
    public class DeviceEventQueueItem
    {
        public DeviceControlCode ControlCode { get; }

        public DeviceControlModifier ControlModifiers { get; }

        public Int32 Clicks { get; set; }

        public DeviceEventQueueItem(DeviceControlCode controlCode, DeviceControlModifier controlModifiers, Int32 clicks)
        {
            this.ControlCode = controlCode;
            this.ControlModifiers = controlModifiers;
            this.Clicks = clicks;
        }
    }
}
