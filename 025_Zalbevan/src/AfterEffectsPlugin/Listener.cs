using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// This class listens for events from After Effects plugin.
    /// </summary>
    public class Listener : IListener, IDisposable
    {
        public event EventHandler<EventArgs> ClientConnected;

        public event EventHandler<MessageEventArgs> EventReceived;

        private readonly IConfigurationManager _configurationManager;

        private TcpListener _server;
        private NetworkStream _networkStream;
        private readonly Byte[] _buffer;
        // Bytes received and not yet handled: the start of a message still on its way.
        private readonly List<Byte> _received = new List<Byte>();

        public Listener(IConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
            // Receive buffer reused for every read; a message is collected in chunks of this size.
            _buffer = new Byte[0x4002];
        }

        /// <summary>
        /// Start to create a TCP listener.
        /// </summary>
        public void StartListening()
        {
            try
            {
                // Stopping any previous server first means each restart publishes a new port and
                // the old accept loop ends.
                StopListening();

                // Binding to port 0 lets the OS pick a free loopback port, which is then published
                // through the port file for the plug-in.
                _server = new TcpListener(IPAddress.Loopback, 0);
                _server.Start();

                var port = NetworkHelpers.GetPort(_server.LocalEndpoint);
                Tracer.Trace($"Server port: {port}");
                _configurationManager.ServerPort = port;

                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var client = _server.AcceptTcpClient();
                            // Only the latest client's stream is kept; a newer connection replaces
                            // the stream used by reads.
                            _networkStream = client.GetStream();
                            BeginRead();

                            Tracer.Trace("Client connected");

                            ClientConnected?.Invoke(this, new EventArgs());
                        }
                    }
                    catch (Exception e)
                    {
                        // Error 10004 is the interrupted accept raised when the listener is
                        // stopped, logged without the stack trace.
                        if (e is SocketException se && 10004 == se.ErrorCode)
                        {
                            Tracer.Error("Error waiting for client: " + e.Message);
                        }
                        else
                        {
                            Tracer.Error("Error waiting for client", e);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Tracer.Error("StartListening() error", e);
            }
        }

        private void BeginRead()
        {
            // A zero-length read only waits for data to arrive; the real bytes are read
            // synchronously in the callback.
            _networkStream.BeginRead(_buffer, 0, 0, ReadCallback, null);
        }

        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                _networkStream.EndRead(ar);

                // No data after the wait is treated as a closed connection, and a fresh listener
                // on a new port is started, unless listening was stopped.
                if (!_networkStream.DataAvailable)
                {
                    Tracer.Warning("Nothing to read");
                    _received.Clear();
                    if (_server != null)
                    {
                        StartListening();
                    }

                    return;
                }

                // Read all bytes
                var bytesTotal = 0;
                // Reads while bytes are buffered; a message sent in several packets is kept
                // until its last bytes arrive.
                while (_networkStream.DataAvailable)
                {
                    var length = _networkStream.Read(_buffer, 0, _buffer.Length);
                    Tracer.Trace($"Received from server: {length} bytes");

                    _received.AddRange(new ArraySegment<Byte>(_buffer, 0, length));
                    bytesTotal += length;
                }
                Tracer.Trace($"All {bytesTotal} bytes received.");

                // Message body format: length|message, the length in UTF-8 bytes. One read can
                // hold several messages.
                while (_received.Count > 0)
                {
                    var message = _received.ToArray();
                    var messageStartIndex = Array.IndexOf(message, (Byte)'|');
                    // The message must start with a numeric prefix before '|'; an invalid one
                    // drops what was received.
                    if (messageStartIndex <= 0 || !Int32.TryParse(Encoding.UTF8.GetString(message, 0, messageStartIndex), out var expectedLength) || expectedLength < 0)
                    {
                        Tracer.Warning("Invalid message format");
                        _received.Clear();
                    }
                    else if (message.Length - messageStartIndex - 1 < expectedLength)
                    {
                        break;
                    }
                    else
                    {
                        // Handle event
                        EventReceived?.Invoke(this, new MessageEventArgs(Encoding.UTF8.GetString(message, messageStartIndex + 1, expectedLength)));
                        _received.RemoveRange(0, messageStartIndex + 1 + expectedLength);
                    }
                }

                // Re-arms the wait for the next message whether or not this one was valid.
                BeginRead();
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot read message", e);
            }
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void StopListening()
        {
            try
            {
                if (_server != null)
                {
                    _server.Stop();
                    _server = null;
                    Tracer.Trace("Server was closed");
                }
            }
            catch (Exception e)
            {
                Tracer.Error("Stop listening failed", e);
            }
        }

        public void Dispose()
        {
            try
            {
                StopListening();
            }
            catch (Exception e)
            {
                Tracer.Error("Listener Dispose() error", e);
            }
        }
    }
}
