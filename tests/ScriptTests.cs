/*
 * Runs the scripting engine end to end in a real room. Each test writes scripts under
 * Scripts\name\name in a fresh TestServer folder, writes an autorun.js that loads them and then
 * kills itself, and restarts scripting through OnServerStarted. Events are then driven by chat
 * clients. Results come back either as files the scripts write under their data folder, read by
 * Data, or as frames collected by Sees. The scripting switches live in static Settings, and the
 * constructor resets them before each test because some tests turn them on.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// The scripting plug-in as the program runs it: scripts in the room's Scripts folder, loaded
    /// through autorun.js at server start, driven by chat clients.
    /// </summary>
    [Collection("server")]
    public class ScriptTests
    {
        public ScriptTests()
        {
            // xUnit runs this constructor before every test. Tests that enable in-room eval or
            // infinite loops therefore do not leak those switches into the next test.
            Settings.js_enabled = true; Settings.script_level = 1; Settings.js_inroom_enabled = false; Settings.js_infinite_enabled = false;
        }

        static void Script(TestServer s, string name, string code)
        {
            Directory.CreateDirectory(Path.Combine(s.DataPath, "Scripts", name));
            // Each script lives in a folder named after itself, for example Scripts\a.js\a.js.
            File.WriteAllText(Path.Combine(s.DataPath, "Scripts", name, name), code);
        }

        /// <summary>
        /// Writes autorun.js loading the given scripts and restarts scripting as the server start does.
        /// </summary>
        static void Start(TestServer s, params string[] names)
        {
            // For a.js and b.js the script is
            // "Script.load('a.js');Script.load('b.js');Script.kill('autorun.js');". Because it
            // kills itself, only the listed scripts stay loaded.
            Script(s, "autorun.js", string.Concat(Array.ConvertAll(names, n => "Script.load('" + n + "');")) + "Script.kill('autorun.js');");
            // Start can be called again within a test to rerun a script's top-level code, which
            // ScriptFileRoomAndRegistryObjectsWork relies on.
            Scripting.ScriptEngine.OnServerStarted();
        }

        static string Data(TestServer s, string script, string file)
        {
            string path = Path.Combine(s.DataPath, "Scripts", script, "data", file);
            // The result is null when the script never wrote the file, which tests use to show
            // that a write was not reached. Removing \r lets results compare against "\n" endings.
            return File.Exists(path) ? File.ReadAllText(path).Replace("\r", "") : null;
        }

        static AresClient Join(string name)
        {
            return ChatTests.Login(name, wait: false);
        }

        static void Say(AresClient c, string text)
        {
            AresPacketWriter w = new AresPacketWriter();
            w.WriteString(text);
            c.Send(ProtoMessage.Public, w);
            // Tests that read a data file straight after Say also rely on this pause, because it
            // gives the server time to handle the line.
            Thread.Sleep(1000); // the room's flood check allows about three lines in two seconds
        }

        /// <summary>
        /// Reads until frames of this id have held every text, in any order; false after 3 s
        /// without frames.
        /// </summary>
        static bool Sees(AresClient c, ProtoMessage msg, params string[] texts)
        {
            // Each frame of the wanted id removes every text still left that its UTF-8 payload
            // contains, so one frame can satisfy several texts. Frames with other ids are skipped,
            // and the loop ends when Read returns null after 3 s of silence.
            System.Collections.Generic.List<string> left = new System.Collections.Generic.List<string>(texts);
            for (AresPacket p; left.Count > 0 && (p = c.Read()) != null; )
                if (p.Msg == msg) left.RemoveAll(t => Encoding.UTF8.GetString(p.Packet).Contains(t));
            return left.Count == 0;
        }

        [Fact]
        public void ScriptsLoadAtStartAndByCommand()
        {
            using (TestServer s = new TestServer())
            {
                // a.js's own code creates cc, and still a.js's onLoad runs, once.
                Script(s, "a.js", "Script.create('cc');\nfunction onLoad() { File.appendLine('log', 'a'); }");
                // b.js's onTextReceived calls an undefined function, so each chat line it receives
                // raises a script error on its second line.
                Script(s, "b.js", "function onLoad() { File.appendLine('log', 'b'); }\nfunction onTextReceived(u, t) { nothing(); }");
                Start(s, "a.js", "b.js");
                // Each log holding a single line shows that each onLoad ran exactly once at start.
                Assert.Equal("a\n", Data(s, "a.js", "log"));
                Assert.Equal("b\n", Data(s, "b.js", "log"));

                using (AresClient c = Join("admin"))
                {
                    // Traced: b.js is killed, the load of "../b.js" is refused, and "b.js" loads
                    // again. The log therefore gains exactly one more "b", giving "b\nb\n".
                    Say(c, "#killscript b.js");
                    Say(c, "#loadscript ../b.js");
                    Say(c, "#loadscript b.js");
                    Say(c, "#listscripts");
                    // The list names cc as well, the script created by a.js's top-level code.
                    Assert.True(Sees(c, ProtoMessage.NoSuch, "a.js", "cc", "b.js"));
                    Assert.Equal("b\nb\n", Data(s, "b.js", "log"));
                    // The line goes on to b.js's onTextReceived, whose error now comes by PM.
                    Say(c, "#debug on");
                    Assert.True(Sees(c, ProtoMessage.NoSuch, "JS Debug Mode Enabled"));
                    // With debug on, the error raised by this line in b.js's onTextReceived
                    // arrives as a Private message that names its line.
                    Assert.True(Sees(c, ProtoMessage.Private, "at line 2"));
                }
            }
        }

        [Fact]
        public void EventsReachScriptsAndChecksDecide()
        {
            using (TestServer s = new TestServer())
            {
                // ev.js and ev2.js both handle onTextBefore, ev.js uppercasing and ev2.js adding
                // "!". "HI!" shows the text passed through both handlers.
                Script(s, "ev.js", "function onJoinCheck(u) { return u.name != 'Badguy'; }\n" +
                    "function onJoin(u) { print('join ' + u.name + ' ' + u.level); }\n" +
                    "function onPart(u) { print('part ' + u.name); }\n" +
                    "function onTextBefore(u, t) { return t.toUpperCase(); }\n" +
                    "function onCommand(u, c, t, a) { print('cmd ' + c + ' ' + (t == null)); }");
                Script(s, "ev2.js", "function onTextBefore(u, t) { return t + '!'; }");
                Start(s, "ev.js", "ev2.js");

                using (AresClient a = Join("Alice"))
                {
                    // print output reaches clients as NoSuch frames; the joining user's level
                    // prints as 2 here.
                    Assert.True(Sees(a, ProtoMessage.NoSuch, "join Alice 2"));
                    using (AresClient b = Join("Bobby"))
                    {
                        Assert.True(Sees(a, ProtoMessage.NoSuch, "join Bobby"));
                        Say(b, "hi");
                        Assert.True(Sees(a, ProtoMessage.Public, "HI!"));
                        // The printed line is "cmd some thing true", so c holds the whole text
                        // after the # and t is null.
                        Say(b, "#some thing");
                        Assert.True(Sees(a, ProtoMessage.NoSuch, "cmd some thing true"));
                    }
                    // Leaving Bobby's using block closes his connection, which raises onPart.
                    Assert.True(Sees(a, ProtoMessage.NoSuch, "part Bobby"));
                    // Every payload contains the empty string, so any LoginAck would make Sees
                    // true. A false result means none came within 3 s, because onJoinCheck refused
                    // the name.
                    using (AresClient bad = Join("Badguy"))
                        Assert.False(Sees(bad, ProtoMessage.LoginAck, ""));
                }
            }
        }

        [Fact]
        public void LinkCommandWithoutATargetReachesScripts()
        {
            Settings.RoomLinking = true; Settings.AdminLinking = true;
            using (TestServer s = new TestServer())
            {
                Script(s, "lk.js", "function onLinkCommand(u, c, t, a) { File.appendLine('log', u.name + ' ' + c + ' ' + (t == null) + ' ' + a); }");
                Start(s, "lk.js");
                using (AresClient peer = LinkTests.Accepted(LinkTests.Spy.Load()))
                {
                    LinkTests.Send(peer, ChatPacketHelpers.Join(LinkTests.Remote("boss"), true));
                    // The command names a target, "nobody", who is not in the room. The hook still
                    // runs with t null, so the expected log line is "boss ban true later".
                    LinkTests.Send(peer, LinkPacketHelpers.AdminCommand("boss", "nobody", "ban", "later"));
                    // Linked packets are handled asynchronously, so the log file is polled for up
                    // to 5 s.
                    TestServer.WaitUntil(() => Data(s, "lk.js", "log") == "boss ban true later\n");
                }
            }
            Settings.AdminLinking = false;
        }

        [Fact]
        public void ScriptFileRoomAndRegistryObjectsWork()
        {
            using (TestServer s = new TestServer())
            {
                // Traced result: "abc", the room port, Script.eval's value, "v", true from clear()
                // and false from exists('k'). With in-room scripting off, eval's value joins as an
                // empty field.
                Script(s, "obj.js", "File.save('f.txt', 'abc'); Registry.setValue('k', 'v');\n" +
                    "File.save('res', [File.load('f.txt'), Room.port, Script.eval('obj.js', \"'e' + 1\"), Registry.getValue('k'), Registry.clear(), Registry.exists('k')].join('|'));");
                Start(s, "obj.js");
                Assert.Equal("abc|" + Settings.ServerPort + "||v|true|false", Data(s, "obj.js", "res"));

                // Script.eval works only with in-room scripting on.
                Settings.js_inroom_enabled = true;
                // Restarting reruns obj.js's top-level code, which rewrites res; eval now yields
                // 'e' + 1 = "e1".
                Start(s, "obj.js");
                Assert.Equal("abc|" + Settings.ServerPort + "|e1|v|true|false", Data(s, "obj.js", "res"));
            }
        }

        [Fact]
        public void PrintUserTimersHttpAndAvatarsWork()
        {
            // A page and a JPEG served on 127.0.0.1.
            MemoryStream jpeg = new MemoryStream();
            // A blank 48×48 bitmap is encoded as JPEG and served at /img.
            new System.Drawing.Bitmap(48, 48).Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
            HttpListener web = new HttpListener();
            string url = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            web.Prefixes.Add(url);
            web.Start();
            new Thread(() =>
            {
                // The listener thread answers exactly two requests, the page and the image, then
                // ends. IsBackground keeps it from holding the process open.
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext ctx = web.GetContext();
                    // Every path except /img gets the text "the page".
                    byte[] body = ctx.Request.Url.AbsolutePath == "/img" ? jpeg.ToArray() : Encoding.UTF8.GetBytes("the page");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();

            using (TestServer s = new TestServer())
            {
                // Traced: user(999) prints null, and the interval clears itself on its first run.
                // getHttp's code 7 arrives in onHttpReceived as the string '7', while getAvatar
                // passes the user id as its code, turned back into a user with parseInt.
                Script(s, "p.js", "function onCommand(u, c, t, a) { if (c != 'go') return;\n" +
                    "  print(u, 'me ' + user(u.id).name + ' ' + (user('Alice').id == u.id) + ' ' + user(999));\n" +
                    "  setTimeout(\"print('once')\", 50); id = setInterval(\"print('again'); clearInterval(id);\", 50);\n" +
                    "  getHttp('" + url + "page', 7); getAvatar('" + url + "img', u.id); }\n" +
                    "function onHttpReceived(page, code) { print(page + ' for ' + (code === '7')); }\n" +
                    "function onHttpImageReceived(img, code) { print('avatar ' + img.gray() + ' ' + user(parseInt(code)).setAvatar(img)); }");
                Start(s, "p.js");

                using (AresClient a = Join("Alice"))
                {
                    Say(a, "#go");
                    Assert.True(Sees(a, ProtoMessage.NoSuch, "me Alice true null", "once", "again", "the page for true", "avatar true true"));
                }
            }
            web.Close();
        }

        [Fact]
        public void OperationLimitStopsARunawayScriptUnlessInfiniteLoopsAreOn()
        {
            using (TestServer s = new TestServer())
            {
                // The script cannot catch the stop, and it runs again on the next event.
                Script(s, "spin.js", "function onCommand(u, c, t, a) { if (c == 'spin') try { for (i = 0; i < 5000000; i++) { } } catch (e) { }\n" +
                    "  File.appendLine('log', c); }");
                // The 5,000,000-step loop is stopped by the operation limit, and the catch does
                // not trap that stop, so appendLine is never reached and no log exists yet.
                Start(s, "spin.js");
                using (AresClient a = Join("Alice"))
                {
                    Say(a, "#spin");
                    Assert.Null(Data(s, "spin.js", "log"));
                    // The next event runs the same script normally and logs "after".
                    Say(a, "#after");
                    Assert.Equal("after\n", Data(s, "spin.js", "log"));

                    // The setting applies to scripts loaded after it changes.
                    Settings.js_infinite_enabled = true;
                    // With infinite loops on, the reload takes the new setting. The command line
                    // itself also reaches onCommand and logs "loadscript spin.js".
                    Say(a, "#loadscript spin.js");
                    Say(a, "#spin");
                    // The full loop may outlast Say's one-second pause, so the log is polled.
                    TestServer.WaitUntil(() => Data(s, "spin.js", "log").EndsWith("spin\n"));
                    Assert.Equal("after\nloadscript spin.js\nspin\n", Data(s, "spin.js", "log"));
                }
            }
        }

        [Fact]
        public void LoadAndFileRefuseBadNames()
        {
            using (TestServer s = new TestServer())
            {
                // Traced results: the four loads of '../n.js', 'n .js', 'a/n.js' and '' give
                // false. The saves of 'x', '../x', 'a b' and a name with a backslash give false,
                // the save of 'ok' gives true, and loading 'ok' gives "t".
                Script(s, "n.js", "File.save('res', [Script.load('../n.js'), Script.load('n .js'), Script.load('a/n.js'), Script.load(''),\n" +
                    "  File.save('x', 't'), File.save('../x', 't'), File.save('a b', 't'), File.save('a\\\\b', 't'), File.save('ok', 't'), File.load('ok')].join('|'));");
                Start(s, "n.js");
                Assert.Equal("false|false|false|false|false|false|false|false|true|t", Data(s, "n.js", "res"));
            }
        }

        [Fact]
        public void PrintShowsBooleansAndArraysAsJavaScriptDoes()
        {
            using (TestServer s = new TestServer())
            {
                // print shows false as "false" and the array as "1,2,3", the forms JavaScript's
                // string conversion gives.
                Script(s, "pr.js", "function onJoin(u) { print(false); print([1,2,3]); }");
                Start(s, "pr.js");
                using (AresClient a = Join("Alice"))
                    Assert.True(Sees(a, ProtoMessage.NoSuch, "false", "1,2,3"));
            }
        }

        [Fact]
        public void PrintStopsAtTheLimitPerCallback()
        {
            using (TestServer s = new TestServer())
            {
                // Each run of an interval starts its own count.
                Script(s, "many.js", "function onCommand(u, c, t, a) { for (i = 0; i < 60; i++) print('line ' + i);\n" +
                    "  n = 0; id = setInterval(\"for (i = 0; i < 30; i++) print('tick'); if (++n == 3) clearInterval(id);\", 1); }");
                // onCommand prints 60 lines in one callback. Its interval then runs three times,
                // printing 30 ticks each run, and clears itself when n reaches 3.
                Start(s, "many.js");
                using (AresClient a = Join("Alice"))
                {
                    // A second round shows that the limit starts afresh for each command.
                    for (int round = 0; round < 2; round++)
                    {
                        Say(a, "#many");
                        int n = 0, ticks = 0;
                        // Reading stops after one second with no frame, by which time the
                        // interval's three runs have finished.
                        for (AresPacket p; (p = a.Read(1000)) != null; )
                            if (p.Msg == ProtoMessage.NoSuch)
                            {
                                n += Encoding.UTF8.GetString(p.Packet).Contains("line ") ? 1 : 0;
                                ticks += Encoding.UTF8.GetString(p.Packet).Contains("tick") ? 1 : 0;
                            }
                        // Only PrintLimit of the 60 lines arrive, yet all 3 × 30 = 90 ticks do,
                        // because each interval run counts on its own.
                        Assert.Equal(CallistoScript.Statics.Global.PrintLimit, n);
                        Assert.Equal(90, ticks);
                    }
                }
            }
        }
    }
}
