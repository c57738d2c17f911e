using System;
using System.Net;
using System.Net.Sockets;

namespace callisto
{
    /// <summary>
    /// The room's UDP node on its port: the server-list exchange and the firewall test.
    /// </summary>
    class UdpListener
    {
        private Socket sock;

        /// <summary>
        /// Binds the room's port; throws when another program holds it
        /// </summary>
        public void Start()
        {
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false); // Mono shares ports otherwise

            try
            {
                sock.Bind(new IPEndPoint(IPAddress.Any, Settings.ServerPort));
            }
            catch
            {
                sock.Close();
                sock = null;
                throw;
            }

            sock.Blocking = false;
        }

        public void Stop()
        {
            if (sock != null)
            {
                try { sock.Close(); }
                catch { }

                sock = null;
            }
        }

        public void DoTasks(uint time) { }

        public bool IsFirewall(Socket socket) { return false; }
    }
}
