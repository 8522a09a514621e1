// Stands in for the OBSWebsocketDotNet library, which is not served as a package: the client side of the
// obs-websocket 4.x protocol (JSON requests with "request-type" and "message-id", answers with "status",
// events with "update-type", the SHA-256 challenge when authentication is on) over WebSocketSharp, with
// only the members that the OBS Studio plug-in (007) calls. Written from those callers.
namespace OBSWebsocketDotNet
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using OBSWebsocketDotNet.Types;

    using WebSocketSharp;

    public delegate void SceneItemVisibilityChangedCallback(OBSWebsocket sender, String sceneName, String itemName, Boolean isVisible);

    public delegate void SceneItemUpdateCallback(OBSWebsocket sender, String sceneName, String itemName);

    public delegate void SourceMuteStateChangedCallback(OBSWebsocket sender, String sourceName, Boolean muted);

    public delegate void SourceVolumeChangedCallback(OBSWebsocket sender, String sourceName, Single volume);

    /// <summary>
    /// An error answer of obs-websocket, or no answer at all.
    /// </summary>
    public class ErrorResponseException : Exception
    {
        public ErrorResponseException(String message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// obs-websocket refused the password.
    /// </summary>
    public class AuthFailureException : Exception
    {
        public AuthFailureException()
            : base("Authentication failed")
        {
        }
    }

    /// <summary>
    /// A connection to obs-websocket 4.x. Requests wait for their answer; events are raised one after the
    /// other on a thread of their own, so that their handlers can send requests.
    /// </summary>
    public class OBSWebsocket
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

        private readonly ConcurrentDictionary<String, TaskCompletionSource<JObject>> _requests = new ConcurrentDictionary<String, TaskCompletionSource<JObject>>();
        private readonly BlockingCollection<Action> _events = new BlockingCollection<Action>();
        private WebSocket _webSocket;
        private Int32 _messageId;

        public OBSWebsocket()
        {
            new Thread(this.RaiseEvents) { IsBackground = true, Name = "OBSWebsocket events" }.Start();
        }

        /// <summary>
        /// OBS closed the connection (not raised by Disconnect).
        /// </summary>
        public event EventHandler Disconnected;

        public event SceneItemVisibilityChangedCallback SceneItemVisibilityChanged;

        public event SceneItemUpdateCallback SceneItemAdded;

        public event SceneItemUpdateCallback SceneItemRemoved;

        /// <summary>
        /// A scene was added, removed or renamed.
        /// </summary>
        public event EventHandler ScenesChanged;

        public event SourceMuteStateChangedCallback SourceMuteStateChanged;

        public event SourceVolumeChangedCallback SourceVolumeChanged;

        public Boolean IsConnected => this._webSocket?.ReadyState == WebSocketState.Open;

        /// <summary>
        /// Connects to obs-websocket at the url ("ws://host:port") and answers its challenge with the
        /// password when it asks for one. Throws AuthFailureException when it refuses the password and
        /// ErrorResponseException when it cannot be reached.
        /// </summary>
        public void Connect(String url, String password)
        {
            this.Disconnect();

            var webSocket = new WebSocket(url);
            webSocket.Log.Output = (data, file) => { };
            webSocket.OnMessage += this.OnMessage;
            webSocket.Connect();
            if (webSocket.ReadyState != WebSocketState.Open)
            {
                throw new ErrorResponseException("Cannot connect to " + url);
            }

            webSocket.OnClose += this.OnClose;
            this._webSocket = webSocket;

            var authInfo = this.SendRequest("GetAuthRequired");
            if (authInfo.Value<Boolean>("authRequired"))
            {
                // secret = base64(sha256(password + salt)); answer = base64(sha256(secret + challenge))
                var secret = HashEncode((password ?? "") + authInfo.Value<String>("salt"));
                try
                {
                    this.SendRequest("Authenticate", new JObject { ["auth"] = HashEncode(secret + authInfo.Value<String>("challenge")) });
                }
                catch (ErrorResponseException)
                {
                    this.Disconnect();
                    throw new AuthFailureException();
                }
            }
        }

        public void Disconnect()
        {
            var webSocket = this._webSocket;
            this._webSocket = null;
            if (webSocket != null)
            {
                webSocket.OnClose -= this.OnClose;
                webSocket.Close();
            }
        }

        /// <summary>
        /// The scenes of the current scene collection with their items.
        /// </summary>
        public List<OBSScene> ListScenes()
            => this.SendRequest("GetSceneList")["scenes"].Select(scene => new OBSScene
            {
                Name = scene.Value<String>("name"),
                Items = scene["sources"].Select(item => new SceneItem
                {
                    ID = item.Value<Int32>("id"),
                    SourceName = item.Value<String>("name"),
                    InternalType = item.Value<String>("type"),
                }).ToList(),
            }).ToList();

        /// <summary>
        /// The source types that OBS knows, with their capabilities.
        /// </summary>
        public List<SourceTypeInfo> GetSourceTypesList()
            => this.SendRequest("GetSourceTypesList")["types"].Select(type => new SourceTypeInfo
            {
                TypeID = type.Value<String>("typeId"),
                HasAudio = type["caps"]?.Value<Boolean>("hasAudio") ?? false,
            }).ToList();

        public VolumeInfo GetVolume(String sourceName)
        {
            var response = this.SendRequest("GetVolume", new JObject { ["source"] = sourceName });
            return new VolumeInfo { Volume = response.Value<Single>("volume"), Muted = response.Value<Boolean>("muted") };
        }

        /// <summary>
        /// Sets the volume of the source, a factor from 0 to 1.
        /// </summary>
        public void SetVolume(String sourceName, Single volume) => this.SendRequest("SetVolume", new JObject { ["source"] = sourceName, ["volume"] = volume });

        public void ToggleMute(String sourceName) => this.SendRequest("ToggleMute", new JObject { ["source"] = sourceName });

        public SceneItemProperties GetSceneItemProperties(String itemName, String sceneName)
        {
            var response = this.SendRequest("GetSceneItemProperties", new JObject { ["scene-name"] = sceneName, ["item"] = itemName });
            return new SceneItemProperties
            {
                ItemName = response.Value<String>("name"),
                Position = new SceneItemPointInfo { X = response["position"]?.Value<Double>("x") ?? 0, Y = response["position"]?.Value<Double>("y") ?? 0 },
                Scale = new SceneItemPointInfo { X = response["scale"]?.Value<Double>("x") ?? 1, Y = response["scale"]?.Value<Double>("y") ?? 1 },
                Visible = response.Value<Boolean>("visible"),
            };
        }

        /// <summary>
        /// Shows or hides the item of the scene.
        /// </summary>
        public void SetSourceRender(String itemName, Boolean visible, String sceneName)
            => this.SendRequest("SetSceneItemRender", new JObject { ["scene-name"] = sceneName, ["source"] = itemName, ["render"] = visible });

        //#######################################################################

        private JObject SendRequest(String requestType, JObject fields = null)
        {
            var webSocket = this._webSocket;
            if (webSocket == null)
            {
                throw new ErrorResponseException("Not connected to obs-websocket");
            }

            var messageId = Interlocked.Increment(ref this._messageId).ToString(CultureInfo.InvariantCulture);
            var request = fields ?? new JObject();
            request["request-type"] = requestType;
            request["message-id"] = messageId;

            var answer = new TaskCompletionSource<JObject>();
            this._requests[messageId] = answer;
            try
            {
                webSocket.Send(request.ToString(Formatting.None));
                if (!answer.Task.Wait(RequestTimeout))
                {
                    throw new ErrorResponseException("No answer to " + requestType);
                }
            }
            finally
            {
                this._requests.TryRemove(messageId, out _);
            }

            var response = answer.Task.Result;
            if (response.Value<String>("status") != "ok")
            {
                throw new ErrorResponseException(response.Value<String>("error"));
            }

            return response;
        }

        private void OnMessage(Object sender, MessageEventArgs e)
        {
            JObject message;
            try
            {
                message = JObject.Parse(e.Data);
            }
            catch (JsonException)
            {
                return;
            }

            if (message.Value<String>("message-id") is String messageId && this._requests.TryGetValue(messageId, out var answer))
            {
                answer.TrySetResult(message);
            }
            else if (message.Value<String>("update-type") is String updateType)
            {
                this._events.Add(() => this.RaiseEvent(updateType, message));
            }
        }

        private void OnClose(Object sender, CloseEventArgs e)
        {
            this._webSocket = null;
            foreach (var answer in this._requests.Values)
            {
                answer.TrySetResult(new JObject { ["status"] = "error", ["error"] = "Connection closed" });
            }

            this._events.Add(() => this.Disconnected?.Invoke(this, EventArgs.Empty));
        }

        private void RaiseEvent(String updateType, JObject message)
        {
            switch (updateType)
            {
                case "SceneItemVisibilityChanged":
                    this.SceneItemVisibilityChanged?.Invoke(this, message.Value<String>("scene-name"), message.Value<String>("item-name"), message.Value<Boolean>("item-visible"));
                    break;
                case "SceneItemAdded":
                    this.SceneItemAdded?.Invoke(this, message.Value<String>("scene-name"), message.Value<String>("item-name"));
                    break;
                case "SceneItemRemoved":
                    this.SceneItemRemoved?.Invoke(this, message.Value<String>("scene-name"), message.Value<String>("item-name"));
                    break;
                case "ScenesChanged":
                    this.ScenesChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case "SourceMuteStateChanged":
                    this.SourceMuteStateChanged?.Invoke(this, message.Value<String>("sourceName"), message.Value<Boolean>("muted"));
                    break;
                case "SourceVolumeChanged":
                    this.SourceVolumeChanged?.Invoke(this, message.Value<String>("sourceName"), message.Value<Single>("volume"));
                    break;
            }
        }

        private void RaiseEvents()
        {
            foreach (var raise in this._events.GetConsumingEnumerable())
            {
                try
                {
                    raise();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("OBSWebsocket: an event handler failed: " + ex);
                }
            }
        }

        private static String HashEncode(String text)
        {
            using (var sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
