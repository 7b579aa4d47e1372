/*
 * Declares the TCP state codes and the fixed-layout row structs for native TCP and UDP connection
 * tables, so that rows read from native memory map field by field onto these types. The enum
 * values 1 to 12 follow the MIB_TCP_STATE numbering. The row structs are built from IPEndPoint
 * pairs, and their field order is what gives each row its native size.
 */
using System;
using System.Runtime.InteropServices;

namespace drarotix.app.Utils.Net
{
    public static partial class GetAllConnections
    {
        #region DLL import, structures and enumerations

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

        /// <summary>
        /// Pack = 1 lays out the two 4-byte fields with no padding, so each endpoint is exactly 8
        /// bytes: address, then port.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IPEndPoint
        {
            public uint addr;
            public ulong Address
            {
                get { return addr; }
            }
            /// <summary>
            /// Holds the raw native port field, which keeps the port in network byte order in its
            /// low 16 bits: port 80 reads as 0x5000 (20480) on a little-endian machine.
            /// </summary>
            public uint port;
        }
        #endregion

        #region result structures

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW
        {
            /// <summary>
            /// The field order state, local, remote makes a 20-byte row: a 4-byte enum followed by
            /// two 8-byte endpoints.
            /// </summary>
            TCP_CONNECTION_STATE state;
            public IPEndPoint localEndPoint;
            public IPEndPoint remoteEndPoint;
        }

        /// <summary>
        /// A UDP row carries only the local endpoint, 8 bytes, because UDP has no remote peer or
        /// connection state.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_UDPROW
        {
            public IPEndPoint localEndPoint;
        }

        #endregion
    }

}
