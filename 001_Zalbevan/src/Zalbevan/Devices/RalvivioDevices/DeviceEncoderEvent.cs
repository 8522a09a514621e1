namespace Zalbevan.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// A turn of the touch wheel's encoder by a signed number of clicks.
    /// </summary>
    public class DeviceEncoderEvent
    {
        public DeviceEncoderEvent(Int32 clicks, Boolean isFnPressed = false)
        {
            this.Clicks = clicks;
            this._isFnPressed = isFnPressed;
        }

        public Int32 Clicks { get; }

        /// <summary>
        /// True when the device's Fn button was held.
        /// </summary>
        public Boolean IsFnPressed() => this._isFnPressed;

        private readonly Boolean _isFnPressed;
    }
}
