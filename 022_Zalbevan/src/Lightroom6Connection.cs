/*
 * Links to a plugin over two loopback TCP sockets whose port numbers are read from files in the
 * temp directory. The socket on port "1" carries outgoing lines and the socket on port "2" carries
 * incoming lines, each framed as "id|text" plus a newline. ConnectLoop runs on a background task
 * and repeats a cycle: it waits for the application and both ports, starts an asynchronous
 * receive, sends a handshake and raises Connected. It then blocks until receiving ends, releases
 * the sockets and raises Disconnected. SendAndReceive numbers each request and waits for
 * ProcessResponse to store the reply under the same id, with negative ids marking errors and id 0
 * marking unsolicited messages.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using System.Collections.Generic;

using Timer = System.Timers.Timer;
namespace Zalbevan
{
    /// <summary>
    /// Carries the text of a reply whose id was negative, raised from ProcessResponse on the
    /// receive thread.
    /// </summary>
    public class Lightroom6ErrorOccurredEventArgs : EventArgs
    {
        public string ErrorMessage { get; }

        public Lightroom6ErrorOccurredEventArgs(string errorMessage) => this.ErrorMessage = errorMessage;
    }
    public class Lightroom6Connection
    {
        public bool IsConnected { get; private set; }

        public int ClientPort { get; private set; }

        public int ServerPort { get; private set; }

        public event EventHandler<EventArgs> Connected;

        public event EventHandler<EventArgs> Disconnected;

        public event EventHandler<Lightroom6ErrorOccurredEventArgs> ErrorOccurred;

        /// <summary>
        /// The three virtual hooks do nothing here. OnConnected and OnDisconnected run on the
        /// ConnectLoop task, just before the matching public events.
        /// </summary>
        protected virtual void OnConnected()
        {
        }

        /// <summary>
        /// Called on the receive thread for each line with id 0, split at the first '|' after the
        /// id; for example "0|a|b|c" gives name "a" and parameter "b|c".
        /// </summary>
        protected virtual void OnMessageReceived(string name, string parameter)
        {

        }

        protected virtual void OnDisconnected()
        {
        }

        /// <summary>
        /// Sends "ping|" with id 0 after 60 s without a send, because InternalSend restarts it on
        /// every successful send.
        /// </summary>
        private readonly Timer _keepAliveTimer = new Timer();

        /// <summary>
        /// Signalled by ProcessResponse whenever a reply is stored; SendAndReceive resets it before
        /// sending and waits on it.
        /// </summary>
        private readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(true);

        public string LastErrorMessage { get; private set; } = "";

        /// <summary>
        /// Signalled while no ConnectLoop is running. It starts signalled so the first Connect
        /// proceeds, Connect resets it, and ConnectLoop sets it again on exit.
        /// </summary>
        private readonly ManualResetEvent _connectedResetEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set by ReceiveCallback when reading ends, which releases ConnectLoop's wait;
        /// ReleaseSockets also locks on it to serialise socket teardown.
        /// </summary>
        private readonly ManualResetEvent _receivingLoopResetEvent = new ManualResetEvent(true);


        public Lightroom6Connection()
        {
            this._keepAliveTimer.AutoReset = true;
            this._keepAliveTimer.Interval = TimeSpan.FromSeconds(60).TotalMilliseconds;
            this._keepAliveTimer.Elapsed += (s, e) =>
            {
                this.Send("ping|");
            };
        }
        private Lightroom6Application application;
        /// <summary>
        /// Returns at once and starts ConnectLoop on a task. WaitOne(0) polls without blocking, so
        /// a call made while a loop is active only traces and returns.
        /// </summary>
        public void Connect(Lightroom6Application app)
        {
            this.application = app;
            const int millisecondsTimeout = 0;
            if (!this._connectedResetEvent.WaitOne(millisecondsTimeout))
            {
                Tracer.Trace("Already running");
                return;
            }

            // Marked busy before the task starts, so later calls return early until ConnectLoop
            // signals this event at its end.
            this._connectedResetEvent.Reset();

            Task.Factory.StartNew(() => this.ConnectLoop());
        }

        /// <summary>
        /// Clears the run flag and closes both sockets. Closing the receiving socket ends its
        /// pending read, which sets the receive event and lets ConnectLoop leave its wait;
        /// ConnectLoop then raises Disconnected, and this method does not.
        /// </summary>
        public void Disconnect()
        {
            this._isRunning = false;

            this.ReleaseSockets();


        }

        /// <summary>
        /// Builds the path of one port file in the temp directory, with index "1" for the sending
        /// port and "2" for the receiving port.
        /// </summary>
        private static string GetPortFileName(string index)
        {
            return Path.Combine(Path.GetTempPath(), $"com.zalbevan.ralvivio.lr6.port{index}");
        }
        /// <summary>
        /// Removes both port files if present; any failure is only traced, so this never throws.
        /// </summary>
        public static void DeletePortFiles()
        {
            void DeletePortFile(string index)
            {
                try
                {
                    var fileName = GetPortFileName(index);
                    if (File.Exists(fileName))
                        File.Delete(fileName);
                }
                catch (Exception e)
                {
                    Tracer.Trace($"Canot delete port file name {index}", e);
                }
            }
            DeletePortFile("1");
            DeletePortFile("2");
        }
        private Socket _serverSocket;
        private Socket _clientSocket;

        /// <summary>
        /// A 32768-byte buffer reused by every read on the receiving socket.
        /// </summary>
        private byte[] _serverMessageBuffer = new byte[32768];

        /// <summary>
        /// Holds decoded text across reads until whole lines can be split off.
        /// </summary>
        private readonly StringBuilder _serverMessage = new StringBuilder();

        /// <summary>
        /// Maps reply id to reply text, negative for errors. It is written on the receive thread
        /// and read by callers, always under a lock on itself.
        /// </summary>
        private readonly Dictionary<long, string> _responses = new Dictionary<long, string>();

        private bool _isRunning;

        /// <summary>
        /// Incremented atomically, so the first request gets id 1 and 0 stays reserved for messages
        /// that expect no reply.
        /// </summary>
        private long _messageId;

        private void ConnectLoop()
        {
            // Closes any sockets left from an earlier run. Disconnect also clears the run flag,
            // which is why the flag is set only afterwards.
            this.Disconnect();
            Tracer.Trace("Entering receive loop");
            this._isRunning = true;

            while (this._isRunning)
            {
                // Waits for the application to run and for port 1 to accept a connection, retrying
                // every 5 s.
                while (this._isRunning)
                {
                    if (this.application.IsRunning())
                    {
                        // This socket is the one InternalSend writes to; the port-2 socket below
                        // is only read.
                        this._clientSocket = ConnectToPort("1", "receiver");
                        if (this._clientSocket != null)
                        {
                            this.ClientPort = ((IPEndPoint)this._clientSocket.RemoteEndPoint).Port;
                            break;
                        }
                    }
                    System.Threading.Thread.Sleep(5000);
                }
                // Short pause before the second port is tried. The second port is then retried
                // every 500 ms until Disconnect.
                System.Threading.Thread.Sleep(500);
                while (this._isRunning)
                {
                    this._serverSocket = ConnectToPort("2", "sender");
                    if (this._serverSocket != null)
                    {
                        this.ServerPort = ((IPEndPoint)this._serverSocket.RemoteEndPoint).Port;
                        break;
                    }
                    System.Threading.Thread.Sleep(500);

                }

                // Disconnect ends the waits.
                if (this._serverSocket == null)
                {
                    break;
                }

                // Reset before BeginReceive, so even a receive that completes at once can set it
                // only after this point.
                this._receivingLoopResetEvent.Reset();

                // Passes this instance as state, which ReceiveCallback checks before using the
                // shared buffer.
                this._serverSocket.BeginReceive(this._serverMessageBuffer, 0, this._serverMessageBuffer.Length, SocketFlags.None, this.ReceiveCallback, this);

                // Do handshake in a secondary thread
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Runs on another task because SendAndReceive blocks until the receive
                        // callback stores the reply. A failed handshake is only logged, and the
                        // connection is still reported as connected.
                        if (!this.SendAndReceive("handshake|", 5000).EqualsNoCase("ok"))
                        {
                            Tracer.Warning("Handshake failed");
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Warning("Handshake failed", e);
                    }
                });

                // Returns -1 when the file is missing or its trimmed text is not an integer; for
                // example, the text " 51234\n" gives 51234.
                int ReadPortFromFile(string index)
                {
                    var portFileName = GetPortFileName(index);
                    if (!File.Exists(portFileName))
                        return -1;

                    if (!int.TryParse(File.ReadAllText(portFileName).Trim(), out var port))
                    {
                        return -1;
                    }
                    return port;
                }
                // Returns null when the port is unknown or the connection fails, so the loops
                // above simply retry.
                Socket ConnectToPort(string index, string portName)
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
                        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                                ProtocolType.Tcp);
                        socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
                        Tracer.Trace($"Lightroom plugin {portName} port is connected: remote {NetworkHelpers.GetRemotePort(socket)} local {NetworkHelpers.GetLocalPort(socket)}");
                        return socket;
                    }
                    catch (Exception e)
                    {
                        Tracer.Trace($"Lightroom plugin {portName} port not connected: " + e.Message);
                        return null;
                    }
                }

                // Set once both sockets exist and receiving has begun, even though the handshake
                // may still be pending.
                this.IsConnected = true;

                this.OnConnected();

                this.Connected?.Invoke(this, new EventArgs());

                this._keepAliveTimer.Start();

                Tracer.Trace("Waiting for server socket to exit");

                //Wait...
                this._receivingLoopResetEvent.WaitOne();

                Tracer.Trace("Socket exited");

                // Receiving has ended, so both sockets are closed and the keep-alive timer is
                // stopped before Disconnected is raised. The outer loop then starts over if
                // Disconnect has not been called.
                this.ReleaseSockets();

                this._keepAliveTimer.Stop();
                this.IsConnected = false;
                this.OnDisconnected();
                this.Disconnected?.Invoke(this, new EventArgs());
            }

            Tracer.Trace("Exiting receive loop");

            // Lets a later Connect start a new loop.
            this._connectedResetEvent.Set();
        }




        /// <summary>
        /// Runs once for each completed read and re-arms the next read itself, forming the receive
        /// loop that ConnectLoop waits on.
        /// </summary>
        private void ReceiveCallback(IAsyncResult asyncResult)
        {
            if (!(asyncResult.AsyncState is Lightroom6Connection connection) || connection != this)
            {
                Tracer.Trace("Wrong class");
                return;
            }

            var received = 0;
            try
            {
                // A released socket (null) or a failed EndReceive counts as 0 bytes, which ends
                // the loop below.
                received = this._serverSocket?.EndReceive(asyncResult) ?? 0;

                Tracer.Trace($"Received {received} bytes");
            }
            catch
            {
                Tracer.Trace("Client disconnected abnormally");
            }
            if (received == 0)
            {
                Tracer.Trace("Client disconnected or socket closed");

                this._receivingLoopResetEvent.Set();
                return;
            }

            this._serverMessage.Append(Encoding.UTF8.GetString(this._serverMessageBuffer, 0, received));
            // Parses only once a read returns less than a full buffer. Text is kept across reads
            // until then, and text after the last newline, the start of a message still on its
            // way, stays for the next read, so one message split over several reads is parsed whole.
            if (asyncResult.IsCompleted && received < this._serverMessageBuffer.Length)
            {
                var buffered = this._serverMessage.ToString();
                // Keeps whole lines only. For "5|ok\n0|e|x", the last newline is at 4, so complete
                // is 5, the message is "5|ok" and "0|e|x" stays buffered. With no newline,
                // complete is 0 and nothing is processed.
                var complete = buffered.LastIndexOf('\n') + 1;
                var message = buffered.Substring(0, complete).TrimEnd('\n');
                Tracer.Trace($"Received '{message}'");
                this._serverMessage.Clear();
                this._serverMessage.Append(buffered.Substring(complete));

                // Empty lines are dropped before each line is dispatched.
                foreach (var response in message.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    this.ProcessResponse(response);
                }

            }

            // Disconnect may have released the socket meanwhile; the receive loop then ends.
            try
            {
                // Queues the next read into the same buffer. A failure here ends the loop the same
                // way a zero-byte read does.
                this._serverSocket.BeginReceive(this._serverMessageBuffer, 0, this._serverMessageBuffer.Length, SocketFlags.None, this.ReceiveCallback, this);
            }
            catch (Exception e)
            {
                Tracer.Trace("Client disconnected abnormally: " + e.Message);
                this._receivingLoopResetEvent.Set();
            }


        }







        /// <summary>
        /// Parses "id|text". For example, "7|ok" stores "ok" under 7, "-7|boom" stores "boom" under
        /// -7 and raises ErrorOccurred, and "0|name|param" goes to OnMessageReceived. Lines without
        /// a '|' or with a non-numeric id are ignored.
        /// </summary>
        private void ProcessResponse(string response)
        {
            Tracer.Trace($"Processing '{response}'");

            var separatorIndex = response.IndexOf('|');
            if (separatorIndex < 0)
            {
                Tracer.Trace("No message ID, ignoring");
                return;
            }

            var messageIdString = response.Substring(0, separatorIndex);
            response = response.Substring(separatorIndex + 1);
            if (!long.TryParse(messageIdString, out var messageId))
            {
                Tracer.Trace("Event ID is not a string, ignoring");
                return;
            }

            if (messageId == 0)
            {

                separatorIndex = response.IndexOf('|');
                if (separatorIndex < 0)
                {
                    Tracer.Trace("No event name, ignoring");
                    return;
                }
                var name = response.Substring(0, separatorIndex);
                var parameter = response.Substring(separatorIndex + 1);

                this.OnMessageReceived(name, parameter);
                return;
            }

            var isError = messageId < 0;
            response = response ?? "";
            if (isError)
            {
                Tracer.Trace($"Error occurred:\r\n{response}");
                this.LastErrorMessage = response;
                this.ErrorOccurred?.Invoke(this, new Lightroom6ErrorOccurredEventArgs(response));
            }

            lock (this._responses)
            {
                this._responses.Add(messageId, response);
            }


            // Wakes any SendAndReceive waiter; each waiter then looks up its own id in the
            // dictionary.
            if (!this._manualResetEvent.WaitOne(0))
                this._manualResetEvent.Set();
        }







        /// <summary>
        /// Closes the client socket and then the server socket. Shutdown and Disconnect errors are
        /// ignored, but Close always runs, after which the fields are cleared and the ports set to
        /// -1.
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
                        // ignore
                    }
                    finally
                    {
                        this._clientSocket.Close();
                        this._clientSocket = null;
                    }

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
                        // ignore
                    }

                    finally
                    {
                        this._serverSocket.Close();
                        this._serverSocket = null;
                    }

                    Tracer.Trace("Server socket closed");
                }
            }
        }


        /// <summary>
        /// Frames the message as "id|message" plus a newline in UTF-8. Replies are not requested
        /// when the id is 0; otherwise the id is the next counter value. For example, with the
        /// counter at 2, "handshake|" is sent as "3|handshake|\n". Throws when the port-1 socket is
        /// absent, and logs and rethrows any send error.
        /// </summary>
        private long InternalSend(string message, bool responseRequired)
        {
            if (this._clientSocket == null)
                throw new Exception("Not connected");

            var messageId = responseRequired ? Interlocked.Increment(ref this._messageId) : 0;
            message = $"{messageId}|{message}";
            try
            {
                Tracer.Trace($"Sending '{message}' port {NetworkHelpers.GetLocalPort(this._clientSocket)}");
                var bytes = Encoding.UTF8.GetBytes(message + "\n");
                this._clientSocket.Send(bytes);
                Tracer.Trace($"Sent {bytes.Length} bytes");

                // Restarting the timer pushes the next ping to 60 s after this send.
                this._keepAliveTimer.Stop();
                this._keepAliveTimer.Start();
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot send", e);
                throw;
            }

            return messageId;
        }

        public void Send(string message) => this.InternalSend(message, false);


        /// <summary>
        /// Returns the reply text. It returns "" when an error reply arrives (its text is left in
        /// LastErrorMessage) and throws TimeoutException when no reply arrives in time. The loop
        /// exists because the event wakes on any reply, not just this one.
        /// </summary>
        public string SendAndReceive(string message, int millisecondsTimeout = 5000)
        {
            // Reset before sending, so a fast reply cannot be missed by the wait.
            this._manualResetEvent.Reset();
            var messageId = this.InternalSend(message, true);
            void ThrowTimeoutException()
            {
                var errorMessage = $"No response received for message {messageId} in {millisecondsTimeout} ms";
                Tracer.Trace(errorMessage);

                throw new TimeoutException(errorMessage);
            }

            // Error replies use the negated id, so request 3 fails as -3.
            var errorMessageId = -messageId;
            var remainingTimeout = millisecondsTimeout;
            var start = DateTime.Now;
            for (; ; )
            {
                if (!this._manualResetEvent.WaitOne(remainingTimeout))
                {
                    ThrowTimeoutException();
                }

                lock (this._responses)
                {
                    if (this._responses.ContainsKey(messageId))
                    {
                        var response = this._responses[messageId];
                        this._responses.Remove(messageId);
                        return response;
                    }

                    if (this._responses.ContainsKey(errorMessageId))
                    {
                        this._responses.Remove(errorMessageId);
                        return "";
                    }
                }
                // The time already spent is subtracted from the timeout. With 5000 ms and a wake
                // after 1200 ms for another reply, the next wait is 3800 ms.
                remainingTimeout = millisecondsTimeout - Convert.ToInt32((DateTime.Now - start).TotalMilliseconds);
                if (remainingTimeout < 0)
                {
                    ThrowTimeoutException();
                }
            }
        }
    }
}
