/*
 * Tests the room's UDP server-list protocol, exchanging datagrams with the room from a loopback
 * UdpPeer. Each datagram is one opcode byte followed by an Ares-style payload. The tests cover
 * port binding, the info and ack exchange, the swap of server lists, the firewall-check handshake,
 * retries, malformed input, and UdpServerPool's seeding from file, saving and sorting.
 * UseFreshFolder points static Settings at a new folder and free port for tests that drive
 * UdpListener without a TestServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// A UDP socket of the test standing in for a second room.
    /// </summary>
    class UdpPeer : IDisposable
    {
        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which Port reads back.
        /// </summary>
        public UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Room reads Settings.ServerPort when the peer is constructed, so the peer must be created
        /// after the TestServer has chosen its port.
        /// </summary>
        public IPEndPoint Room = new IPEndPoint(IPAddress.Loopback, Settings.ServerPort);
        public ushort Port { get { return (ushort)((IPEndPoint)Udp.Client.LocalEndPoint).Port; } }

        public void Send(UdpMessage msg, params byte[] payload)
        {
            // The datagram is the opcode byte followed by the payload bytes unchanged.
            byte[] d = new byte[] { (byte)msg }.Concat(payload).ToArray();
            Udp.Send(d, d.Length, Room);
        }

        public byte[] Info(string name)
        {
            AresPacketWriter w = new AresPacketWriter();
            // The info payload holds the peer's own port, 3, the name, "topic", 10 and a version
            // string, in that order.
            w.WriteInt16(Port); w.WriteInt16(3); w.WriteString(name); w.WriteString("topic"); w.WriteByte(10); w.WriteString("peer 1.0");
            // ToAresPacket adds the three-byte frame header of u16 length and id byte; Skip(3)
            // keeps only the payload.
            return w.ToAresPacket(0).Skip(3).ToArray();
        }

        /// <summary>
        /// Payload of the next datagram with this opcode, or null when none comes in time.
        /// </summary>
        public AresPacketReader WaitFor(UdpMessage msg, int ms = 3000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            IPEndPoint from = null;
            while (DateTime.Now < end)
            {
                // Available is polled instead of calling a blocking Receive, so the timeout holds
                // even when nothing arrives.
                if (Udp.Available == 0) { Thread.Sleep(10); continue; }
                byte[] d = Udp.Receive(ref from);
                // Empty datagrams and those with another opcode are read and dropped.
                if (d.Length > 0 && d[0] == (byte)msg) return new AresPacketReader(d.Skip(1).ToArray());
            }
            return null;
        }

        public void Dispose() { Udp.Close(); }
    }

    [Collection("server")]
    public class UdpTests
    {
        static void UseFreshFolder()
        {
            // The path ends with a backslash because file names are appended straight onto
            // Settings.Path.
            Settings.Path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "callisto-" + Guid.NewGuid().ToString("N"))).FullName + "\\";
            Settings.ServerPort = TestServer.FreePort();
        }

        [Fact]
        public void StartBindsThePortAndThrowsWhenItIsTaken()
        {
            UseFreshFolder();
            // Both listeners use the same settings. a binds first, so b's Start throws until a has
            // stopped.
            UdpListener a = new UdpListener(), b = new UdpListener();
            a.Start();
            Assert.ThrowsAny<SocketException>(() => b.Start());
            a.Stop();
            b.Start();
            b.Stop();
        }

        [Fact]
        public void RoomsExchangeInfoAndServers()
        {
            using (TestServer room = new TestServer())
            using (UdpPeer peer = new UdpPeer())
            {
                peer.Send(UdpMessage.OP_SERVERLIST_SENDINFO, peer.Info("Peer"));
                AresPacketReader ack = peer.WaitFor(UdpMessage.OP_SERVERLIST_ACKINFO);
                // The ack carries the room's port, a second u16 the test skips, and the room's
                // name.
                Assert.Equal(Settings.ServerPort, ack.ReadUInt16());
                ack.ReadUInt16();
                Assert.Equal(Settings.ServerName, ack.ReadString());

                // the room contacts the server it has just learnt, then swaps server lists
                Assert.NotNull(peer.WaitFor(UdpMessage.OP_SERVERLIST_SENDINFO));
                peer.Send(UdpMessage.OP_SERVERLIST_ACKINFO, peer.Info("Peer"));
                Assert.NotNull(peer.WaitFor(UdpMessage.OP_SERVERLIST_ADDIPS));
                peer.Send(UdpMessage.OP_SERVERLIST_ACKIPS, 127, 0, 0, 1, 0x10, 0x27);
                TestServer.WaitUntil(() => UdpServerPool.Find(IPAddress.Loopback, 10000) != null);

                // A plugin host over the room's folder lists the peer among its server nodes.
                IPEndPoint[] nodes = new CallistoPluginHost(room.DataPath).ServerNodes;
                Assert.Contains(new IPEndPoint(IPAddress.Loopback, peer.Port), nodes);
                Assert.Equal("Peer", UdpServerPool.Find(IPAddress.Loopback, peer.Port).name);
            }
        }

        [Fact]
        public void FirewallTestReachesThePortWithoutMakingAUser()
        {
            using (TestServer room = new TestServer())
            using (UdpPeer peer = new UdpPeer())
            {
                peer.Send(UdpMessage.OP_SERVERLIST_SENDINFO, peer.Info("Tester"));
                Assert.NotNull(peer.WaitFor(UdpMessage.OP_SERVERLIST_SENDINFO));
                peer.Send(UdpMessage.OP_SERVERLIST_ACKINFO, peer.Info("Tester"));
                // The room first asks for a check of its own port. The peer answers with a u32 key
                // of 4321, in the machine byte order BitConverter uses, and the room echoes the
                // key back.
                Assert.Equal(Settings.ServerPort, peer.WaitFor(UdpMessage.OP_SERVERLIST_WANTCHECKFIREWALL).ReadUInt16());
                peer.Send(UdpMessage.OP_SERVERLIST_READYTOCHECKFIREWALL, BitConverter.GetBytes(4321u));
                Assert.Equal(4321u, peer.WaitFor(UdpMessage.OP_SERVERLIST_PROCEEDCHECKFIREWALL).ReadUInt32());

                using (TcpClient tcp = new TcpClient("127.0.0.1", Settings.ServerPort))
                {
                    // Sending the same four key bytes over TCP clears UdpListener.firewalled. No
                    // user in the pool is bound to this connection's endpoint.
                    tcp.GetStream().Write(BitConverter.GetBytes(4321u), 0, 4);
                    TestServer.WaitUntil(() => !UdpListener.firewalled);
                    Assert.DoesNotContain(UserPool.Pool, x => x.Connected && x.socket.RemoteEndPoint.Equals(tcp.Client.LocalEndPoint));
                }
            }
        }

        [Fact]
        public void UnansweredServerIsRetriedThenPassedOver()
        {
            using (TestServer room = new TestServer())
            using (UdpPeer peer = new UdpPeer())
            {
                peer.Send(UdpMessage.OP_SERVERLIST_SENDINFO, peer.Info("Silent"));
                int sent = 0;
                while (peer.WaitFor(UdpMessage.OP_SERVERLIST_SENDINFO, 2500) != null) sent++;
                Assert.Equal(3, sent);
                Assert.Equal(0u, UdpServerPool.Find(IPAddress.Loopback, peer.Port).acks);
            }
        }

        [Fact]
        public void MalformedDatagramsAreDropped()
        {
            using (TestServer room = new TestServer())
            using (UdpPeer peer = new UdpPeer())
            {
                // A short SENDINFO, an address cut to three bytes, the unknown opcode 0xEE and an
                // empty datagram draw no ack and add no pool entry.
                peer.Send(UdpMessage.OP_SERVERLIST_SENDINFO, 1, 2, 3);
                peer.Send(UdpMessage.OP_SERVERLIST_ADDIPS, 127, 0, 0);
                peer.Send((UdpMessage)0xEE);
                peer.Udp.Send(new byte[0], 0, peer.Room);
                Assert.Null(peer.WaitFor(UdpMessage.OP_SERVERLIST_ACKINFO, 500));
                Assert.Empty(UdpServerPool.Pool);

                // A valid SENDINFO afterwards is still acked, so the listener kept running after
                // the bad input.
                peer.Send(UdpMessage.OP_SERVERLIST_SENDINFO, peer.Info("Peer"));
                Assert.NotNull(peer.WaitFor(UdpMessage.OP_SERVERLIST_ACKINFO));
            }
        }

        [Fact]
        public void PoolIsSeededFromItsFileAndSavedMostAckedFirst()
        {
            UseFreshFolder();
            File.WriteAllLines(Settings.Path + "servers.txt", new[] { "127.0.0.1:5000", "nonsense", "10.1.2.3:5001", "127.0.0.1:" + Settings.ServerPort });
            UdpListener l = new UdpListener();
            l.Start();
            Assert.Equal(new[] { "127.0.0.1:5000", "10.1.2.3:5001" }, UdpServerPool.Pool.Select(x => x.ip + ":" + x.port));
            // Giving the second entry two acks makes the save on Stop write it first.
            UdpServerPool.Pool[1].acks = 2;
            l.Stop();
            Assert.Equal(new[] { "10.1.2.3:5001", "127.0.0.1:5000" }, File.ReadAllLines(Settings.Path + "servers.txt"));
        }

        [Fact]
        public void PoolOrdersBySortMethodKeepingTies()
        {
            UdpServerPool.Pool.Clear();
            // Traced: oldest contacted is last_sent ascending, b at 0, then a and c tied at 5 in
            // insertion order. Most recent is last_seen descending: b at 9, c at 4, a at 1. Most
            // acked gives c at 7, then a and b tied at 2 in insertion order.
            UdpServerItem a = UdpServerPool.Add(IPAddress.Loopback, 1), b = UdpServerPool.Add(IPAddress.Loopback, 2), c = UdpServerPool.Add(IPAddress.Loopback, 3);
            a.last_sent = 5; b.last_sent = 0; c.last_sent = 5;
            a.last_seen = 1; b.last_seen = 9; c.last_seen = 4;
            a.acks = 2; b.acks = 2; c.acks = 7;
            Assert.Equal(new[] { b, a, c }, UdpServerPool.Sorted(UdpSortMethod.SortOldestContactedFirst));
            Assert.Equal(new[] { b, c, a }, UdpServerPool.Sorted(UdpSortMethod.SortMostRecentFirst));
            Assert.Equal(new[] { c, a, b }, UdpServerPool.Sorted(UdpSortMethod.SortMostAckedFirst));
            // The pool is static, so it is cleared for the tests that follow.
            UdpServerPool.Pool.Clear();
        }
    }
}
