using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace callisto
{
    /// <summary>
    /// Builds one packet: fields in wire order, little-endian numbers, UTF-8 strings ended by 0x00
    /// unless the string is the last field.
    /// </summary>
    class AresPacketWriter
    {
        private List<byte> data = new List<byte>();

        public void WriteByte(byte b)
        {
            this.data.Add(b);
        }

        public void WriteInt16(ushort i)
        {
            this.data.AddRange(BitConverter.GetBytes(i));
        }

        public void WriteInt32(uint i)
        {
            this.data.AddRange(BitConverter.GetBytes(i));
        }

        public void WriteIP(IPAddress ip)
        {
            this.data.AddRange(ip.GetAddressBytes());
        }

        public void WriteGuid(Guid guid)
        {
            this.data.AddRange(guid.ToByteArray());
        }

        public void WriteBytes(byte[] bytes)
        {
            this.data.AddRange(bytes);
        }

        public void WriteString(string text)
        {
            this.WriteString(text, true);
        }

        public void WriteString(string text, bool null_terminated)
        {
            this.data.AddRange(Encoding.UTF8.GetBytes(text));

            if (null_terminated)
                this.data.Add(0);
        }

        /// <summary>
        /// The frame: 2-byte payload length, 1-byte message id, then the payload.
        /// </summary>
        public byte[] ToAresPacket(ICallisto.ProtoMessage msg)
        {
            List<byte> packet = new List<byte>(BitConverter.GetBytes((ushort)this.data.Count));
            packet.Add((byte)msg);
            packet.AddRange(this.data);
            return packet.ToArray();
        }
    }
}
