/*
 * Drives a running chat server end to end through real client sockets: each test starts a
 * TestServer, logs clients in with Login, sends frames with Send, and checks what other clients
 * receive through Got or WaitFor. RecordingPlugin is registered through Plugin. It logs the hooks
 * the server calls as "event:user" strings and refuses any hook whose name appears in its Veto
 * text, so tests can both watch and steer the server's decisions. Several tests change static
 * state such as Settings, Passwords or BanManager, and the shared "server" collection keeps these
 * tests from running alongside each other.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Forms;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// A plug-in that records the events it sees and vetoes what Veto names.
    /// </summary>
    public class RecordingPlugin : IPlugin
    {
        /// <summary>
        /// Each entry is the hook name, sometimes with a detail such as the rejection type or the
        /// text, then a colon and the user's name, e.g. "TextAfter hello:alice".
        /// </summary>
        public List<string> Events = new List<string>();
        /// <summary>
        /// A hook is refused when its name appears anywhere inside this text, so several names can
        /// be listed with spaces between them; the empty default refuses nothing.
        /// </summary>
        public string Veto = "";
        /// <summary>
        /// Logs e with the user's name (empty for a null user) and returns false when Veto holds e,
        /// which the bool hooks pass back to the server as a refusal.
        /// </summary>
        bool Say(string e, IUser u) { Events.Add(e + ":" + (u == null ? "" : u.Name)); return !Veto.Contains(e); }

        public IHost Host { get; set; }
        public UserControl GUI { get { return null; } }
        public void OnPluginLoaded() { }
        public void OnPluginKilled() { }
        public void OnServerStarted() { }
        public void OnServerStopped() { }
        public void STT() { }
        public void OnTimer() { }
        public void OnCaptcha(IUser u, CaptchaState s) { }
        public bool OnJoinCheck(IUser u) { return Say("JoinCheck", u); }
        /// <summary>
        /// Logged as e.g. "Rejected MaxClientsExcess:u5"; the result of Say is ignored here, so
        /// Veto cannot change a rejection.
        /// </summary>
        public void OnRejected(IUser u, NativeRejectionType t, ref string m) { Say("Rejected " + t, u); }
        public void OnJoin(IUser u) { }
        public void OnPart(IUser u) { Say("Part", u); }
        public void OnTextReceived(IUser u, string t) { }
        /// <summary>
        /// A vetoed text is handed back as an empty string instead of the text unchanged.
        /// </summary>
        public string OnTextBefore(IUser u, string t) { return Say("TextBefore", u) ? t : ""; }
        public void OnTextAfter(IUser u, string t) { Say("TextAfter " + t, u); }
        public void OnEmoteReceived(IUser u, string t) { }
        public string OnEmoteBefore(IUser u, string t) { return t; }
        public void OnEmoteAfter(IUser u, string t) { }
        public void OnCommand(IUser u, string c, IUser t, string a) { Say("Command " + c, u); }
        public void OnHelp(IUser u) { }
        public bool OnVroomJoinCheck(IUser u, ushort v) { return true; }
        public void OnVroomJoin(IUser u) { }
        public void OnVroomPart(IUser u) { }
        /// <summary>
        /// Returning false lets a plug-in spare a flooder, as SilentClientAndFloodAreDropped
        /// checks.
        /// </summary>
        public bool OnFlood(IUser u, ProtoMessage m) { return Say("Flood", u); }
        public void OnFileReceived(IUser u, string f, MimeMessage m) { }
        public bool OnPM(IUser u, IUser t, IPMObject pm) { return Say("PM", u); }
        public void OnLoginRequested(IUser u) { }
        public void OnError(string p, Exception e) { }
        public void OnLinkJoin(ILink r) { }
        public void OnLinkPart(ILink r) { }
        public void OnLinkError(ILink r, LinkError c) { }
        public void OnLinkCommand(IUser u, string c, IUser t, string a) { }
        public bool OnAvatarReceived(IUser u) { return Say("Avatar", u); }
        public bool OnPersonalReceived(IUser u, string m) { return Say("Personal", u); }
        public void OnBotPM(IUser u, string t) { }
    }
}

namespace callisto.tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, which these need because they share a
    /// static server and Settings.
    /// </summary>
    [Collection("server")]
    public class ChatTests
    {
        /// <summary>
        /// Each field's runtime type picks the writer call, so callers must cast numbers to their
        /// exact widths: an int literal would fall through to the byte[] cast and throw
        /// InvalidCastException.
        /// </summary>
        static void Send(AresClient c, ProtoMessage m, params object[] fields)
        {
            AresPacketWriter w = new AresPacketWriter();
            foreach (object f in fields)
                if (f is string) w.WriteString((string)f);
                else if (f is byte) w.WriteByte((byte)f);
                else if (f is ushort) w.WriteInt16((ushort)f);
                else if (f is uint) w.WriteInt32((uint)f);
                else if (f is Guid) w.WriteGuid((Guid)f);
                else w.WriteBytes((byte[])f);
            c.Send(m, w);
        }

        /// <summary>
        /// A default guid is replaced by a fresh one, so each call is a different client unless the
        /// caller passes a guid to reuse, as the ghost test does. With wait false the caller reads
        /// the LoginAck itself, which the refusal tests use to assert that none comes.
        /// </summary>
        internal static AresClient Login(string name, Guid guid = default(Guid), bool wait = true)
        {
            AresClient c = new AresClient();
            Send(c, ProtoMessage.Login, guid == Guid.Empty ? Guid.NewGuid() : guid, (ushort)0, (byte)0, (ushort)0, new byte[4],
                (ushort)0, 0u, name, "test", new byte[4], 0u, new byte[] { 1, 0, 0, 0, 20, 1, 0 });
            if (wait) Assert.NotNull(c.WaitFor(ProtoMessage.LoginAck));
            return c;
        }

        /// <summary>
        /// Reads until a frame of this id holds the text; false when none comes in time.
        /// </summary>
        internal static bool Got(AresClient c, ProtoMessage m, string text, int ms = 3000)
        {
            // Each WaitFor gets its own ms limit, so a run of non-matching frames can stretch the
            // total wait past ms. The rest of each payload is decoded as UTF-8, so null-separated
            // fields can be matched as one string such as "alice\0hello".
            for (AresPacketReader r; (r = c.WaitFor(m, ms)) != null; )
                if (Encoding.UTF8.GetString(r.ReadBytes()).Contains(text)) return true;
            return false;
        }

        /// <summary>
        /// Registers a fresh RecordingPlugin on the running server; nothing that happened before
        /// this call, such as the earlier logins, is recorded.
        /// </summary>
        static RecordingPlugin Plugin()
        {
            RecordingPlugin p = new RecordingPlugin();
            TestServer.AddPlugin("rec", p);
            return p;
        }

        [Fact]
        public void LoginShowsTopicUsersBotAndUrl()
        {
            // Settings.Url is static, so the finally block blanks it again for later tests.
            Settings.Url = new[] { "http://room.example/", "Room" };
            try
            {
                using (new TestServer())
                using (AresClient a = Login("alice"))
                using (AresClient b = Login("bob", wait: false))
                {
                    Assert.Equal("bob", b.WaitFor(ProtoMessage.LoginAck).ReadString());
                    Assert.Equal(Settings.ServerTopic, b.WaitFor(ProtoMessage.TopicFirst).ReadString());
                    List<string> names = new List<string>();
                    // Reads bob's frames up to UserListEnd; each UserListItem's name comes after
                    // 19 leading bytes, which are skipped.
                    for (AresPacket p; (p = b.Read()) != null && p.Msg != ProtoMessage.UserListEnd; )
                        if (p.Msg == ProtoMessage.UserListItem) { AresPacketReader r = new AresPacketReader(p.Packet); r.ReadBytes(19); names.Add(r.ReadString()); }
                    // The bot is listed first, then the users in login order.
                    Assert.Equal(new[] { Settings.BotName, "alice", "bob" }, names);
                    Assert.Equal("http://room.example/", b.WaitFor(ProtoMessage.Url).ReadString());
                    Assert.True(Got(a, ProtoMessage.Join, "bob"));
                }
            }
            finally { Settings.Url = new[] { "", "" }; }
        }

        [Fact]
        public void TextEmotePrivateAndIgnore()
        {
            using (new TestServer())
            using (AresClient a = Login("alice"))
            using (AresClient b = Login("bob"))
            {
                RecordingPlugin rec = Plugin();
                Send(a, ProtoMessage.Public, "hello");
                // Relayed text carries the sender's name, a null byte, then the text.
                Assert.True(Got(b, ProtoMessage.Public, "alice\0hello"));
                Send(b, ProtoMessage.Emote, "waves");
                Assert.True(Got(a, ProtoMessage.Emote, "bob\0waves"));
                Send(a, ProtoMessage.Private, "bob", "psst");
                Assert.True(Got(b, ProtoMessage.Private, "alice\0psst"));
                // A private message to an absent name comes back to the sender as OfflineUser.
                Send(a, ProtoMessage.Private, "nobody", "x");
                Assert.True(Got(a, ProtoMessage.OfflineUser, "nobody"));
                Assert.Contains("TextAfter hello:alice", rec.Events);

                Send(b, ProtoMessage.IgnoreList, (byte)1, "alice");
                // The SuperNodes request and its reply mark a point by which bob's ignore list has
                // been handled, before alice writes again.
                Send(b, ProtoMessage.SuperNodes);
                b.WaitFor(ProtoMessage.SuperNodes);
                Send(a, ProtoMessage.Private, "bob", "again");
                // Because bob now ignores alice, her private message comes back to her as
                // IsIgnoringYou.
                Assert.True(Got(a, ProtoMessage.IsIgnoringYou, "bob"));
                Send(a, ProtoMessage.Public, "unseen");
                // The short 700 ms wait keeps this negative check quick.
                Assert.False(Got(b, ProtoMessage.Public, "unseen", 700));
            }
        }

        [Fact]
        public void AvatarPersonalMessageAndFontReachOthers()
        {
            using (new TestServer())
            using (AresClient a = Login("alice"))
            using (AresClient b = Login("bob"))
            {
                Send(a, ProtoMessage.Avatar, new byte[] { 1, 2, 3 });
                // The avatar bytes follow the name and a null byte unchanged.
                Assert.True(Got(b, ProtoMessage.Avatar, "alice\0\x01\x02\x03"));
                Send(a, ProtoMessage.PersonalMessage, "away");
                Assert.True(Got(b, ProtoMessage.PersonalMessage, "alice\0away"));
                AresPacketWriter font = new AresPacketWriter();
                // The fields are an empty string, byte 12, "Arial", then bytes 4 and 7;
                // ToAresPacket makes a CustomFont frame that travels inside a CallistoExtension
                // frame.
                font.WriteString(""); font.WriteByte(12); font.WriteString("Arial"); font.WriteByte(4); font.WriteByte(7);
                Send(a, ProtoMessage.CallistoExtension, font.ToAresPacket(ProtoMessage.CustomFont));
                Assert.True(Got(b, ProtoMessage.CallistoExtension, "alice\0\u000cArial\0\x04\x07"));
            }
        }

        [Fact]
        public void HelpVersionLoginAndCommandsAnswer()
        {
            using (new TestServer())
            using (AresClient a = Login("alice"))
            using (AresClient b = Login("bob"))
            {
                RecordingPlugin rec = Plugin();
                // Passwords.Items is static; the Admin password added here is what lets "#login
                // secret" raise bob below.
                Passwords.Items.Add(new PasswordItem { Password = "secret", Level = AdminLevel.Admin });
                Send(a, ProtoMessage.Public, "#version");
                // Both #version and help are answered to the sender in NoSuch frames.
                Assert.True(Got(a, ProtoMessage.NoSuch, "Version 1.4.5"));
                Send(a, ProtoMessage.Command, "help");
                Assert.True(Got(a, ProtoMessage.NoSuch, "#login <password>"));
                // A web user's id (700 and up) is no one here, not a throw that drops the sender.
                Send(a, ProtoMessage.Public, "#kick 700");
                // The command is echoed to the sender as public text and reaches the plug-in as
                // "kick 700".
                Assert.True(Got(a, ProtoMessage.Public, "#kick 700"));
                Assert.Contains("Command kick 700:alice", rec.Events);

                // Drains the first OpChange bob has been sent, so each read below is the answer to
                // one #login.
                b.WaitFor(ProtoMessage.OpChange);
                Send(b, ProtoMessage.Public, "#login wrong");
                // A wrong password answers 0 and the right one answers 1, after which bob's pool
                // record holds the Admin level.
                Assert.Equal(0, b.WaitFor(ProtoMessage.OpChange).ReadByte());
                Send(b, ProtoMessage.Public, "#login secret");
                Assert.Equal(1, b.WaitFor(ProtoMessage.OpChange).ReadByte());
                Assert.Equal(AdminLevel.Admin, UserPool.FindUserByName("bob").level);
            }
        }

        [Fact]
        public void BrowseAndSearchReturnSharedFiles()
        {
            using (new TestServer())
            using (AresClient a = Login("alice"))
            using (AresClient b = Login("bob"))
            {
                // bob adds one share; the SuperNodes round trip after it makes sure the share is
                // stored before alice browses.
                Send(b, ProtoMessage.AddShare, (byte)1, 1234u, Encoding.UTF8.GetBytes("Some Song.mp3\x01x"));
                Send(b, ProtoMessage.SuperNodes);
                b.WaitFor(ProtoMessage.SuperNodes);
                Send(a, ProtoMessage.Browse, (ushort)7, (byte)255, "bob");
                AresPacketReader r = a.WaitFor(ProtoMessage.StartOfBrowse);
                // Browse id 7 comes back in StartOfBrowse, followed by a count of 1 for bob's
                // single share.
                Assert.Equal(7, r.ReadUInt16());
                Assert.Equal(1, r.ReadUInt16());
                Assert.True(Got(a, ProtoMessage.BrowseItem, "Some Song.mp3"));
                Send(a, ProtoMessage.Search, (ushort)9, (byte)0, "song");
                // A search hit carries the shared name text followed by the sharer's name.
                Assert.True(Got(a, ProtoMessage.SearchHit, "Some Song.mp3\x01xbob"));
                Send(a, ProtoMessage.Browse, (ushort)8, (byte)255, "nobody");
                // Browsing a name that nobody has answers BrowseError with the request's id.
                Assert.Equal(8, a.WaitFor(ProtoMessage.BrowseError).ReadUInt16());
            }
        }

        [Fact]
        public void GhostTakesItsPlaceTakenNameAndBanAreRefused()
        {
            using (new TestServer())
            using (AresClient w = Login("watcher"))
            {
                RecordingPlugin rec = Plugin();
                Guid g = Guid.NewGuid();
                // The second login reuses erin's guid, so it takes over her place: the watcher
                // sees no Part, and only one connected erin remains.
                AresClient a = Login("erin", g), a2 = Login("erin", g);
                Assert.False(Got(w, ProtoMessage.Part, "erin", 500));
                Assert.Equal(1, Array.FindAll(UserPool.Pool, u => u.Connected && u.name == "erin").Length);

                // Another guid from another address may not take the name.
                UserPool.FindUserByName("erin").external_ip = IPAddress.Parse("10.9.9.9");
                // Refusal shows as no LoginAck within 1 s, and the plug-in logs it as NameExists.
                Assert.Null(Login("erin", wait: false).WaitFor(ProtoMessage.LoginAck, 1000));
                Assert.Contains("Rejected NameExists:erin", rec.Events);

                // A ban built from watcher's record also refuses the next client, named banned;
                // the finally block clears all bans so later tests can log in.
                BanManager.AddBan(UserPool.FindUserByName("watcher"));
                try
                {
                    Assert.Null(Login("banned", wait: false).WaitFor(ProtoMessage.LoginAck, 1000));
                    Assert.Contains("Rejected Banned:banned", rec.Events);
                }
                finally { BanManager.Clear(); }
            }
        }

        [Fact]
        public void MaxClientsThenJoinFloodAreRefused()
        {
            using (new TestServer())
            {
                RecordingPlugin rec = Plugin();
                AresClient[] c = { Login("u1"), Login("u2"), Login("u3"), Login("u4") };
                // With four clients in, the fifth is refused as MaxClientsExcess.
                Assert.Null(Login("u5", wait: false).WaitFor(ProtoMessage.LoginAck, 1000));
                Assert.Contains("Rejected MaxClientsExcess:u5", rec.Events);
                // Once u1 has left and the count is 3 again, u6 is still refused, now as
                // JoinFlooding after the quick run of joins.
                c[0].Dispose();
                TestServer.WaitUntil(() => UserPool.UserCount == 3);
                Assert.Null(Login("u6", wait: false).WaitFor(ProtoMessage.LoginAck, 1000));
                Assert.Contains("Rejected JoinFlooding:u6", rec.Events);
            }
        }

        [Fact]
        public void SilentClientAndFloodAreDropped()
        {
            using (new TestServer())
            using (AresClient a = Login("alice"))
            using (AresClient b = Login("bob"))
            {
                RecordingPlugin rec = Plugin();
                // Zeroing bob's last update time makes him look silent, so the server drops him
                // and alice sees his Part.
                UserPool.FindUserByName("bob").last_update_time = 0;
                Assert.True(Got(a, ProtoMessage.Part, "bob"));

                // A plug-in may deny the enforcement; otherwise the flooder goes.
                rec.Veto = "Flood";
                // Five quick public lines trip flood handling; with Flood vetoed alice stays,
                // which the answered SuperNodes request proves.
                for (int i = 0; i < 5; i++) Send(a, ProtoMessage.Public, "spam");
                Send(a, ProtoMessage.SuperNodes);
                Assert.NotNull(a.WaitFor(ProtoMessage.SuperNodes));
                Assert.Contains("Flood:alice", rec.Events);
                rec.Veto = "";
                // With the veto gone, one more line gets alice removed, which shows up as her Part
                // event.
                Send(a, ProtoMessage.Public, "spam");
                TestServer.WaitUntil(() => rec.Events.Contains("Part:alice"));
            }
        }

        [Fact]
        public void PluginVetoesJoinTextPmAvatarAndPersonalMessage()
        {
            using (new TestServer())
            using (AresClient a = Login("alice"))
            using (AresClient b = Login("bob"))
            {
                RecordingPlugin rec = Plugin();
                // Because matching is by substring, this one string vetoes all five hooks named in
                // it.
                rec.Veto = "JoinCheck TextBefore PM Avatar Personal";
                // carl's refused JoinCheck shows up as a DelegateRejected rejection.
                Assert.Null(Login("carl", wait: false).WaitFor(ProtoMessage.LoginAck, 1000));
                Assert.Contains("Rejected DelegateRejected:carl", rec.Events);

                Send(a, ProtoMessage.Public, "hidden");
                Send(a, ProtoMessage.Private, "bob", "hidden");
                Send(a, ProtoMessage.Avatar, new byte[] { 1 });
                Send(a, ProtoMessage.PersonalMessage, "hidden");
                // The emote is not vetoed, so it marks the end: every frame bob gets before it
                // must not be one of the four vetoed kinds.
                Send(a, ProtoMessage.Emote, "end");
                for (AresPacket p; (p = b.Read()) != null && p.Msg != ProtoMessage.Emote; )
                    Assert.DoesNotContain(p.Msg, new[] { ProtoMessage.Public, ProtoMessage.Private, ProtoMessage.Avatar, ProtoMessage.PersonalMessage });
            }
        }
    }
}
