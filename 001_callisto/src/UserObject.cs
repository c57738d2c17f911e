using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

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

        public UserObject()
        {
        }

        public UserObject(Socket so, ushort id, uint time)
        {
            this.socket = so; this.id = id; this.spawn_time = time; this.last_update_time = time;
            this.external_ip = ((IPEndPoint)so.RemoteEndPoint).Address; so.Blocking = false;
        }
        List<byte[]> tmp_out = new List<byte[]>();

        public bool Connected { get { return this.socket != null; } }

        public bool IsHTML5 { get { return data_in.Count >= 4 && data_in[0] == 71 && data_in[1] == 69 && data_in[2] == 84; } }

        public AresPacket NextPacket { get {
            if (IsHTML5 || data_in.Count < 3) return null; ushort size = BitConverter.ToUInt16(data_in.ToArray(), 0);
            if (data_in.Count < size + 3) return null;
            var p = new AresPacket { Size = size, Msg = (ICallisto.ProtoMessage)data_in[2], Packet = data_in.GetRange(3, size).ToArray() };
            data_in.RemoveRange(0, size + 3); return p; } }

        public void SendPacket(byte[] packet) { tmp_out.Add(packet); }
        public void DispatchOutbound() { try { while (tmp_out.Count > 0) { socket.Send(tmp_out[0]); tmp_out.RemoveAt(0); } } catch { } }
        public void ReceiveInbound() { byte[] b = new byte[8192]; SocketError e; int r = 0; try { r = socket.Receive(b, 0, b.Length, SocketFlags.None, out e); } catch { e = SocketError.SocketError; }
            if (r > 0) data_in.AddRange(b.Take(r)); else if (e != SocketError.WouldBlock) receive_fails++; }
        public void Disconnect() { this.Disconnect(false); }
        public void Disconnect(bool ghost) { DispatchOutbound(); try { socket.Close(); } catch { } socket = null;
            if (logged_in && !ghost) { logged_in = false; ServerEvents.OnPart(this); UserPool.BroadcastToVroom(vroom, ChatPacketHelpers.Part(this)); WebPool.BroadcastAresPart(this); }
            logged_in = false; data_in.Clear(); tmp_out.Clear(); }
        public void ShowUserParting() { throw new NotImplementedException(); }
        public void Destroy() { try { socket.Close(); } catch { } socket = null; }
        public void SendPluginPM(string sender, string text) { throw new NotImplementedException(); }

        public string Name { get { return this.name; } set { throw new NotImplementedException(); } }
        public string OrgName { get { return this.org_name; } }
        public int Id { get { return this.id; } }
        public string Guid { get { return Convert.ToBase64String(this.guid.ToByteArray()); } }
        public IPAddress ExternalIP { get { return this.external_ip; } }
        public IPAddress LocalIP { get { return this.local_ip; } }
        public ushort Port { get { return this.dc_port; } }
        public string Version { get { return this.version; } }
        public ICallisto.AdminLevel Level { get { return this.level; } set { this.level = value; } }
        public bool IsLocalHost { get { return this.local_host; } }
        public bool IsLinked { get { return false; } }
        public ushort Vroom { get { return this.vroom; } set { throw new NotImplementedException(); } }
        public string[] CustomClientTags { get { return this.custom_tags.ToArray(); } }
        public ICallisto.IUser NextUser { get { return null; } }
        public byte[] Avatar { get { return this.avatar; } set { throw new NotImplementedException(); } }
        public ushort FileCount { get { return this.file_count; } }
        public bool Browsable { get { return this.browsable; } }
        public bool FastPing { get { return this.fastping; } }
        public bool Cloaked { get { return this.cloaked; } set { throw new NotImplementedException(); } }
        public byte Age { get { return this.age; } set { throw new NotImplementedException(); } }
        public byte Sex { get { return this.sex; } set { throw new NotImplementedException(); } }
        public byte Country { get { return this.country; } }
        public string Region { get { return this.region; } }
        public string PersonalMessage { get { return this.personal_message; } set { throw new NotImplementedException(); } }
        public ICallisto.IAresFont Font { get { return this.font; } set { throw new NotImplementedException(); } }
        public string[] IgnoreList { get { return this.ignores.ToArray(); } }
        public Dictionary<string, object> CustomData { get { return this.custom_data_manager.GetData; } }

        public void SendPrint(string text) { SendPacket(ChatPacketHelpers.NoSuch(text)); }
        public void SendText(string text) { throw new NotImplementedException(); }
        public void SendEmote(string text) { throw new NotImplementedException(); }
        public void SendPM(string name, string text) { throw new NotImplementedException(); }
        public void SetTopic(string text) { throw new NotImplementedException(); }
        public void UpdateURL(string address, string text) { throw new NotImplementedException(); }
        public void Redirect(string hashlink) { throw new NotImplementedException(); }
        public void Ban() { throw new NotImplementedException(); }
        public void DownloadAvatar(string address) { throw new NotImplementedException(); }
        public void RestoreAvatar() { throw new NotImplementedException(); }
        public void SendCustomClientData(string ident, string sender, byte[] data) { throw new NotImplementedException(); }
    }
}
