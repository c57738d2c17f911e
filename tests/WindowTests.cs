/*
 * These tests run the main window's jobs without showing it: saving and loading settings, starting
 * and stopping the server (including a stop while a plug-in timer event is still running), the
 * room font sent to joining clients, flood kick counts, topic preview text widths, and the admin
 * list written to disk. Each instance gets its own temporary folder; the constructor saves the
 * current settings there and Dispose loads them back, so one test's setting changes do not reach
 * the next. The "server" collection runs these tests one at a time with the other server tests,
 * since they share static settings and ports.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// The main window's jobs, run without showing it (under Xvfb in CI).
    /// </summary>
    [Collection("server")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder.
        /// </summary>
        string folder = Path.Combine(Path.GetTempPath(), "callisto-" + Guid.NewGuid().ToString("N"));

        // The settings as they were are kept in the folder and put back afterwards.
        public WindowTests()
        {
            Directory.CreateDirectory(folder);
            Settings.Path = folder + "\\";
            // The settings as they stand before the test are what Dispose loads back.
            Settings.Save();
        }

        public void Dispose()
        {
            Settings.Path = folder + "\\";
            Settings.Load();
            // Path is put back to the working directory after the old settings are loaded.
            Settings.Path = Directory.GetCurrentDirectory() + "\\";
        }

        static bool Connects()
        {
            try { new TcpClient("127.0.0.1", Settings.ServerPort).Close(); return true; }
            catch { return false; }
        }

        [Fact]
        public void SettingsAreSavedAndComeBack()
        {
            // No file yet: Load keeps what is set.
            Settings.Path = folder + "\\room\\";
            Directory.CreateDirectory(Settings.Path);
            Settings.ServerName = "kept";
            Settings.Load();
            Assert.Equal("kept", Settings.ServerName);

            // A non-ASCII name, a byte array, a font and a link are saved to check that each
            // survives the round trip.
            Settings.ServerName = "Room ü";
            Settings.ServerPort = 4321;
            Settings.botav = new byte[] { 1, 2, 3 };
            Settings.font = new AresFont(12, "Tahoma");
            Settings.Url = new string[] { "http://a.example/", "a link" };
            Settings.allow_dc = false;
            Settings.script_level = 3;
            Assert.True(Settings.Save());

            // Each value is changed before Load, so only a real read from the file can restore it.
            Settings.ServerName = "other";
            Settings.ServerPort = 1;
            Settings.botav = null;
            Settings.font = new AresFont(9, "Arial");
            Settings.Url = new string[] { "", "" };
            Settings.allow_dc = true;
            Settings.script_level = 1;
            Settings.Load();

            Assert.Equal("Room ü", Settings.ServerName);
            Assert.Equal(4321, Settings.ServerPort);
            Assert.Equal(new byte[] { 1, 2, 3 }, Settings.botav);
            Assert.Equal(12, Settings.font.Size);
            Assert.Equal("Tahoma", Settings.font.Name);
            Assert.Equal("a link", Settings.Url[1]);
            Assert.False(Settings.allow_dc);
            Assert.Equal(3, Settings.script_level);
        }

        [Fact]
        public void TheWindowStartsAndStopsTheServer()
        {
            Settings.ServerPort = TestServer.FreePort();
            using (Form1 window = new Form1())
            {
                // Opening the window creates a Plugins folder under Settings.Path.
                Assert.True(Directory.Exists(folder + "/Plugins"));
                // Run twice to show the server can start again after it has been stopped.
                for (int i = 0; i < 2; i++)
                {
                    window.StartStop();
                    Assert.True(Settings.ServerRunning);
                    TestServer.WaitUntil(Connects);
                    window.StartStop();
                    Assert.False(Settings.ServerRunning);
                    // Once stopped, the port must refuse connections.
                    Assert.False(Connects());
                }
            }
        }

        /// <summary>A plug-in whose timer event is still running when Stop comes.</summary>
        class SlowTimer : RecordingPlugin, IPlugin
        {
            public ManualResetEvent started = new ManualResetEvent(false);
            /// <summary>
            /// Volatile so the test thread sees the write made on the server thread.
            /// </summary>
            public volatile bool finished;
            public new void OnTimer() { started.Set(); Thread.Sleep(800); finished = true; }
        }

        [Fact]
        public void StopWaitsForTheServerThreadToLeaveItsLoop()
        {
            Settings.ServerPort = TestServer.FreePort();
            SlowTimer slow = new SlowTimer();
            using (Form1 window = new Form1())
            {
                TestServer.AddPlugin("slow", slow);
                window.StartStop();
                Assert.True(slow.started.WaitOne(5000));
                window.StartStop();
                // Finished is already true only if the stop waited out the 800 ms sleep in
                // OnTimer.
                Assert.True(slow.finished);
            }
        }

        [Fact]
        public void AChatClientThatJoinsGetsTheRoomFont()
        {
            Settings.font = new AresFont(12, "Tahoma");
            using (new TestServer())
            using (AresClient a = ChatTests.Login("alice"))
                Assert.True(ChatTests.Got(a, ProtoMessage.CallistoExtension, "\0\u000cTahoma\0"));
        }

        [Fact]
        public void FloodKicksAreCounted()
        {
            using (new TestServer())
            using (AresClient a = ChatTests.Login("alice"))
            using (AresClient b = ChatTests.Login("bob"))
            {
                AresPacketWriter spam = new AresPacketWriter();
                spam.WriteString("spam");
                for (int i = 0; i < 5; i++) { a.Send(ProtoMessage.Public, spam); b.Send(ProtoMessage.Public, spam); }
                // Five lines sent at once flood both clients, and the test waits until both are
                // dropped.
                TestServer.WaitUntil(() => UserPool.UserCount == 0);
                // One flood kick is counted for each of the two clients.
                Assert.Equal(2u, new CallistoPluginStats().FloodCount);
            }
        }

        [Fact]
        public void TheTopicPreviewMeasuresEachCharacterInItsOwnFont()
        {
            AresTextWriter writer = new AresTextWriter();
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                Func<float, int> width = size => writer.PaintText(new AresTextWriterArgs(graphics, new Rectangle(0, 0, 1024, 64),
                    new Font("Verdana", size), 16, Color.Black, Color.White, true, 0, 0, true, true), "W");
                int small = width(8), big = width(32);
                // Four times the font size must give more than three times the width of "W", which
                // shows the font was actually used when measuring.
                Assert.True(big > 3 * small, small + " / " + big);
            }
        }

        [Fact]
        public void TheAdminListIsSavedToPasswordsXml()
        {
            // A font size that the room screen does not offer, as a script may save, opens too.
            Settings.Path = Directory.CreateDirectory(folder + "/big").FullName + "\\";
            Settings.font = new AresFont(20, "Arial");
            Settings.Save();
            using (Form1 window = new Form1())
            {
                window.AddAdmin("bob", "secret", AdminLevel.Admin);
                window.AddAdmin("ann", "pass", AdminLevel.Mod);
                // Index 0 is bob, so only ann should be left in the saved list.
                window.RemoveAdmin(0);
            }

            // Items is cleared so that what is checked next has come from the file.
            Passwords.Items = null;
            Passwords.Load();
            PasswordItem item = Assert.Single(Passwords.Items);
            Assert.Equal("ann", item.Username);
            Assert.Equal("pass", item.Password);
            Assert.Equal(AdminLevel.Mod, item.Level);
        }
    }
}
