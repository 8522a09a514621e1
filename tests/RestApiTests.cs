namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The core as the service starts it, with the plug-ins built beside it, on the real native layer.
    /// </summary>
    public sealed class RunningCore : IDisposable
    {
        public readonly EvteFen EvteFen = new EvteFen(new NativeApi(new TestNativeApi()));

        public RunningCore()
        {
            // Other plug-ins are built beside Aurora: it is made the last current one, which the core picks.
            ZalbevanSettings.Instance.Set("LastCurrentPlugin", "Aurora");
            this.EvteFen.Start();
            // The port is chosen before the host starts listening on it.
            for (var i = 0; i < 200 && !this.Answers(); i++)
            {
                Thread.Sleep(50);
            }
        }

        private Boolean Answers()
        {
            try
            {
                using (new System.Net.Sockets.TcpClient("localhost", this.EvteFen.RestApiPort))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose() => this.EvteFen.Stop();

        /// <summary>
        /// Sends a request to the REST host; gives the status code and the body.
        /// </summary>
        public (HttpStatusCode Status, String Body) Request(String method, String path, String body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{this.EvteFen.RestApiPort}{path}");
            request.Method = method;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                response = errorResponse;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (response.StatusCode, reader.ReadToEnd());
            }
        }
    }

    public class RestApiTests : IClassFixture<RunningCore>
    {
        private readonly RunningCore _core;

        public RestApiTests(RunningCore core) => this._core = core;

        [Fact]
        public void ApplicationAndPluginRoutesAnswerFromTheRunningCore()
        {
            Assert.Equal((HttpStatusCode.OK, $"\"{this._core.EvteFen.Version}\""), this._core.Request("GET", "/api/application/version"));
            Assert.Contains("\"Aurora\"", this._core.Request("GET", "/api/plugins").Body);
            Assert.Contains("\"supportedDevices\":\"Zalbevan1\"", this._core.Request("GET", "/api/plugins/Aurora/?details").Body);
            Assert.Equal((HttpStatusCode.OK, "[\"Edit\",\"Layers\"]"), this._core.Request("GET", "/api/plugins/@current/modes"));
            Assert.Equal((HttpStatusCode.OK, "\"Edit\""), this._core.Request("GET", "/api/plugins/aurora/modes/@current"));
            Assert.Equal((HttpStatusCode.OK, $"[\"{this._core.EvteFen.DeviceManager.GetLastSeenDevice().ToString().ToLower()}\"]"), this._core.Request("GET", "/api/devices"));
            Assert.Equal((HttpStatusCode.OK, "Undo\nRedo\n"), this._core.Request("POST", "/api/application/translate", "Undo\nRedo"));
        }

        [Fact]
        public void AButtonActionSetThroughTheLayoutRoutesIsReadBack()
        {
            const String Control = "/api/layouts/button/action?device=Zalbevan1&plugin=Aurora&pluginmode=Edit&pluginsubmode=Edit&control=Fn1";

            Assert.Equal(HttpStatusCode.OK, this._core.Request("PUT", Control, "{\"actionName\":\"Undo\"}").Status);

            var read = this._core.Request("GET", Control);
            Assert.Equal(HttpStatusCode.OK, read.Status);
            Assert.Contains("\"actionName\":\"Undo\"", read.Body);
            Assert.Equal("Undo", this._core.EvteFen.LayoutManager.GetActionForControl(DeviceType.Zalbevan1, "Aurora", "Edit", null, new DeviceControl(DeviceControlCode.Fn1, DeviceControlModifier.None, DeviceControlType.Button)).ActionName);
        }

        [Fact]
        public void BadRequestsAndUnknownRoutesAreRefused()
        {
            // The control is missing, and the layout routes refuse the request.
            Assert.Equal(HttpStatusCode.BadRequest, this._core.Request("GET", "/api/layouts/button/action?device=Zalbevan1&plugin=Aurora&pluginmode=Edit&pluginsubmode=Edit").Status);
            Assert.Equal(HttpStatusCode.NotFound, this._core.Request("GET", "/api/nothing").Status);
        }
    }
}
