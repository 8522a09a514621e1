namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using Zalbevan.Devices.RalvivioDevices;
    using Zalbevan.Stubs;

    /// <summary>
    /// The Lightroom plug-in, loaded as the service loads it while the stand-in runs under the
    /// editor's process name: its connect loop reads both port files, connects and shakes hands.
    /// </summary>
    public sealed class LightroomSession : IDisposable
    {
        public readonly LightroomClassicStandIn Application = new LightroomClassicStandIn();
        internal readonly TestNativeApi NativeApi = new TestNativeApi();
        public readonly Plugin Plugin;

        public LightroomSession()
        {
            this.Application.Start();
            this.NativeApi.SetProcess("Lightroom", 1);
            this.Plugin = LoadPlugin(this.NativeApi);
            this.Plugin.Load();
            ControlBusCore.WaitFor(() => this.Application.GetReceivedMessages().Any(m => m.EndsWith("|handshake|")) && this.Application.IsConnected);
        }

        public static Plugin LoadPlugin(INativeApi nativeApi)
            => PluginLoader.Load(Path.Combine(Path.GetDirectoryName(typeof(LightroomSession).Assembly.Location), "LightroomPlugin.dll"), nativeApi);

        public void Dispose()
        {
            this.Plugin.Unload();
            this.Application.Dispose();
        }
    }

    public class LightroomPluginTests : IClassFixture<LightroomSession>
    {
        private readonly LightroomSession _session;

        public LightroomPluginTests(LightroomSession session) => this._session = session;

        private Plugin Plugin => this._session.Plugin;

        private TestNativeApi NativeApi => this._session.NativeApi;

        private (VirtualKeyCode, ModifierKey)[] KeysOf(Action action)
        {
            var count = this.NativeApi.Keys.Count;
            action();
            return this.NativeApi.Keys.Skip(count).ToArray();
        }

        private (Char, ModifierKey)[] CharKeysOf(Action action)
        {
            var count = this.NativeApi.CharKeys.Count;
            action();
            return this.NativeApi.CharKeys.Skip(count).ToArray();
        }

        [Fact]
        public void ConnectsToBothPortsAndShakesHands()
        {
            Assert.True(this._session.Application.IsConnected);
            Assert.Contains(this._session.Application.GetReceivedMessages(), m => m == "1|handshake|");
        }

        [Fact]
        public void KeyboardCommandsSendTheirKeys()
        {
            Assert.Equal(new[] { (VirtualKeyCode.G, ModifierKey.Shift) }, this.KeysOf(() => this.Plugin.ExecuteAction("ShowGuides", null, 0)));
            Assert.Equal(new[] { (VirtualKeyCode.F5, ModifierKey.None) }, this.KeysOf(() => this.Plugin.ExecuteAction("DevelopCommandGroup", null, 0)));

            // Outside the develop module the preset is made by keys of the library.
            Assert.Equal(new[] { (VirtualKeyCode.Comma, ModifierKey.None), (VirtualKeyCode.P, ModifierKey.Command) },
                this.KeysOf(() => this.Plugin.ExecuteAction("CreatePreset", null, 0)));
        }

        [Fact]
        public void NavigateAndScrollAdjustmentsSendAKeyByTheTurnsSign()
        {
            Assert.Equal(new[] { (VirtualKeyCode.LeftArrow, ModifierKey.None) }, this.KeysOf(() => this.Plugin.ExecuteAction("NavigateImages", null, -2)));
            Assert.Equal(new[] { (VirtualKeyCode.RightArrow, ModifierKey.None) }, this.KeysOf(() => this.Plugin.ExecuteAction("NavigateImages", null, 1)));
            Assert.Equal(new[] { (VirtualKeyCode.PageDown, ModifierKey.None) }, this.KeysOf(() => this.Plugin.ExecuteAction("PanelScroll", null, 3)));
        }

        [Fact]
        public void LocalizedShortcutsTakeTheModifiersAndTheKeyFromTheTranslation()
        {
            Assert.Equal(new[] { ('n', ModifierKey.Command) }, this.CharKeysOf(() => this.Plugin.ExecuteAction("CreateSnapshot", null, 0)));
            Assert.Equal(new[] { ('[', ModifierKey.Shift) }, this.CharKeysOf(() => this.Plugin.ExecuteAction("BrushFeather", null, -1)));
            Assert.Equal(new[] { (']', ModifierKey.None) }, this.CharKeysOf(() => this.Plugin.ExecuteAction("BrushSize", null, 1)));

            // A key with no default shortcut has nothing to translate.
            Assert.Contains("Wrong text to translate", Assert.Throws<Exception>(() => this.Plugin.ExecuteAction("ResetSliders", null, 0)).Message);
        }

        [Fact]
        public void ScriptCommandsFailOnTheHiddenTextBeforeSending()
        {
            // The keep-alive ping goes out after a quiet minute and may land in between.
            Int32 Sent() => this._session.Application.GetReceivedMessages().Count(m => m != "0|ping|");
            var sent = Sent();

            Assert.Throws<ArgumentException>(() => this.Plugin.ExecuteAction("SetRating3", null, 0));
            Assert.Throws<ArgumentException>(() => this.Plugin.ExecuteAction("Exposure", null, 1));
            Assert.Throws<ArgumentException>(() => this.Plugin.ExecuteAction("ThreeState_Exposure", null, 1));

            Thread.Sleep(200);
            Assert.Equal(sent, Sent());
        }

        [Fact]
        public void CropAspectRatiosRefuseAParameterThatIsNoRatio()
        {
            foreach (var parameter in new[] { "x", "3:0", "3:2:1" })
            {
                var lines = LineTraceListener.TraceOf(() => this.Plugin.ExecuteAction("CropAspectRatios", parameter, 0));
                Assert.Contains(lines, l => l.EndsWith($"CropAspectRatio {parameter} is not correct!"));
            }

            // A ratio reaches the script.
            Assert.Throws<ArgumentException>(() => this.Plugin.ExecuteAction("CropAspectRatios", "2:3", 0));
        }

        [Fact]
        public void ModesSwitchModulesAndToolsThroughScriptsAndUnknownNamesAreTraced()
        {
            var lines = LineTraceListener.TraceOf(() => this.Plugin.SetCurrentMode("Darkroom"));
            Assert.Contains(lines, l => l.EndsWith("modeName 'darkroom' was not handled"));

            Assert.Throws<ArgumentException>(() => this.Plugin.SetCurrentMode("Develop"));
            lines = LineTraceListener.TraceOf(() => Assert.Throws<ArgumentException>(() => this.Plugin.SetCurrentMode("transform")));
            Assert.Contains(lines, l => l.EndsWith("Selecting tool 'transform'"));
            lines = LineTraceListener.TraceOf(() => Assert.Throws<ArgumentException>(() => this.Plugin.SetCurrentMode("crop")));
            Assert.Contains(lines, l => l.EndsWith("Selecting tool 'histogram'"));
        }

        [Fact]
        public void EditorEventsOpenTheConfigurationAndReloadTheActions()
        {
            var openings = this.NativeApi.ConfigurationWindowOpenings;
            var changes = 0;
            EventHandler<EventArgs> onChanged = (s, e) => changes++;
            this.Plugin.ActionsChanged += onChanged;
            try
            {
                this._session.Application.SendEvent("configure");
                this._session.Application.SendEvent("refreshaction");
                ControlBusCore.WaitFor(() => changes > 0 && this.NativeApi.ConfigurationWindowOpenings > openings);
            }
            finally
            {
                this.Plugin.ActionsChanged -= onChanged;
            }

            Assert.Equal(openings + 1, this.NativeApi.ConfigurationWindowOpenings);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void ReceivedLinesAreSplitAndOnlyWellFormedOnesHandled()
        {
            var openings = this.NativeApi.ConfigurationWindowOpenings;
            var lines = LineTraceListener.TraceOf(() =>
            {
                // One write: a line with no separator, one with no number, an error reply and two
                // events, whose names are matched in any case.
                this._session.Application.SendLine("junk\nx|y\n-7|no such photo\n0|configure|\n0|CONFIGURE|");
                ControlBusCore.WaitFor(() => this.NativeApi.ConfigurationWindowOpenings == openings + 2);
                Thread.Sleep(100);
            });

            Assert.Equal(openings + 2, this.NativeApi.ConfigurationWindowOpenings);
            Assert.Contains(lines, l => l.Contains("Missing message separator"));
            Assert.Contains(lines, l => l.Contains("Invalid message id"));
            Assert.Contains(lines, l => l.EndsWith("ErrorOccurred: no such photo"));
        }

        [Fact]
        public void ZoomWheelSwipesSendZoomKeys()
        {
            var zoom = this.Plugin.GetWheelTool("WheelToolZoom");
            zoom.Start();
            try
            {
                Assert.NotNull(zoom.Image);
                Assert.Equal(new[] { (VirtualKeyCode.LeftArrow, ModifierKey.Control) },
                    this.KeysOf(() => zoom.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.SwipeLeft, deltaX: -40))));
                Assert.Equal(new[] { (VirtualKeyCode.Minus, ModifierKey.Control) },
                    this.KeysOf(() => zoom.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.SwipeRight, deltaX: 40, deltaY: 3))));
                Assert.Empty(this.KeysOf(() => zoom.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.TouchMove, deltaX: 40))));
            }
            finally
            {
                zoom.Stop();
            }
        }

        [Fact]
        public void FoldersRunThePluginsCommandsAndPutTheMaskingWheelOn()
        {
            var folder = "LightroomColorGradingCommandFolder";
            Assert.Equal(new[] { "Shadows", "Highlights", "Midtones", "Blending", "Balance" }, this.Plugin.ListActionParameterValues(folder).Select(p => p.Value));

            // The view is set by script: the folder reached the plug-in's command.
            Assert.Throws<ArgumentException>(() => this.Plugin.ExecuteAction(folder, "Shadows", 0));
            var lines = LineTraceListener.TraceOf(() => this.Plugin.ExecuteAction(folder, "Sideways", 0));
            Assert.Contains(lines, l => l.EndsWith($"Folder '{folder}' has no action 'Sideways'"));

            var maskFolders = this.Plugin.Assembly.GetTypes().Where(t => typeof(PluginDynamicFolder).IsAssignableFrom(t) && t.Name.Contains("Mask")).ToArray();
            Assert.Equal(6, maskFolders.Length);
            foreach (var type in maskFolders)
            {
                var wheelTools = ((PluginDynamicFolder)Activator.CreateInstance(type, true)).GetWheelToolNames();
                Assert.All(wheelTools, name => Assert.IsAssignableFrom<WheelToolGeneric>(this.Plugin.GetWheelTool(name)));
            }
        }

        [Fact]
        public void WhiteBalanceWheelTurnsTemperatureOrTintByScript()
        {
            var wheel = this.Plugin.GetWheelTool("WheelToolWhiteBalance");
            wheel.Start();
            try
            {
                var lines = LineTraceListener.TraceOf(() => Assert.Throws<ArgumentException>(() => wheel.ProcessEncoderEvent(new DeviceEncoderEvent(2))));
                Assert.DoesNotContain(lines, l => l.Contains("was not handled"));
                Assert.Throws<ArgumentException>(() => wheel.ProcessEncoderEvent(new DeviceEncoderEvent(-1, isFnPressed: true)));

                // The centre resets by script; the upper left corner is the top side, the upper right
                // corner the right side, and both raise the white balance.
                Assert.Throws<ArgumentException>(() => wheel.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.Click, 314, 314)));
                lines = LineTraceListener.TraceOf(() => wheel.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.Click, 0, 0)));
                Assert.Contains(lines, l => l.EndsWith("RunCommand IncreaseWhiteBalance is not correct!"));
                lines = LineTraceListener.TraceOf(() => wheel.ProcessTouchEvent(new DeviceTouchEvent(DeviceTouchEventType.Click, 628, 0)));
                Assert.Contains(lines, l => l.EndsWith("RunCommand IncreaseWhiteBalance is not correct!"));
            }
            finally
            {
                wheel.Stop();
            }
        }
    }

    /// <summary>
    /// A plug-in that is not connected: installation, and the log export when it is unloaded.
    /// </summary>
    public class LightroomInstallTests
    {
        [Fact]
        public void InstallMakesThePresetFoldersAndUninstallRemovesThemAndThePortFiles()
        {
            var plugin = LightroomSession.LoadPlugin(new TestNativeApi());
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var folders = new[]
            {
                Path.Combine(appData, "Adobe", "Lightroom", "Lightroom", "Zalbevan Presets"),
                Path.Combine(appData, "Adobe", "CameraRaw", "CameraRaw Settings", "Zalbevan Configurations"),
                Path.Combine(appData, "Adobe", "CameraRaw", "CameraRaw Settings", "Zalbevan Profiles"),
                Path.Combine(appData, "Adobe", "Lightroom", "Lightroom", "Exports"),
                Path.Combine(appData, "Adobe", "Lightroom", "Lightroom", "Export Locations"),
            };

            Assert.True(plugin.Install());
            Assert.All(folders, folder => Assert.True(Directory.Exists(folder), folder));

            var oldPresets = Path.Combine(appData, "Adobe", "Lightroom", "Lightroom", "Develop Presets");
            Directory.CreateDirectory(oldPresets);
            File.WriteAllText(Path.Combine(folders[0], "mine.lrtemplate"), "");
            File.WriteAllText(LightroomClassicStandIn.RequestPortFile, "1");
            Assert.True(plugin.Uninstall());
            Assert.All(folders.Concat(new[] { oldPresets }), folder => Assert.False(Directory.Exists(folder), folder));
            Assert.False(File.Exists(LightroomClassicStandIn.RequestPortFile));
        }

        [Fact]
        public void UnloadMovesTheEditorsLogIntoTheLogFolderWhileTheLogFileIsOn()
        {
            var plugin = LightroomSession.LoadPlugin(new TestNativeApi());
            plugin.Load();
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Lightroom");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Zalbevan.log"), "editor log");
            var before = Directory.Exists(Tracer.GetLogFileDirectory()) ? Directory.GetFiles(Tracer.GetLogFileDirectory(), "Lightroom_*.txt") : new String[0];

            Tracer.EnableLogFile(true);
            try
            {
                plugin.Unload();
            }
            finally
            {
                Tracer.EnableLogFile(false);
            }

            Assert.False(Directory.Exists(folder));
            var moved = Directory.GetFiles(Tracer.GetLogFileDirectory(), "Lightroom_*.txt").Except(before).Single();
            Assert.Equal("editor log", File.ReadAllText(moved));
        }
    }
}
