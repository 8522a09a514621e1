/*
 * Zooms the view from a wheel device: touch swipes become Ctrl keyboard shortcuts, and encoder
 * turns run one of two zoom-step actions, chosen by whether Fn is held. The wheel image is drawn
 * as soon as the tool starts.
 */
namespace Zalbevan
{
    using System;
    using Zalbevan.Devices.RalvivioDevices;

    public partial class WheelToolZoom : WheelTool
    {
        public WheelToolZoom() : base(Actionname, NotUndoableZoom)
        {
            // Set in the constructor so the lock setting is in place before the tool is started.
            this.LockOnStart = true;
        }

        protected override void OnStart()
        {
            this.Draw();
        }

        protected override void OnStop()
        {
        }

        protected override BitmapImage CreateImage()
        {
            return EmbeddedResources.ReadImage(WheelImage);
        }


        protected override void OnTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
            switch (deviceTouchEvent.EventType)
            {
                case DeviceTouchEventType.SwipeLeft:
                    // A negative DeltaX sends Ctrl+Left; zero or positive sends Ctrl+Right.
                    this.NativeMethods.SendKeyboardShortcut(deviceTouchEvent.DeltaX < 0 ? VirtualKeyCode.LeftArrow : VirtualKeyCode.RightArrow, ModifierKey.Control);
                    break;
                case DeviceTouchEventType.SwipeRight:
                    // Direction here comes from DeltaY: negative sends Ctrl+Plus, zero or positive
                    // sends Ctrl+Minus.
                    this.NativeMethods.SendKeyboardShortcut(deviceTouchEvent.DeltaY < 0 ? VirtualKeyCode.Plus : VirtualKeyCode.Minus, ModifierKey.Control);
                    break;
                default:
                    // Ignore event
                    break;
            }
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            Boolean fnhit = deviceEncoderEvent.IsFnPressed();

            // The click count is forwarded unchanged as the action argument; Fn selects the linear
            // step action instead of the regular one.
            if (fnhit)
            {
                this.ExecuteAction(LightroomPlugin.ActionZoomLinearStep, null, deviceEncoderEvent.Clicks);
            }
            else
            {
                this.ExecuteAction(LightroomPlugin.ActionZoomStep, null, deviceEncoderEvent.Clicks);
            }
        }
    }
}
