/*
 * Wheel tool that shows and switches the selected Ableton track. While started, it keeps the
 * plugin's selected track and redraws the title and track name whenever SelectedTrackChanged
 * fires, and it stops listening in OnStop. Encoder and touch input are dropped while the
 * connection manager reports no connection; otherwise turns, swipes and double taps become track
 * actions.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;

    using DryIoc;

    using Zalbevan.Devices.RalvivioDevices;

    public class WheelToolTrackInfo : WheelTool
    {
        private AbletonTrack _selectedTrack;

        private AbletonPlugin _plugin;
        private IConnectionManager _connectionManager;

        public WheelToolTrackInfo() : base(Constants.Actions.Parameters.SwitchTracks, Constants.Actions.SwitchTracksDisplayName) { }

        protected override void OnInit()
        {
            this._plugin = (AbletonPlugin)this.Plugin;
            // The connection manager is resolved once here and read by both input handlers, so
            // OnInit has to run before input arrives.
            this._connectionManager = this._plugin.Container.Resolve<IConnectionManager>();
        }

        protected override void OnStart()
        {
            this._selectedTrack = this._plugin.SelectedTrack;
            this.Draw();

            if (this._plugin != null)
            {
                this._plugin.SelectedTrackChanged += this.OnSelectedTrackChanged;
            }
        }

        protected override void OnStop()
        {
            if (this._plugin != null)
            {
                this._plugin.SelectedTrackChanged -= this.OnSelectedTrackChanged;
            }
        }

        private void OnSelectedTrackChanged(Object sender, AbletonTrack track)
        {
            this._selectedTrack = track;
            this.Draw();
        }


        protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            if (!this._connectionManager.Connected)
            {
                return;
            }
            // Only the direction of a turn is passed on: Clicks divided by its absolute value
            // gives +1 or -1, so -3 clicks becomes -1 and a fast turn moves by one track.
            this.ExecuteAction(Constants.Actions.SwitchTracks, parameter: "", deltaPlusMinusOne: deviceEncoderEvent.Clicks / Math.Abs(deviceEncoderEvent.Clicks));
        }

        protected override void OnTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
            if (!this._connectionManager.Connected)
            {
                return;
            }

            switch (deviceTouchEvent.EventType)
            {
                case DeviceTouchEventType.Swipe:
                    // A swipe with DeltaY below 1 selects the previous track, so a DeltaY of 0
                    // also counts as previous; a DeltaY of 1 or more selects the next track.
                    this.ExecuteAction(deviceTouchEvent.DeltaY < 1 ? Constants.Actions.SelectPreviousTrack : Constants.Actions.SelectNextTrack, parameter: "", deltaPlusMinusOne: 1);
                    break;

                case DeviceTouchEventType.DoubleTap:
                    this.ExecuteAction(Constants.Actions.SelectCurrentTrackDevice, "", 1);
                    break;
            }
        }

        protected override BitmapImage CreateImage()
        {
            using (var bitmapBuilder = this.CreateBitmapBuilder())
            {
                bitmapBuilder.Clear(BitmapColor.Black);
                bitmapBuilder.DrawText(Constants.Actions.SwitchTracksDisplayName, 0, y: 65, fontSize: 15, color: BitmapColor.White);

                // With no selected track, the name line is drawn empty.
                bitmapBuilder.DrawText(text: this._selectedTrack?.Name ?? "", 0, y: 80, fontSize: 20, color: BitmapColor.White);

                return bitmapBuilder.ToImage();
            }
        }
    }
}
