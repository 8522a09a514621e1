/*
 * Keeps a TCP link over loopback to a local server whose port is read from a text file, and
 * exchanges newline-terminated UTF-8 messages framed as "id|payload". Connect opens the socket and
 * arms an asynchronous read. ReadCallback drains each burst of incoming bytes, stores payloads
 * with a positive id in a shared dictionary and signals a wait handle, and raises EventReceived
 * for other ids. SendAndReceive takes the next id, sends through RawSend and waits on that handle
 * until its id appears or time runs out, while Send uses id 0 for one-way messages. _lockObject
 * serializes connecting, disconnecting and writing, and the _responses dictionary's own lock
 * guards the id counter and the stored replies.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Owns at most one TcpClient at a time, and each successful Connect replaces it; Init must
    /// supply the port file path before anything connects.
    /// </summary>
    public class PluginCommunication : IPluginCommunication, IDisposable
    {
        private String _portFilePath;
        /// <summary>
        /// True only while Connect is inside its locked attempt; Connect checks it first and
        /// returns early, so a call arriving mid-attempt does not start another.
        /// </summary>
        private Boolean _isConnecting;
        /// <summary>
        /// Last id handed out by SendAndReceive, incremented under the _responses lock, so the
        /// first request uses 1 and requests never use 0, which Send reserves for one-way messages.
        /// </summary>
        private Int32 _messageId;
        private readonly Object _lockObject = new Object();
        /// <summary>
        /// Payloads of answered requests keyed by id, filled by ReadCallback and removed by the
        /// SendAndReceive call waiting for that id; locked on the dictionary itself.
        /// </summary>
        private readonly Dictionary<Int32, String> _responses = new Dictionary<Int32, String>();
        /// <summary>
        /// Manual-reset and created signaled: SendAndReceive resets it before sending and
        /// ReadCallback sets it after storing any response, so a waiter wakes and then checks the
        /// dictionary for its own id.
        /// </summary>
        private readonly ManualResetEvent _responseResetEvent = new ManualResetEvent(true);
        /// <summary>
        /// Reused by every Read in ReadCallback; its length is the most bytes taken in one pass.
        /// </summary>
        private readonly Byte[] _buffer;

        // Events
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<MessageEventArgs> EventReceived;

        /// <summary>
        /// Mirrors TcpClient.Connected and is false when no client exists, e.g. before the first
        /// Connect or after Disconnect.
        /// </summary>
        public Boolean IsConnected => this._client?.Connected ?? false;

        /// <summary>
        /// Possibly returns null
        /// </summary>
        private TcpClient _client;
        
        /// <summary>
        /// Possibly returns null
        /// </summary>
        private NetworkStream _networkStream;

        // Constructor
        public PluginCommunication()
        {
            this._buffer = new Byte[16386];
        }
        
        /// <summary>
        /// Only stores the path; the file is read on each Connect, so a port written later is still
        /// picked up.
        /// </summary>
        public void Init(String portFilePath) => this._portFilePath = portFilePath;

        /// <summary>
        /// Returns after tracing on every failure instead of throwing, so callers check IsConnected
        /// afterwards, as RawSend does.
        /// </summary>
        public void Connect()
        {
            if (this.IsConnected || this._isConnecting)
            {
                Tracer.Trace("Already connected or connecting");
                return;
            }

            if (!File.Exists(this._portFilePath))
            {
                Tracer.Warning("Port file does not exist");
                return;
            }
            
            Int32 port = -1;
            // The whole file text must parse as an integer, e.g. "52100" gives port 52100; "0"
            // parses but is refused below because it is not positive.
            try
            {
                // ExtenisonPlugin writes the port into this file at startup
                if (!Int32.TryParse(File.ReadAllText(this._portFilePath), out port))
                {
                    Tracer.Warning("Invalid port file");
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Error reading port file", ex);
                return;
            }

            // if somehow the port could not be read...
            if (port <= 0)
            {                
                Tracer.Warning("Port not found");
                return;
            }
            Tracer.Trace($"Port {port}");

            // Disconnect if there's a stale client
            this.Disconnect();

            // The lock is reentrant, so this also works when RawSend calls Connect while already
            // holding _lockObject, and the catch's Disconnect re-enters it too.
            lock (this._lockObject)
            {
                this._isConnecting = true;
                try
                {
                    this._client = new TcpClient();
                    // Only the loopback address is used, so the server must run on the same
                    // machine.
                    var remoteEndPoint = new IPEndPoint(IPAddress.Loopback, port);
                    this._client.Connect(remoteEndPoint);
                    this._networkStream = this._client.GetStream();
                    // Reading is armed before Connected fires, so handlers that send straight away
                    // already have a reader for replies.
                    this.BeginRead();
                    Tracer.Trace("Client connected");
                    this.Connected?.Invoke(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    // For this one native socket error code only the message is logged; any other
                    // failure is logged with the full exception.
                    if (ex is SocketException socketException && 10061 == socketException.NativeErrorCode)
                    {
                        Tracer.Error("Connect() failed: " + ex.Message);
                    }
                    else
                    {
                        Tracer.Error("Connect() failed", ex);
                    }

                    // Closes the half-made client so IsConnected stays false and a later call can
                    // retry.
                    this.Disconnect();
                }
                // Reached on success and failure alike because the catch does not rethrow.
                this._isConnecting = false;
            }
        }

        public void Disconnect()
        {
            lock (this._lockObject)
            {
                try
                {
                    if (this._client != null)
                    {
                        // Disconnected is raised only when the client was still connected, so
                        // closing a client that never connected or had already dropped raises no
                        // event.
                        if (this._client.Connected)
                        {
                            (this._client.GetStream())?.Close();
                            Tracer.Trace("Client disconnected");
                            this.Disconnected?.Invoke(this, new EventArgs());
                        }

                        // Closed and cleared in every case, so IsConnected reports false
                        // afterwards.
                        this._client.Close();
                        this._client = null;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Error("Disconnect() failed", ex);
                }
            }
        }
        
        /// <summary>
        /// Asks for zero bytes, so the asynchronous read itself consumes no data; ReadCallback then
        /// pulls the bytes with synchronous Read calls.
        /// </summary>
        private void BeginRead() => this._networkStream.BeginRead(this._buffer, 0, 0, this.ReadCallback, null);

        /// <summary>
        /// Each successful pass re-arms BeginRead at its end; an early return or a caught exception
        /// leaves no pending read until the next Connect.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                this._networkStream.EndRead(ar);
                // No data after the read completes is taken as the peer closing, so the link is
                // torn down and reading is not re-armed.
                if (!this._networkStream.DataAvailable)
                {                    
                    Tracer.Warning("Nothing to read");
                    this.Disconnect();
                    return;
                }
                // AfterEffects server may have sent several packets in a single pass
                // BeginRead will never know how many bytes have ultimately been read
                var response = new StringBuilder(this._buffer.Length);
                var totalBytesRead = 0;
                // Keeps reading while the socket reports buffered data; everything gathered in one
                // callback is joined and parsed below as a single message.
                do
                {                    
                    var bytesReadInThisPass = this._networkStream.Read(this._buffer, 0, this._buffer.Length);
                    Tracer.Trace($"Received from server: {bytesReadInThisPass} bytes");
                    response.Append(Encoding.UTF8.GetString(this._buffer, 0, bytesReadInThisPass));
                    totalBytesRead += bytesReadInThisPass;
                } while (this._networkStream.DataAvailable);                
                Tracer.Trace($"All {totalBytesRead} bytes received.");
                
                var responseString = response.ToString();
                // Log preview of at most 20 characters, with "..." added only when the text was
                // longer, e.g. a 50-character response shows 20 characters and "...".
                var abbrevResponseString = responseString.Substring(0, Math.Min(20, responseString.Length));
                Tracer.Trace($"Response received: '{abbrevResponseString}{(abbrevResponseString.Length < responseString.Length?"...":"")}'");

                // Message must contain an id separated by a vertical pipe ("|" == ASCII 124 decimal, 0x7C hex) from the actual message
                // Message id must be 1 or more; id == 0 signifies it's a broadcast, 1-way message sent independently by the server
                var indexOfPipe = responseString.IndexOf('|');
                // indexOfPipe <= 0 rejects both a missing pipe (-1) and a leading pipe (0).
                // "7|done" gives id 7 and payload "done"; "0|tick" goes to EventReceived with
                // "tick", as does a negative id such as "-3|x".
                if (indexOfPipe <= 0 || !Int32.TryParse(responseString.Substring(0, indexOfPipe), out var messageId))
                {
                    Tracer.Warning("Invalid response");
                }
                else if (messageId > 0)
                {
                    // If there is already a matching messageId in the dictionary, it will be overwritten                    
                    lock (this._responses)
                    {
                        this._responses[messageId] = responseString.Substring(indexOfPipe + 1);
                    }
                    // Wakes every waiting SendAndReceive; each checks the dictionary for its own
                    // id and waits again if it is absent.
                    this._responseResetEvent.Set();
                }
                else
                {
                    // Raised on the read callback before the next read is armed, so a slow handler
                    // delays receiving.
                    this.EventReceived?.Invoke(this, new MessageEventArgs(responseString.Substring(indexOfPipe + 1)));
                }

                // Restart BeginRead
                this.BeginRead();
            }
            catch (Exception ex)
            {
                if (ex is ObjectDisposedException)
                {
                    // This type arises when the stream has been closed, for example by Disconnect,
                    // so only its message is logged.
                    Tracer.Error("Cannot read: " + ex.Message);
                }
                else
                {
                    Tracer.Error("Cannot read", ex);
                }
            }
        }

        /// <summary>
        /// One-way: the id 0 prefix marks that no reply is awaited, and any send error is logged
        /// and swallowed.
        /// </summary>
        public void Send(String message)
        {
            try
            {
                this.RawSend("0|" + message);
            }
            catch (Exception ex)
            {
                Tracer.Error("Send() error", ex);
            }
        }

        public String SendAndReceive(String message, Int32 millisecondsTimeout = 5000)
        {
            try
            {
                // Reset wait handle to nonsignaled state because it will be set by another
                // thread upon receiving the response
                this._responseResetEvent.Reset();
                // Taken under the _responses lock so concurrent callers never share an id.
                var messageId = 0;
                lock (this._responses)
                {
                    // messageId greater than zero means this is a 2-way message
                    this._messageId++;
                    messageId = this._messageId;
                }
                // RawSend may return without sending when no connection can be made; the loop
                // below then waits out the full timeout.
                this.RawSend($"{messageId}|{message}");
                var waitFor = millisecondsTimeout;
                // Remaining time is recomputed after each wake-up: with a 5000 ms timeout and a
                // wake at 1200 ms without a match, the next wait is 3800 ms, and the loop ends
                // once it reaches zero or below.
                var stopWatchStart = DateTime.Now;
                do
                {
                    // The handle stays signaled after a Set until the next Reset, so later passes
                    // can return at once and re-check the dictionary.
                    this._responseResetEvent.WaitOne(waitFor);
                    lock (this._responses)
                    {
                        // Received response for this message?                        
                        if (this._responses.ContainsKey(messageId))
                        {
                            var response = this._responses[messageId];
                            this._responses.Remove(messageId);
                            return response;
                        }
                    }
                    // Calculate time left and wait again
                    waitFor = millisecondsTimeout - Convert.ToInt32((DateTime.Now - stopWatchStart).TotalMilliseconds);
                }                    
                while (waitFor > 0);

                // The timeout exception is caught by this method's own catch, so callers get an
                // empty string on timeout or send error rather than an exception.
                var message2 = $"No response received for message {messageId} in {millisecondsTimeout} ms";
                Tracer.Trace(message2);
                throw new TimeoutException(message2);
            }
            catch (Exception ex)
            {
                Tracer.Error("SendAndReceive() error", ex);
                return "";
            }
        }

        // We write to the stream a message with a message id
        // We then expect a background event be triggered with a message that matches the message id
        private void RawSend(String message)
        {
            // Serializes writes with Connect and Disconnect, so a write is not started while
            // another thread is replacing or closing the client.
            lock (this._lockObject)
            {
                try
                {
                    // Reconnects lazily: a dropped link is reopened by the next send, which
                    // rereads the port file.
                    if (!this.IsConnected)
                    {
                        this.Connect();
                    }

                    if (!this.IsConnected)
                    {
                        Tracer.Trace("Not connected");
                        return;
                    }

                    // ExtensonPlugin server is receiving this message
                    Tracer.Trace($"Sending {message.Length} bytes: '{message}'");

                    // Terminating newline
                    message += "\n";

                    // Bytes, not characters, are sent, so a multi-byte character makes the sent
                    // count larger than the traced length.
                    var array = Encoding.UTF8.GetBytes(message);
                    // The byte count travels as the async state so SendCallback can trace it.
                    this._client.GetStream().BeginWrite(array, 0, array.Length, this.SendCallback, array.Length);
                }
                catch (Exception ex)
                {
                    Tracer.Error("Cannot send message: " + ex.Message);
                    // Rethrown so Send and SendAndReceive log it and fall back.
                    throw;
                }
            }
        }
        
        private void SendCallback(IAsyncResult result)
        {
            var bytesSent = (Int32)result.AsyncState;
            Tracer.Trace($"{bytesSent} bytes sent");
        }

        /// <summary>
        /// Closes the socket through Disconnect, which also raises Disconnected if the link was
        /// still up.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Disconnect();
            }
            catch (Exception ex)
            {
                Tracer.Error("Dispose() error", ex);
            }
        }
    }

    /// <summary>
    /// Carries the payload of a server message whose id is 0 or below, with the id and pipe
    /// removed.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        // Properties
        public String Message { get; }

        // Constructors
        public MessageEventArgs(String message) => this.Message = message;
    }
}
