/*
 * Builds the byte array for each server-to-client chat packet. Every method fills a fresh
 * AresPacketWriter field by field and finishes it with ToAresPacket and a ProtoMessage id. The
 * methods are static and keep no state: they only read the objects passed in and global Settings,
 * such as allow_dc, which blanks users' addresses and direct-chat ports. Chat text is clipped
 * before it is written. Extension packets are built as a complete inner packet that then becomes
 * the payload of an outer CallistoExtension packet. The order of writes in each method is the wire
 * layout, so reordering them changes what clients decode.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace callisto
{
    #region Packet Writing Helpers
    class ChatPacketHelpers
    {
        /// <summary>
        /// The payload is only the error text.
        /// </summary>
        public static byte[] Error(String text)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(text, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Error);
        }

        /// <summary>
        /// The payload is the user's name followed by Settings.ServerName, in that order.
        /// </summary>
        public static byte[] LoginAck(UserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteString(Settings.ServerName);
            return writer.ToAresPacket(ICallisto.ProtoMessage.LoginAck);
        }

        /// <summary>
        /// Field order: name, file count, browsable flag, node address and port, external address,
        /// level, age, sex, country, region.
        /// </summary>
        public static byte[] UpdateUserStatus(UserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteInt16(userobj.file_count);
            writer.WriteByte(userobj.browsable ? (byte)0x01 : (byte)0x00);
            writer.WriteIP(userobj.node_ip);
            writer.WriteInt16(userobj.node_port);

            if (Settings.allow_dc)
                writer.WriteIP(userobj.external_ip);
            else
                writer.WriteIP(IPAddress.Parse("0.0.0.0"));

            // The level is narrowed to one byte by the cast.
            writer.WriteByte((byte)userobj.level);
            writer.WriteByte(userobj.age);
            writer.WriteByte(userobj.sex);
            writer.WriteByte(userobj.country);
            writer.WriteString(userobj.region);

            return writer.ToAresPacket(ICallisto.ProtoMessage.UpdateUserStatus);
        }

        /// <summary>
        /// Tells the client where to go: the external address and port first, then the local
        /// address, the channel name, and a notice built from that name, e.g. "Redirecting you to
        /// Lobby...".
        /// </summary>
        public static byte[] Redirect(ChannelObject cobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteIP(cobj.external_ip);
            writer.WriteInt16(cobj.port);
            writer.WriteIP(cobj.local_ip);
            writer.WriteString(cobj.name);
            writer.WriteString("Redirecting you to " + cobj.name + "...");
            return writer.ToAresPacket(ICallisto.ProtoMessage.Redirect);
        }

        public static byte[] Public(String username, String text)
        {
            // Clipping to 300 characters first means the byte-count loop below starts from at most
            // 300 characters.
            if (text.Length > 300)
                text = text.Substring(0, 300);

            // Trailing characters are dropped until the UTF-8 size is at most 300 bytes. For
            // example, 300 characters of a 2-byte letter make 600 bytes, and the loop removes one
            // character per pass until 150 remain (300 bytes). Pure ASCII text never enters the
            // loop.
            while (Encoding.UTF8.GetByteCount(text) > 300)
            {
                text = text.Substring(0, text.Length - 1);
            }

            // The sender name comes first and the clipped text is the last field.
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(username);
            writer.WriteString(text, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Public);
        }

        /// <summary>
        /// Same 300-character then 300-byte clipping as Public; only the message id differs.
        /// </summary>
        public static byte[] Emote(String username, String text)
        {
            if (text.Length > 300)
                text = text.Substring(0, 300);

            while (Encoding.UTF8.GetByteCount(text) > 300)
            {
                text = text.Substring(0, text.Length - 1);
            }

            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(username);
            writer.WriteString(text, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Emote);
        }

        /// <summary>
        /// Field for field, this is the same layout as UserListItem(userobj) and as Join(userobj,
        /// false); only the message id differs from UserListItem.
        /// </summary>
        public static byte[] Join(UserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.file_count);
            // A constant zero Int32 is always written in this slot.
            writer.WriteInt32(0);
            // The external address, the DC port and the local address written below are zeroed
            // unless Settings.allow_dc is set.
            writer.WriteIP((Settings.allow_dc ? userobj.external_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteInt16(Settings.allow_dc ? userobj.dc_port : (ushort)0);
            writer.WriteIP(userobj.node_ip);
            writer.WriteInt16(userobj.node_port);
            // A constant zero byte sits between the node port and the name.
            writer.WriteByte(0x00);
            writer.WriteString(userobj.name);
            writer.WriteIP((Settings.allow_dc ? userobj.local_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteByte(userobj.browsable ? (byte)0x01 : (byte)0x00);
            writer.WriteByte((byte)userobj.level);
            writer.WriteByte(userobj.age);
            writer.WriteByte(userobj.sex);
            writer.WriteByte(userobj.country);
            writer.WriteString(userobj.region);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Join);
        }

        /// <summary>
        /// Same as Join(userobj), except that when include_version is true the version string and
        /// GUID are inserted between the level and the age, so the receiver must expect that longer
        /// layout.
        /// </summary>
        public static byte[] Join(UserObject userobj, bool include_version)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.file_count);
            writer.WriteInt32(0);
            writer.WriteIP((Settings.allow_dc ? userobj.external_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteInt16(Settings.allow_dc ? userobj.dc_port : (ushort)0);
            writer.WriteIP(userobj.node_ip);
            writer.WriteInt16(userobj.node_port);
            writer.WriteByte(0x00);
            writer.WriteString(userobj.name);
            writer.WriteIP((Settings.allow_dc ? userobj.local_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteByte(userobj.browsable ? (byte)0x01 : (byte)0x00);
            writer.WriteByte((byte)userobj.level);

            // This insertion point comes after the level and before the age.
            if (include_version)
            {
                writer.WriteString(userobj.version);
                writer.WriteGuid(userobj.guid);
            }

            writer.WriteByte(userobj.age);
            writer.WriteByte(userobj.sex);
            writer.WriteByte(userobj.country);
            writer.WriteString(userobj.region);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Join);
        }

        /// <summary>
        /// Header-only packet: nothing is written before it is finished.
        /// </summary>
        public static byte[] FastPing() {
            AresPacketWriter writer = new AresPacketWriter();
            return writer.ToAresPacket(ICallisto.ProtoMessage.FastPing);
        }

        /// <summary>
        /// Same 300-character then 300-byte clipping as Public, sent with the Private id.
        /// </summary>
        public static byte[] Private(String username, String text) {
            if (text.Length > 300)
                text = text.Substring(0, 300);

            while (Encoding.UTF8.GetByteCount(text) > 300) {
                text = text.Substring(0, text.Length - 1);
            }

            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(username);
            writer.WriteString(text, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Private);
        }

        /// <summary>
        /// The payload is only the named user.
        /// </summary>
        public static byte[] IsIgnoringYou(String name) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(name);
            return writer.ToAresPacket(ICallisto.ProtoMessage.IsIgnoringYou);
        }

        /// <summary>
        /// The payload is only the named user.
        /// </summary>
        public static byte[] OfflineUser(String name) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(name);
            return writer.ToAresPacket(ICallisto.ProtoMessage.OfflineUser);
        }

        /// <summary>
        /// Only the leaving user's name is sent.
        /// </summary>
        public static byte[] Part(UserObject userobj) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Part);
        }

        /// <summary>
        /// Same layout as Join(userobj), sent with the UserListItem id.
        /// </summary>
        public static byte[] UserListItem(UserObject userobj) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.file_count);
            writer.WriteInt32(0);
            writer.WriteIP((Settings.allow_dc ? userobj.external_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteInt16(Settings.allow_dc ? userobj.dc_port : (ushort)0);
            writer.WriteIP(userobj.node_ip);
            writer.WriteInt16(userobj.node_port);
            writer.WriteByte(0x00);
            writer.WriteString(userobj.name);
            writer.WriteIP((Settings.allow_dc ? userobj.local_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteByte(userobj.browsable ? (byte)0x01 : (byte)0x00);
            writer.WriteByte((byte)userobj.level);
            writer.WriteByte(userobj.age);
            writer.WriteByte(userobj.sex);
            writer.WriteByte(userobj.country);
            writer.WriteString(userobj.region);
            return writer.ToAresPacket(ICallisto.ProtoMessage.UserListItem);
        }

        /// <summary>
        /// Fills the user-list layout for the bot. Every count, port and address is zero, the name
        /// is Settings.BotName, the level is Owner, age, sex and country are zero, and the region
        /// is empty.
        /// </summary>
        public static byte[] UserListBotItem()
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(0);
            writer.WriteInt32(0);
            writer.WriteIP(IPAddress.Parse("0.0.0.0"));
            writer.WriteInt16(0);
            writer.WriteIP(IPAddress.Parse("0.0.0.0"));
            writer.WriteInt16(0);
            writer.WriteByte(0x00);
            writer.WriteString(Settings.BotName);
            writer.WriteIP(IPAddress.Parse("0.0.0.0"));
            writer.WriteByte(0x00);
            writer.WriteByte((byte)ICallisto.AdminLevel.Owner);
            writer.WriteByte(0x00);
            writer.WriteByte(0x00);
            writer.WriteByte(0x00);
            writer.WriteString(string.Empty);
            return writer.ToAresPacket(ICallisto.ProtoMessage.UserListItem);
        }

        /// <summary>
        /// Same layout and include_version insertion as Join(userobj, include_version), sent with
        /// the UserListItem id.
        /// </summary>
        public static byte[] UserListItem(UserObject userobj, bool include_version)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(userobj.file_count);
            writer.WriteInt32(0);
            writer.WriteIP((Settings.allow_dc ? userobj.external_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteInt16(Settings.allow_dc ? userobj.dc_port : (ushort)0);
            writer.WriteIP(userobj.node_ip);
            writer.WriteInt16(userobj.node_port);
            writer.WriteByte(0x00);
            writer.WriteString(userobj.name);
            writer.WriteIP((Settings.allow_dc ? userobj.local_ip : IPAddress.Parse("0.0.0.0")));
            writer.WriteByte(userobj.browsable ? (byte)0x01 : (byte)0x00);
            writer.WriteByte((byte)userobj.level);

            if (include_version) {
                writer.WriteString(userobj.version);
                writer.WriteGuid(userobj.guid);
            }

            writer.WriteByte(userobj.age);
            writer.WriteByte(userobj.sex);
            writer.WriteByte(userobj.country);
            writer.WriteString(userobj.region);
            return writer.ToAresPacket(ICallisto.ProtoMessage.UserListItem);
        }

        /// <summary>
        /// The payload is the topic text only.
        /// </summary>
        public static byte[] Topic(String text) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(text, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Topic);
        }

        /// <summary>
        /// Uses the configured Settings.ServerTopic; the overload below takes the text from the
        /// caller.
        /// </summary>
        public static byte[] TopicFirst() {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(Settings.ServerTopic, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.TopicFirst);
        }

        public static byte[] TopicFirst(String text)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(text, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.TopicFirst);
        }

        /// <summary>
        /// A single zero byte is the whole payload.
        /// </summary>
        public static byte[] UserListEnd() {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteByte(0);
            return writer.ToAresPacket(ICallisto.ProtoMessage.UserListEnd);
        }

        /// <summary>
        /// Clipped to 1024 characters, counted in characters and not UTF-8 bytes, unlike the
        /// 300-byte chat limit.
        /// </summary>
        public static byte[] NoSuch(String text) {
            AresPacketWriter writer = new AresPacketWriter();

            if (text.Length > 1024)
                text = text.Substring(0, 1024);

            writer.WriteString(text, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.NoSuch);
        }

        /// <summary>
        /// Writes a fixed name string, a feature byte, a constant byte, the language code converted
        /// from Settings.ServerLanguage, the user's cookie and a trailing 0x01.
        /// </summary>
        public static byte[] MyFeatures(UserObject userobj) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString("Callisto Project [1.4.5]");

            // 0x07 is 0x03 with one more bit set, and it is sent only to users with
            // supports_compression.
            if (userobj.supports_compression)
                writer.WriteByte(0x07);
            else
                writer.WriteByte(0x03);

            writer.WriteByte(63);
            writer.WriteByte(Helpers.ComboBoxLanguageToAresLanguage(Settings.ServerLanguage));
            writer.WriteInt32(userobj.cookie);
            writer.WriteByte(0x01);
            return writer.ToAresPacket(ICallisto.ProtoMessage.MyFeatures);
        }

        /// <summary>
        /// The address comes before the tag.
        /// </summary>
        public static byte[] Url(String addr, String tag) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(addr);
            writer.WriteString(tag);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Url);
        }

        /// <summary>
        /// The level is cast to byte before the comparison, so any nonzero level sends 0x01 and
        /// level zero sends 0x00; a constant zero byte follows.
        /// </summary>
        public static byte[] OpChange(UserObject userobj) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteByte((byte)userobj.level > 0 ? (byte)0x01 : (byte)0x00);
            writer.WriteByte(0x00);
            return writer.ToAresPacket(ICallisto.ProtoMessage.OpChange);
        }

        /// <summary>
        /// The name comes first and the personal message is the last field.
        /// </summary>
        public static byte[] PersonalMessage(UserObject userobj) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteString(userobj.personal_message, false);
            return writer.ToAresPacket(ICallisto.ProtoMessage.PersonalMessage);
        }

        /// <summary>
        /// The avatar bytes are written right after the name.
        /// </summary>
        public static byte[] Avatar(UserObject userobj) {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteBytes(userobj.avatar);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Avatar);
        }

        /// <summary>
        /// Same layout as Avatar, using the bot's name and Settings.botav.
        /// </summary>
        public static byte[] BotAvatar() {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(Settings.BotName);
            writer.WriteBytes(Settings.botav);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Avatar);
        }

        /// <summary>
        /// Uses the same Avatar id as Avatar, but carries the name only, with no image bytes.
        /// </summary>
        public static byte[] AvatarCleared(UserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            return writer.ToAresPacket(ICallisto.ProtoMessage.Avatar);
        }

        /// <summary>
        /// The id ties this packet to the StartOfBrowse and BrowseItem packets sent with the same
        /// id.
        /// </summary>
        public static byte[] EndOfBrowse(UInt16 id)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(id);
            return writer.ToAresPacket(ICallisto.ProtoMessage.EndOfBrowse);
        }

        /// <summary>
        /// Carries only the browse id, so the client can tell which request failed.
        /// </summary>
        public static byte[] BrowseError(UInt16 id)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(id);
            return writer.ToAresPacket(ICallisto.ProtoMessage.BrowseError);
        }

        /// <summary>
        /// Type byte, 32-bit size, then the file's stored content bytes; SearchHit begins with the
        /// same fields.
        /// </summary>
        public static byte[] BrowseItem(UInt16 id, SharedFileObject file)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(id);
            writer.WriteByte((byte)file.type);
            writer.WriteInt32(file.size);
            writer.WriteBytes(file.content);
            return writer.ToAresPacket(ICallisto.ProtoMessage.BrowseItem);
        }

        /// <summary>
        /// Along with the browse id, it carries the number of items that follow.
        /// </summary>
        public static byte[] StartOfBrowse(UInt16 id, UInt16 count)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(id);
            writer.WriteInt16(count);
            return writer.ToAresPacket(ICallisto.ProtoMessage.StartOfBrowse);
        }

        /// <summary>
        /// After the BrowseItem-style file fields come the owner's name, addresses and ports,
        /// written without the allow_dc check used in Join. The upload and queue counts follow, and
        /// a constant 1 byte ends the packet.
        /// </summary>
        public static byte[] SearchHit(UInt16 id, UserObject userobj, SharedFileObject file)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(id);
            writer.WriteByte((byte)file.type);
            writer.WriteInt32(file.size);
            writer.WriteBytes(file.content);
            writer.WriteString(userobj.name);
            writer.WriteIP(userobj.external_ip);
            writer.WriteInt16(userobj.dc_port);
            writer.WriteIP(userobj.node_ip);
            writer.WriteInt16(userobj.node_port);
            writer.WriteIP(userobj.local_ip);
            writer.WriteByte(userobj.current_uploads);
            writer.WriteByte(userobj.max_uploads);
            writer.WriteByte(userobj.current_queued);
            writer.WriteByte(1);
            return writer.ToAresPacket(ICallisto.ProtoMessage.SearchHit);
        }

        /// <summary>
        /// Carries only the search id.
        /// </summary>
        public static byte[] EndOfSearch(UInt16 id)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16(id);
            return writer.ToAresPacket(ICallisto.ProtoMessage.EndOfSearch);
        }

        /// <summary>
        /// Compresses data with Zip.Compress into a ClientCompressed packet. Any exception, whether
        /// from compression or from writing, is swallowed and null is returned, so callers must
        /// check for null before sending.
        /// </summary>
        public static byte[] ClientCompressed(byte[] data)
        {
            try
            {
                AresPacketWriter writer = new AresPacketWriter();
                writer.WriteBytes(Zip.Compress(data));
                return writer.ToAresPacket(ICallisto.ProtoMessage.ClientCompressed);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The prepared node bytes are passed through unchanged.
        /// </summary>
        public static byte[] SuperNodes(byte[] nodes)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteBytes(nodes);
            return writer.ToAresPacket(ICallisto.ProtoMessage.SuperNodes);
        }

        /// <summary>
        /// The user's name, external address, DC port and local address, followed by the caller's
        /// text_synch bytes.
        /// </summary>
        public static byte[] DirectChatPush(UserObject userobj, byte[] text_synch)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteIP(userobj.external_ip);
            writer.WriteInt16(userobj.dc_port);
            writer.WriteIP(userobj.local_ip);
            writer.WriteBytes(text_synch);
            return writer.ToAresPacket(ICallisto.ProtoMessage.DirectChatPush);
        }

        /// <summary>
        /// The ident comes before the sender's name; the string overload below writes the same
        /// layout for a sender given only by name.
        /// </summary>
        public static byte[] CustomData(UserObject userobj, String ident, byte[] data)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(ident);
            writer.WriteString(userobj.name);
            writer.WriteBytes(data);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CustomData);
        }

        public static byte[] CustomData(String sender, String ident, byte[] data)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(ident);
            writer.WriteString(sender);
            writer.WriteBytes(data);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CustomData);
        }

        /// <summary>
        /// Builds a full CustomFont packet (name, size, font name, name color, text color) and
        /// wraps it as the payload of a CallistoExtension packet.
        /// </summary>
        public static byte[] CustomFont(UserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteByte(userobj.font.Size);
            writer.WriteString(userobj.font.Name);
            
            writer.WriteByte(userobj.font.NameColor);
            writer.WriteByte(userobj.font.TextColor);

            // The inner packet must be finished before a new writer is started; its full bytes,
            // header included, become the outer payload.
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.CustomFont);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// Same wrapping as the user form, but with an empty name and no color bytes, so this
        /// packet is shorter.
        /// </summary>
        public static byte[] CustomFont(ICallisto.AresFont font)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(String.Empty);
            writer.WriteByte(font.Size);
            writer.WriteString(font.Name);

            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.CustomFont);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// Two flag bytes, 1 or 0, taken from Settings.enable_vc and Settings.enable_vc_hq, wrapped
        /// as an extension.
        /// </summary>
        public static byte[] SupportsVoiceClips()
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteByte(Settings.enable_vc ? (byte)0x01 : (byte)0x00);
            writer.WriteByte(Settings.enable_vc_hq ? (byte)0x01 : (byte)0x00);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatSupported);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// The sender name plus the caller's buffer, wrapped as an extension; the To variant below
        /// differs only in its message id.
        /// </summary>
        public static byte[] VoiceChatFirst(String sender, byte[] buffer)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(sender);
            writer.WriteBytes(buffer);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatFirst);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// Same layout as VoiceChatFirst, with the VoiceChatFirstTo id.
        /// </summary>
        public static byte[] VoiceChatFirstTo(String sender, byte[] buffer)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(sender);
            writer.WriteBytes(buffer);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatFirstTo);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// The sender name plus one buffer chunk, wrapped as an extension.
        /// </summary>
        public static byte[] VoiceChatChunk(String sender, byte[] buffer)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(sender);
            writer.WriteBytes(buffer);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatChunk);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// Same layout as VoiceChatChunk, with the VoiceChatChunkTo id.
        /// </summary>
        public static byte[] VoiceChatChunkTo(String sender, byte[] buffer)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(sender);
            writer.WriteBytes(buffer);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatChunkTo);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// Only the sender name, wrapped as an extension.
        /// </summary>
        public static byte[] VoiceChatIgnored(String sender)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(sender);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatIgnored);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// Only the sender name, wrapped as an extension, with the VoiceChatNoPrivate id.
        /// </summary>
        public static byte[] VoiceChatNoPrivate(String sender)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(sender);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatNoPrivate);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// The user's name and two flag bytes, one for voice_chat and one for voice_private_chat.
        /// </summary>
        public static byte[] VoiceChatUserSupport(UserObject userobj)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteByte(userobj.voice_chat ? (byte)0x01 : (byte)0x00);
            writer.WriteByte(userobj.voice_private_chat ? (byte)0x01 : (byte)0x00);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.VoiceChatUserSupport);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// A single constant byte, 16, wrapped as an extension.
        /// </summary>
        public static byte[] SupportsCustomEmotes()
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteByte(16);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.SupportsCustomEmotes);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// The user's name, the emote shortcut, its size byte and the image bytes, in that order.
        /// </summary>
        public static byte[] CustomEmoteItem(UserObject userobj, CustomEmoteItem item)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteString(item.Shortcut);
            writer.WriteByte(item.Size);
            writer.WriteBytes(item.Image);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.CustomEmoticon);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }

        /// <summary>
        /// The name and the shortcut only, with no image.
        /// </summary>
        public static byte[] CustomEmoteDelete(UserObject userobj, string shortcut)
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteString(userobj.name);
            writer.WriteString(shortcut);
            byte[] inner = writer.ToAresPacket(ICallisto.ProtoMessage.CustomEmoticonDelete);
            writer = new AresPacketWriter();
            writer.WriteBytes(inner);
            return writer.ToAresPacket(ICallisto.ProtoMessage.CallistoExtension);
        }
    }
    #endregion
}
