/*
 * These tests drive a running test server through a hand-rolled WebSocket client and through
 * regular chat clients, and check that both sides see each other's joins, lines, emotes, parts,
 * commands, room moves and renames. WebClient keeps one receive buffer that both Raw and WaitFor
 * consume from the front, so bytes left over after a handshake reply are read later as frames. The
 * tests also check both handshake versions, flood closing, and the captcha flow with its saved
 * list of trusted ids. Each test builds a fresh TestServer and puts the shared static settings
 * back when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    /// <summary>A browser client: WebSocket handshake, masked text frames out, unmasked frames in.</summary>
    class WebClient : IDisposable
    {
        /// <summary>
        /// Connects as soon as the object is built, so the server for the test must already be
        /// listening on Settings.ServerPort.
        /// </summary>
        public TcpClient Tcp = new TcpClient("127.0.0.1", Settings.ServerPort);
        public bool Closed;
        /// <summary>
        /// Bytes received but not yet consumed; Raw and WaitFor remove them from the front.
        /// </summary>
        List<byte> buffer = new List<byte>();

        public const string Request = "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n";
        /// <summary>
        /// Latin-1 maps each char to one byte and back, so strings holding "\0" or "\xff" go over
        /// the wire as those single bytes.
        /// </summary>
        public static Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>Sends raw text, returns the reply up to the blank line and extra bytes more.</summary>
        public string Raw(string request, int extra = 0)
        {
            byte[] b = Latin1.GetBytes(request);
            Tcp.GetStream().Write(b, 0, b.Length);
            DateTime end = DateTime.Now.AddSeconds(3);
            int head;
            // Loops until the header terminator is buffered and also extra bytes past it, e.g.
            // extra 16 needs head + 4 + 16 bytes in the buffer.
            while ((head = Latin1.GetString(buffer.ToArray()).IndexOf("\r\n\r\n")) < 0 || buffer.Count < head + 4 + extra)
                if (!Fill(end)) return Latin1.GetString(buffer.ToArray());
            string reply = Latin1.GetString(buffer.ToArray(), 0, head + 4 + extra);
            // Only the reply is removed; anything after it stays buffered for the next read.
            buffer.RemoveRange(0, head + 4 + extra);
            return reply;
        }

        public static WebClient Login(string name, Guid guid)
        {
            WebClient w = new WebClient();
            // The handshake reply is read and dropped before the first frame is sent.
            w.Raw(Request);
            // BitConverter gives "AA-BB-..." for the 16 bytes; without the dashes the id is 32 hex
            // digits, followed directly by the name.
            w.Send("LOGIN:" + BitConverter.ToString(guid.ToByteArray()).Replace("-", "") + name);
            return w;
        }

        public void Send(string text, byte opcode = 0x81)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // The second byte is the mask bit plus a 7-bit length, so this framing only holds for
            // payloads under 126 bytes; 1, 2, 3, 4 is the mask key.
            List<byte> f = new List<byte> { opcode, (byte)(0x80 | data.Length), 1, 2, 3, 4 };
            // Each payload byte is XORed with the key byte at i % 4, which is i % 4 + 1 for this
            // key.
            for (int i = 0; i < data.Length; i++) f.Add((byte)(data[i] ^ (i % 4 + 1)));
            Tcp.GetStream().Write(f.ToArray(), 0, f.Count);
        }

        bool Fill(DateTime end)
        {
            if (DateTime.Now > end || Closed) return false;
            // Polls for 20 ms and returns true without reading, so the caller keeps looping until
            // the deadline.
            if (!Tcp.Client.Poll(20000, SelectMode.SelectRead)) return true;
            byte[] b = new byte[8192];
            int n = 0;
            // A failed read leaves n at 0 and so counts as a closed connection.
            try { n = Tcp.GetStream().Read(b, 0, b.Length); } catch { }
            buffer.AddRange(new ArraySegment<byte>(b, 0, n));
            return !(Closed = n == 0);
        }

        /// <summary>Skips text frames to the one starting with prefix; null on timeout or close.</summary>
        public string WaitFor(string prefix, int ms = 3000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                // The server's frames are unmasked, so the second byte is the payload length and a
                // frame is complete once 2 + length bytes are buffered.
                while (buffer.Count >= 2 && buffer.Count >= 2 + buffer[1])
                {
                    Assert.Equal(0x81, buffer[0]);
                    Assert.True(buffer[1] < 126); // unmasked, and short in these tests
                    string text = Encoding.UTF8.GetString(buffer.ToArray(), 2, buffer[1]);
                    buffer.RemoveRange(0, 2 + buffer[1]);
                    // Frames without the prefix are dropped, so one call can skip many earlier
                    // messages.
                    if (text.StartsWith(prefix)) return text;
                }
                if (!Fill(end)) return null;
            }
        }

        public void Dispose() { Tcp.Close(); }
    }

    /// <summary>A plug-in that obeys "vroom N" and "rename X" commands, as room plug-ins do.</summary>
    class CommandPlugin : RealProxy
    {
        public CommandPlugin() : base(typeof(IPlugin)) { }

        /// <summary>
        /// Every IPlugin call lands here: bool methods answer true, string methods hand back their
        /// last argument, and all others get null.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage m = (IMethodCallMessage)msg;
            Type rt = ((MethodInfo)m.MethodBase).ReturnType;
            if (m.MethodName == "OnCommand")
            {
                IUser u = (IUser)m.Args[0];
                string cmd = (string)m.Args[1];
                // ushort.Parse reads the rest of the line, e.g. "vroom 3" sets Vroom to 3.
                if (cmd.StartsWith("vroom ")) u.Vroom = ushort.Parse(cmd.Substring(6));
                if (cmd.StartsWith("rename ")) u.Name = cmd.Substring(7);
            }
            object r = rt == typeof(bool) ? (object)true : rt == typeof(string) ? m.Args[m.ArgCount - 1] : null;
            return new ReturnMessage(r, m.Args, m.ArgCount, m.LogicalCallContext, m);
        }
    }

    [Collection("server")]
    public class WebTests : IDisposable
    {
        TestServer server;

        public WebTests()
        {
            // Turned on so the web client's connection is accepted; Dispose turns it off again.
            Settings.allow_silverlight = true;
            server = new TestServer();
            // Cleared so state left by an earlier test does not carry into this one.
            Helpers.last_typer.Clear();
        }

        public void Dispose()
        {
            server.Dispose();
            Settings.allow_silverlight = false;
            // Reset here as well, because the captcha test turns it on.
            Settings.ban_spambots = false;
        }

        static void Say(AresClient c, ProtoMessage msg, string text)
        {
            AresPacketWriter w = new AresPacketWriter();
            w.WriteString(text);
            c.Send(msg, w);
        }

        /// <summary>The next message of this id as "name:text".</summary>
        static string Text(AresClient c, ProtoMessage msg)
        {
            AresPacketReader r = c.WaitFor(msg);
            // A Part carries only a name, so it comes out as "name:".
            return r.ReadString() + ":" + (r.EOF ? "" : r.ReadString());
        }

        [Fact]
        public void WebUserJoinsTalksWithChatClientsAndParts()
        {
            using (AresClient chat = ChatTests.Login("chatter"))
            using (WebClient web = WebClient.Login("webby", Guid.NewGuid()))
            {
                // In replies, the numbers before the second colon are the lengths of the fields
                // joined after it, e.g. 5 for "webby".
                Assert.Equal("ACK:5:webby", web.WaitFor("ACK:"));
                Assert.NotNull(web.WaitFor("USERLIST:7,1:chatter"));
                Assert.NotNull(web.WaitFor("USERLIST_END:"));
                // Join packets are skipped until one names the web user between NUL bytes.
                while (!Encoding.UTF8.GetString(chat.WaitFor(ProtoMessage.Join).ReadBytes()).Contains("\0webby\0")) { }

                web.Send("PUBLIC:hello");
                Assert.Equal("webby:hello", Text(chat, ProtoMessage.Public));
                web.Send("EMOTE:waves");
                Assert.Equal("webby:waves", Text(chat, ProtoMessage.Emote));
                Say(chat, ProtoMessage.Public, "hi web");
                // 7 and 6 are the lengths of "chatter" and "hi web".
                Assert.Equal("PUBLIC:7,6:chatterhi web", web.WaitFor("PUBLIC:7"));
                Say(chat, ProtoMessage.Emote, "nods");
                Assert.Equal("EMOTE:7,4:chatternods", web.WaitFor("EMOTE:7"));

                // Opcode 0x88 is a WebSocket close frame, which the chat client sees as a Part.
                web.Send("", 0x88);
                Assert.Equal("webby:", Text(chat, ProtoMessage.Part));
            }
        }

        [Fact]
        public void CommandsAnswerAWebUser()
        {
            using (WebClient web = WebClient.Login("asker", Guid.NewGuid()))
            {
                web.Send("COMMAND:version");
                // Asked directly and as a "#" line in public; both must be answered.
                Assert.Contains("Version", web.WaitFor("NOSUCH:18"));
                web.Send("PUBLIC:#version");
                Assert.Contains("Version", web.WaitFor("NOSUCH:18"));
            }
        }

        [Fact]
        public void VroomChangeAndRenameAreSeenByOthers()
        {
            // Registered before any login, so every user in this test passes through
            // CommandPlugin.
            TestServer.AddPlugin("commands", (IPlugin)new CommandPlugin().GetTransparentProxy());

            AresClient chat = ChatTests.Login("chatter");
            WebClient other = WebClient.Login("other", Guid.NewGuid());
            // "other" must finish joining first, or it would miss the mover's join.
            Assert.NotNull(other.WaitFor("USERLIST_END:"));
            using (chat) using (other)
            using (WebClient web = WebClient.Login("mover", Guid.NewGuid()))
            {
                Assert.NotNull(other.WaitFor("JOIN:5,1:mover0"));
                Assert.NotNull(web.WaitFor("USERLIST_END:"));
                web.Send("COMMAND:vroom 3");
                Assert.NotNull(other.WaitFor("PART:5:mover"));
                Assert.Equal("mover:", Text(chat, ProtoMessage.Part));
                Assert.NotNull(web.WaitFor("ACK:5:mover"));
                // After moving to vroom 3 the mover must not be sent a user list holding chatter.
                Assert.Null(web.WaitFor("USERLIST:7,1:chatter", 500));

                web.Send("COMMAND:vroom 0");
                Assert.NotNull(other.WaitFor("JOIN:5,1:mover0"));
                web.Send("COMMAND:rename newname");
                Assert.NotNull(other.WaitFor("PART:5:mover"));
                // A rename shows up to others as a part under the old name and a join under the
                // new one.
                Assert.NotNull(other.WaitFor("JOIN:7,1:newname0"));
                Assert.NotNull(web.WaitFor("ACK:7:newname"));
            }
        }

        [Fact]
        public void HandshakesOfBothProtocolVersions()
        {
            using (WebClient web = new WebClient())
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", web.Raw(WebClient.Request));

            using (WebClient web = new WebClient())
            {
                string reply = web.Raw("GET /demo HTTP/1.1\r\nHost: example.com\r\nConnection: Upgrade\r\nSec-WebSocket-Key2: 12998 5 Y3 1  .P00\r\n" +
                    "Upgrade: WebSocket\r\nSec-WebSocket-Key1: 4 @1  46546xW%0l 1 5\r\nOrigin: http://example.com\r\n\r\n^n:ds[4U", 16);
                Assert.Contains("Sec-WebSocket-Location: ws://example.com/\r\n", reply);
                Assert.EndsWith("\r\n\r\n8jKS'y:G*Co,Wxa-", reply);

                // After the old handshake, messages go between a NUL byte and a 0xFF byte instead
                // of in frames.
                Assert.StartsWith("\0ACK:5:oldie\xff\0TOPIC_FIRST:", web.Raw("\0LOGIN:" + new string('0', 32) + "oldie\xff"));
            }
        }

        [Fact]
        public void OldHandshakeKeyBytesMayHoldALineEnd()
        {
            using (WebClient web = new WebClient())
                Assert.StartsWith("HTTP/1.1 101", web.Raw("GET /demo HTTP/1.1\r\nHost: example.com\r\nConnection: Upgrade\r\nSec-WebSocket-Key2: 12998 5 Y3 1  .P00\r\n" +
                    "Upgrade: WebSocket\r\nSec-WebSocket-Key1: 4 @1  46546xW%0l 1 5\r\nOrigin: http://example.com\r\n\r\nab\r\ncdef", 16));
        }

        [Fact]
        public void QuickLinesAfterALullAreAFlood()
        {
            using (WebClient web = WebClient.Login("quick", Guid.NewGuid()))
            {
                Assert.NotNull(web.WaitFor("USERLIST_END:"));
                // Waits out a quiet spell longer than two seconds before the burst of five lines.
                Thread.Sleep(2100);
                for (int i = 0; i < 5; i++) web.Send("PUBLIC:line " + i);
                // No frame starts with "NEVER", so this just reads until the server closes the
                // socket or the time runs out.
                Assert.Null(web.WaitFor("NEVER"));
                Assert.True(web.Closed);
            }
        }

        [Fact]
        public void CaptchaTrustsRightAnswersDropsThreeMissesAndBansSpam()
        {
            Settings.ban_spambots = true;
            Regex question = new Regex(@"(\d+) plus (\d+)");
            try
            {
                using (WebClient web = WebClient.Login("guesser", Guid.NewGuid()))
                {
                    // With ban_spambots on, a new id is first asked a question.
                    Assert.NotNull(web.WaitFor("NOSUCH:"));
                    for (int i = 0; i < 3; i++)
                    {
                        web.Send("PUBLIC:nope");
                        // Wrong answers are echoed back to the sender: 7 is the length of
                        // "guesser" and 4 of "nope".
                        Assert.NotNull(web.WaitFor("PUBLIC:7,4:guessernope"));
                    }
                    // After the third miss no new question comes and the socket is closed.
                    Assert.Null(web.WaitFor("NOSUCH:"));
                    Assert.True(web.Closed);
                }

                Guid guid = Guid.NewGuid();
                using (WebClient web = WebClient.Login("solver", guid))
                {
                    // The question may be split over two messages, so both are joined before the
                    // regex picks out the two numbers.
                    Match m = question.Match(web.WaitFor("NOSUCH:") + web.WaitFor("NOSUCH:"));
                    web.Send("PUBLIC:" + (int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value)));
                    // 6 is the length of "solver"; the answer is echoed as a public line.
                    Assert.NotNull(web.WaitFor("PUBLIC:6"));
                }
                Captcha.SaveGuids();
                // Saving and loading again shows that the trusted id survives a reload.
                Captcha.LoadGuids();
                Assert.True(Captcha.IsTrusted(guid));

                using (WebClient web = WebClient.Login("solver", guid))
                {
                    Assert.NotNull(web.WaitFor("USERLIST_END:"));
                    // A trusted id gets the user list and no question.
                    Assert.Null(web.WaitFor("NOSUCH:", 500));
                    web.Send("PUBLIC:buy now");
                    Assert.NotNull(web.WaitFor("PUBLIC:6,7:solver"));
                    web.Send("", 0x88);
                    Assert.Null(web.WaitFor("NEVER"));
                }

                using (WebClient web = WebClient.Login("solver", Guid.NewGuid()))
                    Assert.Null(web.WaitFor("ACK:"));
            }
            finally { BanManager.Clear(); }
        }
    }
}
