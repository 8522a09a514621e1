/*
 * Declares the received-data callback signature and a holder for read and write byte buffers plus
 * a write count.
 */
using Zalbevan;
using PluginToolkit.Networking;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PluginToolkit.Networking {
    public delegate void ClientHandlePacketData(byte[] data, int bytesRead);

    public class NetworkBuffer {
        public byte[] WriteBuffer;
        public byte[] ReadBuffer;
        public int CurrentWriteByteCount;

    }
}
