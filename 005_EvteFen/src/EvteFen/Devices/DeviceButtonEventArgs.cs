namespace EvteFen.Devices
{
    using System;

    /// <summary>
    /// A device button went down or up; ControlId is its DeviceControlCode value.
    /// </summary>
    public class DeviceButtonEventArgs : EventArgs
    {
        public Int32 ControlId { get; }

        public Boolean IsPressed { get; }

        public DeviceButtonEventArgs(Int32 controlId, Boolean isPressed)
        {
            this.ControlId = controlId;
            this.IsPressed = isPressed;
        }
    }
}
