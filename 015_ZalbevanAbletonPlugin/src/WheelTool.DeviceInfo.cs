/*
 * Shows the name of the selected Ableton device on a wheel-tool screen. The wheel and swipes send
 * Ctrl+Minus or Ctrl+Plus keystrokes, and a tap toggles the device on or off. The device is taken
 * from the plugin at init and then kept current through the plugin's DeviceChanged event while the
 * tool is started.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;

    using DryIoc;

    using Zalbevan.Devices.RalvivioDevices;

    public class WheelToolDeviceInfo : WheelTool
    {
        private IAbletonViewControl _viewControl;
        private IConnectionManager _connectionManager;

        private AbletonDevice _device;

        public WheelToolDeviceInfo()
            : base("Wheel Tool Device Info", "IWS-Wheel-Tool-DeviceInfo")
        { }

        protected override void OnInit()
        {
            var plugin = (AbletonPlugin)this.Plugin;
            // This seeds the device so the first draw in OnStart has a name before any change
            // event arrives.
            this._device = plugin.SelectedDevice;
            this._connectionManager = plugin.Container.Resolve<IConnectionManager>();
            this._viewControl = plugin.Container.Resolve<IAbletonViewControl>();
        }

        protected override void OnStart()
        {
            ((AbletonPlugin)this.Plugin).DeviceChanged += this.OnSelectedDeviceChanged;
            this._viewControl.SetView(AbletonView.Device);
            this.Draw();
        }

        protected override void OnStop()
        {
            ((AbletonPlugin)this.Plugin).DeviceChanged -= this.OnSelectedDeviceChanged;
        }

        private void OnSelectedDeviceChanged(Object sender, AbletonDevice device)
        {
            this._device = device;
            // The field is always updated, but a redraw happens only while the tool is started.
            if (this.IsStarted)
            {
                this.Draw();
            }
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent encoderEvent)
        {
            // No connection check here: this sends keystrokes rather than app commands. Only more
            // than zero clicks backward sends Ctrl+Minus; 0 or any forward count sends Ctrl+Plus.
            this.NativeMethods.SendKeyboardShortcut(
                        encoderEvent.Clicks < 0
                            ? VirtualKeyCode.Minus
                            : VirtualKeyCode.Plus,
                        ModifierKey.Control);
        }

        protected override void OnTouchEvent(DeviceTouchEvent touchEvent)
        {
            // This check also blocks swipes, although swipes send keystrokes rather than app
            // commands.
            if (!this._connectionManager.Connected)
            {
                return;
            }

            var eventType = touchEvent.EventType;
            if (eventType == DeviceTouchEventType.Swipe)
            {
                // A DeltaY of 0 or less sends Minus and 1 or more sends Plus. The encoder handler
                // differs, because there zero clicks sends Plus.
                this.NativeMethods.SendKeyboardShortcut(
                    touchEvent.DeltaY < 1
                        ? VirtualKeyCode.Minus
                        : VirtualKeyCode.Plus,
                    ModifierKey.Control);
            }

            if (eventType == DeviceTouchEventType.Tap)
            {
                this.ExecuteAction(AbletonCommandName.IWS_DEVICE_TOGGLE_ON_OFF, "", 1);
            }
        }

        protected override BitmapImage CreateImage()
        {
            // If either the device or its selected properties is null, the screen shows "(no
            // device)".
            var deviceName = this._device?.SelectedDeviceProperties?.Name
                ?? "(no device)";

            using (var builder = this.CreateBitmapBuilder())
            {
                builder.Clear(BitmapColor.Black);
                builder.DrawText("DEVICE", 1, 113, 114, 73, BitmapColor.White, 32, 29, 27);
                builder.DrawText($"{deviceName}", 1, 115, 114, 73, BitmapColor.White, 39, 29, 27);

                return builder.ToImage();
            }
        }
    }
}
