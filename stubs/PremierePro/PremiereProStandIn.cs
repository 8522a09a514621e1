// Stand-in for Adobe Premiere Pro with the control-surface plug-in that the Premiere Pro plug-in (028)
// talks to (a payload for Premiere Pro, not in the repo). Its link (ControlSurfaceChannel.cs) writes
// "socket.port" into Zalbevan/PluginData/PremierePro of the local application data folder. It keeps its
// own commands, Lumetri values (with their defaults), Lumetri menu choice and Lumetri panel, answers
// "GetParameters|Commands|LumetriParameters|LumetriMenu" from them in the line forms that the plug-in
// parses, applies "ExecuteCommand", "ChangeLumetri", "ResetChangeLumetri", "ChangeLumetriPanelMode" and
// "ChangeLumetriMenuValue", and records the commands it runs.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public class PremiereProStandIn : IDisposable
    {
        /// <summary>
        /// context, group, command id, name; the windows are named by their ids, which the plug-in
        /// looks up among the menu names.
        /// </summary>
        private static readonly String[][] Commands =
        {
            new[] { "global", "File", "cmd.file.save", "&Save" },
            new[] { "global", "Edit", "cmd.edit.undo", "&Undo" },
            new[] { "global", "Markers", "cmd.marker.add", "Add Marker" },
            new[] { "global", "Sequence", "cmd.sequence.trimforward", "Trim Forward" },
            new[] { "global", "Sequence", "cmd.sequence.trimbackward", "Trim Backward" },
            new[] { "global", "Timeline", "cmd.tlnav.select.nearest.edit.as.trim.in", "Select Nearest Edit Point as Trim In" },
            new[] { "global", "Timeline", "cmd.tlnav.select.nearest.edit.as.trim.out", "Select Nearest Edit Point as Trim Out" },
            new[] { "global", "Transport", "cmd.transport.sequence.start", "Go to Sequence Start" },
            new[] { "global", "Transport", "cmd.transport.sequence.end", "Go to Sequence End" },
            new[] { "global", "Tools", "cmd.tools.02trackselectforward", "Track Select Forward Tool" },
            new[] { "global", "Tools", "cmd.tools.02_5trackselectbackward", "Track Select Backward Tool" },
            new[] { "global", "Window", "uif.window.Timelines", "uif.window.Timelines" },
            new[] { "global", "Window", "uif.window.Color", "uif.window.Color" },
            new[] { "color", "Lumetri", "cmd.color.hslkey.reset", "Reset HSL Key" },
        };

        /// <summary>
        /// The Lumetri panels by their id.
        /// </summary>
        private static readonly String[] Panels = { "Hidden", "Basic", "Creative", "Curves", "Wheels", "HSLSecondary", "Vignette" };

        private class LumetriParameter
        {
            public String Id;
            public String Name;
            public Double Default;
            public Double Value;
        }

        private readonly List<LumetriParameter> _lumetri = new List<LumetriParameter>();
        private readonly String[] _menuIds = { "Lumetri.Basic.InputLUT.None", "Lumetri.Basic.InputLUT.Rec709", "Lumetri.Creative.Look.None" };
        private readonly List<String> _received = new List<String>();
        private readonly List<String> _executedCommands = new List<String>();
        private readonly ControlSurfaceChannel _channel;

        public PremiereProStandIn()
        {
            void Add(String id, Double value) => this._lumetri.Add(new LumetriParameter { Id = id, Name = id.Split('.')[2], Default = value, Value = value });
            foreach (var name in new[] { "Temperature", "Tint", "Exposure", "Contrast", "Highlights", "Shadows", "Whites", "Blacks" })
            {
                Add("Lumetri.Basic." + name, 0);
            }

            Add("Lumetri.Basic.Saturation", 100);
            Add("Lumetri.Creative.Vibrance", 0);
            foreach (var name in new[] { "Shadows", "Midtones", "Highlights" })
            {
                Add($"Lumetri.Wheels.{name}.X", 0);
                Add($"Lumetri.Wheels.{name}.Y", 0);
            }

            Add("Lumetri.HSLSecondary.Temperature", 0);
            Add("Lumetri.Vignette.Amount", 0);
            this.LumetriMenuValue = this._menuIds[0];
            this._channel = new ControlSurfaceChannel(Path.Combine(PortDirectory, "socket.port"), this.Answer);
            this._channel.MessageReceived += (message, answer) =>
            {
                lock (this._received)
                {
                    this._received.Add(message);
                }

                this.MessageReceived?.Invoke(message, answer);
            };
        }

        /// <summary>
        /// Where the plug-in looks for the port file: its data folder.
        /// </summary>
        public static String PortDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "PluginData", "PremierePro");

        /// <summary>
        /// Each message received, as "id|text", with what it gave (sent back only for a positive id).
        /// </summary>
        public event Action<String, String> MessageReceived;

        /// <summary>
        /// The Lumetri panel shown, by its id (0: hidden).
        /// </summary>
        public Int32 LumetriPanel { get; private set; }

        public String LumetriMenuValue { get; private set; }

        public void Start() => this._channel.Start();

        public void Dispose() => this._channel.Dispose();

        public String[] GetReceivedMessages()
        {
            lock (this._received)
            {
                return this._received.ToArray();
            }
        }

        /// <summary>
        /// The commands run, as "context|command id".
        /// </summary>
        public String[] GetExecutedCommands()
        {
            lock (this._received)
            {
                return this._executedCommands.ToArray();
            }
        }

        public Double GetLumetriValue(String id) => this._lumetri.Single(p => p.Id == id).Value;

        //#######################################################################

        private String Answer(String request)
        {
            var items = request.Split('|');
            var lumetri = items.Length > 1 ? this._lumetri.FirstOrDefault(p => p.Id == items[1]) : null;
            switch (items[0])
            {
                case "GetParameters" when items.Length == 2:
                    return this.GetParameters(items[1]);

                case "ExecuteCommand" when items.Length == 3:
                    lock (this._received)
                    {
                        this._executedCommands.Add(items[1] + "|" + items[2]);
                    }

                    return Commands.FirstOrDefault(c => c[0] == items[1] && c[2] == items[2])?[3].Replace("&", "") ?? "Unknown command";

                case "ChangeLumetri" when lumetri != null && items.Length == 3 && Double.TryParse(items[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var diff):
                    lumetri.Value += diff;
                    return this.FormatValue(lumetri);

                case "ResetChangeLumetri" when lumetri != null:
                    lumetri.Value = lumetri.Default;
                    return this.FormatValue(lumetri);

                case "ChangeLumetriPanelMode" when items.Length == 2 && Int32.TryParse(items[1], out var panel) && panel >= 0 && panel < Panels.Length:
                    this.LumetriPanel = panel;
                    return "Lumetri panel " + Panels[panel];

                case "ChangeLumetriMenuValue" when items.Length == 2 && this._menuIds.Contains(items[1]):
                    this.LumetriMenuValue = items[1];
                    return "Lumetri menu " + items[1];

                default:
                    return "Unknown request";
            }
        }

        /// <summary>
        /// Commands: "context|group|id|name"; Lumetri parameters: "id|$$$/path=name|value"; Lumetri
        /// menu: "id|$$$/path=name|1 when chosen, else 0".
        /// </summary>
        private String GetParameters(String name)
        {
            switch (name)
            {
                case "Commands":
                    return String.Join("\n", Commands.Select(c => String.Join("|", c)));
                case "LumetriParameters":
                    return String.Join("\n", this._lumetri.Select(p => $"{p.Id}|$$$/{p.Id.Replace('.', '/')}={p.Name}|{p.Value.ToString(CultureInfo.InvariantCulture)}"));
                case "LumetriMenu":
                    return String.Join("\n", this._menuIds.Select(id => $"{id}|$$$/{id.Replace('.', '/')}={id.Split('.')[2]}: {id.Split('.')[3]}|{(id == this.LumetriMenuValue ? 1 : 0)}"));
                default:
                    return "";
            }
        }

        private String FormatValue(LumetriParameter parameter) => parameter.Id + " = " + parameter.Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Run from a shell: prints each message and what it gave; "quit" or the end of the input ends it.
        /// </summary>
        public static void Main()
        {
            using (var standIn = new PremiereProStandIn())
            {
                standIn.MessageReceived += (message, answer) => Console.WriteLine("< " + message + (message.StartsWith("0|") ? "\n  " : "\n> ") + answer.Replace("\n", "\n> "));
                standIn.Start();
                Console.WriteLine("Premiere Pro stand-in: port file " + Path.Combine(PortDirectory, "socket.port"));
                String input;
                while ((input = Console.ReadLine()) != null && input != "quit")
                {
                }
            }
        }
    }
}
