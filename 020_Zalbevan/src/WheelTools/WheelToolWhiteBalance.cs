/*
 * Drives white balance from a wheel device. Turning the encoder changes temperature, or tint while
 * Fn is held. A tap near the point (314, 314) resets both values. A tap farther out lowers or
 * raises white balance depending on the side of the wheel that was hit. A direct move applies
 * temperature and tint steps from the horizontal and vertical distance travelled.
 */
namespace Zalbevan.WheelTools
{
    using System;

    using Devices.RalvivioDevices;

    public class WheelToolWhiteBalance : WheelTool
    {
        private enum CrossWheelSide
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        public WheelToolWhiteBalance()
            : base("White Balance", "")
        {
            this.LockOnStart = true;
        }

        protected override BitmapImage CreateImage() => EmbeddedResources.ReadImage("LightroomPlugin.Resources.Icons.WheelWhiteBalance.WhiteBalanceWheel-icon.png");

        protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            if (deviceEncoderEvent.IsFnPressed())
            {
                this.Plugin.ApplyAdjustment("Tint", null, deviceEncoderEvent.Clicks);
            }
            else
            {
                this.Plugin.ApplyAdjustment("Temperature", null, deviceEncoderEvent.Clicks);
            }
        }
        
        private WheelToolWhiteBalance.CrossWheelSide GetWheelPressSide(int x, int y)
        {
            // Atan2 takes the x offset first, so the angle is measured from straight below the
            // centre, turning toward the right: a tap directly below gives 0, directly right 90,
            // directly above 180, and every result lies between -180 and 180.
            var angle = Math.Atan2(x - 314, y - 314) * 180 / Math.PI;
            var clickedLeftEar = angle < -30;

            // Angles below -30 are moved up by a full turn so the bands below cover one continuous
            // range. For example, -90 becomes 270, which is between 228 and 318 and so returns Left.
            if (clickedLeftEar)
            {
                var upAngle = angle + 360;
                angle = upAngle;
            }

            if (angle < 48)
            {
                return WheelToolWhiteBalance.CrossWheelSide.Bottom;
            }

            if (angle < 138)
            {
                return WheelToolWhiteBalance.CrossWheelSide.Right;
            }

            if (angle < 228)
            {
                return WheelToolWhiteBalance.CrossWheelSide.Top;
            }

            // After the shift the range runs from -30 up to 330, so angles from 318 to 330 fall
            // back to Bottom together with those below 48.
            return angle < 318 ? WheelToolWhiteBalance.CrossWheelSide.Left : WheelToolWhiteBalance.CrossWheelSide.Bottom;
        }

        private bool ResetAllIsPressed(int centerX, int centerY, int touchX, int touchY, int circleRadius)
        {
            var distanceFromCenter = Math.Sqrt((touchX - centerX) * (touchX - centerX) + (touchY - centerY) * (touchY - centerY));
            return distanceFromCenter < circleRadius;
        }

        protected override void OnTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
            switch (deviceTouchEvent.EventType)
            {
                case DeviceTouchEventType.Click:
                    // With radius 370, a tap at (600, 314) is 286 away and resets; one at (700,
                    // 314) is 386 away, gets angle 90, counts as Right and so increases white
                    // balance.
                    if (this.ResetAllIsPressed(314, 314, deviceTouchEvent.X, deviceTouchEvent.Y, 370))
                    {
                        // A single press resets both the temperature and the tint.
                        this.Plugin.RunCommand("ResetTemperature", null);
                        this.Plugin.RunCommand("ResetTint", null);
                    }
                    else
                    {
                        var side = this.GetWheelPressSide(deviceTouchEvent.X, deviceTouchEvent.Y);
                        switch (side)
                        {
                            case WheelToolWhiteBalance.CrossWheelSide.Left:
                            case WheelToolWhiteBalance.CrossWheelSide.Bottom:
                                this.Plugin.RunCommand("DecreaseWhiteBalance", null);
                                break;
                            case WheelToolWhiteBalance.CrossWheelSide.Top:
                            case WheelToolWhiteBalance.CrossWheelSide.Right:
                                this.Plugin.RunCommand("IncreaseWhiteBalance", null);
                                break;
                        }
                    }
                    break;
                case DeviceTouchEventType.DirectHorizontalMove:
                    // Each axis is checked on its own, so one move can change both temperature and
                    // tint; a horizontal move of exactly 300 or less does nothing.
                    if (deviceTouchEvent.DeltaX > 300 || deviceTouchEvent.DeltaX < -300)
                    {
                        this.Plugin.ApplyAdjustment("Temperature", null, deviceTouchEvent.DeltaX / 300);
                    }
                    if (deviceTouchEvent.DeltaY > 350 || deviceTouchEvent.DeltaY < -350)
                    {
                        // The vertical delta is negated, so a DeltaY of 700 applies -2 tint steps,
                        // while a DeltaX of 600 above applies 2 temperature steps.
                        this.Plugin.ApplyAdjustment("Tint", null, (deviceTouchEvent.DeltaY * -1) / 350);
                    }
                    break;
            }
        }
    }
}
