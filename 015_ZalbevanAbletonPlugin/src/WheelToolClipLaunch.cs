/*
 * Turns wheel input into clip-launch commands for Ableton. Encoder turns and taps run named plugin
 * actions, and a finished drag becomes a "scroll" command whose step counts come from the drag
 * deltas. The selected scene name arrives through the plugin's SelectedSceneChanged event, which
 * is subscribed between OnStart and OnStop. That name is redrawn under a fixed caption. Input is
 * ignored while the connection manager reports no connection.
 */
namespace Zalbevan.AbletonPlugin
{
    using DryIoc;

    using Zalbevan.Devices.RalvivioDevices;

    using System;

    public class WheelToolClipLaunch : WheelTool
    {
        /// <summary>
        /// Drag deltas within plus or minus this value on an axis give no move. Larger deltas scale
        /// the step count in units of this value.
        /// </summary>
        private const Int32 DeltaThreshold = 5;

        private IConnectionManager _connectionManager;
        private AbletonPlugin _plugin;
        private String _selectedScene;

        public WheelToolClipLaunch()
            : base("Clip Launch", "Start/stop clips directly from the Zalbevan Live")
        { }

        protected override void OnInit()
        {
            base.OnInit();
            this._plugin = (AbletonPlugin)this.Plugin;
            this._connectionManager = this._plugin.Container.Resolve<IConnectionManager>(IfUnresolved.ReturnDefault);
        }

        protected override void OnStart()
        {
            this._plugin.SelectedSceneChanged += this.OnSelectedSceneChanged;
            this.Draw();
        }

        protected override void OnStop()
        {
            this._plugin.SelectedSceneChanged -= this.OnSelectedSceneChanged;
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            if (!this._connectionManager.Connected)
            {
                return;
            }

            // Fn selects the scene-only action.
            var changeSize = deviceEncoderEvent.IsFnPressed() ? "changeSceneSize" : "changeSceneOrClipSize";

            // Dividing the clicks by their absolute value sends only the direction; for example,
            // -3 clicks becomes -1.
            this.ExecuteAction(changeSize, String.Empty, deviceEncoderEvent.Clicks / Math.Abs(deviceEncoderEvent.Clicks));
        }

        protected override void OnTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
            if (!this._connectionManager.Connected)
            {
                return;
            }

            switch (deviceTouchEvent.EventType)
            {
                case DeviceTouchEventType.Tap:
                    this.ExecuteAction("launchStopButton", String.Empty, 1);
                    break;

                case DeviceTouchEventType.DragEnd:
                    // The step from DeltaX goes into itemVertical and the step from DeltaY into
                    // itemHorizontal. The command lists the DeltaY step first.
                    var itemVertical = GetMove(deviceTouchEvent.DeltaX, deviceTouchEvent.DeltaY);
                    var itemHorizontal = GetMove(deviceTouchEvent.DeltaY, deviceTouchEvent.DeltaX);

                    this._plugin.SendAbletonCommand(new AbletonCommand("scroll", new[] { itemHorizontal.ToString(), itemVertical.ToString() }));
                    break;
            }
        }

        private void OnSelectedSceneChanged(Object sender, String scene)
        {
            this._selectedScene = scene;
            this.Draw();
        }

        /// <summary>
        /// Keeps a move only past the threshold and when the main axis dominates. Positive deltas
        /// must be larger than the other axis, and negative ones must exceed 150% of it. For
        /// example, main 20 and other 5 give 1 * (20 / 5 + 1) = 5, main -20 and other 5 give -5,
        /// and main 3 gives 0.
        /// </summary>
        private static Int32 GetMove(Int32 mainDelta, Int32 secondaryDelta)
        {
            var vertical = Math.Abs(mainDelta);
            var horizontal = Math.Abs(secondaryDelta);

            var move = mainDelta <= WheelToolClipLaunch.DeltaThreshold && mainDelta >= -WheelToolClipLaunch.DeltaThreshold ? 0 : (mainDelta > 1 ? 1 : -1);

            if ((move <= 0 || vertical <= horizontal) && !(((Single)vertical / horizontal * 100) > 150))
            {
                move = 0;
            }

            return move * (vertical / WheelToolClipLaunch.DeltaThreshold + 1);
        }

        protected override BitmapImage CreateImage()
        {
            using (var bitmapBuilder = this.CreateBitmapBuilder())
            {
                bitmapBuilder.Clear(BitmapColor.Black);
                bitmapBuilder.DrawText("Launch/Stop", 1, 113, 114, 73, BitmapColor.White, fontSize: 32);
                // Shows the last scene name received, or "No scene" when none has arrived or the
                // name is empty.
                bitmapBuilder.DrawText(String.IsNullOrEmpty(this._selectedScene) ? "No scene" : this._selectedScene, 1, 115, 114, 73, BitmapColor.White, fontSize: 39);
                return bitmapBuilder.ToImage();
            }
        }
    }
}
