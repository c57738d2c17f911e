/*
 * Runs the room-link protocol on our side, whichever room dialed. RequestLink turns a chat
 * client's link request into the active CallistoServer.Linker, and Eval handles every later frame
 * on that link; both paths end in SendOurLists once the link is logged in. Remote users are kept
 * in link.linked_users, and one whose name a local user in vroom 0 already holds is stored but
 * hidden from local and web clients. Frames also carry remote plug-in actions on our users,
 * relayed packets, and browse requests that are answered back over the link.
 */
using System;
using System.Collections.Generic;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// Handles every message from the linked room. The remote room runs this same program, so
    /// each payload has the layout our side writes to the link. Any exception drops the link.
    /// </summary>
    static class LinkPacketProcessor
    {
        /// <summary>
        /// Stamps the receive time for every frame, including frames it then ignores. Each case
        /// reads its payload in the sender's fixed field order, and any message not in the switch
        /// is dropped after the stamp.
        /// </summary>
        public static void Eval(ProtoMessage msg, AresPacketReader packet, uint time)
        {
            LinkClient link = CallistoServer.Linker;
            link.last_update_received_time = time;

            // Until the remote room accepts, only its answer counts.
            if (!link.logged_in && msg != ProtoMessage.RequestLinkAck && msg != ProtoMessage.LinkError)
                return;

            LinkedUserObject luo;
            string name, text;

            switch (msg)
            {
                // The remote room accepted our request. Its protocol and room name are taken, and
                // logged_in is set before our lists go out.
                case ProtoMessage.RequestLinkAck:
                    packet.ReadUInt16();                        //count of users
                    link.protocol = packet.ReadUInt16();
                    packet.ReadUInt16();                        //port: the hashlink's is kept
                    link.room_name = packet.ReadString();
                    link.BuildHashlink();
                    link.logged_in = true;
                    SendOurLists(link);
                    break;

                // The code is read before the link is torn down, and the event fires afterwards,
                // so handlers see a link that has already parted.
                case ProtoMessage.LinkError:
                    LinkError code = (LinkError)packet.ReadByte();
                    link.PartAndDisconnect();
                    ServerEvents.OnLinkError(link, code);
                    break;

                case ProtoMessage.Pong:
                    break;

                case ProtoMessage.UserListItem:
                case ProtoMessage.Join:
                    luo = ReadUser(packet);
                    // A name already in the list is replaced rather than duplicated. A
                    // UserListItem followed by a Join for the same name leaves one entry holding
                    // the newer data.
                    link.linked_users.RemoveAll(u => u.name == luo.name);
                    link.linked_users.Add(luo);
                    // Visibility is decided only here, on arrival. A local user who takes the name
                    // later does not hide a copy that is already listed.
                    luo.visible = !IsLocalName(luo.name);

                    if (luo.visible)
                    {
                        // Only a real Join raises OnJoin. UserListItem frames make up the initial
                        // list and are shown without an event.
                        UserPool.BroadcastToVroom(0, msg == ProtoMessage.Join ?
                            LinkPacketHelpers.Join(luo) : LinkPacketHelpers.UserListItem(luo));
                        WebPool.BroadcastAresJoin(luo);

                        if (msg == ProtoMessage.Join)
                            ServerEvents.OnJoin(luo);
                    }
                    break;

                case ProtoMessage.UserListEnd:
                    break;

                case ProtoMessage.Part:
                    // Unknown names are skipped, which also covers a Part that arrives twice.
                    luo = Find(packet.ReadString());
                    if (luo == null) break;
                    link.linked_users.RemoveAll(u => u.name == luo.name);

                    // A hidden copy was never announced, so its leaving is silent too.
                    if (luo.visible)
                    {
                        UserPool.BroadcastToVroom(0, LinkPacketHelpers.Part(luo));
                        WebPool.BroadcastAresPart(luo);
                        ServerEvents.OnPart(luo);
                    }
                    break;

                case ProtoMessage.UpdateUserStatus:
                    luo = Find(packet.ReadString());
                    if (luo == null) break;
                    // The region comes last and may be absent, in which case ReadText makes it
                    // empty.
                    luo.file_count = packet.ReadUInt16();
                    luo.browsable = packet.ReadByte() == 1;
                    luo.node_ip = packet.ReadIP();
                    luo.node_port = packet.ReadUInt16();
                    luo.external_ip = packet.ReadIP();
                    luo.level = (AdminLevel)packet.ReadByte();
                    luo.age = packet.ReadByte();
                    luo.sex = packet.ReadByte();
                    luo.country = packet.ReadByte();
                    luo.region = ReadText(packet);

                    if (luo.visible)
                    {
                        UserPool.BroadcastToVroom(0, LinkPacketHelpers.Update(luo));
                        WebPool.BroadcastAresUpdate(luo);
                    }
                    break;

                case ProtoMessage.Avatar:
                    luo = Find(packet.ReadString());
                    if (luo == null) break;
                    byte[] avatar = packet.ReadBytes();
                    // An empty payload is stored as null. Local clients then get AvatarCleared
                    // instead of an empty image.
                    luo.avatar = avatar.Length > 0 ? avatar : null;

                    if (luo.visible)
                        UserPool.BroadcastToVroom(0, luo.avatar != null ?
                            LinkPacketHelpers.Avatar(luo) : LinkPacketHelpers.AvatarCleared(luo));
                    break;

                case ProtoMessage.PersonalMessage:
                    luo = Find(packet.ReadString());
                    if (luo == null) break;
                    luo.personal_message = ReadText(packet);

                    if (luo.visible)
                        UserPool.BroadcastToVroom(0, LinkPacketHelpers.PersonalMessage(luo));
                    break;

                case ProtoMessage.Public:
                case ProtoMessage.Emote:
                    luo = Find(packet.ReadString());
                    if (luo == null) break;
                    // Text is sent to every local user who does not ignore the sender. This branch
                    // does not read the visible flag.
                    text = ReadText(packet);

                    if (msg == ProtoMessage.Public)
                    {
                        UserPool.BroadcastToUnignored(luo, ChatPacketHelpers.Public(luo.name, text));
                        WebPool.BroadcastPublic(luo, text);
                        ServerEvents.OnTextAfter(luo, text);
                    }
                    else
                    {
                        UserPool.BroadcastToUnignored(luo, ChatPacketHelpers.Emote(luo.name, text));
                        WebPool.BroadcastEmote(luo, text);
                        ServerEvents.OnEmoteAfter(luo, text);
                    }
                    break;

                case ProtoMessage.PublicReceive:
                case ProtoMessage.EmoteReceive:
                    luo = Find(packet.ReadString());
                    if (luo == null) break;

                    // These cases only raise the received events; nothing is sent to local or web
                    // clients.
                    if (msg == ProtoMessage.PublicReceive)
                        ServerEvents.OnTextReceived(luo, ReadText(packet));
                    else
                        ServerEvents.OnEmoteReceived(luo, ReadText(packet));
                    break;

                case ProtoMessage.ServerCommandAllowed:
                    luo = Find(packet.ReadString());
                    name = packet.ReadString();
                    // All three strings are read even when the command is refused. The target is
                    // looked up among chat and web users and may reach OnLinkCommand as null.
                    string command = packet.ReadString();

                    if (luo != null && Settings.AdminLinking)
                        ServerEvents.OnLinkCommand(luo, command, FindLocal(name), ReadText(packet));
                    break;

                case ProtoMessage.ServerCommand:
                    // Arguments are evaluated left to right, so the user name is read before the
                    // ident, and ServerCommand reads the rest of the frame.
                    ServerCommand(FindLocal(packet.ReadString()), packet.ReadString(), packet);
                    break;

                case ProtoMessage.LinkRelayToUser:
                    IUser target = FindLocal(packet.ReadString());
                    // data is a whole frame: its third byte is the opcode, and Payload drops the
                    // first three bytes.
                    byte[] data = packet.ReadBytes();

                    // Chat clients get the frame exactly as it came. A web user gets only the text
                    // of a NoSuch frame, and any other frame is dropped for it; a length above 3
                    // ensures there is at least one payload byte.
                    if (target is UserObject)
                        ((UserObject)target).SendPacket(data);
                    else if (target != null && data.Length > 3 && (ProtoMessage)data[2] == ProtoMessage.NoSuch)
                        target.SendPrint(ReadText(new AresPacketReader(Payload(data))));
                    break;

                case ProtoMessage.LinkBroadcast:
                    data = packet.ReadBytes();
                    // The raw frame reaches vroom 0 chat clients. Web clients see only NoSuch
                    // text, printed in vroom 0.
                    UserPool.BroadcastToVroom(0, data);

                    if (data.Length > 3 && (ProtoMessage)data[2] == ProtoMessage.NoSuch)
                        WebPool.BroadcastPrint(0, ReadText(new AresPacketReader(Payload(data))));
                    break;

                case ProtoMessage.LinkAdminMessage:
                    UserPool.BroadcastToAdmins(ChatPacketHelpers.NoSuch(ReadText(packet)));
                    break;

                case ProtoMessage.ForcePM:
                    // The first string is the name the PM shows as its sender, and the second
                    // names the local chat user it goes to; web users are not searched.
                    name = packet.ReadString();
                    UserObject pm_target = UserPool.FindUserByName(packet.ReadString());

                    if (pm_target != null)
                        pm_target.SendPluginPM(name, ReadText(packet));
                    break;

                case ProtoMessage.SetCustomTags:
                    luo = Find(packet.ReadString());
                    if (luo == null) break;
                    // Tags are replaced wholesale: they are cleared, then every remaining string
                    // becomes a tag. A frame holding only the name therefore leaves the user with
                    // no tags.
                    luo.custom_tags.Clear();

                    while (!packet.EOF)
                        luo.custom_tags.Add(packet.ReadString());
                    break;

                case ProtoMessage.SendCustomNameText:
                    packet.ReadString();                        //sender
                    name = packet.ReadString();
                    text = packet.ReadString();
                    string exclude = ReadText(packet);

                    // Each logged-in chat user in vroom 0 gets a public line under the given name,
                    // except users carrying the exclude tag. An empty exclude reaches all of them,
                    // and web users are never sent it.
                    foreach (UserObject user in UserPool.Pool)
                        if (user.Connected && user.logged_in && user.vroom == 0)
                            if (exclude.Length == 0 || !user.custom_tags.Contains(exclude))
                                user.SendPacket(ChatPacketHelpers.Public(name, text));
                    break;

                case ProtoMessage.FolderContentsRequest:
                    // The first string is the remote requester and the last one names the local
                    // user to browse. The byte read in between is not used.
                    name = packet.ReadString();
                    ushort ident = packet.ReadUInt16();
                    packet.ReadByte();                          //0x50
                    byte mime = packet.ReadByte();
                    Browse(name, ident, mime, UserPool.FindUserByName(packet.ReadString()));
                    break;
            }
        }

        /// <summary>
        /// A room asks to link on the chat port (ChatPacketProcessor hands the RequestLink over).
        /// The link takes over the client's socket and its slot is freed, as for a web client.
        /// </summary>
        public static void RequestLink(UserObject userobj, AresPacketReader packet, uint time)
        {
            // With linking switched off the answer is LinkingRefused. With it on, the only way
            // into this branch is an active link, so the answer is RoomAlreadyLinking. In both
            // cases the client is dropped.
            if (!Settings.RoomLinking || CallistoServer.Linker.IsActive)
            {
                userobj.SendPacket(LinkPacketHelpers.LinkError(Settings.RoomLinking ?
                    LinkError.RoomAlreadyLinking : LinkError.LinkingRefused));
                userobj.Disconnect();
                return;
            }

            // The layout matches the RequestLinkAck payload that Eval reads, but here the sent
            // port is kept as target_port.
            packet.ReadUInt16();                                //count of users
            ushort protocol = packet.ReadUInt16();
            ushort port = packet.ReadUInt16();
            string name = packet.ReadString();

            LinkClient link = new LinkClient(userobj.socket, time);
            // The socket moves to the link, and clearing it leaves the UserObject with no
            // reference to it.
            userobj.socket = null;
            link.protocol = protocol;
            link.target_port = port;
            link.room_name = name;
            link.BuildHashlink();
            // The room that asked is logged in at once, with no second handshake.
            link.logged_in = true;

            CallistoServer.Linker = link;
            // The ack must go before the lists, because the other room runs Eval too and drops
            // every frame until RequestLinkAck arrives.
            link.SendPacket(LinkPacketHelpers.RequestLinkAckPacket());
            SendOurLists(link);
        }

        /// <summary>
        /// Our side of a link that has just come up.
        /// </summary>
        private static void SendOurLists(LinkClient link)
        {
            // The user list goes first: the other side's Eval skips Avatar and SetCustomTags
            // frames for names it does not hold yet. The join event fires after all three sends.
            UserPool.SendUserlistToLink(link);
            UserPool.SendAvatarsToLink(link);
            UserPool.SendCustomTagsToLink(link);
            ServerEvents.OnLinkJoin(link);
        }

        /// <summary>
        /// The versioned user layout that our side writes to the link.
        /// </summary>
        private static LinkedUserObject ReadUser(AresPacketReader packet)
        {
            LinkedUserObject luo = new LinkedUserObject();
            // Every read must match the writer field by field. Two values are read and dropped
            // only to keep the position.
            luo.file_count = packet.ReadUInt16();
            packet.ReadUInt32();
            luo.external_ip = packet.ReadIP();
            luo.dc_port = packet.ReadUInt16();
            luo.node_ip = packet.ReadIP();
            luo.node_port = packet.ReadUInt16();
            packet.ReadByte();
            luo.name = packet.ReadString();
            luo.local_ip = packet.ReadIP();
            luo.browsable = packet.ReadByte() == 1;
            luo.level = (AdminLevel)packet.ReadByte();
            luo.version = packet.ReadString();
            luo.guid = packet.ReadGuid();
            luo.age = packet.ReadByte();
            luo.sex = packet.ReadByte();
            luo.country = packet.ReadByte();
            luo.region = ReadText(packet);
            return luo;
        }

        /// <summary>
        /// A remote plug-in acting on one of our users through its LinkedUserObject: one ident
        /// per member there.
        /// </summary>
        private static void ServerCommand(IUser user, string ident, AresPacketReader packet)
        {
            // When a name matched no chat or web user, the command ends without reading its
            // arguments.
            if (user == null)
                return;

            // Unknown idents do nothing. Each case reads only its own arguments from the rest of
            // the frame.
            switch (ident)
            {
                case "avatar": user.Avatar = packet.ReadBytes(); break;
                // Clearing is passed to the setter as an empty array, not as null.
                case "avatar_clear": user.Avatar = new byte[0]; break;
                case "avatar_download": user.DownloadAvatar(ReadText(packet)); break;
                case "avatar_org": user.RestoreAvatar(); break;
                // ushort.Parse throws on text that is not a whole number from 0 to 65535, and the
                // exception leaves Eval.
                case "vroom": user.Vroom = ushort.Parse(ReadText(packet)); break;
                case "personal_message": user.PersonalMessage = ReadText(packet); break;
                case "rename": user.Name = ReadText(packet); break;
                case "topic": user.SetTopic(ReadText(packet)); break;
                // Only pm reads a plain string before the last text. The other cases take just the
                // last text, raw bytes, or nothing.
                case "pm": user.SendPM(packet.ReadString(), ReadText(packet)); break;
                case "emote": user.SendEmote(ReadText(packet)); break;
                case "public": user.SendText(ReadText(packet)); break;
                case "redirect": user.Redirect(ReadText(packet)); break;
                case "disconnect": user.Disconnect(); break;
                case "ban": user.Ban(); break;
                case "url": user.UpdateURL(packet.ReadString(), ReadText(packet)); break;
            }
        }

        /// <summary>
        /// A remote user browses one of ours: the answer goes back through the link to them.
        /// </summary>
        private static void Browse(string from, ushort ident, byte mime, UserObject target)
        {
            LinkClient link = CallistoServer.Linker;

            // A missing or non-browsable user gets a single BrowseError carrying the requester's
            // ident.
            if (target == null || !target.browsable)
            {
                link.SendPacket(LinkPacketHelpers.RelayToUser(from, ChatPacketHelpers.BrowseError(ident)));
                return;
            }

            // A mime of 0 or 255 keeps every file. Any other value keeps only files whose type
            // casts to that byte.
            List<SharedFileObject> files = target.shared_files.FindAll(f => mime == 0 || mime == 255 || (byte)f.type == mime);
            // Each reply is wrapped for the requester and sent in the order start, items, end. The
            // start frame carries the count of matched files.
            link.SendPacket(LinkPacketHelpers.RelayToUser(from, ChatPacketHelpers.StartOfBrowse(ident, (ushort)files.Count)));

            foreach (SharedFileObject file in files)
                link.SendPacket(LinkPacketHelpers.RelayToUser(from, ChatPacketHelpers.BrowseItem(ident, file)));

            link.SendPacket(LinkPacketHelpers.RelayToUser(from, ChatPacketHelpers.EndOfBrowse(ident)));
        }

        private static LinkedUserObject Find(string name)
        {
            // The match is exact and case-sensitive, because string == compares ordinally.
            return CallistoServer.Linker.linked_users.Find(u => u.name == name);
        }

        private static IUser FindLocal(string name)
        {
            // A chat user wins over a web user with the same name.
            IUser user = UserPool.FindUserByName(name);
            return user != null ? user : WebPool.FindUserByName(name);
        }

        /// <summary>
        /// A local or web user in vroom 0 has the name, so the linked copy stays hidden.
        /// </summary>
        private static bool IsLocalName(string name)
        {
            WebUser web = WebPool.FindUserByName(name);
            return UserPool.FindUserByName(name, 0) != null || (web != null && web.Vroom == 0);
        }

        /// <summary>
        /// A last text field, which is absent when the text is empty.
        /// </summary>
        private static string ReadText(AresPacketReader packet)
        {
            return packet.EOF ? String.Empty : packet.ReadString();
        }

        private static byte[] Payload(byte[] frame)
        {
            // Callers only pass frames longer than three bytes; a shorter frame would give a
            // negative length and throw.
            byte[] payload = new byte[frame.Length - 3];
            Array.Copy(frame, 3, payload, 0, payload.Length);
            return payload;
        }
    }
}
