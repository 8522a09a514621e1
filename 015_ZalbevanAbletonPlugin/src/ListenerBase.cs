/*
 * Each derived listener binds a loopback TCP socket through StartListening, and a background task
 * then keeps one accept pending at a time. AllDone links the two: the loop resets it and waits,
 * and AcceptCallback sets it as soon as a client is accepted. The next accept is therefore posted
 * while the callback goes on reading that client on its own thread. StopListening cancels the
 * loop, wakes it, waits for it to end and then closes the socket.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Accepts local TCP clients and reads length-prefixed UTF-8 messages, handing each to
    /// ProcessMessage.
    /// </summary>
    public abstract class ListenerBase
    {
        /// <summary>
        /// Called on the accept callback's thread once per received frame, with an empty string for
        /// frames of zero length.
        /// </summary>
        protected abstract void ProcessMessage(String message);

        protected Boolean IsListening
        {
            get
            {
                if (_backgroundListener is null)
                {
                    return false;
                }

                // A task that has not finished, been cancelled or faulted counts as listening,
                // including one that has not started yet. With no task at all, the property
                // returns false.
                switch (_backgroundListener.Status)
                {
                    case TaskStatus.RanToCompletion:
                    case TaskStatus.Canceled:
                    case TaskStatus.Faulted:
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Throws ArgumentException while an earlier loop is still live. A binding failure in
        /// Connect propagates before any task is created.
        /// </summary>
        protected Task StartListening(Int32 port)
        {
            if (IsListening)
            {
                Tracer.Error("Already started listening.");
                throw new ArgumentException("Already started listening.");
            }

            Connect(port);

            this._listenerCancellationTokenSource = new CancellationTokenSource();

            // Passing the token means a cancel before the task starts leaves it Canceled, which
            // makes Wait in StopListening throw; that exception is caught and logged there.
            this._backgroundListener = Task.Run(() =>
            {
                try
                {
                    while(!this._listenerCancellationTokenSource.IsCancellationRequested)
                    {
                        this.AllDone.Reset();
                        // Checked again after Reset, so a Cancel and Set from StopListening that
                        // land between the loop test and Reset don't leave the loop blocked in
                        // WaitOne.
                        if (this._listenerCancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }
                        this._listener.BeginAccept(AcceptCallback, _listener);
                        this.AllDone.WaitOne();
                    }
                }
                catch(Exception e)
                {
                    Tracer.Error(e, "Zalbevan.AbletonPlugin.ListenerBase.ListenerBase");
                }
            }, _listenerCancellationTokenSource.Token);

            return this._backgroundListener;
        }

        protected void StopListening()
        {
            this._listenerCancellationTokenSource?.Cancel();
            // Set wakes the loop from WaitOne so it can see the cancel and exit.
            this.AllDone.Set();
            try
            {
                this._backgroundListener?.Wait();
            }
            catch(Exception e)
            {
                Tracer.Warning(e, "Zalbevan.AbletonPlugin.ListenerBase.Disconnect");
            }
            // Closing the socket ends any BeginAccept still pending. Its callback then fails in
            // EndAccept, and the outer catch in AcceptCallback traces the error.
            this._listener?.Close();
            this._listener?.Dispose();
        }

        private void Connect(Int32 port)
        {
            var local = new IPEndPoint(this._localhost, port);

            this._listener = new Socket(local.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            this._listener.Bind(local);
            this._listener.Listen(Backlog);
        }

        private void AcceptCallback(IAsyncResult ar)
        {
            Int32 read = 0, remaining;
            try
            {
                var listener = (Socket)ar.AsyncState;
                var client = listener.EndAccept(ar);
                this.AllDone.Set();
                while (client.Connected)
                {
                    try
                    {
                        var buffer = new Byte[4];
                        read = client.Receive(buffer);
                        if (read == 0)
                        {
                            client.Close();
                            return;
                        }

                        // BitConverter reads the prefix in the machine's byte order, so the sender
                        // must write the length the same way.
                        var expectedSize = BitConverter.ToInt32(buffer, 0);

                        // A negative length can't be a frame size, so the client is dropped.
                        if (expectedSize < 0)
                        {
                            client.Close();
                            return;
                        }

                        if (expectedSize == 0)
                        {
                            ProcessMessage(String.Empty);
                            continue;
                        }

                        using (var message = new MemoryStream())
                        {
                            // The chunk is at most 4096 bytes, and each receive asks for no more
                            // than is still missing, so bytes of the next frame are never
                            // consumed. For example, 10000 bytes arrive as 4096, 4096 and 1808.
                            var chunk = new Byte[Math.Min(expectedSize, ReceiveChunkSize)];
                            read = 0;
                            while (read < expectedSize)
                            {
                                remaining = client.Receive(chunk, 0, Math.Min(chunk.Length, expectedSize - read), SocketFlags.None);
                                // Zero bytes means the peer closed the connection mid-message, so
                                // the partial message is discarded.
                                if (remaining == 0)
                                {
                                    client.Close();
                                    return;
                                }
                                message.Write(chunk, 0, remaining);
                                read += remaining;
                            }

                            // GetBuffer may return an array longer than the data written, so only
                            // the first read bytes are decoded.
                            var request = Encoding.UTF8.GetString(message.GetBuffer(), 0, read);
                            ProcessMessage(request);
                        }
                    }
                    catch (Exception e)
                    {
                        // An error on one frame is logged, and reading continues as long as the
                        // client is still connected.
                        Tracer.Warning(e, "Zalbevan.AbletonPlugin.ListenerBase.AcceptCallback");
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Trace(e, "Zalbevan.AbletonPlugin.AcceptCallback");
            }
        }

        protected ListenerBase()
        {
            // Only loopback is used, so only local processes can connect. AllDone starts unset.
            this._localhost = IPAddress.Parse("127.0.0.1");
            this.AllDone = new ManualResetEvent(false);
        }

        private Socket _listener;
        private readonly IPAddress _localhost;
        private CancellationTokenSource _listenerCancellationTokenSource;
        private Task _backgroundListener;
        protected readonly ManualResetEvent AllDone;
        private const Int32 Backlog = 1;
        private const Int32 ReceiveChunkSize = 4096;
    }
}
