// Stands in for the application's end of the loopback link that Adobe applications' control-surface
// plug-ins (payloads for the applications, not in the repo) keep with the Zalbevan plug-ins: it
// listens on a free localhost port, writes the port into a port file where the plug-in looks, and
// takes "id|text" messages, a line each. Id 0 wants no answer; the answer to a positive id goes back
// as "id|answer" in one write, without an end mark, as the plug-ins' PluginCommunication reads it, and
// so does an event ("0|text") to the plug-in.
namespace Zalbevan.Stubs
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class ControlSurfaceChannel : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly String _portFilePath;
        private readonly Func<String, String> _answer;
        private readonly Object _answerLock = new Object();
        private NetworkStream _client;

        /// <summary>
        /// The answer function gets the text of each message (after its id) and gives its answer,
        /// one message at a time.
        /// </summary>
        public ControlSurfaceChannel(String portFilePath, Func<String, String> answer)
        {
            this._portFilePath = portFilePath;
            this._answer = answer;
        }

        /// <summary>
        /// Each message received, as "id|text", with the answer to it.
        /// </summary>
        public event Action<String, String> MessageReceived;

        public String PortFilePath => this._portFilePath;

        public void Start()
        {
            this._listener.Start();
            Directory.CreateDirectory(Path.GetDirectoryName(this._portFilePath));
            File.WriteAllText(this._portFilePath, ((IPEndPoint)this._listener.LocalEndpoint).Port.ToString());
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends the plug-in last linked an event, "0|text"; nothing when none is linked.
        /// </summary>
        public void SendEvent(String text)
        {
            var bytes = Encoding.UTF8.GetBytes("0|" + text);
            this._client?.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            this._listener.Stop();
            File.Delete(this._portFilePath);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var client = this._listener.AcceptTcpClient();
                    new Thread(() => this.ServeClient(client.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void ServeClient(NetworkStream stream)
        {
            this._client = stream;
            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    var separator = line.IndexOf('|');
                    var id = separator > 0 && Int32.TryParse(line.Substring(0, separator), out var value) ? value : -1;
                    String answer;
                    lock (this._answerLock)
                    {
                        answer = this._answer(line.Substring(separator + 1));
                    }

                    if (id > 0)
                    {
                        var bytes = Encoding.UTF8.GetBytes(id + "|" + answer);
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    this.MessageReceived?.Invoke(line, answer);
                }
            }
            catch (Exception)
            {
                // The plug-in closed the link.
            }
        }
    }
}
