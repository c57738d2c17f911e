/*
 * Holds one packet's payload length, message id and payload bytes.
 */
using ICallisto;

namespace callisto
{
    class AresPacket
    {
        public ushort Size;
        public ProtoMessage Msg;
        public byte[] Packet;
    }
}
