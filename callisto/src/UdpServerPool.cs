using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace callisto
{
    /// <summary>
    /// The known servers of the channel list, kept in servers.txt in the data folder, one
    /// "ip:port" a line.
    /// </summary>
    static class UdpServerPool
    {
        public static List<UdpServerItem> Pool = new List<UdpServerItem>();

        private const int MAX_SERVERS = 200;

        public static void Load()
        {
            Pool.Clear();

            try
            {
                foreach (String line in File.ReadAllLines(Settings.Path + "servers.txt"))
                {
                    int colon = line.LastIndexOf(':');
                    IPAddress ip;
                    ushort port;

                    if (colon > 0 && IPAddress.TryParse(line.Substring(0, colon).Trim(), out ip)
                        && ushort.TryParse(line.Substring(colon + 1).Trim(), out port))
                        Add(ip, port);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the pool, the servers that answered most first
        /// </summary>
        public static void Save()
        {
            try
            {
                File.WriteAllLines(Settings.Path + "servers.txt",
                    Sorted(UdpSortMethod.SortMostAckedFirst).Select(x => x.ip + ":" + x.port).ToArray());
            }
            catch { }
        }

        public static UdpServerItem Find(IPAddress ip, ushort port)
        {
            return Pool.Find(x => x.ip.Equals(ip) && x.port == port);
        }

        /// <summary>
        /// The server at this address, added when new; null for our own address or a full pool
        /// </summary>
        public static UdpServerItem Add(IPAddress ip, ushort port)
        {
            UdpServerItem item = Find(ip, port);

            if (item != null || port == 0)
                return item;

            if (port == Settings.ServerPort && (IPAddress.IsLoopback(ip) || ip.Equals(Settings.ServerIP)))
                return null;

            if (Pool.Count >= MAX_SERVERS)
                return null;

            item = new UdpServerItem { ip = ip, port = port };
            Pool.Add(item);
            return item;
        }

        /// <summary>
        /// A copy of the pool in the given order; servers that tie keep the pool's order
        /// </summary>
        public static List<UdpServerItem> Sorted(UdpSortMethod method)
        {
            switch (method)
            {
                case UdpSortMethod.SortMostRecentFirst:
                    return Pool.OrderByDescending(x => x.last_seen).ToList();

                case UdpSortMethod.SortMostAckedFirst:
                    return Pool.OrderByDescending(x => x.acks).ToList();

                default:
                    return Pool.OrderBy(x => x.last_sent).ToList();
            }
        }
    }

    class UdpServerItem
    {
        public IPAddress ip;
        public ushort port;

        public String name = String.Empty;

        public uint last_sent; // when we last sent it our info
        public uint last_seen; // when it last sent us a datagram we could read
        public uint acks; // how many of our requests it answered
    }
}
