/*
 * Declares the contract between the chat server and its plugins. The server calls IPlugin's
 * methods as events. A plugin reaches back through the IHost in its Host property to the room,
 * link, stats, hashlink and compression services, and to users and bans. Users, linked users and
 * bans each form a singly linked list: start at the host's First property and follow NextUser
 * until it is null. AresFont is the one concrete class, a plain holder for an IAresFont.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace ICallisto
{
    /// <summary>
    /// A plugin: every public class in a plugin DLL that implements this is given its own host.
    /// The bool check events veto on the first false; OnTextBefore and OnEmoteBefore chain their
    /// results from one plugin to the next.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Writable so that the plugin's own host can be assigned; the plugin reads it back
        /// whenever it calls the server.
        /// </summary>
        IHost Host { get; set; }
        /// <summary>
        /// A Windows Forms control supplied by the plugin; this member ties every plugin to
        /// System.Windows.Forms.
        /// </summary>
        UserControl GUI { get; }
        void OnPluginLoaded();
        void OnPluginKilled();
        void OnServerStarted();
        void OnServerStopped();
        void STT();
        void OnTimer();
        void OnCaptcha(IUser userobj, CaptchaState state);
        bool OnJoinCheck(IUser userobj);
        /// <summary>
        /// msg is passed by ref, so a plugin may assign new rejection text, and the caller sees the
        /// change after the call returns.
        /// </summary>
        void OnRejected(IUser userobj, NativeRejectionType type, ref string msg);
        void OnJoin(IUser userobj);
        void OnPart(IUser userobj);
        void OnTextReceived(IUser userobj, string text);
        string OnTextBefore(IUser userobj, string text);
        void OnTextAfter(IUser userobj, string text);
        void OnEmoteReceived(IUser userobj, string text);
        string OnEmoteBefore(IUser userobj, string text);
        void OnEmoteAfter(IUser userobj, string text);
        void OnCommand(IUser userobj, string command_text, IUser target, string args);
        void OnHelp(IUser userobj);
        bool OnVroomJoinCheck(IUser userobj, ushort vroom);
        void OnVroomJoin(IUser userobj);
        void OnVroomPart(IUser userobj);
        bool OnFlood(IUser userobj, ProtoMessage msg);
        void OnFileReceived(IUser userobj, string filename, MimeMessage msg);
        /// <summary>
        /// The message arrives as an IPMObject rather than a string, so it can be searched and
        /// edited in place with Contains, Remove and Replace.
        /// </summary>
        bool OnPM(IUser userobj, IUser target, IPMObject pm);
        void OnLoginRequested(IUser userobj);
        void OnError(string plugin_name, Exception e);
        void OnLinkJoin(ILink room);
        void OnLinkPart(ILink room);
        void OnLinkError(ILink room, LinkError code);
        void OnLinkCommand(IUser userobj, string command, IUser target, string args);
        bool OnAvatarReceived(IUser userobj);
        bool OnPersonalReceived(IUser userobj, string msg);
        void OnBotPM(IUser userobj, string text);
    }

    /// <summary>
    /// What the server hands each plugin.
    /// </summary>
    public interface IHost
    {
        IScript Script { get; }
        IRoom Room { get; }
        ILinker Linker { get; }
        IStats Stats { get; }
        IHashlink Hashlink { get; }
        ICompress Zip { get; }
        string DataPath { get; }
        IPEndPoint[] ServerNodes { get; }
        /// <summary>
        /// The head of the linked-user list; CallistoUser walks it by name through NextUser, which
        /// is null after the last user.
        /// </summary>
        IUser FirstLinked { get; }
        IUser FirstUser { get; }
        IBan FirstBanned { get; }
        void ClearBans();
        /// <summary>
        /// There are two lookups, by ushort id or by name. CallistoUser uses only the id form and
        /// finds linked users by walking FirstLinked instead.
        /// </summary>
        IUser User(ushort id);
        IUser User(string name);
        /// <summary>
        /// text is an object here and in the Print methods, so any value can be passed without
        /// formatting it first.
        /// </summary>
        void SendURL(string address, object text);
        void PrintToAdmins(object text);
        void PrintToAdmins(object text, bool link);
        void PrintToLink(object text);
        void PrintCustomNameTextToLink(IUser sender, string custom_name, string text, string custom_client_exclude);
        void Print(ushort vroom, object text);
        void Print(ushort vroom, object text, bool link);
        void Print(IUser user, object text);
        void Print(object text);
        void Print(object text, bool link);
        void SendPM(IUser target, string sender, string text);
        void SendText(IUser target, string sender, string text);
        void SendEmote(IUser target, string sender, string text);
    }

    public interface IUser
    {
        string Name { get; set; }
        /// <summary>
        /// Read-only, beside the settable Name; CallistoUser returns it from orgName and falls back
        /// to the joined name when the user is gone.
        /// </summary>
        string OrgName { get; }
        int Id { get; }
        string Guid { get; }
        IPAddress ExternalIP { get; }
        IPAddress LocalIP { get; }
        ushort Port { get; }
        string Version { get; }
        /// <summary>
        /// Typed as the byte-based AdminLevel, so any byte value can be assigned, including values
        /// with no name.
        /// </summary>
        AdminLevel Level { get; set; }
        bool IsLocalHost { get; }
        bool IsLinked { get; }
        ushort Vroom { get; set; }
        string[] CustomClientTags { get; }
        /// <summary>
        /// Null ends the list, and walking loops stop there.
        /// </summary>
        IUser NextUser { get; }
        /// <summary>
        /// Raw image bytes; CallistoUser.setAvatar assigns an Avatar's ImageData here.
        /// </summary>
        byte[] Avatar { get; set; }
        ushort FileCount { get; }
        bool Browsable { get; }
        bool FastPing { get; }
        bool Cloaked { get; set; }
        byte Age { get; set; }
        byte Sex { get; set; }
        byte Country { get; }
        string Region { get; }
        string PersonalMessage { get; set; }
        IAresFont Font { get; set; }
        string[] IgnoreList { get; }
        Dictionary<string, object> CustomData { get; }
        void SendPrint(string text);
        void SendText(string text);
        void SendEmote(string text);
        void SendPM(string name, string text);
        void SetTopic(string text);
        void UpdateURL(string address, string text);
        void Redirect(string hashlink);
        void Disconnect();
        void Ban();
        void DownloadAvatar(string address);
        void RestoreAvatar();
        void SendCustomClientData(string ident, string sender, byte[] data);
    }

    /// <summary>
    /// Like IUser, the entries chain through NextUser; Banned is the only writable member.
    /// </summary>
    public interface IBan
    {
        string Guid { get; }
        IPAddress ExternalIP { get; }
        IPAddress LocalIP { get; }
        string Name { get; }
        string Version { get; }
        ushort Port { get; }
        bool Banned { get; set; }
        IBan NextUser { get; }
    }

    public interface IPMObject
    {
        bool Contains(string text);
        void Remove(string text);
        void Replace(string old_text, string new_text);
    }

    /// <summary>
    /// All members are read-only. CallistoLinkedRoom copies these values once, so later changes to
    /// the link do not show in that copy.
    /// </summary>
    public interface ILink
    {
        string Hashlink { get; }
        ushort UserCount { get; }
        string Name { get; }
        IPAddress ExternalIP { get; }
        ushort Port { get; }
        LinkMode Mode { get; }
    }

    public interface ILinker
    {
        LinkMode Mode { get; }
        ushort Port { get; }
        IPAddress ExternalIP { get; }
        string Name { get; }
        bool AllowLinkedAdmin { get; }
        bool AllowLinking { get; }
        bool IsLinked { get; }
        ushort UserCount { get; }
        string Hashlink { get; }
        void Disconnect();
        void Connect(string hashlink);
    }

    public interface IRoom
    {
        /// <summary>
        /// Settable with any IAresFont, such as an AresFont built from a size and a name.
        /// </summary>
        IAresFont Font { get; set; }
        Language Language { get; }
        bool IsRunning { get; }
        uint StartTime { get; }
        string Hashlink { get; }
        ushort Port { get; }
        IPAddress LocalIP { get; }
        IPAddress ExternalIP { get; }
        string Topic { get; set; }
        string Name { get; }
        string BotName { get; }
        void UpdateURL();
        void UpdateURL(string address, string text);
    }

    public interface IStats
    {
        uint CurrentUserCount { get; }
        uint PeakUserCount { get; }
        uint PartCount { get; }
        uint JoinCount { get; }
        uint RejectionCount { get; }
        uint FloodCount { get; }
        uint InvalidLoginAttempts { get; }
        uint PrivateMessages { get; }
        uint PublicMessages { get; }
        ulong DataSent { get; }
        ulong DataReceived { get; }
    }

    public interface IScript
    {
        bool ScriptEnabled { get; }
        int ScriptLevel { get; }
        bool ScriptInRoom { get; }
        bool ScriptInfinite { get; }
    }

    public interface IHashlink
    {
        /// <summary>
        /// Encode turns an IChannelObject into a hashlink string, and Decode goes the other way.
        /// </summary>
        string Encode(IChannelObject item);
        IChannelObject Decode(string item);
    }

    /// <summary>
    /// A room as a hashlink carries it.
    /// </summary>
    public interface IChannelObject
    {
        string Name { get; }
        string Topic { get; }
        IPAddress ExternalIP { get; }
        IPAddress LocalIP { get; }
        ushort Port { get; }
    }

    public interface IAresFont
    {
        /// <summary>
        /// A byte, so sizes above 255 cannot be held.
        /// </summary>
        byte Size { get; }
        string Name { get; }
    }

    public interface ICompress
    {
        byte[] Compress(byte[] data);
        byte[] Decompress(byte[] data);
    }

    /// <summary>
    /// NameColor and TextColor are not part of IAresFont, so code holding only the interface cannot
    /// read them; the constructor leaves both at 0.
    /// </summary>
    public class AresFont : IAresFont
    {
        public byte Size { get; set; }
        public string Name { get; set; }
        public byte NameColor { get; set; }
        public byte TextColor { get; set; }

        /// <summary>
        /// Takes the size before the name, the reverse of IAresFont's member order.
        /// </summary>
        public AresFont(byte size, string name)
        {
            this.Size = size;
            this.Name = name;
        }
    }
}
