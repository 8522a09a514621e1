// Stand-in for Lightroom 6 with the Lua add-on ralvivio.lr6.lrplugin that the Lightroom 6 plug-in (022)
// talks to, which are not here. Register() does what the editor's installer does: a folder with
// Lightroom.exe (a copy of this program, so that it has a version) and the language file
// Resources/<language>/TranslatedStrings_Lr_<language>_StandIn.txt with the editor's shortcuts, and the
// catalog's open command AdobeLightroom6.lrcat\shell\open\command among the user's classes of the
// registry. Start() does what the add-on does: it listens on two loopback ports and writes them into
// com.zalbevan.ralvivio.lr6.port1 (the port the plug-in sends its requests to) and ...port2 (the port
// the plug-in receives the answers and events from) in the temporary folder. The lines are "id|text":
// a request with an id above 0 gets its answer under that id, a failed one under -id, and
// "0|name|parameter" is an event. It answers "handshake|" with "ok" and keeps the logging mode; it
// cannot run Lua, so it knows the plug-in's scripts by their calls and answers them from its own state:
// version, language, module, develop tool, develop presets, slider values and rating. Switching the
// module or the tool sends the event the add-on sends. A script it does not know is only recorded, and
// refused when an answer is asked for.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Microsoft.Win32;

    public class Lightroom6StandIn : IDisposable
    {
        public const String CatalogKey = @"Software\Classes\AdobeLightroom6.lrcat";

        private readonly TcpListener _requestListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener _answerListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<String> _received = new List<String>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private NetworkStream _answerStream;

        public Lightroom6StandIn(String folder, String language = "en")
        {
            this.Folder = folder;
            this.Language = language;
        }

        /// <summary>
        /// The editor's folder, with Lightroom.exe and its Resources.
        /// </summary>
        public String Folder { get; }

        public String Language { get; }

        public String Version { get; } = "6.14.0.0.false";

        public String Module { get; private set; } = "library";

        public String Tool { get; private set; } = "loupe";

        public Int32 Rating { get; private set; }

        public String LoggingMode { get; private set; } = "";

        /// <summary>
        /// The develop sliders changed from their defaults (the local ones with "local_").
        /// </summary>
        public readonly Dictionary<String, Double> Adjustments = new Dictionary<String, Double>();

        /// <summary>
        /// The develop preset folders with their presets, as name and uuid.
        /// </summary>
        public readonly Dictionary<String, List<KeyValuePair<String, String>>> Presets = new Dictionary<String, List<KeyValuePair<String, String>>>();

        /// <summary>
        /// The names of the develop presets applied, in order.
        /// </summary>
        public readonly List<String> AppliedPresets = new List<String>();

        /// <summary>
        /// The shortcuts of the language file, by key; Register writes them.
        /// </summary>
        public readonly Dictionary<String, String> Shortcuts = new Dictionary<String, String>
        {
            ["$$$/AgDevelopShortcuts/Auto_Tone/Key"] = "Command + U",
            ["$$$/AgDevelopShortcuts/Cycle_Info_Overlay/Key"] = "I",
            ["$$$/AgDevelopShortcuts/Edit_in_Photoshop/Key"] = "Command + E",
            ["$$$/AgDevelopShortcuts/Full_screen_modes/Key"] = "F",
            ["$$$/AgDevelop/Menu/View/ShowClipping/Key"] = "J",
            ["$$$/AgDevelop/Localized/BrushDecreaseKey"] = "[",
            ["$$$/AgDevelop/Localized/BrushIncreaseKey"] = "]",
            ["$$$/AgDevelop/Localized/BrushDecreaseKeyShifted"] = "Shift + [",
            ["$$$/AgDevelop/Localized/BrushIncreaseKeyShifted"] = "Shift + ]",
            ["$$$/AgDevelop/Localized/ToggleBrushKey"] = "/",
            ["$$$/AgLibrary/Menu/View/ToggleZoomView/Key"] = "Z",
        };

        public static String RequestPortFile => Path.Combine(Path.GetTempPath(), "com.zalbevan.ralvivio.lr6.port1");

        public static String AnswerPortFile => Path.Combine(Path.GetTempPath(), "com.zalbevan.ralvivio.lr6.port2");

        /// <summary>
        /// Each line received, with its answer (null for none) and what it changed (null for nothing).
        /// </summary>
        public event Action<String, String, String> MessageReceived;

        /// <summary>
        /// True while the plug-in is connected to both ports.
        /// </summary>
        public Boolean IsConnected => this._answerStream != null && this._requestConnected;

        //#######################################################################

        /// <summary>
        /// Installs the editor's folder and registers it as the program that opens catalogs.
        /// </summary>
        public void Register()
        {
            var exe = Path.Combine(this.Folder, "Lightroom.exe");
            var languageFolder = Path.Combine(this.Folder, "Resources", this.Language);
            Directory.CreateDirectory(languageFolder);
            File.Copy(typeof(Lightroom6StandIn).Assembly.Location, exe, true);
            File.WriteAllLines(Path.Combine(languageFolder, $"TranslatedStrings_Lr_{this.Language}_StandIn.txt"),
                this.Shortcuts.Select(s => $"\"{s.Key}={s.Value}\""), Encoding.UTF8);
            using (var key = Registry.CurrentUser.CreateSubKey(CatalogKey + @"\shell\open\command"))
            {
                key.SetValue(null, $"\"{exe}\" \"%1\"");
            }
        }

        public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(CatalogKey, false);

        public void AddPreset(String folder, String name)
        {
            lock (this.Presets)
            {
                if (!this.Presets.TryGetValue(folder, out var presets))
                {
                    this.Presets[folder] = presets = new List<KeyValuePair<String, String>>();
                }

                presets.Add(new KeyValuePair<String, String>(name, Guid.NewGuid().ToString().ToUpperInvariant()));
            }
        }

        public void Start()
        {
            this._requestListener.Start();
            this._answerListener.Start();
            File.WriteAllText(RequestPortFile, ((IPEndPoint)this._requestListener.LocalEndpoint).Port.ToString());
            File.WriteAllText(AnswerPortFile, ((IPEndPoint)this._answerListener.LocalEndpoint).Port.ToString());
            new Thread(this.ServeRequests) { IsBackground = true }.Start();
            new Thread(this.ServeAnswers) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The lines received, as "id|text".
        /// </summary>
        public String[] GetReceivedMessages()
        {
            lock (this._received)
            {
                return this._received.ToArray();
            }
        }

        /// <summary>
        /// Sends the plug-in an event; the module and tool events change the editor's state too.
        /// </summary>
        public void SendEvent(String name, String parameter = "")
        {
            switch (name.ToLowerInvariant())
            {
                case "modulechanged":
                    this.Module = parameter;
                    break;
                case "developtoolchanged":
                    this.Tool = parameter;
                    break;
            }

            this.SendLine("0|" + name + "|" + parameter);
        }

        /// <summary>
        /// Text to the plug-in's receiving side in one write, ended by a newline.
        /// </summary>
        public void SendLine(String line)
        {
            // An answer may come before the plug-in's receiving side is taken.
            var stream = this._answerStream;
            for (var i = 0; stream == null && i < 20; i++)
            {
                Thread.Sleep(50);
                stream = this._answerStream;
            }

            if (stream == null)
            {
                Console.WriteLine("Not connected: " + line);
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Closes the plug-in's connections, as the add-on does when the editor reloads it.
        /// </summary>
        public void Drop()
        {
            lock (this._clients)
            {
                this._clients.ForEach(c => c.Close());
                this._clients.Clear();
            }

            this._answerStream = null;
        }

        public void Dispose()
        {
            this._requestListener.Stop();
            this._answerListener.Stop();
            this.Drop();
            File.Delete(RequestPortFile);
            File.Delete(AnswerPortFile);
        }

        //#######################################################################

        private void ServeRequests()
        {
            try
            {
                while (true)
                {
                    var client = this.Accept(this._requestListener);
                    new Thread(() => this.ReadRequests(client.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// The plug-in's receiving side: the last connection gets the answers and events.
        /// </summary>
        private void ServeAnswers()
        {
            try
            {
                while (true)
                {
                    this._answerStream = this.Accept(this._answerListener).GetStream();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private TcpClient Accept(TcpListener listener)
        {
            var client = listener.AcceptTcpClient();
            lock (this._clients)
            {
                this._clients.Add(client);
            }

            return client;
        }

        private void ReadRequests(NetworkStream stream)
        {
            this._requestConnected = true;
            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (this._received)
                    {
                        this._received.Add(line);
                    }

                    var separator = line.IndexOf('|');
                    var id = separator > 0 && Int64.TryParse(line.Substring(0, separator), out var value) ? value : 0;
                    var answer = this.Answer(line.Substring(separator + 1), id > 0, out var failed, out var change);

                    // Id 0 is a message that wants no answer.
                    if (id > 0)
                    {
                        this.SendLine((failed ? -id : id) + "|" + answer);
                    }

                    this.MessageReceived?.Invoke(line, id > 0 ? answer : null, change);
                }
            }
            catch (Exception)
            {
                // The plug-in closed the link.
            }

            this._requestConnected = false;
        }

        /// <summary>
        /// "function|parameters": the answer, whether the request failed, and what it changed.
        /// </summary>
        private String Answer(String request, Boolean answerWanted, out Boolean failed, out String change)
        {
            var separator = request.IndexOf('|');
            var function = separator < 0 ? request : request.Substring(0, separator);
            var parameters = separator < 0 ? "" : request.Substring(separator + 1);
            failed = false;
            change = null;
            switch (function)
            {
                case "handshake":
                    return "ok";
                case "ping":
                    return "";
                case "getlogging":
                    return this.LoggingMode;
                case "setlogging":
                    this.LoggingMode = parameters;
                    return "";
                case "runscript":
                    // The script travels on one line: "\n" for a line break, "\\" for a backslash.
                    var script = Regex.Replace(parameters, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
                    var answer = this.RunScript(script, out change);
                    failed = answer == null && answerWanted;
                    return answer ?? (failed ? "Cannot run this script here" : "");
                default:
                    failed = true;
                    return $"Unknown request '{function}'";
            }
        }

        /// <summary>
        /// Runs a script of the plug-in on the editor's state, known by the call it ends with: its
        /// answer, or null for a script it does not know.
        /// </summary>
        private String RunScript(String script, out String change)
        {
            change = null;
            script = script.Trim();
            Match Call(String pattern) => Regex.Match(script, pattern + @"\s*$");
            Match match;
            if (Call(@"return getDevelopPresetFolders\(\)").Success)
            {
                lock (this.Presets)
                {
                    return String.Concat(this.Presets.Keys.Select(f => "|" + f.Replace("|", "#&@!@&#")));
                }
            }

            if ((match = Call(@"return getDevelopPresets\('(.*)'\)")).Success)
            {
                lock (this.Presets)
                {
                    return this.Presets.TryGetValue(match.Groups[1].Value.Replace("@#&!&#@", "'"), out var presets)
                        ? String.Concat(presets.Select(p => p.Key.Replace("|", "#&@!@&#") + "|" + p.Value + "|")) : "";
                }
            }

            if ((match = Call(@"applyDevelopPreset\('(.*)'\)")).Success)
            {
                var preset = this.Presets.Values.SelectMany(p => p).FirstOrDefault(p => p.Value == match.Groups[1].Value);
                if (preset.Key == null)
                {
                    return null;
                }

                this.AppliedPresets.Add(preset.Key);
                change = $"preset '{preset.Key}' applied";
                return "";
            }

            if (Call(@"return getVersion\(\)").Success)
            {
                return this.Version;
            }

            if (Call(@"return import 'LrLocalization'\.currentLanguage\(\)").Success)
            {
                return this.Language;
            }

            if (Call(@"return\s+import 'LrApplicationView'\.getCurrentModuleName\(\)").Success)
            {
                return this.Module;
            }

            if (Call(@"return\s+import 'LrDevelopController'\.getSelectedTool\(\)").Success)
            {
                return this.Tool;
            }

            if ((match = Call(@"^import 'LrApplicationView'\.switchToModule\('(\w+)'\)")).Success)
            {
                change = this.Switch("modulechanged", match.Groups[1].Value, this.Module);
                return "";
            }

            if ((match = Call(@"^import 'LrDevelopController'\.selectTool\('(\w+)'\)")).Success)
            {
                change = this.Switch("developtoolchanged", match.Groups[1].Value, this.Tool);
                return "";
            }

            if ((match = Call(@"^change(Adjustment|Temperature)Value\('(\w+)', (-?[0-9.]+)\)")).Success)
            {
                var name = match.Groups[2].Value;
                this.Adjustments[name] = Math.Round((this.Adjustments.TryGetValue(name, out var value) ? value : 0) + Double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture), 2);
                change = $"{name} {this.Adjustments[name]:0.##}";
                return "";
            }

            if ((match = Call(@"resetAdjustmentValue\('(\w+)'\)")).Success)
            {
                this.Adjustments.Remove(match.Groups[1].Value);
                change = $"{match.Groups[1].Value} reset";
                return "";
            }

            if (Call(@"resetAllAdjustments\(\)").Success)
            {
                this.Adjustments.Clear();
                change = "all reset";
                return "";
            }

            if ((match = Call(@"setRating\(([0-5])\)")).Success)
            {
                // The same rating again clears it, as the script says.
                var rating = Int32.Parse(match.Groups[1].Value);
                this.Rating = rating == this.Rating ? 0 : rating;
                change = $"rating {this.Rating}";
                return "";
            }

            if ((match = Call(@"^showBezel\('(.*)', \d+\)")).Success)
            {
                change = $"bezel '{match.Groups[1].Value}'";
                return "";
            }

            return null;
        }

        /// <summary>
        /// Switches the module or tool and tells the plug-in, as the add-on does when it changes.
        /// </summary>
        private String Switch(String eventName, String name, String current)
        {
            if (name == current)
            {
                return null;
            }

            // Sent after the answer, as the editor switches after the script.
            ThreadPool.QueueUserWorkItem(_ => this.SendEvent(eventName, name));
            return $"{eventName} {name}";
        }

        private volatile Boolean _requestConnected;

        //#######################################################################

        /// <summary>
        /// Registers the editor (or with --unregister takes it out and ends), starts the add-on's
        /// ports and prints each line, its answer and what it changed. Typed lines: "event NAME
        /// [PARAMETER]" sends an event, "preset FOLDER|NAME" adds a develop preset, "drop" closes the
        /// plug-in's connections; "quit" or the end of the input ends it.
        /// </summary>
        public static void Main(String[] args)
        {
            String Option(String name, String defaultValue)
            {
                var index = Array.IndexOf(args, name);
                return index >= 0 && index + 1 < args.Length ? args[index + 1] : defaultValue;
            }

            if (args.Contains("--unregister"))
            {
                Unregister();
                Console.WriteLine("Lightroom 6 stand-in unregistered");
                return;
            }

            var folder = Option("--folder", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "Lightroom6StandIn"));
            using (var standIn = new Lightroom6StandIn(folder, Option("--language", "en")))
            {
                standIn.AddPreset("Zalbevan Color Toning Set 2017", "Sepia");
                standIn.AddPreset("Zalbevan Color Toning Set 2017", "Cold Blue");
                standIn.AddPreset("User Presets", "My Look");
                standIn.MessageReceived += (line, answer, change) =>
                    Console.WriteLine($"< {line}" + (answer == null ? "" : $"\n> {answer}") + (change == null ? "" : $"\n= {change}"));
                standIn.Register();
                standIn.Start();
                Console.WriteLine($"Lightroom 6 stand-in: registered '{folder}'; {RequestPortFile} and {AnswerPortFile} written");

                String input;
                while ((input = Console.ReadLine()) != null && input.Trim() != "quit")
                {
                    var words = input.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length >= 2 && words[0] == "event")
                    {
                        standIn.SendEvent(words[1], words.Length > 2 ? words[2] : "");
                        Console.WriteLine($"> 0|{words[1]}|{(words.Length > 2 ? words[2] : "")}");
                    }
                    else if (words.Length >= 2 && words[0] == "preset" && input.Contains("|"))
                    {
                        var preset = input.Trim().Substring("preset ".Length).Split(new[] { '|' }, 2);
                        standIn.AddPreset(preset[0], preset[1]);
                    }
                    else if (words.Length == 1 && words[0] == "drop")
                    {
                        standIn.Drop();
                    }
                    else if (words.Length > 0)
                    {
                        Console.WriteLine("Commands: event NAME [PARAMETER], preset FOLDER|NAME, drop, quit");
                    }
                }
            }
        }
    }
}
