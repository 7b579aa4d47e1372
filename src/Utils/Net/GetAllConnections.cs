using System;
using System.Runtime.InteropServices;

namespace drarotix.app.Utils.Net
{
    public static class GetAllConnections
    {
        #region DLL import, structures and enumerations

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion,
            TCP_TABLE_CLASS tblClass, uint reserved = 0);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int dwOutBufLen, bool sort, int ipVersion,
           UDP_TABLE_CLASS tblClass, uint reserved = 0);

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

        enum UDP_TABLE_CLASS
        {
            UDP_TABLE_BASIC,
            UDP_TABLE_OWNER_PID,
            UDP_TABLE_OWNER_MODULE
        }

        /// <summary>
        /// Enum of TCP_CONNECTION_STATE values
        /// </summary>
        public enum TCP_CONNECTION_STATE
        {
            /// <summary>
            /// MIB_TCP_STATE_CLOSED
            /// </summary>
            Closed = 1,
            /// <summary>
            /// MIB_TCP_STATE_LISTEN
            /// </summary>
            Listen = 2,
            /// <summary>
            /// MIB_TCP_STATE_SYN_SENT
            /// </summary>
            Syn_Sent = 3,
            /// <summary>
            /// MIB_TCP_STATE_SYN_RCVD
            /// </summary>
            Syn_Rcvd = 4,
            /// <summary>
            /// MIB_TCP_STATE_ESTAB
            /// </summary>
            Established = 5,
            /// <summary>
            /// MIB_TCP_STATE_FIN_WAIT1
            /// </summary>
            Fin_Wait1 = 6,
            /// <summary>
            /// MIB_TCP_STATE_FIN_WAIT2
            /// </summary>
            Fin_Wait2 = 7,
            /// <summary>
            /// MIB_TCP_STATE_CLOSE_WAIT
            /// </summary>
            Close_Wait = 8,
            /// <summary>
            /// MIB_TCP_STATE_CLOSING
            /// </summary>
            Closing = 9,
            /// <summary>
            /// MIB_TCP_STATE_LAST_ACK
            /// </summary>
            Last_Ack = 10,
            /// <summary>
            /// MIB_TCP_STATE_TIME_WAIT
            /// </summary>
            Time_Wait = 11,
            /// <summary>
            /// MIB_TCP_STATE_DELETE_TCB
            /// </summary>
            Delete_TCB = 12
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_UDPROW_OWNER_PID
        {
            public IPEndPoint localEndPoint;
            public uint owningPid;

            public System.Net.IPAddress LocalAddress
            {
                get { return new System.Net.IPAddress(localEndPoint.addr); }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            public uint state;

            public IPEndPoint localEndPoint;
            public IPEndPoint remoteEndPoint;
            public uint owningPid;

            public System.Net.IPAddress LocalAddress
            {
                get { return new System.Net.IPAddress(localEndPoint.addr); }
            }

            public System.Net.IPAddress RemoteAddress
            {
                get { return new System.Net.IPAddress(remoteEndPoint.addr); }
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IPEndPoint
        {
            public uint addr;
            public ulong Address
            {
                get { return addr; }
            }
            public uint port;
        }
        #endregion

        /// <summary>
        /// get all TCP connections
        /// </summary>
        public static MIB_TCPROW_OWNER_PID[] GetAllTcpConnections()
        {
            MIB_TCPROW_OWNER_PID[] tTable;
            int AF_INET = 2;    // IP_v4
            int buffSize = 0;

            // how much memory do we need?
            uint ret = GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
            IntPtr buffTable = Marshal.AllocHGlobal(buffSize);

            try
            {
                ret = GetExtendedTcpTable(buffTable, ref buffSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
                if (ret != 0)
                {
                    tTable = new MIB_TCPROW_OWNER_PID[0]; 
                    return tTable;
                }
                // get the number of entries in the table
                MIB_TCPTABLE_OWNER_PID tab = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(buffTable, typeof(MIB_TCPTABLE_OWNER_PID));
                IntPtr rowPtr = (IntPtr)((long)buffTable + Marshal.SizeOf(tab.dwNumEntries));
                tTable = new MIB_TCPROW_OWNER_PID[tab.dwNumEntries];

                for (int i = 0; i < tab.dwNumEntries; i++)
                {
                    MIB_TCPROW_OWNER_PID row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));

                    tTable[i] = row;
                    rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(row));
                }
            }
            catch (Exception)
            {
                tTable = new MIB_TCPROW_OWNER_PID[0];
            }
            finally
            {
                Marshal.FreeHGlobal(buffTable);
            }

            return tTable;
        }

        /// <summary>
        /// Get all the UDP_listeners
        /// </summary>
        public static MIB_UDPROW_OWNER_PID[] GetAllUdpConnections()
        {
            MIB_UDPROW_OWNER_PID[] uTable;

            int AF_INET = 2;    // IP_v4
            int buffSize = 0;

            // how much memory do we need?
            uint ret = GetExtendedUdpTable(IntPtr.Zero, ref buffSize, true, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID);
            IntPtr udpTableIntPtr = Marshal.AllocHGlobal(buffSize);

            try
            {
                ret = GetExtendedUdpTable(udpTableIntPtr, ref buffSize, true, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID);
                if (ret != 0)
                {
                    uTable = new MIB_UDPROW_OWNER_PID[0];
                    return uTable;
                }
                // get the number of entries in the table
                MIB_UDPTABLE_OWNER_PID tab = (MIB_UDPTABLE_OWNER_PID)Marshal.PtrToStructure(udpTableIntPtr, typeof(MIB_UDPTABLE_OWNER_PID));
                IntPtr rowPtr = (IntPtr)((long)udpTableIntPtr + Marshal.SizeOf(tab.dwNumEntries));

                uTable = new MIB_UDPROW_OWNER_PID[tab.dwNumEntries];

                for (int i = 0; i < tab.dwNumEntries; i++)
                {
                    MIB_UDPROW_OWNER_PID tableRow = (MIB_UDPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_UDPROW_OWNER_PID));
                    uTable[i] = tableRow;
                    rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(tableRow));
                }

            }
            catch (Exception )
            {
                uTable = new MIB_UDPROW_OWNER_PID[0];
            }
            finally
            {
                Marshal.FreeHGlobal(udpTableIntPtr);
            }
            return uTable;
        }

        #region result structures

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
            MIB_TCPROW_OWNER_PID table;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_UDPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
            MIB_UDPROW_OWNER_PID table;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW
        {
            TCP_CONNECTION_STATE state;
            public IPEndPoint localEndPoint;
            public IPEndPoint remoteEndPoint;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_UDPROW
        {
            public IPEndPoint localEndPoint;
        }

        #endregion
    }

}
