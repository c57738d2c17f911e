using System;
using System.Collections.Generic;
using System.Net;

namespace callisto
{
    /// <summary>
    /// The known servers of the channel list.
    /// </summary>
    static class UdpServerPool
    {
        public static List<UdpServerItem> Pool = new List<UdpServerItem>();
    }

    class UdpServerItem
    {
        public IPAddress ip;
        public ushort port;
    }
}
