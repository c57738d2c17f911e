/*
 * Keeps an in-memory list of banned users, matched by external IP or guid, and mirrors its banned
 * entries to bans.xml under Settings.Path. AddBan, Clear and a BanItem's Banned setter change the
 * shared static list and then call Save, which rewrites the whole file from that list. Load adds
 * entries read from the file. GetFirstBanned and BanItem.NextUser let callers walk the banned
 * entries in list order, skipping entries that were unbanned but are still held in memory.
 */
using System;
using System.Collections.Generic;
using System.Text;

using ICallisto;
using System.IO;
using System.Xml;
using System.Net;

namespace callisto
{
    class BanManager
    {
        /// <summary>
        /// Shared by every method here. An unbanned entry stays in this list with banned set to
        /// false, so IP or guid matching still finds it, but Save leaves it out of the file.
        /// </summary>
        static List<BanItem> items = new List<BanItem>();

        public static void AddBan(IUser userobj)
        {
            int indx;
            // A user who matches an existing entry by either IP or guid never gets a second entry;
            // only a user with no match is appended.
            if (items.Find(x => x.ExternalIP.Equals(userobj.ExternalIP) || x.Guid == userobj.Guid) == null)
            {
                items.Add(
                    new BanItem
                    {
                        guid = userobj.Guid,
                        externalip = userobj.ExternalIP,
                        localip = userobj.LocalIP,
                        name = userobj.Name,
                        version = userobj.Version,
                        port = userobj.Port,
                        banned = true
                    }
                );
                Save();
            }
            else
            {
                // Only a matching entry that is currently unbanned is re-banned. If every match is
                // already banned, nothing changes and the file is not rewritten.
                indx = items.FindIndex(x => (x.ExternalIP.Equals(userobj.ExternalIP) || x.Guid == userobj.Guid) && !x.banned);
                if (indx > -1)
                {
                    items[indx].banned = true;
                    Save();
                }
            }
        }

        public static IBan GetFirstBanned 
        { 
            get 
            {
                return items.Find(x => x.banned); 
            } 
        }
        /// <summary>
        /// Finds the first entry that matches the given item by IP or guid, then scans forward from
        /// the next position for a banned entry. Returns null when there is no match or no later
        /// banned entry. For items [A banned, B unbanned, C banned], passing A skips B and returns
        /// C.
        /// </summary>
        public static IBan GetNextBanned(IBan userobj)
        {
            int indx, i;
            indx = items.FindIndex(x => x.ExternalIP.Equals(userobj.ExternalIP) || x.Guid == userobj.Guid);
            if (indx > -1)
            {
                i = indx + 1;
                for (; i < items.Count; i++)
                {
                    if (items[i].banned) return items[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Needs both a match on IP or guid and the banned flag, so an entry unbanned through
        /// BanItem.Banned no longer counts.
        /// </summary>
        public static bool IsBanned(IUser userobj)
        {
            return items.Find(x => (x.externalip.Equals(userobj.ExternalIP) || x.guid == userobj.Guid) && x.banned) != null;
        }
        public static void Clear()
        {
            items.Clear();
            Save();
        }

        /// <summary>
        /// Reads each item's fields with ReadToFollowing in the fixed order Save writes them, so
        /// the two methods must change together. Any exception, such as a missing file or bad
        /// base64, ends loading quietly, and items read before the failure stay in the list.
        /// Entries are appended to whatever the list already holds, and every one is marked banned.
        /// </summary>
        public static void Load()
        {
            FileStream file = null;
            try
            {
                // Settings.Path is joined by plain concatenation, so it has to end with a
                // directory separator for the file to sit inside that folder.
                file = new FileStream(Settings.Path + "bans.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(file));
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("bans");
                while (reader.ReadToFollowing("item"))
                {
                    reader.ReadSubtree().ReadToFollowing("guid");
                    string guid = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));

                    reader.ReadToFollowing("externalip");
                    // The base64 holds the raw address bytes written by GetAddressBytes, so their
                    // count decides whether an IPv4 or an IPv6 address is rebuilt.
                    IPAddress externalip = new IPAddress(Convert.FromBase64String(reader.ReadElementContentAsString()));

                    reader.ReadToFollowing("localip");
                    IPAddress localip = new IPAddress(Convert.FromBase64String(reader.ReadElementContentAsString()));

                    reader.ReadToFollowing("name");
                    string name = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));

                    reader.ReadToFollowing("version");
                    string version = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));

                    reader.ReadToFollowing("port");
                    ushort port = ushort.Parse(reader.ReadElementContentAsString());

                    items.Add(
                        new BanItem
                        {
                            guid = guid,
                            externalip = externalip,
                            localip = localip,
                            name = name,
                            version = version,
                            port = port,
                            banned = true
                        }
                    );
                }
                reader.Close();
                file.Flush();
                file.Close();
            }
            catch
            {
                try { file.Close(); }
                catch { }
                return;
            }
        }
        /// <summary>
        /// Overwrites bans.xml with one item element per banned entry. Strings are stored as base64
        /// of their UTF-8 bytes, addresses as base64 of their raw bytes, and the port as decimal
        /// text. Errors are caught, and the method returns after trying to close the writer.
        /// </summary>
        public static void Save()
        {
            XmlWriter xmlwriter = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                xmlwriter = XmlWriter.Create(Settings.Path + "bans.xml", settings);

                xmlwriter.WriteStartDocument();
                xmlwriter.WriteStartElement("bans");
                foreach (BanItem item in items)
                {
                    // Skipping unbanned entries here makes an unban last across restarts, because
                    // Load cannot bring those entries back.
                    if (!item.banned) continue;
                    xmlwriter.WriteStartElement("item");
                    xmlwriter.WriteElementString("guid", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.guid)));
                    xmlwriter.WriteElementString("externalip", Convert.ToBase64String(item.externalip.GetAddressBytes()));
                    xmlwriter.WriteElementString("localip", Convert.ToBase64String(item.localip.GetAddressBytes()));
                    xmlwriter.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.name)));
                    xmlwriter.WriteElementString("version", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.version)));
                    xmlwriter.WriteElementString("port", item.port.ToString());
                    xmlwriter.WriteEndElement();
                }
                xmlwriter.WriteEndElement();
                xmlwriter.WriteEndDocument();

                xmlwriter.Flush();
                xmlwriter.Close();
            }
            catch
            {
                try { xmlwriter.Close(); }
                catch { }
                return;
            }
        }
    }

    /// <summary>
    /// One ban record exposed through IBan. BanManager sets its public fields directly, while other
    /// code sees read-only properties.
    /// </summary>
    class BanItem : IBan
    {
        public string guid;
        public IPAddress externalip;
        public IPAddress localip;
        public string name;
        public string version;
        public ushort port;
        public bool banned;

        public string Guid { get { return guid; } }
        public IPAddress ExternalIP { get { return externalip; } }
        public IPAddress LocalIP { get { return localip; } }
        public string Name { get { return name; } }
        public string Version { get { return version; } }
        public ushort Port { get { return port; } }

        /// <summary>
        /// Only assigning false has an effect: it clears the flag and saves, which drops the entry
        /// from the file. Assigning true is ignored; re-banning goes through BanManager.AddBan.
        /// </summary>
        public bool Banned { get { return banned; } set { if (!value) { banned = false; BanManager.Save(); } } }
        public IBan NextUser { get { return BanManager.GetNextBanned(this); } }
    }
}
