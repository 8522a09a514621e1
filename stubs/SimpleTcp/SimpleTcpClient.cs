// Stands in for the SimpleTcp library (the 2.x TCP client), which is not served as a package: a client
// on a real socket with only the members that the vMix plug-in (016) calls, written from those
// callers. Connect throws when the server refuses, raises Connected and starts reading; each read
// raises DataReceived with the bytes read; the end of the link (closed by the peer or by Disconnect)
// raises Disconnected once.
namespace SimpleTcp
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class SimpleTcpClient : IDisposable
    {
        /// <summary>
        /// The server as "ip:port".
        /// </summary>
        public SimpleTcpClient(String ipPort)
        {
            var separator = ipPort.LastIndexOf(':');
            this._serverIp = ipPort.Substring(0, separator);
            this._serverPort = Int32.Parse(ipPort.Substring(separator + 1));
            this.ServerIpPort = ipPort;
        }

        public SimpleTcpClientEvents Events { get; } = new SimpleTcpClientEvents();

        public String ServerIpPort { get; }

        /// <summary>
        /// Connects to the server; throws when it cannot be reached.
        /// </summary>
        public void Connect()
        {
            lock (this._lock)
            {
                if (this._isConnected)
                {
                    return;
                }

                var client = new TcpClient();
                try
                {
                    client.Connect(this._serverIp, this._serverPort);
                }
                catch
                {
                    client.Close();
                    throw;
                }

                this._client = client;
                this._stream = client.GetStream();
                this._isConnected = true;
            }

            this.Events.HandleConnected(this, new ClientConnectedEventArgs(this.ServerIpPort));
            var stream = this._stream;
            new Thread(() => this.Receive(stream)) { IsBackground = true, Name = "SimpleTcp " + this.ServerIpPort }.Start();
        }

        public void Disconnect()
        {
            lock (this._lock)
            {
                if (!this._isConnected)
                {
                    return;
                }

                // The reading thread ends on the closed socket and raises Disconnected.
                this._client.Close();
            }
        }

        /// <summary>
        /// Sends the text as UTF-8; throws when not connected.
        /// </summary>
        public void Send(String data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            lock (this._sendLock)
            {
                var stream = this._stream;
                if (!this._isConnected || stream == null)
                {
                    throw new IOException("Not connected to the server; use Connect() first.");
                }

                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        private void Receive(NetworkStream stream)
        {
            var buffer = new Byte[65536];
            try
            {
                Int32 count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var data = new Byte[count];
                    Array.Copy(buffer, data, count);
                    try
                    {
                        this.Events.HandleDataReceived(this, new DataReceivedEventArgs(this.ServerIpPort, data));
                    }
                    catch (Exception)
                    {
                        // A subscriber's failure does not end the link.
                    }
                }
            }
            catch (Exception)
            {
                // A closed or broken socket ends the link like a close by the peer.
            }

            lock (this._lock)
            {
                this._isConnected = false;
                this._client?.Close();
                this._stream = null;
            }

            this.Events.HandleDisconnected(this, new ClientDisconnectedEventArgs(this.ServerIpPort));
        }

        private readonly String _serverIp;
        private readonly Int32 _serverPort;
        private readonly Object _lock = new Object();
        private readonly Object _sendLock = new Object();
        private Boolean _isConnected;
        private TcpClient _client;
        private NetworkStream _stream;
    }

    /// <summary>
    /// The client's events.
    /// </summary>
    public class SimpleTcpClientEvents
    {
        public event EventHandler<ClientConnectedEventArgs> Connected;

        public event EventHandler<ClientDisconnectedEventArgs> Disconnected;

        public event EventHandler<DataReceivedEventArgs> DataReceived;

        internal void HandleConnected(Object sender, ClientConnectedEventArgs args) => this.Connected?.Invoke(sender, args);

        internal void HandleDisconnected(Object sender, ClientDisconnectedEventArgs args) => this.Disconnected?.Invoke(sender, args);

        internal void HandleDataReceived(Object sender, DataReceivedEventArgs args) => this.DataReceived?.Invoke(sender, args);
    }

    public class ClientConnectedEventArgs : EventArgs
    {
        internal ClientConnectedEventArgs(String ipPort) => this.IpPort = ipPort;

        public String IpPort { get; }
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
        internal ClientDisconnectedEventArgs(String ipPort) => this.IpPort = ipPort;

        public String IpPort { get; }
    }

    public class DataReceivedEventArgs : EventArgs
    {
        internal DataReceivedEventArgs(String ipPort, Byte[] data)
        {
            this.IpPort = ipPort;
            this.Data = data;
        }

        public String IpPort { get; }

        public Byte[] Data { get; }
    }
}
