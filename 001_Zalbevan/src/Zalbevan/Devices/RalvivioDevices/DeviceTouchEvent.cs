namespace Zalbevan.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// A gesture on the touch wheel: where it is (X, Y) and how far it moved (DeltaX, DeltaY).
    /// </summary>
    public class DeviceTouchEvent
    {
        public DeviceTouchEvent(DeviceTouchEventType eventType, Int32 x = 0, Int32 y = 0, Int32 deltaX = 0, Int32 deltaY = 0, Boolean isFnPressed = false)
        {
            this.EventType = eventType;
            this.X = x;
            this.Y = y;
            this.DeltaX = deltaX;
            this.DeltaY = deltaY;
            this._isFnPressed = isFnPressed;
        }

        public DeviceTouchEventType EventType { get; }

        public Int32 X { get; }

        public Int32 Y { get; }

        public Int32 DeltaX { get; }

        public Int32 DeltaY { get; }

        /// <summary>
        /// True when the device's Fn button was held.
        /// </summary>
        public Boolean IsFnPressed() => this._isFnPressed;

        private readonly Boolean _isFnPressed;
    }
}
