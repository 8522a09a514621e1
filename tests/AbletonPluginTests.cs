namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using DryIoc;
    using Xunit;
    using Zalbevan.AbletonPlugin;
    using Zalbevan.Devices.RalvivioDevices;
    using Zalbevan.Stubs;
    using AbletonJson = Zalbevan.AbletonPlugin.JsonConvert;
    using LivePlugin = Zalbevan.AbletonPlugin.AbletonPlugin;

    /// <summary>
    /// The Ableton plug-in, loaded as the service loads it, drives the stand-in of Live's remote script.
    /// </summary>
    public class AbletonPluginTests : IDisposable
    {
        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        private readonly AbletonLiveStandIn _live = new AbletonLiveStandIn();
        private LivePlugin _plugin;

        public void Dispose()
        {
            this._plugin?.Unload();
            this._live.Dispose();
        }

        private static Boolean WaitFor(Func<Boolean> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }

            return condition();
        }

        private IConnectionManager Connection => this._plugin.Container.Resolve<IConnectionManager>();

        // Loads the plug-in while Live runs, so that it opens its listeners, and connects the stand-in to them.
        private void LoadAndConnect()
        {
            _ = LocalizationManager.Instance ?? new LocalizationManager();
            this._nativeApi.SetProcess("Ableton Live 12.1", 1);
            this._plugin = (LivePlugin)PluginLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AbletonPlugin.dll"), this._nativeApi);
            this._plugin.Load();
            this._live.Start();
            Assert.True(this._live.Connect(5000));
            Assert.True(WaitFor(() => this.Connection.Connected));
        }

        private String[] Received(Int32 count)
        {
            WaitFor(() => this._live.GetReceivedCommands().Length >= count);
            return this._live.GetReceivedCommands();
        }

        [Fact]
        public void SongCommandsDialsAndKeysReachLiveWhileItIsLinked()
        {
            this.LoadAndConnect();

            this._plugin.ExecuteAction("undo", "1", 0);
            this._plugin.ExecuteAction("record_mode", "1;Session", 0);
            this._plugin.ExecuteAction("Set track volume", "0.5;selected", 2);
            this._plugin.ExecuteAction("Seek cue next/prev", null, -1);
            this._plugin.ExecuteAction("when_track_selected", "Volume", 3);
            this._plugin.ExecuteAction("AbletonLive.Shift.Key", "VK_A", 0);
            Assert.Equal(new[]
            {
                "{\"Args\":null,\"CommandName\":\"undo\",\"Id\":null,\"Values\":[1]}",
                "{\"Args\":[\"Session\"],\"CommandName\":\"record_mode\",\"Id\":null,\"Values\":[1]}",
                "{\"Args\":[\"selected\"],\"CommandName\":\"Set track volume\",\"Id\":null,\"Values\":[1]}",
                "{\"Args\":[\"-1\",\"Seek cue\"],\"CommandName\":\"jump_to_next_cue\",\"Id\":null,\"Values\":null}",
                "{\"Args\":[\"Volume\"],\"CommandName\":\"when_track_selected\",\"Id\":null,\"Values\":[3]}",
            }, this.Received(5));
            Assert.Equal(new[] { (VirtualKeyCode.VK_A, ModifierKey.Alt | ModifierKey.Shift) }, this._nativeApi.Keys);
            Assert.Equal(14, this._plugin.ListActionParameterValues("when_track_selected").Length);

            // Live quits: its script says disconnect, the link is not made again and commands are dropped.
            this._nativeApi.SetProcess("Ableton Live 12.1", 0);
            this._live.SendEvent("disconnect");
            Assert.True(WaitFor(() => !this.Connection.Connected));
            Assert.False(File.Exists(AbletonLiveStandIn.PortFilePath));
            this._plugin.ExecuteAction("redo", "1", 0);
            Thread.Sleep(300);
            Assert.Equal(5, this._live.GetReceivedCommands().Length);
        }

        [Fact]
        public void LiveEventsSetTheSelectionThatTheFoldersAct()
        {
            this.LoadAndConnect();

            this._live.SendEvent("CurrentAbletonTrackChanged", "{\"name\":\"Bäss\",\"type\":\"midi\"}");
            this._live.SendEvent("CurrentAbletonTrackClipSlotsInfo", "[{\"name\":\"Drums\",\"scene_index\":2,\"clip_slot_index\":1},{\"name\":\"\",\"scene_index\":3,\"clip_slot_index\":1}]");
            this._live.SendEvent("CurrentAbletonClipSlotChanged", "{\"name\":\"Drums\",\"type\":1}");
            this._live.SendEvent("CurrentAbletonDeviceChanged", "{\"name\":\"Auto Filter\",\"parameters\":[{\"name\":\"Frequency\",\"display_name\":\"Freq\",\"min_value\":0,\"max_value\":100,\"is_quantized\":false,\"state\":0},{\"name\":\"Filter Type\",\"display_name\":\"Type\",\"is_quantized\":true,\"state\":0}]}");
            this._live.SendEvent("current view changed", "NotesAndSession");
            Assert.True(WaitFor(() => this._plugin.SelectedDevice != null && this._plugin.Container.Resolve<IAbletonViewControl>().FocusedView == AbletonView.NotesAndSession));
            Assert.Equal("Bäss", this._plugin.SelectedTrack.Name);

            // Session view: a clip, an unnamed (empty) slot, the tempo dial and the scene dial.
            Assert.Equal(new[] { "0|Drums" }, this._plugin.ListActionParameterValues("ClipLaunchDynamicFolder").Where(p => p.GroupName == "Buttons").Select(p => p.Value));
            this._plugin.ExecuteAction("ClipLaunchDynamicFolder", "0|Drums", 0);
            this._plugin.ExecuteAction("ClipLaunchDynamicFolder", "Tempo", 2);
            this._plugin.ExecuteAction("ClipLaunchDynamicFolder", "SelectedScene", -1);
            this._plugin.ExecuteAction("ClipLaunchDynamicFolder", "Overdub", 0);

            // Clip Parameters of the selected audio clip, and Devices: a button, a dial and its reset.
            this._plugin.ExecuteAction("ClipParametersDynamicFolder", "Quantize to grid: Quantize", 0);
            this._plugin.ExecuteAction("ClipParametersDynamicFolder", "Changes the clip gain: encoderReset\uEA0C Gain", 0);
            this._plugin.ExecuteAction("DeviceDynamicFolder", "Type: Filter Type", 0);
            this._plugin.ExecuteAction("DeviceDynamicFolder", "Freq: Frequency-±2", -1);
            this._plugin.ExecuteAction("DeviceDynamicFolder", "Freq: encoderResetFrequency-±2", 0);
            Assert.Equal(new[]
            {
                "{\"Args\":[\"2\",\"1\"],\"CommandName\":\"LaunchClipSlot\",\"Id\":null,\"Values\":null}",
                "{\"Args\":null,\"CommandName\":\"Tempo\",\"Id\":null,\"Values\":[2]}",
                "{\"Args\":[\"Down\"],\"CommandName\":\"SelectScene\",\"Id\":null,\"Values\":null}",
                "{\"Args\":null,\"CommandName\":\"Overdub\",\"Id\":null,\"Values\":null}",
                "{\"Args\":[\"Quantize\"],\"CommandName\":\"AudioClipButton\",\"Id\":null,\"Values\":null}",
                "{\"Args\":[\"\uEA0C Gain\"],\"CommandName\":\"ResetAudioClipEncoder\",\"Id\":null,\"Values\":null}",
                "{\"Args\":[\"Filter Type\"],\"CommandName\":\"ableton.command.parameter\",\"Id\":null,\"Values\":null}",
                "{\"Args\":[\"Frequency-±2\"],\"CommandName\":\"ableton.adjust.parameter\",\"Id\":null,\"Values\":[-1]}",
                "{\"Args\":[\"Frequency-±2\"],\"CommandName\":\"ableton.command.resetEncoder\",\"Id\":null,\"Values\":null}",
            }, this.Received(9));
            Assert.Equal(new[] { (VirtualKeyCode.VK_U, ModifierKey.Control) }, this._nativeApi.Keys);
        }

        [Fact]
        public void WheelToolsTurnTapsAndTurnsIntoLiveCommands()
        {
            this.LoadAndConnect();
            this._live.SendEvent("CurrentAbletonClipSlotChanged", "{\"name\":\"Drums\",\"type\":1}");

            var trackInfo = this._plugin.GetWheelTool("WheelToolTrackInfo");
            trackInfo.Start();
            trackInfo.ProcessEncoderEvent(new DeviceEncoderEvent(-3));
            trackInfo.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.DoubleTap));
            trackInfo.Stop();

            // The clip tool asks Live for the selected clip's name, which the stand-in answers by Id.
            var clipInfo = this._plugin.GetWheelTool("WheelToolClipInfo");
            clipInfo.Start();
            clipInfo.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.Tap));
            this._plugin.GetWheelTool("WheelToolClipLaunch").Start();
            this._plugin.GetWheelTool("WheelToolClipLaunch").ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.Tap));

            var browser = this._plugin.GetWheelTool("WheelToolBrowser");
            browser.Start();
            Assert.Contains("{\"Args\":[\"[\\\"user_library\\\"]\",\"0\"],\"CommandName\":\"LoadBrowserFolder\",\"Id\":null,\"Values\":null}", this.Received(7));
            this._live.SendEvent("FolderLoaded", "{\"children\":[{\"name\":\"Drums\",\"display_name\":\"Drums\",\"is_folder\":true,\"uri\":\"drums\"},{\"name\":\"Bass\",\"display_name\":\"Bass\",\"is_folder\":true,\"uri\":\"bass\"}],\"total_pages\":1,\"path\":[\"user_library\"],\"page\":0}");
            Thread.Sleep(300);
            browser.ProcessEncoderEvent(new DeviceEncoderEvent(1, isFnPressed: true));

            // The request may go out after the commands that were sent while it waited.
            var received = this.Received(8);
            Assert.Equal(new[]
            {
                "{\"Args\":[\"\"],\"CommandName\":\"SwitchTracks\",\"Id\":null,\"Values\":[-1]}",
                "{\"Args\":[\"\"],\"CommandName\":\"SelectCurrentTrackDevice\",\"Id\":null,\"Values\":[1]}",
                "{\"Args\":[\"ClipOrDevice\"],\"CommandName\":\"set view\",\"Id\":null,\"Values\":null}",
                "IWS_GET_SELECTED_CLIP_NAME",
                "{\"Args\":[\"\"],\"CommandName\":\"IWS_CLIP_TOGGLE_PLAY_STOP\",\"Id\":null,\"Values\":[1]}",
                "{\"Args\":[\"\"],\"CommandName\":\"launchStopButton\",\"Id\":null,\"Values\":[1]}",
                "{\"Args\":[\"[\\\"user_library\\\"]\",\"0\"],\"CommandName\":\"LoadBrowserFolder\",\"Id\":null,\"Values\":null}",
                "{\"Args\":[\"[\\\"user_library\\\",\\\"drums\\\"]\",\"0\"],\"CommandName\":\"LoadBrowserFolder\",\"Id\":null,\"Values\":null}",
            }.OrderBy(c => c), received.Select(c => c.Contains("IWS_GET_SELECTED_CLIP_NAME") ? "IWS_GET_SELECTED_CLIP_NAME" : c).OrderBy(c => c));

            // In a subfolder, Fn turned backward asks for its parent.
            this._live.SendEvent("FolderLoaded", "{\"children\":[{\"name\":\"Kick\",\"display_name\":\"Kick\",\"is_folder\":false,\"uri\":\"kick\"}],\"total_pages\":1,\"path\":[\"user_library\",\"drums\"],\"page\":0}");
            Thread.Sleep(300);
            browser.ProcessEncoderEvent(new DeviceEncoderEvent(-1, isFnPressed: true));
            Assert.Equal("{\"Args\":[\"[\\\"user_library\\\"]\",\"0\"],\"CommandName\":\"LoadBrowserFolder\",\"Id\":null,\"Values\":null}", this.Received(9)[8]);
        }

        [Fact]
        public async Task TheSenderFramesMergesAndMatchesRepliesById()
        {
            var receiver = new AbletonCommandReceiver();
            var sender = new AbletonCommandSender(receiver);
            var script = new TcpListener(IPAddress.Loopback, 0);
            script.Start();
            var receiverPort = NetworkHelpers.GetFreeTcpPort();
            receiver.Connect(receiverPort);
            try
            {
                var replies = new TcpClient("127.0.0.1", receiverPort).GetStream();
                sender.Connect(((IPEndPoint)script.LocalEndpoint).Port);
                var commands = script.AcceptTcpClient().GetStream();

                // A batch is the JSON array after its length (4 bytes, machine order).
                sender.Send(new AbletonCommand("undo", null, new[] { 1f }));
                Assert.Equal("[{\"Args\":null,\"CommandName\":\"undo\",\"Id\":null,\"Values\":[1]}]", Read(commands));

                // While the batch waits for an answer, equal commands are merged by adding their values.
                sender.Send(new AbletonCommand("Set track volume", new[] { "selected" }, new[] { 1f }));
                sender.Send(new AbletonCommand("Set track volume", new[] { "selected" }, new[] { 2f }));
                sender.Send(new AbletonCommand("Set track volume", new[] { "master" }, new[] { 4f }));
                Thread.Sleep(200);
                Write(replies, "");
                Assert.Equal("[{\"Args\":[\"selected\"],\"CommandName\":\"Set track volume\",\"Id\":null,\"Values\":[3]},{\"Args\":[\"master\"],\"CommandName\":\"Set track volume\",\"Id\":null,\"Values\":[4]}]", Read(commands));

                // A request gets the reply of its own Id, whatever else comes in the same message.
                Write(replies, "");
                var reply = sender.SendAndReceiveAsync(new AbletonCommand("IWS_GET_SELECTED_CLIP_NAME"), 3000);
                var id = Read(commands).Split('"').SkipWhile(s => s != "Id").ElementAt(2);
                Write(replies, $"[{{\"Id\":\"{Guid.NewGuid()}\",\"CommandName\":\"other\",\"Args\":[\"no\"]}},{{\"Id\":\"{id}\",\"CommandName\":\"IWS_GET_SELECTED_CLIP_NAME\",\"Args\":[\"Drums\"]}}]");
                Assert.Equal("Drums", (await reply).Args[0]);
            }
            finally
            {
                sender.Disconnect();
                script.Stop();
            }
        }

        private static String Read(Stream stream)
        {
            var header = new Byte[4];
            stream.ReadTimeout = 5000;
            for (var read = 0; read < 4; read += stream.Read(header, read, 4 - read))
            {
            }

            var body = new Byte[BitConverter.ToInt32(header, 0)];
            for (var read = 0; read < body.Length; read += stream.Read(body, read, body.Length - read))
            {
            }

            return Encoding.ASCII.GetString(body);
        }

        private static void Write(Stream stream, String json)
        {
            var body = Encoding.ASCII.GetBytes(json);
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
        }

        [Fact]
        public void ADeviceGivesItsActiveParametersAndThoseOfItsRackChains()
        {
            var device = new AbletonDevice(AbletonJson.DeserializeObject<AbletonDeviceProperties>(
                "{\"name\":\"Rack\",\"parameters\":[" +
                "{\"name\":\"Macro 1\",\"display_name\":\"M1\",\"min_value\":0,\"max_value\":127,\"is_quantized\":false,\"state\":0}," +
                "{\"name\":\"Macro 2\",\"display_name\":\"M2\",\"min_value\":0,\"max_value\":127,\"is_quantized\":false,\"state\":1}," +
                "{\"name\":\"Chain Selector\",\"display_name\":\"Chains\",\"is_quantized\":true,\"state\":0}]," +
                "\"chains\":[{\"name\":\"Left\",\"devices\":[{\"name\":\"Reverb\",\"parameters\":[" +
                "{\"name\":\"Decay\",\"display_name\":\"Decay\",\"min_value\":0,\"max_value\":10,\"is_quantized\":false,\"state\":1}," +
                "{\"name\":\"Freeze\",\"display_name\":\"Freeze\",\"is_quantized\":true,\"state\":0}]," +
                "\"chains\":[{\"name\":\"Inner\",\"devices\":[{\"name\":\"Utility\",\"parameters\":[" +
                "{\"name\":\"Pan\",\"display_name\":\"Pan\",\"min_value\":-50,\"max_value\":50,\"is_quantized\":false,\"state\":0}]}]}]}]}]}"));

            // Inactive rack parameters are left out; quantized ones are buttons, the others encoders
            // stepping a fiftieth of their range (of the maximum when the minimum is negative).
            Assert.Equal(new[] { "Chain Selector", " → Left → Reverb-Freeze" }, device.CurrentDeviceButtons.Select(p => p.Value));
            Assert.Equal(new[] { "Chains", "Reverb::Freeze" }, device.CurrentDeviceButtons.Select(p => p.DisplayName));
            Assert.Equal(new[] { "Macro 1-±2.54", " → Left → Reverb-Decay-±0.2", " → Left → Reverb- → Inner → Utility-Pan-±1" }, device.CurrentDeviceEncoders.Select(p => p.Value));
            Assert.Equal(new[] { "M1", "Reverb::Decay", "Utility::Pan" }, device.CurrentDeviceEncoders.Select(p => p.DisplayName));
        }

        [Fact]
        public void UninstallRemovesTheScriptFolderThatInstallFills()
        {
            // Off Windows, Live is looked for in the Applications folder, as on macOS.
            var applicationsExisted = Directory.Exists("/Applications");
            var scripts = Path.Combine("/Applications", "Ableton Live 12 Test", "Contents", "App-Resources", "MIDI Remote Scripts", "Zalbevan");
            Directory.CreateDirectory(Path.Combine(scripts, "Builtin", "MidiScripts"));
            try
            {
                _ = LocalizationManager.Instance ?? new LocalizationManager();
                var plugin = PluginLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AbletonPlugin.dll"), this._nativeApi);

                // The remote script (PythonPlugin11.zip) is a payload for Live that is not here.
                Assert.False(plugin.InstallAdmin());
                Assert.True(plugin.UninstallAdmin());
                Assert.False(Directory.Exists(scripts));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(scripts)))), true);
                if (!applicationsExisted)
                {
                    Directory.Delete("/Applications");
                }
            }
        }
    }
}
