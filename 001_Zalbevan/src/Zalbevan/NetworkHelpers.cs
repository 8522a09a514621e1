namespace Zalbevan
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// TCP port helpers.
    /// </summary>
    public static class NetworkHelpers
    {
        /// <summary>
        /// Returns a TCP port that is free on the loopback interface at the time of the call.
        /// </summary>
        public static Int32 GetFreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                return GetPort(listener.LocalEndpoint);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Returns the local port of the socket.
        /// </summary>
        public static Int32 GetLocalPort(Socket socket) => GetPort(socket.LocalEndPoint);

        /// <summary>
        /// Returns the remote port of the socket.
        /// </summary>
        public static Int32 GetRemotePort(Socket socket) => GetPort(socket.RemoteEndPoint);

        /// <summary>
        /// Returns the port of the end point, or 0 when it is not an IP end point.
        /// </summary>
        public static Int32 GetPort(EndPoint endPoint) => (endPoint as IPEndPoint)?.Port ?? 0;
    }
}
