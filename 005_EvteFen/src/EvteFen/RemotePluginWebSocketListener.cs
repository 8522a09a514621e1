/*
 * Handles one websocket-sharp server session for a remote plugin and forwards its text messages to
 * the owning RemotePlugin. SetCallback must run before the session opens, because every handler
 * reads _remotePlugin.Name for tracing. Text frames are parsed as JSON into a
 * RemotePluginWebSocketMessage stamped with the plugin's name. Binary, ping and other frames are
 * only traced. The remaining types are plain carriers for message and event data.
 */
using System;
using Zalbevan;
using WebSocketSharp.Server;
using WebSocketSharp;
using Newtonsoft.Json.Linq;

namespace EvteFen
{
    internal class RemotePluginWebSocketListener : WebSocketBehavior
    {
        /// <summary>
        /// Set only through SetCallback; the listener has no other way to learn which plugin it
        /// serves.
        /// </summary>
        private RemotePlugin _remotePlugin;

        public void SetCallback(RemotePlugin remotePlugin)
        {
            _remotePlugin = remotePlugin;
        }

        protected override void OnOpen()
        {
            Tracer.Trace("RemotePluginWebSocketListener.OnOpen() remotePlugin=" + _remotePlugin.Name + ".");
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Tracer.Trace("RemotePluginWebSocketListener.OnClose() remotePlugin=" + _remotePlugin.Name + " Reason=" + e.Reason + " Code=" + e.Code + " WasClean=" + e.WasClean + ".");
        }

        protected override void OnError(ErrorEventArgs e)
        {
            Tracer.Trace("RemotePluginWebSocketListener.OnError() remotePlugin=" + _remotePlugin.Name + " Message=" + e.Message + " Exception=" + e.Exception?.GetType()?.Name + " Exception.Message=" + e.Exception?.Message + ".");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Text is checked first and is the only frame kind that reaches the plugin.
            if (e.IsText)
            {
                Tracer.Trace("RemotePluginWebSocketListener.OnMessage() remotePlugin=" + _remotePlugin.Name + " message=" + e.Data.GetExtract());

                // A message that fails to parse is logged inside TryParseMessage and then dropped.
                if (this.TryParseMessage(e.Data, out var message))
                {
                    _remotePlugin?.OnMessageReceived(message);
                }
            }
            else if (e.IsBinary)
            {
                // Only the byte count is logged; the payload itself is discarded.
                Tracer.Trace($"RemotePluginWebSocketListener.OnMessage() remotePlugin={_remotePlugin.Name} received {e.RawData.Length} bytes of binary data.");
            }
            else if (e.IsPing)
            {
                Tracer.Trace("RemotePluginWebSocketListener.OnMessage() remotePlugin=" + _remotePlugin.Name + " received Ping.");
            }
            else
            {
                Tracer.Trace("RemotePluginWebSocketListener.OnMessage() remotePlugin=" + _remotePlugin.Name + " ignoring unrecognized message.");
            }
        }

        /// <summary>
        /// PluginName is taken from the connected plugin, not from the JSON. MessageName and
        /// ActionName come from the payload. Invalid JSON returns false with a null message.
        /// </summary>
        private bool TryParseMessage(String json, out RemotePluginWebSocketMessage message)
        {
            try
            {
                message = new RemotePluginWebSocketMessage();
                message.PluginName = _remotePlugin.Name;

                var jObject = JObject.Parse(json);

                message.MessageName = JsonHelpers.ReadString(jObject, "MessageName");
                message.ActionName = JsonHelpers.ReadString(jObject, "ActionName");

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "RemotePluginWebSocketListener.TryParseMessage() failed to parse message");
                message = null;
                return false;
            }
        }
    }

    // *****************************************************************************

    public class RemotePluginWebSocketMessage
    {
        public String PluginName { get; set; }
        public String MessageName { get; set; }
        public String ActionName { get; set; }
    }

    public class RemotePluginWebSocketMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Wraps an already parsed message for event subscribers.
        /// </summary>
        public RemotePluginWebSocketMessageReceivedEventArgs(RemotePluginWebSocketMessage message) => this.Message = message;

        public RemotePluginWebSocketMessage Message { get; }
    }

    // *****************************************************************************

    public class RemotePluginWebSocketEvent     // all events for plugin, optionally filterable by actionName
    {
        public String PluginName { get; set; }
        public String ActionName { get; set; }
        public String EventName { get; set; }
        public String ActionParameter { get; set; }
        public Int32 Diff { get; set; }
    }
}
