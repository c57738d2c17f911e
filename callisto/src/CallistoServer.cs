/*
 * Runs the chat server on one background thread: Start launches BackgroundWorker, which resets
 * stats, creates the user and web pools, loads captcha guids, opens the TCP and UDP listeners,
 * then polls in a loop with a 50 ms sleep until terminate is set. Each pass runs the periodic
 * jobs, accepts pending sockets into UserPool slots and services each connected user's I/O and
 * packets. It then runs the web server, the server link and the UDP listener in that order. Stop
 * sets the flag, waits for the thread, and then tears down the listeners, pools, link and web
 * server; the bool overload only sets the flag.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace callisto
{
    class CallistoServer
    {
        public delegate void UdpReportDelegate();
        public event UdpReportDelegate OnUdpReport;
        /// <summary>
        /// Static, so other classes such as LinkedUserObject reach the link through
        /// CallistoServer.Linker. Each BackgroundWorker run replaces it with a new LinkClient.
        /// </summary>
        public static LinkClient Linker;
        private TcpListener tserver;
        private UdpListener userver;
        private WebServer wserver;
        private Thread thread;

        public void Start()
        {
            terminate = false;
            thread = new Thread(BackgroundWorker);
            thread.Start();
        }

        public void Stop()
        {
            terminate = true;
            // Joining first ensures the loop has exited before its listeners and pools are torn
            // down beneath it.
            thread.Join();

            // If the TCP listener failed to start, the worker returned before creating userver, so
            // these calls can throw; any failure is ignored.
            try { tserver.Stop(); }
            catch { }
            
            try { userver.Stop(); }
            catch { }

            UserPool.KillUserPool();

            if (Linker.IsLinking)
                Linker.Disconnect();

            if(wserver != null)
                wserver.Stop();
        }

        /// <summary>
        /// Only signals the loop to end; it neither waits for the thread nor releases listeners,
        /// pools or the link.
        /// </summary>
        public void Stop(bool x)
        {
            terminate = true;
        }

        /// <summary>
        /// Volatile, so the worker thread sees writes made by Start and Stop on another thread.
        /// </summary>
        private volatile bool terminate = false;
        private void BackgroundWorker()
        {
            CallistoPluginStats.ResetStats();

            UserPool.CreateUserPool();
            WebPool.CreateUserPool();

            Captcha.LoadGuids();

            Linker = new LinkClient();

            tserver = new TcpListener(IPAddress.Any, Settings.ServerPort);

            try
            {
               tserver.Start();
            }
            catch
            {
                // If the port is taken, the worker returns here and the polling loop never runs.
                MessageBox.Show("This port is already in use by a different application", "Callisto Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            userver = new UdpListener();

            try
            {
                userver.Start();
            }
            catch
            {
                MessageBox.Show("This port is already in use by a different application", "Callisto Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            wserver = new WebServer(Helpers.UnixTime);

            uint typer_timer = Helpers.UnixTime;
            uint clock = Helpers.UnixTime;
            // Backdated by six hours so that Proxies.Update runs as soon as the clock passes the
            // start second, rather than six hours later.
            uint proxy_timer = Helpers.UnixTime-(6 * 3600);
            uint captcha_timer = Helpers.UnixTime;

            while (true)
            {
                if (terminate) return;

                uint unix_time = Helpers.UnixTime;

                // The comparisons are strict, so a job fires only after its full interval has
                // passed; with typer_timer at 1000, the list clears at 1061, not 1060.
                if (typer_timer + 60 < unix_time)
                {
                    typer_timer = unix_time;
                    Helpers.last_typer.Clear();
                }

                // Runs at most once per UnixTime second. OnUdpReport is raised without a null
                // check, so a handler has to be attached before Start.
                if (clock < unix_time)
                {
                    clock = unix_time;
                    ServerEvents.OnTimer();
                    UserPool.UpdateFastPingers(unix_time);
                    OnUdpReport();
                }

                if (proxy_timer + (6 * 3600) < unix_time)
                {
                    proxy_timer = unix_time;
                    Proxies.Update();
                }

                if (captcha_timer + 30 * 60 < unix_time)
                {
                    captcha_timer = unix_time;
                    Captcha.SaveGuids();
                }

                ListenForNewConnections(unix_time);
                ServiceConnectedUsers(unix_time);
                wserver.DoTasks(unix_time);
                ServiceLink(unix_time);
                userver.DoTasks(unix_time);

                ServerEvents.STT();
                // The 50 ms sleep caps the loop at about 20 passes a second, which also bounds how
                // quickly new connections are noticed.
                Thread.Sleep(50);
            }
        }

        private void ListenForNewConnections(uint time)
        {
            // Drains every queued connection on each pass.
            while (tserver.Pending())
            {
                Socket so = tserver.AcceptSocket();

                if (!userver.IsFirewall(so))
                {
                    // Returns -1 when the pool is full, and the socket is then disconnected and
                    // closed. Otherwise the slot index becomes the new user's ushort id.
                    int i = UserPool.NextAvailable;

                    if (i > -1)
                        UserPool.Pool[i] = new UserObject(so, (ushort)i, time);
                    else
                    {
                        so.Disconnect(false);
                        so.Close();
                    }
                }
            }
        }

        private void ServiceConnectedUsers(uint time)
        {
            // The pool is a fixed set of slot objects, and unconnected slots are skipped.
            foreach (UserObject uo in UserPool.Pool)
            {
                if (!uo.Connected)
                    continue;

                uo.DispatchOutbound();
                uo.ReceiveInbound();

                if (!uo.logged_in)
                {
                    // HTML5 clients move to WebPool with an id offset of 700 (slot 3 becomes 703).
                    // Clearing socket stops this UserObject from owning the connection. If WebPool
                    // is full or allow_silverlight is off, the client is dropped instead.
                    if (uo.IsHTML5)
                    {
                        int i = WebPool.NextAvailable;

                        if (i > -1 && Settings.allow_silverlight)
                        {
                            WebPool.Pool[i] = new WebUser(uo, i + 700, time);
                            uo.socket = null; 
                        }
                        else
                            uo.Disconnect();

                        continue;
                    }

                    // Users not yet logged in get 10 seconds from spawn_time, while logged-in
                    // users are dropped after 300 s without an update.
                    if (time > (uo.spawn_time + 10))
                    {
                        uo.Disconnect();
                        continue;
                    }
                }
                else
                {
                    if (time > (uo.last_update_time + 300))
                    {
                        uo.Disconnect();
                        continue;
                    }
                }

                // More than three receive failures end the connection.
                if (uo.receive_fails > 3)
                {
                    uo.Disconnect();
                    continue;
                }

                AresPacket p;
                while ((p = uo.NextPacket) != null)
                {
                    // Once a packet disconnects the user, the remaining queued packets are drained
                    // without processing.
                    if (!uo.Connected)
                        continue;

                    try
                    {
                        // Only CLIENT_TO_PARENT packets may exceed 4040 bytes. An oversized packet
                        // of any other type, or any exception from Eval, disconnects the user and
                        // stops the loop.
                        if (p.Msg != ICallisto.ProtoMessage.CLIENT_TO_PARENT)
                        {
                            if (p.Packet.Length > 4040)
                                throw new Exception();
                        }

                        ChatPacketProcessor.Eval(uo, p.Msg, new AresPacketReader(p.Packet), time);
                    }
                    catch
                    {
                        uo.Disconnect();
                        break;
                    }
                }
            }
        }

        private void ServiceLink(uint time)
        {
            
            // Nothing happens unless the link is active; in client mode, ClientConnected must also
            // return true.
            if (!Linker.IsActive)
                return;

            if (Linker.Mode == ICallisto.LinkMode.LINK_CLIENT)
                if (!Linker.ClientConnected(time))
                    return;

            Linker.DispatchOutbound();
            Linker.ReceiveInbound();

            // A silence of more than 180 s counts as a time-out. The Pong sent every 60 s below
            // keeps traffic flowing toward the peer.
            if (time > (Linker.last_update_received_time + 180))
            {
                Linker.PartAndDisconnect();
                ServerEvents.OnLinkError(Linker, ICallisto.LinkError.LINK_TIMED_OUT);
                return;
            }

            if (time > (Linker.last_update_sent_time + 60)) //one minute
            {
                Linker.last_update_sent_time = time;
                Linker.SendPacket(LinkPacketHelpers.Pong());
            }

            if (Linker.receive_fails > 3)
            {
                Linker.PartAndDisconnect();
                ServerEvents.OnLinkError(Linker, ICallisto.LinkError.CONN_LOST);
                return;
            }

            AresPacket packet;

            while ((packet = Linker.NextPacket) != null)
            {
                try
                {
                    // Link packets use a 4000-byte limit, lower than the 4040 bytes allowed for
                    // users. Any failure parts the link and reports INVALID_CONNECTION.
                    if (packet.Msg != ICallisto.ProtoMessage.CLIENT_TO_PARENT)
                    {
                        if (packet.Packet.Length > 4000)
                            throw new Exception();
                    }

                    LinkPacketProcessor.Eval(packet.Msg, new AresPacketReader(packet.Packet), time);
                }
                catch
                {
                    Linker.PartAndDisconnect();
                    ServerEvents.OnLinkError(Linker, ICallisto.LinkError.INVALID_CONNECTION);
                    return;
                }
            }
        }
    }
}
