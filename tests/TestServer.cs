using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// Tests that touch the server's static state run one at a time in this collection.
    /// </summary>
    [CollectionDefinition("server", DisableParallelization = true)]
    public class ServerCollection { }

    /// <summary>
    /// A room in a fresh data folder on a free port of 127.0.0.1, started by the window's own
    /// start-up code (Form1.LoadRoom, Form1.StartServer) without a window.
    /// </summary>
    class TestServer : IDisposable
    {
        public CallistoServer Server;
        public string DataPath;

        public TestServer()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "callisto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Settings.Path = DataPath + "\\";
            Settings.ServerPort = FreePort();
            Form1.LoadRoom();
            Server = Form1.StartServer(() => { });
            WaitUntil(() => { try { new TcpClient("127.0.0.1", Settings.ServerPort).Close(); return true; } catch { return false; } });
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitUntil(Func<bool> done, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Puts a plug-in of the test straight into the room's list, as a loaded one.
        /// </summary>
        public static void AddPlugin(string name, IPlugin plugin)
        {
            ((List<CallistoPlugin>)typeof(CallistoPluginManager).GetField("plugins", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(ServerEvents.Plugins)).Add(new CallistoPlugin { Name = name, Plugin = plugin });
        }

        public void Dispose()
        {
            Form1.StopServer(Server);
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// A chat client speaking the Ares frame: u16 length, byte id, payload.
    /// </summary>
    class AresClient : IDisposable
    {
        public TcpClient Tcp;
        private List<byte> buffer = new List<byte>();

        public AresClient()
        {
            Tcp = new TcpClient("127.0.0.1", Settings.ServerPort);
        }

        public AresClient(TcpClient tcp)
        {
            Tcp = tcp;
        }

        public void Send(ProtoMessage msg, AresPacketWriter writer)
        {
            byte[] frame = writer.ToAresPacket(msg);
            Tcp.GetStream().Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// The next frame, or null when none arrives in time.
        /// </summary>
        public AresPacket Read(int ms = 3000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                if (buffer.Count >= 3)
                {
                    ushort size = BitConverter.ToUInt16(buffer.ToArray(), 0);
                    if (buffer.Count >= size + 3)
                    {
                        AresPacket p = new AresPacket { Size = size, Msg = (ProtoMessage)buffer[2], Packet = buffer.GetRange(3, size).ToArray() };
                        buffer.RemoveRange(0, size + 3);
                        return p;
                    }
                }
                if (DateTime.Now > end) return null;
                if (Tcp.Available > 0)
                {
                    byte[] b = new byte[Tcp.Available];
                    int n = Tcp.GetStream().Read(b, 0, b.Length);
                    for (int i = 0; i < n; i++) buffer.Add(b[i]);
                }
                else Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reads frames until one with this id arrives; null when none comes in time.
        /// </summary>
        public AresPacketReader WaitFor(ProtoMessage msg, int ms = 3000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                AresPacket p = Read((int)Math.Max(1, (end - DateTime.Now).TotalMilliseconds));
                if (p != null && p.Msg == msg) return new AresPacketReader(p.Packet);
            }
            return null;
        }

        public void Dispose()
        {
            Tcp.Close();
        }
    }
}
