/*
 * Manages one TCP room link, either accepted from another server or opened outward from a decoded
 * hashlink. Outgoing data is queued with SendPacket and written by DispatchOutbound.
 * ReceiveInbound collects incoming bytes, cuts them into framed packets and unpacks zipped ones,
 * and NextPacket hands them out in arrival order. For an outgoing link, Connect starts a
 * non-blocking connect and ClientConnected must then be polled until it reports success or a
 * timeout. The disconnect methods close the socket and empty the linked user list, and differ in
 * whether they flush output first or announce parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Timer = System.Timers.Timer;

namespace callisto
{
    internal class LinkClient : ICallisto.ILink
    {
        /// <summary>
        /// A link counts as active as soon as a socket exists, even before the connect completes;
        /// it counts as linking only once logged_in is also set.
        /// </summary>
        internal bool IsActive { get { return socket != null; } }
        internal bool IsLinking { get { return socket != null && logged_in; } }

        //tcp
        List<byte> data_in = new List<byte>();
        /// <summary>
        /// Whole packets waiting to be written, oldest first.
        /// </summary>
        Queue<byte[]> data_out = new Queue<byte[]>();
        /// <summary>
        /// Bytes of the head of data_out already sent, as a send may take only part of a packet.
        /// </summary>
        int data_out_sent = 0;
        /// <summary>
        /// Packets already cut from data_in, including those unpacked from CmdZip, waiting to be
        /// taken through NextPacket.
        /// </summary>
        List<AresPacket> formatted_packets = new List<AresPacket>();

        //users
        internal List<LinkedUserObject> linked_users = new List<LinkedUserObject>();
        internal int receive_fails = 0;

        internal string hashlink = String.Empty;
        public string Hashlink { get { return hashlink; } }

        public ushort UserCount { get { return (ushort)linked_users.Count; } }

        internal string room_name = String.Empty;
        public string Name { get { return room_name; } }

        internal ICallisto.LinkMode mode = ICallisto.LinkMode.Visible;

        internal Socket socket = null;
        internal IPAddress target_ip = IPAddress.Any;
        public IPAddress ExternalIP { get { return target_ip; } }

        internal ushort target_port = 0;
        public ushort Port { get { return target_port; } }

        public ICallisto.LinkMode Mode { get { return mode; } }

        internal Boolean connected = false;
        internal Boolean logged_in = false;
        internal UInt32 session_spawn_time = 0;
        internal UInt32 last_update_sent_time = 0;
        internal UInt32 last_update_received_time = 0;
        internal UInt16 protocol = 0;

        public LinkClient()
        {
        
        }

        /// <summary>
        /// Set up for a link another server opened to us: the socket is already connected, so
        /// connected starts true, but target_port is left at 0.
        /// </summary>
        public LinkClient(Socket socket, UInt32 session_spawn_time)
        {
            this.mode = ICallisto.LinkMode.Visible;
            this.session_spawn_time = session_spawn_time;
            this.last_update_sent_time = session_spawn_time;
            this.last_update_received_time = session_spawn_time;

            this.socket = socket;
            this.socket.Blocking = false;
            this.target_ip = ((IPEndPoint)socket.RemoteEndPoint).Address;

            this.connected = true;
            this.logged_in = false;
            this.receive_fails = 0;

            this.data_in.Clear();
            this.data_out.Clear();
            this.formatted_packets.Clear();
        }

        public void Connect(string hashlink, UInt32 session_spawn_time)
        {
            // The RoomAlreadyLinking error is also reported when room linking is turned off in
            // settings.
            if (CallistoServer.Linker.IsActive || !Settings.RoomLinking)
            {
                ServerEvents.OnLinkError(this, ICallisto.LinkError.RoomAlreadyLinking);
                return;
            }

            //Decode hashlink
            ChannelObject c = HashlinkHelpers.DecodeHashlink(hashlink);

            if (c == null)
            {
                ServerEvents.OnLinkError(this, ICallisto.LinkError.BadHashlink);
                return;
            }


            //If local then abort
            if (Helpers.IsLocalHost(c.external_ip) && (ushort)(Settings.ServerPort) == c.port)
            {
                ServerEvents.OnLinkError(this, ICallisto.LinkError.SelfLink);
                return;
            }

            // Outgoing links start Hidden, while accepted links start Visible.
            this.mode = ICallisto.LinkMode.Hidden;
            this.session_spawn_time = session_spawn_time;
            this.last_update_sent_time = session_spawn_time;
            this.last_update_received_time = session_spawn_time;

            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                        ProtocolType.Tcp);
            this.socket.Blocking = false;
            this.target_ip = c.external_ip;
            this.target_port = c.port;

            this.connected = false;
            this.logged_in = false;
            this.receive_fails = 0;

            this.data_in.Clear();
            this.data_out.Clear();
            this.data_out_sent = 0;
            this.formatted_packets.Clear();
            this.linked_users.Clear();

            //Send it a link request on connect
            SendPacket(LinkPacketHelpers.RequestLinkPacket());

            // On a non-blocking socket Connect usually throws WouldBlock while the connect is
            // still in progress. The exception is swallowed, and completion is picked up later by
            // ClientConnected.
            try
            {
                this.socket.Connect(new IPEndPoint(c.external_ip, c.port));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Polled for an outgoing link until it returns true. A socket that polls writable counts
        /// as connected. Example: spawned at 100, a call with time 116 while still unconnected
        /// reports TimedOut and disconnects, while 115 keeps waiting.
        /// </summary>
        internal bool ClientConnected(UInt32 time)
        {
            if (!connected)
            {
                if (time > this.session_spawn_time + 15)
                {
                    ServerEvents.OnLinkError(this, ICallisto.LinkError.TimedOut);
                    this.Disconnect();
                    return false;
                }

                if (socket.Poll(0, SelectMode.SelectWrite))
                {
                    this.connected = true;
                    // The spawn time is moved to the moment of connection, so later timing starts
                    // from there and not from the connect attempt.
                    this.session_spawn_time = time;
                    return true;
                }
                else
                    return false;
            }

            return true;
        }

        internal void SendAndDisconnect()
        {
            // Makes one non-blocking pass over the queue. Anything the socket does not take in
            // that pass stays queued when the socket is closed.
            this.DispatchOutbound();

            try
            {
                this.socket.Disconnect(false);
            }
            catch
            {
            }
            try
            {
                this.socket.Close();
            }
            catch
            {
            }
            this.socket = null;
            this.connected = false;
            this.linked_users.Clear();
        }

        internal void Disconnect()
        {
            try
            {
                this.socket.Disconnect(false);
            }
            catch
            {
            }
            try
            {
                this.socket.Close();
            }
            catch
            {
            }
            this.socket = null;
            this.connected = false;
            this.linked_users.Clear();
        }

        /// <summary>
        /// Before closing, a part is announced for each visible linked user to virtual room 0, to
        /// web clients and to the event handlers. Hidden users leave with no announcement.
        /// </summary>
        internal void PartAndDisconnect()
        {
            if (this.linked_users.Count > 0)
            {
                foreach (LinkedUserObject u in this.linked_users)
                {
                    if (u.visible)
                    {
                        UserPool.BroadcastToVroom(0, LinkPacketHelpers.Part(u));
                        WebPool.BroadcastAresPart(u);
                        ServerEvents.OnPart(u);
                    }
                }
            }

            try
            {
                this.socket.Disconnect(false);
            }
            catch
            {
            }
            try
            {
                this.socket.Close();
            }
            catch
            {
            }

            // IsLinking has to be read before socket is set to null, or it would always be false
            // here and OnLinkPart would never fire.
            if (IsLinking) ServerEvents.OnLinkPart(this);
            this.socket = null;
            this.connected = false;
            this.linked_users.Clear();
        }

        internal void SendPacket(byte[] data)
        {
            this.data_out.Enqueue(data);
        }

        internal void DispatchOutbound()
        {
            // Stops at the first send that throws, such as WouldBlock, or that takes only part of
            // a packet. The rest of that packet stays at the head of the queue and goes first on
            // the next call.
            while (this.data_out.Count > 0)
            {
                try
                {
                    byte[] d = this.data_out.Peek();
                    // The send resumes at data_out_sent, so a packet split across calls is
                    // continued from where it stopped. Example: a 100-byte packet that sends 60
                    // bytes leaves data_out_sent at 60, and the next call sends the remaining 40.
                    this.data_out_sent += this.socket.Send(d, this.data_out_sent, d.Length - this.data_out_sent, SocketFlags.None);
                    if (this.data_out_sent < d.Length)
                        return;

                    this.data_out_sent = 0;
                    // Dequeue happens only once the whole packet has been sent, so no part of a
                    // packet is dropped.
                    CallistoPluginStats.data_sent += (UInt64)(this.data_out.Dequeue().Length);
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The hashlink is built from the remote address and port together with the room name, with
        /// an empty topic and no local address.
        /// </summary>
        internal void BuildHashlink()
        {
			//Build a hashlink from all of the data this class contains
			var c = new ChannelObject ();

            c.name = this.room_name;
            c.topic = String.Empty;
            c.external_ip = this.target_ip;
            c.local_ip = IPAddress.Any;
            c.port = this.target_port;

            this.hashlink = HashlinkHelpers.EncodeHashlink(c);
        }
        
        internal void ReceiveInbound()
        {
            int size_of_recv = 0;
            byte[] recv_data = new byte[8192];
            SocketError error_code = SocketError.Success;

            try
            {
                var available = this.socket.Available;
                // Reads are capped at the size of the buffer, so at most 8192 bytes are taken per
                // call. The rest stays in the socket for the next call.
                if (available > 8192) available = 8192;
                size_of_recv = this.socket.Receive(recv_data, 0, available, SocketFlags.None, out error_code);
            }
            catch
            {
            }

            // A read of zero bytes counts as a failure unless the socket reported WouldBlock,
            // which only means there is no data yet. Any read that gets data resets the count.
            if (size_of_recv == 0)
            {
                if (error_code == SocketError.WouldBlock)
                    this.receive_fails = 0;
                else
                    this.receive_fails++;
            }
            else
            {
                CallistoPluginStats.data_received += (UInt64)size_of_recv;

                byte[] r = new byte[size_of_recv];
                Array.Copy(recv_data, r, size_of_recv);
                this.data_in.AddRange(r);
                this.receive_fails = 0;
            }

            // Each frame is a 2-byte length read by BitConverter in the machine's byte order, a
            // 1-byte message id, then that many payload bytes. Example: on a little-endian machine
            // the header 05 00 id needs 8 bytes in data_in before the frame is taken out.
            while (this.data_in.Count >= 3)
            {
                AresPacket ar = new AresPacket();
                ar.Size = BitConverter.ToUInt16(this.data_in.ToArray(), 0);
                ar.Msg = (ICallisto.ProtoMessage)(this.data_in[2]);

                // An incomplete frame stays at the front of data_in and the loop stops. It is
                // completed by bytes from later calls.
                if (this.data_in.Count >= ar.Size + 3)
                {
                    this.data_in.RemoveRange(0,3);
                    ar.Packet = this.data_in.GetRange(0, ar.Size).ToArray();
                    this.data_in.RemoveRange(0, ar.Size);
                    
                    if (ar.Msg == ICallisto.ProtoMessage.CmdZip)
                    {
                        try
                        {
                            // A zipped frame is replaced by the packets it contains. If unpacking
                            // throws, the whole frame is dropped and parsing goes on with the next
                            // one.
                            this.formatted_packets.AddRange(Helpers.GetPacketsFromZip(ar.Packet));
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        this.formatted_packets.Add(ar);
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns and removes the oldest parsed packet, or null when none is waiting.
        /// </summary>
        internal AresPacket NextPacket
        {
            get
            {
                if (this.formatted_packets.Count == 0)
                    return null;

                AresPacket ar = this.formatted_packets[0];

                this.formatted_packets.RemoveAt(0);
                return ar;
            }
        }
    }
}
