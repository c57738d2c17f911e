using System;
using System.Net.Sockets;

namespace callisto
{
    /// <summary>
    /// The room's UDP node on its port: the server-list exchange and the firewall test.
    /// </summary>
    class UdpListener
    {
        public void Start() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public void DoTasks(uint time) { throw new NotImplementedException(); }
        public bool IsFirewall(Socket socket) { throw new NotImplementedException(); }
    }
}
