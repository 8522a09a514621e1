// Stand-in for the vMix video mixer, which is not here: it serves vMix's TCP text API on loopback port
// 8099 as the vMix plug-in (016) uses it. It keeps its own inputs, overlays, preview and program, master,
// headphones and bus audio and output states; answers "XML" with its state as one <vmix> line, "XMLTEXT
// <path>" with the text at that path (vmix/inputs: the titles), "SUBSCRIBE ACTS"; URL-decodes and applies
// "FUNCTION <name> <query>" lines (a "+=" value is relative; Input= names an input by number, key or
// title, else the preview) and sends "ACTS OK" lines to subscribers for what changed. It prints every
// line it gets and every ACTS line it sends; typed lines add or remove inputs, set the preview and volumes.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security;
    using System.Text;
    using System.Threading;
    using System.Web;
    using System.Xml;

    public class VMixStandIn : IDisposable
    {
        public const Int32 Port = 8099;

        private static readonly String[] Transitions =
        {
            "Cut", "CutDirect", "Fade", "Zoom", "Wipe", "Slide", "Fly", "CrossZoom", "FlyRotate", "Cube", "CubeZoom", "VerticalWipe", "VerticalSlide",
            "Merge", "WipeReverse", "SlideReverse", "VerticalWipeReverse", "VerticalSlideReverse", "QuickPlay", "Stinger1", "Stinger2",
            "Transition1", "Transition2", "Transition3", "Transition4",
        };

        public class Input
        {
            public String Key = Guid.NewGuid().ToString();
            public String Type;
            public String Title;
            public Boolean Running;
            public Int32 Position;
            public Boolean Loop;
            public Boolean Muted;
            public Double Volume = 100;
            public Double Balance;
            public Boolean Solo;
            public String AudioBusses = "M";
        }

        public class Bus
        {
            public Double Volume = 100;
            public Boolean Muted;
        }

        private readonly Object _lock = new Object();
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, Port);
        private readonly List<Input> _inputs = new List<Input>();
        private readonly Int32[] _overlays = new Int32[6];
        private readonly Dictionary<String, Bus> _buses = "ABCDEFG".ToDictionary(c => c.ToString(), c => new Bus());
        private readonly Dictionary<String, Boolean> _outputs = new[] { "fadeToBlack", "recording", "external", "streaming", "playList", "multiCorder", "fullscreen" }.ToDictionary(o => o, o => false);
        private readonly List<String> _received = new List<String>();
        private readonly List<Client> _clients = new List<Client>();

        private class Client
        {
            public TcpClient TcpClient;
            public Boolean Subscribed;
        }

        public VMixStandIn()
        {
            this.AddInput("Camera 1", "Capture");
            this.AddInput("Intro Video", "Video");
            this.AddInput("Blank", "Blank");
            this.Preview = 1;
            this.Active = 2;
        }

        public Int32 Preview { get; private set; }

        public Int32 Active { get; private set; }

        public Bus Master { get; } = new Bus();

        public Double HeadphonesVolume { get; private set; } = 100;

        public Int32 Fader { get; private set; }

        /// <summary>
        /// Each line received and each ACTS line sent ("&gt; " before the latter).
        /// </summary>
        public event Action<String> MessageLogged;

        public void Start()
        {
            this._listener.Start();
            new Thread(this.Accept) { IsBackground = true, Name = "vMix stand-in" }.Start();
        }

        public void Dispose()
        {
            this._listener.Stop();
            lock (this._lock)
            {
                this._clients.ForEach(c => c.TcpClient.Close());
            }
        }

        public String[] GetReceivedLines()
        {
            lock (this._lock)
            {
                return this._received.ToArray();
            }
        }

        public Input GetInput(Int32 number)
        {
            lock (this._lock)
            {
                return number >= 1 && number <= this._inputs.Count ? this._inputs[number - 1] : null;
            }
        }

        public Bus GetBus(String letter) => this._buses[letter];

        public Int32 GetOverlay(Int32 number) => this._overlays[number - 1];

        public Boolean GetOutput(String name) => this._outputs[name];

        public Input AddInput(String title, String type)
        {
            var input = new Input { Title = title, Type = type };
            lock (this._lock)
            {
                this._inputs.Add(input);
            }

            return input;
        }

        /// <summary>
        /// Runs a typed line: add TITLE, remove N, preview N, volume V (master), volume N V (input N).
        /// </summary>
        public Boolean RunLine(String line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2);
            var argument = words.Length > 1 ? words[1].Trim() : "";
            var numbers = argument.Split(' ').Select(w => Double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : (Double?)null).ToArray();
            lock (this._lock)
            {
                switch (words[0])
                {
                    case "add" when argument.Length > 0:
                        this.AddInput(argument, "Video");
                        return true;
                    case "remove" when numbers.Length == 1 && this.GetInput((Int32)(numbers[0] ?? 0)) is Input input:
                        this._inputs.Remove(input);
                        this.Preview = Math.Min(this.Preview, this._inputs.Count);
                        this.Active = Math.Min(this.Active, this._inputs.Count);
                        return true;
                    case "preview" when numbers.Length == 1 && this.GetInput((Int32)(numbers[0] ?? 0)) != null:
                        this.SendActs(this.SetPreview((Int32)numbers[0]));
                        return true;
                    case "volume" when numbers.Length == 1 && numbers[0] != null:
                        this.SendActs(this.SetMasterVolume(numbers[0].ToString(), false));
                        return true;
                    case "volume" when numbers.Length == 2 && numbers[1] != null && this.GetInput((Int32)(numbers[0] ?? 0)) is Input input:
                        this.SendActs(this.SetInputVolume(input, numbers[1].ToString(), false));
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The state as vMix's XML document, on one line.
        /// </summary>
        public String GetXml()
        {
            lock (this._lock)
            {
                var xml = new StringBuilder("<vmix><version>1.0</version><edition>StandIn</edition><inputs>");
                foreach (var input in this._inputs)
                {
                    var title = SecurityElement.Escape(input.Title);
                    xml.Append($"<input key=\"{input.Key}\" number=\"{this.NumberOf(input)}\" type=\"{input.Type}\" title=\"{title}\" shortTitle=\"{title}\" state=\"{(input.Running ? "Running" : "Paused")}\" ")
                       .Append($"position=\"{input.Position}\" duration=\"0\" loop=\"{input.Loop}\" muted=\"{input.Muted}\" volume=\"{Format(input.Volume)}\" balance=\"{Format(input.Balance)}\" ")
                       .Append($"solo=\"{input.Solo}\" audiobusses=\"{input.AudioBusses}\" meterF1=\"0\" meterF2=\"0\">{title}</input>");
                }

                xml.Append("</inputs><overlays>");
                for (var i = 0; i < this._overlays.Length; i++)
                {
                    xml.Append(this._overlays[i] == 0 ? $"<overlay number=\"{i + 1}\" />" : $"<overlay number=\"{i + 1}\">{this._overlays[i]}</overlay>");
                }

                xml.Append($"</overlays><preview>{this.Preview}</preview><active>{this.Active}</active><fadeToBlack>{this._outputs["fadeToBlack"]}</fadeToBlack><transitions>");
                for (var i = 1; i <= 4; i++)
                {
                    xml.Append($"<transition number=\"{i}\" effect=\"{(i == 1 ? "Fade" : "Cut")}\" duration=\"500\" />");
                }

                xml.Append("</transitions>");
                foreach (var output in this._outputs.Keys.Where(o => o != "fadeToBlack"))
                {
                    xml.Append($"<{output}>{this._outputs[output]}</{output}>");
                }

                xml.Append($"<audio><master volume=\"{Format(this.Master.Volume)}\" muted=\"{this.Master.Muted}\" meterF1=\"0\" meterF2=\"0\" headphonesVolume=\"{Format(this.HeadphonesVolume)}\" />");
                foreach (var bus in this._buses)
                {
                    xml.Append($"<bus{bus.Key} volume=\"{Format(bus.Value.Volume)}\" muted=\"{bus.Value.Muted}\" meterF1=\"0\" meterF2=\"0\" />");
                }

                return xml.Append("</audio></vmix>").ToString();
            }
        }

        //#######################################################################

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = new Client { TcpClient = this._listener.AcceptTcpClient() };
                    lock (this._lock)
                    {
                        this._clients.Add(client);
                    }

                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(Client client)
        {
            try
            {
                using (var reader = new StreamReader(client.TcpClient.GetStream(), Encoding.UTF8))
                {
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0)
                        {
                            this.Handle(client, line);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client went away.
            }

            lock (this._lock)
            {
                this._clients.Remove(client);
            }
        }

        private void Handle(Client client, String line)
        {
            this.MessageLogged?.Invoke(line);
            var words = line.Split(new[] { ' ' }, 2);
            var argument = words.Length > 1 ? words[1] : "";
            lock (this._lock)
            {
                this._received.Add(line);
                switch (words[0].ToUpperInvariant())
                {
                    case "XML":
                        var xml = this.GetXml();
                        this.Send(client, $"XML {Encoding.UTF8.GetByteCount(xml) + 2}\r\n{xml}\r\n");
                        break;
                    case "XMLTEXT":
                        var document = new XmlDocument();
                        document.LoadXml(this.GetXml());
                        var node = argument.Length > 0 ? document.SelectSingleNode(argument) : null;
                        this.Send(client, node != null ? $"XMLTEXT OK {node.InnerText}\r\n" : "XMLTEXT ER Not found\r\n");
                        break;
                    case "SUBSCRIBE":
                    case "UNSUBSCRIBE":
                        client.Subscribed = words[0].ToUpperInvariant() == "SUBSCRIBE";
                        this.Send(client, $"{words[0].ToUpperInvariant()} OK {argument}\r\n");
                        break;
                    case "FUNCTION":
                        var function = argument.Split(new[] { ' ' }, 2);
                        var query = (function.Length > 1 ? function[1] : "").Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2))
                            .ToDictionary(p => HttpUtility.UrlDecode(p[0]), p => p.Length > 1 ? HttpUtility.UrlDecode(p[1]) : "", StringComparer.OrdinalIgnoreCase);
                        String[] acts;
                        try
                        {
                            acts = this.RunFunction(function[0], query);
                        }
                        catch (Exception ex)
                        {
                            this.Send(client, $"FUNCTION ER {ex.Message}\r\n");
                            break;
                        }

                        this.Send(client, acts != null ? "FUNCTION OK Completed\r\n" : "FUNCTION ER Input not found\r\n");
                        this.SendActs(acts ?? new String[0]);
                        break;
                    default:
                        this.Send(client, $"{words[0]} ER Unknown command\r\n");
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the function to the state; gives the ACTS lines of what changed, or null when its input is not found.
        /// </summary>
        private String[] RunFunction(String name, Dictionary<String, String> query)
        {
            var input = query.TryGetValue("Input", out var inputName) ? this.FindInput(inputName) : this.GetInput(this.Preview);
            query.TryGetValue("Value", out var value);
            if (input == null && query.ContainsKey("Input"))
            {
                return null;
            }

            var number = this.NumberOf(input);
            switch (name)
            {
                case "PreviewInput":
                    return this.SetPreview(number);
                case "PreviewInputNext":
                case "PreviewInputPrevious":
                    return this.SetPreview((this.Preview + (name.EndsWith("Next") ? 0 : -2) + this._inputs.Count) % this._inputs.Count + 1);
                case var transition when Transitions.Contains(transition):
                    var acts = new List<String> { $"Input {this.Active} 0", $"Input {number} 1" };
                    if (!query.ContainsKey("Input"))
                    {
                        acts.AddRange(this.SetPreview(this.Active));
                    }

                    this.Active = number;
                    return acts.ToArray();
                case "Play":
                case "Pause":
                case "PlayPause":
                    input.Running = name == "PlayPause" ? !input.Running : name == "Play";
                    return new[] { $"InputPlaying {number} {(input.Running ? 1 : 0)}" };
                case "Restart":
                    input.Position = 0;
                    return new String[0];
                case "SetPosition":
                    input.Position = Math.Max(0, (Int32)Apply(input.Position, value, Double.MaxValue));
                    return new String[0];
                case "LoopOn":
                case "LoopOff":
                    input.Loop = name == "LoopOn";
                    return new String[0];
                case "Audio":
                case "AudioOn":
                case "AudioOff":
                    input.Muted = name == "Audio" ? !input.Muted : name == "AudioOff";
                    return new[] { $"InputAudio {number} {(input.Muted ? 0 : 1)}" };
                case "Solo":
                    input.Solo = !input.Solo;
                    return new[] { $"InputSolo {number} {(input.Solo ? 1 : 0)}" };
                case "AudioBus" when value != null && value.Length == 1 && "MABCDEFG".Contains(value):
                    var enabled = !input.AudioBusses.Contains(value);
                    input.AudioBusses = String.Join(",", "MABCDEFG".Select(c => c.ToString()).Where(c => c == value ? enabled : input.AudioBusses.Contains(c)));
                    return new[] { $"Input{(value == "M" ? "Master" : "Bus" + value)}Audio {number} {(enabled ? 1 : 0)}" };
                case "SetVolume":
                    return this.SetInputVolume(input, value, true);
                case "SetBalance":
                    input.Balance = Math.Max(-1, Math.Min(1, Apply(input.Balance, value, 1)));
                    return new String[0];
                case "SetMasterVolume":
                    return this.SetMasterVolume(value, true);
                case "MasterAudio":
                    this.Master.Muted = !this.Master.Muted;
                    return new[] { $"MasterAudio {(this.Master.Muted ? 0 : 1)}" };
                case "SetHeadphonesVolume":
                    this.HeadphonesVolume = Math.Max(0, Math.Min(100, Apply(this.HeadphonesVolume, value, 100)));
                    return new String[0];
                case var busVolume when busVolume.StartsWith("SetBus") && busVolume.EndsWith("Volume") && this._buses.TryGetValue(busVolume.Substring(6, busVolume.Length - 12), out var bus):
                    bus.Volume = Math.Max(0, Math.Min(100, Apply(bus.Volume, value, 100)));
                    return new[] { $"Bus{busVolume.Substring(6, 1)}Volume {ToAmplitude(bus.Volume)}" };
                case "SetFader":
                    this.Fader = Math.Max(0, Math.Min(255, (Int32)Apply(this.Fader, value, 255)));
                    return new String[0];
                case var overlay when overlay.StartsWith("OverlayInput") && Int32.TryParse(overlay.Substring(12), out var overlayNumber) && overlayNumber >= 1 && overlayNumber <= 4:
                    var shown = this._overlays[overlayNumber - 1] != number;
                    var previous = this._overlays[overlayNumber - 1];
                    this._overlays[overlayNumber - 1] = shown ? number : 0;
                    return new[] { $"Overlay{overlayNumber} {(shown ? number : previous)} {(shown ? 1 : 0)}" };
                case "FadeToBlack":
                case "Fullscreen":
                    var flag = Char.ToLowerInvariant(name[0]) + name.Substring(1);
                    this._outputs[flag] = !this._outputs[flag];
                    return new String[0];
                case var output when (output.StartsWith("Start") || output.StartsWith("Stop")) && this._outputs.ContainsKey(ToOutputName(output)):
                    var outputName = ToOutputName(output);
                    this._outputs[outputName] = output.StartsWith("StartStop") ? !this._outputs[outputName] : output.StartsWith("Start");
                    return new String[0];
                default:
                    // Functions it does not model (replay, PTZ, gain, categories, ...) are only printed.
                    return new String[0];
            }
        }

        private String[] SetPreview(Int32 number)
        {
            this.Preview = number;
            return new[] { $"InputPreview {number} 1" };
        }

        private String[] SetMasterVolume(String value, Boolean relative)
        {
            this.Master.Volume = Math.Max(0, Math.Min(100, relative ? Apply(this.Master.Volume, value, 100) : Double.Parse(value, CultureInfo.InvariantCulture)));
            return new[] { $"MasterVolume {ToAmplitude(this.Master.Volume)}" };
        }

        private String[] SetInputVolume(Input input, String value, Boolean relative)
        {
            input.Volume = Math.Max(0, Math.Min(100, relative ? Apply(input.Volume, value, 100) : Double.Parse(value, CultureInfo.InvariantCulture)));
            return new[] { $"InputVolume {this.NumberOf(input)} {ToAmplitude(input.Volume)}" };
        }

        private Input FindInput(String name)
            => Int32.TryParse(name, out var number) ? this.GetInput(number)
                : this._inputs.FirstOrDefault(i => i.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? this._inputs.FirstOrDefault(i => i.Title == name);

        private Int32 NumberOf(Input input) => this._inputs.IndexOf(input) + 1;

        private void SendActs(IEnumerable<String> acts)
        {
            foreach (var act in acts)
            {
                this.MessageLogged?.Invoke("> ACTS OK " + act);
                foreach (var client in this._clients.Where(c => c.Subscribed))
                {
                    this.Send(client, $"ACTS OK {act}\r\n");
                }
            }
        }

        private void Send(Client client, String text)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                client.TcpClient.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                // The client went away; its reader ends.
            }
        }

        /// <summary>
        /// A value "+=n" (or "-=n") changes the old value by n, any other sets it; none gives the default.
        /// </summary>
        private static Double Apply(Double oldValue, String value, Double defaultValue)
        {
            if (String.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            var relative = value.StartsWith("+=") || value.StartsWith("-=");
            var number = Double.Parse(relative ? value.Substring(2) : value, CultureInfo.InvariantCulture);
            return relative ? oldValue + (value[0] == '-' ? -number : number) : number;
        }

        /// <summary>
        /// vMix reports volumes in its events as amplitudes, the fourth power of the fader's 0-100 position.
        /// </summary>
        private static String ToAmplitude(Double volume) => Format(Math.Pow(volume / 100, 4));

        private static String Format(Double value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// "StartStopMultiCorder" is the output "multiCorder".
        /// </summary>
        private static String ToOutputName(String function)
        {
            var name = function.StartsWith("StartStop") ? function.Substring(9) : function.StartsWith("Start") ? function.Substring(5) : function.Substring(4);
            return name.Length == 0 ? name : Char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        public static void Main(String[] args)
        {
            using (var standIn = new VMixStandIn())
            {
                standIn.MessageLogged += Console.WriteLine;
                standIn.Start();
                Console.WriteLine($"vMix stand-in listening on 127.0.0.1:{Port}");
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
