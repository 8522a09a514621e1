namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Xunit;
    using Zalbevan.AuditionPlugin;

    /// <summary>
    /// The rules under the Audition plug-in's jobs: the mixer lines it keeps, the command list it
    /// parses, its parameter lists and the "id|text" framing of its link.
    /// </summary>
    public class AuditionRulesTests : IDisposable
    {
        private readonly String _directory = Path.Combine(Path.GetTempPath(), "audition-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => IoHelpers.DeleteDirectory(this._directory);

        private static Plugin LoadPlugin()
        {
            var plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(typeof(AuditionRulesTests).Assembly.Location), "AuditionPlugin.dll"), new TestNativeApi());
            plugin.Load();
            return plugin;
        }

        [Fact]
        public void MixerUpdateKeepsTheValidLinesOfTheSevenChannelsAndTheMaster()
        {
            var lines = new[]
            {
                "0|10|Track 1|1,0,0,0,0,0|-3.5|0|0|2|-10|-12",
                "1|11|Short|0,0",
                "2|12|Bad states|1,0,0|0|0|0|0",
                "3|13|Bad meter|0,0,0,0,0,0|0|0|0|2|x|-1",
                "4|14|Meter count|0,0,0,0,0,0|0|0|0|2|-1",
                "5|15|Bad volume|0,0,0,0,0,0|loud|0|0|0",
                "-1|99|Master|0,0,0,0,0,0|0|0|0|0",
                "7|17|Track 8|0,0,0,0,0,0|0|0|0|0",
            };
            using (var peer = new LinkPeer(Path.Combine(this._directory, "socket.port"), request => request == "GetParameters|MixerChannels" ? String.Join("\r\n", lines) : "1"))
            using (var connection = new PluginCommunication())
            {
                connection.Init(peer.PortFilePath);
                var mixerChannels = new MixerChannels();
                mixerChannels.Init(connection);
                mixerChannels.Update();

                for (var channel = 1; channel <= 8; channel++)
                {
                    mixerChannels.ToggleChannelState(channel + "_0");
                }

                // Channel 4 is kept with its bad meter read as 0; the master is channel 8; index 7 is dropped.
                Assert.Equal(new[] { "GetParameters|MixerChannels", "MixerSuite|ToggleChannelState|10|0", "MixerSuite|ToggleChannelState|13|0", "MixerSuite|ToggleChannelState|99|0" }, peer.GetRequests());
            }
        }

        [Fact]
        public void CepCommandLinesOfThreeFieldsGiveTheCommandWithItsGroup()
        {
            var cacheFile = Path.Combine(Helpers.GetZalbevanDataDirectory(), "PluginData", "Audition", "Cache", "CepCommands.txt");
            IoHelpers.WriteTextFile(cacheFile, "COMMAND_A|Edit.Undo_Last|Undoes\nCOMMAND_B|PlayPause|Plays\r\n COMMAND_C|.Hidden|Hides \nCOMMAND_D|MultiTrack.NewSession|New\nbad line\na|b|c|d\n");
            var plugin = LoadPlugin();
            try
            {
                // Without the application, the cache file is read.
                var commands = plugin.ListActionParameterValues("CepCommands");

                Assert.Equal(
                    new[] { ("Edit.Undo_Last", "Undo Last", "Edit"), ("PlayPause", "PlayPause", "CEP Commands"), (".Hidden", ".Hidden", "CEP Commands"), ("MultiTrack.NewSession", "New Session", "Multi Track") },
                    commands.Select(c => (c.Value, c.DisplayName, c.GroupName)));
            }
            finally
            {
                plugin.Unload();
                File.Delete(cacheFile);
            }
        }

        [Fact]
        public void TheParameterListsCoverTheSevenChannelsAndTheMaster()
        {
            var plugin = LoadPlugin();
            try
            {
                var trackProperties = plugin.ListActionParameterValues("ToggleTrackProperty");
                Assert.Equal(40, trackProperties.Length);
                Assert.Equal(new[] { "0_armed", "1_armed", "7_armed", "0_mute" }, new[] { 0, 1, 7, 8 }.Select(i => trackProperties[i].Value));
                Assert.Equal("Toggle master track 'Visible' property", trackProperties[32].DisplayName);

                var channelStates = plugin.ListActionParameterValues("ToggleChannelState");
                Assert.Equal(48, channelStates.Length);
                Assert.Equal(("8_5", "Toggle Master Channel Pre-render State"), (channelStates[47].Value, channelStates[47].DisplayName));

                var faders = plugin.ListActionParameterValues("ChangeChannelFaderValue");
                Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8" }, faders.Select(p => p.Value));
                Assert.Equal("Change Master Channel Volume", faders[7].DisplayName);

                Assert.Empty(plugin.ListActionParameterValues("Unknown"));
            }
            finally
            {
                plugin.Unload();
            }
        }

        [Fact]
        public void TheLinkPairsRepliesByIdAndRaisesIdZeroAsEvent()
        {
            using (var peer = new LinkPeer(Path.Combine(this._directory, "socket.port"), request => request.StartsWith("Ask") ? request.ToLower() : null))
            using (var connection = new PluginCommunication())
            {
                var events = new List<String>();
                connection.EventReceived += (s, e) => events.Add(e.Message);
                connection.Init(peer.PortFilePath);

                Assert.Equal("ask|one", connection.SendAndReceive("Ask|One", 2000));
                Assert.Equal("ask two", connection.SendAndReceive("Ask two", 2000));
                connection.Send("Tell");

                // A reply of another id, or without one, answers nothing.
                peer.Write("99|late");
                Thread.Sleep(100);
                peer.Write("no id");
                Thread.Sleep(100);
                Assert.Equal("", connection.SendAndReceive("Silent", 300));

                peer.Write("0|UpdateMixerChannels");
                for (var i = 0; i < 40 && events.Count == 0; i++)
                {
                    Thread.Sleep(50);
                }

                Assert.Equal(new[] { "UpdateMixerChannels" }, events);
                Assert.Equal(new[] { "1|Ask|One", "2|Ask two", "0|Tell", "3|Silent" }, peer.GetLines());
            }
        }
    }

    /// <summary>
    /// Test helper: the application's end of a link, on a free loopback port named in a port file. It
    /// records each line and answers a request (id above 0) with what the answer function gives, unless null.
    /// </summary>
    internal sealed class LinkPeer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<String> _lines = new List<String>();
        private readonly Func<String, String> _answer;
        private NetworkStream _stream;

        public LinkPeer(String portFilePath, Func<String, String> answer)
        {
            this.PortFilePath = portFilePath;
            this._answer = answer;
            this._listener.Start();
            IoHelpers.WriteTextFile(portFilePath, ((IPEndPoint)this._listener.LocalEndpoint).Port.ToString());
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public String PortFilePath { get; }

        public String[] GetLines()
        {
            lock (this._lines)
            {
                return this._lines.ToArray();
            }
        }

        /// <summary>
        /// The text of the lines, without their ids.
        /// </summary>
        public String[] GetRequests() => this.GetLines().Select(l => l.Substring(l.IndexOf('|') + 1)).ToArray();

        public void Write(String message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            this._stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => this._listener.Stop();

        private void Serve()
        {
            try
            {
                this._stream = this._listener.AcceptTcpClient().GetStream();
                var reader = new StreamReader(this._stream, Encoding.UTF8);
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (this._lines)
                    {
                        this._lines.Add(line);
                    }

                    var separator = line.IndexOf('|');
                    var reply = this._answer(line.Substring(separator + 1));
                    if (line.Substring(0, separator) != "0" && reply != null)
                    {
                        this.Write(line.Substring(0, separator) + "|" + reply);
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }
    }
}
