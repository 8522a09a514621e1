/*
 * Hosts one WebSocketSharp server on a port chosen by NetworkHelpers.GetFreeTcpPort for remote
 * plugins. Start must succeed before AddPluginHandler or RemovePluginHandler, which register each
 * plugin's listener under a path built from its name. Stop clears the server so Start can run
 * again, and Dispose calls Stop. Outgoing events go as raw strings to every session on every
 * registered path, and incoming messages come back through OnMessageReceived, which raises
 * MessageReceived with the plugin as the sender.
 */
using System;
using WebSocketSharp.Server;

namespace EvteFen
{
    public class RemotePluginWebSocketServer : IDisposable
    {
        /// <summary>
        /// Reports 0 while no server exists, for example before Start or after Stop.
        /// </summary>
        public int Port => this._webSocketServer?.Port ?? 0;

        public event EventHandler<RemotePluginWebSocketMessageReceivedEventArgs> MessageReceived;

        public bool Start()
        {
            // Start RemotePluginWebSocketServer
            try
            {
                Tracer.Trace("Starting RemotePluginWebSocketServer...");

                // A second Start is refused instead of replacing the running server.
                if (this._webSocketServer != null)
                {
                    Tracer.Error($"Port {this.Port} already assigned for RemotePluginWebSocketServer");
                    return false;
                }

                var requestedPort = NetworkHelpers.GetFreeTcpPort();
                // A returned 0 is treated as meaning no free port.
                if (requestedPort == 0)
                {
                    Tracer.Error("No free port found for RemotePluginWebSocketServer");
                    return false;
                }
                Tracer.Trace($"Starting RemotePluginWebSocketServer on port {this.Port} (requested port was {requestedPort})");
                this._webSocketServer = new WebSocketServer(requestedPort);
                this._webSocketServer.Log.EnableTraces();
                this._webSocketServer.Start();

                Tracer.Trace("Starting RemotePluginWebSocketServer...SUCCESS");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "RemotePluginWebSocketServer.Start()");
                // Clearing the field after a failed start lets a later Start try again.
                this._webSocketServer = null;
                return false;
            }
        }

        public void Stop()
        {
            // Stop RemotePluginWebSocketServer
            try
            {
                if (this._webSocketServer != null)
                {
                    Tracer.Trace($"Stopping RemotePluginWebSocketServer on port {this.Port}");
                    this._webSocketServer.Stop();
                    this._webSocketServer = null;
                    Tracer.Trace("Stopping RemotePluginWebSocketServer...ALREADY STOPPED");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "RemotePluginWebSocketServer.Stop()");
                // The field is cleared even when stopping throws, so the instance can be started
                // again.
                this._webSocketServer = null;
            }
        }

        public void AddPluginHandler(RemotePlugin remotePlugin)
        {
            var path = this.GetPluginHandlePath(remotePlugin.Name);
            // Needs a started server. WebSocketSharp runs this initializer for each listener it
            // creates on the path, binding that listener to this plugin.
            this._webSocketServer.AddWebSocketService<RemotePluginWebSocketListener>(path,
                listener => { listener.SetCallback(remotePlugin); });
        }

        public void RemovePluginHandler(RemotePlugin remotePlugin)
        {
            var path = this.GetPluginHandlePath(remotePlugin.Name);
            this._webSocketServer.RemoveWebSocketService(path);
        }

        /// <summary>
        /// For example, plugin "Foo" maps to "/zalbevan/plugins/Foo"; Add and Remove build the same
        /// path from the name, so removal finds the registered service.
        /// </summary>
        internal string GetPluginHandlePath(string pluginName) => "/zalbevan/plugins/" + pluginName;

        internal void OnMessageReceived(RemotePlugin remotePlugin, RemotePluginWebSocketMessage message)
        {
            this.MessageReceived?.Invoke(remotePlugin, new RemotePluginWebSocketMessageReceivedEventArgs(message));
        }

        public void SendEvent(string message)
        {
            try
            {
                // The null-conditional checks make this do nothing when no server is running or no
                // services are registered.
                if (this._webSocketServer?.WebSocketServices?.Count > 0)
                {
                    foreach (var host in this._webSocketServer.WebSocketServices.Hosts)
                    {
                        foreach (var session in host.Sessions.Sessions)
                        {
                            // Every session on every host gets the same text; if one send throws,
                            // the loop ends, the remaining sessions get nothing and the error is
                            // logged.
                            session.Context.WebSocket.Send(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"RemotePluginWebSocketServer.SendEvent(), Port:{this.Port}");
            }
        }

        private WebSocketServer _webSocketServer = null;
        private bool _disposed;

        /// <summary>
        /// Only the first call does any work: with disposing true it stops a running server, and
        /// with false it only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (this._webSocketServer != null)
                    { this.Stop(); }
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
