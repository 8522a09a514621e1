/*
 * Hosts a loopback WebSocket server on a free port and relays traffic with the client that
 * connects to it. Connect starts the server and returns its port. Each new client session gets its
 * events wired to this service's events. SendUxpCommand serializes commands to JSON and sends them
 * to the most recent session. Disconnect closes that session and stops the server.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    using Newtonsoft.Json;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    public class CommunicationService
    {
        private Client _client;
        private WebSocketServer _server;

        public event EventHandler<UxpMessage> OnMessageReceived;
        public event EventHandler OnDisconnected;
        public event EventHandler<Exception> OnClientError;
        public event EventHandler OnConnected;

        /// <summary>
        /// False until a client session has been created and its socket is in the Open state.
        /// </summary>
        public bool Connected => this._client?.Connected ?? false;

        public int Connect()
        {
            // websocket-sharp doesn't support websocket over IPv6,
            // so we have to use different loopback address
            //  - see https://github.com/sta/websocket-sharp/issues/157
            
            this._server = new WebSocketServer($"ws://127.0.0.1:{FindFreePort()}");
            
            // Runs once for each new session. The handlers are captured as they are at that
            // moment, so subscribe to this service's events before the client connects. Later
            // sessions overwrite _client.
            this._server.AddWebSocketService<Client>(
                "/", client =>
                {
                    // Register for incoming messages
                    client.OnMessageReceived += this.OnMessageReceived;

                    // Register all direct events from the client
                    client.OnDisconnected += this.OnDisconnected;
                    client.OnClientError += this.OnClientError;
                    client.OnConnected += this.OnConnected;

                    this._client = client;
                });

            this._server.Start();
            // Returns the port picked by FindFreePort, which a client needs in order to reach the
            // server.
            return this._server.Port;
        }

        public void Disconnect() 
        {
            // Null-conditional calls make this a no-op when Connect was never called or no client
            // arrived.
            this._client?.Close();
            this._server?.Stop();
        }

        public void SendUxpCommand(string commandName) 
        {
            // Throws if no client has connected yet, or if that client's socket has left the Open
            // state.
            if (!this.IsConnected)
            {
                throw new Exception("Not connected");
            }
            var command = new UxpCommand { Name = commandName };
            this._client.Send(JsonConvert.SerializeObject(command));
        }

        public void SendUxpCommand(UxpCommand command)
        {
            if (!this.IsConnected)
            {
                throw new Exception("Not connected");
            }
            this._client.Send(JsonConvert.SerializeObject(command));
        }

        private bool IsConnected => this._client?.Connected ?? false;

        private static int FindFreePort()
        {
            // Binding to port 0 lets the operating system choose an unused port. The socket is
            // disposed on leaving the block, which frees the port for the server.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// websocket-sharp creates one instance per session and calls its overrides, which turn the
        /// callbacks into events.
        /// </summary>
        private class Client : WebSocketBehavior
        {
            public event EventHandler<UxpMessage> OnMessageReceived;
            public event EventHandler OnDisconnected;
            public event EventHandler<Exception> OnClientError;
            public event EventHandler OnConnected;

            public bool Connected => this.State == WebSocketSharp.WebSocketState.Open;

            public void Send(string message)
            {
                // Exposes the protected base Send to the outer service.
                base.Send(message);
            }

            public void Close()
            {
                this.Context.WebSocket.Close();
            }

            protected override void OnOpen()
            {
                try
                {
                    // Subscriber exceptions are swallowed so they do not propagate into
                    // websocket-sharp's callback.
                    this.OnConnected?.Invoke(this, EventArgs.Empty);
                }
                catch  { } // no op
            }

            protected override void OnClose(CloseEventArgs e)
            {
                try
                {
                    this.OnDisconnected?.Invoke(this, e);
                }
                catch { } // no op
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                try
                {
                    // Malformed JSON throws here and the message is silently dropped.
                    var message = JsonConvert.DeserializeObject<UxpMessage>(e.Data);
                    this.OnMessageReceived?.Invoke(this, message);
                }
                catch { } // no op
            }

            protected override void OnError(ErrorEventArgs e)
            {
                try
                {
                    this.OnClientError?.Invoke(this, e.Exception);
                }
                catch { } // no op
            }
        }
    }
}
