using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace callisto
{
    /// <summary>
    /// Hashlinks: a room's address and name as one string. "arlnk://" then Base64 of the
    /// scrambled, zlib-compressed record: 20 zero bytes, "CHATCHANNEL", 0x00, external ip,
    /// port, local ip, name, topic.
    /// </summary>
    static class HashlinkHelpers
    {
        private const string prefix = "arlnk://";
        private const string marker = "CHATCHANNEL";
        private const ushort key = 28435;

        public static string EncodeHashlink(ICallisto.IChannelObject room)
        {
            List<byte> buf = new List<byte>(new byte[20]);
            buf.AddRange(Encoding.UTF8.GetBytes(marker));
            buf.Add(0);
            buf.AddRange(room.ExternalIP.GetAddressBytes());
            buf.AddRange(BitConverter.GetBytes(room.Port));
            buf.AddRange(room.LocalIP.GetAddressBytes());
            buf.AddRange(Encoding.UTF8.GetBytes(room.Name));
            buf.Add(0);
            buf.AddRange(Encoding.UTF8.GetBytes(room.Topic));
            buf.Add(0);

            return prefix + Convert.ToBase64String(Scramble(Zip.Compress(buf.ToArray()), true));
        }

        /// <summary>
        /// Takes the link with or without "\" and "arlnk://" before it; null when it is not a
        /// room's hashlink.
        /// </summary>
        public static ChannelObject DecodeHashlink(string hashlink)
        {
            try
            {
                string text = hashlink.Trim().TrimStart('\\');

                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    text = text.Substring(prefix.Length);

                byte[] buf = Zip.Decompress(Scramble(Convert.FromBase64String(text), false));

                if (buf.Length < 32 + 10 || Encoding.UTF8.GetString(buf, 20, marker.Length) != marker)
                    return null;

                AresPacketReader reader = new AresPacketReader(buf);
                reader.ReadBytes(32);

                ChannelObject c = new ChannelObject();
                c.external_ip = reader.ReadIP();
                c.port = reader.ReadUInt16();
                c.local_ip = reader.ReadIP();
                c.name = reader.ReadString();
                c.topic = reader.EOF ? String.Empty : reader.ReadString();
                return c;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each byte is xored with the key's high byte; the key then moves on with the scrambled
        /// byte, so the same walk undoes it.
        /// </summary>
        private static byte[] Scramble(byte[] data, bool encode)
        {
            byte[] result = new byte[data.Length];
            ushort k = key;

            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ (k >> 8));
                k = (ushort)(((encode ? result[i] : data[i]) + k) * 52079 + 16826);
            }

            return result;
        }
    }
}
