namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using Zalbevan.Stubs;

    /// <summary>
    /// The Audition plug-in, loaded as the service loads it while the stand-in application runs under
    /// Audition's process name: its timer connects both links, which reads the mixer channels.
    /// </summary>
    public sealed class AuditionSession : IDisposable
    {
        public readonly AuditionStandIn Application = new AuditionStandIn();
        public readonly Plugin Plugin;

        public AuditionSession()
        {
            this.Application.Start();
            var nativeApi = new TestNativeApi();
            nativeApi.SetProcess("Adobe Audition CC", 1);
            this.Plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "AuditionPlugin.dll"), nativeApi);
            this.Plugin.Load();
            this.WaitFor(() => this.MixerReads == 1, 200);
            Thread.Sleep(300);
        }

        public Int32 MixerReads => this.Application.GetReceivedMessages().Count(m => m.EndsWith("|GetParameters|MixerChannels"));

        public void WaitFor(Func<Boolean> condition, Int32 count = 100) => ControlBusCore.WaitFor(condition, count);

        public void Dispose()
        {
            this.Plugin.Unload();
            this.Application.Dispose();
        }
    }

    public class AuditionPluginTests : IClassFixture<AuditionSession>
    {
        private readonly AuditionSession _session;

        public AuditionPluginTests(AuditionSession session) => this._session = session;

        private AuditionStandIn Application => this._session.Application;

        private Int32 SentCount => this.Application.GetReceivedMessages().Length;

        [Fact]
        public void CepCommandsAreListedFromTheReflectionScriptCachedAndInvoked()
        {
            var commands = this._session.Plugin.ListActionParameterValues("CepCommands");

            Assert.Equal(7, commands.Length);
            var playPause = commands.Single(c => c.Value == "Transport.PlayPause");
            Assert.Equal(("Play Pause", "Transport"), (playPause.DisplayName, playPause.GroupName));
            Assert.Equal("New Multitrack Session", commands.Single(c => c.Value == "File.New_Multitrack_Session").DisplayName);
            Assert.Contains("Edit.Undo", File.ReadAllText(Path.Combine(Helpers.GetZalbevanDataDirectory(), "PluginData", "Audition", "Cache", "CepCommands.txt")));

            // Read once from the application, then from memory.
            Assert.Same(commands, this._session.Plugin.ListActionParameterValues("CepCommands"));
            Assert.Single(this.Application.GetReceivedMessages(), m => m.Contains("COMMAND_"));

            this._session.Plugin.ExecuteAction("CepCommands", "Edit.Undo", 0);
            Assert.Equal("Edit.Undo", this.Application.GetInvokedCommands().Last());
        }

        [Fact]
        public void CommandNamesAreEscapedIntoTheScript()
        {
            this._session.Plugin.ExecuteAction("CepCommands", "It's C:\\dir\r\nnext", 0);
            Assert.Equal("It's C:\\dir\r\nnext", this.Application.GetInvokedCommands().Last());

            this._session.Plugin.ExecuteAction("CepCommands", null, 0);
            Assert.Equal("", this.Application.GetInvokedCommands().Last());
        }

        [Fact]
        public void ToggleTrackPropertyTogglesTheTrackOrTheMaster()
        {
            this._session.Plugin.ExecuteAction("ToggleTrackProperty", "3_mute", 0);
            this._session.Plugin.ExecuteAction("ToggleTrackProperty", "0_solo", 0);
            // The last of the document's eight tracks can be toggled too.
            this._session.Plugin.ExecuteAction("ToggleTrackProperty", "8_mute", 0);

            Assert.True(this.Application.GetTrackProperty(3, "mute"));
            Assert.True(this.Application.GetTrackProperty(0, "solo"));
            Assert.True(this.Application.GetTrackProperty(8, "mute"));
            Assert.Equal(new[] { "3_mute", "0_solo", "8_mute" }, this.Application.GetTrackToggles().Skip(this.Application.GetTrackToggles().Length - 3));

            // Anything but "<number>_<property>" is not sent.
            var sent = this.SentCount;
            this._session.Plugin.ExecuteAction("ToggleTrackProperty", "3", 0);
            this._session.Plugin.ExecuteAction("ToggleTrackProperty", "x_mute", 0);
            Assert.Equal(sent, this.SentCount);
        }

        [Fact]
        public void ToggleChannelStateTogglesTheMixerChannel()
        {
            this._session.Plugin.ExecuteAction("ToggleChannelState", "1_0", 0);
            Assert.True(this.Application.GetTrackProperty(1, "mute"));
            this._session.Plugin.ExecuteAction("ToggleChannelState", "8_2", 0);
            Assert.True(this.Application.GetTrackProperty(0, "armed"));

            // No such channel or state: nothing is sent.
            var sent = this.SentCount;
            this._session.Plugin.ExecuteAction("ToggleChannelState", "9_0", 0);
            this._session.Plugin.ExecuteAction("ToggleChannelState", "0_0", 0);
            this._session.Plugin.ExecuteAction("ToggleChannelState", "1_6", 0);
            this._session.Plugin.ExecuteAction("ToggleChannelState", "1", 0);
            Assert.Equal(sent, this.SentCount);
        }

        [Fact]
        public void FaderTurnsChangeTheChannelVolumeAndTheResetSetsZero()
        {
            this._session.Plugin.ExecuteAction("ChangeChannelFaderValue", "8", 3);
            Assert.Equal(0.3, this.Application.GetVolume(0));
            this._session.Plugin.ExecuteAction("ChangeChannelFaderValue", "2", -5);
            Assert.Equal(-0.5, this.Application.GetVolume(2));

            this._session.Plugin.ExecuteAction("ResetChangeChannelFaderValue", "8", 0);
            Assert.Equal(0.0, this.Application.GetVolume(0));
        }

        [Fact]
        public void TheMixerIsReadAgainOnUpdateAndClearedOnReset()
        {
            var reads = this._session.MixerReads;
            this.Application.SendEvent("UpdateMixerChannels");
            this._session.WaitFor(() => this._session.MixerReads == reads + 1);
            Assert.Equal(reads + 1, this._session.MixerReads);
            Thread.Sleep(300);

            // Until the next update, no channel is known.
            this.Application.SendEvent("ResetMixerChannels");
            Thread.Sleep(300);
            var sent = this.SentCount;
            this._session.Plugin.ExecuteAction("ToggleChannelState", "4_1", 0);
            Assert.Equal(sent, this.SentCount);

            this.Application.SendEvent("UpdateMixerChannels");
            this._session.WaitFor(() => this._session.MixerReads == reads + 2);
            Thread.Sleep(300);
            this._session.Plugin.ExecuteAction("ToggleChannelState", "4_1", 0);
            Assert.True(this.Application.GetTrackProperty(4, "solo"));
        }
    }

    /// <summary>
    /// Admin installation of the Audition payloads, with the application installed in a temporary
    /// program folder: without the payloads it fails and removes what an earlier install left.
    /// </summary>
    public class AuditionInstallTests : IDisposable
    {
        private readonly String _programFiles = Path.Combine(Path.GetTempPath(), "programfiles-" + Guid.NewGuid().ToString("N"));
        private readonly String _previous = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

        public AuditionInstallTests() => Environment.SetEnvironmentVariable("ProgramFiles(x86)", this._programFiles);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", this._previous);
            Directory.Delete(this._programFiles, true);
        }

        [Fact]
        public void InstallAdminRollsBackWithoutPayloadsAndUninstallAdminSucceeds()
        {
            var applicationDirectory = Path.Combine(this._programFiles, "Audition");
            using (var database = new SqliteTestDatabase(Path.Combine(this._programFiles, "Common Files", "Adobe", "caps", "hdpim.db")))
            {
                database.Execute("CREATE TABLE product_installation_info (sapCode, productVersion, processorFamily, status)");
                database.Execute("CREATE TABLE product_installation_meta_info (sapCode, productVersion, processorFamily, name, value)");
                database.Execute("INSERT INTO product_installation_info VALUES (?, ?, ?, ?)", "AUDT", "24.0", "64-bit", 1L);
                database.Execute("INSERT INTO product_installation_meta_info VALUES (?, ?, ?, ?, ?)", "AUDT", "24.0", "64-bit", "InstallDir", applicationDirectory);
            }

            var panelFile = Path.Combine(this._programFiles, "Common Files", "Adobe", "CEP", "extensions", "Zalbevan.Audition", "manifest.xml");
            var controlSurfaceFile = Path.Combine(applicationDirectory, "Plug-Ins", "ControlSurface", "Ralvivio.acsrf");
            void WriteEarlierInstall()
            {
                IoHelpers.WriteTextFile(panelFile, "earlier panel");
                IoHelpers.WriteTextFile(controlSurfaceFile, "earlier plug-in");
            }

            var plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "AuditionPlugin.dll"), new TestNativeApi());

            WriteEarlierInstall();
            Assert.False(plugin.InstallAdmin());
            Assert.False(File.Exists(panelFile));
            Assert.False(File.Exists(controlSurfaceFile));

            WriteEarlierInstall();
            Assert.True(plugin.UninstallAdmin());
            Assert.False(Directory.Exists(Path.GetDirectoryName(panelFile)));
            Assert.False(File.Exists(controlSurfaceFile));
        }
    }
}
