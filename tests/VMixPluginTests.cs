namespace Zalbevan.Tests
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Xunit;
    using Zalbevan.Devices.RalvivioDevices;
    using Zalbevan.Stubs;
    using Zalbevan.VMixPlugin;

    /// <summary>
    /// The vMix plug-in, loaded as the service loads it while vMix runs under its process name; the
    /// stand-in's API answers only after the plug-in's first connection attempt failed, so the link
    /// stands once the timer has tried again.
    /// </summary>
    public sealed class VMixSession : IDisposable
    {
        public readonly VMixStandIn Application = new VMixStandIn();
        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        public readonly VMixPlugin Plugin;

        public VMixSession()
        {
            this._nativeApi.SetProcess("vMix64", 1);
            this.Plugin = (VMixPlugin)PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "VMixPlugin.dll"), this._nativeApi);
            this.Plugin.Load();
            Thread.Sleep(3500);
            this.Application.Start();
            WaitFor(() => this.Plugin.VMixAppState != null, 200);
        }

        public static void WaitFor(Func<Boolean> condition, Int32 count = 60) => ControlBusCore.WaitFor(condition, count);

        /// <summary>
        /// The lines that the action makes the plug-in send (at least count), less the polls, once the
        /// stand-in's answers are back.
        /// </summary>
        public String[] Sent(Action action, Int32 count = 1)
        {
            var before = this.Application.GetReceivedLines().Length;
            action();
            String[] Lines() => this.Application.GetReceivedLines().Skip(before).Where(l => !l.StartsWith("XMLTEXT ")).ToArray();
            WaitFor(() => Lines().Length >= count, count == 0 ? 10 : 60);
            Thread.Sleep(150);
            return Lines();
        }

        public PluginDynamicFolder GetFolder(String name) => (PluginDynamicFolder)((IDictionary)typeof(Plugin).GetField("_dynamicFolders", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Plugin))[name];

        public void Dispose()
        {
            // vMix stops: the plug-in disconnects and does not try again.
            this._nativeApi.SetProcess("vMix64", 0);
            this.Plugin.Unload();
            this.Application.Dispose();
        }
    }

    public class VMixPluginTests : IClassFixture<VMixSession>
    {
        private const String Folder = "VMixInputsDynamicFolder";
        private const String PtzFolder = "VMixPtzCameraDynamicFolder";
        private const String MixerFolder = "VMixVolumeControlCenter";

        private readonly VMixSession _session;

        public VMixPluginTests(VMixSession session) => this._session = session;

        private VMixStandIn Application => this._session.Application;

        private VMixPlugin Plugin => this._session.Plugin;

        private String[] Press(String action, String parameter = null, Int32 count = 1) => this._session.Sent(() => this.Plugin.ExecuteAction(action, parameter, 0), count);

        private String[] Turn(String action, Int32 diff, String parameter = null, Int32 count = 1) => this._session.Sent(() => this.Plugin.ExecuteAction(action, parameter, diff), count);

        private String Key(Int32 number) => this.Application.GetInput(number).Key;

        private void SetPreview(Int32 number)
        {
            this.Press("PreviewInput", number.ToString());
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Preview == number);
        }

        private String Label(String actionName)
        {
            var arguments = new Object[] { actionName, null, PluginImageSize.Width90, null };
            return (Boolean)typeof(VMixPlugin).GetMethod("TryGetActionDisplayName", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.Plugin, arguments) ? (String)arguments[3] : null;
        }

        [Fact]
        public void TheLinkAsksTheStateSubscribesAndPollsTheTitlesWithoutRefetchingUnchangedOnes()
        {
            Assert.Equal(new[] { "XML ", "SUBSCRIBE ACTS" }, this.Application.GetReceivedLines().Take(2));
            Assert.Equal(new[] { "Camera 1", "Intro Video", "Blank" }, this.Plugin.VMixAppState.Inputs.Take(3).Select(i => i.Title));
            Assert.Equal(this.Application.GetInput(2).Key, this.Plugin.VMixAppState.Inputs[1].Key);
            Assert.Equal(6, this.Plugin.VMixAppState.Overlays.Count);
            Assert.Equal(100.0, this.Plugin.VMixAppState.Audio.BusG.Volume);

            var lines = this.Application.GetReceivedLines().Length;
            Thread.Sleep(2200);
            var polls = this.Application.GetReceivedLines().Skip(lines).ToArray();
            Assert.True(polls.Count(l => l == "XMLTEXT vmix/inputs") >= 2);
            Assert.DoesNotContain("XML ", polls);
        }

        [Fact]
        public void AnInputAddedAtTheMixerIsFetchedAgainAndListedByTheFolders()
        {
            var count = this.Plugin.VMixAppState.Inputs.Count;
            var lines = this.Application.GetReceivedLines().Length;
            Assert.True(this.Application.RunLine("add Lower Third " + count));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Inputs.Count == count + 1, 100);
            Assert.Contains("XML ", this.Application.GetReceivedLines().Skip(lines));

            var key = this.Key(count + 1);
            var mixer = this.Plugin.ListActionParameterValues(MixerFolder);
            Assert.Equal("Lower Third " + count, mixer.Single(p => p.Value == key).DisplayName);

            // The switcher lists inputs while none is picked.
            this.Plugin.ExecuteAction(Folder, "Inputs", 0);
            Assert.Equal("Lower Third " + count, this.Plugin.ListActionParameterValues(Folder).Single(p => p.Value == key).DisplayName);
        }

        [Fact]
        public void TransportPlaysPausesAndRestartsThePreviewAndPausesEveryInput()
        {
            this.SetPreview(2);
            var running = this.Application.GetInput(2).Running;
            Assert.Equal(new[] { "FUNCTION PlayPause" }, this.Press("InputPlayPause"));
            Assert.Equal(!running, this.Application.GetInput(2).Running);
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Inputs[1].State == (running ? InputState.Paused : InputState.Running));
            Assert.Equal(running ? InputState.Paused : InputState.Running, this.Plugin.VMixAppState.Inputs[1].State);

            Assert.Equal(new[] { "FUNCTION Restart" }, this.Press("InputRestart"));

            var pauses = this.Press("PauseInputs", null);
            VMixSession.WaitFor(() => this.Application.GetReceivedLines().Count(l => l.StartsWith("FUNCTION Pause Input=")) >= this.Plugin.VMixAppState.Inputs.Count);
            Assert.Contains("FUNCTION Pause Input=" + this.Key(1), this.Application.GetReceivedLines());
            Assert.Contains("FUNCTION Pause Input=" + this.Key(3), this.Application.GetReceivedLines());
            Assert.False(this.Application.GetInput(2).Running);
        }

        [Fact]
        public void InputPlayStopRewindsAndPausesARunningPreviewAndPlaysAPausedOne()
        {
            this.SetPreview(1);
            if (this.Plugin.VMixAppState.Inputs[0].State == InputState.Running)
            {
                this.Press("InputPlayPause");
            }

            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Inputs[0].State == InputState.Paused);
            Assert.Equal(new[] { "FUNCTION Play" }, this.Press("InputPlayStop"));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Inputs[0].State == InputState.Running);
            var position = this.Application.GetInput(1).Position;
            this.Turn("InputPosition", 4);
            Assert.Equal(position + 4000, this.Application.GetInput(1).Position);

            Assert.Equal(new[] { "FUNCTION SetPosition Value=0&", "FUNCTION Pause" }, this.Press("InputPlayStop", null).Take(2));
            Assert.False(this.Application.GetInput(1).Running);
            Assert.Equal(0, this.Application.GetInput(1).Position);
        }

        [Fact]
        public void OverlaysToggleThePreviewInput()
        {
            this.SetPreview(3);
            Assert.Equal(new[] { "FUNCTION OverlayInput2" }, this.Press("InputOverlay2Toggle"));
            Assert.Equal(3, this.Application.GetOverlay(2));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Overlays[1].InputNumber == 3);
            Assert.Equal(3, this.Plugin.VMixAppState.Overlays[1].InputNumber);

            this.Press("InputOverlay2Toggle");
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Overlays[1].InputNumber == 0);
            Assert.Equal(0, this.Plugin.VMixAppState.Overlays[1].InputNumber);
            Assert.Equal(new[] { "FUNCTION OverlayInput4" }, this.Press("InputOverlay4Toggle"));
        }

        [Fact]
        public void InputAudioMutesSolosAndRoutesThePreviewAndTheMasterMutes()
        {
            this.SetPreview(1);
            var input = this.Plugin.VMixAppState.Inputs[0];
            var muted = this.Application.GetInput(1).Muted;
            Assert.Equal(new[] { "FUNCTION Audio" }, this.Press("InputMute"));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Inputs[0].Muted != muted);
            Assert.Equal(!muted, this.Plugin.VMixAppState.Inputs[0].Muted);
            this.Press("InputAudioToggle");
            Assert.Equal(muted, this.Application.GetInput(1).Muted);

            var solo = this.Application.GetInput(1).Solo;
            Assert.Equal(new[] { "FUNCTION Solo" }, this.Press("InputSolo"));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Inputs[0].Solo != solo);
            Assert.Equal(!solo, this.Plugin.VMixAppState.Inputs[0].Solo);

            var busB = this.Plugin.VMixAppState.Inputs[0].AudioBusses.BusBEnabled;
            Assert.Equal(new[] { "FUNCTION AudioBus Value=B" }, this.Press("InputBAudioBus"));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Inputs[0].AudioBusses.BusBEnabled != busB);
            Assert.Equal(!busB, this.Plugin.VMixAppState.Inputs[0].AudioBusses.BusBEnabled);
            Assert.Equal(!busB, this.Application.GetInput(1).AudioBusses.Contains("B"));
            Assert.Equal(new[] { "FUNCTION AudioBus Value=M" }, this.Press("InputMasterAudioBus"));
            Assert.Equal(new[] { "FUNCTION AudioBus Value=G" }, this.Press("InputGAudioBus"));

            var masterMuted = this.Application.Master.Muted;
            Assert.Equal(new[] { "FUNCTION MasterAudio" }, this.Press("MasterAudioToggle"));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Audio.Master.Muted != masterMuted);
            Assert.Equal(!masterMuted, this.Plugin.VMixAppState.Audio.Master.Muted);
        }

        [Fact]
        public void ColourCategoriesAreSelectedAndDrawnFromTheirIcons()
        {
            Assert.Equal(new[] { "FUNCTION SelectCategory Value=Aqua" }, this.Press("SelectInputCategoryAqua"));
            Assert.Equal(new[] { "FUNCTION SelectCategory Value=All" }, this.Press("SelectInputCategoryAll"));

            var method = typeof(VMixPlugin).GetMethod("TryGetActionImage", BindingFlags.NonPublic | BindingFlags.Instance);
            var arguments = new Object[] { "SelectInputCategoryPurple", null, PluginImageSize.Width90, null };
            Assert.True((Boolean)method.Invoke(this.Plugin, arguments));
            Assert.True(((BitmapImage)arguments[3]).IsValid());
            Assert.False((Boolean)method.Invoke(this.Plugin, new Object[] { "TransitionFade", null, PluginImageSize.Width90, null }));
        }

        [Fact]
        public void TransitionsTakeThePreviewToTheProgram()
        {
            this.SetPreview(1);
            Assert.Equal("FUNCTION Fade", this.Press("TransitionFade").First());
            Assert.Equal(1, this.Application.Active);
            Assert.Equal("FUNCTION CutDirect", this.Press("TransitionCutDirect").First());
            Assert.Equal("FUNCTION Transition3", this.Press("Transition3").First());
            Assert.Equal("FUNCTION Stinger2", this.Press("TransitionStinger2").First());
            Assert.Equal("FUNCTION FadeToBlack", this.Press("TransitionFadeToBlack").First());
        }

        [Fact]
        public void OutputsStartStopAndToggle()
        {
            var recording = this.Application.GetOutput("recording");
            Assert.Equal(new[] { "FUNCTION StartStopRecording" }, this.Press("OutputStartStopRecording"));
            Assert.Equal(!recording, this.Application.GetOutput("recording"));

            Assert.Equal(new[] { "FUNCTION StartStreaming" }, this.Press("OutputStartStreaming"));
            Assert.True(this.Application.GetOutput("streaming"));
            Assert.Equal(new[] { "FUNCTION StopStreaming" }, this.Press("OutputStopStreaming"));
            Assert.False(this.Application.GetOutput("streaming"));
            Assert.Equal(new[] { "FUNCTION StartStopMultiCorder" }, this.Press("OutputStartStopMultiCorder"));
            Assert.Equal(new[] { "FUNCTION SnapshotInput" }, this.Press("OutputSnapshotInput"));
        }

        [Fact]
        public void PlaylistSelectsStartsAndSteps()
        {
            Assert.Equal(new[] { "FUNCTION SelectPlayList Value=Morning Show" }, this.Press("PlaylistSelectPlayList", "Morning Show"));
            Assert.Equal(new[] { "FUNCTION StartPlayList" }, this.Press("PlaylistStartPlayList"));
            Assert.True(this.Application.GetOutput("playList"));
            Assert.Equal(new[] { "FUNCTION NextPlayListEntry" }, this.Press("PlaylistNextPlayListEntry"));
            Assert.Equal(new[] { "FUNCTION StopPlayList" }, this.Press("PlaylistStopPlayList"));
            Assert.False(this.Application.GetOutput("playList"));
        }

        [Fact]
        public void RawFunctionsReplayCommandsAndGainsAreSentAsGiven()
        {
            Assert.Equal(new[] { "FUNCTION Cut Input=3" }, this.Press("UserFunction", "Cut Input=3"));
            Assert.Equal(3, this.Application.Active);
            Assert.Equal(new[] { "FUNCTION LoopOn Input=2" }, this.Press("DynamicFolderCommand", "LoopOn Input=2"));
            Assert.True(this.Application.GetInput(2).Loop);
            Assert.Equal(new[] { "FUNCTION SetGainChannel1 Value=7" }, this.Press("UserSetGainChannel1", "7"));

            var replay = this.Plugin.ListActionParameterValues("InstantReplayCommands");
            Assert.Equal(27, replay.Length);
            Assert.Equal(("Replay B Camera 4", "Replay Actions"), (replay.Single(p => p.Value == "ReplayBCamera4").DisplayName, replay[7].GroupName));
            Assert.Equal(new[] { "FUNCTION ReplayPlay" }, this.Press("InstantReplayCommands", "ReplayPlay"));

            // The gain tree: three nodes of 25 values, each run as "<command>|<value>".
            var gains = this.Plugin.ListActionParameterValues("InputGainSettings");
            Assert.Equal(75, gains.Length);
            Assert.Equal(new[] { "Gain", "Gain Channel 1", "Gain Channel 2" }, gains.Select(g => g.GroupName).Distinct());
            Assert.Equal("Gain Channel 2 / 24", gains.Single(g => g.Value == "UserSetGainChannel2|24").DisplayName);
            Assert.Equal(new[] { "FUNCTION SetGain Value=12" }, this.Press("InputGainSettings", "UserSetGain|12"));
        }

        [Fact]
        public void PreviewIsSelectedByNumberOrStepped()
        {
            Assert.Equal(new[] { "FUNCTION PreviewInput Input=2" }, this.Press("PreviewInput", "2"));
            Assert.Equal(2, this.Application.Preview);
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Preview == 2);
            Assert.Equal(2, this.Plugin.VMixAppState.Preview);

            Assert.Equal(new[] { "FUNCTION PreviewInputNext" }, this.Press("NextPreviewInput"));
            VMixSession.WaitFor(() => this.Plugin.VMixAppState.Preview == 3);
            Assert.Equal(3, this.Plugin.VMixAppState.Preview);
            Assert.Equal(new[] { "FUNCTION PreviewInputPrevious" }, this.Press("PrevPreviewInput"));
            Assert.Equal(2, this.Application.Preview);
        }

        [Fact]
        public void ResetsSetBusesToFullAndBalanceToCentre()
        {
            this.Turn("SetBusCVolume", -30);
            Assert.Equal(70, this.Application.GetBus("C").Volume);
            Assert.Equal(new[] { "FUNCTION SetBusCVolume Value=100" }, this.Press("ResetSetBusCVolume"));
            Assert.Equal(100, this.Application.GetBus("C").Volume);
            Assert.Equal(new[] { "FUNCTION SetHeadphonesVolume Value=100" }, this.Press("ResetSetHeadphonesVolume"));

            this.SetPreview(2);
            this.Turn("InputBalance", 20);
            Assert.Equal(new[] { "FUNCTION SetBalance Value=0" }, this.Press("ResetInputBalance"));
            Assert.Equal(0, this.Application.GetInput(2).Balance);
            Assert.Equal(new[] { "FUNCTION Restart" }, this.Press("ResetInputPosition"));
        }

        [Fact]
        public void DialsSendRelativeChangesThatTheMixerDecodes()
        {
            this.SetPreview(1);
            var volume = this.Application.GetInput(1).Volume;
            Assert.Equal(new[] { "FUNCTION SetVolume Value=%2b%3d-3&" }, this.Turn("InputVolume", -3));
            Assert.Equal(volume - 3, this.Application.GetInput(1).Volume);
            VMixSession.WaitFor(() => Math.Abs(this.Plugin.VMixAppState.Inputs[0].Volume - (volume - 3)) < 0.001);
            Assert.Equal(volume - 3, this.Plugin.VMixAppState.Inputs[0].Volume, 3);

            Assert.Equal(new[] { "FUNCTION SetBusAVolume Value=%2b%3d-20&" }, this.Turn("SetBusAVolume", -20));
            VMixSession.WaitFor(() => Math.Abs(this.Plugin.VMixAppState.Audio.BusA.Volume - 80) < 0.001);
            Assert.Equal(80, this.Plugin.VMixAppState.Audio.BusA.Volume, 3);
            this.Press("ResetSetBusAVolume");

            Assert.Equal(new[] { "FUNCTION SetFader Value=%2b%3d10&" }, this.Turn("SetFader", 5));
            Assert.Equal(10, this.Application.Fader);
            Assert.Equal(new[] { "FUNCTION ReplayChangeSpeed Value=%2b%3d0.05&" }, this.Turn("ReplayChangeSpeed", 5));
            Assert.Equal(new[] { "FUNCTION SetPosition Value=%2b%3d-2000&Input=" + this.Key(2) }, this.Turn("InputPositionByKey", -2, this.Key(2)));
            Assert.Empty(this.Turn("NoSuchDial", 1, null, 0));
        }

        [Fact]
        public void MasterVolumeDialRaisesTheMixerAndItsEventChangesTheLabel()
        {
            this.Turn("MasterVolume", -10);
            var volume = this.Application.Master.Volume;
            Assert.Equal(new[] { "FUNCTION SetMasterVolume Value=%2b%3d5&" }, this.Turn("MasterVolume", 5));
            Assert.Equal(volume + 5, this.Application.Master.Volume);
            VMixSession.WaitFor(() => this.Label("MasterVolume") == "Master Volume " + (volume + 5));
            Assert.Equal("Master Volume " + (volume + 5), this.Label("MasterVolume"));
        }

        [Fact]
        public void InputBalanceMovesThePreviewByHundredthsAndIsClamped()
        {
            this.SetPreview(1);
            this.Press("ResetInputBalance");
            this.Plugin.VMixAppState.Inputs[0].Balance = 0;
            Assert.Equal(new[] { "FUNCTION SetBalance Value=0.03" }, this.Turn("InputBalance", 3));
            Assert.Equal(0.03, this.Application.GetInput(1).Balance);
            Assert.Equal(new[] { "FUNCTION SetBalance Value=-1" }, this.Turn("InputBalance", -300));
            Assert.Equal(new[] { "FUNCTION SetBalance Value=-1" }, this.Turn("InputBalance", -300));
            Assert.Equal(-1, this.Application.GetInput(1).Balance);
        }

        [Fact]
        public void InputVolumeLabelShowsThePreviewsVolumeOrBlank()
        {
            this.SetPreview(2);
            VMixSession.WaitFor(() => this.Label("InputVolume") == "Input Volume " + Math.Round(this.Application.GetInput(2).Volume));
            Assert.Equal("Input Volume " + Math.Round(this.Application.GetInput(2).Volume), this.Label("InputVolume"));
            this.SetPreview(3);
            Assert.Equal("Input Volume Blank", this.Label("InputVolume"));
            Assert.Null(this.Label("TransitionFade"));
        }

        [Fact]
        public void InputSwitcherPicksAnInputIntoPreviewThenRunsItsCommandsOnIt()
        {
            this.Plugin.ExecuteAction(Folder, "Inputs", 0);
            var key = this.Key(2);
            Assert.Contains(this.Plugin.ListActionParameterValues(Folder), p => p.Value == key && p.DisplayName == "Intro Video");

            Assert.Equal(new[] { "FUNCTION PreviewInput Input=" + key }, this.Press(Folder, key));
            Assert.Equal(key, this.Plugin.DynamicFolderSelectedInput.Key);
            var actions = this.Plugin.ListActionParameterValues(Folder);
            Assert.Equal(new[] { "QuickPlay", "Cut", "Loop", "Audio", "Transition1", "Transition2", "Transition3", "Transition4", "OverlayInput1", "OverlayInput2", "OverlayInput3", "OverlayInput4" },
                actions.Where(a => a.GroupName == "Buttons").Select(a => a.Value));
            Assert.Equal(new[] { ("Inputs", "Inputs"), ("SetVolumeByKey", "Volume") }, actions.Where(a => a.GroupName == "Encoders").Select(a => (a.Value, a.DisplayName)));

            Assert.Equal(new[] { "FUNCTION Cut Input=" + key }, this.Press(Folder, "Cut"));
            Assert.Equal(2, this.Application.Active);
            Assert.Equal(new[] { "FUNCTION SetVolume Value=%2b%3d-2&Input=" + key }, this.Turn(Folder, -2, "SetVolumeByKey"));
            Assert.Equal(new[] { "FUNCTION Audio Input=" + key }, this.Press(Folder, "SetVolumeByKey"));

            // Loop is set from the known state, then the state is asked again.
            var loop = this.Plugin.VMixAppState.Inputs[1].Loop;
            Assert.Equal(new[] { $"FUNCTION Loop{(loop ? "Off" : "On")} Input={key}", "XML " }, this.Press(Folder, "Loop", 2).Take(2));
            Assert.Equal(!loop, this.Application.GetInput(2).Loop);

            // A new preview moves the pick while the commands show.
            this.Application.RunLine("preview 1");
            VMixSession.WaitFor(() => this.Plugin.DynamicFolderSelectedInput?.Key == this.Key(1));
            Assert.Equal(this.Key(1), this.Plugin.DynamicFolderSelectedInput.Key);

            // A transition runs on the pick and goes back to the list.
            Assert.Equal(new[] { "FUNCTION Transition1 Input=" + this.Key(1) }, this.Press(Folder, "Transition1").Take(1));
            Assert.Null(this.Plugin.DynamicFolderSelectedInput);
            Assert.Contains(this.Plugin.ListActionParameterValues(Folder), p => p.Value == key);
        }

        [Fact]
        public void InputSwitcherGoesBackToTheListWithoutPreviewingThePick()
        {
            this.Plugin.ExecuteAction(Folder, "Inputs", 0);
            this.Press(Folder, this.Key(3));
            Assert.Empty(this.Press(Folder, "Inputs", 0));
            Assert.Null(this.Plugin.DynamicFolderSelectedInput);
            Assert.Contains(this.Plugin.ListActionParameterValues(Folder), p => p.Value == this.Key(1));

            // A command of the other page is not listed now.
            Assert.Empty(this.Press(Folder, "Cut", 0));
        }

        [Fact]
        public void PtzFolderMovesWhileHeldStopsOnReleaseOfTheLastPressAndResendsOnSpeedTurns()
        {
            var folder = this._session.GetFolder(PtzFolder);
            this.Plugin.ExecuteAction(PtzFolder, "Inputs", 0);
            var key = this.Key(1);
            Assert.Empty(this.Press(PtzFolder, key, 0));
            Assert.Equal("", folder.GetCommandDisplayName("", PluginImageSize.Width90));
            Assert.Equal("", folder.GetAdjustmentDisplayName("", PluginImageSize.Width90));
            Assert.Equal("U+L", folder.GetCommandDisplayName("PTZMoveUpLeft", PluginImageSize.Width90));
            Assert.True(folder.GetCommandImage("PTZHome", PluginImageSize.Width90).IsValid());
            Assert.Contains(PluginDynamicFolder.NavigateRightActionName, folder.GetButtonPressActionNames());

            String[] Touch(String parameter, DeviceTouchEventType type, Int32 count = 1) => this._session.Sent(() => Assert.True(folder.ProcessTouchEvent(parameter, new DeviceTouchEvent(type))), count);
            Assert.False(folder.ProcessTouchEvent(PluginDynamicFolder.NavigateRightActionName, new DeviceTouchEvent(DeviceTouchEventType.Press)));

            Assert.Equal(new[] { $"FUNCTION PTZMoveUp Input={key}&Value=0.5" }, Touch("PTZMoveUp", DeviceTouchEventType.Press));
            Assert.Equal(new[] { $"FUNCTION PTZMoveUp Input={key}&Value=0.53" }, this.Turn(PtzFolder, 3, "PanSpeed"));
            Assert.Equal("Speed 53", folder.GetAdjustmentDisplayName("PanSpeed", PluginImageSize.Width90));

            // A newer move of the same kind is not stopped by the older button's release.
            Assert.Equal(new[] { $"FUNCTION PTZMoveLeft Input={key}&Value=0.53" }, Touch("PTZMoveLeft", DeviceTouchEventType.Press));
            folder.ProcessTouchEvent("PTZMoveUp", new DeviceTouchEvent(DeviceTouchEventType.Release));
            Assert.Equal(new[] { $"FUNCTION PTZMoveStop Input={key}" }, Touch("PTZMoveLeft", DeviceTouchEventType.Release));

            // Zoom and focus have speeds of their own; the focus modes are one-shot.
            Assert.Equal(new[] { $"FUNCTION PTZZoomIn Input={key}&Value=0.5" }, Touch("PTZZoomIn", DeviceTouchEventType.Press));
            Assert.Equal(new[] { $"FUNCTION PTZZoomStop Input={key}" }, Touch("PTZZoomIn", DeviceTouchEventType.Release));
            Assert.Equal(new[] { $"FUNCTION PTZFocusAuto Input={key}&Value=0" }, Touch("PTZFocusAuto", DeviceTouchEventType.Press));
            Assert.Empty(Touch("PTZFocusAuto", DeviceTouchEventType.Release, 0));

            // Speeds stay within 1 to 100 %.
            this.Plugin.ExecuteAction(PtzFolder, "ZoomSpeed", 80);
            Assert.Equal("Zoom Speed 100", folder.GetAdjustmentDisplayName("ZoomSpeed", PluginImageSize.Width90));
            this.Plugin.ExecuteAction(PtzFolder, "FocusSpeed", -80);
            Assert.Equal("Focus Speed 1", folder.GetAdjustmentDisplayName("FocusSpeed", PluginImageSize.Width90));
            this.Plugin.ExecuteAction(PtzFolder, "PanSpeed", -3);
            this.Plugin.ExecuteAction(PtzFolder, "Inputs", 0);
        }

        [Fact]
        public void AudioMixerTogglesAndTurnsEachInputByKey()
        {
            var key = this.Key(2);
            Assert.Contains(this.Plugin.ListActionParameterValues(MixerFolder), p => p.Value == key && p.DisplayName == "Intro Video" && p.GroupName == "Encoders");
            Assert.Equal(new[] { "FUNCTION Audio Input=" + key }, this.Press(MixerFolder, key));
            Assert.Equal(new[] { "FUNCTION SetVolume Value=%2b%3d-4&Input=" + key }, this.Turn(MixerFolder, -4, key));
        }

        [Fact]
        public void InputWheelToolScrubsTheFoldersPick()
        {
            var tool = this.Plugin.GetWheelTool(this._session.GetFolder(Folder).GetWheelToolNames().Single());
            this.Plugin.ExecuteAction(Folder, "Inputs", 0);
            tool.Start();
            Assert.True(tool.Image.IsValid());
            this.Press(Folder, this.Key(2));
            Assert.Equal(new[] { "FUNCTION SetPosition Value=%2b%3d3000&Input=" + this.Key(2) }, this._session.Sent(() => tool.ProcessEncoderEvent(new DeviceEncoderEvent(3))));
            tool.Stop();
            this.Plugin.ExecuteAction(Folder, "Inputs", 0);
        }

        [Fact]
        public void PtzWheelToolSteersByTouchZoomsOrFocusesByDialAndPicksByFnSwipe()
        {
            this.SetPreview(1);
            var tool = this.Plugin.GetWheelTool(this._session.GetFolder(PtzFolder).GetWheelToolNames().Single());
            tool.Start();
            var key = this.Key(1);
            String[] Touch(DeviceTouchEventType type, Int32 x, Int32 y, Int32 deltaY = 0, Boolean fn = false) => this._session.Sent(() => tool.ProcessTouchEvent(new DeviceTouchEvent(type, x, y, 0, deltaY, fn)), fn ? 0 : 1);

            Assert.Equal(new[] { $"FUNCTION PTZMoveRight Input={key}&Value=0.4" }, Touch(DeviceTouchEventType.Start, 227, 127));
            Assert.Equal(new[] { $"FUNCTION PTZMoveUpRight Input={key}&Value=0.6" }, Touch(DeviceTouchEventType.Move, 227, 27));
            Assert.Equal(new[] { $"FUNCTION PTZMoveStop Input={key}&Value=0.028" }, Touch(DeviceTouchEventType.Move, 130, 120));
            Assert.Equal(new[] { $"FUNCTION PTZMoveStop Input={key}" }, Touch(DeviceTouchEventType.End, 127, 127));
            Assert.True(tool.Image.IsValid());

            // The dial zooms, with Fn it focuses; a stop follows 50 ms after the last click.
            Assert.Equal(new[] { $"FUNCTION PTZZoomIn Input={key}&Value=0.5", $"FUNCTION PTZZoomStop Input={key}" }, this._session.Sent(() => tool.ProcessEncoderEvent(new DeviceEncoderEvent(25)), 2));
            Assert.Equal(new[] { $"FUNCTION PTZFocusFar Input={key}&Value=0.2", $"FUNCTION PTZFocusStop Input={key}" }, this._session.Sent(() => tool.ProcessEncoderEvent(new DeviceEncoderEvent(-10, true)), 2));

            // An Fn swipe up picks the next input.
            Assert.Empty(Touch(DeviceTouchEventType.Swipe, 127, 127, -1, true));
            Assert.Equal(new[] { $"FUNCTION PTZMoveStop Input={this.Key(2)}" }, Touch(DeviceTouchEventType.End, 127, 127));
            tool.Stop();
        }
    }
}
