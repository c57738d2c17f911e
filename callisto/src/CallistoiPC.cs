/*
 * Adapts the server's static state to the plugin interfaces from ICallisto. CallistoPluginRoom
 * reads and writes the global Settings. CallistoPluginLinker reads CallistoServer.Linker and falls
 * back to neutral defaults whenever no link is established. CallistoPluginHashlink hands hashlink
 * encoding and decoding straight to HashlinkHelpers. The classes hold no fields of their own, so
 * plugins always see live server state.
 */
using ICallisto;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace callisto
{
    class CallistoPluginRoom : IRoom
    {
        public IAresFont Font
        {
            get
            {
                return Settings.font;
            }
            set
            {
                // Only the incoming font's size and name are copied into a new AresFont. The
                // settings are saved before the broadcast, so a change made while the server is
                // stopped is still persisted.
                Settings.font = new AresFont(value.Size, value.Name);
                Settings.Save();
                if (Settings.ServerRunning == true)
                    UserPool.BroadcastToAll(ChatPacketHelpers.CustomFont(Settings.font));
            }
        }

        public Language Language
        {
            get
            {
                // The stored combo-box selection is converted by the helper, then cast to the
                // plugin Language enum.
                return (Language)Helpers.ComboBoxLanguageToAresLanguage(Settings.ServerLanguage);
            }
        }

        public bool IsRunning
        {
            get { return Settings.ServerRunning; }
        }

        public uint StartTime
        {
            get { return Settings.StartTime; }
        }

        public string Hashlink
        {
            get 
            {
                // The server IP fills both the external and local address fields, and the topic is
                // left empty, so the hashlink carries only name, address and port.
                return HashlinkHelpers.EncodeHashlink(new ChannelObject()
                    {
                        external_ip = Settings.ServerIP,
                        local_ip = Settings.ServerIP,
                        name = Settings.ServerName,
                        port = (ushort)Settings.ServerPort,
                        topic = string.Empty,
                    });
            }
        }

        public ushort Port
        {
            get { return (ushort) Settings.ServerPort; }
        }

        public IPAddress LocalIP
        {
            get { return Settings.ServerIP; }
        }

        public IPAddress ExternalIP
        {
            // This returns the same configured address as LocalIP.
            get { return Settings.ServerIP; }
        }

        public string Topic
        {
            get
            {
                return Settings.ServerTopic;
            }
            set
            {
                // Unlike the Font setter, this neither saves nor broadcasts the new topic.
                Settings.ServerTopic = value;
            }
        }

        public string Name
        {
            get { return Settings.ServerName; }
        }

        public string BotName
        {
            get
            {
                return Settings.BotName;
            }
        }

        public void UpdateURL()
        {
            // The Url array always holds the address first and the display text second; this
            // overload clears both to empty strings.
            Settings.Url = new string[] { string.Empty, string.Empty };
        }

        public void UpdateURL(string address, string text)
        {
            Settings.Url = new string[] { address, text };
        }
    }

    class CallistoPluginLinker : ILinker
    {
        public LinkMode Mode 
        {
            get
            {
                // Each linker property checks IsLinking first; when unlinked they report Ares
                // mode, port 0, IPAddress.Any, an empty name, zero users or an empty hashlink.
                return CallistoServer.Linker.IsLinking == true ? CallistoServer.Linker.Mode : LinkMode.Ares;
            }
        }

        public ushort Port
        {
            get
            {
                return CallistoServer.Linker.IsLinking == true ? CallistoServer.Linker.Port : (ushort)0;
            }
        }

        public IPAddress ExternalIP
        {
            get
            {
                return CallistoServer.Linker.IsLinking == true ? CallistoServer.Linker.ExternalIP : IPAddress.Any;
            }
        }

        public string Name
        {
            get
            {
                return CallistoServer.Linker.IsLinking == true ? CallistoServer.Linker.Name : string.Empty;
            }
        }

        public bool AllowLinkedAdmin
        {
            get
            {
                // The two permission flags come from Settings and do not depend on whether a link
                // is active.
                return Settings.AdminLinking;
            }
        }

        public bool AllowLinking
        {
            get
            {
                return Settings.RoomLinking;
            }
        }

        public bool IsLinked
        {
            get { return CallistoServer.Linker.IsLinking == true; }
        }

        public ushort UserCount
        {
            get
            {
                return CallistoServer.Linker.IsLinking == true ? (ushort) CallistoServer.Linker.linked_users.Count : (ushort) 0;
            }
        }

        public string Hashlink
        {
            get
            {
                return CallistoServer.Linker.IsLinking ? CallistoServer.Linker.Hashlink : string.Empty;
            }
        }

        public void Disconnect()
        {
            // An established link is parted before disconnecting. A linker that is active but not
            // yet linking is simply disconnected. When it is neither, nothing happens.
            if (CallistoServer.Linker.IsLinking == true)
                CallistoServer.Linker.PartAndDisconnect();
            else if (CallistoServer.Linker.IsActive == true)
                CallistoServer.Linker.Disconnect();
        }

        public void Connect(string hashlink)
        {
            // The current Unix time is passed along with the hashlink.
            CallistoServer.Linker.Connect(hashlink, Helpers.UnixTime);
        }
    }

    class CallistoPluginHashlink : IHashlink
    {
        public string Encode(IChannelObject item)
        {
            return HashlinkHelpers.EncodeHashlink(item);
        }

        public IChannelObject Decode(string item)
        {
            return HashlinkHelpers.DecodeHashlink(item);
        }
    }
}
