/*
 * Talks to a local plugin over a loopback TCP connection whose port number is read from a text
 * file given to Init. Outgoing messages are UTF-8 lines shaped "id|text". Send uses id 0, and
 * SendAndReceive uses a fresh id, then blocks until the read loop stores a reply with that id or
 * the timeout expires. The read loop files replies with a positive id in a shared dictionary and
 * signals a wait handle. Other parsed replies are raised through EventReceived. Sending connects
 * lazily when no connection is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zalbevan
{
    public class PluginCommunication : IPluginCommunication, IDisposable
    {
        /// <summary>
        /// Set by Init; Connect rereads the port from this file on every attempt.
        /// </summary>
        private String _portFilePath;
        private Boolean _isConnecting;
        /// <summary>
        /// Last id handed out by SendAndReceive; it is incremented under the _responses lock, and
        /// unchecked lets it wrap past Int32.MaxValue.
        /// </summary>
        private Int32 _messageId;

        private readonly Object _lockObject = new Object();
        /// <summary>
        /// Replies waiting for their caller, keyed by message id. ReadCallback fills them and
        /// SendAndReceive removes them. Access is guarded by locking the dictionary itself, not
        /// _lockObject.
        /// </summary>
        private readonly Dictionary<Int32, String> _responses = new Dictionary<Int32, String>();
        /// <summary>
        /// Signalled on any reply. Waiters wake for all ids, so each one rechecks the dictionary
        /// for its own id.
        /// </summary>
        private readonly ManualResetEvent _responseResetEvent = new ManualResetEvent(true);

        private readonly Byte[] _buffer;
        private TcpClient _client;
        private NetworkStream _networkStream;

        public Boolean IsConnected => _client?.Connected ?? false;

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<MessageEventArgs> EventReceived;

        public PluginCommunication()
        {
            // Shared chunk buffer, refilled for each synchronous Read inside ReadCallback.
            _buffer = new Byte[16386];
        }

        public void Init(String portFilePath)
        {
            _portFilePath = portFilePath;
        }

        public void Connect()
        {
            if (this.IsConnected || _isConnecting)
            {
                Tracer.Trace("Already connected or connecting");
                return;
            }

            if (!File.Exists(_portFilePath))
            {
                Tracer.Warning("Port file does not exist");
                return;
            }

            var port = -1;

            try
            {
                // The file must hold only an integer; Int32.TryParse accepts surrounding
                // whitespace such as a trailing newline.
                if (!Int32.TryParse(File.ReadAllText(_portFilePath), out port))
                {
                    Tracer.Warning("Invalid port file");
                    return;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning("Error reading port file", e);
                return;
            }

            if (port <= 0)
            {
                Tracer.Warning("Port not found");
                return;
            }

            Tracer.Trace($"Port {port}");

            // Drops any earlier client before creating a new one.
            this.Disconnect();

            lock (_lockObject)
            {
                _isConnecting = true;

                try
                {
                    _client = new TcpClient();

                    var remoteEp = new IPEndPoint(IPAddress.Loopback, port);

                    // Connects synchronously while holding the lock, so a concurrent Disconnect
                    // waits until this attempt finishes.
                    _client.Connect(remoteEp);

                    _networkStream = _client.GetStream();

                    // The read loop is armed before Connected fires, so handlers can send right
                    // away and receive replies.
                    this.BeginRead();

                    Tracer.Trace("Client connected");

                    this.Connected?.Invoke(this, new EventArgs());
                }
                catch (Exception e)
                {
                    // This one socket error code is logged with its message only; every other
                    // failure is logged with the full exception.
                    if (e is SocketException se && se.NativeErrorCode == 10061)
                    {
                        Tracer.Error("Connect() failed: " + e.Message);
                    }
                    else
                    {
                        Tracer.Error("Connect() failed", e);
                    }

                    this.Disconnect();
                }

                // Cleared after both success and failure, because the catch block swallows the
                // exception.
                _isConnecting = false;
            }
        }

        public void Disconnect()
        {
            lock (_lockObject)
            {
                try
                {
                    if (_client != null)
                    {
                        // Disconnected is raised only if the socket was still connected; a client
                        // that had already dropped is closed silently.
                        if (_client.Connected)
                        {
                            _client.GetStream()?.Close();

                            Tracer.Trace("Client disconnected");

                            this.Disconnected?.Invoke(this, new EventArgs());
                        }

                        _client.Close();
                        _client = null;
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error("Disconnect() failed", e);
                }
            }
        }

        private void BeginRead()
        {
            // A zero-length read serves only as a wake-up when data arrives. The real bytes are
            // read synchronously in ReadCallback.
            _networkStream.BeginRead(_buffer, 0, 0, this.ReadCallback, null);
        }

        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                _networkStream.EndRead(ar);

                // Completion with nothing available is treated as the remote side closing, so the
                // client is torn down.
                if (!_networkStream.DataAvailable)
                {
                    Tracer.Warning("Nothing to read");
                    this.Disconnect();
                    return;
                }

                var sb = new StringBuilder(_buffer.Length);

                var totalBytesRead = 0;

                // Concatenates every chunk available at this moment into a single response string.
                while (_networkStream.DataAvailable)
                {
                    var bytesRead = _networkStream.Read(_buffer, 0, _buffer.Length);

                    Tracer.Trace($"Received from server: {bytesRead} bytes");

                    sb.Append(Encoding.UTF8.GetString(_buffer, 0, bytesRead));

                    totalBytesRead += bytesRead;
                }

                Tracer.Trace($"All {totalBytesRead} bytes received.");

                var response = sb.ToString();

                var trimmedResponse = response.Substring(0, Math.Min(20, response.Length));

                Tracer.Trace("Response received: '" + trimmedResponse + (trimmedResponse.Length < response.Length ? "..." : "") + "'");

                // Splits at the first bar. "42|ok" stores "ok" under id 42. "0|ping" raises
                // EventReceived with "ping". Text with no bar, or a bar in first position, is
                // rejected.
                var index = response.IndexOf('|');
                if (index <= 0 || !Int32.TryParse(response.Substring(0, index), out var id))
                {
                    Tracer.Warning("Invalid response");
                }
                else if (id > 0)
                {
                    lock (_responses)
                    {
                        _responses[id] = response.Substring(index + 1);
                    }

                    _responseResetEvent.Set();
                }
                else
                {
                    this.EventReceived?.Invoke(this, new MessageEventArgs(response.Substring(index + 1)));
                }

                // Re-armed only after a successful pass; any exception ends the read loop until
                // the next Connect.
                this.BeginRead();
            }
            catch (Exception e)
            {
                if (e is ObjectDisposedException)
                {
                    Tracer.Error("Cannot read: " + e.Message);
                }
                else
                {
                    Tracer.Error("Cannot read", e);
                }
            }
        }

        public void Send(String message)
        {
            try
            {
                this.RawSend($"0|{message}");
            }
            catch (Exception e)
            {
                Tracer.Error("Send() error", e);
            }
        }

        /// <summary>
        /// Returns the reply text, or "" on timeout or any other error, since the TimeoutException
        /// thrown below is caught and logged here.
        /// </summary>
        public String SendAndReceive(String message, Int32 millisecondsTimeout = 5000)
        {
            try
            {
                // Clears signals from earlier replies. Stray wake-ups do no harm, because the loop
                // checks the dictionary after every wait.
                _responseResetEvent.Reset();

                var id = 0;
                lock (_responses)
                {
                    unchecked { _messageId++; }
                    id = _messageId;
                }

                this.RawSend($"{id}|{message}");

                var remainingTimeout = millisecondsTimeout;
                var started = DateTime.Now;

                do
                {
                    // Wakes on any reply or when the remaining time runs out; the result is
                    // ignored and the dictionary decides.
                    _responseResetEvent.WaitOne(remainingTimeout);

                    lock (_responses)
                    {
                        if (_responses.ContainsKey(id))
                        {
                            var response = _responses[id];

                            _responses.Remove(id);

                            return response;
                        }
                    }

                    // Shrinks the wait by the elapsed time. With 5000 ms and 1200 ms already
                    // spent, the next wait is at most 3800 ms.
                    remainingTimeout = millisecondsTimeout - Convert.ToInt32((DateTime.Now - started).TotalMilliseconds);

                } while (remainingTimeout > 0);

                var e = $"No response received for message {id} in {millisecondsTimeout} ms";

                Tracer.Trace(e);

                throw new TimeoutException(e);
            }
            catch (Exception e)
            {
                Tracer.Error("SendAndReceive() error", e);
                return "";
            }
        }

        private void RawSend(String message)
        {
            try
            {
                // Sending reconnects on demand. If that still fails, the message is dropped with
                // only a trace and no exception.
                if (!this.IsConnected)
                {
                    this.Connect();
                }

                if (!this.IsConnected)
                {
                    Tracer.Trace("Not connected");
                    return;
                }

                Tracer.Trace("Sending '" + message + "'");

                // Each message ends with a newline.
                message += "\n";

                var messageBytes = Encoding.UTF8.GetBytes(message);

                // The write is asynchronous and not awaited. The byte count travels as the async
                // state so SendCallback can log it.
                _client.GetStream().BeginWrite(messageBytes, 0, messageBytes.Length, SendCallback, messageBytes.Length);
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot send message: " + e.Message);
                throw;
            }
        }

        private void SendCallback(IAsyncResult result)
        {
            // AsyncState is the Int32 byte count passed by RawSend.
            var bytesSent = (Int32)result.AsyncState;

            Tracer.Trace($"{bytesSent} bytes sent");
        }

        /// <summary>
        /// Disposal only disconnects, and any error is logged rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Disconnect();
            }
            catch (Exception e)
            {
                Tracer.Error("Dispose() error", e);
            }
        }
    }
}
