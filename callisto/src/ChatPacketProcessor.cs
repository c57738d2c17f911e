/*
 * Dispatches each message a chat client sends, by message id, to a handler. The handler reads the
 * payload through AresPacketReader and acts on the sender's UserObject, the user and web pools,
 * the room link and the ServerEvents plugin hooks. Eval gates on login state. Login runs admission
 * checks in a fixed order, and each can reject and return; only after all of them pass is the user
 * marked logged in and sent the welcome packets. Text, emotes and private messages pass hooks that
 * may rewrite or empty them, and handlers recheck logged_in after a hook before delivering
 * anything.
 */
using System;
using System.Linq;
using System.Text;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// Handles every message from a chat client. Any exception disconnects the client, so a short
    /// or malformed packet may simply throw.
    /// </summary>
    static class ChatPacketProcessor
    {
        /// <summary>
        /// time is the caller's clock value. It is stored as last_update_time for every message
        /// that passes the gate, and it is handed to the login and flood checks.
        /// </summary>
        public static void Eval(UserObject userobj, ProtoMessage msg, AresPacketReader packet, uint time)
        {
            // Before login only the login (or a room asking to link) is accepted, and after login
            // a second login is refused.
            if (msg == ProtoMessage.RequestLink && !userobj.logged_in)
            {
                // Only reached before login. After login, RequestLink passes the gate below (true
                // == false is false) and then hits the switch's default, so it is ignored.
                LinkPacketProcessor.RequestLink(userobj, packet, time);
                return;
            }

            // Throws in two cases: logged in and Login (true == true), or not logged in and any
            // other id (false == false). For example, a Public message before login throws here
            // and disconnects the client.
            if (userobj.logged_in == (msg == ProtoMessage.Login))
                throw new Exception();

            // Set before the switch, so Dummy and unknown ids also refresh it.
            userobj.last_update_time = time;

            switch (msg)
            {
                case ProtoMessage.Login:
                    ProcessLogin(userobj, packet, time); break;
                case ProtoMessage.Public:
                    // An empty Public payload is allowed because of the EOF test. An empty emote
                    // or command payload makes ReadString throw and disconnects the client.
                    ProcessText(userobj, packet.EOF ? String.Empty : packet.ReadString(), time); break;
                case ProtoMessage.Emote:
                    ProcessEmote(userobj, packet.ReadString(), time); break;
                case ProtoMessage.Command:
                    ProcessCommand(userobj, packet.ReadString(), time); break;
                case ProtoMessage.Private:
                    ProcessPrivate(userobj, packet); break;
                case ProtoMessage.UpdateStatus:
                    ProcessUpdateStatus(userobj, packet); break;
                case ProtoMessage.Avatar:
                    // A zero-length payload reaches ProcessAvatar as an empty array, which clears
                    // the avatar.
                    ProcessAvatar(userobj, packet.ReadBytes()); break;
                case ProtoMessage.PersonalMessage:
                    string pm = packet.EOF ? String.Empty : packet.ReadString();
                    // The personal message is stored only when the hook returns true; otherwise
                    // the old one stays.
                    if (ServerEvents.OnPersonalReceived(userobj, pm))
                        userobj.PersonalMessage = pm;
                    break;
                case ProtoMessage.FastPing:
                    userobj.fastping = true; break;
                case ProtoMessage.IgnoreList:
                    ProcessIgnore(userobj, packet); break;
                case ProtoMessage.AutoLogin:
                    // IsSHA1Login is evaluated first. The hook then fires if that check passes, or
                    // if the user's level is None whatever the check returned.
                    if (PasswordManager.IsSHA1Login(userobj, packet.ReadBytes()) || userobj.level == AdminLevel.None)
                        ServerEvents.OnLoginRequested(userobj);
                    break;
                case ProtoMessage.AddShare:
                    ProcessAddShare(userobj, packet); break;
                case ProtoMessage.RemShare:
                    ProcessRemShare(userobj, packet); break;
                case ProtoMessage.Browse:
                    ProcessBrowse(userobj, packet); break;
                case ProtoMessage.Search:
                    ProcessSearch(userobj, packet); break;
                case ProtoMessage.SuperNodes:
                    userobj.SendPacket(ChatPacketHelpers.SuperNodes(UserPool.GetSuperNodes())); break;
                case ProtoMessage.DirectChatPush:
                    ProcessDirectChatPush(userobj, packet); break;
                case ProtoMessage.CustomData:
                    ProcessCustomData(userobj, packet); break;
                case ProtoMessage.CustomDataAll:
                    // The ident must be read on its own before the data, because ReadBytes() takes
                    // everything left in the payload.
                    string all_ident = packet.ReadString();
                    UserPool.BroadcastCustomData(userobj, ChatPacketHelpers.CustomData(userobj, all_ident, packet.ReadBytes()));
                    break;
                case ProtoMessage.CallistoExtension:
                    ProcessExtension(userobj, packet); break;
                case ProtoMessage.Dummy:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Login: guid, u16 files, byte crypto, u16 dc port, ip node, u16 node port, u32 line
        /// speed, name, version, ip local, u32, byte browsable, bytes current uploads, max uploads,
        /// current queued, age, sex, country, then region and a feature byte when present (0x01
        /// voice clips, 0x02 private voice clips, 0x04 compression). The checks run in the web
        /// login's order.
        /// </summary>
        private static void ProcessLogin(UserObject userobj, AresPacketReader packet, uint time)
        {
            userobj.guid = packet.ReadGuid();
            userobj.file_count = packet.ReadUInt16();
            packet.ReadByte();
            userobj.dc_port = packet.ReadUInt16();
            userobj.node_ip = packet.ReadIP();
            userobj.node_port = packet.ReadUInt16();
            packet.ReadUInt32();
            userobj.name = packet.ReadString();
            userobj.version = packet.ReadString();
            userobj.local_ip = packet.ReadIP();
            packet.ReadUInt32();
            userobj.browsable = packet.ReadByte() != 0;
            userobj.current_uploads = packet.ReadByte();
            userobj.max_uploads = packet.ReadByte();
            userobj.current_queued = packet.ReadByte();
            userobj.age = packet.ReadByte();
            userobj.sex = packet.ReadByte();
            userobj.country = packet.ReadByte();
            // Region and the feature byte are optional trailers. A packet that ends after country
            // gives an empty region and leaves the three feature flags as they were.
            userobj.region = packet.EOF ? String.Empty : packet.ReadString();

            if (!packet.EOF)
            {
                // For example, 0x05 sets voice_chat and supports_compression and clears
                // voice_private_chat.
                byte features = packet.ReadByte();
                userobj.voice_chat = (features & 0x01) == 0x01;
                userobj.voice_private_chat = (features & 0x02) == 0x02;
                userobj.supports_compression = (features & 0x04) == 0x04;
            }

            Helpers.FormatUsername(userobj);
            // org_name is taken after FormatUsername, so it holds the formatted name, not the raw
            // one from the packet.
            userobj.org_name = userobj.name;

            // A client on this machine or its network is shown with the server's address and is
            // an admin, as UserPool.UpdateLocalHosts does for users already in.
            if (Helpers.IsLocalHost(userobj.external_ip))
            {
                // This runs before the proxy, client-count, flood and ban checks, so they are
                // given a user whose external_ip is already Settings.ServerIP.
                userobj.external_ip = Settings.ServerIP;
                userobj.local_host = true;
                userobj.level = AdminLevel.Admin;
            }

            // user holds a ghost that this login replaces, and stays null for a fresh join. The
            // later rejections use it to show the already disconnected ghost parting.
            UserObject user = null;
            WebUser web = null;

            if (Proxies.IsProxy(userobj))
            {
                // A proxy is banned, not just disconnected, unlike the client-count and join-flood
                // rejections below.
                ServerEvents.OnRejected(userobj, NativeRejectionType.Banned);
                userobj.Ban();
                return;
            }

            if (UserRecordManager.IsMaxClientsExcess(userobj, 4))
            {
                ServerEvents.OnRejected(userobj, NativeRejectionType.MaxClientsExcess);
                userobj.Disconnect();
                return;
            }

            if (UserRecordManager.IsJoinFlooding(userobj))
            {
                ServerEvents.OnRejected(userobj, NativeRejectionType.JoinFlooding);
                userobj.Disconnect();
                return;
            }

            // A name in use is taken over when it belongs to a ghost (same guid or address).
            if (UserPool.NameExists(userobj))
            {
                // The ghost is disconnected before the ban and plugin checks. If those then reject
                // the new login, the ghost is already gone, which is why they call ShowUserParting
                // on it.
                user = UserPool.FindGhost(userobj);

                if (user != null)
                    user.Disconnect(true);
                else
                {
                    ServerEvents.OnRejected(userobj, NativeRejectionType.NameExists);
                    userobj.Disconnect();
                    return;
                }
            }

            // The record is added after the name check but before the ban check, so a banned login
            // is still recorded.
            UserRecordManager.AddRecord(userobj);

            if (BanManager.IsBanned(userobj))
            {
                ServerEvents.OnRejected(userobj, NativeRejectionType.Banned);
                if (user != null) user.ShowUserParting();
                userobj.Disconnect();
                return;
            }

            if (!ServerEvents.OnJoinCheck(userobj))
            {
                ServerEvents.OnRejected(userobj, NativeRejectionType.DelegateRejected);
                CallistoPluginStats.rejection_count++;
                if (user != null) user.ShowUserParting();
                userobj.Disconnect();
                return;
            }

            // Only a fresh join is counted, checked against the peak and announced. A ghost
            // takeover shows no join and is tagged instead.
            if (user == null)
            {
                CallistoPluginStats.join_count++;
                // With UserCount 9 and peak 9, the test 10 > 9 holds and the peak becomes 10.
                if (UserPool.UserCount + 1 > CallistoPluginStats.peak_user_count)
                    CallistoPluginStats.peak_user_count = (uint)UserPool.UserCount + 1;

                userobj.ShowJoin();
            }
            else
                userobj.custom_tags.Add("CALLISTO_GHOST");

            // From here on, Eval refuses another Login and accepts every other message.
            userobj.logged_in = true;

            userobj.SendPacket(ChatPacketHelpers.LoginAck(userobj));
            userobj.SendPacket(ChatPacketHelpers.MyFeatures(userobj));
            userobj.SendPacket(ChatPacketHelpers.TopicFirst());
            UserPool.SendUserlistToUser(userobj);
            userobj.SendPacket(ChatPacketHelpers.OpChange(userobj));
            UserPool.SendAvatars(userobj);
            UserPool.SendCustomFonts(userobj);
            userobj.SendPacket(ChatPacketHelpers.CustomFont(Settings.font));

            // The link packet is sent only when both Url entries are non-empty.
            if (!String.IsNullOrEmpty(Settings.Url[0]) && !String.IsNullOrEmpty(Settings.Url[1]))
                userobj.SendPacket(ChatPacketHelpers.Url(Settings.Url[0], Settings.Url[1]));

            userobj.SendPacket(ChatPacketHelpers.SupportsVoiceClips());
            UserPool.ShowWhoSupportsVC(userobj);
            // The room is told about this user's voice support only if the user announced at least
            // one voice flag.
            if (userobj.voice_chat || userobj.voice_private_chat)
                UserPool.BroadcastToVroom(userobj.vroom, ChatPacketHelpers.VoiceChatUserSupport(userobj));

            userobj.SendPacket(ChatPacketHelpers.SupportsCustomEmotes());

            // Plugins get OnJoin last, after every welcome packet has been queued.
            ServerEvents.OnJoin(userobj);
        }

        /// <summary>
        /// Returns true only when the flood test hits and the OnFlood hook returns true; the flood
        /// counter then rises and the user is disconnected. If the hook returns false, the message
        /// goes through.
        /// </summary>
        private static bool Flooded(UserObject userobj, string text, ProtoMessage msg, uint time)
        {
            if (userobj.IsFlooding(text, time))
                if (ServerEvents.OnFlood(userobj, msg))
                {
                    CallistoPluginStats.flood_count++;
                    userobj.Disconnect();
                    return true;
                }

            return false;
        }

        private static void ProcessText(UserObject userobj, string text, uint time)
        {
            if (Flooded(userobj, text, ProtoMessage.Public, time))
                return;

            CallistoPluginStats.public_messages++;
            // Every 0x02 character is removed before commands, hooks and broadcasts see the text.
            text = text.Replace("\x02", String.Empty);

            // A line starting with '#' is a command without its '#', and still goes on as text.
            if (text.StartsWith("#"))
                if (RunCommand(userobj, text.Substring(1)))
                    return;

            // Rechecked because the command may have ended the login. The same check after
            // OnTextReceived covers a hook doing so.
            if (!userobj.logged_in)
                return;

            ServerEvents.OnTextReceived(userobj, text);

            if (!userobj.logged_in)
                return;

            // The link gets the raw text here, before OnTextBefore, and at the later send it gets
            // the filtered public packet. Only the main room (vroom 0) is linked.
            if (CallistoServer.Linker.IsLinking && userobj.vroom == 0)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.TextReceived(userobj, text));

            text = ServerEvents.OnTextBefore(userobj, text);

            // A hook that returns an empty string suppresses the broadcast, the web copy,
            // OnTextAfter and the link copy.
            if (text.Length > 0 && userobj.logged_in)
            {
                UserPool.BroadcastToUnignored(userobj, ChatPacketHelpers.Public(userobj.name, text));
                WebPool.BroadcastPublic(userobj, text);
                ServerEvents.OnTextAfter(userobj, text);

                if (CallistoServer.Linker.IsLinking && userobj.vroom == 0)
                    CallistoServer.Linker.SendPacket(ChatPacketHelpers.Public(userobj.name, text));
            }
        }

        /// <summary>
        /// Same flow as ProcessText, without the '#' command check and with no logged_in test
        /// before the first hook.
        /// </summary>
        private static void ProcessEmote(UserObject userobj, string text, uint time)
        {
            if (Flooded(userobj, text, ProtoMessage.Emote, time))
                return;

            CallistoPluginStats.public_messages++;
            text = text.Replace("\x02", String.Empty);
            ServerEvents.OnEmoteReceived(userobj, text);

            if (!userobj.logged_in)
                return;

            if (CallistoServer.Linker.IsLinking && userobj.vroom == 0)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.EmoteReceived(userobj, text));

            text = ServerEvents.OnEmoteBefore(userobj, text);

            if (text.Length > 0 && userobj.logged_in)
            {
                UserPool.BroadcastToUnignored(userobj, ChatPacketHelpers.Emote(userobj.name, text));
                WebPool.BroadcastEmote(userobj, text);
                ServerEvents.OnEmoteAfter(userobj, text);

                if (CallistoServer.Linker.IsLinking && userobj.vroom == 0)
                    CallistoServer.Linker.SendPacket(ChatPacketHelpers.Emote(userobj.name, text));
            }
        }

        private static void ProcessCommand(UserObject userobj, string text, uint time)
        {
            if (!Flooded(userobj, text, ProtoMessage.Command, time))
                RunCommand(userobj, text);
        }

        /// <summary>
        /// Returns true when the command went to the link (aimed at a linked user).
        /// </summary>
        private static bool RunCommand(UserObject userobj, string text)
        {
            CommandObject ccobj = Helpers.EvaluateClientCommandString(text);

            // For a linked target, only the part of cmdText before the first space is sent as the
            // command name. For example, "kick bob" sends "kick" with ccobj.args.
            if (CallistoServer.Linker.IsLinking && ccobj.tUser != null && ccobj.tUser.IsLinked)
            {
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.AdminCommand(userobj.name,
                    ccobj.tUser.Name, ccobj.cmdText.Split(new[] { " " }, StringSplitOptions.None)[0], ccobj.args));
                return true;
            }

            ServerEvents.OnCommand(userobj, ccobj.cmdText, ccobj.tUser, ccobj.args);
            return false;
        }

        /// <summary>
        /// Private: target name, text.
        /// </summary>
        private static void ProcessPrivate(UserObject userobj, AresPacketReader packet)
        {
            string target_name = packet.ReadString();
            string text = packet.EOF ? String.Empty : packet.ReadString();
            // Counted before the bot check, so messages to the bot count too.
            CallistoPluginStats.private_messages++;

            if (target_name == Settings.BotName)
            {
                ServerEvents.OnBotPM(userobj, text);
                return;
            }

            UserObject target = UserPool.FindUserByName(target_name);
            // A linked user is looked up only when no local user has the name and the link is up.
            LinkedUserObject linked = (target == null && CallistoServer.Linker.IsLinking) ?
                CallistoServer.Linker.linked_users.Find(u => u.name == target_name) : null;

            if (target == null && linked == null)
            {
                userobj.SendPacket(ChatPacketHelpers.OfflineUser(target_name));
                return;
            }

            // Only a local target's ignore list is consulted here.
            if (target != null && target.ignores.Contains(userobj.name))
            {
                userobj.SendPacket(ChatPacketHelpers.IsIgnoringYou(target_name));
                return;
            }

            // The hook is given whichever target was found and returns the text to deliver. Empty
            // text drops the message.
            text = ServerEvents.OnPM(userobj, (IUser)target ?? linked, text);

            if (text.Length == 0 || !userobj.logged_in)
                return;

            if (target != null)
                target.SendPacket(ChatPacketHelpers.Private(userobj.name, text));
            else
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.RelayToUser(target_name, ChatPacketHelpers.Private(userobj.name, text)));
        }

        /// <summary>
        /// Ignore: byte 1 to ignore or 0 to stop, then the name.
        /// </summary>
        private static void ProcessIgnore(UserObject userobj, AresPacketReader packet)
        {
            bool ignore = packet.ReadByte() != 0;
            string name = packet.ReadString();

            // Ignoring a name already on the list adds nothing. Unignoring a name that is not on
            // the list changes nothing.
            if (ignore && !userobj.ignores.Contains(name))
                userobj.ignores.Add(name);
            else if (!ignore)
                userobj.ignores.Remove(name);
        }

        /// <summary>
        /// Status update: u16 files, byte browsable, ip node, u16 node port.
        /// </summary>
        private static void ProcessUpdateStatus(UserObject userobj, AresPacketReader packet)
        {
            userobj.file_count = packet.ReadUInt16();
            userobj.browsable = packet.ReadByte() != 0;
            userobj.node_ip = packet.ReadIP();
            userobj.node_port = packet.ReadUInt16();

            // The new status goes to the sender's room, and to the link as well when that room is
            // the main one.
            UserPool.BroadcastToVroom(userobj.vroom, ChatPacketHelpers.UpdateUserStatus(userobj));

            if (CallistoServer.Linker.IsLinking && userobj.vroom == 0)
                CallistoServer.Linker.SendPacket(ChatPacketHelpers.UpdateUserStatus(userobj));
        }

        /// <summary>
        /// Avatar: the image bytes, none to clear. Handlers see the new avatar; a veto puts the
        /// old one back unannounced.
        /// </summary>
        private static void ProcessAvatar(UserObject userobj, byte[] data)
        {
            byte[] previous = userobj.avatar;
            // The new avatar is stored before the hook so that handlers can read it.
            userobj.avatar = data.Length > 0 ? data : null;

            if (ServerEvents.OnAvatarReceived(userobj))
            {
                // avatar_org changes only on approval, so it always holds the last accepted
                // avatar.
                userobj.avatar_org = userobj.avatar;
                userobj.Avatar = userobj.avatar;
            }
            else
                userobj.avatar = previous;
        }

        /// <summary>
        /// Share: byte type, u32 size, then the content as browse and search send it back.
        /// </summary>
        private static void ProcessAddShare(UserObject userobj, AresPacketReader packet)
        {
            SharedFileObject file = new SharedFileObject();
            // The byte is cast without a range check, so any value is stored as the type.
            file.type = (MimeMessage)packet.ReadByte();
            file.size = packet.ReadUInt32();
            file.content = packet.ReadBytes();
            userobj.shared_files.Add(file);
            ServerEvents.OnFileReceived(userobj, Helpers.FileItemFormatName(file.content), file.type);
        }

        private static void ProcessRemShare(UserObject userobj, AresPacketReader packet)
        {
            packet.ReadByte();
            uint size = packet.ReadUInt32();
            byte[] content = packet.ReadBytes();
            // A match needs the same size and identical content bytes; the type byte is read and
            // ignored. Every matching duplicate is removed.
            userobj.shared_files.RemoveAll(f => f.size == size && f.content.SequenceEqual(content));
        }

        /// <summary>
        /// Browse: u16 browse id, byte mime (0 or 255 for every type), target name.
        /// </summary>
        private static void ProcessBrowse(UserObject userobj, AresPacketReader packet)
        {
            ushort ident = packet.ReadUInt16();
            byte mime = packet.ReadByte();
            string target_name = packet.ReadString();
            // The target is searched only in the sender's room. A local target that is not
            // browsable leaves linked null below, so the sender gets BrowseError.
            UserObject target = UserPool.FindUserByName(target_name, userobj.vroom);

            if (target != null && target.browsable)
            {
                var files = target.shared_files.FindAll(f => mime == 0 || mime == 255 || (byte)f.type == mime);
                // The count is cast to ushort, and then one BrowseItem per file follows before
                // EndOfBrowse closes the browse.
                userobj.SendPacket(ChatPacketHelpers.StartOfBrowse(ident, (ushort)files.Count));

                foreach (SharedFileObject f in files)
                    userobj.SendPacket(ChatPacketHelpers.BrowseItem(ident, f));

                userobj.SendPacket(ChatPacketHelpers.EndOfBrowse(ident));
                return;
            }

            // Linked users are only browsed from the main room.
            LinkedUserObject linked = (target == null && CallistoServer.Linker.IsLinking && userobj.vroom == 0) ?
                CallistoServer.Linker.linked_users.Find(u => u.name == target_name) : null;

            if (linked != null && linked.browsable)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.BrowseRequest(userobj, linked, ident, mime));
            else
                userobj.SendPacket(ChatPacketHelpers.BrowseError(ident));
        }

        /// <summary>
        /// Search: u16 search id, byte mime (0 or 255 for every type), the words. A file matches
        /// when its content holds every word, in any case.
        /// </summary>
        private static void ProcessSearch(UserObject userobj, AresPacketReader packet)
        {
            ushort ident = packet.ReadUInt16();
            byte mime = packet.ReadByte();
            // For example, "Foo  bar" becomes FOO and BAR. A text with no words yields no hits,
            // but EndOfSearch is still sent.
            string[] words = packet.ReadString().ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // The sender, users not yet logged in and users in other rooms are skipped.
            foreach (UserObject user in UserPool.Pool)
                if (user.Connected && user.logged_in && user.id != userobj.id && user.vroom == userobj.vroom)
                    foreach (SharedFileObject f in user.shared_files)
                        if (mime == 0 || mime == 255 || (byte)f.type == mime)
                        {
                            // The whole stored content is decoded and matched, so a word can match
                            // anywhere in the bytes the client shared.
                            string content = Encoding.UTF8.GetString(f.content).ToUpperInvariant();

                            if (words.Length > 0 && words.All(w => content.Contains(w)))
                                userobj.SendPacket(ChatPacketHelpers.SearchHit(ident, user, f));
                        }

            userobj.SendPacket(ChatPacketHelpers.EndOfSearch(ident));
        }

        /// <summary>
        /// Direct chat push: target name, then the bytes the target's client needs.
        /// </summary>
        private static void ProcessDirectChatPush(UserObject userobj, AresPacketReader packet)
        {
            string target_name = packet.ReadString();
            // Only local users are searched. The remaining bytes are read only when a target is
            // found.
            UserObject target = UserPool.FindUserByName(target_name);

            if (target == null)
                userobj.SendPacket(ChatPacketHelpers.OfflineUser(target_name));
            else
                target.SendPacket(ChatPacketHelpers.DirectChatPush(userobj, packet.ReadBytes()));
        }

        /// <summary>
        /// Custom data to one user: ident, target name, data.
        /// </summary>
        private static void ProcessCustomData(UserObject userobj, AresPacketReader packet)
        {
            string ident = packet.ReadString();
            string target_name = packet.ReadString();
            byte[] data = packet.ReadBytes();
            UserObject target = UserPool.FindUserByName(target_name);

            // When no local or linked user has the name, the data is dropped without reply.
            if (target != null)
                target.SendPacket(ChatPacketHelpers.CustomData(userobj, ident, data));
            else if (CallistoServer.Linker.IsLinking && CallistoServer.Linker.linked_users.Exists(u => u.name == target_name))
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.RelayToUser(target_name, ChatPacketHelpers.CustomData(userobj, ident, data)));
        }

        /// <summary>
        /// The extension carries one whole inner frame: u16 length, byte id, payload.
        /// </summary>
        private static void ProcessExtension(UserObject userobj, AresPacketReader outer)
        {
            ushort size = outer.ReadUInt16();
            ProtoMessage msg = (ProtoMessage)outer.ReadByte();
            // ReadBytes(size) throws if size exceeds what is left, which disconnects the client.
            // Any bytes after the inner frame are ignored.
            AresPacketReader packet = new AresPacketReader(outer.ReadBytes(size));
            UserObject target;

            switch (msg)
            {
                case ProtoMessage.CustomFont:
                    // name (empty), size, font name, name colour, text colour
                    packet.ReadString();
                    byte font_size = packet.ReadByte();
                    // C# evaluates the constructor arguments first and then the initialiser in
                    // order, so the reads go size, font name, name colour, text colour.
                    userobj.Font = new AresFont(font_size, packet.ReadString()) { NameColor = packet.ReadByte(), TextColor = packet.ReadByte() };
                    break;

                case ProtoMessage.VoiceChatSupported:
                case ProtoMessage.VoiceChatUserSupport:
                    userobj.voice_chat = packet.ReadByte() != 0;
                    userobj.voice_private_chat = packet.ReadByte() != 0;
                    UserPool.BroadcastToVroom(userobj.vroom, ChatPacketHelpers.VoiceChatUserSupport(userobj));
                    break;

                case ProtoMessage.VoiceChatFirst:
                case ProtoMessage.VoiceChatChunk:
                    // When voice clips are disabled, the clip is dropped without reply.
                    if (Settings.enable_vc)
                        UserPool.BroadcastVoiceClip(userobj, msg == ProtoMessage.VoiceChatFirst ?
                            ChatPacketHelpers.VoiceChatFirst(userobj.name, packet.ReadBytes()) :
                            ChatPacketHelpers.VoiceChatChunk(userobj.name, packet.ReadBytes()));
                    break;

                case ProtoMessage.VoiceChatFirstTo:
                case ProtoMessage.VoiceChatChunkTo:
                    // The name is read before the enable_vc test. The lookup covers every room,
                    // not just the sender's.
                    target = UserPool.FindUserByName(packet.ReadString());

                    if (!Settings.enable_vc || target == null)
                        break;
                    // A voice-clip ignore takes precedence over the target's private-voice
                    // setting.
                    if (target.voice_chat_ignores.Contains(userobj.name))
                        userobj.SendPacket(ChatPacketHelpers.VoiceChatIgnored(target.name));
                    else if (!target.voice_private_chat)
                        userobj.SendPacket(ChatPacketHelpers.VoiceChatNoPrivate(target.name));
                    else
                        target.SendPacket(msg == ProtoMessage.VoiceChatFirstTo ?
                            ChatPacketHelpers.VoiceChatFirstTo(userobj.name, packet.ReadBytes()) :
                            ChatPacketHelpers.VoiceChatChunkTo(userobj.name, packet.ReadBytes()));
                    break;

                case ProtoMessage.VoiceChatIgnored:
                    string ignored = packet.ReadString();
                    // Toggles the name: if Remove finds nothing, the name is added. Sending "bob"
                    // twice ignores bob and then stops ignoring him.
                    if (!userobj.voice_chat_ignores.Remove(ignored))
                        userobj.voice_chat_ignores.Add(ignored);
                    break;

                case ProtoMessage.SupportsCustomEmotes:
                    // The flag is set before SendCustomEmotes.
                    userobj.supports_custom_emotes = true;
                    UserPool.SendCustomEmotes(userobj);
                    break;

                case ProtoMessage.CustomEmoticon:
                    CustomEmoteItem item = new CustomEmoteItem();
                    item.Shortcut = packet.ReadString();
                    item.Size = packet.ReadByte();
                    item.Image = packet.ReadBytes();
                    // An emote with the same shortcut is replaced, so each shortcut appears once
                    // in the list.
                    userobj.custom_emotes.RemoveAll(e => e.Shortcut == item.Shortcut);
                    userobj.custom_emotes.Add(item);
                    UserPool.BroadcastToVroomCustomEmotes(userobj.vroom, ChatPacketHelpers.CustomEmoteItem(userobj, item));
                    break;

                case ProtoMessage.CustomEmoticonDelete:
                    string shortcut = packet.ReadString();
                    // The deletion is broadcast only when an emote was actually removed.
                    if (userobj.custom_emotes.RemoveAll(e => e.Shortcut == shortcut) > 0)
                        UserPool.BroadcastToVroomCustomEmotes(userobj.vroom, ChatPacketHelpers.CustomEmoteDelete(userobj, shortcut));
                    break;
            }
        }
    }
}
