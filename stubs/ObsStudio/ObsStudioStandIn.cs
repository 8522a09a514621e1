// Stand-in for OBS Studio with its obs-websocket 4.x plug-in, which are not here: a websocket server on
// localhost (port 4444 unless told otherwise) that answers the OBS Studio plug-in's (007) requests from
// its own scenes, items and sources (visibility, mute, volume), asks for the SHA-256 challenge when it has
// a password, prints each request, and sends events when its state changes, by a request or a typed line.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    public class ObsStudioStandIn : IDisposable
    {
        public const Int32 DefaultPort = 4444;

        /// <summary>
        /// The source types it knows, and whether their sources have audio.
        /// </summary>
        private static readonly Dictionary<String, Boolean> SourceTypes = new Dictionary<String, Boolean>
        {
            ["image_source"] = false,
            ["text_gdiplus"] = false,
            ["wasapi_input_capture"] = true,
            ["ffmpeg_source"] = true,
        };

        private readonly Object _lock = new Object();
        private readonly List<Scene> _scenes = new List<Scene>();
        private readonly Dictionary<String, Source> _sources = new Dictionary<String, Source>();
        private readonly List<String> _requests = new List<String>();
        private readonly String _password;
        private readonly String _salt = NewRandomText();
        private readonly WebSocketServer _server;

        /// <summary>
        /// With a password, clients must answer its challenge before their requests are served.
        /// </summary>
        public ObsStudioStandIn(Int32 port = DefaultPort, String password = null)
        {
            this.Port = port;
            this._password = password;
            this._server = new WebSocketServer(IPAddress.Loopback, port);
            this._server.Log.Output = (data, file) => { };
            this._server.AddWebSocketService<Session>("/", session => session.StandIn = this);
        }

        public Int32 Port { get; }

        /// <summary>
        /// Each request received and each event sent, as JSON.
        /// </summary>
        public event Action<String> MessageLogged;

        public void Start() => this._server.Start();

        public void Dispose() => this._server.Stop();

        public String[] GetRequests()
        {
            lock (this._requests)
            {
                return this._requests.ToArray();
            }
        }

        //#######################################################################

        /// <summary>
        /// Adds an item showing the source (made with the type when new) to the scene (made when new).
        /// </summary>
        public void AddItem(String itemName, String sceneName, String sourceType)
        {
            lock (this._lock)
            {
                var scene = this._scenes.FirstOrDefault(s => s.Name == sceneName);
                if (scene == null)
                {
                    scene = new Scene { Name = sceneName };
                    this._scenes.Add(scene);
                }

                if (!this._sources.ContainsKey(itemName))
                {
                    this._sources[itemName] = new Source { Type = sourceType };
                }

                scene.Items.Add(new Item { Id = scene.Items.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1, SourceName = itemName });
            }

            this.SendEvent("SceneItemAdded", new JObject { ["scene-name"] = sceneName, ["item-name"] = itemName });
        }

        public Boolean RemoveItem(String itemName, String sceneName)
        {
            lock (this._lock)
            {
                var item = this.FindItem(itemName, sceneName);
                if (item == null)
                {
                    return false;
                }

                this._scenes.First(s => s.Name == sceneName).Items.Remove(item);
            }

            this.SendEvent("SceneItemRemoved", new JObject { ["scene-name"] = sceneName, ["item-name"] = itemName });
            return true;
        }

        public Boolean SetVisible(String itemName, String sceneName, Boolean visible)
        {
            lock (this._lock)
            {
                var item = this.FindItem(itemName, sceneName);
                if (item == null)
                {
                    return false;
                }

                item.Visible = visible;
            }

            this.SendEvent("SceneItemVisibilityChanged", new JObject { ["scene-name"] = sceneName, ["item-name"] = itemName, ["item-visible"] = visible });
            return true;
        }

        public Boolean SetMuted(String sourceName, Boolean muted)
        {
            lock (this._lock)
            {
                if (!this._sources.TryGetValue(sourceName, out var source))
                {
                    return false;
                }

                source.Muted = muted;
            }

            this.SendEvent("SourceMuteStateChanged", new JObject { ["sourceName"] = sourceName, ["muted"] = muted });
            return true;
        }

        public Boolean SetVolume(String sourceName, Single volume)
        {
            lock (this._lock)
            {
                if (!this._sources.TryGetValue(sourceName, out var source) || volume < 0 || volume > 1)
                {
                    return false;
                }

                source.Volume = volume;
            }

            this.SendEvent("SourceVolumeChanged", new JObject { ["sourceName"] = sourceName, ["volume"] = volume });
            return true;
        }

        public Boolean? IsVisible(String itemName, String sceneName)
        {
            lock (this._lock)
            {
                return this.FindItem(itemName, sceneName)?.Visible;
            }
        }

        public Boolean? IsMuted(String sourceName)
        {
            lock (this._lock)
            {
                return this._sources.TryGetValue(sourceName, out var source) ? source.Muted : (Boolean?)null;
            }
        }

        public Single? GetVolume(String sourceName)
        {
            lock (this._lock)
            {
                return this._sources.TryGetValue(sourceName, out var source) ? source.Volume : (Single?)null;
            }
        }

        /// <summary>
        /// Runs a typed line: hide|show ITEM SCENE, mute|unmute SOURCE, volume SOURCE 0..1,
        /// add ITEM SCENE TYPE, remove ITEM SCENE; names with spaces go in double quotes. False when
        /// the line is unknown or names nothing it has.
        /// </summary>
        public Boolean RunLine(String line)
        {
            var words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
            switch (words.FirstOrDefault() + "/" + words.Length)
            {
                case "hide/3":
                case "show/3":
                    return this.SetVisible(words[1], words[2], words[0] == "show");
                case "mute/2":
                case "unmute/2":
                    return this.SetMuted(words[1], words[0] == "mute");
                case "volume/3":
                    return Single.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var volume) && this.SetVolume(words[1], volume);
                case "add/4":
                    this.AddItem(words[1], words[2], words[3]);
                    return true;
                case "remove/3":
                    return this.RemoveItem(words[1], words[2]);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes OBS's global.ini and its profile's basic.ini, with this port and whether a password is
        /// asked, where the plug-in looks off Windows (~/Library/Application Support/obs-studio); gives that folder.
        /// </summary>
        public String Configure()
        {
            var directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library", "Application Support", "obs-studio");
            var profileDirectoryPath = Path.Combine(directoryPath, "basic", "profiles", "Untitled");
            Directory.CreateDirectory(profileDirectoryPath);
            File.WriteAllText(Path.Combine(directoryPath, "global.ini"), "[General]\nLanguage=en-US\n\n[Basic]\nProfile=Untitled\nProfileDir=Untitled\n");
            File.WriteAllText(Path.Combine(profileDirectoryPath, "basic.ini"),
                $"[General]\nName=Untitled\n\n[WebsocketAPI]\nServerEnabled=true\nServerPort={this.Port}\nAuthRequired={(this._password != null ? "true" : "false")}\n");
            return directoryPath;
        }

        //#######################################################################

        private Item FindItem(String itemName, String sceneName)
            => this._scenes.FirstOrDefault(s => s.Name == sceneName)?.Items.FirstOrDefault(i => i.SourceName == itemName);

        private JObject Answer(Session session, JObject request)
        {
            var requestType = request.Value<String>("request-type");
            if (requestType == "GetAuthRequired")
            {
                return this._password == null ? new JObject { ["authRequired"] = false }
                    : new JObject { ["authRequired"] = true, ["challenge"] = session.Challenge, ["salt"] = this._salt };
            }

            if (requestType == "Authenticate")
            {
                var secret = HashEncode(this._password + this._salt);
                session.IsAuthenticated = this._password == null || request.Value<String>("auth") == HashEncode(secret + session.Challenge);
                return session.IsAuthenticated ? new JObject() : Error("Authentication Failed.");
            }

            if (this._password != null && !session.IsAuthenticated)
            {
                return Error("Not Authenticated");
            }

            var sourceName = request.Value<String>("source");
            var sceneName = request.Value<String>("scene-name");
            switch (requestType)
            {
                case "SetVolume":
                    return this.GetVolume(sourceName ?? "") == null ? Error("specified source doesn't exist")
                        : this.SetVolume(sourceName, request.Value<Single>("volume")) ? new JObject() : Error("volume out of range");
                case "ToggleMute":
                    return this.IsMuted(sourceName ?? "") is Boolean muted && this.SetMuted(sourceName, !muted) ? new JObject() : Error("specified source doesn't exist");
                case "SetSceneItemRender":
                    return this.SetVisible(sourceName, sceneName, request.Value<Boolean>("render")) ? new JObject() : Error("specified scene item doesn't exist");
            }

            lock (this._lock)
            {
                var source = this._sources.TryGetValue(sourceName ?? "", out var s) ? s : null;
                var item = this.FindItem(request.Value<String>("item"), sceneName);
                switch (requestType)
                {
                    case "GetSceneList":
                        return new JObject
                        {
                            ["current-scene"] = this._scenes.FirstOrDefault()?.Name,
                            ["scenes"] = new JArray(this._scenes.Select(scene => new JObject
                            {
                                ["name"] = scene.Name,
                                ["sources"] = new JArray(scene.Items.Select(i => new JObject
                                {
                                    ["id"] = i.Id,
                                    ["name"] = i.SourceName,
                                    ["type"] = this._sources[i.SourceName].Type,
                                    ["render"] = i.Visible,
                                })),
                            })),
                        };
                    case "GetSourceTypesList":
                        return new JObject
                        {
                            ["types"] = new JArray(SourceTypes.Select(t => new JObject
                            {
                                ["typeId"] = t.Key,
                                ["type"] = "input",
                                ["caps"] = new JObject { ["hasAudio"] = t.Value },
                            })),
                        };
                    case "GetVolume":
                        return source == null ? Error("specified source doesn't exist")
                            : new JObject { ["name"] = sourceName, ["volume"] = source.Volume, ["muted"] = source.Muted };
                    case "GetSceneItemProperties":
                        return item == null ? Error("specified scene item doesn't exist") : new JObject
                        {
                            ["name"] = item.SourceName,
                            ["itemId"] = item.Id,
                            ["position"] = new JObject { ["x"] = 0.0, ["y"] = 0.0 },
                            ["scale"] = new JObject { ["x"] = 1.0, ["y"] = 1.0 },
                            ["visible"] = item.Visible,
                        };
                    default:
                        return Error("invalid request type");
                }
            }
        }

        private void SendEvent(String updateType, JObject fields)
        {
            fields["update-type"] = updateType;
            var text = fields.ToString(Formatting.None);
            this.MessageLogged?.Invoke("event " + text);
            if (this._server.IsListening)
            {
                this._server.WebSocketServices["/"].Sessions.Broadcast(text);
            }
        }

        private static JObject Error(String error) => new JObject { ["status"] = "error", ["error"] = error };

        private static String HashEncode(String text)
        {
            using (var sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static String NewRandomText() => Convert.ToBase64String(Guid.NewGuid().ToByteArray());

        private class Scene
        {
            public String Name;
            public readonly List<Item> Items = new List<Item>();
        }

        private class Item
        {
            public Int32 Id;
            public String SourceName;
            public Boolean Visible = true;
        }

        private class Source
        {
            public String Type;
            public Boolean Muted;
            public Single Volume = 1;
        }

        private class Session : WebSocketBehavior
        {
            public ObsStudioStandIn StandIn;
            public readonly String Challenge = NewRandomText();
            public Boolean IsAuthenticated;

            protected override void OnMessage(MessageEventArgs e)
            {
                this.StandIn.MessageLogged?.Invoke(e.Data);
                lock (this.StandIn._requests)
                {
                    this.StandIn._requests.Add(e.Data);
                }

                var request = JObject.Parse(e.Data);
                var answer = this.StandIn.Answer(this, request);
                answer["message-id"] = request.Value<String>("message-id");
                if (answer["status"] == null)
                {
                    answer["status"] = "ok";
                }

                this.Send(answer.ToString(Formatting.None));
            }
        }

        //#######################################################################

        /// <summary>
        /// Run from a shell: [--configure] [--port N] [--password P]. Serves its own two scenes, prints
        /// each request and event, runs typed lines (see RunLine) and ends at the end of its input or "quit".
        /// </summary>
        public static void Main(String[] args)
        {
            var port = args.SkipWhile(a => a != "--port").Skip(1).Select(Int32.Parse).DefaultIfEmpty(DefaultPort).First();
            var password = args.SkipWhile(a => a != "--password").Skip(1).FirstOrDefault();
            using (var standIn = new ObsStudioStandIn(port, password))
            {
                standIn.AddItem("Logo", "Main", "image_source");
                standIn.AddItem("Title", "Main", "text_gdiplus");
                standIn.AddItem("Mic", "Main", "wasapi_input_capture");
                standIn.AddItem("Music", "Main", "ffmpeg_source");
                standIn.AddItem("Logo", "Break", "image_source");
                standIn.AddItem("Music", "Break", "ffmpeg_source");
                standIn.SetVolume("Mic", 0.8f);
                standIn.SetVolume("Music", 0.5f);
                if (args.Contains("--configure"))
                {
                    Console.WriteLine("Wrote the OBS settings in " + standIn.Configure());
                }

                standIn.MessageLogged += Console.WriteLine;
                standIn.Start();
                Console.WriteLine("OBS Studio stand-in (obs-websocket 4.x) listening on ws://localhost:" + port);
                String line;
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    if (line.Trim().Length > 0 && !standIn.RunLine(line))
                    {
                        Console.WriteLine("Unknown: " + line);
                    }
                }
            }
        }
    }
}
