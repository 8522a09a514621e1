// Stand-in for Adobe Audition, which is not here: it serves the application's side of the two
// loopback links of the Audition plug-in (002), the control-surface plug-in and the CEP panel (both
// Audition payloads that are not in the repo). Each link has a port file in
// Zalbevan/PluginData/Audition of the local application data folder ("socket.port", "cep.port") and
// carries "id|text" messages, a line each from the plug-in; id 0 marks an event. It keeps its own
// tracks (eight audio tracks and the master), answers the mixer requests from them, runs the few
// ExtendScript scripts the plug-in sends (the COMMAND_* reflection, app.invokeCommand and the track
// property toggle) on them, and records the commands and track toggles.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Newtonsoft.Json;

    public class AuditionStandIn : IDisposable
    {
        /// <summary>
        /// The mixer channel states in the order of the mixer line, as track properties.
        /// </summary>
        private static readonly String[] ChannelStateNames = { "mute", "solo", "armed", "inputMonitor", "polarityReverse", "preRender" };

        /// <summary>
        /// The Application's COMMAND_* properties: name, value (the command), help.
        /// </summary>
        private static readonly String[][] Commands =
        {
            new[] { "COMMAND_FILE_SAVE", "File.Save", "Saves the active file" },
            new[] { "COMMAND_FILE_NEW_MULTITRACK", "File.New_Multitrack_Session", "Creates a multitrack session" },
            new[] { "COMMAND_EDIT_UNDO", "Edit.Undo", "Undoes the last change" },
            new[] { "COMMAND_EDIT_REDO", "Edit.Redo", "Redoes the last undone change" },
            new[] { "COMMAND_TRANSPORT_PLAY_PAUSE", "Transport.PlayPause", "Starts or pauses playback" },
            new[] { "COMMAND_TRANSPORT_STOP", "Transport.Stop", "Stops playback" },
            new[] { "COMMAND_MARKER_ADD", "Marker.Add_Marker", "Adds a marker at the playhead" },
        };

        private class Track
        {
            public Int32 Index;
            public Int32 Id;
            public String Name;
            public Double Volume;
            public Double[] Meters = { -96.0, -96.0 };
            public readonly Dictionary<String, Boolean> Properties = new Dictionary<String, Boolean> { { "visible", true } };

            public Boolean Get(String property) => this.Properties.TryGetValue(property, out var value) && value;
        }

        private readonly TcpListener _controlSurfaceListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener _cepListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Track> _tracks = new List<Track>();
        private readonly Track _master = new Track { Index = -1, Id = 100, Name = "Master" };
        private readonly List<String> _received = new List<String>();
        private readonly List<String> _invokedCommands = new List<String>();
        private readonly List<String> _trackToggles = new List<String>();
        private NetworkStream _controlSurfaceClient;

        public AuditionStandIn()
        {
            for (var i = 0; i < 8; i++)
            {
                this._tracks.Add(new Track { Index = i, Id = 101 + i, Name = "Track " + (i + 1) });
            }
        }

        /// <summary>
        /// Where the plug-in looks for the port files: its data folder.
        /// </summary>
        public static String PortDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "PluginData", "Audition");

        /// <summary>
        /// Each message received, with its answer (null for none).
        /// </summary>
        public event Action<String, String> MessageReceived;

        public void Start()
        {
            this._controlSurfaceListener.Start();
            this._cepListener.Start();
            Directory.CreateDirectory(PortDirectory);
            File.WriteAllText(Path.Combine(PortDirectory, "socket.port"), ((IPEndPoint)this._controlSurfaceListener.LocalEndpoint).Port.ToString());
            File.WriteAllText(Path.Combine(PortDirectory, "cep.port"), ((IPEndPoint)this._cepListener.LocalEndpoint).Port.ToString());
            new Thread(() => this.Serve(this._controlSurfaceListener, this.AnswerControlSurface, true)) { IsBackground = true }.Start();
            new Thread(() => this.Serve(this._cepListener, this.AnswerCepScript, false)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The messages received on both links, as "id|text".
        /// </summary>
        public String[] GetReceivedMessages() => this.Copy(this._received);

        /// <summary>
        /// The commands that app.invokeCommand was given.
        /// </summary>
        public String[] GetInvokedCommands() => this.Copy(this._invokedCommands);

        /// <summary>
        /// The track properties toggled by script, as "&lt;track number, 0 for the master&gt;_&lt;property&gt;".
        /// </summary>
        public String[] GetTrackToggles() => this.Copy(this._trackToggles);

        /// <summary>
        /// A track's property; track 0 is the master.
        /// </summary>
        public Boolean GetTrackProperty(Int32 trackNumber, String property) => this.GetTrack(trackNumber).Get(property);

        /// <summary>
        /// A track's fader volume; track 0 is the master.
        /// </summary>
        public Double GetVolume(Int32 trackNumber) => this.GetTrack(trackNumber).Volume;

        /// <summary>
        /// Sends the plug-in an event on the control-surface link.
        /// </summary>
        public void SendEvent(String name) => this.Write(this._controlSurfaceClient, "0|" + name);

        public void Dispose()
        {
            this._controlSurfaceListener.Stop();
            this._cepListener.Stop();
            File.Delete(Path.Combine(PortDirectory, "socket.port"));
            File.Delete(Path.Combine(PortDirectory, "cep.port"));
        }

        //#######################################################################

        private Track GetTrack(Int32 trackNumber) => trackNumber == 0 ? this._master : this._tracks[trackNumber - 1];

        private String[] Copy(List<String> list)
        {
            lock (list)
            {
                return list.ToArray();
            }
        }

        private void Add(List<String> list, String item)
        {
            lock (list)
            {
                list.Add(item);
            }
        }

        private void Serve(TcpListener listener, Func<String, String> answer, Boolean isControlSurface)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => this.ServeClient(client.GetStream(), answer, isControlSurface)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void ServeClient(NetworkStream stream, Func<String, String> answer, Boolean isControlSurface)
        {
            if (isControlSurface)
            {
                this._controlSurfaceClient = stream;
            }

            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    this.Add(this._received, line);
                    var separator = line.IndexOf('|');
                    var id = separator > 0 && Int32.TryParse(line.Substring(0, separator), out var value) ? value : -1;
                    String reply;
                    lock (this._tracks)
                    {
                        reply = answer(line.Substring(separator + 1));
                    }

                    // Id 0 is a message that wants no answer.
                    if (id > 0)
                    {
                        this.Write(stream, id + "|" + reply);
                    }

                    this.MessageReceived?.Invoke(line, id > 0 ? reply : null);
                }
            }
            catch (Exception)
            {
                // The plug-in closed the link.
            }
        }

        /// <summary>
        /// A message goes in one write, without an end mark: the plug-in takes what one read gives.
        /// </summary>
        private void Write(NetworkStream stream, String message)
        {
            if (stream == null)
            {
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(message);
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        //#######################################################################

        /// <summary>
        /// "GetParameters|MixerChannels", "MixerSuite|ToggleChannelState|id|state",
        /// "MixerSuite|ChangeChannelFaderValue|id|diff" (0.1 dB a step) and
        /// "MixerSuite|SetChannelFaderValue|id|volume"; the new state or volume is the answer.
        /// </summary>
        private String AnswerControlSurface(String request)
        {
            var items = request.Split('|');
            if (items.Length == 2 && items[0] == "GetParameters" && items[1] == "MixerChannels")
            {
                return String.Join("\n", this._tracks.Concat(new[] { this._master }).Select(this.FormatMixerLine));
            }

            if (items.Length != 4 || items[0] != "MixerSuite")
            {
                return "Unknown request";
            }

            var track = this._tracks.Concat(new[] { this._master }).FirstOrDefault(t => t.Id.ToString() == items[2]);
            if (track == null)
            {
                return "Unknown channel " + items[2];
            }

            switch (items[1])
            {
                case "ToggleChannelState" when Int32.TryParse(items[3], out var state) && state >= 0 && state < ChannelStateNames.Length:
                    var property = ChannelStateNames[state];
                    track.Properties[property] = !track.Get(property);
                    return track.Get(property) ? "1" : "0";
                case "ChangeChannelFaderValue" when Int32.TryParse(items[3], out var diff):
                    track.Volume = Math.Round(track.Volume + diff * 0.1, 1);
                    return track.Volume.ToString(CultureInfo.InvariantCulture);
                case "SetChannelFaderValue" when Double.TryParse(items[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var volume):
                    track.Volume = volume;
                    return track.Volume.ToString(CultureInfo.InvariantCulture);
                default:
                    return "Unknown request";
            }
        }

        /// <summary>
        /// index|id|name|states|volume|flags|panType|meterCount|meters...; the master's index is -1.
        /// </summary>
        private String FormatMixerLine(Track track)
            => String.Join("|", new[]
            {
                track.Index.ToString(), track.Id.ToString(), track.Name,
                String.Join(",", ChannelStateNames.Select(s => track.Get(s) ? "1" : "0")),
                track.Volume.ToString(CultureInfo.InvariantCulture), "0", "0", track.Meters.Length.ToString(),
            }.Concat(track.Meters.Select(m => m.ToString(CultureInfo.InvariantCulture))));

        /// <summary>
        /// The message is the script as a JSON string; the answer is the script's result.
        /// </summary>
        private String AnswerCepScript(String message)
        {
            var script = JsonConvert.DeserializeObject<String>(message);
            if (script.Contains("Application.reflect.properties"))
            {
                return String.Concat(Commands.Select(c => c[0] + "|" + c[1] + "|" + c[2] + "\n"));
            }

            var match = Regex.Match(script, @"app\.invokeCommand\('((?:[^'\\]|\\.)*)'\);");
            if (match.Success)
            {
                var command = Unescape(match.Groups[1].Value);
                this.Add(this._invokedCommands, command);
                return Commands.Any(c => c[1] == command) ? "true" : "false";
            }

            match = Regex.Match(script, @"toggleTrackProperty\((-?\d+) - 1, '((?:[^'\\]|\\.)*)'\);");
            if (match.Success)
            {
                // As the script does: the master for index -1, nothing at or past the bound it
                // compares the index with (the number of tracks, less what it subtracts).
                var trackIndex = Int32.Parse(match.Groups[1].Value) - 1;
                var property = Unescape(match.Groups[2].Value);
                var bound = Regex.Match(script, @"trackIndex >= \(?tracks\.length(?: - (\d+))?\)?");
                if (trackIndex >= this._tracks.Count - (bound.Groups[1].Success ? Int32.Parse(bound.Groups[1].Value) : 0))
                {
                    return "undefined";
                }

                var track = trackIndex < 0 ? this._master : this._tracks[trackIndex];
                track.Properties[property] = !track.Get(property);
                this.Add(this._trackToggles, (trackIndex + 1) + "_" + property);
                return "undefined";
            }

            return "Error: script not understood";
        }

        private static String Unescape(String value)
            => Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);

        /// <summary>
        /// Run from a shell: prints each message and its answer; "event NAME" sends an event.
        /// </summary>
        public static void Main()
        {
            using (var standIn = new AuditionStandIn())
            {
                standIn.MessageReceived += (message, reply) => Console.WriteLine(reply == null ? "< " + message : "< " + message + "\n> " + reply);
                standIn.Start();
                Console.WriteLine("Audition stand-in: port files in " + PortDirectory);
                String input;
                while ((input = Console.ReadLine()) != null)
                {
                    if (input.StartsWith("event "))
                    {
                        standIn.SendEvent(input.Substring(6));
                    }
                }
            }
        }
    }
}
