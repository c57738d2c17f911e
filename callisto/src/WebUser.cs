/*
 * Represents one browser chat client connected over WebSocket and exposes it to the server and
 * plugins through IUser. Bytes read by Receive collect in DataHeap. LoadProtocol consumes the
 * handshake headers from it. After that, NextMessage pulls one framed text message at a time,
 * using the 0x00…0xFF framing when OldProto is set and masked frames otherwise. Outgoing packets
 * are queued by QueuePacket and written only when Send runs. Room changes, renames and disconnects
 * announce the user's part and join to regular users through UserPool, to web users through
 * WebPool and, for room 0, to a linked server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using ICallisto;

namespace callisto
{
    class WebUser : IUser
    {
        /// <summary>
        /// Leaves Socket null, so InUse reports the slot as free.
        /// </summary>
        internal WebUser()
        {
            this.Socket = null;
        }

        /// <summary>
        /// Takes over a connection whose first bytes were already read into userobj.data_in; they
        /// are copied into DataHeap so the handshake parse sees them. The remote endpoint is cast
        /// to IPEndPoint, which holds for IP sockets. last_text_packet starts at the join time, so
        /// the first post is rate-checked against it.
        /// </summary>
        internal WebUser(UserObject userobj, int id, uint time)
        {
            this.Id = id;
            this.Socket = userobj.socket;
            this.Key = string.Empty;
            this.DataHeap = new WebDataHeap();
            this.DataHeap.AddRange(userobj.data_in.ToArray());
            this.Health = 0;
            this.Expired = false;
            this.Key1 = string.Empty;
            this.Key2 = string.Empty;
            this.KeyData = new byte[0];
            this.OldProto = false;
            this.Host = string.Empty;
            this.Origin = string.Empty;
            this.Time = time;
            this.ProtoConnected = false;
            this.ExternalIP = ((IPEndPoint)(this.Socket.RemoteEndPoint)).Address;
            this.LoggedIn = false;
            this.Age = 0;
            this.last_text_packet = time;
        }

        /// <summary>
        /// Set by PopulateCredentials from the first 16 bytes of the login arguments; Guid holds
        /// the same bytes as base64.
        /// </summary>
        internal Guid raw_guid;
        internal int captcha_attempts = 0;
        internal int captcha_answer = 0;
        internal bool has_captched = false;
        internal uint session_start_time = 0;
        internal bool session_text_received = false;

        /// <summary>
        /// Tags are kept in arrival order, duplicates included, and read back through
        /// CustomClientTags.
        /// </summary>
        internal void AddClientTag(string str)
        {
            this.client_tags.Add(str);
        }

        /// <summary>
        /// Start of the current rate window in IsFlooding; it moves only when a post arrives more
        /// than one time unit after it.
        /// </summary>
        private uint last_text_packet;
        internal string name = string.Empty;

        /// <summary>
        /// Set once LoadProtocol has read the blank line of an old-style handshake; while set,
        /// LoadProtocol waits for the eight raw key bytes instead of parsing lines.
        /// </summary>
        private bool pending_keydata = false;

        /// <summary>
        /// Expects 32 hex digits followed by the name, and each pair of digits becomes one Guid
        /// byte in order. "00112233445566778899AABBCCDDEEFFbob" gives bytes 0x00, 0x11, … 0xFF and
        /// the raw name "bob". Fewer than 32 characters makes Substring throw, and a non-hex pair
        /// makes byte.Parse throw. Guid(byte[]) and ToByteArray give back the same 16 bytes, so the
        /// base64 Guid string is 24 characters.
        /// </summary>
        internal void PopulateCredentials(string args)
        {
            byte[] b = new byte[16];
            for (int ib = 0; ib < b.Length; ib++)
                b[ib] = byte.Parse(args.Substring(ib * 2, 2), System.Globalization.NumberStyles.HexNumber);
            Guid g = new Guid(b);
            this.raw_guid = g;
            this.Guid = Convert.ToBase64String(g.ToByteArray());
            this.name = args.Substring(32);
            // The name is formatted before OrgName copies it, so OrgName holds the formatted name,
            // not the raw text after the digits.
            Helpers.FormatUsername(this);
            this.OrgName = this.name;
        }

        /// <summary>
        /// Packets wait in bytes_out until Send runs; nothing is written to the socket here.
        /// </summary>
        internal void QueuePacket(byte[] packet)
        {
            this.bytes_out.Add(packet);
        }

        /// <summary>
        /// True when more than 16384 bytes sit unparsed in DataHeap; the check itself drops
        /// nothing.
        /// </summary>
        internal bool HasOverflowed
        {
            get
            {
                return this.DataHeap.Count > 16384;
            }
        }

        /// <summary>
        /// Null means no complete message is buffered yet, or a frame was consumed without yielding
        /// text.
        /// </summary>
        internal string NextMessage
        {
            get
            {
                return this.OldProto ? this.CheckPacketOld() : this.CheckPacketNew();
            }
        }

        /// <summary>
        /// Backs CustomData; the dictionary comes straight from GetData.
        /// </summary>
        internal CallistoCustomDataManager custom_data_manager = new CallistoCustomDataManager();
        //: IUser methods here

        #region " Custom Data "

        public void SendCustomClientData(string key, string value, byte[] bytes)
        {
        }

        public Dictionary<string, object> CustomData
        {
            get { return this.custom_data_manager.GetData; }
        }

        #endregion

        /// <summary>
        /// The ban is recorded before the socket is closed, and the public Disconnect announces the
        /// part to others.
        /// </summary>
        public void Ban()
        {
            BanManager.AddBan(this);
            this.Disconnect();
        }

        public void SetTopic(string text)
        {
            this.QueuePacket(WebPackets.TopicFirstTo(this, text));
        }

        public void Redirect(string hashlink)
        {

        }

        public void SendPrint(string text)
        {
            this.QueuePacket(WebPackets.NoSuchTo(this, text));
        }

        /// <summary>
        /// Sends the same public line three ways: to regular users in this room through UserPool,
        /// to web users through WebPool, and to the linked server only when the user is in room 0
        /// and a link is up.
        /// </summary>
        public void SendText(string text)
        {
            UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.Public(this.name, text));

            WebPool.BroadcastPublic(this, text);
            if (this.vroom == 0)
            {
                if (CallistoServer.Linker.IsLinking)
                {
                    CallistoServer.Linker.SendPacket(ChatPacketHelpers.Public(this.name, text));
                }
            }
        }

        /// <summary>
        /// Mirrors SendText with an emote packet, following the same three routes and the same room
        /// 0 rule for the link.
        /// </summary>
        public void SendEmote(string text)
        {
            UserPool.BroadcastToVroom(this.vroom, ChatPacketHelpers.Emote(this.name, text));

            WebPool.BroadcastEmote(this, text);
            if (this.vroom == 0)
            {
                if (CallistoServer.Linker.IsLinking)
                {
                    CallistoServer.Linker.SendPacket(ChatPacketHelpers.Emote(this.name, text));
                }
            }
        }

        public void UpdateURL(string url, string tag)
        {
            this.QueuePacket(WebPackets.UrlTo(this, url, tag));
        }

        /// <summary>
        /// Runs the non-ghost path, so a logged-in user's part is counted and announced.
        /// </summary>
        public void Disconnect()
        {
            this.Disconnect(false);
        }

        public void DownloadAvatar(string url)
        {
        }

        public void RestoreAvatar()
        {
        }

        /// <summary>
        /// recent_posts holds the newest posts first, at most four after each IsFlooding call;
        /// text_packet_counter counts posts in the current rate window.
        /// </summary>
        private List<string> client_tags = new List<string>();
        private List<string> recent_posts = new List<string>();
        private int text_packet_counter = 0;

        /// <summary>
        /// Walks WebPool.Pool in its own order and returns the first in-use, logged-in web user
        /// whose Id is greater than this one's, or null. The result is the next higher Id only if
        /// the pool is ordered by Id. Users in the middle of a room change or rename have LoggedIn
        /// false and are skipped.
        /// </summary>
        public IUser NextUser
        {
            get
            {
                foreach (WebUser u in WebPool.Pool)
                    if (u.InUse)
                        if (u.LoggedIn)
                            if (u.Id > this.Id)
                                return u;
                return null;
            }
        }

        //: IUser members

        public IPAddress ExternalIP { get; private set; }
        public int Id { get; private set; }
        public byte Country
        {
            get { return 0; }
        }
        public bool Browsable
        {
            get { return false; }
        }
        public bool IsLocalHost { get { return false; } }
        public bool IsLinked { get { return false; } }
        /// <summary>
        /// Same address as ExternalIP; no separate local address is kept.
        /// </summary>
        public IPAddress LocalIP
        {
            get { return this.ExternalIP; }
        }
        public bool FastPing { get { return false; } }
        public string Guid { get; private set; }
        public ushort FileCount { get { return 0; } }
        public string OrgName { get; private set; }
        public ushort Port { get { return 0; } }
        public string Version { get { return "ib0t web user"; } }
        public string Region { get { return string.Empty; } }
        public string[] IgnoreList { get { return new string[0]; } }
        /// <summary>
        /// Returns a new array, so callers cannot change client_tags through it.
        /// </summary>
        public string[] CustomClientTags { get { return this.client_tags.ToArray(); } }
        public AdminLevel Level { get { return AdminLevel.USER; } set { } }
        /// <summary>
        /// Before login the value is stored with no checks or broadcasts. After login the move
        /// happens only if OnVroomJoinCheck allows it; when it refuses, vroom keeps its old value
        /// and nothing is sent.
        /// </summary>
        public ushort Vroom
        {
            get { return this.vroom; }
            set
            {
                if (!this.LoggedIn)
                {
                    this.vroom = value;
                    return;
                }

                if (ServerEvents.OnVroomJoinCheck(this, value))
                {
                    // The part is raised while vroom still names the old room, so handlers and the
                    // part broadcasts below see the room being left.
                    ServerEvents.OnVroomPart(this);

                    // LoggedIn stays false from the part until the join is fully broadcast, so
                    // NextUser skips this user during the move.
                    this.LoggedIn = false;
                    LinkedUserObject luo = null;

                    if (CallistoServer.Linker.IsLinking)
                    {
                        luo = CallistoServer.Linker.linked_users.Find(u => u.name == this.name);
                        if (this.vroom == 0) CallistoServer.Linker.SendPacket(WebPackets.AresPart(this));
                    }

                    // In room 0 a linked-server user with the same name may exist. Instead of
                    // announcing a part, that user is made visible again and its update is
                    // broadcast, so the name stays listed.
                    if (luo != null && this.vroom == 0)
                    {
                        luo.visible = true;
                        UserPool.BroadcastToVroom(0, LinkPacketHelpers.Update(luo));

                        WebPool.BroadcastAresUpdate(luo);
                    }
                    else
                    {
                        UserPool.BroadcastToVroom(this.vroom, WebPackets.AresPart(this));

                        WebPool.BroadcastAresPart(this);
                    }

                    // From here on vroom is the new room, so the join, avatar and message
                    // broadcasts target it.
                    this.vroom = value;
                    luo = null;

                    if (CallistoServer.Linker.IsLinking)
                    {
                        luo = CallistoServer.Linker.linked_users.Find(u => u.name == this.name);
                        if (this.vroom == 0)
                        {
                            CallistoServer.Linker.SendPacket(WebPackets.AresJoin(this, true));
                            CallistoServer.Linker.SendPacket(WebPackets.AresAvatar(this));
                            CallistoServer.Linker.SendPacket(WebPackets.AresPersonalMessage(this));
                        }
                    }

                    // Reverse of the part case: the same-named linked user is hidden and this
                    // user's update replaces it in room 0, so the name is not listed twice.
                    if (luo != null && this.vroom == 0)
                    {
                        luo.visible = false;
                        UserPool.BroadcastToVroom(0, WebPackets.AresUpdateUser(this));

                        WebPool.BroadcastAresUpdate(this);
                    }
                    else
                    {
                        UserPool.BroadcastToVroom(this.vroom, WebPackets.AresJoin(this));

                        WebPool.BroadcastAresJoin(this);
                    }

                    // this.Vroom and this.vroom are the same value here; the getter only returns
                    // the field.
                    UserPool.BroadcastToVroom(this.Vroom, WebPackets.AresAvatar(this));
                    UserPool.BroadcastToVroom(this.Vroom, WebPackets.AresPersonalMessage(this));

                    this.LoggedIn = true;

                    // The joining user then gets its acknowledgement, the new room's user list and
                    // the fonts, and only after that is OnVroomJoin raised.
                    this.QueuePacket(WebPackets.AckTo(this, this.Name));
                    WebPool.SendUserlistToUser(this);
                    WebPool.SendFontsToUser(this);

                    ServerEvents.OnVroomJoin(this);
                }
            }
        }

        public IAresFont Font { get { return null; } set { } }

        public byte Age { get { return 0; } set { } }
        public byte Sex { get { return 0; } set { } }
        public bool Cloaked { get { return false; } set { } }

        /// <summary>
        /// The setter repeats the Vroom part-and-join sequence around the rename, in the current
        /// room, without a join check or join event.
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set
            {

                // Before login the name is only formatted, with nothing announced.
                if (!this.LoggedIn)
                {
                    Helpers.FormatUsername(this, value);
                    return;
                }

                // The part below is announced under the old name. FormatUsername later changes
                // this.name, and the same-named linked user is then looked up again under the new
                // name.
                this.LoggedIn = false;
                LinkedUserObject luo = null;

                if (CallistoServer.Linker.IsLinking)
                {
                    luo = CallistoServer.Linker.linked_users.Find(u => u.name == this.name);
                    if (this.vroom == 0) CallistoServer.Linker.SendPacket(WebPackets.AresPart(this));
                }

                if (luo != null && this.vroom == 0)
                {
                    luo.visible = true;
                    UserPool.BroadcastToVroom(0, LinkPacketHelpers.Update(luo));

                    WebPool.BroadcastAresUpdate(luo);
                }
                else
                {
                    UserPool.BroadcastToVroom(this.vroom, WebPackets.AresPart(this));

                    WebPool.BroadcastAresPart(this);
                }

                Helpers.FormatUsername(this, value);
                luo = null;

                if (CallistoServer.Linker.IsLinking)
                {
                    luo = CallistoServer.Linker.linked_users.Find(u => u.name == this.name);
                    if (this.vroom == 0)
                    {
                        CallistoServer.Linker.SendPacket(WebPackets.AresJoin(this, true));
                        CallistoServer.Linker.SendPacket(WebPackets.AresAvatar(this));
                        CallistoServer.Linker.SendPacket(WebPackets.AresPersonalMessage(this));
                    }
                }

                if (luo != null && this.vroom == 0)
                {
                    luo.visible = false;
                    UserPool.BroadcastToVroom(0, WebPackets.AresUpdateUser(this));

                    WebPool.BroadcastAresUpdate(this);
                }
                else
                {
                    UserPool.BroadcastToVroom(this.vroom, WebPackets.AresJoin(this));

                    WebPool.BroadcastAresJoin(this);
                }

                UserPool.BroadcastToVroom(this.Vroom, WebPackets.AresAvatar(this));
                UserPool.BroadcastToVroom(this.Vroom, WebPackets.AresPersonalMessage(this));

                this.LoggedIn = true;

                this.QueuePacket(WebPackets.AckTo(this, this.Name));
                WebPool.SendUserlistToUser(this);
                WebPool.SendFontsToUser(this);
            }
        }

        public string PersonalMessage { get { return "ib0t web user"; } set { } }

        /// <summary>
        /// Every web user shows the same bundled image; the setter ignores the value.
        /// </summary>
        public byte[] Avatar { get { return callisto.Properties.Resources.web; } set { } }

        public void SendPM(string name, string text)
        {

        }

        #region " Internal code "

        /// <summary>
        /// Key holds the Sec-WebSocket-Key header value. Key1, Key2 and KeyData hold the two
        /// old-style keys and the eight bytes that follow that handshake.
        /// </summary>
        internal string Key { get; set; }
        internal System.Net.Sockets.Socket Socket { get; set; }
        internal WebDataHeap DataHeap { get; set; }
        internal int Health { get; set; }
        internal bool Expired { get; set; }
        internal string Key1 { get; set; }
        internal string Key2 { get; set; }
        internal byte[] KeyData { get; set; }
        /// <summary>
        /// Chooses the framing NextMessage reads; LoadProtocol sets it when a Sec-WebSocket-Key1
        /// header was seen.
        /// </summary>
        internal bool OldProto { get; set; }
        internal string Host { get; set; }
        internal string Origin { get; set; }
        internal uint Time { get; set; }
        internal bool ProtoConnected { get; set; }
        internal bool LoggedIn { get; set; }

        /// <summary>
        /// A slot counts as in use only while it has a socket; both Disconnect overloads end with
        /// Socket null.
        /// </summary>
        internal bool InUse
        {
            get
            {
                return (this.Socket != null);
            }
        }
        /// <summary>
        /// With ghost true the socket is closed and the buffers cleared, but no part is counted,
        /// announced or raised. Queued packets are flushed first with Send. Disconnect, Shutdown
        /// and Close are then each tried on their own, so one failing does not skip the rest.
        /// </summary>
        internal void Disconnect(bool ghost)
        {
            if (this.Socket != null)
            {
                this.Send();
                try
                {
                    this.Socket.Disconnect(false);
                }
                catch { }
                try
                {
                    this.Socket.Shutdown(SocketShutdown.Both);
                }
                catch { }
                try
                {
                    this.Socket.Close();
                }
                catch { }
            }
            // Socket and Expired are set even when Socket was already null, so a second call skips
            // the close steps.
            this.Socket = null;
            this.Expired = true;

            // LoggedIn is cleared before OnPart and the broadcasts, so NextUser already leaves
            // this user out.
            if (this.LoggedIn && !ghost)
            {
                CallistoPluginStats.part_count++;

                LinkedUserObject luo = null;

                if (CallistoServer.Linker.IsLinking)
                {
                    luo = CallistoServer.Linker.linked_users.Find(u => u.name == this.name);
                }

                this.LoggedIn = false;

                ServerEvents.OnPart(this);

                // A same-named linked user in room 0 is shown again instead of a part being
                // announced, as in the Vroom setter.
                if (luo != null && this.vroom == 0)
                {
                    luo.visible = true;
                    UserPool.BroadcastToVroom(this.vroom, LinkPacketHelpers.Update(luo));

                    WebPool.BroadcastAresUpdate(luo);
                }
                else
                {
                    UserPool.BroadcastToVroom(this.vroom, WebPackets.AresPart(this));

                    WebPool.BroadcastAresPart(this);
                }

                UserPool.RemoveIgnoredUser(this.Name);

                // The part reaches the linked server only from room 0, the only room relayed over
                // the link.
                if (this.vroom == 0)
                {
                    if (CallistoServer.Linker.IsLinking) CallistoServer.Linker.SendPacket(WebPackets.AresPart(this));
                }
            }

            // Buffers are cleared on both paths, so anything the Send above could not write is
            // dropped.
            this.DataHeap.Clear();
            this.bytes_out.Clear();
        }

        /// <summary>
        /// Announces a logged-in user's part like the non-ghost Disconnect path, but leaves the
        /// socket, Expired and the buffers untouched. For a same-named linked user in room 0 it
        /// broadcasts a UserListItem rather than an Update, and OnPart fires after the broadcasts
        /// rather than before.
        /// </summary>
        internal void ShowUserParting()
        {
            if (this.LoggedIn)
            {
                CallistoPluginStats.part_count++;

                LinkedUserObject luo = null;

                if (CallistoServer.Linker.IsLinking)
                {
                    luo = CallistoServer.Linker.linked_users.Find(u => u.name == this.name);
                }

                this.LoggedIn = false;

                if (luo != null && this.vroom == 0)
                {
                    luo.visible = true;
                    UserPool.BroadcastToVroom(this.vroom, LinkPacketHelpers.UserListItem(luo));

                    WebPool.BroadcastAresUpdate(luo);
                }
                else
                {
                    UserPool.BroadcastToVroom(this.vroom, WebPackets.AresPart(this));

                    WebPool.BroadcastAresPart(this);
                }

                ServerEvents.OnPart(this);

                UserPool.RemoveIgnoredUser(this.Name);

                if (this.vroom == 0)
                {
                    if (CallistoServer.Linker.IsLinking) CallistoServer.Linker.SendPacket(WebPackets.AresPart(this));
                }
            }
        }


        internal void Receive()
        {
            // Asks for no more than the socket reports as already waiting, capped at the 8192-byte
            // buffer.
            byte[] bytes = new byte[8192];
            SocketError e = SocketError.Success;
            int r = 0;
            try
            {
                // Exceptions are swallowed; r stays 0 and the failure is handled as an empty read
                // below.
                r = this.Socket.Receive(bytes, 0, Math.Min(this.Socket.Available, bytes.Length), SocketFlags.None, out e);
            }


            catch { }

            // Any data resets Health, and so does a WouldBlock result. Any other empty read adds
            // one. Because the test uses the old value, the seventh such read in a row (Health 6 >
            // 5) sets Expired.
            if (r > 0)
            {
                this.Health = 0;
                bytes = bytes.Take(r).ToArray();
                this.DataHeap.AddRange(bytes);
            }
            else
            {
                if (e == SocketError.WouldBlock)
                    this.Health = 0;
                else
                    if (this.Health++ > 5)
                        this.Expired = true;
            }
        }

        /// <summary>
        /// Returns true once the handshake is complete. For the newer handshake that is when the
        /// blank line ending the headers is read; for the older one it is on a later call, once
        /// eight key bytes are buffered. False means more data is needed. Lines already consumed
        /// are not seen again, so header values must persist between calls.
        /// </summary>
        internal bool LoadProtocol()
        {
            if (this.pending_keydata)
            {
                if (this.DataHeap.Count >= 8)
                {
                    this.KeyData = this.DataHeap.GetRange(0, 8).ToArray();
                    this.DataHeap.RemoveRange(0, 8);
                    return true;
                }
            }
            else
            {
                // Header names match case-insensitively through ToUpper on a copy, while the value
                // is cut from the original line and keeps its case; only one space after the colon
                // is removed.
                while (this.DataHeap.CanTakeLine)
                {
                    // Each line leaves DataHeap as it is taken; lines with no matching header are
                    // dropped.
                    string line = this.DataHeap.TakeLine();
                    string pline = line.ToUpper();
                    // The Key and Key1 prefixes differ at the 18th character (':' against '1'), so
                    // the order of these checks does not matter.
                    if (pline.StartsWith("SEC-WEBSOCKET-KEY:"))
                    {
                        // 18 is the length of "SEC-WEBSOCKET-KEY:"; each Substring count below
                        // matches its own prefix the same way.
                        line = line.Substring(18);
                        if (line.StartsWith(" ")) line = line.Substring(1);
                        this.Key = line;
                    }
                    else if (pline.StartsWith("SEC-WEBSOCKET-KEY1:"))
                    {
                        line = line.Substring(19);
                        if (line.StartsWith(" ")) line = line.Substring(1);
                        this.Key1 = line;
                    }
                    else if (pline.StartsWith("SEC-WEBSOCKET-KEY2:"))
                    {
                        line = line.Substring(19);
                        if (line.StartsWith(" ")) line = line.Substring(1);
                        this.Key2 = line;
                    }
                    else if (pline.StartsWith("HOST:"))
                    {
                        line = line.Substring(5);
                        if (line.StartsWith(" ")) line = line.Substring(1);
                        this.Host = line;
                    }
                    else if (pline.StartsWith("ORIGIN:"))
                    {
                        line = line.Substring(7);
                        if (line.StartsWith(" ")) line = line.Substring(1);
                        this.Origin = line;
                    }
                    else if (line.Trim() == string.Empty)
                    {
                        // A blank line ends the headers. With Key1 present the older handshake is
                        // assumed. Otherwise it returns at once, leaving any bytes after the blank
                        // line in DataHeap for NextMessage.
                        if (this.Key1.Length > 0)
                        {
                            this.pending_keydata = true;
                            this.OldProto = true;
                            // The eight key bytes follow the blank line; the next call takes them
                            // whole, not as a line.
                            break;
                        }
                        else
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Outgoing packets in FIFO order; Send removes them from the front.
        /// </summary>
        private List<byte[]> bytes_out = new List<byte[]>();

        /// <summary>
        /// Current room; room 0 is the only room whose traffic is passed to the linked server.
        /// </summary>
        private ushort vroom = 0;

        /// <summary>
        /// Writes queued packets in order until the queue empties, the socket takes only part of
        /// one, or a send throws. If a send throws, the packet stays queued for the next call. With
        /// Socket null the throw is caught and nothing is sent.
        /// </summary>
        internal void Send()
        {
            while (this.bytes_out.Count > 0)
            {
                try
                {
                    int sent = this.Socket.Send(this.bytes_out[0]);
                    // A send may take only part of a packet; the rest goes first on the next call.
                    if (sent < this.bytes_out[0].Length)
                    {
                        this.bytes_out[0] = this.bytes_out[0].Skip(sent).ToArray();
                        return;
                    }
                    this.bytes_out.RemoveAt(0);
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Old framing: a leading byte, the UTF-8 text, then 0xFF. For bytes 00 'h' 'i' FF, iNext
        /// is 3, bytes 1..2 give "hi" and four bytes are removed. The leading byte is skipped
        /// without being checked. When 0xFF comes first (iNext 0) or is absent, nothing is consumed
        /// and null is returned.
        /// </summary>
        private string CheckPacketOld()
        {
            if (this.DataHeap.Count >= 2)
            {
                int iNext = this.DataHeap.IndexOf(0xFF);
                if (iNext > 0)
                {
                    byte[] buffer = this.DataHeap.GetRange(1, iNext - 1).ToArray();
                    this.DataHeap.RemoveRange(0, iNext + 1);
                    return Encoding.UTF8.GetString(buffer);
                }
            }
            return null;
        }

        /// <summary>
        /// New framing: byte 0 holds the flags and opcode, byte 1 the 7-bit length, and a 4-byte
        /// mask is always taken to follow the length. The minimum of 6 covers the two header bytes
        /// plus the mask.
        /// </summary>
        private string CheckPacketNew()
        {
            if (this.DataHeap.Count >= 6)
            {
                int n = this.DataHeap.Count;
                byte b1 = this.DataHeap[0];
                int iLength = this.DataHeap[1] & 127;
                // 126 means a 16-bit big-endian length in bytes 2-3, reversed into the order
                // BitConverter reads on a little-endian machine. A 300-byte payload arrives as
                // 0x81 0xFE 0x01 0x2C, so the frame needs 2+2+4+300 = 308 bytes before anything is
                // removed.
                if (iLength == 126)
                {
                    if (n < 8) return null;
                    byte[] helper = this.DataHeap.GetRange(2, 2).ToArray();
                    Array.Reverse(helper);
                    iLength = BitConverter.ToUInt16(helper, 0);
                    if (n < 8 + iLength) return null;
                    this.DataHeap.RemoveRange(0, 2 + 2);
                }
                else if (iLength == 127)
                {
                    // 127 means a 64-bit length in bytes 2-9. Lengths above int.MaxValue - 14 end
                    // the connection, which keeps 14 + iLength within int range.
                    if (n < 14) return null;
                    byte[] helper = this.DataHeap.GetRange(2, 8).ToArray();
                    Array.Reverse(helper);
                    ulong lLength = BitConverter.ToUInt64(helper, 0);
                    if (lLength > (ulong)(int.MaxValue - 14))
                    {
                        this.Expired = true;
                        return null;
                    }
                    iLength = (int)lLength;
                    if (n < 14 + iLength) return null;
                    this.DataHeap.RemoveRange(0, 2 + 8);
                }
                else
                {
                    // Short form: the length is byte 1 itself, so a 5-byte payload needs 2 + 4 + 5
                    // = 11 bytes.
                    if (n < 6 + iLength) return null;
                    this.DataHeap.RemoveRange(0, 2);
                }
                // Only the length header has been removed at this point, so the heap now starts
                // with the mask.
                if (this.DataHeap.Count >= iLength + 4)
                {
                    byte[] mask = this.DataHeap.GetRange(0, 4).ToArray();
                    byte[] data = this.DataHeap.GetRange(4, iLength).ToArray();
                    this.DataHeap.RemoveRange(0, iLength + 4);
                    // Unmasking XORs each payload byte with mask byte i mod 4.
                    for (int ib = 0; ib < data.Length; ib++)
                        data[ib] ^= mask[ib % 4];
                    // The whole first byte is compared, so only final frames count. 0x88 (close)
                    // expires the user and 0x81 (final text) returns the text. Every other frame,
                    // including continuation, binary, ping and non-final text, is consumed and
                    // returns null.
                    switch (b1)
                    {
                        case 0x88: // close
                            this.Expired = true;
                            return null;
                        case 0x81: // utf-8
                            return Encoding.UTF8.GetString(data);
                        default:
                            return null;
                    }
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Returns true when Helpers.IsTextFlood says so, when the last four posts are identical,
        /// or when this is the fourth post inside one rate window. An early true from IsTextFlood
        /// leaves the post out of recent_posts.
        /// </summary>
        public bool IsFlooding(string text, uint time)
        {
            if (Helpers.IsTextFlood(this))
                return true;

            // Newest first. When a fifth entry lands, the oldest is dropped and the remaining four
            // are compared, so the check first runs on the fifth post and then on every post after
            // it.
            this.recent_posts.Insert(0, text);
            if (this.recent_posts.Count == 5)
            {
                this.recent_posts.RemoveAt(4);
                if (this.recent_posts.TrueForAll(str => str == this.recent_posts[0]))
                    return true;
            }

            // A post more than one time unit after last_text_packet opens a new window. With the
            // window at 100, posts at 101 count 1, 2, 3, and the fourth at 101 returns true; a
            // post at 102 resets the count. The window start moves only on a reset.
            if (time > (this.last_text_packet + 1))
            {
                this.last_text_packet = time;
                this.text_packet_counter = 0;
                return false;
            }
            return (++this.text_packet_counter > 3);
        }
    }
}
