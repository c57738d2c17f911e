using System;
using System.Net;
using System.Text;

namespace callisto
{
    /// <summary>
    /// Reads the fields of one packet payload in the writer's encodings. A read past the end
    /// throws, which disconnects the sender.
    /// </summary>
    class AresPacketReader
    {
        private byte[] data;
        private int position = 0;

        public AresPacketReader(byte[] data)
        {
            this.data = data;
        }

        public int Remaining { get { return this.data.Length - this.position; } }

        public bool EOF { get { return this.position >= this.data.Length; } }

        public byte ReadByte()
        {
            return this.ReadBytes(1)[0];
        }

        public ushort ReadUInt16()
        {
            return BitConverter.ToUInt16(this.ReadBytes(2), 0);
        }

        public uint ReadUInt32()
        {
            return BitConverter.ToUInt32(this.ReadBytes(4), 0);
        }

        public IPAddress ReadIP()
        {
            return new IPAddress(this.ReadBytes(4));
        }

        public Guid ReadGuid()
        {
            return new Guid(this.ReadBytes(16));
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || count > this.Remaining)
                throw new IndexOutOfRangeException("read past the end of the packet");

            byte[] result = new byte[count];
            Array.Copy(this.data, this.position, result, 0, count);
            this.position += count;
            return result;
        }

        /// <summary>
        /// The rest of the packet.
        /// </summary>
        public byte[] ReadBytes()
        {
            return this.ReadBytes(this.Remaining);
        }

        /// <summary>
        /// UTF-8 up to the next 0x00, which is skipped, or to the end of the packet for a last
        /// field written without one.
        /// </summary>
        public string ReadString()
        {
            if (this.EOF)
                throw new IndexOutOfRangeException("read past the end of the packet");

            int end = Array.IndexOf(this.data, (byte)0, this.position);
            int length = (end == -1 ? this.data.Length : end) - this.position;
            string result = Encoding.UTF8.GetString(this.data, this.position, length);
            this.position += length + (end == -1 ? 0 : 1);
            return result;
        }
    }
}
