namespace Zalbevan.ServiceWebSocket
{
    using System;
    using System.Net;
    using System.Text;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    /// <summary>
    /// A websocket server of the service at one path on a free localhost port. A text message is a
    /// request whose answer (ProcessMessage) goes back to the client; a binary message is an event,
    /// text in the server's encoding that gets no answer (ProcessEvent).
    /// </summary>
    public abstract class ServiceWebSocketServer
    {
        private readonly Encoding _encoding;
        private WebSocketServer _webSocketServer;

        protected ServiceWebSocketServer(INativeApi nativeApi, EvteFen evteFen, Encoding encoding)
        {
            this.NativeApi = nativeApi;
            this.EvteFen = evteFen;
            this._encoding = encoding;
        }

        protected INativeApi NativeApi { get; }

        protected EvteFen EvteFen { get; }

        /// <summary>
        /// 0 while the server is not running.
        /// </summary>
        public Int32 Port => this._webSocketServer?.Port ?? 0;

        public abstract Boolean Start();

        public abstract void Stop();

        protected abstract void ProcessEvent(String message);

        protected abstract String ProcessMessage(String message);

        protected Boolean StartServer(String path, String name, String eventName)
        {
            if (this._webSocketServer != null)
            {
                Tracer.Warning($"{name} is already running on port {this.Port}");
                return true;
            }

            var port = NetworkHelpers.GetFreeTcpPort();
            var webSocketServer = new WebSocketServer(IPAddress.Loopback, port);
            webSocketServer.Log.Output = (data, file) => Tracer.Warning($"{name}: {data.Message}");
            webSocketServer.AddWebSocketService<Listener>(path, listener => listener.Init(this, name, eventName));
            webSocketServer.Start();
            if (!webSocketServer.IsListening)
            {
                return false;
            }

            this._webSocketServer = webSocketServer;
            Tracer.Trace($"{name} listens on ws://localhost:{port}{path}");
            return true;
        }

        protected void StopServer()
        {
            this._webSocketServer?.Stop();
            this._webSocketServer = null;
        }

        private class Listener : WebSocketBehavior
        {
            private ServiceWebSocketServer _server;
            private String _name;
            private String _eventName;

            public void Init(ServiceWebSocketServer server, String name, String eventName)
            {
                this._server = server;
                this._name = name;
                this._eventName = eventName;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                try
                {
                    if (e.IsText)
                    {
                        var answer = this._server.ProcessMessage(e.Data);
                        if (answer != null)
                        {
                            this.Send(answer);
                        }
                    }
                    else if (e.IsBinary)
                    {
                        var message = this._server._encoding.GetString(e.RawData);
                        Tracer.Trace($"{this._eventName}: {message}");
                        this._server.ProcessEvent(message);
                    }
                }
                catch (Exception ex)
                {
                    // The client waits for an answer to each request, so a failed one is answered too.
                    Tracer.Error(ex, $"{this._name}: cannot process '{e.Data}'");
                    if (e.IsText)
                    {
                        this.Send("Error: " + ex.Message);
                    }
                }
            }
        }
    }
}
