/*
 * Represents a user on the far end of the server link as an IUser. Its fields are filled elsewhere
 * and read back through the getters. Most setters and actions leave local state unchanged and
 * instead send a ServerCommand or RelayToUser packet naming the user through
 * CallistoServer.Linker, so the linked server applies the change. Several IUser members are fixed:
 * Id is -1, FastPing, Cloaked and IsLocalHost are false, Font is null and the ignore list is
 * empty. NextUser follows this user's position in Linker.linked_users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace callisto
{
    class LinkedUserObject : ICallisto.IUser
    {
        internal CallistoCustomDataManager custom_data_manager = new CallistoCustomDataManager();
        internal string personal_message = String.Empty;
        internal bool visible = false;

        internal bool browsable;
        internal ICallisto.AdminLevel level;
        internal byte country;
        internal byte sex;
        internal byte age;
        internal ushort dc_port;
        internal ushort file_count;
        internal IPAddress local_ip;
        internal IPAddress external_ip;
        internal string region;
        internal string version;
        internal string name;
        internal byte[] avatar;
        internal IPAddress node_ip;
        internal ushort node_port;
        internal Guid guid;
        /// <summary>
        /// CustomClientTags copies this list into a new array on each read.
        /// </summary>
        internal List<string> custom_tags = new List<string>();

        public bool FastPing
        {
            get { return false; }
        }

        public bool Cloaked
        {
            get { return false; }
            set { }
        }

        public ICallisto.IAresFont Font
        {
            get { return null; }
            set { }
        }

        public string[] CustomClientTags
        {
            get { return custom_tags.ToArray(); }
        }

        public byte[] Avatar
        {
            get { return avatar; }
            // An empty array sends avatar_clear rather than an avatar with no bytes, and a null
            // value throws on Length.
            set
            { 
                if(value.Length>0)
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "avatar", value));
                else
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "avatar_clear"));
            }
        }

        public void DownloadAvatar(string avatar_address)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "avatar_download", avatar_address));
        }

        public void RestoreAvatar()
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "avatar_org"));
        }

        public void SendCustomClientData(string ident, string sender, byte[] data)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.RelayToUser(name, ChatPacketHelpers.CustomData(sender, ident, data)));
        }

        public bool IsLinked
        {
            get { return true; }
        }

        public string[] IgnoreList
        {
            get { return new string[] { }; }
        }

        public Dictionary<string, object> CustomData
        {
            get { return custom_data_manager.GetData; }
        }

        public bool IsLocalHost
        {
            get { return false; }
        }

        public bool Browsable
        {
            get { return browsable; }
        }

        /// <summary>
        /// The Level, Sex and Age setters discard their value, so these fields cannot be changed
        /// through the interface.
        /// </summary>
        public ICallisto.AdminLevel Level
        {
            get { return level; }
            set {  }
        }

        public byte Country
        {
            get { return country  ; }
        }

        public byte Sex
        {
            get { return sex; }
            set {  }
        }

        public byte Age
        {
            get { return age; }
            set {  }
        }

        public ushort Port
        {
            get { return dc_port; }
        }

        public ushort FileCount
        {
            get { return file_count; }
        }

        public int Id
        {
            get { return -1; }
        }

        /// <summary>
        /// Reads always return 0. Setting sends a vroom command with the number as decimal text and
        /// leaves no local value.
        /// </summary>
        public ushort Vroom
        {
            get { return 0; }
            set
            {
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "vroom", value.ToString()));
            }
        }

        public IPAddress LocalIP
        {
            get { return local_ip; }
        }

        public IPAddress ExternalIP
        {
            get { return external_ip; }
        }

        /// <summary>
        /// Base64 of the 16 guid bytes, which gives a 24-character string ending in "==".
        /// </summary>
        public string Guid
        {
            get { return Convert.ToBase64String(this.guid.ToByteArray()); }
        }

        public string Region
        {
            get { return region; }
        }

        public string PersonalMessage
        {
            get { return personal_message; }
            set { CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "personal_message", value)); }
        }

        public ICallisto.IUser NextUser
        {
            get
            {
                // Linear search by name. Returns null if this user is absent or is the last entry;
                // for example, in a 3-user list, index 2 has no next user.
                int index = CallistoServer.Linker.linked_users.FindIndex(l => l.name == this.name);

                if (index == -1)
                    return null;
                else if (index + 1 >= CallistoServer.Linker.linked_users.Count)
                    return null;

                return CallistoServer.Linker.linked_users[index + 1];
            }
        }

        public string Version
        {
            get { return version; }
        }

        public string Name
        {
            get { return name; }
            // The command carries the current name, and the local name field is not changed here.
            set { CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "rename", value)); }
        }

        /// <summary>
        /// Reads the same field as Name.
        /// </summary>
        public string OrgName
        {
            get { return name; }
        }

        public void SetTopic(string text)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "topic", text));
        }

        /// <summary>
        /// The parameter shadows the field, so this.name is the sender and name is the target.
        /// </summary>
        public void SendPM(string name, string text)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(this.name, "pm", name, text));
        }

        public void SendEmote(string text)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "emote", text));
        }

        public void SendText(string text)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "public", text));
        }

        /// <summary>
        /// Relays the text to the user as a NoSuch chat packet rather than as a server command.
        /// </summary>
        public void SendPrint(string text)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.RelayToUser(name, ChatPacketHelpers.NoSuch(text)));
        }

        public void Redirect(string hashlink)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "redirect", hashlink));
        }

        public void Disconnect()
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "disconnect"));
        }

        public void Ban()
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "ban"));
        }

        public void UpdateURL(string address, string text)
        {
            CallistoServer.Linker.SendPacket(LinkPacketHelpers.ServerCommand(name, "url", address, text));
        }

        /// <summary>
        /// Two users count as equal if their Guid strings match or their external IPs match, so
        /// different users behind one IP compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            ICallisto.IUser t = obj as ICallisto.IUser;
            return t != null && (this.Guid.Equals(t.Guid) || this.ExternalIP.Equals(t.ExternalIP));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
