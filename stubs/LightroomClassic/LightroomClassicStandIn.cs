// Stand-in for Lightroom Classic with the Lua add-on that the Lightroom plug-in (020) talks to, which
// are not here. As the add-on does, it listens on two loopback ports and writes them into the port
// files FeatherPluginServer (the port the plug-in sends its requests to) and FeatherPluginClient (the
// port the plug-in receives the answers and events from) in the temporary folder. The lines are
// "id|text": a request with an id above 0 gets its answer under that id, a failed one under -id, and
// "0|name|parameter" is an event. It answers "handshake|" with "ok", keeps the logging mode that
// "setlogging|" sets and "getlogging|" asks, records "ping|" and every other line, and refuses the
// scripts ("runscript|..."), which it cannot run. Typed lines "event NAME [PARAMETER]" send events.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class LightroomClassicStandIn : IDisposable
    {
        private readonly TcpListener _requestListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener _answerListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<String> _received = new List<String>();
        private NetworkStream _answerStream;
        private String _loggingMode = "";

        /// <summary>
        /// The port file the plug-in reads for the port it sends to.
        /// </summary>
        public static String RequestPortFile => Path.Combine(Path.GetTempPath(), "FeatherPluginServer");

        /// <summary>
        /// The port file the plug-in reads for the port it receives from.
        /// </summary>
        public static String AnswerPortFile => Path.Combine(Path.GetTempPath(), "FeatherPluginClient");

        /// <summary>
        /// Each line received, with its answer (null for none).
        /// </summary>
        public event Action<String, String> MessageReceived;

        /// <summary>
        /// True once the plug-in has connected to both ports.
        /// </summary>
        public Boolean IsConnected => this._answerStream != null && this._requestConnected;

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
        /// Sends the plug-in an event.
        /// </summary>
        public void SendEvent(String name, String parameter = "") => this.SendLine("0|" + name + "|" + parameter);

        public void Dispose()
        {
            this._requestListener.Stop();
            this._answerListener.Stop();
            this._answerStream?.Close();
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
                    var client = this._requestListener.AcceptTcpClient();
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
                    this._answerStream = this._answerListener.AcceptTcpClient().GetStream();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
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
                    var answer = this.Answer(line.Substring(separator + 1), out var failed);

                    // Id 0 is a message that wants no answer.
                    if (id > 0)
                    {
                        this.SendLine((failed ? -id : id) + "|" + answer);
                    }

                    this.MessageReceived?.Invoke(line, id > 0 ? answer : null);
                }
            }
            catch (Exception)
            {
                // The plug-in closed the link.
            }

            this._requestConnected = false;
        }

        /// <summary>
        /// "function|parameters": the answer, and whether the request failed.
        /// </summary>
        private String Answer(String request, out Boolean failed)
        {
            var separator = request.IndexOf('|');
            var function = separator < 0 ? request : request.Substring(0, separator);
            var parameters = separator < 0 ? "" : request.Substring(separator + 1);
            failed = false;
            switch (function)
            {
                case "handshake":
                    return "ok";
                case "ping":
                    return "";
                case "getlogging":
                    return this._loggingMode;
                case "setlogging":
                    this._loggingMode = parameters;
                    return "";
                case "runscript":
                    failed = true;
                    return "Scripts are not run here";
                default:
                    failed = true;
                    return $"Unknown request '{function}'";
            }
        }

        /// <summary>
        /// Text to the plug-in's receiving side in one write, ended by a newline.
        /// </summary>
        public void SendLine(String line)
        {
            var stream = this._answerStream;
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

        private volatile Boolean _requestConnected;

        //#######################################################################

        /// <summary>
        /// Prints each line and its answer; "event NAME [PARAMETER]" sends an event, "quit" or the
        /// end of the input ends it.
        /// </summary>
        public static void Main(String[] args)
        {
            using (var standIn = new LightroomClassicStandIn())
            {
                standIn.MessageReceived += (line, answer) => Console.WriteLine(answer == null ? $"< {line}" : $"< {line}\n> {answer}");
                standIn.Start();
                Console.WriteLine($"Lightroom Classic stand-in: {RequestPortFile} and {AnswerPortFile} written");

                String input;
                while ((input = Console.ReadLine()) != null && input.Trim() != "quit")
                {
                    var words = input.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length >= 2 && words[0] == "event")
                    {
                        standIn.SendEvent(words[1], words.Length > 2 ? words[2] : "");
                        Console.WriteLine($"> 0|{words[1]}|{(words.Length > 2 ? words[2] : "")}");
                    }
                    else if (words.Length > 0)
                    {
                        Console.WriteLine("Commands: event NAME [PARAMETER], quit");
                    }
                }
            }
        }
    }
}
