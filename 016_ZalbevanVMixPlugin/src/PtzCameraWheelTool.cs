/*
 * Drives a PTZ camera on one selected input from the wheel device. Touch position chooses pan/tilt
 * direction and speed, the encoder zooms, or focuses while Fn is held, and Fn with a touch drag
 * steps through the inputs. OnInit loads the joystick image and builds two timers that send a stop
 * shortly after encoder turns cease. OnStart subscribes to InputsChanged and seeds the input list
 * and selection from the preview input. Every command is sent as a Function addressed by the
 * selected input's Key, and the wheel is redrawn when the move direction or selection changes.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Zalbevan.Devices.RalvivioDevices;

    public class PtzCameraWheelTool : WheelTool
    {
        /// <summary>
        /// Dead-zone radius in wheel units around the centre; it also scales the axis-dominance
        /// test in GetCameraMoveCommand.
        /// </summary>
        private const Int32 DeltaThreshold = 10;
        private const Int32 WheelMaxValue = 255;

        private VMixPlugin _vMixPlugin;

        private List<Input> _inputs;
        private Input _selectedInput;

        /// <summary>
        /// Each timer is restarted on every encoder event, so its stop command goes out 50 ms after
        /// the last click.
        /// </summary>
        private System.Timers.Timer _zoomStopTimer;
        private System.Timers.Timer _focusStopTimer;

        /// <summary>
        /// Last move command sent; CreateImage offsets the joystick by it, and it starts as stop so
        /// the image is centred.
        /// </summary>
        private String _cameraMoveCommand = "PTZMoveStop";

        private BitmapImage _joystickImage;

        public PtzCameraWheelTool()
            : base("PTZ Camera", "PtzCamera")
        {
        }

        protected override void OnInit()
        {
            this._joystickImage = EmbeddedResources.ReadImage("Zalbevan.VMixPlugin.WheelTools.WheelToolPtzCamera.png");

            base.OnInit();
            this._vMixPlugin = (VMixPlugin)this.Plugin;

            // Timers auto-reset by default, so the handler stops itself to act as a one-shot;
            // Elapsed runs on a pool thread.
            this._zoomStopTimer = new System.Timers.Timer(50);
            this._zoomStopTimer.Elapsed += new System.Timers.ElapsedEventHandler((sender, args) =>
            {
                this.SendCameraCommand("PTZZoomStop");
                this._zoomStopTimer.Stop();
            });
            this._focusStopTimer = new System.Timers.Timer(50);
            this._focusStopTimer.Elapsed += new System.Timers.ElapsedEventHandler((sender, args) =>
            {
                this.SendCameraCommand("PTZFocusStop");
                this._focusStopTimer.Stop();
            });
        }

        protected override void OnStart()
        {
            this._vMixPlugin.InputsChanged += this.OnInputsChanged;

            // Without app state, inputs and selection stay null and events are ignored until
            // InputsChanged fills them.
            if (this._vMixPlugin.VMixAppState != null)
            {
                this._inputs = this._vMixPlugin.VMixAppState.Inputs;
                // Preview is treated as a 1-based position in the list.
                this._selectedInput = this._inputs[this._vMixPlugin.VMixAppState.Preview - 1];
            }

            this.Draw();
        }

        protected override void OnStop()
        {
            this._vMixPlugin.InputsChanged -= this.OnInputsChanged;
        }

        protected override void OnTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
            if (this._selectedInput == null)
            {
                return;
            }

            if (deviceTouchEvent.IsFnPressed())
            {
                // Number is 1-based; the result is clamped to the list. Example: Number 3 with
                // DeltaY > 0 gives min(Count, 2) - 1 = index 1; Number 1 gives -1, raised to 0.
                var index = Math.Max(0, Math.Min(this._inputs.Count, this._selectedInput.Number - Math.Sign(deviceTouchEvent.DeltaY)) - 1);
                this._selectedInput = this._inputs[index];
                this.Draw();
                return;
            }

            switch (deviceTouchEvent.EventType)
            {
                case DeviceTouchEventType.End:
                    // Stop is always sent; the redraw happens only if the image showed a
                    // direction.
                    this.SendCameraCommand("PTZMoveStop");
                    if (this._cameraMoveCommand != "PTZMoveStop")
                    {
                        this._cameraMoveCommand = "PTZMoveStop";

                        this.Draw();
                    }
                    break;
                case DeviceTouchEventType.Move:
                case DeviceTouchEventType.Start:
                    // Recentres the 0..255 touch coordinates so 0 is the middle; positive y means
                    // down.
                    var x = deviceTouchEvent.X - 127;
                    var y = deviceTouchEvent.Y - 127;

                    var cameraMoveCommand = GetCameraMoveCommand(x, y);
                    var cameraMoveSpeed = GetCameraMoveSpeed(x, y);
                    // Sent on every Move even if the direction is unchanged, so the speed follows
                    // the finger.
                    this.SendCameraCommand(cameraMoveCommand, cameraMoveSpeed);
                    if (this._cameraMoveCommand != cameraMoveCommand)
                    {
                        this._cameraMoveCommand = cameraMoveCommand;

                        this.Draw();
                    }
                    break;
            }
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent encoderEvent)
        {
            if (this._selectedInput == null)
            {
                return;
            }

            String command;
            System.Timers.Timer stopTimer;

            if (encoderEvent.IsFnPressed())
            {
                command = encoderEvent.Clicks > 0 ? "PTZFocusNear" : "PTZFocusFar";
                stopTimer = this._focusStopTimer;
            }
            else
            {
                command = encoderEvent.Clicks > 0 ? "PTZZoomIn" : "PTZZoomOut";
                stopTimer = this._zoomStopTimer;
            }

            // Clicks divided by a double keeps the fraction: 5 clicks give speed 0.1.
            var speed = Math.Abs(encoderEvent.Clicks / 50d);
            this.SendCameraCommand(command, speed);

            // Stop then Start resets the countdown instead of letting an earlier one fire
            // mid-turn.
            stopTimer.Stop();
            stopTimer.Start();
        }

        protected override BitmapImage CreateImage()
        {
            using (var bitmapBuilder = this.CreateBitmapBuilder())
            {
                var x = 0;
                var y = 0;
                // PTZMoveStop contains none of these words, so it leaves the joystick at offset 0.
                if (this._cameraMoveCommand.Contains("Up"))
                {
                    y = -40;
                }
                else if (this._cameraMoveCommand.Contains("Down"))
                {
                    y = 40;
                }
                if (this._cameraMoveCommand.Contains("Right"))
                {
                    x = 40;
                }
                else if (this._cameraMoveCommand.Contains("Left"))
                {
                    x = -40;
                }

                if (x != 0 && y != 0)
                {
                    //Make diagonal movements move the same distance as linear movements
                    x = (Int32)Math.Round(x / 1.5);
                    // 40 / 1.5 rounds to 27, and a 27-by-27 step spans about 38 pixels.
                    y = (Int32)Math.Round(y / 1.5);
                }

                bitmapBuilder.FillRectangle(0, 0, WheelMaxValue, WheelMaxValue, BitmapColor.Black);
                bitmapBuilder.DrawImage(this._joystickImage, x, y);

                // With no selection the null result falls back to position 0.
                var selectedInputPosition = (this._selectedInput?.Number - 1) ?? 0;

                // Five rows centred on the selection, smaller and fainter with distance from it.
                DrawInput(selectedInputPosition - 2, y: 10, dy: 40, fontSize: 12, opacity: 64);
                DrawInput(selectedInputPosition - 1, y: 50, dy: 40, fontSize: 16, opacity: 128);
                DrawInput(selectedInputPosition, y: 90, dy: 60, fontSize: 24, opacity: 255);
                DrawInput(selectedInputPosition + 1, y: 150, dy: 40, fontSize: 16, opacity: 128);
                DrawInput(selectedInputPosition + 2, y: 190, dy: 40, fontSize: 12, opacity: 64);

                return bitmapBuilder.ToImage();

                void DrawInput(Int32 i, Int32 y, Int32 dy, Int32 fontSize, Int32 opacity)
                {
                    // A lifted comparison against a null Count is false, so nothing is drawn until
                    // inputs arrive.
                    if (i >= 0 && i < this._inputs?.Count)
                    {
                        bitmapBuilder.DrawText(this._inputs[i].Title, 0, y, 240, dy, new BitmapColor(BitmapColor.White, opacity), fontSize, 13, 10);
                    }
                }
            }
        }

        private void OnInputsChanged(Object sender, List<Input> inputs)
        {
            this._inputs = inputs;

            if (this._selectedInput == null)
            {
                // Runs only when nothing was selected; First throws if no input carries the
                // preview number.
                this._selectedInput = this._inputs.First(i => i.Number == this._vMixPlugin.VMixAppState.Preview);
            }
            else if (!this._inputs.Any(i => i.Key == this._selectedInput.Key))
            {
                // The selected Key vanished, so the same position is kept, clamped to the new end:
                // Number 7 with 5 inputs gives index 4.
                this._selectedInput = this._inputs[Math.Min(this._inputs.Count, this._selectedInput.Number) - 1];
            }

            this.Draw();
        }

        private static String GetCameraMoveCommand(Int32 x, Int32 y)
        {
            var xAbs = Math.Abs(x);
            var yAbs = Math.Abs(y);

            // Example: x = 4, y = -6 lies inside the dead zone and stops the camera.
            if (xAbs < DeltaThreshold && yAbs < DeltaThreshold)
            {
                return "PTZMoveStop";
            }

            var command = "PTZMove";
            // Integer division makes an axis count only if it clearly dominates: x = 50, y = 15
            // gives 15 > 20 false and 50 > 0 true, so PTZMoveRight; x = y = 30 gives
            // PTZMoveDownRight.
            if (yAbs > DeltaThreshold * (xAbs / 20))
            {
                command += y > 0 ? "Down" : "Up";
            }
            if (xAbs > DeltaThreshold * (yAbs / 20))
            {
                command += x > 0 ? "Right" : "Left";
            }

            return command;
        }

        private static Double GetCameraMoveSpeed(Int32 x, Int32 y)
        {
            Double xAbs = Math.Abs(x);
            Double yAbs = Math.Abs(y);

            // Both axes active: x = 100, y = 60 gives (100 + 30) / 250 = 0.52; a single axis uses
            // its own distance, e.g. y = 120 gives 0.48.
            if (xAbs > DeltaThreshold && yAbs > DeltaThreshold)
            {
                return (Double)(xAbs + (yAbs / 2)) / 250;
            }

            return (Double)(xAbs > DeltaThreshold ? xAbs : yAbs) / 250;
        }

        private void SendCameraCommand(String command, Double value)
        {
            // Builds "Command Input=Key&Value=v"; invariant culture keeps the decimal point a dot
            // whatever the locale.
            this._vMixPlugin.VMixCommunicationService.SendVMixCommand(CommandType.Function, command + " Input=" + this._selectedInput.Key + "&Value=" + value.ToString(CultureInfo.InvariantCulture));
        }

        private void SendCameraCommand(String command)
        {
            // Stop commands carry no Value, only the target input.
            this._vMixPlugin.VMixCommunicationService.SendVMixCommand(CommandType.Function, command + " Input=" + this._selectedInput.Key);
        }
    }
}
