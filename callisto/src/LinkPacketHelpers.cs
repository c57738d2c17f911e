/*
 * Builds the binary packets this server sends to a linked server. Each method fills a fresh
 * AresPacketWriter with fields in wire order and wraps the result with ToAresPacket under a
 * ProtoMessage id. The methods share no state: linked-user packets read a LinkedUserObject, chat
 * and command packets take names and text, and RequestLink, RequestLinkAck and Pong describe this
 * server using UserPool and Settings. Field order and widths here have to match what the linked
 * side reads, so any layout change must be made on both sides together.
 */
using System.Linq;
using ICallisto;
using CallistoScript;

namespace callisto
{
    class LinkPacketHelpers
    {
        /// <summary>
        /// The whole payload is the code's value as one byte.
        /// </summary>
        public static byte[] LinkError(LinkError code)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteByte((byte)code);
            return writer.ToAresPacket(ProtoMessage.LinkError);
        }
        /// <summary>
        /// Carries the same four fields as RequestLinkPacket but without its trailing application
        /// string.
        /// </summary>
        public static byte[] RequestLinkAckPacket()
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(UserPool.UserCountForLinking);    //count of users on server
            writer.WriteInt16(3048);                            //Link version
            writer.WriteInt16((ushort)Settings.ServerPort);     //Server's port for accepting incoming connections
            writer.WriteString(Settings.ServerName);            //Servername
            return writer.ToAresPacket(ProtoMessage.RequestLinkAck);
        }
        public static byte[] RequestLinkPacket()
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(UserPool.UserCountForLinking);    //count of users on server
            writer.WriteInt16(3048);                            //Link version
            writer.WriteInt16((ushort)Settings.ServerPort);     //Server's port for accepting incoming connections
            writer.WriteString(Settings.ServerName);            //Servername
            // Only RequestLink carries this fixed string; the ack ends at the server name.
            writer.WriteString("english");                      //application
            return writer.ToAresPacket(ProtoMessage.RequestLink);
        }
        public static byte[] Part(LinkedUserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);                   //name
            return writer.ToAresPacket(ProtoMessage.Part);
        }
        /// <summary>
        /// A pong has an empty payload, so the message id alone carries its meaning.
        /// </summary>
        public static byte[] Pong()
        {
            AresPacketWriter writer = new AresPacketWriter();
            return writer.ToAresPacket(ProtoMessage.Pong);
        }
        /// <summary>
        /// Unlike the web user packets, linked users carry their real node ip, node port and admin
        /// level. Join shares this exact layout under another message id, so change both together;
        /// Update has the name-first layout of an UpdateUserStatus.
        /// </summary>
        public static byte[] UserListItem(LinkedUserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.file_count);              //file count
            // Four zero bytes fill the shared-size slot so the fields after it keep their offsets.
            writer.WriteInt32(0);                               //shared size (doesn't matter)
            writer.WriteIP(userobj.external_ip);                //external ip
            writer.WriteInt16(userobj.dc_port);                 //port
            writer.WriteIP(userobj.node_ip);                    //node ip
            writer.WriteInt16(userobj.node_port);               //node port
            // A zero length with no guid bytes after it, so the name follows directly.
            writer.WriteByte(0);                //guid length (0)
            writer.WriteString(userobj.name);                   //name
            writer.WriteIP(userobj.local_ip);                   //local ip
            writer.WriteByte(userobj.browsable ? (byte)1 : (byte)0);//browsable
            // The level is sent as its enum value narrowed to one byte.
            writer.WriteByte((byte)userobj.level);              //admin level
            writer.WriteByte(userobj.age);                      //age
            writer.WriteByte(userobj.sex);                      //sex
            writer.WriteByte(userobj.country);                  //country
            writer.WriteString(userobj.region);                 //reg
            return writer.ToAresPacket(ProtoMessage.UserListItem);
        }
        public static byte[] PersonalMessage(LinkedUserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);                   //name
            // As everywhere in these helpers, WriteString with false is used only for the packet's
            // final field.
            writer.WriteString(userobj.personal_message, false);//PM
            return writer.ToAresPacket(ProtoMessage.PersonalMessageBroadcast);
        }
        public static byte[] Avatar(LinkedUserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);                   //name
            // Nothing follows the avatar bytes, so they fill the rest of the payload.
            writer.WriteBytes(userobj.avatar);                  //avatar bytes
            return writer.ToAresPacket(ProtoMessage.AvatarBroadcast);
        }
        /// <summary>
        /// Uses the same message id as Avatar and differs from it only in carrying no bytes after
        /// the name.
        /// </summary>
        public static byte[] AvatarCleared(LinkedUserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);                   //name
            return writer.ToAresPacket(ProtoMessage.AvatarBroadcast);
        }
        /// <summary>
        /// Compared with UserListItem, this layout leaves out shared size, dc_port, guid length and
        /// local IP, and places browsable and the node address before the external IP.
        /// </summary>
        public static byte[] Update(LinkedUserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);                   //name
            writer.WriteInt16(userobj.file_count);              //file count
            writer.WriteByte(userobj.browsable ? (byte)1 : (byte)0);//browsable
            writer.WriteIP(userobj.node_ip);                    //node ip
            writer.WriteInt16(userobj.node_port);               //node port
            writer.WriteIP(userobj.external_ip);                //external ip
            writer.WriteByte((byte)userobj.level);              //admin level
            writer.WriteByte(userobj.age);                      //age
            writer.WriteByte(userobj.sex);                      //sex
            writer.WriteByte(userobj.country);                  //country
            writer.WriteString(userobj.region);                 //reg
            return writer.ToAresPacket(ProtoMessage.UpdateUser);
        }
        /// <summary>
        /// Wraps an already built payload for one named user. The data follows the target name
        /// unchanged and fills the rest of the packet.
        /// </summary>
        public static byte[] RelayToUser(string target, byte[] data)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(target);                         //target name
            writer.WriteBytes(data);                            //data
            return writer.ToAresPacket(ProtoMessage.LinkRelayToUser);
        }
        /// <summary>
        /// Same as RelayToUser but with no target name, so the data is the whole payload.
        /// </summary>
        public static byte[] Broadcast(byte[] data)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteBytes(data);                            //data
            return writer.ToAresPacket(ProtoMessage.LinkBroadcast);
        }
        public static byte[] AdminMessage(string text)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(text, false);
            return writer.ToAresPacket(ProtoMessage.LinkAdminMessage);
        }
        /// <summary>
        /// Writes four strings in the order admin, target, command ident and args, with args as the
        /// final field.
        /// </summary>
        public static byte[] AdminCommand(string admin_name, string target_name, string command_ident, string args)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(admin_name);
            writer.WriteString(target_name);
            writer.WriteString(command_ident);
            writer.WriteString(args, false);
            return writer.ToAresPacket(ProtoMessage.ServerCommandAllowed);
        }
        /// <summary>
        /// Each argument becomes its own string, and only the last one uses the false overload.
        /// With args {"a","b"}, "a" is written normally and "b" with false. With no args, the
        /// packet holds just the target and the ident.
        /// </summary>
        public static byte[] ServerCommand(string target_name, string command_ident, params string[] args)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(target_name);
            writer.WriteString(command_ident);
            for (int i = 0; i < args.Length; i++)
            {
                if (i == args.Length - 1) writer.WriteString(args[i], false);
                else writer.WriteString(args[i]);
            }
            return writer.ToAresPacket(ProtoMessage.ServerCommand);
        }
        /// <summary>
        /// Byte form of ServerCommand: the arguments are appended as raw bytes after the ident, for
        /// callers that have already encoded them.
        /// </summary>
        public static byte[] ServerCommand(string target_name, string command_ident, byte[] args)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(target_name);
            writer.WriteString(command_ident);
            writer.WriteBytes(args);
            return writer.ToAresPacket(ProtoMessage.ServerCommand);
        }
        /// <summary>
        /// Field order is sender, the ident as 16 bits, a fixed 0x50 byte, the mime byte, then the
        /// target's name.
        /// </summary>
        public static byte[] BrowseRequest(UserObject userobj, LinkedUserObject target, ushort ident, byte mime)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);           //from
            writer.WriteInt16(ident);                   //identifire
            writer.WriteByte(0x50);                     //special byte (port?)
            writer.WriteByte(mime);                     //mime
            writer.WriteString(target.name);            //to
            return writer.ToAresPacket(ProtoMessage.FolderContentsRequest);
        }
        public static byte[] Join(LinkedUserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.file_count);              //file count
            writer.WriteInt32(0);                               //shared size (doesn't matter)
            writer.WriteIP(userobj.external_ip);                //external ip
            writer.WriteInt16(userobj.dc_port);                 //port
            writer.WriteIP(userobj.node_ip);                    //node ip
            writer.WriteInt16(userobj.node_port);               //node port
            writer.WriteByte(0);                //guid length (0)
            writer.WriteString(userobj.name);                   //name
            writer.WriteIP(userobj.local_ip);
            writer.WriteByte(userobj.browsable ? (byte)1 : (byte)0);//browsable
            writer.WriteByte((byte)userobj.level);              //admin level
            writer.WriteByte(userobj.age);                      //age
            writer.WriteByte(userobj.sex);                      //sex
            writer.WriteByte(userobj.country);                  //country
            writer.WriteString(userobj.region);                 //reg
            return writer.ToAresPacket(ProtoMessage.Join);
        }
        /// <summary>
        /// Wraps arbitrary bytes under any message id, for packets with no layout of their own
        /// here.
        /// </summary>
        public static byte[] Generic(ProtoMessage msg, byte[] data)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteBytes(data);
            return writer.ToAresPacket(msg);
        }

        public static byte[] TextReceived(IUser userobj, string text)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);           //name
            writer.WriteString(text, false);            //text
            return writer.ToAresPacket(ProtoMessage.PublicReceive);
        }
        /// <summary>
        /// Same layout as TextReceived; the two differ only in message id.
        /// </summary>
        public static byte[] EmoteReceived(IUser userobj, string text)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);           //name
            writer.WriteString(text, false);            //text
            return writer.ToAresPacket(ProtoMessage.EmoteReceive);
        }
        /// <summary>
        /// The sender is written before the target's name, which is the reverse of the parameter
        /// order.
        /// </summary>
        public static byte[] ForcePM(IUser target, string sender, string text)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(sender);                 //sender
            writer.WriteString(target.Name);            //name
            writer.WriteString(text, false);            //text
            return writer.ToAresPacket(ProtoMessage.ForcePM);
        }
        /// <summary>
        /// Each tag is written as its own string in enumeration order. With no tags, the packet
        /// carries only the name.
        /// </summary>
        public static byte[] SetCustomTags(IUser userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);           //name
            foreach (string tag in userobj.CustomClientTags)
                writer.WriteString(tag);                //tags
            return writer.ToAresPacket(ProtoMessage.SetCustomTags);
        }
        public static byte[] SendCustomNameText(IUser userobj, string custom_name, string text, string exclude)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.Name);           //name
            writer.WriteString(custom_name);            //name
            writer.WriteString(text);                   //text
            // A null exclude is sent as an empty string, so this field is present in every packet.
            writer.WriteString(exclude == null ? string.Empty : exclude);//exclude tag
            return writer.ToAresPacket(ProtoMessage.SendCustomNameText);
        }
    }
}
