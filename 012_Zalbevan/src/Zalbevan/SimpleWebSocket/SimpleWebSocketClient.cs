namespace Zalbevan.SimpleWebSocket
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    using WebSocketSharp;

    /// <summary>
    /// A text websocket client that sends one request at a time and can wait for the answer.
    /// Failures are traced and reported as false, never thrown.
    /// </summary>
    public class SimpleWebSocketClient : IDisposable
    {
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);

        private readonly BlockingCollection<String> _replies = new BlockingCollection<String>();
        private WebSocket _webSocket;
        private Int32 _answersToDrop;

        /// <summary>
        /// Connects to the url, closing any earlier connection first.
        /// </summary>
        public Boolean Connect(String url)
        {
            this.Close();

            try
            {
                var webSocket = new WebSocket(url);
                webSocket.Log.Output = (data, file) => Tracer.Verbose($"SimpleWebSocketClient: {data.Message}");
                webSocket.OnMessage += this.OnMessage;
                webSocket.Connect();

                if (webSocket.ReadyState != WebSocketState.Open)
                {
                    Tracer.Warning($"SimpleWebSocketClient: cannot connect to '{url}'");
                    return false;
                }

                this._webSocket = webSocket;
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"SimpleWebSocketClient: cannot connect to '{url}'");
                return false;
            }
        }

        public Boolean IsConnected() => this._webSocket?.ReadyState == WebSocketState.Open;

        /// <summary>
        /// Sends the text without waiting for an answer; its answer is dropped when it comes.
        /// </summary>
        public void Send(String text)
        {
            if (!this.IsConnected())
            {
                Tracer.Warning($"SimpleWebSocketClient: not connected, '{text}' not sent");
                return;
            }

            Interlocked.Increment(ref this._answersToDrop);
            this._webSocket.Send(text);
        }

        /// <summary>
        /// Sends the text and returns true when the next answer is "OK".
        /// </summary>
        public Boolean SendAndReceiveOk(String text) => this.SendAndReceive(text)?.Trim().EqualsNoCase("OK") == true;

        /// <summary>
        /// Sends the text and returns the next answer; null when not connected or no answer came.
        /// </summary>
        public String SendAndReceive(String text)
        {
            if (!this.IsConnected())
            {
                Tracer.Warning($"SimpleWebSocketClient: not connected, '{text}' not sent");
                return null;
            }

            this._webSocket.Send(text);

            if (!this._replies.TryTake(out var reply, ReplyTimeout))
            {
                // A late answer is dropped too, so it is not taken for the next request's.
                Interlocked.Increment(ref this._answersToDrop);
                Tracer.Warning($"SimpleWebSocketClient: no answer to '{text}'");
                return null;
            }

            Tracer.Trace($"SimpleWebSocketClient: '{text}' answered '{reply}'");
            return reply;
        }

        public void Dispose() => this.Close();

        private void OnMessage(Object sender, MessageEventArgs e)
        {
            // The server answers every message in order: answers to Send calls are not kept.
            if (Interlocked.Decrement(ref this._answersToDrop) >= 0)
            {
                return;
            }

            Interlocked.Increment(ref this._answersToDrop);
            this._replies.Add(e.Data);
        }

        private void Close()
        {
            var webSocket = this._webSocket;
            this._webSocket = null;

            try
            {
                webSocket?.Close();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "SimpleWebSocketClient: close failed");
            }

            // Nothing of the closed connection is kept for the next one.
            this._answersToDrop = 0;
            while (this._replies.TryTake(out _))
            {
            }
        }
    }
}
