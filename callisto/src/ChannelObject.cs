/*
 * Holds one room's fields as public data that a hashlink parser fills in, and exposes them
 * read-only through the plugin interface. Fields left unset stay at the wildcard address, empty
 * strings and port 0.
 */
using System;
using System.Net;

namespace callisto
{
    /// <summary>
    /// A room as a hashlink carries it.
    /// </summary>
    class ChannelObject : ICallisto.IChannelObject
    {
        public IPAddress external_ip = IPAddress.Any;
        public IPAddress local_ip = IPAddress.Any;
        public string name = String.Empty;
        public string topic = String.Empty;
        public ushort port = 0;

        public string Name { get { return this.name; } }
        public string Topic { get { return this.topic; } }
        public IPAddress ExternalIP { get { return this.external_ip; } }
        public IPAddress LocalIP { get { return this.local_ip; } }
        public ushort Port { get { return this.port; } }
    }
}
