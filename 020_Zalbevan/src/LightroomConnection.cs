/*
 * Keeps two loopback TCP connections to a plugin whose listening ports are read from files in the
 * temp directory. One socket carries outgoing commands; the other receives newline-terminated
 * replies and notifications. Connect starts a long-running loop that polls for the port files,
 * connects both sockets, starts an asynchronous receive chain, and then blocks until that chain
 * reports the connection lost; it then tears down and starts polling again. Each outgoing message
 * is prefixed with a numeric id, and SendAndReceive waits on a shared event until ProcessResponse
 * files a reply under that id in a locked dictionary. Id zero marks messages that need no reply
 * going out and notifications coming in, while negative ids carry errors.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Timer = System.Timers.Timer;

    public class LightroomConnection
    {
        /// <summary>
        /// Receiving socket: despite its name it connects as a client to a listening port of the
        /// plugin, and it is only read from, through ReceiveCallback.
        /// </summary>
        private Socket _serverSocket;
        /// <summary>
        /// Sending socket used by InternalSend; InternalSend treats null here as not connected.
        /// </summary>
        private Socket _clientSocket;
        private Timer _keepAliveTimer = new Timer();
        /// <summary>
        /// Signalled by ProcessResponse whenever any reply is filed. SendAndReceive resets it
        /// before sending and then waits on it, and all callers share it.
        /// </summary>
        private ManualResetEvent _manualResetEvent = new ManualResetEvent(true);

        public bool IsConnected { get; private set; }
        /// <summary>
        /// Remote ports of the sending and receiving sockets; ReleaseSockets sets each to -1.
        /// </summary>
        public int ClientPort { get; private set; }
        public int ServerPort { get; private set; }

        /// <summary>
        /// Text of the most recent negative-id error reply; it stays until the next error replaces
        /// it.
        /// </summary>
        public string LastErrorMessage { get; private set; } = "";

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        /// <summary>
        /// Raised on the receive thread for each error reply, before that reply is filed for its
        /// waiting caller.
        /// </summary>
        public event EventHandler<LightroomErrorOccurredEventArgs> ErrorOccurred;

        public LightroomConnection()
        {
            // Pings every 60 seconds; each send restarts the interval, so pings go out only after
            // a quiet minute.
            this._keepAliveTimer.AutoReset = true;
            this._keepAliveTimer.Interval = 60000;
            this._keepAliveTimer.Elapsed += this.KeepAliveTimerOnElapsed;
        }

        /// <summary>
        /// Hook run on the connect loop thread after IsConnected is set and before the Connected
        /// event.
        /// </summary>
        protected virtual void OnConnected() {}
        /// <summary>
        /// Called on the receive callback thread for each incoming id-zero message, already split
        /// into name and parameter; exceptions are logged per message.
        /// </summary>
        protected virtual void OnMessageReceived(string name, string parameter) {}
        /// <summary>
        /// Runs after both sockets are released and IsConnected is cleared, before the Disconnected
        /// event.
        /// </summary>
        protected virtual void OnDisconnected() {}

        /// <summary>
        /// Only one connect loop runs at a time: _connectedResetEvent is signalled while no loop is
        /// active. A second call while a loop runs only stores the application and returns.
        /// </summary>
        public void Connect(LightroomApplication app)
        {
            this.application = app;

            if (!this._connectedResetEvent.WaitOne(0))
            {
                Tracer.Trace("Connection loop to plugin is already running");
                return;
            }

            // Cleared before the task starts, so an immediate second Connect already sees a
            // running loop; ConnectLoop sets it again when it exits.
            this._connectedResetEvent.Reset();
            Helpers.StartNewTask(() => this.ConnectLoop(), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Clearing _isRunning ends the polling loops. Closing the receiving socket makes the
        /// pending receive complete with zero bytes or an error, which signals
        /// _receivingLoopResetEvent and lets ConnectLoop leave its wait.
        /// </summary>
        public void Disconnect()
        {
            this._isRunning = false;
            this.ReleaseSockets();
        }

        /// <summary>
        /// The port file path is the temp directory plus a fixed prefix followed by the index; this
        /// class only reads and deletes these files.
        /// </summary>
        private static String GetPortFileName(String index)
        {
            var pluginPortFileName = Path.Combine(Path.GetTempPath(), "FeatherPlugin" + index);
            return pluginPortFileName;
        }

        /// <summary>
        /// Best-effort removal of both port files; DeletePortFile logs any failure instead of
        /// throwing.
        /// </summary>
        public static void DeletePortFiles()
        {
            DeletePortFile("Server");
            DeletePortFile("Client");
        }

        /// <summary>
        /// Cast to ClientApplication in ConnectLoop, which checks that it is running before each
        /// attempt to connect the sending socket.
        /// </summary>
        private LightroomApplication application;
        /// <summary>
        /// Signalled while no connect loop is running.
        /// </summary>
        private ManualResetEvent _connectedResetEvent = new ManualResetEvent(true);
        /// <summary>
        /// Cleared once both sockets connect, and set by ReceiveCallback when the receive chain
        /// ends, which wakes ConnectLoop to tear down.
        /// </summary>
        private ManualResetEvent _receivingLoopResetEvent = new ManualResetEvent(true);
        /// <summary>
        /// Cleared by Disconnect and checked by every wait loop in ConnectLoop.
        /// </summary>
        private Boolean _isRunning;

        /// <summary>
        /// Reused by every BeginReceive. Only one receive is outstanding at a time, because the
        /// next one starts at the end of the callback.
        /// </summary>
        private byte[] _serverMessageBuffer = new byte[32768];
        /// <summary>
        /// Decoded text not yet processed, including an unterminated trailing message.
        /// </summary>
        private readonly StringBuilder _serverMessage = new StringBuilder();
        /// <summary>
        /// Replies keyed by message id, negative for errors. Locked because ProcessResponse adds
        /// entries on the receive thread while SendAndReceive removes them on callers' threads.
        /// </summary>
        private readonly Dictionary<long, string> _responses = new Dictionary<long, string>();
        /// <summary>
        /// Last request id issued. It is incremented atomically, so the first request gets 1 and
        /// request ids never equal the zero used for notifications.
        /// </summary>
        private long _messageId;

        private void ConnectLoop()
        {
            // Starts from a clean state by releasing any sockets left from an earlier run;
            // _isRunning is set back to true just after.
            this.Disconnect();

            // The plugin creates a server socket, which is used to receive messages from the
            // plugin. Because the plugin and the running lightroom classic application are running in
            // separate instances of the Lua environment we need a way to communicate with each
            // other.
            // https://community.adobe.com/t5/photoshop-lightroom-classic-discussions/how-to-communicate-between-plugins/m-p/12441417
            // https://community.adobe.com/t5/photoshop-lightroom-classic-discussions/official-guide-for-sockets/td-p/11825587
            Tracer.Trace("Listening for connection from plugin...");

            this._isRunning = true;
            while (this._isRunning)
            {
                // Wait until main Lightroom classic application Lua environment has created its server socket
                while (this._isRunning)
                {
                    // The sending socket is connected first, polling every 100 ms and only while
                    // the application reports running.
                    if (((ClientApplication)this.application).IsRunning())
                    {
                        // The first argument selects the port file; the second is only a label for
                        // tracing.
                        this._clientSocket = CreateClientSocket(Constants.ServerPortFileName, Constants.ClientPortFileName);

                        if (this._clientSocket != null)
                        {
                            this.ClientPort = ((IPEndPoint)this._clientSocket.RemoteEndPoint).Port;
                            break;
                        }
                    }

                    Thread.Sleep(100);
                }

                // Disconnect ends the wait.
                if (this._clientSocket == null)
                {
                    break;
                }

                // Fixed 550 ms pause before the receiving socket is tried; failed attempts then
                // repeat at the same interval.
                Thread.Sleep(550);
                
                // Connect to the server socket through which the plugin sends messages
                while (this._isRunning)
                {
                    // Same helper with the two port-file names swapped, so this socket connects to
                    // the other listening port.
                    this._serverSocket = CreateClientSocket(Constants.ClientPortFileName, Constants.ServerPortFileName);

                    if (this._serverSocket != null)
                    {
                        this.ServerPort = ((IPEndPoint)this._serverSocket.RemoteEndPoint).Port;
                        break;
                    }

                    Thread.Sleep(550);
                }

                // Disconnect ends this wait too.
                if (this._serverSocket == null)
                {
                    // The sending socket is already connected, so it must be released before
                    // leaving.
                    this.ReleaseSockets();
                    break;
                }

                // Reset before receiving starts, so a loss seen by the very first callback is
                // still caught by the WaitOne further down.
                this._receivingLoopResetEvent.Reset();

                // Start receive loop
                this._serverSocket.BeginReceive(
                    this._serverMessageBuffer,
                    0,
                    this._serverMessageBuffer.Length,
                    SocketFlags.None,
                    ReceiveCallback,
                    this);

                // The handshake runs on its own task because SendAndReceive blocks. The receive
                // chain is started first so that its reply can be read and matched.
                Helpers.StartNewTask(() => this.ServerSendReceive(), TaskCreationOptions.LongRunning);

                this.IsConnected = true;
                this.OnConnected();

                this.Connected?.Invoke(this, new EventArgs());

                // Keep-alive runs only while connected and is stopped again after the loss.
                this._keepAliveTimer.Start();

                Tracer.Trace("Connected to plugin");

                // Blocks this thread for the whole connection until ReceiveCallback signals the
                // end.
                this._receivingLoopResetEvent.WaitOne();

                Tracer.Trace("Connection from plugin lost");

                // Sockets and the timer are torn down before the flag and notifications, so
                // handlers see IsConnected false with no sockets held. The outer loop then polls
                // again if _isRunning is still set.
                this.ReleaseSockets();

                this._keepAliveTimer.Stop();

                this.IsConnected = false;
                this.OnDisconnected();

                this.Disconnected?.Invoke(this, new EventArgs());
            }

            Tracer.Trace("Stop listening for connection to plugin");
            // Lets a later Connect start a new loop.
            this._connectedResetEvent.Set();
        }

        private void ReceiveCallback(IAsyncResult asyncResult)
        {
            // Ignores callbacks whose state is not this instance.
            if (!(asyncResult.AsyncState is LightroomConnection connection) || connection != this)
            {
                Tracer.Warning("Unexpected state in receive callback");
                return;
            }

            var numBytes = 0;
            var available = 0;
            // Read once into a local because ReleaseSockets can null the field concurrently; a
            // missing socket counts as zero bytes.
            var socket = this._serverSocket;
            try
            {
                numBytes = socket?.EndReceive(asyncResult) ?? 0;
                Tracer.Trace($"Receive callback, received (bytes): {numBytes}");
                available = socket?.Available ?? 0;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Error reading data from plugin");
            }

            // Zero bytes means the peer closed the connection or the read failed; ending the chain
            // here wakes ConnectLoop.
            if (numBytes == 0)
            {
                Tracer.Warning("Connection to plugin closed");
                this._receivingLoopResetEvent.Set();
                return;
            }

            // Receive terminates the message with a \n
            this._serverMessage.Append(Encoding.UTF8.GetString(this._serverMessageBuffer, 0, numBytes));
  
            // Messages are split only when no further bytes are already waiting; otherwise the
            // text keeps accumulating across callbacks.
            if (asyncResult.IsCompleted && available == 0)
            {
                // Text after the last newline is the start of a message still on its way, and
                // stays in _serverMessage.
                var buffered = this._serverMessage.ToString();
                // For example, "5|ok\n0|a|b\n3|pa" gives complete just past the second newline, so
                // two messages are processed and "3|pa" is kept. With no newline, complete is 0
                // and everything stays buffered.
                var complete = buffered.LastIndexOf(Constants.NewLineChar) + 1;
                var data = buffered.Substring(0, complete).TrimEnd(Constants.NewLineChar);
                Tracer.Trace($"Received: {StringExtensions.GetExtract(data, 512)}");
                // Blank lines are dropped. Each message is handled separately so that one failure
                // does not stop the rest.
                var messages = StringExtensions.Split(data, Constants.NewLineChar, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < messages.Length; i++)
                {
                    try
                    {
                        this.ProcessResponse(messages[i]);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Error processing received data:{{{messages[i]}}}");
                    }
                }
                // Keeps only the unterminated tail for the next callback.
                this._serverMessage.Clear();
                this._serverMessage.Append(buffered.Substring(complete));
            }

            try
            {
                // Starts the read for the next chunk; if the socket was closed meanwhile, this
                // throws and the catch ends the connection.
                socket.BeginReceive(
                    this._serverMessageBuffer,
                    0,
                    this._serverMessageBuffer.Length,
                    SocketFlags.None,
                    ReceiveCallback,
                    this);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Error reading data from plugin");
                this._receivingLoopResetEvent.Set();
            }
        }

        /// <summary>
        /// Splits "id&lt;separator&gt;text" at the first separator. Id 0 is a notification, a
        /// positive id is the reply to that request, and a negative id is an error for the request
        /// with that absolute value.
        /// </summary>
        private void ProcessResponse(string response)
        {
            Tracer.Trace($"ProcessResponse: {StringExtensions.GetExtract(response, 512)}");

            var index = response.IndexOf(Constants.HeaderValueSeperator);
            if (index < 0)
            {
                Tracer.Warning("Missing message separator");
                return;
            }

            var messageIdStr = response.Substring(0, index);
            var message = response.Substring(index + 1);
            var messageId = 0L;
            // An unparseable id drops the message with a warning.
            var messageIdParseFailed = !long.TryParse(messageIdStr, out messageId);

            if (messageIdParseFailed)
            {
                Tracer.Warning("Invalid message id");
                return;
            }

            if (messageId == 0)
            {
                // Notifications need a second separator between name and parameter, so the
                // parameter itself may contain separators.
                index = message.IndexOf(Constants.HeaderValueSeperator);
                if (index < 0)
                {
                    Tracer.Warning("Missing message separator");
                    return;
                }

                var name = message.Substring(0, index);
                var parameter = message.Substring(index + 1);

                this.OnMessageReceived(name, parameter);

                return;
            }

            // Error replies also fall through to be filed under the negative id, which is how the
            // matching SendAndReceive stops waiting.
            if (messageId < 0)
            {
                Tracer.Trace($"ErrorOccurred: {message}");

                this.LastErrorMessage = message;
                this.ErrorOccurred?.Invoke(this, new LightroomErrorOccurredEventArgs(message));
            }

            lock (this._responses)
            {
                // On a duplicate id the first reply is kept and the new one discarded.
                if (this._responses.ContainsKey(messageId))
                {
                    Tracer.Warning($"Duplicate message response received, messageId={messageId}");
                }
                else
                {
                    this._responses.Add(messageId, message);
                }
            }

            // Wakes any waiting SendAndReceive; each waiter then looks in the dictionary for its
            // own id.
            if (this._manualResetEvent.WaitOne(0))
            {
                return;
            }

            this._manualResetEvent.Set();
        }

        private void ReleaseSockets()
        {
            // Locked so that Disconnect and ConnectLoop cannot release the same sockets at once;
            // each field is nulled after Close, so a second pass does nothing.
            lock (this._receivingLoopResetEvent)
            {
                if (this._clientSocket != null)
                {
                    this.ClientPort = -1;
                    try
                    {
                        // Shutdown is tried only on connected sockets, and its failures are traced
                        // at verbose level; Close runs regardless.
                        if (this._clientSocket.Connected)
                        {
                            this._clientSocket.Shutdown(SocketShutdown.Both);
                            this._clientSocket.Disconnect(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Verbose(ex, "Closing client socket to plugin");
                    }

                    this._clientSocket.Close();
                    this._clientSocket = null;

                    Tracer.Trace("Client socket to plugin released");
                }

                if (this._serverSocket == null)
                {
                    return;
                }

                this.ServerPort = -1;
                try
                {
                    if (this._serverSocket.Connected)
                    {
                        this._serverSocket.Shutdown(SocketShutdown.Both);
                        this._serverSocket.Disconnect(false);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Verbose(ex, "Closing server socket to plugin");
                }

                this._serverSocket.Close();
                this._serverSocket = null;

                Tracer.Trace("Server socket to plugin released");
            }
        }

        /// <summary>
        /// Frames and sends one message synchronously on the sending socket, returning the id used,
        /// which is 0 when no reply is expected.
        /// </summary>
        private long InternalSend(String message, Boolean responseRequired)
        {
            var isNotConnected = this._clientSocket == null;

            if (isNotConnected)
            {
                // Thrown while disconnected, including from keep-alive pings, which
                // SendPingMessage catches.
                throw new Exception("Not connected to plugin");
            }

            var messageId = responseRequired
                                ? Interlocked.Increment(ref this._messageId)
                                : 0;

            // For example, request 3 with text "x" becomes "3|x", followed by CommandMessageEnd.
            message = string.Format("{0}|{1}", messageId, message);

            try
            {
                Tracer.Trace($"Sending message '{message}' from local port {NetworkHelpers.GetLocalPort(this._clientSocket)}");

                var messageBytes = Encoding.UTF8.GetBytes(message + Constants.CommandMessageEnd);

                this._clientSocket.Send(messageBytes);
                Tracer.Trace($"Sent {messageBytes.Length} bytes");

                // Restarting the timer after every send is what delays the next keep-alive.
                this._keepAliveTimer.Stop();
                this._keepAliveTimer.Start();
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the caller sees the failure.
                Tracer.Trace("Error sending message", ex);
                throw;
            }

            return messageId;
        }

        public void Send(string message)
        {
            _ = this.InternalSend(message, false);
        }

        /// <summary>
        /// Sends with a fresh id and blocks until the reply for that id, an error for it, or the
        /// timeout. It returns the reply text, or an empty string on an error reply.
        /// </summary>
        public String SendAndReceive(String message, Int32 millisecondsTimeout = 5000)
        {
            // Reset before sending, so a quick reply that sets the event is not missed.
            this._manualResetEvent.Reset();
            var messageId = this.InternalSend(message, true);
            var timeoutStart = DateTime.Now;
            var millisecondsTimeoutWaitOne = millisecondsTimeout;

            while (true)
            {
                if (!this._manualResetEvent.WaitOne(millisecondsTimeoutWaitOne))
                {
                    ThrowTimeoutException(messageId, millisecondsTimeout);
                }

                lock (this._responses)
                {
                    if (this._responses.ContainsKey(messageId))
                    {
                        var response = this._responses[messageId];
                        this._responses.Remove(messageId);
                        return response;
                    }

                    // An error for this request is filed under the negated id; it is removed and
                    // an empty string is returned, the text having already gone to
                    // LastErrorMessage and ErrorOccurred.
                    var messageIdNoResponseNeeded = -messageId;
                    if (this._responses.ContainsKey(messageIdNoResponseNeeded))
                    {
                        this._responses.Remove(messageIdNoResponseNeeded);
                        break;
                    }
                }

                // A reply for another request woke the wait. Despite its name, this holds the time
                // remaining: with 5000 ms and 1200 ms gone, the next wait is 3800 ms, and a
                // negative value times out.
                var elapsedMiliseconds = millisecondsTimeout - Convert.ToInt32((DateTime.Now - timeoutStart).TotalMilliseconds);
                if (elapsedMiliseconds < 0)
                {
                    ThrowTimeoutException(messageId, millisecondsTimeout);
                }

                millisecondsTimeoutWaitOne = elapsedMiliseconds;
            }

            return string.Empty;
        }

        /// <summary>
        /// Errors are logged instead of thrown because this runs from the timer.
        /// </summary>
        private void SendPingMessage()
        {
            try
            {
                this.Send(Constants.CommandMessageKeepAliveMessage);
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, "Error sending keep-alive message to plugin");
            }
        }

        private void KeepAliveTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e) => this.SendPingMessage();

        private void ConnectLoopHelper() => this.ConnectLoop();

        /// <summary>
        /// Best-effort delete of one port file; any error is only traced.
        /// </summary>
        internal static void DeletePortFile(String index)
        {
            try
            {
                var pluginPortFileName = GetPortFileName(index);
                if (File.Exists(pluginPortFileName))
                {
                    File.Delete(pluginPortFileName);
                }
            }
            catch(Exception ex)
            {
                Tracer.Trace("DeletePortFile" + index, ex);
            }
        }

        /// <summary>
        /// Handshake after connecting. It expects the success value within 100 ms, but a mismatch,
        /// timeout or error is only logged and the connection stays up.
        /// </summary>
        private void ServerSendReceive()
        {
            try
            {
                var response = this.SendAndReceive(Constants.CommandMessageConnected, 100);
                if (!response.EqualsNoCase(Constants.SuccessResponseValue))
                {
                    Tracer.Warning("ServerSendReceive failed");
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("ServerSendReceive failed", ex);
            }
        }

        /// <summary>
        /// Returns the port number from the file after trimming whitespace, or -1 when the file is
        /// missing or does not parse. Read errors propagate to the caller.
        /// </summary>
        internal static Int32 GetServerPortFromFile(String index)
        {
            var fileName = GetPortFileName(index);

            if (!File.Exists(fileName))
            {
                return -1;
            }

            var fileContents = File.ReadAllText(fileName).Trim();
            if(Int32.TryParse(fileContents, out var port))
            {
                return port;
            }

            return -1;
        }

        /// <summary>
        /// Connects to the port named in the given file. It returns null when the file gives no
        /// port or the connection fails, so callers simply retry.
        /// </summary>
        internal static Socket CreateClientSocket(String index, String portName)
        {
            Socket clientSocket = null;
            try
            {
                var port = LightroomConnection.GetServerPortFromFile(index);
                if (port < 0)
                {
                    Tracer.Verbose($"Waiting for Lightroom Classic to connect to the {portName} server.");
                    return null;
                }

                Tracer.Trace($"Attempting to connect to localhost:{port} ({portName})...");

                // IPv4 TCP to the loopback address with a blocking connect.
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                clientSocket.Connect(new IPEndPoint(IPAddress.Loopback, port));

                Tracer.Trace($"Connected to remote port {NetworkHelpers.GetRemotePort(clientSocket)}, local port {NetworkHelpers.GetLocalPort(clientSocket)} ({portName})");
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, "connectLightroomClientSocket " + portName);
                return null;
            }

            return clientSocket;
        }

        /// <summary>
        /// Traces the message and then throws, so callers never continue past it.
        /// </summary>
        private static void ThrowTimeoutException(Int64 messageId, Int32 millisecondsTimeout)
        {
            var errorMessage = $"SendAndReceive has timed out while waiting. messageId={messageId}, millisecondsTimeout={millisecondsTimeout}";
            Tracer.Trace(errorMessage);
            throw new TimeoutException(errorMessage);
        }
    }
}
