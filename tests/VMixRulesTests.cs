namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Xunit;
    using Zalbevan.Stubs;
    using Zalbevan.VMixPlugin;

    /// <summary>
    /// The rules under the vMix plug-in's jobs: how it reads what vMix sends (given here as one read of
    /// the link, without vMix running), the balance step, and the link's failures.
    /// </summary>
    public class VMixRulesTests
    {
        private static VMixPlugin Load()
        {
            var plugin = (VMixPlugin)PluginLoader.Load(Path.Combine(Path.GetDirectoryName(typeof(VMixRulesTests).Assembly.Location), "VMixPlugin.dll"), new TestNativeApi());
            plugin.Load();
            return plugin;
        }

        private static void Receive(VMixPlugin plugin, String text)
        {
            var arguments = Activator.CreateInstance(typeof(SimpleTcp.DataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new Object[] { "127.0.0.1:8099", Encoding.UTF8.GetBytes(text) }, null);
            typeof(VMixPlugin).GetMethod("VMixCommunicationServiceDataReceived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new[] { null, arguments });
        }

        /// <summary>
        /// A plug-in with the state of a fresh mixer (inputs "Camera 1", "Intro Video" and "Blank", preview 1).
        /// </summary>
        private static VMixPlugin LoadWithState()
        {
            var plugin = Load();
            Receive(plugin, new VMixStandIn().GetXml() + "\r\n");
            return plugin;
        }

        [Fact]
        public void OneReadIsSplitIntoItsLinesPastTheXmlHeaderAndItsFlagsAreRead()
        {
            var plugin = Load();
            var changes = new List<String>();
            plugin.ActionStateChanged += (s, e) => changes.Add(e.ActionName);
            var xml = new VMixStandIn().GetXml().Replace("<recording>False</recording>", "<recording>True</recording>");

            Receive(plugin, $"XML {xml.Length + 2}\r\n{xml}\r\nACTS OK MasterVolume 0.0625\r\nACTS OK InputPreview 2 1\r\n");

            Assert.Equal(new[] { "Camera 1", "Intro Video", "Blank" }, plugin.VMixAppState.Inputs.Select(i => i.Title));
            Assert.True(plugin.VMixAppState.Recording);
            Assert.False(plugin.VMixAppState.Streaming);
            Assert.Equal("M", plugin.VMixAppState.Inputs[0].AudioBusses.ToString());
            Assert.Equal(50, plugin.VMixAppState.Audio.Master.Volume, 6);
            Assert.Equal(2, plugin.VMixAppState.Preview);
            Assert.Equal(new[] { "MasterVolume", "InputVolume" }, changes.Distinct());
        }

        [Fact]
        public void ActivatorEventsSetVolumesMutesRoutingPlayAndOverlays()
        {
            var plugin = LoadWithState();
            var state = plugin.VMixAppState;

            Receive(plugin, "ACTS OK BusCVolume 0.0016\r\nACTS OK BusCAudio 0\r\nACTS OK MasterAudio 1\r\nACTS OK InputVolume 1 0.0625\r\n");
            Assert.Equal(20, state.Audio.BusC.Volume, 6);
            Assert.True(state.Audio.BusC.Muted);
            Assert.False(state.Audio.Master.Muted);
            Assert.Equal(50, state.Inputs[0].Volume, 6);

            Receive(plugin, "ACTS OK InputAudio 2 0\r\nACTS OK InputSolo 2 1\r\nACTS OK InputBusGAudio 1 1\r\nACTS OK InputMasterAudio 1 0\r\nACTS OK InputPlaying 2 1\r\n");
            Assert.True(state.Inputs[1].Muted);
            Assert.True(state.Inputs[1].Solo);
            Assert.Equal("G", state.Inputs[0].AudioBusses.ToString());
            Assert.Equal(InputState.Running, state.Inputs[1].State);

            Receive(plugin, "ACTS OK Overlay3 2 1\r\n");
            Assert.Equal(2, state.Overlays[2].InputNumber);
            Receive(plugin, "ACTS OK Overlay3 2 0\r\nACTS OK Input 2 1\r\n");
            Assert.Equal(0, state.Overlays[2].InputNumber);
        }

        [Fact]
        public void ABadLineIsOnlyLoggedAndTheNextOneIsRead()
        {
            var plugin = LoadWithState();
            var lines = LineTraceListener.TraceOf(() => Receive(plugin, "ACTS OK MasterVolume\r\nACTS OK InputVolume 9 0.5\r\nACTS OK BusAVolume 0.0016\r\n"));

            Assert.Equal(2, lines.Count(l => l.Contains("Error processing VMix response")));
            Assert.Equal(100, plugin.VMixAppState.Audio.Master.Volume);
            Assert.Equal(20, plugin.VMixAppState.Audio.BusA.Volume, 6);
        }

        [Fact]
        public void TheStateIsAskedAgainOnlyWhenTheJoinedTitlesDiffer()
        {
            var plugin = Load();
            String Request(String text) => LineTraceListener.TraceOf(() => Receive(plugin, text)).FirstOrDefault(l => l.Contains("send error"));

            // Not linked here, so the request shows as a failed send.
            Assert.NotNull(Request("XMLTEXT OK Camera 1\r\n"));
            Receive(plugin, new VMixStandIn().GetXml() + "\r\n");
            Assert.Null(Request("XMLTEXT OK Camera 1Intro VideoBlank\r\n"));
            Assert.NotNull(Request("XMLTEXT OK Camera 1Intro Video\r\n"));
        }

        [Fact]
        public void BalanceBeforeAnyStateIsOnlyLoggedAndIsClamped()
        {
            var plugin = Load();
            Assert.Contains(LineTraceListener.TraceOf(() => plugin.ExecuteAction("InputBalance", null, 3)), l => l.Contains("VMix ApplyAdjustment error"));
            var arguments = new Object[] { "MasterVolume", null, PluginImageSize.Width90, null };
            Assert.False((Boolean)typeof(VMixPlugin).GetMethod("TryGetActionDisplayName", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, arguments));

            Receive(plugin, new VMixStandIn().GetXml() + "\r\n");
            var input = plugin.VMixAppState.Inputs[0];
            plugin.ExecuteAction("InputBalance", null, 300);
            Assert.Equal(1, input.Balance, 6);
            plugin.ExecuteAction("InputBalance", null, 5);
            Assert.Equal(1, input.Balance, 6);
            plugin.ExecuteAction("InputBalance", null, -1000);
            Assert.Equal(-1, input.Balance, 6);
        }

        [Fact]
        public void TheLinkFailsWhenRefusedOrUnlinkedAndReportsDataAndThePeersClose()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var service = new VMixCommunicationService(port);
            Assert.ThrowsAny<SocketException>(() => service.Connect());
            Assert.Contains(LineTraceListener.TraceOf(() => Assert.ThrowsAny<IOException>(() => service.SendVMixCommand(CommandType.Function, "Fade"))), l => l.Contains("VMixPlugin send error"));

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var events = new List<String>();
            var received = new List<Byte>();
            service.Connected += (s, e) => events.Add("connected " + e.IpPort);
            service.DataReceived += (s, e) => { lock (received) { received.AddRange(e.Data); } };
            service.Disconnected += (s, e) => events.Add("disconnected " + e.IpPort);
            service.Connect();
            using (var peer = listener.AcceptTcpClient())
            {
                var stream = peer.GetStream();
                service.SendVMixCommand(CommandType.XmlText, "vmix/inputs");
                var buffer = new Byte[64];
                Assert.Equal("XMLTEXT vmix/inputs\r\n", Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));

                var data = Encoding.UTF8.GetBytes("ACTS OK MasterVolume 1\r\n");
                stream.Write(data, 0, data.Length);
                VMixSession.WaitFor(() => received.Count == data.Length);
                Assert.Equal(data, received);
            }

            listener.Stop();
            VMixSession.WaitFor(() => events.Count == 2);
            Assert.Equal(new[] { "connected 127.0.0.1:" + port, "disconnected 127.0.0.1:" + port }, events);
        }
    }
}
