namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using WebSocketSharp;
    using Xunit;
    using Zalbevan.Stubs;

    /// <summary>
    /// The running core with a websocket client on its control bus, the licence server stand-in that
    /// refuses and the Aurora editor stand-in.
    /// </summary>
    public sealed class ControlBusCore : IDisposable
    {
        public readonly AuroraHdrStandIn Editor = new AuroraHdrStandIn();
        public readonly EvteFen EvteFen = new EvteFen(new NativeApi(new TestNativeApi()));
        private readonly LicenseServerStandIn _licenseServer = new LicenseServerStandIn();
        private readonly BlockingCollection<String> _answers = new BlockingCollection<String>();
        private readonly WebSocket _webSocket;

        public ControlBusCore()
        {
            this._licenseServer.Start();
            ZalbevanSettings.Instance.Set("BaseUrl", this._licenseServer.Url, "Cloud");
            this.Editor.Start();
            this.EvteFen.Start();
            WaitFor(() => this.EvteFen.Validator2 != null);

            var port = IoHelpers.ReadTextFile(ControlBusClient.GetPortFileName());
            this._webSocket = new WebSocket($"ws://localhost:{port}/service/control");
            this._webSocket.OnMessage += (s, e) => this._answers.Add(e.Data);
            this._webSocket.Connect();
        }

        public void Dispose()
        {
            this._webSocket.Close();
            this.EvteFen.Stop();
            this.Editor.Dispose();
            this._licenseServer.Dispose();
        }

        public static void WaitFor(Func<Boolean> condition, Int32 count = 100)
        {
            for (var i = 0; i < count && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Sends a request on the control bus and gives its answer.
        /// </summary>
        public String Send(String request)
        {
            this._webSocket.Send(request);
            Assert.True(this._answers.TryTake(out var answer, TimeSpan.FromSeconds(10)), $"no answer to '{request}'");
            return answer;
        }
    }

    public class ControlBusTests : IClassFixture<ControlBusCore>
    {
        private readonly ControlBusCore _core;

        public ControlBusTests(ControlBusCore core) => this._core = core;

        [Fact]
        public void HelpInfoConfigAndPluginCommandsAnswer()
        {
            Assert.StartsWith("The following commands are available: ", this._core.Send("help"));
            Assert.Equal($"Ralvivio Service version {Helpers.ZalbevanSoftwareVersion} ({Helpers.ZalbevanSoftwareType})", this._core.Send("info version"));
            Assert.Equal(Environment.OSVersion.ToString(), this._core.Send("info " + ControlBusClient.CONTROL_INFO_OPERATING_SYSTEM));
            Assert.Matches("^LIB \\w+\nLICENSE Invalid\nVALIDATION_DATE \nVALIDATION_UPDATED \\d{12}", this._core.Send("info validation"));
            Assert.Equal($"Zalbevan Configuration web service:\nREST: {this._core.EvteFen.RestApiPort}, WebSocket: {this._core.EvteFen.WebSocketPort}", this._core.Send("config refresh"));
            Assert.Equal("There are 0 remote plugin(s) loaded", this._core.Send("plugin list"));
        }

        [Fact]
        public void ExecRunsTheActionInTheEditorAsAPressWould()
        {
            Assert.Equal("Action sent", this._core.Send("exec Zalbevan.Plugins.Aurora.Undo"));
            Assert.Equal("Action sent", this._core.Send("exec Zalbevan.Plugins.Aurora.Exposure 2"));
            ControlBusCore.WaitFor(() => this._core.Editor.GetReceivedLines().Length >= 2);
            Assert.Equal(new[] { "{\"type\":\"command\",\"name\":\"Undo\"}", "{\"type\":\"adjustments\",\"name\":\"Exposure\",\"deltaValue\":\"2\"}" }, this._core.Editor.GetReceivedLines().Take(2));
        }

        [Fact]
        public void ExecReachesADynamicCommandBeforeThePluginsOwnAndSendsKeys()
        {
            var lines = new List<String>();
            var listener = new LineTraceListener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Equal("Action sent", this._core.Send("exec Zalbevan.Plugins.RoutingTest.Greet;you"));
                Assert.Equal("Action sent", this._core.Send("exec Zalbevan.Plugins.RoutingTest.Keys"));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains(lines, l => l.EndsWith("RoutingTest dynamic command Greet you"));
            Assert.DoesNotContain(lines, l => l.EndsWith("RoutingTest own command Greet"));
            Assert.Contains(lines, l => l.EndsWith("RoutingTest own command Keys"));
            Assert.Contains(lines, l => l.EndsWith("Key Control+Shift+VK_Z"));
        }

        [Fact]
        public void UnknownCommandsAndInvalidActionsAnswerErrors()
        {
            Assert.Equal("Error: Unknown command restart now.", this._core.Send("restart now"));
            Assert.Equal("Error: Unknown command nothing.", this._core.Send("info nothing"));
            Assert.Equal("Invalid action format", this._core.Send("exec Aurora.Undo"));
            Assert.Equal("Invalid action format", this._core.Send("exec Zalbevan.Plugins.Aurora"));
        }
    }

    /// <summary>
    /// Collects the lines traced while it is among the trace listeners.
    /// </summary>
    internal sealed class LineTraceListener : TraceListener
    {
        private readonly List<String> _lines;

        public LineTraceListener(List<String> lines) => this._lines = lines;

        /// <summary>
        /// The trace lines written while the action runs.
        /// </summary>
        public static List<String> TraceOf(Action action)
        {
            var lines = new List<String>();
            var listener = new LineTraceListener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            return lines;
        }

        public override void Write(String message)
        {
        }

        public override void WriteLine(String message)
        {
            lock (this._lines)
            {
                this._lines.Add(message);
            }
        }
    }
}
