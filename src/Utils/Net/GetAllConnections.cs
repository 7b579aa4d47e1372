/*
 * Reads the system's IPv4 TCP and UDP endpoint tables, with owning process IDs, through the
 * iphlpapi GetExtendedTcpTable and GetExtendedUdpTable functions. Each public method first asks
 * for the required buffer size, allocates unmanaged memory and fills it. It then copies the rows
 * into managed structs whose layout mirrors the native rows and frees the memory in finally.
 * Results are cached in static fields and reused for one second, so calls within that window
 * return the same array.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace drarotix.app.Utils.Net
{
    public static partial class GetAllConnections
    {
        /// <summary>
        /// Returns a status code, 0 on success. Called with a null buffer, it writes the needed
        /// size into dwOutBufLen.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort,
            int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved = 0);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int dwOutBufLen, bool sort,
            int ipVersion, UDP_TABLE_CLASS tblClass, uint reserved = 0);

        /// <summary>
        /// Refreshes the cache when it is empty or more than one second old. A failing fill returns
        /// an empty array without updating the cache, so the next call tries again.
        /// </summary>
        public static MIB_TCPROW_OWNER_PID[] GetAllTcpConnections()
        {
            if (getAllTcpConnections_cached == null || getAllTcpConnections_cached_lastTime + new TimeSpan(0, 0, 1) < DateTime.Now)
            {
                MIB_TCPROW_OWNER_PID[] tTable;
                // AF_INET limits the table to IPv4 rows, and passing true for sort returns the
                // rows sorted.
                var AF_INET = 2; // IP_v4
                var buffSize = 0;

                // how much memory do we need?
                var ret = GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
                var buffTable = Marshal.AllocHGlobal(buffSize);

                try
                {
                    ret = GetExtendedTcpTable(buffTable, ref buffSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
                    if (ret != 0)
                    {
                        return new MIB_TCPROW_OWNER_PID[0];
                    }

                    var tab = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(buffTable, typeof(MIB_TCPTABLE_OWNER_PID));
                    // Rows start right after the 4-byte dwNumEntries count. Each row is 24 bytes
                    // (six 4-byte fields), which is the step Marshal.SizeOf(tcpRow) gives.
                    var rowPtr = (IntPtr)((long)buffTable + Marshal.SizeOf(tab.dwNumEntries));
                    tTable = new MIB_TCPROW_OWNER_PID[tab.dwNumEntries];

                    for (var i = 0; i < tab.dwNumEntries; i++)
                    {
                        var tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                        tTable[i] = tcpRow;
                        rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(tcpRow));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffTable);
                }
                // Reached only after a successful fill, because the early return inside the try
                // skips it.
                getAllTcpConnections_cached = tTable;
                getAllTcpConnections_cached_lastTime = DateTime.Now;
            }
            return getAllTcpConnections_cached;
        }

        /// <summary>
        /// Time of the last successful TCP fill; together with the array below it forms a
        /// one-second cache shared by all callers.
        /// </summary>
        static DateTime getAllTcpConnections_cached_lastTime;
        static MIB_TCPROW_OWNER_PID[] getAllTcpConnections_cached;


        public static MIB_UDPROW_OWNER_PID[] GetAllUdpConnections()
        {
            // Same one-second cache rule as the TCP table.
            if (getAllUdpConnections_cached == null || getAllUdpConnections_cached_lastTime + new TimeSpan(0, 0, 1) < DateTime.Now)
            {
                MIB_UDPROW_OWNER_PID[] tTable;
                var AF_INET = 2; // IP_v4
                var buffSize = 0;

                // how much memory do we need?
                GetExtendedUdpTable(IntPtr.Zero, ref buffSize, true, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_MODULE);
                var buffTable = Marshal.AllocHGlobal(buffSize);

                try
                {
                    // Any nonzero status, for instance when the buffer from the size query proves
                    // too small, returns an empty array and leaves the cache as it was.
                    var ret = GetExtendedUdpTable(buffTable, ref buffSize, true, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID);
                    if (ret != 0)
                    {
                        return new MIB_UDPROW_OWNER_PID[0];
                    }

                    var tab = (MIB_UDPTABLE_OWNER_PID)Marshal.PtrToStructure(buffTable, typeof(MIB_UDPTABLE_OWNER_PID));
                    // Rows follow the 4-byte count; each UDP row is 12 bytes: address, 4 port
                    // bytes and PID.
                    var rowPtr = (IntPtr)((long)buffTable + Marshal.SizeOf(tab.dwNumEntries));
                    tTable = new MIB_UDPROW_OWNER_PID[tab.dwNumEntries];

                    for (var i = 0; i < tab.dwNumEntries; i++)
                    {
                        var udpRow = (MIB_UDPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_UDPROW_OWNER_PID));
                        tTable[i] = udpRow;
                        rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(udpRow));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffTable);
                }
                getAllUdpConnections_cached = tTable;
                getAllUdpConnections_cached_lastTime = DateTime.Now;
            }
            return getAllUdpConnections_cached;
        }

        static DateTime getAllUdpConnections_cached_lastTime;
        static MIB_UDPROW_OWNER_PID[] getAllUdpConnections_cached;

        /// <summary>
        /// The native function receives these members by position, so their order sets the values;
        /// for example, TCP_TABLE_OWNER_PID_ALL is 5.
        /// </summary>
        enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        /// <summary>
        /// Also positional: UDP_TABLE_OWNER_PID is 1 and UDP_TABLE_OWNER_MODULE is 2.
        /// </summary>
        enum UDP_TABLE_CLASS
        {
            UDP_TABLE_BASIC,
            UDP_TABLE_OWNER_PID,
            UDP_TABLE_OWNER_MODULE
        }

        /// <summary>
        /// Header of the native table. table stands for the first of dwNumEntries rows, and only
        /// the count is read from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
            MIB_TCPROW_OWNER_PID table;
        }

        /// <summary>
        /// Field order and sizes must match the native row, because rows are read straight from
        /// unmanaged memory. Addresses are kept as the raw uint the API stores and turned into an
        /// IPAddress on each access.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            /// <summary>
            /// Numeric TCP state as reported by the API; NetStat compares it with the Listen state.
            /// </summary>
            public uint state;
            uint localAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            byte[] localPort;
            uint remoteAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            byte[] remotePort;
            uint owningPid;

            public uint PID
            {
                get { return owningPid; }
            }

            public IPAddress LocalAddress
            {
                get { return new IPAddress(localAddr); }
            }
            /// <summary>
            /// The port sits in the first two bytes in network order, and swapping them gives host
            /// order for BitConverter on a little-endian machine. Example: 443 arrives as 0x01,
            /// 0xBB and reads back as 0x01BB.
            /// </summary>
            public ushort LocalPort
            {
                get { return BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0); }
            }

            public IPAddress RemoteAddress
            {
                get { return new IPAddress(remoteAddr); }
            }
            /// <summary>
            /// Same byte swap as LocalPort.
            /// </summary>
            public ushort RemotePort
            {
                get { return BitConverter.ToUInt16(new byte[2] { remotePort[1], remotePort[0] }, 0); }
            }
        }


        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_UDPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
            MIB_UDPROW_OWNER_PID table;
        }

        /// <summary>
        /// UDP rows carry no remote end and no state, only the local address, port and owning PID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_UDPROW_OWNER_PID
        {
            uint localAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            byte[] localPort;
            uint owningPid;

            public uint PID
            {
                get { return owningPid; }
            }

            public IPAddress LocalAddress
            {
                get { return new IPAddress(localAddr); }
            }
            public ushort LocalPort
            {
                get { return BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0); }
            }
        }
    }
}
