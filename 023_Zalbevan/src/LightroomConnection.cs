/*
 * Links to a Lightroom plugin over two loopback TCP sockets whose ports the plugin writes to
 * temp-directory files: the port 1 socket sends newline-terminated 'id|payload' lines, and the
 * port 2 socket is read asynchronously. Connect runs ConnectLoop on a background task, which
 * connects both, sends a handshake, raises Connected, blocks until receiving ends, then releases
 * the sockets, raises Disconnected and retries until Disconnect clears _isRunning. SendAndReceive
 * sends a positive id and waits on a shared event until ProcessResponse stores the reply in
 * _responses, or an error under the negated id. Id 0 lines are events for OnMessageReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Zalbevan
{
    /// <summary>
    /// Carries the text of an error reply, the part after the negative id, to ErrorOccurred
    /// handlers.
    /// </summary>
    public class LightroomErrorOccurredEventArgs : EventArgs
    {
        public String ErrorMessage { get; }

        public LightroomErrorOccurredEventArgs(String errorMessage)
        {
            this.ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Represents a connection to Lightroom.
    /// </summary>
    public class LightroomConnection
    {
        /// <summary>
        /// Occurs when a connection to Lightroom is established.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Occurs when a connection to Lightroom is lost.
        /// </summary>
        public event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// Occurs when the connection to Adobe Lightroom has encountered an error when 
        /// executing a command.
        /// </summary>
        public event EventHandler<LightroomErrorOccurredEventArgs> ErrorOccurred;

        /// <summary>
        /// Returns true if the connection has been established with Adobe Lightroom.
        /// </summary>
        public Boolean IsConnected { get; private set; }
        /// <summary>
        /// Text of the most recent error reply; it starts empty, is overwritten only by the next
        /// error and is never cleared.
        /// </summary>
        public String LastErrorMessage { get; private set; } = "";
        /// <summary>
        /// Remote port of the sending socket; 0 before the first connection and -1 once
        /// ReleaseSockets closes that socket.
        /// </summary>
        public Int32 ClientPort { get; private set; }
        /// <summary>
        /// Remote port of the receiving socket, following the same 0 and -1 rules as ClientPort.
        /// </summary>
        public Int32 ServerPort { get; private set; }

        /// <summary>
        /// The keep-alive timer repeats every 60 s and sends a fire-and-forget ping; because
        /// InternalSend restarts it after every send, a ping goes out only after a full minute with
        /// no other outgoing traffic.
        /// </summary>
        public LightroomConnection()
        {
            _keepAliveTimer.AutoReset = true;
            _keepAliveTimer.Interval = 60000;
            _keepAliveTimer.Elapsed += (s, e) =>
            {
                Send("ping|");
            };
        }

        /// <summary>
        /// Hook for derived classes; OnConnected and OnDisconnected run on the ConnectLoop task
        /// just before the matching public event is raised.
        /// </summary>
        protected virtual void OnConnected()
        {
        }

        /// <summary>
        /// Receives event lines (id 0) split at their first '|' into name and parameter; it runs on
        /// the socket receive callback, and an exception thrown here is caught and traced per line
        /// by ReceiveCallback.
        /// </summary>
        protected virtual void OnMessageReceived(String name, String parameter)
        {
        }

        protected virtual void OnDisconnected()
        {
        }

        /// <summary>
        /// Initiates a connection to Lightroom.
        /// </summary>
        public void Connect(LightroomApplication app)
        {
            // The application is stored even when a loop is already running, and that loop reads
            // this field on each retry, so it picks up the new instance.
            this.application = app;

            // Wait for any previous connection to exit
            if (!_connectedResetEvent.WaitOne(0))
            {
                Tracer.Trace("Already running");
                return;
            }

            // _connectedResetEvent is set while no loop runs, which is its initial state, and is
            // reset here before the task starts, so a second Connect during the loop returns
            // early; ConnectLoop sets it again on exit.
            _connectedResetEvent.Reset();
            Task.Factory.StartNew(() => this.ConnectLoop());
        }

        /// <summary>
        /// Disconnects from Lightroom.
        /// </summary>
        public void Disconnect()
        {
            // Only signals and closes; it does not wait. In the connected phase, the closed
            // receive socket ends the receive chain, ConnectLoop raises Disconnected and then
            // leaves because _isRunning is false.
            this._isRunning = false;
            // Dispose the socket(s) to force the thread to abort
            this.ReleaseSockets();
        }

        /// <summary>
        /// Builds the temp-directory path of a port file from its index; index "1" is the port the
        /// plugin receives on and is used for sending here, and "2" is the port it sends on.
        /// </summary>
        private static String GetPortFileName(String index)
        {
            return Path.Combine(Path.GetTempPath(), "com.zalbevan.ralvivio.port" + index);
        }

        /// <summary>
        /// Removes both port files; each deletion is tried separately, so a failure on the first
        /// still lets the second run, and failures are only traced.
        /// </summary>
        public static void DeletePortFiles()
        {
            void DeletePortFile(String index)
            {
                try
                {
                    var path = GetPortFileName(index);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception e)
                {
                    Tracer.Trace($"Canot delete port file name {index}", e);
                }
            }

            DeletePortFile("1");
            DeletePortFile("2");
        }

        /// <summary>
        /// Runs on the task started by Connect and owns the whole connect, receive and reconnect
        /// cycle until _isRunning turns false.
        /// </summary>
        private void ConnectLoop()
        {
            // Closes any sockets left over; it also clears _isRunning, which is set again right
            // after.
            this.Disconnect();
            Tracer.Trace("Entering receive loop");

            this._isRunning = true;

            while (this._isRunning)
            {
                // Connect to the front end adapter
                while (this._isRunning)
                {
                    // The first port is tried only while the Lightroom process is running, with a
                    // retry every 5 s; the second port is then retried every 500 ms without that
                    // check.
                    if (this.application.IsRunning())
                    {
                        this._clientSocket = ConnectToPort("1", "receiver");
                        if (this._clientSocket != null)
                        {
                            // The cast to IPEndPoint holds because the socket was created as an
                            // IPv4 TCP socket.
                            this.ClientPort = ((IPEndPoint)this._clientSocket.RemoteEndPoint).Port;
                            break;
                        }
                    }
                    Thread.Sleep(5000);
                }

                Thread.Sleep(500);

                while (this._isRunning)
                {
                    this._serverSocket = ConnectToPort("2", "sender");
                    if (this._serverSocket != null)
                    {
                        this.ServerPort = ((IPEndPoint)this._serverSocket.RemoteEndPoint).Port;
                        break;
                    }
                    Thread.Sleep(500);
                }

                // Disconnect may clear _isRunning during either wait; any socket already opened is
                // released before leaving the loop.
                if (!this._isRunning)
                {
                    this.ReleaseSockets();
                    break;
                }

                // Create a new wait handle
                this._receivingLoopResetEvent.Reset();

                // Listen for incoming messages from the lightroom plugin
                this._serverSocket.BeginReceive(this._serverMessageBuffer, 0, this._serverMessageBuffer.Length, SocketFlags.None, new AsyncCallback(this.ReceiveCallback), this);

                // Do not wait for the response on UI thread - send 'handshake' message so FE will connect back

                Task.Factory.StartNew(() =>
                {
                    // A failed handshake, or a reply that EqualsNoCase does not match to "ok", is
                    // only traced and does not drop the connection.
                    try
                    {
                        if(!SendAndReceive("handshake|", 5000).EqualsNoCase("ok"))
                        {
                            Tracer.Warning("Handshake failed");
                        }
                    }
                    catch(Exception e)
                    {
                        Tracer.Warning("Handshake failed", e);
                    }
                });

                // Returns -1 when the port file is missing or its trimmed text is not an integer;
                // for example " 51234\n" gives 51234 and "abc" gives -1.
                Int32 ReadPortFromFile(String index)
                {
                    var portFile = GetPortFileName(index);

                    if (!File.Exists(portFile))
                    {
                        return -1;
                    }

                    if (!Int32.TryParse(File.ReadAllText(portFile).Trim(), out var port))
                    {
                        return -1;
                    }

                    return port;
                }

                // Connects to the published port on the IPv4 loopback address; any failure is
                // traced and returned as null, so the caller's loop retries.
                Socket ConnectToPort(String index, String portName)
                {
                    try
                    {
                        var port = ReadPortFromFile(index);
                        if (port < 0)
                        {
                            Tracer.Trace($"Lightroom plugin {portName} port not found");
                            return null;
                        }

                        Tracer.Trace($"Lightroom plugin {portName} port is {port}");

                        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        socket.Connect(new IPEndPoint(IPAddress.Loopback, port));

                        Tracer.Trace($"Lightroom plugin {portName} port is connected: remote {NetworkHelpers.GetRemotePort(socket)} local {NetworkHelpers.GetLocalPort(socket)}");

                        return socket;
                    }
                    catch (Exception e)
                    {
                        Tracer.Trace($"Lightroom plugin {portName} port not connected: {e.Message}");
                        return null;
                    }
                }

                // Notify derived classes
                this.IsConnected = true;
                // Both notifications run on this background task, not on a UI thread.
                this.OnConnected();
                this.Connected?.Invoke(this, new EventArgs());

				// Pings start only once both sockets are up, and the timer is stopped again after
				// the receive chain ends.
				_keepAliveTimer.Start();

                Tracer.Trace($"Waiting for server socket to exit");
                // Blocks until ReceiveCallback signals that the receive socket returned 0 bytes or
                // failed to re-arm, the only two places that set this event.
                this._receivingLoopResetEvent.WaitOne();
                Tracer.Trace($"Socket exited");

                // Sockets are closed and pings stopped before IsConnected is cleared and
                // Disconnected is raised.
                this.ReleaseSockets();
				_keepAliveTimer.Stop();
                this.IsConnected = false;

                // Notify derived classes
                this.OnDisconnected();
                this.Disconnected?.Invoke(this, new EventArgs());
            }

            Tracer.Trace("Exiting receive loop");

            // Marks the loop as finished so a later Connect can start a new one.
            this._connectedResetEvent.Set();
        }

        /// <summary>
        /// Processes the server socket response.
        /// </summary>
        /// <param name="asyncResult">Indicates the status of an asynchronous socket operation.</param>
        private void ReceiveCallback(IAsyncResult asyncResult)
        {
            // The state must be this instance, as passed to every BeginReceive call; anything else
            // is ignored without re-arming the receive.
            if (asyncResult.AsyncState as LightroomConnection != this)
            {
                Tracer.Warning("Wrong class");
                return;
            }

            var bytesRead = 0;
            var available = 0;
            // The socket is read once into a local because ReleaseSockets can null the field from
            // another thread; a null socket counts as 0 bytes and ends the session.
            var socket = this._serverSocket;
            try
            {
                // Call EndReceive
                bytesRead = socket?.EndReceive(asyncResult) ?? 0;
                Tracer.Trace($"Received {bytesRead} bytes");
                // Available tells whether more bytes are already queued; while any are, parsing
                // waits for a later callback and the text stays in _serverMessage.
                available = socket?.Available ?? 0;
            }
            catch (Exception e)
            {
                Tracer.Warning("Client disconnected abnormally: '" + e.Message + "'");
            }

            // Loop or exit
            if (bytesRead == 0)
            {
                // Exit - fatal error or graceful shutdown
                Tracer.Warning("Client disconnected or socket closed");

                // Wakes ConnectLoop, which then releases both sockets; the receive is not
                // re-armed.
                this._receivingLoopResetEvent.Set();
                return;
            }

            // Convert the bytes received into a string and append it to our message
            this._serverMessage.Append(Encoding.UTF8.GetString(this._serverMessageBuffer, 0, bytesRead));

            // We may have all - or part - of the message
            if (asyncResult.IsCompleted && available == 0)
            {
                // Only text up to the last newline is parsed, and the tail stays buffered.
                // Example: "5|ok\n0|tick|x\n7|pa" gives complete 14, message "5|ok\n0|tick|x" and
                // leftover "7|pa"; with no newline, complete is 0 and everything stays buffered.
                var buffered = this._serverMessage.ToString();
                var complete = buffered.LastIndexOf('\n') + 1;
                var message = buffered.Substring(0, complete).TrimEnd('\n');
                Tracer.Trace($"Received {this.GetExtract(message)}");

                this._serverMessage.Clear();
                this._serverMessage.Append(buffered.Substring(complete));
                // Empty lines are dropped, and a failure on one line is traced without stopping
                // the rest.
                foreach (var response in message.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        this.ProcessResponse(response);
                    }
                    catch (Exception e)
                    {
                        Tracer.Error($"Cannot process response '{response}': '{e.Message}'");
                    }
                }
            }

            // Loop
            try
            {
                // Re-arms the receive with the same buffer; if the socket was closed or released
                // in the meantime, the exception path signals ConnectLoop instead.
                socket.BeginReceive(this._serverMessageBuffer, 0, this._serverMessageBuffer.Length, SocketFlags.None, new AsyncCallback(this.ReceiveCallback), this);
            }
            catch (Exception e)
            {
                Tracer.Warning("Client disconnected abnormally: '" + e.Message + "'");
                this._receivingLoopResetEvent.Set();
            }
        }

        /// <summary>
        /// Shortens text for trace output: the length in parentheses, then at most 128 characters,
        /// with "..." only when cut, so a 300-character response becomes "(300) '&lt;first 128
        /// chars&gt;...'".
        /// </summary>
        private String GetExtract(String response)
        {
            var firstPart = response.Substring(0, Math.Min(128, response.Length));
            return $"({response.Length}) '{firstPart}{(firstPart.Length < response.Length ? "..." : "")}'";
        }

        /// <summary>
        /// Parses one 'id|payload' line. Id 0 is an event whose payload is split again at the first
        /// '|' into name and parameter; a negative id is an error reply for the request with the
        /// matching positive id; any other id is a normal reply. Lines with no '|' or a non-integer
        /// id are dropped.
        /// </summary>
        private void ProcessResponse(String response)
        {
            Tracer.Trace($"Processing {this.GetExtract(response)}");

            var separatorPosition = response.IndexOf('|');
            if (separatorPosition < 0)
            {
                Tracer.Warning("No message ID, ignoring");
                return;
            }

            // Example: "12|done" gives id 12 and "done"; "-12|bad" gives -12, raises ErrorOccurred
            // with "bad" and stores it under -12, which a SendAndReceive waiting on 12 turns into
            // an empty result.
            var messageIdStr = response.Substring(0, separatorPosition);
            var responseStr = response.Substring(separatorPosition + 1);

            if (!Int64.TryParse(messageIdStr, out var messageId))
            {
                Tracer.Warning("Event ID is not a string, ignoring");
                return;
            }

            if (messageId == 0)
            {
                separatorPosition = responseStr.IndexOf('|');
                if (separatorPosition < 0)
                {
                    Tracer.Warning("No event name, ignoring");
                    return;
                }

                var name = responseStr.Substring(0, separatorPosition);
                var parameter = responseStr.Substring(separatorPosition + 1);
                this.OnMessageReceived(name, parameter);
                return;
            }

            var error = messageId < 0;
            responseStr = responseStr ?? "";

            if (error)
            {
                Tracer.Trace($"Error occurred: '{responseStr}'");
                // The error is recorded and raised before it is stored and the event set, so
                // ErrorOccurred handlers finish before the waiting SendAndReceive can return.
                LastErrorMessage = responseStr;
                this.ErrorOccurred?.Invoke(this, new LightroomErrorOccurredEventArgs(responseStr));
            }

            // _responses is shared with SendAndReceive, so every access is under its lock; on a
            // duplicate id the first stored reply is kept.
            lock (this._responses)
            {
                if (this._responses.ContainsKey(messageId))
                {
                    Tracer.Warning($"Duplicate message ID {messageId}, ignoring");
                }
                else
                {
                    this._responses.Add(messageId, responseStr);
                }
            }

            // Wakes any SendAndReceive waiter, which then checks whether its own id has arrived.
            if (!this._manualResetEvent.WaitOne(0))
            {
                this._manualResetEvent.Set();
            }
        }

        /// <summary>
        /// Locks on _receivingLoopResetEvent so Disconnect and ConnectLoop cannot close the sockets
        /// at the same time; shutdown errors are ignored because each socket is closed and nulled
        /// either way, and each port property drops to -1.
        /// </summary>
        private void ReleaseSockets()
        {
            lock (this._receivingLoopResetEvent)
            {
                if (this._clientSocket != null)
                {
                    this.ClientPort = -1;
                    try
                    {
                        if (this._clientSocket.Connected)
                        {
                            this._clientSocket.Shutdown(SocketShutdown.Both);
                            this._clientSocket.Disconnect(false);
                        }
                    }
                    catch
                    {
                        // Ignore
                    }
                    this._clientSocket.Close();
                    this._clientSocket = null;
                    Tracer.Trace("Client socket closed");
                }

                if (this._serverSocket != null)
                {
                    this.ServerPort = -1;
                    try
                    {
                        if (this._serverSocket.Connected)
                        {
                            this._serverSocket.Shutdown(SocketShutdown.Both);
                            this._serverSocket.Disconnect(false);
                        }
                    }
                    catch
                    {
                        // Ignore
                    }
                    this._serverSocket.Close();
                    this._serverSocket = null;
                    Tracer.Trace("Server socket closed");
                }
            }
        }

        /// <summary>
        /// Throws "Not connected" when no sending socket exists. Requests take the next id from an
        /// atomic counter (1, 2, 3, ...), fire-and-forget messages use 0, and the line written is
        /// "{id}|{message}\n", so Send("ping|") writes "0|ping|\n".
        /// </summary>
        private Int64 InternalSend(String message, Boolean responseRequired)
        {
            if (this._clientSocket == null)
            {
                throw new Exception("Not connected");
            }

            var messageId = responseRequired ? Interlocked.Increment(ref this._messageId) : 0;
            message = $"{messageId}|{message}";

            try
            {
                Tracer.Trace($"Sending '{message}' port {NetworkHelpers.GetLocalPort(this._clientSocket)}");

                // Convert message string to bytes
                var encodedMessage = Encoding.UTF8.GetBytes(message + "\n");

                // Send to port
                this._clientSocket.Send(encodedMessage);

                Tracer.Trace($"Sent {encodedMessage.Length} bytes");

				// Restarting the timer after each send pushes the next ping a full interval away.
				_keepAliveTimer.Stop();
				_keepAliveTimer.Start();
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot send", e);
                throw;
            }

            return messageId;
        }

        /// <summary>
        /// Sends without assigning an id or tracking any reply.
        /// </summary>
        public void Send(String message)
        {
            this.InternalSend(message, false);
        }

        /// <summary>
        /// The event is reset before sending so that a reply arriving before the wait starts still
        /// leaves it set; resetting after sending could erase that signal and cause a timeout.
        /// </summary>
        public String SendAndReceive(String message, Int32 millisecondsTimeout = 5000)
        {
            this._manualResetEvent.Reset();

            var messageId = this.InternalSend(message, true);

            void ThrowTimeoutException()
            {
                var exMsg = $"No response received for message {messageId} in {millisecondsTimeout} ms";
                Tracer.Trace(exMsg);
                throw new TimeoutException(exMsg);
            }

            // Count the false start as well
            var falseMessageId = -messageId;

            // The time left is recomputed from the start time after each wake; for example, a 5000
            // ms timeout with 1200 ms elapsed leaves 3800 ms, and a negative result throws
            // TimeoutException.
            var remainingTimeout = millisecondsTimeout;

            var startTime = DateTime.Now;

            // Loops because the shared event is also set by replies meant for other requests.
            while (true)
            {
                if (!this._manualResetEvent.WaitOne(remainingTimeout))
                {
                    ThrowTimeoutException();
                }

                lock (this._responses)
                {
                    // The reply is removed once taken, so each id is returned only once.
                    if (this._responses.ContainsKey(messageId))
                    {
                        var response = this._responses[messageId];
                        this._responses.Remove(messageId);

                        return response;
                    }

                    // We got the false start
                    if (this._responses.ContainsKey(falseMessageId))
                    {
                        // An error reply stored under the negated id ends the wait with an empty
                        // string; its text has already gone to LastErrorMessage and ErrorOccurred.
                        this._responses.Remove(falseMessageId);
                        return "";
                    }
                }

                // Not the message we are looking for - wait some more
                remainingTimeout = millisecondsTimeout - Convert.ToInt32((DateTime.Now - startTime).TotalMilliseconds);

                if (remainingTimeout < 0)
                {
                    ThrowTimeoutException();
                }
            }
        }

        /// <summary>
        /// Set by Connect and polled by ConnectLoop before each try on the first port.
        /// </summary>
        private LightroomApplication application;
        /// <summary>
        /// Socket from port file 2, read by ReceiveCallback and nulled by ReleaseSockets.
        /// </summary>
        private Socket _serverSocket = null;
        /// <summary>
        /// Socket from port file 1, written by InternalSend and nulled by ReleaseSockets.
        /// </summary>
        private Socket _clientSocket = null;

        // Keep alive
        private System.Timers.Timer _keepAliveTimer = new System.Timers.Timer();

        // Controls whether the thread should keep running
        private Boolean _isRunning;

        // Lets us know if we have a response
        private ManualResetEvent _manualResetEvent = new ManualResetEvent(true);

        // Lets us know if the connection loop is not running
        private ManualResetEvent _connectedResetEvent = new ManualResetEvent(true);

        // Wait for server loop to exit
        private ManualResetEvent _receivingLoopResetEvent = new ManualResetEvent(true);

        // Server message receive buffer
        private Byte[] _serverMessageBuffer = new Byte[32768];

        // The message that has been read so far
        private StringBuilder _serverMessage = new StringBuilder();

        // The responses received for each executed command.
        private Dictionary<Int64, String> _responses = new Dictionary<Int64, String>();

        // Run a counter to track the results
        private Int64 _messageId;
    }
}
