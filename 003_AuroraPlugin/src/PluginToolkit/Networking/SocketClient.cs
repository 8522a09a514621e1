using System;
using System.Net.Sockets;
using System.Threading;

namespace PluginToolkit.Networking {
    /// <summary>
    /// A TCP client that raises OnDataReceived for each read from the server, on a reading thread of
    /// its own.
    /// </summary>
    public class SocketClient {
        public event ClientHandlePacketData OnDataReceived;

        private TcpClient tcpClient;
        private NetworkStream stream;
        private readonly NetworkBuffer buffer = new NetworkBuffer { ReadBuffer = new byte[8192] };

        public bool IsConnected() {
            return tcpClient != null && tcpClient.Connected;
        }

        /// <summary>
        /// Throws when the server cannot be reached; an earlier connection is closed first.
        /// </summary>
        public void ConnectToServer(string host, int port) {
            Disconnect();
            tcpClient = new TcpClient();
            tcpClient.Connect(host, port);
            stream = tcpClient.GetStream();
            new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "SocketClient" }.Start();
        }

        public void SendImmediate(byte[] data) {
            buffer.WriteBuffer = data;
            buffer.CurrentWriteByteCount = data.Length;
            stream.Write(buffer.WriteBuffer, 0, buffer.CurrentWriteByteCount);
            stream.Flush();
        }

        public void Disconnect() {
            tcpClient?.Close();
            tcpClient = null;
            stream = null;
        }

        private void ReadLoop(NetworkStream readStream) {
            try {
                int bytesRead;
                while ((bytesRead = readStream.Read(buffer.ReadBuffer, 0, buffer.ReadBuffer.Length)) > 0) {
                    OnDataReceived?.Invoke(buffer.ReadBuffer, bytesRead);
                }
            }
            catch (Exception) {
                // The stream ends with the connection.
            }
        }
    }
}
