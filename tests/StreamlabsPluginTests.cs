namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using SLOBSharp.Client;
    using SLOBSharp.Client.Requests;
    using Xunit;

    /// <summary>
    /// The Streamlabs plug-in (008), loaded as the service loads it, against the Streamlabs stand-in
    /// (run as a process of its own for each test) on the app's named pipe: the plug-in connects once
    /// more than four app processes run, and its commands, adjustments and the app's events are seen
    /// in the stand-in's output and the plug-in's state.
    /// </summary>
    public class StreamlabsPluginTests : IDisposable
    {
        private const String AppName = "Streamlabs OBS";

        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        private readonly Process _standIn;
        private readonly List<String> _standInLines = new List<String>();
        private readonly Plugin _plugin;

        public StreamlabsPluginTests()
        {
            var folder = Path.GetDirectoryName(this.GetType().Assembly.Location);
            this._standIn = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, $"\"{Path.Combine(folder, "StreamlabsStandIn.exe")}\" --helpers 0")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            this._standIn.OutputDataReceived += (s, e) =>
            {
                lock (this._standInLines)
                {
                    this._standInLines.Add(e.Data ?? "");
                }
            };
            this._standIn.BeginOutputReadLine();
            this.WaitForLine("serving pipe 'slobs'");

            this._plugin = PluginLoader.Load(Path.Combine(folder, "StreamlabsPlugin.dll"), this._nativeApi);
            this._plugin.Load();
        }

        public void Dispose()
        {
            this._plugin.Unload();
            this._standIn.StandardInput.Close();
            if (!this._standIn.WaitForExit(5000))
            {
                this._standIn.Kill();
            }
        }

        /// <summary>
        /// Starts the app's five processes and waits until the plug-in synced and subscribed.
        /// </summary>
        private void Connect()
        {
            for (var processId = 1001; processId <= 1005; processId++)
            {
                this._nativeApi.SetProcess(AppName, processId);
            }

            this.WaitForLine("Request subscribe TransitionsService");
            Assert.Equal("ConnectionReady", this._plugin.StatusMessage);
        }

        private void Exec(String actionName, String parameter = null, Int32 diff = 0) => this._plugin.ExecuteAction(actionName, parameter, diff);

        private String[] StandInLines(String text)
        {
            lock (this._standInLines)
            {
                return this._standInLines.Where(l => l.Contains(text)).ToArray();
            }
        }

        /// <summary>
        /// Waits (up to 5 s) for the stand-in to print a line with the text and gives the line.
        /// </summary>
        private String WaitForLine(String text)
        {
            ControlBusCore.WaitFor(() => this.StandInLines(text).Any());
            var lines = this.StandInLines(text);
            Assert.True(lines.Any(), $"The stand-in printed no '{text}'");
            return lines.Last();
        }

        private void Type(String line) => this._standIn.StandardInput.WriteLine(line);

        /// <summary>
        /// A member of the plug-in (or of an object it holds) that only its own code reads.
        /// </summary>
        private static Object Get(Object target, String name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var type = target.GetType();
            return type.GetProperty(name, flags)?.GetValue(target) ?? type.GetField(name, flags)?.GetValue(target);
        }

        private Object Call(String name, params Object[] arguments)
            => this._plugin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this._plugin, arguments);

        private Byte[] Image(String actionName, String parameter)
        {
            var arguments = new Object[] { actionName, parameter, PluginImageSize.Width60, null };
            Assert.True((Boolean)this.Call("TryGetActionImage", arguments));
            return ((BitmapImage)arguments[3]).ToArray();
        }

        private String ActiveSceneId() => (String)Get(Get(Get(this._plugin, "PipesApi"), "ActiveScene"), "Id");

        [Fact]
        public void PluginConnectsAndSyncsOnlyOnceMoreThanFourAppProcessesRun()
        {
            for (var processId = 1001; processId <= 1004; processId++)
            {
                this._nativeApi.SetProcess(AppName, processId);
            }

            Thread.Sleep(500);
            Assert.Null(Get(this._plugin, "PipesApi"));
            Assert.Empty(this.StandInLines("Request"));

            this._nativeApi.SetProcess(AppName, 1005);
            this.WaitForLine("Request subscribe TransitionsService");
            Assert.Equal(PluginStatus.Normal, this._plugin.Status);
            Assert.Equal("scene_main", this.ActiveSceneId());
            Assert.Equal(new[] { "scene_main", "scene_chat", "scene_brb" }, this._plugin.ListActionParameterValues("SceneSchangeSceneCommand").Select(p => p.Value));
            Assert.Equal(9, this._plugin.ListActionParameterValues("SceneStoggleSceneItemVisibilityCommand").Length);
            Assert.Contains("scene_main,item_1,camera,Camera", this._plugin.ListActionParameterValues("SceneStoggleSceneItemVisibilityCommand").Select(p => p.Value));
            // The app's global audio (Desktop Audio, Mic/Aux) is no mixer of a scene.
            Assert.Equal(new[] { "Game", "Music", "Music", "Music" }, this._plugin.ListActionParameterValues("MixerSliderMixerAdjustment").Select(p => p.DisplayName));

            // A value that no scene has is shown as undefined, in the scenes' group.
            Assert.Equal("Chatting", this._plugin.GetActionParameterValue("SceneSchangeSceneCommand", "scene_chat").DisplayName);
            Assert.Equal("Undefined", this._plugin.GetActionParameterValue("SceneSchangeSceneCommand", "scene_gone").DisplayName);

            // The app's end disconnects the plug-in.
            this._nativeApi.SetProcess(AppName, 0);
            Assert.Equal("disconnected", this._plugin.StatusMessage);
            Assert.Null(Get(this._plugin, "PipesApi"));
        }

        [Fact]
        public void StreamAndRecordTogglesReachTheAppAndASecondToggleWithinASecondIsIgnored()
        {
            this.Connect();
            this.Exec("ToggleStreamingCommand");
            this.Exec("ToggleStreamingCommand");
            this.WaitForLine("Streaming live");
            this.Exec("ToggleRecordingCommand");
            this.WaitForLine("Recording recording");
            Thread.Sleep(300);
            Assert.Single(this.StandInLines("Request toggleStreaming"));

            // The app's events bring its states to the plug-in.
            ControlBusCore.WaitFor(() => (String)Get(this._plugin, "CurrentRecordingState") == "recording");
            Assert.Equal("live", Get(this._plugin, "CurrentStreamingState"));

            Thread.Sleep(800);
            this.Exec("ToggleStreamingCommand");
            this.WaitForLine("Streaming offline");
        }

        [Fact]
        public void RecordingImageShowsTheTimeSinceTheAppStartedRecording()
        {
            this.Connect();
            var offline = this.Image("ToggleRecordingCommand", null);
            this.Exec("ToggleRecordingCommand");
            ControlBusCore.WaitFor(() => (String)Get(this._plugin, "CurrentRecordingState") == "recording");

            // Drawing the recording image starts the timer that reads the recording time.
            var recording = this.Image("ToggleRecordingCommand", null);
            Assert.NotEqual(offline, recording);
            ControlBusCore.WaitFor(() => ((String)Get(this._plugin, "RecTime"))?.StartsWith("00:00:0") == true);
            Assert.StartsWith("00:00:0", (String)Get(this._plugin, "RecTime"));
            Assert.NotEqual(recording, this.Image("ToggleRecordingCommand", null));
        }

        [Fact]
        public void ReplayBufferStartsSavesAndStops()
        {
            this.Connect();
            this.Exec("ReplayBufToggleReplayBufferCommand");
            this.WaitForLine("Replay buffer running");
            this.Exec("ReplayBufSaveReplayCommand");
            this.WaitForLine("Replay saved (1 saved)");
            this.Exec("ReplayBufToggleReplayBufferCommand");
            this.WaitForLine("Replay buffer offline");
        }

        [Fact]
        public void StudioModeIsToggledAndTransitionedOnTheTransitionsServiceAndFollowsTheApp()
        {
            this.Connect();
            this.Exec("StudioModeToggleStudioModeCommand");
            this.WaitForLine("Studio mode True");
            ControlBusCore.WaitFor(() => (Boolean)Get(this._plugin, "IsCurrentStudioModeOn"));
            this.Exec("StudioModeStudioModeTransitionCommand");
            this.WaitForLine("Transition made (1 made)");
            this.Exec("StudioModeToggleStudioModeCommand");
            this.WaitForLine("Studio mode False");
            Assert.Empty(this.StandInLines("StreamingService") .Where(l => l.Contains("StudioMode")));
        }

        [Fact]
        public void SceneCommandSwitchesTheSceneAndTheActiveSceneFollowsTheApp()
        {
            this.Connect();
            var inactive = this.Image("SceneSchangeSceneCommand", "scene_chat");
            this.Exec("SceneSchangeSceneCommand", "scene_chat");
            this.WaitForLine("Active scene scene_chat 'Chatting'");
            ControlBusCore.WaitFor(() => this.ActiveSceneId() == "scene_chat");
            Assert.Equal("scene_chat", this.ActiveSceneId());
            Assert.NotEqual(inactive, this.Image("SceneSchangeSceneCommand", "scene_chat"));

            // A switch of the studio mode reads the active scene from the app: the visible one.
            var reads = this.StandInLines("Request getModel ScenesService").Length;
            this.Type("event studio_mode_switched True");
            ControlBusCore.WaitFor(() => this.StandInLines("Request getModel ScenesService").Length == reads + 2);
            Thread.Sleep(200);
            Assert.Equal("scene_chat", this.ActiveSceneId());
        }

        [Fact]
        public void ScenesDialStepsOneSceneRoundTheListAndDropsTurnsWhileASceneChanges()
        {
            this.Connect();
            this.Exec("ScenesAdjustment", null, -1);
            this.WaitForLine("Active scene scene_brb");
            this.Exec("ScenesAdjustment", null, 1);
            Thread.Sleep(300);
            Assert.Single(this.StandInLines("Request makeSceneActive"));

            Thread.Sleep(1300);
            ControlBusCore.WaitFor(() => this.ActiveSceneId() == "scene_brb");
            this.Exec("ScenesAdjustment", null, 1);
            this.WaitForLine("Active scene scene_main");
            Thread.Sleep(1600);
        }

        [Fact]
        public void VisibilityCommandTogglesTheItemThatItsParameterNames()
        {
            this.Connect();
            this.Exec("SceneStoggleSceneItemVisibilityCommand", "scene_main,item_1,camera,Camera");
            this.WaitForLine("Item item_1 (Camera) of scene_main visible False");

            // The app's event refreshes the scenes, so the next press shows the item again.
            ControlBusCore.WaitFor(() => this.StandInLines("Request getModel ScenesService").Length > 2);
            Thread.Sleep(200);
            this.Exec("SceneStoggleSceneItemVisibilityCommand", "scene_main,item_1,camera,Camera");
            this.WaitForLine("Item item_1 (Camera) of scene_main visible True");

            // Fewer than four fields, or ids of no item: nothing is sent.
            this.Exec("SceneStoggleSceneItemVisibilityCommand", "scene_main,item_1,camera");
            this.Exec("SceneStoggleSceneItemVisibilityCommand", "scene_chat,item_1,camera,Camera");
            Thread.Sleep(300);
            Assert.Equal(2, this.StandInLines("Request setVisibility").Length);
        }

        [Fact]
        public void MixerCommandMutesAndMixerAdjustmentMovesTheDeflection()
        {
            this.Connect();
            this.Exec("RevertMeMuteActionCommand", "AudioSource[music]");
            this.WaitForLine("Source music muted True");
            this.Exec("MixerSliderMixerAdjustment", "AudioSource[music]", 3);
            this.WaitForLine("Source music deflection 56");
            this.Exec("MixerSliderMixerAdjustment", "AudioSource[music]", -1);
            this.WaitForLine("Source music deflection 54");

            // A negative deflection is moved too.
            this.Exec("MixerSliderMixerAdjustment", "AudioSource[music]", -28);
            this.WaitForLine("Source music deflection -2");
            this.Exec("MixerSliderMixerAdjustment", "AudioSource[music]", -1);
            this.WaitForLine("Source music deflection -4");
        }

        [Fact]
        public void OpacityAdjustmentsChangeTheItemAndTheFilter()
        {
            this.Connect();
            this.Exec("SourceOpacityAdjustment", "scene_main,item_2,game,Game", -10);
            this.WaitForLine("-scene_id=scene_main,scene_item_id=item_2,item_id=game- opacity 90");
            this.Exec("FilterOpacityAdjustment", "Filter[camera]", -20);
            this.WaitForLine("Filter[camera] opacity 80");
        }

        [Fact]
        public void AlertBoxCommandsSkipAndPauseAlertsAndMuteTheirSounds()
        {
            this.Connect();
            this.Exec("AlertBoxSkipAlertCommand");
            this.WaitForLine("Alert skipped: Follower: Tester (0 queued)");
            this.Exec("AlertBoxClearAlertBoxCommand");
            this.WaitForLine("Alerts paused");
            this.Exec("AlertBoxMuteAlertsSoundCommand");
            this.WaitForLine("Alert sounds muted");
        }

        [Fact]
        public void EventsTypedAtTheAppChangeThePluginsStateAndImages()
        {
            this.Connect();
            var offline = this.Image("ToggleStreamingCommand", null);
            this.Type("event streaming_status_changed live");
            ControlBusCore.WaitFor(() => (String)Get(this._plugin, "CurrentStreamingState") == "live");
            Assert.NotEqual(offline, this.Image("ToggleStreamingCommand", null));

            this.Type("event replay_buffer_status_changed running");
            ControlBusCore.WaitFor(() => (Boolean)Get(this._plugin, "IsCurrentReplayBufferStarted"));
            this.Type("event scene_visibility_changed scene_brb Be Right Back");
            ControlBusCore.WaitFor(() => this.ActiveSceneId() == "scene_brb");
            Assert.Equal("scene_brb", this.ActiveSceneId());
        }

        [Fact]
        public void OnlyStatusChangesOfSensorInputReachTheEventHandling()
        {
            this.Connect();
            String Message(String type, String method) => $"{{\"result\":{{\"_type\":\"{type}\",\"method\":\"{method}\",\"resource\":\"streaming_status_changed\",\"data\":{{\"name\":\"live\"}}}}}}";

            this.Call("ProcessResponse", "not json");
            this.Call("ProcessResponse", "{\"id\":\"3\",\"error\":{\"code\":1}}");
            this.Call("ProcessResponse", Message("EVENT", "statusChange"));
            this.Call("ProcessResponse", Message("SensorInput", "getStatus"));
            this.Call("ProcessResponse", Message("SensorInput", "update"));
            Assert.Equal("offline", Get(this._plugin, "CurrentStreamingState"));

            this.Call("ProcessResponse", Message("SensorInput", "statusChange"));
            Assert.Equal("live", Get(this._plugin, "CurrentStreamingState"));
        }

        [Fact]
        public void SceneAndSourceNamesAreCachedForTheNextStart()
        {
            this.Connect();
            var cacheFolder = Path.Combine(this._plugin.GetPluginDataDirectory(), "cache");
            Assert.True(File.Exists(Path.Combine(cacheFolder, "cachedSources.json")));

            // The plug-in reads the names back when it has no app.
            this._plugin.Unload();
            var arguments = new Object[] { Enum.Parse(this._plugin.GetType().Assembly.GetType("Zalbevan.StreamlabsPlugin.ScenesSourcesSelector"), "Scenes"), null };
            Assert.True((Boolean)this.Call("TryGetItemsIdNameFromCache", arguments));
            var names = (Dictionary<String, String>)arguments[1];
            Assert.Equal("Be Right Back", names["scene_brb"]);
            Assert.Equal(3, names.Count);
        }

        [Fact]
        public void PipeClientFramesRequestsBatchesAndSubscriptionsAndReportsErrors()
        {
            var client = new SlobsPipeClient("slobs");
            Assert.True(client.IsWarmingUpConnectionSucceeded().Result);

            var batch = client.ExecuteRequestsAsync(new[]
            {
                SlobsRequestBuilder.NewRequest().SetRequestId("a").SetMethod("makeSceneActive").SetResource("ScenesService").AddArgs("scene_brb").BuildRequest(),
                SlobsRequestBuilder.NewRequest().SetRequestId("b").SetMethod("getItems").SetResource("SceneItemModelService").AddArgs("scene_brb").BuildRequest(),
            }).Result.ToArray();
            Assert.Contains("\"id\":\"a\"", batch[0].JsonResponse);
            Assert.Equal(new[] { "Music", "Desktop Audio", "Mic/Aux" }, batch[1].Result.Select(r => r.Name));

            var error = client.ExecuteRequest(SlobsRequestBuilder.NewRequest().SetRequestId("c").SetMethod("bogus").SetResource("ScenesService").BuildRequest());
            Assert.Null(error.Result);
            Assert.Contains("\"error\"", error.JsonResponse);

            var received = new List<String>();
            client.SubscriptionResponseReaded += e => received.Add(e.Response);
            client.ExecuteSubscription("{\"jsonrpc\":\"2.0\",\"method\":\"subscribe\",\"params\":{\"resource\":\"ScenesService\"}},{\"jsonrpc\":\"2.0\",\"method\":\"subscribe\",\"params\":{\"resource\":\"StreamingService\"}}");
            this.WaitForLine("Request subscribe StreamingService");
            this.Type("event recording_status_changed recording");
            ControlBusCore.WaitFor(() => received.Count > 0);
            Assert.Contains("\"resource\":\"recording_status_changed\"", received.Single());
            client.DisposeSubscriptionPipe();

            var noApp = new SlobsPipeClient("no_app");
            Assert.False(noApp.IsWarmingUpConnectionSucceeded().Result);
            Assert.Throws<TimeoutException>(() => noApp.ExecuteRequest(SlobsRequestBuilder.NewRequest().SetRequestId("d").SetMethod("getModel").SetResource("ScenesService").BuildRequest()));
        }
    }
}
