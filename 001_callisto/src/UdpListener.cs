using System;
using System.Net.Sockets;

namespace callisto
{
    /// <summary>
    /// The room's UDP node on its port: the server-list exchange and the firewall test.
    /// </summary>
    class UdpListener
    {
        public void Start() { }
        public void Stop() { }
        public void DoTasks(uint time) { }
        public bool IsFirewall(Socket socket) { return false; }
    }
}
