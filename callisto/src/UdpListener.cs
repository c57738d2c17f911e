using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace callisto
{
    /// <summary>
    /// The room's UDP node on its port: the server-list exchange and the firewall test.
    /// A datagram is one opcode byte (UdpMessage) and a payload in AresPacketWriter's encodings:
    ///   SENDINFO / ACKINFO: u16 port, u16 users, name, topic, byte language, version
    ///   ADDIPS / ACKIPS, ACKNODES: ip (4 bytes), u16 port, repeated to the end
    ///   SENDNODES: empty
    ///   WANTCHECKFIREWALL: u16 port to test; READYTOCHECKFIREWALL, PROCEEDCHECKFIREWALL: u32 cookie;
    ///   CHECKFIREWALLBUSY: empty
    /// The tester connects to the port it was asked to test and sends the cookie (u32) on it.
    /// </summary>
    class UdpListener
    {
        /// <summary>
        /// False once a firewall test has reached our TCP port
        /// </summary>
        public static bool firewalled = true;

        private Socket sock;
        private List<UdpDatagram> outbound = new List<UdpDatagram>(); // requests awaiting their reply
        private uint last_second = 0;
        private uint last_save = 0;

        // tests we run for other servers
        private List<UdpFirewallObject> fw_waiting = new List<UdpFirewallObject>();
        private List<UdpFirewallObject> fw_running = new List<UdpFirewallObject>();

        // the test of our own port
        private IPAddress fw_tester = null;
        private uint fw_cookie = 0;
        private uint fw_time = 0;
        private uint fw_next = 0;
        private Dictionary<Socket, uint> fw_accepted = new Dictionary<Socket, uint>();

        private const int MAX_TRIES = 3;
        private const uint CONTACT_INTERVAL = 300;
        private const uint FIREWALL_TIMEOUT = 10;
        private const int MAX_LIST = 10;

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
            firewalled = true;
            last_save = Helpers.UnixTime;
            UdpServerPool.Load();
        }

        public void Stop()
        {
            if (sock != null)
            {
                try { sock.Close(); }
                catch { }

                sock = null;
                UdpServerPool.Save();
            }

            fw_waiting.ForEach(x => x.Dispose());
            fw_running.ForEach(x => x.Dispose());

            foreach (Socket s in fw_accepted.Keys)
                s.Close();

            fw_waiting.Clear();
            fw_running.Clear();
            fw_accepted.Clear();
        }

        public void DoTasks(uint time)
        {
            if (sock == null)
                return;

            ReceiveDatagrams(time);
            ServiceFirewallTests(time);
            ServiceAcceptedTests(time);

            if (time == last_second)
                return;

            last_second = time;

            RetryDatagrams(time);

            ContactNextServer(time);

            if (fw_tester != null && time > fw_time + FIREWALL_TIMEOUT)
            {
                fw_tester = null;
                fw_next = time + CONTACT_INTERVAL;
            }

            if (time > last_save + 600)
            {
                last_save = time;
                UdpServerPool.Save();
            }
        }

        /// <summary>
        /// True when the socket comes from the server that is testing our port; it is then kept
        /// here until its cookie is read, and handed to the user pool if it turns out to be a client
        /// </summary>
        public bool IsFirewall(Socket socket)
        {
            if (fw_tester == null)
                return false;

            IPEndPoint ep = socket.RemoteEndPoint as IPEndPoint;

            if (ep == null || !ep.Address.Equals(fw_tester))
                return false;

            fw_accepted[socket] = Helpers.UnixTime;
            return true;
        }

        private void ReceiveDatagrams(uint time)
        {
            byte[] buffer = new byte[4096];

            while (true)
            {
                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                int size;

                try
                {
                    if (!sock.Poll(0, SelectMode.SelectRead)) // not Available: an empty datagram reads as 0
                        return;

                    size = sock.ReceiveFrom(buffer, ref ep);
                }
                catch { return; }

                if (size < 1)
                    continue;

                byte[] payload = new byte[size - 1];
                Array.Copy(buffer, 1, payload, 0, payload.Length);

                try
                {
                    Eval((IPEndPoint)ep, (UdpMessage)buffer[0], new AresPacketReader(payload), time);
                }
                catch { } // a malformed datagram is dropped
            }
        }

        private void Eval(IPEndPoint from, UdpMessage msg, AresPacketReader packet, uint time)
        {
            switch (msg)
            {
                case UdpMessage.OP_SERVERLIST_SENDINFO:
                    ReadInfo(from, packet, time);
                    Send(from, UdpMessage.OP_SERVERLIST_ACKINFO, Info());
                    break;

                case UdpMessage.OP_SERVERLIST_ACKINFO:
                    if (Answered(from, msg, time))
                    {
                        ReadInfo(from, packet, time);
                        Request(from, UdpMessage.OP_SERVERLIST_ADDIPS, ServerList(from));

                        if (firewalled && fw_tester == null && time >= fw_next && !outbound.Exists(x => x.Msg == UdpMessage.OP_SERVERLIST_WANTCHECKFIREWALL))
                        {
                            AresPacketWriter writer = new AresPacketWriter();
                            writer.WriteInt16((ushort)Settings.ServerPort);
                            Request(from, UdpMessage.OP_SERVERLIST_WANTCHECKFIREWALL, Payload(writer));
                        }
                    }
                    break;

                case UdpMessage.OP_SERVERLIST_ADDIPS:
                    ReadServerList(packet);
                    Send(from, UdpMessage.OP_SERVERLIST_ACKIPS, ServerList(from));
                    break;

                case UdpMessage.OP_SERVERLIST_ACKIPS:
                    if (Answered(from, msg, time))
                        ReadServerList(packet);
                    break;

                case UdpMessage.OP_SERVERLIST_SENDNODES:
                    Send(from, UdpMessage.OP_SERVERLIST_ACKNODES, NodeList());
                    break;

                case UdpMessage.OP_SERVERLIST_WANTCHECKFIREWALL:
                    {
                        ushort port = packet.ReadUInt16();

                        fw_waiting.RemoveAll(x => { if (x.address.Address.Equals(from.Address)) { x.Dispose(); return true; } return false; });

                        if (fw_waiting.Count + fw_running.Count >= 3)
                        {
                            Send(from, UdpMessage.OP_SERVERLIST_CHECKFIREWALLBUSY, new byte[0]);
                            break;
                        }

                        UdpFirewallObject test = new UdpFirewallObject(new IPEndPoint(from.Address, port), (int)time, Helpers.FirewallCookie);
                        fw_waiting.Add(test);
                        Send(from, UdpMessage.OP_SERVERLIST_READYTOCHECKFIREWALL, BitConverter.GetBytes(test.cookie));
                    }
                    break;

                case UdpMessage.OP_SERVERLIST_READYTOCHECKFIREWALL:
                    {
                        uint cookie = packet.ReadUInt32();

                        if (Answered(from, msg, time))
                        {
                            fw_tester = from.Address;
                            fw_cookie = cookie;
                            fw_time = time;
                            Send(from, UdpMessage.OP_SERVERLIST_PROCEEDCHECKFIREWALL, BitConverter.GetBytes(cookie));
                        }
                    }
                    break;

                case UdpMessage.OP_SERVERLIST_CHECKFIREWALLBUSY:
                    if (Answered(from, msg, time))
                        fw_next = time + 60;
                    break;

                case UdpMessage.OP_SERVERLIST_PROCEEDCHECKFIREWALL:
                    {
                        uint cookie = packet.ReadUInt32();
                        UdpFirewallObject test = fw_waiting.Find(x => x.address.Address.Equals(from.Address) && x.cookie == cookie);

                        if (test != null)
                        {
                            fw_waiting.Remove(test);
                            fw_running.Add(test);
                            test.StartTest();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads a SENDINFO/ACKINFO payload into the pool
        /// </summary>
        private void ReadInfo(IPEndPoint from, AresPacketReader packet, uint time)
        {
            ushort port = packet.ReadUInt16();
            packet.ReadUInt16(); // users
            String name = packet.ReadString();
            packet.ReadString(); // topic
            packet.ReadByte(); // language
            packet.ReadString(); // version

            UdpServerItem server = UdpServerPool.Add(from.Address, port);

            if (server != null)
            {
                server.name = name;
                server.last_seen = time;
            }
        }

        private byte[] Info()
        {
            AresPacketWriter writer = new AresPacketWriter();
            writer.WriteInt16((ushort)Settings.ServerPort);
            writer.WriteInt16(UserPool.UserCount);
            writer.WriteString(Settings.ServerName);
            writer.WriteString(Settings.ServerTopic);
            writer.WriteByte(Helpers.ComboBoxLanguageToAresLanguage(Settings.ServerLanguage));
            writer.WriteString("Callisto Project [1.4.5]");
            return Payload(writer);
        }

        /// <summary>
        /// The servers heard from most recently, except the one we are writing to
        /// </summary>
        private byte[] ServerList(IPEndPoint to)
        {
            AresPacketWriter writer = new AresPacketWriter();

            foreach (UdpServerItem s in UdpServerPool.Sorted(UdpSortMethod.SortMostRecentFirst)
                .Where(x => x.last_seen > 0 && !(x.ip.Equals(to.Address) && x.port == to.Port)).Take(MAX_LIST))
            {
                writer.WriteIP(s.ip);
                writer.WriteInt16(s.port);
            }

            return Payload(writer);
        }

        private void ReadServerList(AresPacketReader packet)
        {
            while (packet.Remaining >= 6)
            {
                IPAddress ip = packet.ReadIP();
                UdpServerPool.Add(ip, packet.ReadUInt16());
            }
        }

        private byte[] NodeList()
        {
            AresPacketWriter writer = new AresPacketWriter();

            foreach (UserObject u in UserPool.Pool.Where(x => x.Connected && x.logged_in && x.node_port > 0).Take(MAX_LIST))
            {
                writer.WriteIP(u.node_ip);
                writer.WriteInt16(u.node_port);
            }

            return Payload(writer);
        }

        private static byte[] Payload(AresPacketWriter writer)
        {
            return writer.ToAresPacket((ICallisto.ProtoMessage)0).Skip(3).ToArray();
        }

        private void Send(EndPoint to, UdpMessage msg, byte[] payload)
        {
            byte[] datagram = new byte[payload.Length + 1];
            datagram[0] = (byte)msg;
            Array.Copy(payload, 0, datagram, 1, payload.Length);

            try { sock.SendTo(datagram, to); }
            catch { }
        }

        /// <summary>
        /// Sends a request that is sent again until its reply comes, MAX_TRIES times in all
        /// </summary>
        private void Request(IPEndPoint to, UdpMessage msg, byte[] payload)
        {
            UdpDatagram d = new UdpDatagram(to, msg, payload);
            outbound.Add(d);
            Send(to, msg, payload);
        }

        /// <summary>
        /// Clears the request that this reply answers; false when we sent none
        /// </summary>
        private bool Answered(IPEndPoint from, UdpMessage reply, uint time)
        {
            UdpMessage request = reply == UdpMessage.OP_SERVERLIST_CHECKFIREWALLBUSY ?
                UdpMessage.OP_SERVERLIST_WANTCHECKFIREWALL : (UdpMessage)((byte)reply - 1);

            UdpDatagram d = outbound.Find(x => x.Msg == request && x.Address.Equals(from));

            if (d == null)
                return false;

            outbound.Remove(d);

            UdpServerItem server = UdpServerPool.Pool.Find(x => x.ip.Equals(from.Address) && x.port == from.Port);

            if (server != null)
            {
                server.acks++;
                server.last_seen = time;
            }

            return true;
        }

        /// <summary>
        /// Once a second: a request's tries count the seconds it has waited; it is sent again after
        /// each but the first (which may have begun just after it was sent), and dropped after MAX_TRIES
        /// </summary>
        private void RetryDatagrams(uint time)
        {
            foreach (UdpDatagram d in outbound.ToArray())
            {
                if (++d.tries > MAX_TRIES)
                {
                    outbound.Remove(d); // passed over until its next turn

                    if (d.Msg == UdpMessage.OP_SERVERLIST_WANTCHECKFIREWALL)
                        fw_next = time + 60;
                }
                else if (d.tries > 1)
                    Send(d.Address, d.Msg, d.Packet);
            }
        }

        /// <summary>
        /// Sends our info to the server contacted longest ago, one a second
        /// </summary>
        private void ContactNextServer(uint time)
        {
            foreach (UdpServerItem s in UdpServerPool.Sorted(UdpSortMethod.SortOldestContactedFirst))
            {
                if (s.last_sent > 0 && time < s.last_sent + CONTACT_INTERVAL)
                    return;

                IPEndPoint ep = new IPEndPoint(s.ip, s.port);

                if (outbound.Exists(x => x.Address.Equals(ep)))
                    continue;

                s.last_sent = time;
                Request(ep, UdpMessage.OP_SERVERLIST_SENDINFO, Info());
                return;
            }
        }

        /// <summary>
        /// Our connects to the ports we were asked to test: on connecting, the cookie is sent and the test ends
        /// </summary>
        private void ServiceFirewallTests(uint time)
        {
            foreach (UdpFirewallObject test in fw_running.ToArray())
            {
                bool connected = false;

                try { connected = test.sock.Poll(0, SelectMode.SelectWrite); }
                catch { }

                if (connected)
                {
                    try { test.sock.Send(BitConverter.GetBytes(test.cookie)); }
                    catch { }
                }

                if (connected || time > test.spawn + FIREWALL_TIMEOUT)
                {
                    test.Dispose();
                    fw_running.Remove(test);
                }
            }

            foreach (UdpFirewallObject test in fw_waiting.ToArray())
                if (time > test.spawn + FIREWALL_TIMEOUT)
                {
                    test.Dispose();
                    fw_waiting.Remove(test);
                }
        }

        /// <summary>
        /// Sockets taken by IsFirewall: the tester's cookie passes our test; anything else is a client
        /// </summary>
        private void ServiceAcceptedTests(uint time)
        {
            foreach (KeyValuePair<Socket, uint> pair in fw_accepted.ToArray())
            {
                Socket so = pair.Key;
                byte[] cookie = new byte[4];
                int received = 0;

                try
                {
                    if (so.Available >= cookie.Length)
                        received = so.Receive(cookie, 0, cookie.Length, SocketFlags.Peek);
                }
                catch { }

                if (received < cookie.Length && time <= pair.Value + 5)
                    continue;

                fw_accepted.Remove(so);

                if (received == cookie.Length && BitConverter.ToUInt32(cookie, 0) == fw_cookie)
                {
                    firewalled = false;
                    fw_tester = null;
                    so.Close();
                }
                else if (received == cookie.Length && UserPool.NextAvailable > -1)
                {
                    int i = UserPool.NextAvailable;
                    UserPool.Pool[i] = new UserObject(so, (ushort)i, time);
                }
                else so.Close();
            }
        }
    }
}
