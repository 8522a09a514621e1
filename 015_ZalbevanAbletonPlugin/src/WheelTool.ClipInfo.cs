/*
 * Shows the name of the clip selected in Ableton on a wheel-tool screen, turns the wheel into
 * tempo steps and a tap into a clip play/stop toggle. Services come from the plugin's DryIoc
 * container in OnInit, which must run before OnStart uses them. The name arrives by two paths: a
 * one-off query fired at start and push events while the tool is started. Every path that changes
 * the cached name redraws the image. Input and name events are handled only while the connection
 * is up, and a disconnect blanks the name.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Threading.Tasks;

    using DryIoc;

    using Zalbevan.Devices.RalvivioDevices;

    public class WheelToolClipInfo : WheelTool
    {
        private IConnectionManager _connectionManager;
        private IAbletonEventListener _abletonEventListener;
        private IAbletonCommandSender _abletonCommandSender;
        private IAbletonViewControl _viewControl;

        private String _selectedClipName;

        public WheelToolClipInfo()
            : base("Wheel Tool Clip Info", "IWS-Wheel-Tool-ClipInfo")
        { }

        protected override void OnInit()
        {
            base.OnInit();
            var container = ((AbletonPlugin)this.Plugin).Container;
            this._connectionManager = container.Resolve<IConnectionManager>();
            this._abletonEventListener = container.Resolve<IAbletonEventListener>();
            this._abletonCommandSender = container.Resolve<IAbletonCommandSender>();
            this._viewControl = container.Resolve<IAbletonViewControl>();
        }

        protected override void OnStart()
        {
            // The Ableton view is switched first, so the clip area is showing while the first
            // image is drawn.
            this._viewControl.SetView(AbletonView.ClipOrDevice);

            this._abletonEventListener.EventReceived += this.EventReceivedCallback;
            this._connectionManager.ConnectionChanged += this.OnConnectionChanged;
            // The query is not awaited, so OnStart draws at once with the current name and the
            // name is redrawn when the reply arrives.
            this.GetClipInfoAsync().ConfigureAwait(false);

            base.Draw();
        }

        protected override void OnStop()
        {
            // Both handlers are detached so a stopped tool no longer changes its name or redraws.
            this._abletonEventListener.EventReceived -= this.EventReceivedCallback;
            this._connectionManager.ConnectionChanged -= this.OnConnectionChanged;
        }

        protected override void OnEncoderEvent(DeviceEncoderEvent encoderEvent)
        {
            if (!this._connectionManager.Connected)
            {
                return;
            }

            // The click count is reduced to its sign, so each encoder event is one tempo step
            // whatever the speed: -3 clicks sends -1 and 4 clicks sends 1.
            base.ExecuteAction(
                AbletonCommandName.IWS_WHEELTOOL_TEMPO_DELTA,
                String.Empty,
                encoderEvent.Clicks / Math.Abs(encoderEvent.Clicks));
        }

        protected override void OnTouchEvent(DeviceTouchEvent touchEvent)
        {
            if (!this._connectionManager.Connected)
            {
                return;
            }

            switch (touchEvent.EventType)
            {
                case DeviceTouchEventType.Tap:
                    base.ExecuteAction(
                        AbletonCommandName.IWS_CLIP_TOGGLE_PLAY_STOP,
                        String.Empty,
                        1);
                    break;
            }
        }

        private void EventReceivedCallback(Object sender, AbletonEvent abletonEvent)
        {
            // Args[0] holds the clip as JSON. An empty argument means no clip is selected and is
            // stored as null, which draws as "(none)".
            if (abletonEvent.EventName == AbletonCommandName.IWS_SELECTED_CLIP_CHANGED)
            {
                this._selectedClipName = String.IsNullOrEmpty(abletonEvent.Args[0])
                    ? null
                    : JsonConvert.DeserializeObject<AbletonClip>(abletonEvent.Args[0]).Name;
                base.Draw();
            }
        }

        private void OnConnectionChanged(Object sender, Boolean connected)
        {
            if (connected)
            {
                return;
            }

            // An empty string is not null, so the "(none)" fallback in CreateImage does not apply
            // and the name line is drawn blank.
            this._selectedClipName = String.Empty;
            base.Draw();
        }

        protected override BitmapImage CreateImage()
        {
            using (var builder = this.CreateBitmapBuilder())
            {
                builder.Clear(BitmapColor.Black);
                builder.DrawText("CLIP", 1, 113, 114, 73, BitmapColor.White, 32, 29, 27);
                builder.DrawText($"{this._selectedClipName ?? "(none)"}", 1, 115, 114, 73, BitmapColor.White, 39, 29, 27);

                return builder.ToImage();
            }
        }

        private async Task GetClipInfoAsync()
        {
            var command = await this._abletonCommandSender.SendAndReceiveAsync(
                new AbletonCommand(AbletonCommandName.IWS_GET_SELECTED_CLIP_NAME),
                timeoutMilliseconds: 1000);

            // A null reply leaves the name null, so the image shows "(none)".
            this._selectedClipName = command?.Args[0];
            this.Draw();
        }
    }
}
