// Stand-in for Adobe After Effects with the plug-in inside it that the After Effects plug-in (025) talks
// to (a payload for After Effects, not in the repo). Its link (the Premiere Pro stand-in's
// ControlSurfaceChannel.cs) writes "socket.port" into Zalbevan/PluginData/AfterEffects of the local
// application data folder and takes "id|text" lines: it answers "GetAfterEffectLanguage" with its
// language and the effects script (the one that reads app.effects) with its effects, records the menu
// commands ("ExecuteCommand|id") and the other scripts ("Script|..."), which it does not run. It sends
// the plug-in the event "ActivateConfigUI" on that link, and the events of the application's viewers
// to the plug-in's event server, whose port is in "server.port" there, as "<length>|<text>".
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    public class AfterEffectsStandIn : IDisposable
    {
        /// <summary>
        /// match name, display name, category; the "Solid Composite" effect reports no category.
        /// </summary>
        private static readonly String[][] Effects =
        {
            new[] { "ADBE Gaussian Blur 2", "Gaussian Blur", "Blur & Sharpen" },
            new[] { "ADBE Glo2", "Glow", "Stylize" },
            new[] { "ADBE Lumetri", "Lumetri Color", "Color Correction" },
            new[] { "ADBE Tint", "Tint", "Color Correction" },
            new[] { "ADBE Solid Composite", "Solid Composite" },
        };

        private readonly List<String> _received = new List<String>();
        private readonly List<String> _commands = new List<String>();
        private readonly List<String> _scripts = new List<String>();
        private readonly ControlSurfaceChannel _channel;
        private TcpClient _eventClient;
        private Int32 _eventPort;

        public AfterEffectsStandIn()
        {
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
        /// Where the plug-in keeps its port files: its data folder.
        /// </summary>
        public static String PortDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "PluginData", "AfterEffects");

        /// <summary>
        /// Each message received, as "id|text", with what it gave (sent back only for a positive id).
        /// </summary>
        public event Action<String, String> MessageReceived;

        /// <summary>
        /// The user interface language, as the application gives it ("en-US").
        /// </summary>
        public String Language { get; set; } = "en-US";

        public void Start() => this._channel.Start();

        public void Dispose()
        {
            this._eventClient?.Close();
            this._channel.Dispose();
        }

        public String[] GetReceivedMessages() => this.Copy(this._received);

        /// <summary>
        /// The ids of the menu commands run.
        /// </summary>
        public String[] GetExecutedCommands() => this.Copy(this._commands);

        /// <summary>
        /// The scripts received, each as one line.
        /// </summary>
        public String[] GetScripts() => this.Copy(this._scripts);

        /// <summary>
        /// Sends the plug-in an event on the link, as "0|text".
        /// </summary>
        public void SendEvent(String text) => this._channel.SendEvent(text);

        /// <summary>
        /// Sends the plug-in's event server an event, as "&lt;length&gt;|text", on one connection that is
        /// made again when the port in "server.port" changed.
        /// </summary>
        public void SendViewerEvent(String text)
        {
            var port = Int32.Parse(File.ReadAllText(Path.Combine(PortDirectory, "server.port")).Trim());
            if (this._eventClient == null || port != this._eventPort)
            {
                this._eventClient?.Close();
                this._eventClient = new TcpClient();
                this._eventClient.Connect(IPAddress.Loopback, port);
                this._eventPort = port;
            }

            var bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetByteCount(text) + "|" + text);
            this._eventClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Closes the connection to the plug-in's event server.
        /// </summary>
        public void CloseViewerEvents()
        {
            this._eventClient?.Close();
            this._eventClient = null;
        }

        //#######################################################################

        private String[] Copy(List<String> list)
        {
            lock (this._received)
            {
                return list.ToArray();
            }
        }

        private String Answer(String request)
        {
            var separator = request.IndexOf('|');
            var name = separator < 0 ? request : request.Substring(0, separator);
            var argument = separator < 0 ? "" : request.Substring(separator + 1);
            lock (this._received)
            {
                switch (name)
                {
                    case "GetAfterEffectLanguage":
                        return this.Language;

                    case "ExecuteCommand":
                        this._commands.Add(argument);
                        return "";

                    case "Script":
                        this._scripts.Add(argument);
                        return argument.Contains("app.effects") ? String.Concat(Effects.Select(e => String.Join("|", e) + "*|*")) : "";

                    default:
                        return "Unknown request";
                }
            }
        }

        /// <summary>
        /// Run from a shell: prints each message and what it gave; typed lines "config" (the plug-in's
        /// configuration request), "viewer" (a viewer change), "language NAME"; "quit" or the end of the
        /// input ends it.
        /// </summary>
        public static void Main()
        {
            using (var standIn = new AfterEffectsStandIn())
            {
                standIn.MessageReceived += (message, answer) => Console.WriteLine("< " + message + (message.StartsWith("0|") ? "" : "\n> " + answer));
                standIn.Start();
                Console.WriteLine("After Effects stand-in: port file " + Path.Combine(PortDirectory, "socket.port"));
                String input;
                while ((input = Console.ReadLine()) != null && input != "quit")
                {
                    try
                    {
                        if (input == "config")
                        {
                            standIn.SendEvent("ActivateConfigUI");
                        }
                        else if (input == "viewer")
                        {
                            standIn.SendViewerEvent("ActiveViewerChanged");
                        }
                        else if (input.StartsWith("language "))
                        {
                            standIn.Language = input.Substring("language ".Length);
                        }
                        else
                        {
                            continue;
                        }

                        Console.WriteLine("sent " + input);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Cannot send: " + e.Message);
                    }
                }
            }
        }
    }
}
