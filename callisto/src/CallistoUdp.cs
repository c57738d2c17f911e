/*
 * Defines two byte-backed enums for the UDP server-list exchange. One holds message opcodes,
 * mostly send/acknowledge pairs on consecutive values plus a four-step firewall-check group. The
 * other holds ordering choices for contacted entries.
 */
using System.Net.Sockets;

namespace callisto
{
    public enum UdpMessage : byte
    {
        /// <summary>
        /// Each acknowledgement opcode is its request's value plus one, so 0x02 is answered by
        /// 0x03.
        /// </summary>
        OP_SERVERLIST_SENDINFO = 0x02,
        OP_SERVERLIST_ACKINFO = 0x03,

        OP_SERVERLIST_ADDIPS = 0x0B,
        OP_SERVERLIST_ACKIPS = 0x0C,

        OP_SERVERLIST_SENDNODES = 0x15,
        OP_SERVERLIST_ACKNODES = 0x16,

        /// <summary>
        /// The firewall check uses four consecutive opcodes, 0x1F through 0x22.
        /// </summary>
        OP_SERVERLIST_WANTCHECKFIREWALL = 0x1F,
        OP_SERVERLIST_READYTOCHECKFIREWALL = 0x20,
        OP_SERVERLIST_PROCEEDCHECKFIREWALL = 0x21,
        OP_SERVERLIST_CHECKFIREWALLBUSY = 0x22,
    }

    public enum UdpSortMethod : byte
    {
        SortOldestContactedFirst = 0x00,
        SortMostRecentFirst = 0x01,
        SortMostAckedFirst = 0x02,
    }
}
