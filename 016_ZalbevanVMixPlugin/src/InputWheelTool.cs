namespace Zalbevan.VMixPlugin
{
    using System;

    using Zalbevan.Devices.RalvivioDevices;
    // This class implements a WheelTool that shows the input selected in the dynamic folder.
    public class InputWheelTool : WheelTool
    {
        private VMixPlugin _plugin;
        private Input _selectedInput;

        public InputWheelTool()
            : base("Inputs", "Inputs")
        {
        }

        protected override void OnInit()
        {
            base.OnInit();

            // The cast assumes the tool is hosted by VMixPlugin and throws otherwise.
            this._plugin = (VMixPlugin)this.Plugin;
        }

        protected override void OnStart()
        {
            // The current selection is read first so the wheel draws it before any change event
            // arrives.
            this._selectedInput = this._plugin.DynamicFolderSelectedInput;
            this._plugin.DynamicFolderSelectedInputChanged += this.OnDynamicFolderSelectedInputChanged;
            this.Draw();
        }

        protected override void OnStop()
        {
            // Unsubscribing keeps the plugin's event from holding and redrawing a stopped tool.
            this._plugin.DynamicFolderSelectedInputChanged -= this.OnDynamicFolderSelectedInputChanged;
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent encoderEvent)
        {
            // Each encoder click is passed as diff to the InputPositionByKey adjustment for the
            // selected input's key. With no selection the turn is ignored.
            if (this._selectedInput == null) { return; }
            this._plugin.ApplyAdjustment("InputPositionByKey", this._selectedInput.Key, encoderEvent.Clicks);
        }

        private void OnDynamicFolderSelectedInputChanged(Object sender, Input selectedInput)
        {
            this._selectedInput = selectedInput;
            this.Draw();
        }

        protected override BitmapImage CreateImage()
        {
            using (var bitmapBuilder = this.CreateBitmapBuilder())
            {
                bitmapBuilder.Clear(BitmapColor.Black);
                // "None" is shown until an input is selected in the dynamic folder.
                bitmapBuilder.DrawText(this._selectedInput?.Title ?? "None", 0, 80, 240, 80, BitmapColor.White, 24);

                return bitmapBuilder.ToImage();
            }
        }
    }
}
