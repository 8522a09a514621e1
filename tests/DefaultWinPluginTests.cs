namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using NAudio.CoreAudioApi;
    using NAudio.CoreAudioApi.Interfaces;
    using Xunit;
    using Zalbevan.DefaultWinPlugin;

    /// <summary>
    /// The desktop plug-in (006) loaded as the service loads it. CoreAudio, user32, WMI and the shell's
    /// ms-settings are Windows-only: each job is followed to its call, where it fails here.
    /// </summary>
    public class DefaultWinPluginTests
    {
        private static readonly String BinDirectory = Path.GetDirectoryName(typeof(DefaultWinPluginTests).Assembly.Location);

        private static Plugin LoadPlugin(INativeApi nativeApi)
        {
            var plugin = PluginLoader.Load(Path.Combine(BinDirectory, "DefaultWinPlugin.dll"), nativeApi);
            plugin.Load();
            return plugin;
        }

        [Fact]
        public void LoadsItsActionsUnderTheDesktopSuperGroupWithItsIcons()
        {
            var aurora = PluginLoader.Load(Path.Combine(BinDirectory, "AuroraPlugin.dll"), new TestNativeApi());
            var lines = LineTraceListener.TraceOf(() =>
            {
                var plugin = LoadPlugin(new TestNativeApi());
                Assert.Equal("DefaultWin", plugin.Name);
                Assert.Equal(
                    new[] { "Windows.Lock", "Windows.SystemVolume", "Windows.SystemVolume.Mute", "Windows.SystemVolume.ToggleMute", "Windows.SystemVolume.VolumeUp", "Windows.SystemVolume.VolumeDown", "Windows.PlayPause", "Windows.Stop", "Windows.NextTrack", "Windows.PreviousTrack", "Windows.ActivateMenuBar", "Windows.DisplayBrightness", "Windows.Brightness", "TaskSwitcherDynamicFolder", "WindowsSettingsApplicationDynamicCommand" }.OrderBy(n => n, StringComparer.Ordinal),
                    plugin.Actions.Select(a => a.Name).Where(n => !n.StartsWith("@")).OrderBy(n => n, StringComparer.Ordinal));
                Assert.All(plugin.Actions, a => Assert.Equal(GenericActions.DesktopSuperGroupName, a.SuperGroupName));
                Assert.All(new[] { plugin.Info.Icon16x16, plugin.Info.Icon32x32, plugin.Info.Icon48x48, plugin.Info.Icon256x256 }, i => Assert.True(i.IsValid()));
                plugin.Unload();
            });

            // The service's own actions of another plug-in keep their super group.
            Assert.Null(aurora.Actions.ByName("@None").SuperGroupName);
            // The mixer folders are not offered: CoreAudio's device enumerator cannot be created here.
            Assert.Contains(lines, l => l.Contains("ERROR Can't open volume mixer") && l.Contains("MMDeviceEnumerator..ctor"));
        }

        [Fact]
        public void MediaKeysAndTheMenuBarTapGoThroughTheNativeLayer()
        {
            var plugin = LoadPlugin(new NativeApi(new TestNativeApi()));
            var lines = LineTraceListener.TraceOf(() =>
            {
                foreach (var actionName in new[] { "Windows.PlayPause", "Windows.Stop", "Windows.NextTrack", "Windows.PreviousTrack", "Windows.ActivateMenuBar" })
                {
                    plugin.ExecuteAction(actionName, null, 0);
                }
            });
            plugin.Unload();

            Assert.Equal(new[] { "Key 0xB3", "Key 0xB2", "Key 0xB0", "Key 0xB1", "Key Menu down", "Key Menu up" }, lines.Where(l => l.Contains(" TRACE Key ")).Select(l => l.Substring(l.IndexOf("Key "))));
        }

        [Fact]
        public void SystemVolumeShowsTheDevicesStateAndItsJobsReachCoreAudio()
        {
            var plugin = LoadPlugin(new TestNativeApi());
            var events = new List<String>();
            plugin.ActionStateChanged += (s, e) =>
            {
                lock (events)
                {
                    events.Add(e.ActionName + (e.IsValueChanged ? " value" : " image"));
                }
            };
            var device = ((VolumeMixer)GetField(plugin, "_volumeMixer")).DefaultOutputDevice;

            // The device reports its volume: the value is rounded, the image follows the mute state,
            // and the same state again raises nothing.
            ReportVolume(device, 0.426f, false);
            ControlBusCore.WaitFor(() => events.Count >= 3);
            ReportVolume(device, 0.426f, false);
            Thread.Sleep(200);
            Assert.Equal(new[] { "Windows.SystemVolume image", "Windows.SystemVolume value", "Windows.SystemVolume.Mute image" }, events.OrderBy(e => e, StringComparer.Ordinal));
            Assert.Equal("43", GetAdjustmentValue(plugin));
            Assert.Equal("DefaultWinPlugin/Resources/Actions/SystemVolume.png", GetLibraryImage(plugin, "Windows.SystemVolume.Mute"));
            ReportVolume(device, 0.426f, true);
            Assert.Equal("MUTE", GetAdjustmentValue(plugin));
            Assert.Equal("DefaultWinPlugin/Resources/Actions/SystemVolume_Mute.png", GetLibraryImage(plugin, "Windows.SystemVolume.AdjustmentDefaultImage"));
            Assert.Contains("DefaultWinPlugin.Resources.Actions.SystemVolume_Mute.png", plugin.Assembly.GetManifestResourceNames());

            // The dial, the buttons and the mute toggle reach the endpoint volume, which is not here.
            ReportVolume(device, 0.426f, false);
            var lines = LineTraceListener.TraceOf(() =>
            {
                plugin.ExecuteAction("Windows.SystemVolume", null, 5);
                plugin.ExecuteAction("Windows.SystemVolume.VolumeUp", null, 0);
                plugin.ExecuteAction("Windows.SystemVolume.ToggleMute", null, 0);
            });
            plugin.Unload();

            Assert.Equal(2, lines.Count(l => l.Contains("ERROR Error setting volume for mixer item") && l.Contains("VolumeMixerDevice.SetVolumeInternal")));
            Assert.Contains(lines, l => l.Contains("ERROR Error toggling mute for mixer item") && l.Contains("VolumeMixerDevice.SetMuteInternal"));
        }

        [Fact]
        public void VolumeStepsUnmuteAndClampAndTheDevicesVolumeIsRounded()
        {
            var item = new RecordingMixerItem();
            ReportVolume(item, 0.95f, true);
            Assert.True(item.ChangeVolume(10));
            ReportVolume(item, 1.0f, true);
            Assert.True(item.ChangeVolume(1));
            ReportVolume(item, 0.03f, false);
            Assert.True(item.ChangeVolume(-10));
            Assert.True(item.SetVolume(120));

            Assert.Equal(new[] { "mute False", "volume 1.00", "mute False", "volume 0.00", "volume 1.20" }, item.Calls);

            // 0.456 shows as 46, and above 1.0 as 100.
            ReportVolume(item, 0.456f, false);
            Assert.Equal(46, item.Volume);
            ReportVolume(item, 1.02f, false);
            Assert.Equal(100, item.Volume);
        }

        [Fact]
        public void MixerSingletonOpensForItsFirstUserAndClosesAfterItsLast()
        {
            // CoreAudio cannot be opened here: no instance, and no user counted.
            Assert.Null(VolumeMixerSingleton.GetInstance());
            Assert.Equal(0, GetMixerUsers());

            SetMixerOpen(true);
            var mixer = VolumeMixerSingleton.GetInstance();
            Assert.Same(mixer, VolumeMixerSingleton.GetInstance());
            Assert.Equal(2, GetMixerUsers());
            VolumeMixerSingleton.ReleaseInstance();
            Assert.True((Boolean)GetField(mixer, "_isOpen"));
            VolumeMixerSingleton.ReleaseInstance();
            Assert.False((Boolean)GetField(mixer, "_isOpen"));
            VolumeMixerSingleton.ReleaseInstance();
            Assert.Equal(0, GetMixerUsers());
            SetMixerOpen(false);
        }

        [Fact]
        public void MixerFoldersListTheDefaultDeviceThenSystemSoundsThenApplicationsPerDeviceType()
        {
            SetMixerOpen(true);
            var folder = new VolumeMixerOutputDynamicFolder();
            Assert.True(folder.Load());
            try
            {
                AddSessions(false, "A1", "A2");
                AddSessions(true, "S");
                Func<String, String> name = folder.CreateCommandName;

                var plain = folder.GetButtonPressActionNames(DeviceType.Zalbevan1).ToArray();
                Assert.Equal(new[] { name("out"), name("S") }, plain.Take(2));
                Assert.Equal(new[] { name("A1"), name("A2") }, plain.Skip(2).OrderBy(n => n));

                // On the CT and Live consoles the dials fill 20 places, the default device on the fifth;
                // the buttons fill 24 places.
                var encoders = folder.GetEncoderPressActionNames(DeviceType.Ralvivio0).ToArray();
                Assert.Equal(20, encoders.Length);
                Assert.Equal(new[] { null, name("S"), null, null, name("out") }, encoders.Take(5).Select(n => n == name("A1") || n == name("A2") ? null : n));
                var buttons = folder.GetButtonPressActionNames(DeviceType.ZalbevanLive).ToList();
                Assert.Equal(24, buttons.Count);
                Assert.Equal(new[] { 21, 23 }, new[] { buttons.IndexOf(name("S")), buttons.IndexOf(name("out")) });

                // With more than 20, the list stays in order and the buttons open a gap at the second place.
                AddSessions(false, Enumerable.Range(3, 17).Select(i => "A" + i).ToArray());
                Assert.Equal(21, folder.GetEncoderPressActionNames(DeviceType.ZalbevanCtPrimary).Count());
                buttons = folder.GetButtonPressActionNames(DeviceType.ZalbevanCtPrimary).ToList();
                Assert.Equal(new[] { name("out"), null, name("S") }, buttons.Take(3));
            }
            finally
            {
                ClearSessions();
                folder.Unload();
                SetMixerOpen(false);
            }
        }

        [Fact]
        public void MixerFolderPressAndTurnReachTheSessionsVolume()
        {
            SetMixerOpen(true);
            var plugin = LoadPlugin(new TestNativeApi());
            try
            {
                AddSessions(false, "A1");
                Assert.Equal(new[] { "Buttons|out", "Buttons|A1", "Encoders|out", "Encoders|A1" }, plugin.ListActionParameterValues("VolumeMixerOutputDynamicFolder").Select(p => p.GroupName + "|" + p.Value));
                var lines = LineTraceListener.TraceOf(() =>
                {
                    plugin.ExecuteAction("VolumeMixerOutputDynamicFolder", "A1", 0);
                    plugin.ExecuteAction("VolumeMixerOutputDynamicFolder", "A1", 3);
                });

                Assert.Contains(lines, l => l.Contains("ERROR Error toggling mute for mixer item A1") && l.Contains("VolumeMixerApplication.SetMuteInternal"));
                Assert.Contains(lines, l => l.Contains("ERROR Error setting volume for mixer item A1") && l.Contains("VolumeMixerApplication.SetVolumeInternal"));
            }
            finally
            {
                ClearSessions();
                plugin.Unload();
                // The plug-in's unload leaves its four mixer folders and pages loaded.
                for (var i = 0; i < 4; i++)
                {
                    VolumeMixerSingleton.ReleaseInstance();
                }

                SetMixerOpen(false);
            }
        }

        [Fact]
        public void MixerClosesOnSleepAndOpensAgainOnResume()
        {
            var nativeApi = new TestNativeApi();
            var plugin = LoadPlugin(nativeApi);
            var lines = LineTraceListener.TraceOf(() =>
            {
                nativeApi.SystemPowerModeChanged(false);
                nativeApi.SystemPowerModeChanged(true);
            });
            plugin.Unload();

            Assert.Contains(lines, l => l.Contains("Updating volume mixer [isResumed:False]"));
            Assert.Contains(lines, l => l.Contains("Updating volume mixer [isResumed:True]"));
            Assert.Contains(lines, l => l.Contains("ERROR Can't open volume mixer") && l.Contains("MMDeviceEnumerator..ctor"));
            Assert.Null(nativeApi.SystemPowerModeChanged);
        }

        [Fact]
        public void LockBrightnessAndSettingsReachTheirWindowsCalls()
        {
            var plugin = LoadPlugin(new TestNativeApi());
            try
            {
                Assert.Contains("SystemActions.RunCommand", Assert.ThrowsAny<Exception>(() => plugin.ExecuteAction("Windows.Lock", null, 0)).StackTrace);
                Assert.Contains("MonitorBrightness.SetBrightness", Assert.ThrowsAny<Exception>(() => plugin.ExecuteAction("Windows.DisplayBrightness", null, 0)).StackTrace);
                Assert.Contains("MonitorBrightness.ChangeBrightness", Assert.ThrowsAny<Exception>(() => plugin.ExecuteAction("Windows.Brightness", null, -10)).StackTrace);
                Assert.Contains("WindowsSettingsApplicationDynamicCommand.RunCommand", Assert.ThrowsAny<Exception>(() => plugin.ExecuteAction("WindowsSettingsApplicationDynamicCommand", "ms-settings:display", 0)).StackTrace);

                var lines = LineTraceListener.TraceOf(() =>
                {
                    plugin.ExecuteAction("Windows.Nothing", null, 0);
                    plugin.ExecuteAction("Windows.Nothing", null, 2);
                });
                Assert.Contains(lines, l => l.EndsWith("Windows.RunCommand: unknown command: Windows.Nothing"));
                Assert.Contains(lines, l => l.EndsWith("WindowsPlugin.ApplyAdjustment: unknown adjustment: Windows.Nothing"));
            }
            finally
            {
                plugin.Unload();
            }
        }

        [Fact]
        public void SettingsCommandListsTheCsvItemsUnderTheirCategories()
        {
            var plugin = LoadPlugin(new TestNativeApi());
            var parameters = plugin.ListActionParameterValues("WindowsSettingsApplicationDynamicCommand");
            plugin.Unload();

            Assert.Equal(27, parameters.Length);
            Assert.Equal(new[] { "System", "Devices", "Network & Internet", "Personalization", "Apps", "Accounts", "Time & Language", "Privacy", "Update & Security" }, parameters.Select(p => p.GroupName).Distinct());
            var display = parameters.Single(p => p.Value == "ms-settings:display");
            Assert.Equal(new[] { "Display", "System" }, new[] { display.DisplayName, display.GroupName });
            Assert.True(plugin.Actions.ByName("WindowsSettingsApplicationDynamicCommand").HasParameter);
        }

        [Fact]
        public void TaskSwitcherActivatesTheChosenApplicationAndCloses()
        {
            var plugin = LoadPlugin(new TestNativeApi());
            var processId = Process.GetCurrentProcess().Id.ToString();
            var lines = LineTraceListener.TraceOf(() =>
            {
                plugin.ExecuteAction("TaskSwitcherDynamicFolder", null, 0);
                plugin.ExecuteAction("TaskSwitcherDynamicFolder", "0", 0);
                plugin.ExecuteAction("TaskSwitcherDynamicFolder", processId, 0);
            });
            var parameter = plugin.ListActionParameterValues("TaskSwitcherDynamicFolder").Single(p => p.Value == processId);
            plugin.Unload();

            // This process runs on the test display, so it is listed; no window activates here.
            Assert.Equal(Process.GetCurrentProcess().ProcessName, parameter.DisplayName);
            Assert.Equal(
                new[] { "Folder 'TaskSwitcherDynamicFolder' opened", "Folder 'TaskSwitcherDynamicFolder' has no action '0'", $"Process {processId} has no main window to activate", "Folder 'TaskSwitcherDynamicFolder' closed" },
                lines.Where(l => l.Contains("TaskSwitcherDynamicFolder") || l.Contains("main window")).Select(l => l.Substring(l.IndexOf(' ', l.IndexOf(']') + 2) + 1)));
        }

        //#######################################################################

        private static Object GetField(Object target, String name)
            => target.GetType().BaseType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(target)
               ?? target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        private static void ReportVolume(VolumeMixerItem item, Single volume, Boolean mute)
            => typeof(VolumeMixerItem).GetMethod("UpdateVolumeAndMute", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item, new Object[] { volume, mute, true });

        private static String GetAdjustmentValue(Plugin plugin)
        {
            var arguments = new Object[] { "Windows.SystemVolume", null, null, null };
            Assert.True((Boolean)plugin.GetType().GetMethod("TryGetAdjustmentValue", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, arguments));
            return (String)arguments[3];
        }

        private static String GetLibraryImage(Plugin plugin, String actionName)
        {
            var arguments = new Object[] { actionName, null, null, null };
            Assert.True((Boolean)plugin.GetType().GetMethod("TryGetActionLibraryImage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, arguments));
            return (String)arguments[2];
        }

        private static VolumeMixer GetSingletonMixer()
            => (VolumeMixer)typeof(VolumeMixerSingleton).GetProperty("_instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        private static Int32 GetMixerUsers()
            => (Int32)typeof(VolumeMixerSingleton).GetField("_counter", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>
        /// Marks the shared mixer open, as CoreAudio would leave it; its last release closes it again.
        /// </summary>
        private static void SetMixerOpen(Boolean isOpen)
        {
            var mixer = GetSingletonMixer();
            typeof(VolumeMixer).GetField("_isOpen", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mixer, isOpen);
            typeof(VolumeMixerItem).GetProperty("Id").GetSetMethod(true).Invoke(mixer.DefaultOutputDevice, new Object[] { isOpen ? "out" : null });
        }

        private static ConcurrentDictionaryNoCase<VolumeMixerApplication> GetSessions()
            => (ConcurrentDictionaryNoCase<VolumeMixerApplication>)GetField(GetSingletonMixer().OutputApplications, "_applications");

        private static void AddSessions(Boolean isSystemSounds, params String[] ids)
        {
            foreach (var id in ids)
            {
                GetSessions().TryAdd(id, new VolumeMixerApplication(new AudioSessionControl(new TestSession(id, isSystemSounds))));
            }
        }

        private static void ClearSessions()
        {
            foreach (var application in GetSessions().Values)
            {
                application.Dispose();
            }

            GetSessions().Clear();
        }

        /// <summary>
        /// An application's CoreAudio session as NAudio reads it; its volume is not here.
        /// </summary>
        private sealed class TestSession : IAudioSessionControl2
        {
            private readonly String _id;
            private readonly Boolean _isSystemSounds;

            public TestSession(String id, Boolean isSystemSounds)
            {
                this._id = id;
                this._isSystemSounds = isSystemSounds;
            }

            public Int32 GetState(out AudioSessionState state)
            {
                state = AudioSessionState.AudioSessionStateActive;
                return 0;
            }

            public Int32 GetDisplayName(out String displayName)
            {
                displayName = this._id;
                return 0;
            }

            public Int32 SetDisplayName(String displayName, Guid eventContext) => 0;

            public Int32 GetIconPath(out String iconPath)
            {
                iconPath = "";
                return 0;
            }

            public Int32 SetIconPath(String iconPath, Guid eventContext) => 0;

            public Int32 GetGroupingParam(out Guid groupingId)
            {
                groupingId = Guid.Empty;
                return 0;
            }

            public Int32 SetGroupingParam(Guid groupingId, Guid eventContext) => 0;

            public Int32 RegisterAudioSessionNotification(IAudioSessionEvents client) => 0;

            public Int32 UnregisterAudioSessionNotification(IAudioSessionEvents client) => 0;

            public Int32 GetSessionIdentifier(out String id)
            {
                id = this._id;
                return 0;
            }

            public Int32 GetSessionInstanceIdentifier(out String id)
            {
                id = this._id;
                return 0;
            }

            public Int32 GetProcessId(out UInt32 processId)
            {
                processId = (UInt32)Process.GetCurrentProcess().Id;
                return 0;
            }

            public Int32 IsSystemSoundsSession() => this._isSystemSounds ? 0 : 1;

            public Int32 SetDuckingPreference(Boolean optOut) => 0;
        }

        /// <summary>
        /// A mixer item whose volume and mute calls are recorded.
        /// </summary>
        private sealed class RecordingMixerItem : VolumeMixerItem
        {
            public readonly List<String> Calls = new List<String>();

            public override void Close()
            {
            }

            protected override void SetVolumeInternal(Single volume) => this.Calls.Add("volume " + volume.ToString("0.00", CultureInfo.InvariantCulture));

            protected override void SetMuteInternal(Boolean mute) => this.Calls.Add($"mute {mute}");
        }
    }
}
