// Stand-in for the Aurora HDR photo editor, which is not here: it serves the editor's side of the
// plug-in protocol of 003 (one JSON object per line over TCP on localhost:61883), records the
// commands and adjustments it receives and sends mode changes back.
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class AuroraHdrStandIn : IDisposable
    {
        public const Int32 Port = 61883;

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, Port);
        private readonly List<String> _received = new List<String>();
        private StreamWriter _client;

        /// <summary>
        /// Each received line, as the plug-in wrote it.
        /// </summary>
        public event Action<String> LineReceived;

        public void Start()
        {
            this._listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public String[] GetReceivedLines()
        {
            lock (this._received)
            {
                return this._received.ToArray();
            }
        }

        /// <summary>
        /// Tells the connected plug-in that the editor switched to another mode.
        /// </summary>
        public void SendMode(String mode) => this._client?.Write("{\"mode\":\"" + mode + "\"}");

        public void Dispose() => this._listener.Stop();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var stream = this._listener.AcceptTcpClient().GetStream();
                    this._client = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lock (this._received)
                        {
                            this._received.Add(line);
                        }

                        this.LineReceived?.Invoke(line);
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Run from a shell: prints what the plug-in sends; a line typed as "mode NAME" switches the mode.
        /// </summary>
        public static void Main()
        {
            using (var standIn = new AuroraHdrStandIn())
            {
                standIn.LineReceived += Console.WriteLine;
                standIn.Start();
                Console.WriteLine("Aurora HDR stand-in listening on localhost:" + Port);
                String input;
                while ((input = Console.ReadLine()) != null)
                {
                    if (input.StartsWith("mode "))
                    {
                        standIn.SendMode(input.Substring(5));
                    }
                }
            }
        }
    }
}
