// Stand-in for Streamlabs OBS, the streaming app, which is not here. The plug-in of 008 finds it by its
// processes named "Streamlabs OBS" (it connects once more than four run: this one and the helper
// processes that it starts with the same runtime, so run it under a copy of the Mono runtime of that
// name, README) and drives it by JSON-RPC lines on the app's named pipe "slobs" (under Mono the Unix
// socket /tmp/CoreFxPipe_slobs). It keeps scenes with their items, sources with their audio and
// filters, the stream, recording and replay buffer status, the studio mode and an alert queue; it
// answers each request from that state and prints it, and sends events, on its own changes and for
// typed lines, to the connections that subscribed. Input lines: "event NAME [ARG0 [ARG1...]]",
// "alert TEXT", "state", "quit"; it ends on "quit" or at the end of its input.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class StreamlabsStandIn
    {
        /// <summary>
        /// Arguments: [pipe name] [--helpers N]; "--helper" runs a helper process, which waits for the
        /// end of its input (the main process holds it).
        /// </summary>
        public static void Main(String[] args)
        {
            if (args.Contains("--helper"))
            {
                while (Console.In.ReadLine() != null)
                {
                }

                return;
            }

            var helperCount = args.SkipWhile(a => a != "--helpers").Skip(1).Select(Int32.Parse).DefaultIfEmpty(4).First();
            var pipeName = args.TakeWhile(a => a != "--helpers").FirstOrDefault() ?? "slobs";
            var helpers = Enumerable.Range(0, helperCount).Select(i => StartHelper()).ToList();
            var app = new StreamlabsApp();
            new Thread(() => Serve(app, pipeName)) { IsBackground = true, Name = "Pipe server" }.Start();
            Console.WriteLine($"Streamlabs stand-in serving pipe '{pipeName}', {helpers.Count} helper processes: {String.Join(" ", helpers.Select(h => h.Id))}");

            String line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Trim().Split(new[] { ' ' }, 4);
                switch (words[0])
                {
                    case "event" when words.Length > 1:
                        app.SendEvent(words[1], words.Length > 2 ? words[2] : null, words.Length > 3 ? words[3] : null);
                        break;
                    case "alert" when words.Length > 1:
                        app.AddAlert(line.Trim().Substring(6));
                        break;
                    case "state":
                        app.PrintState();
                        break;
                    case "":
                        break;
                    default:
                        Console.WriteLine($"Unknown command '{line}'");
                        break;
                }
            }

            foreach (var helper in helpers)
            {
                helper.StandardInput.Close();
            }
        }

        /// <summary>
        /// Starts this program again as a helper process under the same runtime.
        /// </summary>
        private static Process StartHelper()
        {
            var runtime = Process.GetCurrentProcess().MainModule.FileName;
            var program = typeof(StreamlabsStandIn).Assembly.Location;
            var startInfo = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo(runtime, $"\"{program}\" --helper")
                : new ProcessStartInfo(program, "--helper");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Serves each connection on a thread of its own: every line is a request (or a batch) and is
        /// answered with one line, but for notifications, which get no answer. The next instance of the
        /// pipe waits before a connection is handed over, so that the pipe stays open between them.
        /// </summary>
        private static void Serve(StreamlabsApp app, String pipeName)
        {
            var next = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            while (true)
            {
                var pipe = next;
                pipe.WaitForConnection();
                next = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                new Thread(() =>
                {
                    var connection = new Connection(pipe);
                    try
                    {
                        for (var line = connection.Reader.ReadLine(); line != null; line = connection.Reader.ReadLine())
                        {
                            foreach (var answer in app.Answer(line, connection))
                            {
                                connection.Send(answer);
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                    finally
                    {
                        app.Forget(connection);
                        pipe.Dispose();
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// A client's connection and the resources whose events it subscribed to.
    /// </summary>
    public class Connection
    {
        private readonly StreamWriter writer;

        public Connection(Stream stream)
        {
            this.Reader = new StreamReader(stream, new UTF8Encoding(false));
            this.writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public StreamReader Reader { get; }

        public HashSet<String> Subscriptions { get; } = new HashSet<String>();

        public void Send(String line)
        {
            lock (this.writer)
            {
                this.writer.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// The app's state and the methods that the plug-in calls on it.
    /// </summary>
    public class StreamlabsApp
    {
        private readonly Object stateLock = new Object();
        private readonly List<Connection> subscribers = new List<Connection>();

        private readonly Dictionary<String, JObject> sources = new Dictionary<String, JObject>();
        private readonly List<Scene> scenes = new List<Scene>();
        private readonly List<String> alerts = new List<String>();
        private String activeSceneId;
        private String streamingStatus = "offline";
        private String recordingStatus = "offline";
        private DateTime recordingStartTime = DateTime.Now;
        private String replayBufferStatus = "offline";
        private Int32 savedReplays;
        private Boolean studioMode;
        private Int32 transitions;
        private Boolean alertsPaused;
        private Boolean alertSoundsMuted;

        public StreamlabsApp()
        {
            this.AddSource("camera", "Camera", false);
            this.AddSource("game", "Game", true);
            this.AddSource("overlay", "Overlay", false);
            this.AddSource("music", "Music", true);
            this.AddSource("desktop_audio", "Desktop Audio", true);
            this.AddSource("mic", "Mic/Aux", true);
            this.scenes.Add(new Scene("scene_main", "Main", new[] { "camera", "game", "overlay", "music" }.Select(id => this.sources[id])));
            this.scenes.Add(new Scene("scene_chat", "Chatting", new[] { "camera", "overlay", "music" }.Select(id => this.sources[id])));
            this.scenes.Add(new Scene("scene_brb", "Be Right Back", new[] { "overlay", "music" }.Select(id => this.sources[id])));
            this.activeSceneId = "scene_main";
            this.alerts.Add("Follower: Tester");
        }

        /// <summary>
        /// The answers to a line: one for a request, an array for a batch, one each for requests
        /// joined by commas; notifications (no id) get none.
        /// </summary>
        public IEnumerable<String> Answer(String line, Connection connection)
        {
            JArray requests;
            Boolean isBatch;
            try
            {
                isBatch = line.TrimStart().StartsWith("[");
                requests = isBatch ? JArray.Parse(line) : JArray.Parse("[" + line + "]");
            }
            catch (JsonReaderException)
            {
                Console.WriteLine($"Not JSON: {line}");
                return new[] { Error(null, -32700, "Parse error").ToString(Formatting.None) };
            }

            var answers = requests.OfType<JObject>().Select(request => this.Answer(request, connection)).Where(a => a != null).ToList();
            return isBatch ? new[] { new JArray(answers).ToString(Formatting.None) } : answers.Select(a => a.ToString(Formatting.None));
        }

        public void Forget(Connection connection)
        {
            lock (this.subscribers)
            {
                this.subscribers.Remove(connection);
            }
        }

        public void AddAlert(String text)
        {
            lock (this.stateLock)
            {
                this.alerts.Add(text);
                Console.WriteLine($"Alert queued: {text} ({this.alerts.Count} queued)");
            }
        }

        /// <summary>
        /// Sends an event to every connection that subscribed, with its arguments as the data's name and id.
        /// </summary>
        public void SendEvent(String name, String arg0, String arg1)
        {
            var data = new JObject { ["name"] = arg0 };
            if (arg1 != null)
            {
                data["id"] = arg1;
            }

            var message = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["result"] = new JObject { ["_type"] = "SensorInput", ["method"] = "statusChange", ["resource"] = name, ["data"] = data },
            }.ToString(Formatting.None);
            List<Connection> connections;
            lock (this.subscribers)
            {
                connections = this.subscribers.ToList();
            }

            Console.WriteLine($"Event {name} {arg0} {arg1} to {connections.Count} subscribers");
            foreach (var connection in connections)
            {
                try
                {
                    connection.Send(message);
                }
                catch (IOException)
                {
                    this.Forget(connection);
                }
            }
        }

        public void PrintState()
        {
            lock (this.stateLock)
            {
                Console.WriteLine($"Streaming {this.streamingStatus}, recording {this.recordingStatus}, replay buffer {this.replayBufferStatus} ({this.savedReplays} saved), studio mode {this.studioMode} ({this.transitions} transitions)");
                Console.WriteLine($"Active scene {this.activeSceneId}; alerts {(this.alertsPaused ? "paused" : "running")}, sounds {(this.alertSoundsMuted ? "muted" : "on")}, queued: {String.Join(" | ", this.alerts)}");
                foreach (var scene in this.scenes)
                {
                    Console.WriteLine($"Scene {scene.Id} '{scene.Name}': " + String.Join(", ", scene.Items.Select(i => $"{i.Value<String>("sceneItemId")} {i.Value<String>("name")} visible {i.Value<Boolean>("visible")} opacity {i.Value<Double>("opacity")}")));
                }

                foreach (var source in this.sources.Values)
                {
                    Console.WriteLine($"Source {source.Value<String>("sourceId")} '{source.Value<String>("name")}': muted {source.Value<Boolean>("muted")} deflection {source.Value<Double>("deflection")}, filter opacity {source["filter"].Value<Double>("opacity")}");
                }
            }
        }

        //#######################################################################

        private JObject Answer(JObject request, Connection connection)
        {
            var id = request["id"];
            var method = request.Value<String>("method");
            var resource = request["params"]?.Value<String>("resource");
            var args = request["params"]?["args"] as JArray ?? new JArray();
            Console.WriteLine($"Request {method} {resource} {args.ToString(Formatting.None)}" + (id == null ? " (notification)" : ""));

            if (method == "unsubscribe" || method == "subscribe" || id == null)
            {
                lock (this.subscribers)
                {
                    if (method == "unsubscribe")
                    {
                        connection.Subscriptions.Remove(resource);
                    }
                    else
                    {
                        connection.Subscriptions.Add(resource);
                    }

                    this.subscribers.Remove(connection);
                    if (connection.Subscriptions.Count > 0)
                    {
                        this.subscribers.Add(connection);
                    }
                }

                return id == null ? null : Result(id, new JObject { ["_type"] = "SUBSCRIPTION", ["resourceId"] = resource });
            }

            var events = new List<String[]>();
            JToken result;
            lock (this.stateLock)
            {
                result = this.Call(method, resource, args, events);
            }

            foreach (var e in events)
            {
                this.SendEvent(e[0], e[1], e.Length > 2 ? e[2] : null);
            }

            return result == null ? Error(id, -32601, $"No method '{method}' on '{resource}'") : Result(id, result);
        }

        /// <summary>
        /// Runs a method on the state; null when the resource has no such method.
        /// </summary>
        private JToken Call(String method, String resource, JArray args, List<String[]> events)
        {
            switch (method + " " + resource)
            {
                case "getModel ScenesService":
                    return new JArray(this.scenes.Select(s => new JObject
                    {
                        ["id"] = s.Id,
                        ["name"] = s.Name,
                        ["resourceId"] = $"Scene[\"{s.Id}\"]",
                        ["visible"] = s.Id == this.activeSceneId,
                        ["nodes"] = new JArray(s.Items.Select(i => i.DeepClone())),
                    }));
                case "getModel StreamingService":
                    return new JObject
                    {
                        ["streamingStatus"] = this.streamingStatus,
                        ["recordingStatus"] = this.recordingStatus,
                        ["recordingStatusTime"] = this.recordingStartTime.ToString("o"),
                        ["replayBufferStatus"] = this.replayBufferStatus,
                    };
                case "getModel TransitionsService":
                    return new JObject { ["studioMode"] = this.studioMode };
                case "getItems SceneItemModelService":
                    var scene = this.scenes.FirstOrDefault(s => s.Id == args.Value<String>(0));
                    var audio = (scene?.Items.Select(i => this.sources[i.Value<String>("sourceId")]) ?? Enumerable.Empty<JObject>())
                        .Concat(new[] { this.sources["desktop_audio"], this.sources["mic"] })
                        .Where(s => s.Value<Boolean>("audio"));
                    return new JArray(audio.Select(s => new JObject { ["resourceId"] = s["resourceId"], ["name"] = s["name"] }));
                case "makeSceneActive ScenesService":
                    var active = this.scenes.FirstOrDefault(s => s.Id == args.Value<String>(0));
                    if (active == null)
                    {
                        return false;
                    }

                    this.activeSceneId = active.Id;
                    Console.WriteLine($"Active scene {active.Id} '{active.Name}'");
                    events.Add(new[] { "scene_visibility_changed", active.Id, active.Name });
                    return true;
                case "toggleStreaming StreamingService":
                    this.streamingStatus = this.streamingStatus == "offline" ? "live" : "offline";
                    Console.WriteLine($"Streaming {this.streamingStatus}");
                    events.Add(new[] { "streaming_status_changed", this.streamingStatus });
                    return true;
                case "toggleRecording StreamingService":
                    this.recordingStatus = this.recordingStatus == "offline" ? "recording" : "offline";
                    this.recordingStartTime = DateTime.Now;
                    Console.WriteLine($"Recording {this.recordingStatus}");
                    events.Add(new[] { "recording_status_changed", this.recordingStatus });
                    return true;
                case "startReplayBuffer StreamingService":
                case "stopReplayBuffer StreamingService":
                    this.replayBufferStatus = method.StartsWith("start") ? "running" : "offline";
                    Console.WriteLine($"Replay buffer {this.replayBufferStatus}");
                    events.Add(new[] { "replay_buffer_status_changed", this.replayBufferStatus });
                    return true;
                case "saveReplay StreamingService":
                    if (this.replayBufferStatus == "running")
                    {
                        this.savedReplays++;
                    }

                    Console.WriteLine($"Replay {(this.replayBufferStatus == "running" ? "saved" : "not saved, the replay buffer is off")} ({this.savedReplays} saved)");
                    return this.replayBufferStatus == "running";
                case "enableStudioMode TransitionsService":
                case "disableStudioMode TransitionsService":
                    this.studioMode = method.StartsWith("enable");
                    Console.WriteLine($"Studio mode {this.studioMode}");
                    events.Add(new[] { "studio_mode_switched", this.studioMode.ToString() });
                    events.Add(new[] { "studio_mode_read", this.studioMode.ToString() });
                    return true;
                case "executeStudioModeTransition TransitionsService":
                    if (this.studioMode)
                    {
                        this.transitions++;
                    }

                    Console.WriteLine($"Transition {(this.studioMode ? "made" : "not made, studio mode is off")} ({this.transitions} made)");
                    return this.studioMode;
                case "toggleMute AlertModelService":
                    this.alertsPaused = !this.alertsPaused;
                    Console.WriteLine($"Alerts {(this.alertsPaused ? "paused" : "running")}");
                    return true;
                case "skipAlert AlertModelService":
                    var skipped = this.alerts.FirstOrDefault();
                    this.alerts.Remove(skipped);
                    Console.WriteLine($"Alert skipped: {skipped ?? "none"} ({this.alerts.Count} queued)");
                    return skipped != null;
                case "toggleMute SoundModelService":
                    this.alertSoundsMuted = !this.alertSoundsMuted;
                    Console.WriteLine($"Alert sounds {(this.alertSoundsMuted ? "muted" : "on")}");
                    return true;
            }

            return this.CallOnModel(method, resource, args, events);
        }

        /// <summary>
        /// The methods of an audio source, a filter or a scene item; null for an unknown resource or method.
        /// </summary>
        private JToken CallOnModel(String method, String resource, JArray args, List<String[]> events)
        {
            var source = this.sources.Values.FirstOrDefault(s => s.Value<String>("resourceId") == resource);
            var filter = this.sources.Values.Select(s => (JObject)s["filter"]).FirstOrDefault(f => f.Value<String>("resourceId") == resource);
            var scene = this.FindItem(resource, out var item);
            var model = source ?? filter ?? item;
            if (model == null)
            {
                return null;
            }

            switch (method)
            {
                case "getModel":
                    return model.DeepClone();
                case "setMuted" when source != null:
                    source["muted"] = args.Value<Boolean>(0);
                    Console.WriteLine($"Source {source["sourceId"]} muted {source["muted"]}");
                    return true;
                case "setDeflection" when source != null:
                    source["deflection"] = args.Value<Double>(0);
                    Console.WriteLine($"Source {source["sourceId"]} deflection {source["deflection"]}");
                    return true;
                case "setOpacity" when source == null:
                    model["opacity"] = args.Value<Double>(0);
                    Console.WriteLine($"{resource} opacity {model["opacity"]}");
                    return true;
                case "setVisibility" when item != null:
                    item["visible"] = args.Value<Boolean>(0);
                    Console.WriteLine($"Item {item["sceneItemId"]} ({item["name"]}) of {scene.Id} visible {item["visible"]}");
                    events.Add(new[] { "scene_item_visibility_changed", $"{scene.Id},{item["sceneItemId"]},{item["sourceId"]},{item["visible"]}" });
                    return true;
            }

            return null;
        }

        /// <summary>
        /// The item that a resource "-scene_id=S,scene_item_id=I,item_id=X-" names, and its scene.
        /// </summary>
        private Scene FindItem(String resource, out JObject item)
        {
            item = null;
            if (resource == null || !resource.StartsWith("-scene_id="))
            {
                return null;
            }

            var ids = resource.Trim('-').Split(',').Select(p => p.Substring(p.IndexOf('=') + 1)).ToArray();
            var scene = this.scenes.FirstOrDefault(s => s.Id == ids[0]);
            item = scene?.Items.FirstOrDefault(i => i.Value<String>("sceneItemId") == ids[1] && i.Value<String>("sourceId") == ids[2]);
            return item == null ? null : scene;
        }

        private void AddSource(String id, String name, Boolean audio)
        {
            this.sources[id] = new JObject
            {
                ["sourceId"] = id,
                ["name"] = name,
                ["resourceId"] = $"AudioSource[{id}]",
                ["audio"] = audio,
                ["muted"] = false,
                ["deflection"] = 50.0,
                ["filter"] = new JObject { ["resourceId"] = $"Filter[{id}]", ["name"] = "Color Correction", ["opacity"] = 100.0 },
            };
        }

        private static JObject Result(JToken id, JToken result) => new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

        private static JObject Error(JToken id, Int32 code, String message)
            => new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = code, ["message"] = message } };

        /// <summary>
        /// A scene and its items, each of a source.
        /// </summary>
        private class Scene
        {
            private static Int32 lastItemId;

            public Scene(String id, String name, IEnumerable<JObject> sources)
            {
                this.Id = id;
                this.Name = name;
                this.Items = sources.Select(source => new JObject
                {
                    ["sceneItemId"] = "item_" + ++lastItemId,
                    ["sourceId"] = source["sourceId"],
                    ["name"] = source["name"],
                    ["visible"] = true,
                    ["opacity"] = 100.0,
                    ["sceneNodeType"] = "item",
                }).ToList();
            }

            public String Id { get; }

            public String Name { get; }

            public List<JObject> Items { get; }
        }
    }
}
