// Stand-in for Ableton Live and its remote script, which are not here: it speaks the script's side of
// the protocol of 015. It reads the two ports that the plug-in writes to its port file, connects to its
// event and reply listeners and sends "echo" with a port of its own, on which the plug-in sends its
// commands. Every message is UTF-8 JSON after a 4-byte length in machine byte order: an event
// {"EventName","Args"}, or an array of commands {"Id","CommandName","Args","Values"}. It records each
// command, answers the commands that carry an Id (the selected clip's name from the clip events it
// sent) and acknowledges the other batches with an empty message.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class AbletonLiveStandIn : IDisposable
    {
        /// <summary>
        /// The plug-in's port file: the event port, then the reply port, one a line.
        /// </summary>
        public static readonly String PortFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "ZalbevanPlugins", "AbletonPlugin", "port");

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<String> _received = new List<String>();
        private TcpClient _events;
        private TcpClient _replies;
        private String _selectedClipName;

        /// <summary>
        /// Each received command, as compact JSON.
        /// </summary>
        public event Action<String> CommandReceived;

        public Int32 Port => ((IPEndPoint)this._listener.LocalEndpoint).Port;

        public void Start()
        {
            this._listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Connects to the ports of the port file, waiting for it up to the timeout, and sends "echo".
        /// </summary>
        public Boolean Connect(Int32 timeoutMilliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                try
                {
                    var ports = File.ReadAllLines(PortFilePath).Select(Int32.Parse).ToArray();
                    this.Close();
                    this._events = new TcpClient("127.0.0.1", ports[0]);
                    this._replies = new TcpClient("127.0.0.1", ports[1]);
                    this.SendEvent("echo", this.Port.ToString());
                    return true;
                }
                catch (Exception) when (DateTime.Now < until)
                {
                    Thread.Sleep(200);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public String[] GetReceivedCommands()
        {
            lock (this._received)
            {
                return this._received.ToArray();
            }
        }

        public void SendEvent(String eventName, params String[] args)
        {
            if (eventName == "CurrentAbletonClipSlotChanged" || eventName == "IWS_SELECTED_CLIP_CHANGED")
            {
                this._selectedClipName = String.IsNullOrEmpty(args.FirstOrDefault()) ? null : (String)JObject.Parse(args[0])["name"];
            }

            Send(this._events, JsonConvert.SerializeObject(new { EventName = eventName, Args = args }));
        }

        public void Dispose()
        {
            this.Close();
            this._listener.Stop();
        }

        private void Close()
        {
            this._events?.Close();
            this._replies?.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var client = this._listener.AcceptTcpClient();
                    new Thread(() => this.ReadCommands(client.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void ReadCommands(Stream stream)
        {
            try
            {
                Byte[] message;
                while ((message = Read(stream)) != null)
                {
                    var replies = new JArray();
                    foreach (var command in JArray.Parse(Encoding.UTF8.GetString(message)).OfType<JObject>())
                    {
                        var line = command.ToString(Formatting.None);
                        lock (this._received)
                        {
                            this._received.Add(line);
                        }

                        this.CommandReceived?.Invoke(line);
                        if (command["Id"]?.Type == JTokenType.String)
                        {
                            replies.Add(this.Answer(command));
                        }
                    }

                    Send(this._replies, replies.Count == 0 ? "" : replies.ToString(Formatting.None));
                }
            }
            catch (Exception)
            {
                // The plug-in closed the connection.
            }
        }

        // The reply to a request: the selected clip's name for IWS_GET_SELECTED_CLIP_NAME, else the command's own arguments.
        private JObject Answer(JObject command)
        {
            var reply = new JObject { ["Id"] = command["Id"], ["CommandName"] = command["CommandName"], ["Args"] = command["Args"], ["Values"] = command["Values"] };
            if ((String)command["CommandName"] == "IWS_GET_SELECTED_CLIP_NAME")
            {
                reply["Args"] = new JArray(this._selectedClipName);
            }

            return reply;
        }

        private static Byte[] Read(Stream stream)
        {
            var header = ReadExactly(stream, 4);
            return header == null ? null : ReadExactly(stream, BitConverter.ToInt32(header, 0));
        }

        private static Byte[] ReadExactly(Stream stream, Int32 count)
        {
            var buffer = new Byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }

                read += n;
            }

            return buffer;
        }

        private static void Send(TcpClient client, String json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            var stream = client.GetStream();
            lock (client)
            {
                stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                stream.Write(body, 0, body.Length);
            }
        }

        // Words split at spaces; a word in single quotes may hold spaces and double quotes.
        private static String[] SplitWords(String line)
            => line.Split('\'').SelectMany((part, i) => i % 2 == 1 ? new[] { part } : part.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();

        /// <summary>
        /// Run from a shell, under a process name of Live: connects to the plug-in and prints each
        /// command it receives. Typed lines: "event NAME [ARG]..." sends an event (words in single
        /// quotes may hold spaces, e.g. event CurrentAbletonTrackChanged '{"name":"Bass","type":"midi"}'),
        /// "connect" reads the port file again and reconnects, "quit" (or the end of the input) sends
        /// "disconnect" and ends it.
        /// </summary>
        public static void Main()
        {
            using (var standIn = new AbletonLiveStandIn())
            {
                standIn.CommandReceived += line => Console.WriteLine("command " + line);
                standIn.Start();
                Console.WriteLine("Ableton Live stand-in listening on localhost:" + standIn.Port);
                Console.WriteLine(standIn.Connect(60000) ? "connected" : "no port file at " + PortFilePath);
                String input;
                while ((input = Console.ReadLine()) != null && input != "quit")
                {
                    var words = SplitWords(input);
                    try
                    {
                        if (words.Length > 1 && words[0] == "event")
                        {
                            standIn.SendEvent(words[1], words.Skip(2).ToArray());
                            Console.WriteLine("sent event " + words[1]);
                        }
                        else if (words.FirstOrDefault() == "connect")
                        {
                            Console.WriteLine(standIn.Connect(10000) ? "connected" : "no port file at " + PortFilePath);
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("error " + exception.Message);
                    }
                }

                try
                {
                    standIn.SendEvent("disconnect");
                }
                catch (Exception)
                {
                    // Not connected.
                }
            }
        }
    }
}
