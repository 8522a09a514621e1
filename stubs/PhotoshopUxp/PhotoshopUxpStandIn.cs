// Stand-in for the UXP panel that the Photoshop plug-in (014) talks to inside Photoshop, which is not
// here: a websocket client of the plug-in's server at "/" on 127.0.0.1. The real panel reads the
// server's port from a file whose path is a hidden string, so this one tries the ports on which the
// service (Ralvivio.exe) listens on 127.0.0.1 until one takes a websocket at "/". It prints and keeps
// each command it receives ({"name","args","incrementValues"}), and sends its active layer as a layer
// message ({"type","payload"}, a LayerInfo in JSON) when told to by a typed line.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using WebSocketSharp;

    public class PhotoshopUxpStandIn : IDisposable
    {
        /// <summary>
        /// The message type of a layer message. The plug-in's name for it is a hidden string, which
        /// its missing decoder gives as "".
        /// </summary>
        public const String LayerMessageType = "";

        private readonly List<String> _commands = new List<String>();
        private WebSocket _socket;

        /// <summary>
        /// Each command received, as "name [args] [incrementValues]", and each message sent.
        /// </summary>
        public event Action<String> MessageLogged;

        public Int32 Port { get; private set; }

        public Boolean IsConnected => this._socket?.ReadyState == WebSocketState.Open;

        /// <summary>
        /// The active layer's LayerInfo JSON, "" for none.
        /// </summary>
        public String ActiveLayer { get; private set; } = String.Empty;

        /// <summary>
        /// Opens a websocket at "/" on that port of 127.0.0.1; false when the port takes none within
        /// 3 seconds (some ports of the service never answer a handshake).
        /// </summary>
        public Boolean TryConnect(Int32 port)
        {
            this.Dispose();
            var socket = new WebSocket($"ws://127.0.0.1:{port}/");
            socket.Log.Output = (data, file) => { };
            socket.WaitTime = TimeSpan.FromSeconds(2);
            socket.OnMessage += (s, e) => this.OnCommand(e.Data);
            if (!Task.Run(() => socket.Connect()).Wait(3000) || socket.ReadyState != WebSocketState.Open)
            {
                return false;
            }

            this._socket = socket;
            this.Port = port;
            return true;
        }

        /// <summary>
        /// Makes the layer (LayerInfo JSON, or "" for none) the active one and tells the plug-in.
        /// </summary>
        public void SendLayer(String layerInfoJson)
        {
            this.ActiveLayer = layerInfoJson;
            var message = JsonConvert.SerializeObject(new { type = LayerMessageType, payload = layerInfoJson });
            this._socket.Send(message);
            this.MessageLogged?.Invoke("Sent " + message);
        }

        public String[] GetCommands()
        {
            lock (this._commands)
            {
                return this._commands.ToArray();
            }
        }

        public void Dispose()
        {
            this._socket?.Close();
            this._socket = null;
        }

        //#######################################################################

        private void OnCommand(String data)
        {
            var command = JObject.Parse(data);
            var text = (String)command["name"];
            foreach (var field in new[] { "args", "incrementValues" })
            {
                if (command[field] is JArray values)
                {
                    text += " [" + String.Join(", ", values.Select(v => Convert.ToString(((JValue)v).Value, CultureInfo.InvariantCulture))) + "]";
                }
            }

            lock (this._commands)
            {
                this._commands.Add(text);
            }

            this.MessageLogged?.Invoke("Command " + text);
        }

        //#######################################################################

        /// <summary>
        /// The TCP ports on which processes running that program listen on 127.0.0.1 (Linux: /proc).
        /// </summary>
        public static Int32[] GetLoopbackPorts(String programFileName)
        {
            var inodes = new HashSet<String>();
            foreach (var processDirectory in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(Char.IsDigit)))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(processDirectory, "cmdline")).Split('\0').Any(a => Path.GetFileName(a) == programFileName))
                    {
                        inodes.UnionWith(Directory.GetFiles(Path.Combine(processDirectory, "fd")).Select(ReadLink).Where(l => l.StartsWith("socket:[")).Select(l => l.Substring(8).TrimEnd(']')));
                    }
                }
                catch (Exception)
                {
                    // The process ended, or its files are not ours to read.
                }
            }

            // "sl local_address rem_address st ... inode": 0100007F is 127.0.0.1, 0A is LISTEN.
            return File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f[1].StartsWith("0100007F:") && f[3] == "0A" && inodes.Contains(f[9]))
                .Select(f => Int32.Parse(f[1].Substring(9), NumberStyles.HexNumber)).ToArray();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern Int64 readlink(String path, Byte[] buffer, UInt64 size);

        private static String ReadLink(String path)
        {
            var buffer = new Byte[256];
            var length = readlink(path, buffer, (UInt64)buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (Int32)length) : String.Empty;
        }

        /// <summary>
        /// Until connected, tries each new port of the service (or only --port N) once a second.
        /// </summary>
        private static void KeepConnected(PhotoshopUxpStandIn standIn, Int32 port)
        {
            var tried = new HashSet<Int32>();
            while (true)
            {
                if (!standIn.IsConnected)
                {
                    var ports = port > 0 ? new[] { port } : GetLoopbackPorts("Ralvivio.exe");
                    tried.IntersectWith(ports);
                    foreach (var candidate in ports.Where(p => !tried.Contains(p)))
                    {
                        if (standIn.TryConnect(candidate))
                        {
                            Console.WriteLine($"Connected to ws://127.0.0.1:{candidate}/");
                            break;
                        }

                        tried.Add(candidate);
                    }
                }

                Thread.Sleep(1000);
            }
        }

        public static void Main(String[] args)
        {
            var port = args.SkipWhile(a => a != "--port").Skip(1).Select(Int32.Parse).DefaultIfEmpty(0).First();
            using (var standIn = new PhotoshopUxpStandIn())
            {
                standIn.MessageLogged += Console.WriteLine;
                new Thread(() => KeepConnected(standIn, port)) { IsBackground = true }.Start();
                Console.WriteLine("Photoshop UXP panel stand-in: looking for the plug-in's websocket");
                String line;
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    if (line.StartsWith("layer") && standIn.IsConnected)
                    {
                        standIn.SendLayer(line.Substring(5).Trim());
                    }
                    else if (line.Trim().Length > 0)
                    {
                        Console.WriteLine(standIn.IsConnected ? "Unknown: " + line : "Not connected: " + line);
                    }
                }
            }
        }
    }
}
