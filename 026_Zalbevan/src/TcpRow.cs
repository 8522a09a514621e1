namespace Zalnenor.IpHelperDotNet
{
    using System;

    /// <summary>
    /// One row of the TCP connection table: the owning process and the local port.
    /// </summary>
    public class TcpRow
    {
        public Int32 ProcessId { get; }

        public Int32 LocalPort { get; }

        public TcpRow(Int32 processId, Int32 localPort)
        {
            this.ProcessId = processId;
            this.LocalPort = localPort;
        }
    }
}
