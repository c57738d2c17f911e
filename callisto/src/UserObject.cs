using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace callisto
{
    /// <summary>
    /// One chat client on the room's TCP port: a slot of UserPool.
    /// </summary>
    class UserObject : ICallisto.IUser
    {
        internal Socket socket;
        internal List<byte> data_in = new List<byte>();
        internal int receive_fails = 0;
        internal bool logged_in = false;
        internal uint spawn_time;
        internal uint last_update_time;

        internal ushort id;
        internal string name = String.Empty;
        internal string org_name = String.Empty;
        internal IPAddress external_ip = IPAddress.Any;
        internal IPAddress local_ip = IPAddress.Any;
        internal IPAddress node_ip = IPAddress.Any;
        internal ushort node_port;
        internal ushort dc_port;
        internal ushort file_count;
        internal bool browsable;
        internal ICallisto.AdminLevel level = ICallisto.AdminLevel.None;
        internal byte age;
        internal byte sex;
        internal byte country;
        internal string region = String.Empty;
        internal string version = String.Empty;
        internal Guid guid;
        internal ushort vroom;
        internal bool cloaked;
        internal List<string> ignores = new List<string>();
        internal bool fastping;
        internal uint last_fastping;
        internal bool supports_custom_emotes;
        internal List<CustomEmoteItem> custom_emotes = new List<CustomEmoteItem>();
        internal List<string> custom_tags = new List<string>();
        internal string personal_message = String.Empty;
        internal byte[] avatar;
        internal ICallisto.AresFont font;
        internal bool voice_chat;
        internal bool voice_private_chat;
        internal List<string> voice_chat_ignores = new List<string>();
        internal bool supports_compression;
        internal uint cookie;
        internal byte current_uploads;
        internal byte max_uploads;
        internal byte current_queued;
        internal bool local_host;
        internal CallistoCustomDataManager custom_data_manager = new CallistoCustomDataManager();
        internal List<SharedFileObject> shared_files = new List<SharedFileObject>();
        internal byte[] avatar_org;

        /// <summary>
        /// Whole outgoing packets, sent in order; the head is removed only once it has been sent.
        /// </summary>
        Queue<byte[]> data_out = new Queue<byte[]>();
        /// <summary>
        /// Bytes of the head of data_out already sent, as a send may take only part of a packet.
        /// </summary>
        int data_out_sent = 0;
        /// <summary>
        /// Complete incoming messages, split out of data_in and with zip bundles unpacked.
        /// </summary>
        List<AresPacket> formatted_packets = new List<AresPacket>();
        /// <summary>
        /// An avatar fetched by DownloadAvatar's thread, applied on the server thread's next poll.
        /// </summary>
        volatile byte[] pending_avatar;
        List<string> recent_posts = new List<string>();
        uint last_text_packet;
        int text_packet_counter = 0;
        static Random rnd = new Random();

        public UserObject()
        {
        }

        /// <summary>
        /// Wraps a socket that has just been accepted; the client has 10 seconds to log in.
        /// </summary>
        public UserObject(Socket so, ushort id, uint time)
        {
            this.socket = so;
            this.socket.Blocking = false;
            this.id = id;
            this.spawn_time = time;
            this.last_update_time = time;
            this.last_text_packet = time;
            this.external_ip = ((IPEndPoint)so.RemoteEndPoint).Address;
            this.cookie = (uint)rnd.Next();
        }

        public bool Connected { get { return this.socket != null; } }

        /// <summary>
        /// A browser's WebSocket request on the chat port rather than an Ares frame. The request
        /// stays in data_in for WebUser.
        /// </summary>
        public bool IsHTML5
        {
            get
            {
                return this.data_in.Count >= 4 && this.data_in[0] == 'G' && this.data_in[1] == 'E'
                    && this.data_in[2] == 'T' && this.data_in[3] == ' ';
            }
        }

        /// <summary>
        /// Returns messages in the order they arrived, and null when none are waiting.
        /// </summary>
        public AresPacket NextPacket
        {
            get
            {
                if (this.formatted_packets.Count == 0)
                    return null;

                AresPacket ar = this.formatted_packets[0];
                this.formatted_packets.RemoveAt(0);
                return ar;
            }
        }

        public void SendPacket(byte[] packet)
        {
            this.data_out.Enqueue(packet);
        }

        public void DispatchOutbound()
        {
            // A client that supports compression gets whatever is queued as one ClientCompressed
            // bundle, unless part of the head has already gone out; if the bundle cannot be built,
            // or its payload overflows the frame's u16 length, the packets go out one by one.
            if (this.supports_compression && this.data_out.Count > 1 && this.data_out_sent == 0)
            {
                byte[] bundle = ChatPacketHelpers.ClientCompressed(this.data_out.SelectMany(x => x).ToArray());

                if (bundle != null && bundle.Length - 3 <= ushort.MaxValue)
                {
                    this.data_out.Clear();
                    this.data_out.Enqueue(bundle);
                }
            }

            // Stops at the first send that throws, such as WouldBlock, or that takes only part of
            // a packet; the rest of that packet goes first on the next call.
            while (this.data_out.Count > 0)
            {
                try
                {
                    byte[] d = this.data_out.Peek();
                    this.data_out_sent += this.socket.Send(d, this.data_out_sent, d.Length - this.data_out_sent, SocketFlags.None);
                    if (this.data_out_sent < d.Length)
                        return;

                    this.data_out_sent = 0;
                    CallistoPluginStats.data_sent += (UInt64)(this.data_out.Dequeue().Length);
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Reads at most 8192 bytes per call and then pulls every complete message out of data_in.
        /// </summary>
        public void ReceiveInbound()
        {
            if (this.pending_avatar != null)
            {
                this.Avatar = this.pending_avatar;
                this.pending_avatar = null;
            }

            int size_of_recv = 0;
            byte[] recv_data = new byte[8192];
            SocketError error_code = SocketError.Success;

            try
            {
                size_of_recv = this.socket.Receive(recv_data, 0, Math.Min(this.socket.Available, 8192), SocketFlags.None, out error_code);
            }
            catch
            {
            }

            if (size_of_recv == 0)
            {
                if (error_code == SocketError.WouldBlock)
                    this.receive_fails = 0;
                else
                    this.receive_fails++;
            }
            else
            {
                CallistoPluginStats.data_received += (UInt64)size_of_recv;
                this.data_in.AddRange(recv_data.Take(size_of_recv));
                this.receive_fails = 0;
            }

            if (!this.logged_in && this.IsHTML5)
                return;

            // 2-byte payload length, 1-byte message id, then the payload.
            while (this.data_in.Count >= 3)
            {
                AresPacket ar = new AresPacket();
                ar.Size = BitConverter.ToUInt16(new byte[] { this.data_in[0], this.data_in[1] }, 0);
                ar.Msg = (ICallisto.ProtoMessage)(this.data_in[2]);

                if (this.data_in.Count < ar.Size + 3)
                    break;

                this.data_in.RemoveRange(0, 3);
                ar.Packet = this.data_in.GetRange(0, ar.Size).ToArray();
                this.data_in.RemoveRange(0, ar.Size);

                // A zip bundle is replaced by the messages it contains; one that cannot be
                // unpacked is dropped.
                if (ar.Msg == ICallisto.ProtoMessage.CmdZip)
                {
                    try { this.formatted_packets.AddRange(Helpers.GetPacketsFromZip(ar.Packet)); }
                    catch { }
                }
                else
                    this.formatted_packets.Add(ar);
            }
        }

        public void Disconnect() { this.Disconnect(false); }

        /// <summary>
        /// A ghost is closed without a part: its name stays in the room for the client taking its
        /// place, and logged_in stays set so that ShowUserParting can still announce it.
        /// </summary>
        public void Disconnect(bool ghost)
        {
            // The part is announced while the socket is still open, so the plugins, which skip a
            // UserObject that is no longer connected, see OnPart.
            if (this.logged_in && !ghost)
                this.ShowUserParting();

            if (this.socket != null)
            {
                this.DispatchOutbound();
                this.Destroy();
            }

            this.data_out.Clear();
            this.formatted_packets.Clear();
        }

        public void ShowUserParting()
        {
            if (!this.logged_in)
                return;

            CallistoPluginStats.part_count++;
            this.logged_in = false;
            ServerEvents.OnPart(this);
            this.ShowPart();
            UserPool.RemoveIgnoredUser(this.name);
        }

        /// <summary>
        /// Closes the socket without any event.
        /// </summary>
        public void Destroy()
        {
            try { this.socket.Shutdown(SocketShutdown.Both); }
            catch { }
            try { this.socket.Close(); }
            catch { }
            this.socket = null;
        }

        /// <summary>
        /// Shows this user leaving its vroom: to the room, the web users and, from vroom 0, the
        /// link. A linked user of the same name becomes visible again in its place.
        /// </summary>
        internal void ShowPart()
        {
            LinkedUserObject luo = (CallistoServer.Linker.IsLinking && this.vroom == 0) ?
                CallistoServer.Linker.linked_users.Find(u => u.name == this.name) : null;

            if (luo != null)
            {
                luo.visible = true;
                UserPool.BroadcastToVroom(0, LinkPacketHelpers.Update(luo));
                WebPool.BroadcastAresUpdate(luo);
            }
            else
            {
                if (this.cloaked)
                    UserPool.BroadcastToEqualOrHigher(this, ChatPacketHelpers.Part(this));
                else
                {
                    UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.Part(this));
                    WebPool.BroadcastAresPart(this);
                }
            }

            if (CallistoServer.Linker.IsLinking && this.vroom == 0)
                CallistoServer.Linker.SendPacket(ChatPacketHelpers.Part(this));
        }

        /// <summary>
        /// Shows this user joining its vroom. A visible linked user of the same name is hidden and
        /// the room gets an update instead, so no one sees the name twice; a cloaked user is shown
        /// only to equal or higher levels.
        /// </summary>
        internal void ShowJoin()
        {
            LinkedUserObject luo = (CallistoServer.Linker.IsLinking && this.vroom == 0) ?
                CallistoServer.Linker.linked_users.Find(u => u.name == this.name && u.visible) : null;

            if (luo != null)
            {
                luo.visible = false;
                UserPool.BroadcastToVroom(0, ChatPacketHelpers.UpdateUserStatus(this));
                WebPool.BroadcastAresUpdate(this);
            }
            else if (this.cloaked)
                UserPool.BroadcastToEqualOrHigher(this, ChatPacketHelpers.Join(this));
            else
            {
                UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.Join(this));
                WebPool.BroadcastAresJoin(this);
            }

            if (CallistoServer.Linker.IsLinking && this.vroom == 0)
                this.ShowToLink();
        }

        internal void ShowToLink()
        {
            CallistoServer.Linker.SendPacket(ChatPacketHelpers.Join(this, true));

            if (this.avatar != null)
                CallistoServer.Linker.SendPacket(ChatPacketHelpers.Avatar(this));
            if (!String.IsNullOrEmpty(this.personal_message))
                CallistoServer.Linker.SendPacket(ChatPacketHelpers.PersonalMessage(this));
            if (this.custom_tags.Count > 0)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.SetCustomTags(this));
        }

        /// <summary>
        /// Sends a packet to this user's vroom and, from vroom 0, to the link.
        /// </summary>
        void BroadcastWithLink(byte[] packet)
        {
            UserPool.BroadcastToVroom(this.vroom, packet);

            if (CallistoServer.Linker.IsLinking && this.vroom == 0)
                CallistoServer.Linker.SendPacket(packet);
        }

        /// <summary>
        /// The flood check of the web path: the room-wide typer check, the same line five times
        /// running, or more than three lines within two seconds.
        /// </summary>
        public bool IsFlooding(string text, uint time)
        {
            if (Helpers.IsTextFlood(this))
                return true;

            this.recent_posts.Insert(0, text);
            if (this.recent_posts.Count == 5)
            {
                this.recent_posts.RemoveAt(4);
                if (this.recent_posts.TrueForAll(str => str == this.recent_posts[0]))
                    return true;
            }

            if (time > (this.last_text_packet + 1))
            {
                this.last_text_packet = time;
                this.text_packet_counter = 0;
                return false;
            }
            return (++this.text_packet_counter > 3);
        }

        public void SendPluginPM(string sender, string text)
        {
            this.SendPacket(ChatPacketHelpers.Private(sender, text));
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                if (!this.logged_in)
                {
                    Helpers.FormatUsername(this, value);
                    return;
                }

                this.logged_in = false;
                this.ShowPart();
                Helpers.FormatUsername(this, value);
                this.ShowJoin();
                this.logged_in = true;

                this.SendPacket(ChatPacketHelpers.LoginAck(this));
                UserPool.SendUserlistToUser(this);
                UserPool.SendCustomFonts(this);

                if (this.avatar != null)
                    UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.Avatar(this));
                if (!String.IsNullOrEmpty(this.personal_message))
                    UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.PersonalMessage(this));
            }
        }

        public string OrgName { get { return this.org_name; } }
        public int Id { get { return this.id; } }
        public string Guid { get { return Convert.ToBase64String(this.guid.ToByteArray()); } }
        public IPAddress ExternalIP { get { return this.external_ip; } }
        public IPAddress LocalIP { get { return this.local_ip; } }
        public ushort Port { get { return this.dc_port; } }
        public string Version { get { return this.version; } }

        /// <summary>
        /// A new level is shown to the room and the link, and the OpChange goes to the user.
        /// </summary>
        public ICallisto.AdminLevel Level
        {
            get { return this.level; }
            set
            {
                this.level = value;

                if (!this.logged_in)
                    return;

                UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.UpdateUserStatus(this));
                this.SendPacket(ChatPacketHelpers.OpChange(this));

                if (CallistoServer.Linker.IsLinking)
                    CallistoServer.Linker.SendPacket(ChatPacketHelpers.UpdateUserStatus(this));
            }
        }

        public bool IsLocalHost { get { return this.local_host; } }
        public bool IsLinked { get { return false; } }

        public ushort Vroom
        {
            get { return this.vroom; }
            set
            {
                if (!this.logged_in)
                {
                    this.vroom = value;
                    return;
                }

                if (!ServerEvents.OnVroomJoinCheck(this, value))
                    return;

                ServerEvents.OnVroomPart(this);
                this.logged_in = false;
                this.ShowPart();
                this.vroom = value;
                this.ShowJoin();
                this.logged_in = true;

                if (this.avatar != null)
                    UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.Avatar(this));
                if (!String.IsNullOrEmpty(this.personal_message))
                    UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.PersonalMessage(this));
                if (this.font != null)
                    UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.CustomFont(this));

                UserPool.SendUserlistToUser(this);
                UserPool.SendAvatars(this);
                UserPool.SendCustomFonts(this);
                ServerEvents.OnVroomJoin(this);
            }
        }

        public string[] CustomClientTags { get { return this.custom_tags.ToArray(); } }

        /// <summary>
        /// The next logged-in chat client after this one, then the web users.
        /// </summary>
        public ICallisto.IUser NextUser
        {
            get
            {
                foreach (UserObject u in UserPool.Pool)
                    if (u.Connected && u.logged_in && u.id > this.id)
                        return u;

                foreach (WebUser u in WebPool.Pool)
                    if (u.InUse && u.LoggedIn)
                        return u;

                return null;
            }
        }

        /// <summary>
        /// Null or empty clears the avatar.
        /// </summary>
        public byte[] Avatar
        {
            get { return this.avatar; }
            set
            {
                this.avatar = (value == null || value.Length == 0) ? null : value;

                if (this.logged_in)
                    this.BroadcastWithLink(this.avatar != null ? ChatPacketHelpers.Avatar(this) : ChatPacketHelpers.AvatarCleared(this));
            }
        }

        public ushort FileCount { get { return this.file_count; } }
        public bool Browsable { get { return this.browsable; } }
        public bool FastPing { get { return this.fastping; } }

        /// <summary>
        /// Lower levels do not list a cloaked user, so they see it part when it cloaks and join
        /// when it uncloaks.
        /// </summary>
        public bool Cloaked
        {
            get { return this.cloaked; }
            set
            {
                if (value == this.cloaked)
                    return;

                if (this.logged_in && value)
                    UserPool.BroadcastToLower(this, ChatPacketHelpers.Part(this));

                this.cloaked = value;

                if (this.logged_in && !value)
                    UserPool.BroadcastToLower(this, ChatPacketHelpers.Join(this));
            }
        }

        public byte Age
        {
            get { return this.age; }
            set { this.age = value; if (this.logged_in) this.BroadcastWithLink(ChatPacketHelpers.UpdateUserStatus(this)); }
        }

        public byte Sex
        {
            get { return this.sex; }
            set { this.sex = value; if (this.logged_in) this.BroadcastWithLink(ChatPacketHelpers.UpdateUserStatus(this)); }
        }

        public byte Country { get { return this.country; } }
        public string Region { get { return this.region; } }

        public string PersonalMessage
        {
            get { return this.personal_message; }
            set
            {
                this.personal_message = value ?? String.Empty;

                if (this.logged_in)
                    this.BroadcastWithLink(ChatPacketHelpers.PersonalMessage(this));
            }
        }

        public ICallisto.IAresFont Font
        {
            get { return this.font; }
            set
            {
                this.font = (value == null) ? null : (value as ICallisto.AresFont ?? new ICallisto.AresFont(value.Size, value.Name));

                if (this.logged_in && this.font != null)
                    UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.CustomFont(this));
            }
        }

        public string[] IgnoreList { get { return this.ignores.ToArray(); } }
        public Dictionary<string, object> CustomData { get { return this.custom_data_manager.GetData; } }

        public void SendPrint(string text)
        {
            this.SendPacket(ChatPacketHelpers.NoSuch(text));
        }

        public void SendText(string text)
        {
            this.BroadcastWithLink(ChatPacketHelpers.Public(this.name, text));
            WebPool.BroadcastPublic(this, text);
        }

        public void SendEmote(string text)
        {
            this.BroadcastWithLink(ChatPacketHelpers.Emote(this.name, text));
            WebPool.BroadcastEmote(this, text);
        }

        public void SendPM(string name, string text)
        {
            this.SendPacket(ChatPacketHelpers.Private(name, text));
        }

        public void SetTopic(string text)
        {
            this.SendPacket(ChatPacketHelpers.TopicFirst(text));
        }

        public void UpdateURL(string address, string text)
        {
            this.SendPacket(ChatPacketHelpers.Url(address, text));
        }

        public void Redirect(string hashlink)
        {
            ChannelObject c = HashlinkHelpers.DecodeHashlink(hashlink);

            if (c != null)
                this.SendPacket(ChatPacketHelpers.Redirect(c));
        }

        public void Ban()
        {
            BanManager.AddBan(this);
            this.Disconnect();
        }

        /// <summary>
        /// Fetched on its own thread; a failed download changes nothing.
        /// </summary>
        public void DownloadAvatar(string address)
        {
            new Thread(() =>
            {
                try { this.pending_avatar = new WebClient().DownloadData(address); }
                catch { }
            }).Start();
        }

        /// <summary>
        /// Back to the avatar the client itself sent.
        /// </summary>
        public void RestoreAvatar()
        {
            this.Avatar = this.avatar_org;
        }

        public void SendCustomClientData(string ident, string sender, byte[] data)
        {
            this.SendPacket(ChatPacketHelpers.CustomData(sender, ident, data));
        }
    }
}
