/*
 * Tests room linking over real sockets. A plain AresClient stands in as the remote room, writing
 * frames built by LinkPacketHelpers and ChatPacketHelpers straight onto its TCP stream, while a
 * local client and the Spy plug-in show what the server did with them. Each test first sets
 * Settings.RoomLinking, and Accepted performs the link handshake before remote users join, talk,
 * part or send admin commands. Spy is a RealProxy that answers every IPlugin call, logs it as text
 * and lets the test wait for an entry with Saw. The last tests drive outgoing links through a
 * CallistoPluginHost and check hashlink encoding and decoding.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// The remote room is a socket peer that speaks with the project's own LinkPacketHelpers.
    /// </summary>
    [Collection("server")]
    public class LinkTests
    {
        /// <summary>
        /// A plug-in that records each event it gets as "Name:arg,arg".
        /// </summary>
        internal class Spy : RealProxy
        {
            /// <summary>
            /// Written from server threads and read by the test, so every access takes a lock on
            /// the list.
            /// </summary>
            public List<string> calls = new List<string>();
            public Spy() : base(typeof(IPlugin)) { }

            /// <summary>
            /// Users and links are logged by name, and other arguments go through Convert.ToString,
            /// so a null comes out empty: OnLinkCommand with no target user logs as
            /// "boss,ban,,later". Bool hooks answer true except OnFlood, string hooks hand back
            /// their second argument unchanged, and void hooks get null.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                string[] args = Array.ConvertAll(call.InArgs, a => a is IUser ? ((IUser)a).Name : a is ILink ? ((ILink)a).Name : Convert.ToString(a));
                lock (calls) calls.Add(call.MethodName + ":" + string.Join(",", args));
                Type rt = ((MethodInfo)call.MethodBase).ReturnType;
                object ret = rt == typeof(bool) ? (object)(call.MethodName != "OnFlood") : rt == typeof(string) ? call.InArgs[1] : null;
                return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
            }

            /// <summary>
            /// Matches by prefix and turns WaitUntil's TimeoutException into false, so callers can
            /// assert on the result or combine results.
            /// </summary>
            public bool Saw(string entry, int ms = 5000)
            {
                try { TestServer.WaitUntil(() => { lock (calls) return calls.Exists(c => c.StartsWith(entry)); }, ms); return true; }
                catch (TimeoutException) { return false; }
            }

            public static Spy Load()
            {
                Spy spy = new Spy();
                // The server receives the transparent proxy, so each IPlugin call it makes lands
                // in Invoke.
                TestServer.AddPlugin("spy", (IPlugin)spy.GetTransparentProxy());
                return spy;
            }
        }

        /// <summary>
        /// Writes a finished frame straight to the socket, unlike AresClient.Send, which takes an
        /// id and a writer.
        /// </summary>
        internal static void Send(AresClient peer, byte[] frame)
        {
            peer.Tcp.GetStream().Write(frame, 0, frame.Length);
        }

        internal static UserObject Remote(string name)
        {
            // The version text is checked again later through the linker's user list.
            return new UserObject { name = name, version = "Ares 2.1.1.3035", region = "r" };
        }

        /// <summary>
        /// Requests a link and waits for the ack, the end of the user list and the spy's OnLinkJoin
        /// named after Settings.ServerName; only then does the peer send room traffic.
        /// </summary>
        internal static AresClient Accepted(Spy spy)
        {
            AresClient peer = new AresClient();
            Send(peer, LinkPacketHelpers.RequestLinkPacket());
            Assert.NotNull(peer.WaitFor(ProtoMessage.RequestLinkAck));
            Assert.NotNull(peer.WaitFor(ProtoMessage.UserListEnd));
            Assert.True(spy.Saw("OnLinkJoin:" + Settings.ServerName));
            return peer;
        }

        [Fact]
        public void AcceptedLinkComesUpAndEndsWithStop()
        {
            Settings.RoomLinking = true;
            // The server is not in a using block, so it can be disposed while the peer is still
            // open.
            TestServer server = new TestServer();
            Spy spy = Spy.Load();
            using (AresClient peer = Accepted(spy))
            {
                Assert.True(CallistoServer.Linker.IsLinking && CallistoServer.Linker.Mode == LinkMode.Visible);
                // The accepted link's hashlink decodes back to this server's port.
                Assert.Equal((ushort)Settings.ServerPort, HashlinkHelpers.DecodeHashlink(CallistoServer.Linker.Hashlink).port);

                // The receive timeout makes a hung read fail after 5 s instead of blocking the
                // test.
                peer.Tcp.ReceiveTimeout = 5000;
                server.Dispose();
                // A Read that returns 0 means the server closed the link when it stopped.
                Assert.Equal(0, peer.Tcp.GetStream().Read(new byte[16], 0, 16));
            }
        }

        [Fact]
        public void RemoteUsersJoinTalkAndPartBeforeALocalClient()
        {
            Settings.RoomLinking = true;
            using (TestServer server = new TestServer())
            using (AresClient ann = ChatTests.Login("ann"))
            {
                Spy spy = Spy.Load();
                using (AresClient peer = Accepted(spy))
                {
                    // Each remote user joins through the peer and is announced to ann and to the
                    // plug-ins.
                    Send(peer, ChatPacketHelpers.Join(Remote("bob"), true));
                    Assert.True(ChatTests.Got(ann, ProtoMessage.Join, "bob"));
                    Assert.True(spy.Saw("OnJoin:bob"));
                    Assert.Equal("Ares 2.1.1.3035", CallistoServer.Linker.linked_users[0].Version);

                    Send(peer, ChatPacketHelpers.Public("bob", "hi all"));
                    Send(peer, ChatPacketHelpers.Emote("bob", "waves"));
                    // ForcePM carries bob's private message to the local user ann.
                    Send(peer, LinkPacketHelpers.ForcePM(Remote("ann"), "bob", "psst"));
                    Assert.True(ChatTests.Got(ann, ProtoMessage.Public, "hi all"));
                    Assert.True(ChatTests.Got(ann, ProtoMessage.Emote, "waves"));
                    Assert.True(ChatTests.Got(ann, ProtoMessage.Private, "psst"));
                    Assert.True(spy.Saw("OnTextAfter:bob,hi all"));
                    Send(peer, ChatPacketHelpers.UpdateUserStatus(Remote("bob")));
                    Assert.Equal("bob", ann.WaitFor(ProtoMessage.UpdateUserStatus).ReadString());

                    AresPacketWriter w = new AresPacketWriter();
                    w.WriteString("yo", false);
                    ann.Send(ProtoMessage.Public, w);
                    // ann's own public text travels the other way, out to the peer.
                    Assert.True(ChatTests.Got(peer, ProtoMessage.Public, "yo"));

                    Send(peer, ChatPacketHelpers.Part(Remote("bob")));
                    Assert.True(ChatTests.Got(ann, ProtoMessage.Part, "bob"));
                    Assert.True(spy.Saw("OnPart:bob"));
                    // After bob parts, the linker keeps no remote users.
                    Assert.Empty(CallistoServer.Linker.linked_users);
                }
            }
        }

        [Fact]
        public void PartDropsOnlyTheUserOfThatNameAmongSameAddressUsers()
        {
            Settings.RoomLinking = true;
            using (TestServer server = new TestServer())
            using (AresClient ann = ChatTests.Login("ann"))
            using (AresClient peer = Accepted(Spy.Load()))
            {
                // bob and carl are built alike except for the name, so the Part for carl must pick
                // him by name; bob can still speak afterwards.
                Send(peer, ChatPacketHelpers.Join(Remote("bob"), true));
                Send(peer, ChatPacketHelpers.Join(Remote("carl"), true));
                Send(peer, ChatPacketHelpers.Part(Remote("carl")));
                Assert.True(ChatTests.Got(ann, ProtoMessage.Part, "carl"));

                Send(peer, ChatPacketHelpers.Public("bob", "still here"));
                Assert.True(ChatTests.Got(ann, ProtoMessage.Public, "still here"));
            }
        }

        [Fact]
        public void LinkedAdminCommandReachesPluginsOnlyWhenAllowed()
        {
            Settings.RoomLinking = true;
            using (TestServer server = new TestServer())
            {
                Spy spy = Spy.Load();
                using (AresClient peer = Accepted(spy))
                {
                    Send(peer, ChatPacketHelpers.Join(Remote("boss"), true));
                    // With AdminLinking off, the kick must not reach plug-ins; once the spy sees
                    // the public line sent after it, the kick frame has been handled.
                    Settings.AdminLinking = false;
                    Send(peer, LinkPacketHelpers.AdminCommand("boss", "nobody", "kick", "now"));
                    Send(peer, ChatPacketHelpers.Public("boss", "x"));
                    Assert.True(spy.Saw("OnTextAfter:boss,x"));
                    Settings.AdminLinking = true;
                    Send(peer, LinkPacketHelpers.AdminCommand("boss", "nobody", "ban", "later"));
                    // With AdminLinking on, the ban reaches OnLinkCommand, and the unknown target
                    // logs as an empty field.
                    Assert.True(spy.Saw("OnLinkCommand:boss,ban,,later"));
                    lock (spy.calls) Assert.DoesNotContain("OnLinkCommand:boss,kick,,now", spy.calls);
                    // AdminLinking is switched off again so later tests start without it.
                    Settings.AdminLinking = false;
                }
            }
        }

        [Fact]
        public void RequestIsRefusedWhenLinkingIsOffOrALinkIsUp()
        {
            Settings.RoomLinking = false;
            using (TestServer server = new TestServer())
            {
                using (AresClient peer = new AresClient())
                {
                    Send(peer, LinkPacketHelpers.RequestLinkPacket());
                    // With linking off, the request gets LinkingRefused; with a link already up, a
                    // second request gets RoomAlreadyLinking.
                    Assert.Equal((byte)LinkError.LinkingRefused, peer.WaitFor(ProtoMessage.LinkError).ReadByte());
                }
                Settings.RoomLinking = true;
                using (AresClient first = Accepted(Spy.Load()))
                using (AresClient second = new AresClient())
                {
                    Send(second, LinkPacketHelpers.RequestLinkPacket());
                    Assert.Equal((byte)LinkError.RoomAlreadyLinking, second.WaitFor(ProtoMessage.LinkError).ReadByte());
                }
            }
        }

        [Fact]
        public void OutgoingLinkThroughThePluginApiComesUp()
        {
            Settings.RoomLinking = true;
            // A local listener on a free port plays the far room for the outgoing link.
            TcpListener remote = new TcpListener(IPAddress.Loopback, TestServer.FreePort());
            remote.Start();
            using (TestServer server = new TestServer())
            {
                Spy spy = Spy.Load();
                IHost host = new CallistoPluginHost(server.DataPath);
                ushort port = (ushort)((IPEndPoint)remote.LocalEndpoint).Port;
                // Connect takes hashlink text encoded from the loopback address, the listener's
                // port and a room name.
                host.Linker.Connect(host.Hashlink.Encode(new ChannelObject { external_ip = IPAddress.Loopback, port = port, name = "far" }));

                using (AresClient peer = new AresClient(remote.AcceptTcpClient()))
                {
                    // The server opens with RequestLink; the test answers as the far room with the
                    // ack, after which the user list ends.
                    Assert.NotNull(peer.WaitFor(ProtoMessage.RequestLink));
                    Send(peer, LinkPacketHelpers.RequestLinkAckPacket());
                    Assert.NotNull(peer.WaitFor(ProtoMessage.UserListEnd));
                    // An outgoing link reports itself as linked and Hidden, named
                    // Settings.ServerName, on the far room's port.
                    Assert.Equal(new object[] { true, LinkMode.Hidden, Settings.ServerName, port },
                        new object[] { host.Linker.IsLinked, host.Linker.Mode, host.Linker.Name, host.Linker.Port });

                    // A CONN_LOST error from the far room reaches the plug-ins and ends the link.
                    Send(peer, LinkPacketHelpers.LinkError(LinkError.CONN_LOST));
                    Assert.True(spy.Saw("OnLinkError:" + Settings.ServerName + ",CONN_LOST"));
                    Assert.False(host.Linker.IsLinked);
                }
            }
            // The listener is stopped only after the server has been disposed.
            remote.Stop();
        }

        [Fact]
        public void ConnectErrorsReachPlugins()
        {
            Settings.RoomLinking = true;
            using (TestServer server = new TestServer())
            {
                Spy spy = Spy.Load();
                IHost host = new CallistoPluginHost(server.DataPath);
                // Errors raised before a link has a name log with an empty name, hence
                // "OnLinkError:,".
                host.Linker.Connect("arlnk://nonsense");
                Assert.True(spy.Saw("OnLinkError:,BadHashlink"));
                // The room's own hashlink is refused as SelfLink.
                host.Linker.Connect(host.Room.Hashlink);
                Assert.True(spy.Saw("OnLinkError:,SelfLink"));

                // Nothing listens on this port, so the room never answers.
                host.Linker.Connect(host.Hashlink.Encode(new ChannelObject { external_ip = IPAddress.Loopback, port = (ushort)TestServer.FreePort() }));
                // The failed connect may be reported as CONN_LOST or TimedOut; the 20 s wait
                // covers the first, and only if it fails is the second checked, with 1 ms, since
                // its time has already passed.
                Assert.True(spy.Saw("OnLinkError:,CONN_LOST", 20000) || spy.Saw("OnLinkError:,TimedOut", 1));
                Assert.False(CallistoServer.Linker.IsActive);
            }
        }

        [Fact]
        public void HashlinkRoundTripsAndRefusesBadInput()
        {
            ChannelObject room = new ChannelObject { external_ip = IPAddress.Parse("81.2.3.4"), local_ip = IPAddress.Parse("192.168.1.5"), port = 5555, name = "Ünïcode room", topic = "t" };
            string link = HashlinkHelpers.EncodeHashlink(room);
            Assert.StartsWith("arlnk://", link);

            // A leading backslash is accepted, and every field, including the non-ASCII name,
            // decodes back equal.
            ChannelObject back = HashlinkHelpers.DecodeHashlink("\\" + link);
            Assert.Equal(new object[] { room.external_ip, room.local_ip, room.port, room.name, room.topic },
                new object[] { back.external_ip, back.local_ip, back.port, back.name, back.topic });

            // Text that is not base64, a 40-byte payload of zeros, a cut-off link and an empty
            // string each decode to null rather than throwing.
            Assert.Null(HashlinkHelpers.DecodeHashlink("arlnk://not base64!"));
            Assert.Null(HashlinkHelpers.DecodeHashlink("arlnk://" + Convert.ToBase64String(new byte[40])));
            Assert.Null(HashlinkHelpers.DecodeHashlink(link.Substring(0, 20)));
            Assert.Null(HashlinkHelpers.DecodeHashlink(""));
        }
    }
}
