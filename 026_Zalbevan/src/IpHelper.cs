namespace Zalnenor.IpHelperDotNet
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Reads the IPv4 TCP connection table of Windows (iphlpapi's GetExtendedTcpTable) with the
    /// process that owns each connection.
    /// </summary>
    public static class IpHelper
    {
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern UInt32 GetExtendedTcpTable(IntPtr pTcpTable, ref Int32 pdwSize, Boolean bOrder, Int32 ulAf, Int32 tableClass, UInt32 reserved);

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public UInt32 dwState;
            public UInt32 dwLocalAddr;
            public UInt32 dwLocalPort;
            public UInt32 dwRemoteAddr;
            public UInt32 dwRemotePort;
            public UInt32 dwOwningPid;
        }

        private const Int32 AF_INET = 2;
        private const Int32 TCP_TABLE_OWNER_PID_ALL = 5;
        private const UInt32 NO_ERROR = 0;
        private const UInt32 ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// The TCP connections and listeners of one process.
        /// </summary>
        public static TcpRow[] GetRowsByPid(Int32 processId)
        {
            var rows = new List<TcpRow>();
            var size = 0;
            var buffer = IntPtr.Zero;
            try
            {
                // The first call only tells the size; the table may grow before the second, so this
                // repeats until the buffer is large enough.
                UInt32 result;
                while ((result = GetExtendedTcpTable(buffer, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0)) == ERROR_INSUFFICIENT_BUFFER)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal(size);
                }

                if (result != NO_ERROR)
                {
                    throw new System.ComponentModel.Win32Exception((Int32)result);
                }

                // The table is a row count followed by the rows.
                var rowCount = Marshal.ReadInt32(buffer);
                var rowPtr = buffer + sizeof(Int32);
                var rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                for (var i = 0; i < rowCount; i++, rowPtr += rowSize)
                {
                    var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                    if (row.dwOwningPid == processId)
                    {
                        rows.Add(new TcpRow(processId, ToPort(row.dwLocalPort)));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return rows.ToArray();
        }

        /// <summary>
        /// The port is in network byte order in the low two bytes.
        /// </summary>
        private static Int32 ToPort(UInt32 port) => (Int32)(((port & 0xFF) << 8) | ((port >> 8) & 0xFF));
    }
}
