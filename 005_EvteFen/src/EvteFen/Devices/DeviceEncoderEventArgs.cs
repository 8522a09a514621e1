namespace EvteFen.Devices
{
    using System;

    /// <summary>
    /// A device dial or encoder turned; ControlId is its DeviceControlCode value, Clicks is positive
    /// clockwise and negative counter-clockwise.
    /// </summary>
    public class DeviceEncoderEventArgs : EventArgs
    {
        public Int32 ControlId { get; }

        public Int32 Clicks { get; }

        public DeviceEncoderEventArgs(Int32 controlId, Int32 clicks)
        {
            this.ControlId = controlId;
            this.Clicks = clicks;
        }
    }
}
