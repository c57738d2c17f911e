/*
 * Holds one UDP message with its payload and endpoint. The full constructor sets those three
 * fields, while tries starts at zero in either constructor.
 */
using System.Net;

namespace callisto
{
    class UdpDatagram
    {
        public EndPoint Address;
        public UdpMessage Msg;
        public byte[] Packet;

        public int tries = 0;

        public UdpDatagram()
        {
        }

        public UdpDatagram(IPEndPoint address, UdpMessage msg, byte[] packet)
        {
            this.Address = address;
            this.Msg = msg;
            this.Packet = packet;
        }
    }
}
