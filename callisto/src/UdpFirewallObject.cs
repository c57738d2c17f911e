/*
 * Wraps one non-blocking TCP socket aimed at an endpoint, with a spawn value and cookie kept for
 * the caller. StartTest begins the connect and Dispose closes the socket, both ignoring any error;
 * Equals compares only the IP address and cookie, so objects differing only by port count as
 * equal.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace callisto
{
    class UdpFirewallObject
    {
        public Socket sock;
        public IPEndPoint address;
        public uint spawn;
        public uint cookie;

        public UdpFirewallObject(IPEndPoint address, int spawn, uint cookie)
        {
            this.cookie = cookie;
            this.address = address;
            this.spawn = (uint)spawn;

            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sock.Blocking = false;
        }

        public void StartTest()
        {
            try 
            {
                // A non-blocking Connect normally throws a would-block error at once while the
                // attempt continues, and the empty catch absorbs it.
                sock.Connect(address);
            }
            catch { }
        }

        public void Dispose()
        {
            try
            {
                sock.Disconnect(false);
            }
            catch { }

            try
            {
                sock.Shutdown(SocketShutdown.Both);
            }
            catch { }

            try
            {
                sock.Close();
            }
            catch { }
        }

        public override bool Equals(object obj)
        {
            UdpFirewallObject r = (UdpFirewallObject)obj;
            return (r.address.Address.Equals(this.address.Address) && r.cookie == this.cookie);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
