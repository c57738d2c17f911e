/*
 * Produces the bytes sent for web users in two forms. The Ares methods describe a WebUser to
 * ordinary clients as binary packets; the user-list, join and update forms carry a zero node
 * address and admin level 0. The To methods build text messages for the web user in a
 * TAG:lengths:fields form, where each length counts the characters of one field, and pass them to
 * Html5TextPacket. Html5TextPacket frames them for the old or new WebSocket protocol according to
 * the user's OldProto flag. Html5HandshakeReplyPacket answers the opening WebSocket request in the
 * matching protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO;

using ICallisto;
using CallistoScript;

namespace callisto
{
    class WebPackets
    {
        public static byte[] AresUserListItem(WebUser userobj)
        {
            return AresUserListItem(userobj, false);
        }
        /// <summary>
        /// With include_version set, the version string and sixteen zero bytes are inserted between
        /// admin level and age. The one-argument overload leaves them out.
        /// </summary>
        public static byte[] AresUserListItem(WebUser userobj, bool include_version)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.FileCount);               //file count
            writer.WriteInt32(0);                               //shared size (doesn't matter)
            writer.WriteIP(userobj.ExternalIP);                 //external ip
            writer.WriteInt16(userobj.Port);                    //port
            // Web users have no node address, so a zero address and a zero port fill those slots.
            writer.WriteIP(IPAddress.Parse("0.0.0.0"));         //node ip
            writer.WriteInt16(0);                               //node port (0)
            writer.WriteByte(0);                                //guid length (0)
            writer.WriteString(userobj.Name);                   //name
            writer.WriteIP(userobj.LocalIP);                    //local ip
            writer.WriteByte(userobj.Browsable ? (byte)1 : (byte)0);//browsable
            writer.WriteByte(0);                                //admin level (0)

            if (include_version)
            {
                writer.WriteString(userobj.Version);            //version
                writer.WriteBytes(new byte[16]);                //unknown
            }

            writer.WriteByte(userobj.Age);                      //age
            writer.WriteByte(userobj.Sex);                      //sex
            writer.WriteByte(userobj.Country);                  //country
            writer.WriteString(userobj.Region);                 //reg
            return writer.ToAresPacket(ProtoMessage.UserListItem);
        }
        /// <summary>
        /// Follows the name-first UpdateUser layout with a zero node address and admin level 0;
        /// unlike the list and join forms, it has no version variant.
        /// </summary>
        public static byte[] AresUpdateUser(WebUser userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);                   //name
            writer.WriteInt16(userobj.FileCount);               //file count
            writer.WriteByte(userobj.Browsable ? (byte)1 : (byte)0);//browsable
            writer.WriteIP(IPAddress.Parse("0.0.0.0"));         //node ip
            writer.WriteInt16(0);                               //node port (0)
            writer.WriteIP(userobj.ExternalIP);                 //external ip
            writer.WriteByte(0);                                //admin level (0)
            writer.WriteByte(userobj.Age);                      //age
            writer.WriteByte(userobj.Sex);                      //sex
            writer.WriteByte(userobj.Country);                  //country
            writer.WriteString(userobj.Region);                 //reg
            return writer.ToAresPacket(ProtoMessage.UpdateUser);
        }
        public static byte[] AresJoin(WebUser userobj)
        {
            return AresJoin(userobj, false);
        }
        /// <summary>
        /// Writes the same bytes as AresUserListItem under the Join id, so the two must be kept in
        /// step.
        /// </summary>
        public static byte[] AresJoin(WebUser userobj, bool include_version)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.FileCount);               //file count
            writer.WriteInt32(0);                               //shared size (doesn't matter)
            writer.WriteIP(userobj.ExternalIP);                 //external ip
            writer.WriteInt16(userobj.Port);                    //port
            writer.WriteIP(IPAddress.Parse("0.0.0.0"));         //node ip
            writer.WriteInt16(0);                               //node port (0)
            writer.WriteByte(0);                                //guid length (0)
            writer.WriteString(userobj.Name);                   //name
            writer.WriteIP(userobj.LocalIP);                    //local ip
            writer.WriteByte(userobj.Browsable ? (byte)1 : (byte)0);//browsable
            writer.WriteByte(0);                                //admin level (0)

            if (include_version)
            {
                writer.WriteString(userobj.Version);            //version
                writer.WriteBytes(new byte[16]);                //unknown
            }

            writer.WriteByte(userobj.Age);                      //age
            writer.WriteByte(userobj.Sex);                      //sex
            writer.WriteByte(userobj.Country);                  //country
            writer.WriteString(userobj.Region);                 //reg
            return writer.ToAresPacket(ProtoMessage.Join);
        }
        public static byte[] AresPart(WebUser userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);                   //name
            return writer.ToAresPacket(ProtoMessage.Part);
        }
        public static byte[] AresAvatar(WebUser userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);                   //name
            writer.WriteBytes(userobj.Avatar);                  //avatar bytes
            return writer.ToAresPacket(ProtoMessage.AvatarBroadcast);
        }
        public static byte[] AresPersonalMessage(WebUser userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);                   //name
            writer.WriteString(userobj.PersonalMessage, false); //PM
            return writer.ToAresPacket(ProtoMessage.PersonalMessageBroadcast);
        }

        public static byte[] AckTo(WebUser userobj, string name)
        {
            // The format is TAG:length:field; for name "bob" this gives "ACK:3:bob".
            return Html5TextPacket("ACK:" + name.Length + ":" + name, userobj.OldProto);
        }
        public static byte[] PublicTo(WebUser userobj, string name, string text)
        {
            string temp = text;
            // The text is cut to 300 characters before its length is taken, so the header always
            // matches the text sent. For name "bob" and text "hi", the result is
            // "PUBLIC:3,2:bobhi".
            if ((temp.Length > 300)) temp = temp.Substring(0, 300);
            return Html5TextPacket("PUBLIC:" + name.Length + "," + temp.Length + ":" + name + temp, userobj.OldProto);
        }
        public static byte[] EmoteTo(WebUser userobj, string name, string text)
        {
            string temp = text;
            if ((temp.Length > 300)) temp = temp.Substring(0, 300);
            return Html5TextPacket("EMOTE:" + name.Length + "," + temp.Length + ":" + name + temp, userobj.OldProto);
        }
        public static byte[] NoSuchTo(WebUser userobj, string text)
        {
            string temp = text;
            if ((temp.Length > 300)) temp = temp.Substring(0, 300);
            return Html5TextPacket("NOSUCH:" + temp.Length + ":" + temp, userobj.OldProto);
        }
        public static byte[] UpdateTo(WebUser userobj, string name, AdminLevel level)
        {
            // The level byte is appended as decimal text and its length is fixed at 1; for name
            // "bob" and level 2, the result is "UPDATE:3,1:bob2".
            return Html5TextPacket("UPDATE:" + name.Length + ",1:" + name + (byte)level, userobj.OldProto);
        }
        public static byte[] UserlistItemTo(WebUser userobj, string name, AdminLevel level)
        {
            return Html5TextPacket("USERLIST:" + name.Length + ",1:" + name + (byte)level, userobj.OldProto);
        }
        /// <summary>
        /// Has no fields, so only the tag and its colon are sent.
        /// </summary>
        public static byte[] UserlistEndTo(WebUser userobj)
        {
            return Html5TextPacket("USERLIST_END:", userobj.OldProto);
        }
        public static byte[] JoinTo(WebUser userobj, string name, AdminLevel level)
        {
            return Html5TextPacket("JOIN:" + name.Length + ",1:" + name + (byte)level, userobj.OldProto);
        }
        public static byte[] PartTo(WebUser userobj, string name)
        {
            return Html5TextPacket("PART:" + name.Length + ":" + name, userobj.OldProto);
        }
        public static byte[] FontTo(WebUser userobj, string name, int col1, int col2)
        {
            // Each colour is sent as decimal text with its own length. For name "bob", col1 5 and
            // col2 12, the result is "FONT:3,1,2:bob512".
            return Html5TextPacket("FONT:" + name.Length + "," + col1.ToString().Length + "," + col2.ToString().Length + ":" + name + col1.ToString() + col2.ToString(), userobj.OldProto);
        }
        /// <summary>
        /// Unlike the chat messages, URL and topic text are not truncated.
        /// </summary>
        public static byte[] UrlTo(WebUser userobj, string addr, string tag)
        {
            return Html5TextPacket("URL:" + addr.Length + "," + tag.Length + ":" + addr + tag, userobj.OldProto);
        }
        public static byte[] TopicTo(WebUser userobj, string text)
        {
            return Html5TextPacket("TOPIC:" + text.Length + ":" + text, userobj.OldProto);
        }
        public static byte[] TopicFirstTo(WebUser userobj, string text)
        {
            return Html5TextPacket("TOPIC_FIRST:" + text.Length + ":" + text, userobj.OldProto);
        }

        /// <summary>
        /// The lengths in the text headers count UTF-16 characters, while the frame length below
        /// counts UTF-8 bytes, so the two differ for non-ASCII text.
        /// </summary>
        static byte[] Html5TextPacket(string str, bool old_proto)
        {
            // The old protocol frames text between a 0x00 start byte and a 0xFF end byte and sends
            // no length.
            if (old_proto)
            {
                List<byte> packet = new List<byte>();
                packet.Add(0);
                packet.AddRange(Encoding.UTF8.GetBytes(str));
                packet.Add(255);
                return packet.ToArray();
            }
            else
            {
                byte[] data = Encoding.UTF8.GetBytes(str);
                List<byte> packet = new List<byte>();
                // 0x81 sets FIN together with the text opcode, so every message goes out as one
                // complete text frame.
                packet.Add(0x81);
                // A payload of 0 to 125 bytes stores its length in the second byte itself. Longer
                // payloads put 126 or 127 there and follow it with a 16-bit or a 64-bit length.
                if (data.Length > 125)
                {
                    // A length of exactly 65535 also takes the 64-bit form, which is still a valid
                    // encoding. For a 300-byte payload, the header is 0x81, 126, 0x01, 0x2C.
                    if (data.Length < ushort.MaxValue)
                    {
                        packet.Add(126);
                        byte[] len = BitConverter.GetBytes((ushort)data.Length);
                        // BitConverter returns bytes in host order; reversing them gives the
                        // big-endian order the frame needs on a little-endian host.
                        Array.Reverse(len);
                        packet.AddRange(len);
                    }
                    else
                    {
                        packet.Add(127);
                        byte[] len = BitConverter.GetBytes((ulong)data.Length);
                        Array.Reverse(len);
                        packet.AddRange(len);
                    }
                }
                else packet.Add((byte)(data.Length));
                // A server never masks its frames (RFC 6455), so the payload follows unmasked.
                packet.AddRange(data);
                return packet.ToArray();
            }
        }

        /*****************/
        /* GENERIC PACKETS
        /*****************/

        public static byte[] Html5HandshakeReplyPacket(Html5RequestEventArgs e)
        {
            string response_str;
            // Old clients get the headers, a blank line and then the sixteen-byte answer from
            // BuildOldKeyResponse, sent as raw bytes.
            if (e.OldProto)
            {
                #region OLD proto

                response_str = string.Empty;
                response_str += "HTTP/1.1 101 WebSocket Protocol Handshake\r\n";
                response_str += "Upgrade: WebSocket\r\n";
                response_str += "Connection: Upgrade\r\n";
                response_str += "Sec-WebSocket-Origin: "+e.Origin+"\r\n";
                // The location is rebuilt from the request's Host header with a root path.
                response_str += "Sec-WebSocket-Location: ws://" + e.Host + "/\r\n";
                response_str += "\r\n";
                
                List<byte> response=new List<byte>();
                response.AddRange(Encoding.Default.GetBytes(response_str));
                response.AddRange(BuildOldKeyResponse(e.Key1, e.Key2, e.KeyData));

                return response.ToArray();


                #endregion

            }
            else
            {
                #region NEW proto

                //Build Response on the server side
                response_str = string.Empty;
                response_str += "HTTP/1.1 101 Switching Protocols\r\n";
                response_str += "Upgrade: websocket\r\n";
                response_str += "Connection: Upgrade\r\n";

                string key = e.Key;
                // This is the fixed GUID that RFC 6455 appends to the client key. The SHA-1 of the
                // joined string, base64-encoded, is the accept value the client checks.
                key += "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                byte[] by = Encoding.Default.GetBytes(key);
                by = SHA1.Create().ComputeHash(by);
                key = Convert.ToBase64String(by);
                response_str += "Sec-WebSocket-Accept: " + key + "\r\n";

                response_str += "\r\n";

                // The new handshake has no body, so the reply ends at the blank line.
                return Encoding.Default.GetBytes(response_str);

                #endregion
            }
        }
        /// <summary>
        /// For each key, all digits are joined into one number, that number is divided by the count
        /// of spaces, and the quotient is written as four big-endian bytes. Both results plus the
        /// cookie bytes are hashed with MD5. For the key "1 2a3 ", the digits give 123 and the two
        /// spaces give 61, which becomes 00 00 00 3D. A key with no digits makes long.Parse throw,
        /// and a key with no spaces throws on division by zero.
        /// </summary>
        static byte[] BuildOldKeyResponse(string key1, string key2, byte[] cookie)
        {
            List<byte> temp = new List<byte>();

            long x = long.Parse(new string((key1.Where(c => char.IsNumber(c)).ToArray())));
            int i = (int)(x / key1.Count(c => c == ' '));
            byte[] octetKey = BitConverter.GetBytes(i);
            Array.Reverse(octetKey);
            temp.AddRange(octetKey);

            x = long.Parse(new string((key2.Where(c => char.IsNumber(c)).ToArray())));
            i = (int)(x / key2.Count(c => c == ' '));
            octetKey = BitConverter.GetBytes(i);
            Array.Reverse(octetKey);
            temp.AddRange(octetKey);

            temp.AddRange(cookie);

            return MD5.Create().ComputeHash(temp.ToArray());
        }
    }
}
