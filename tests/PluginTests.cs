/*
 * Checks that the plug-in manager loads the Greeter example from a room's Plugins folder, routes a
 * room text event to it so it answers through the host, and drops it on unload. It also checks
 * that the plug-ins screen writes plugins.xml so that a later screen's SetAutoLoads reloads the
 * plugin, and that an unload removes it again. InstallGreeter copies the built example into place
 * and returns its list item. Call and Field reach private members of the screen by reflection.
 * Both tests change static server state such as Settings.Path and ServerEvents.Plugins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    /// <summary>
    /// The "server" collection disables parallel runs, so these tests never overlap others that
    /// change the same static state.
    /// </summary>
    [Collection("server")]
    public class PluginTests
    {
        /// <summary>
        /// Puts the built example into Plugins\name\ as the README says.
        /// </summary>
        static PluginListboxItem InstallGreeter(string data, string name)
        {
            // The source path climbs four folders up from the test assembly to the example's Debug
            // net48 output, so the example must be built first or File.Copy throws.
            string src = Path.Combine(Path.GetDirectoryName(typeof(PluginTests).Assembly.Location), "../../../../examples/Greeter/bin/Debug/net48/");
            string dir = Path.Combine(data, "Plugins", name);
            Directory.CreateDirectory(dir);
            // The dll is renamed after the folder, so the name "Grüße" gives
            // Plugins\Grüße\Grüße.dll; File.Copy without overwrite throws if the file exists, so
            // each call needs a fresh data folder.
            File.Copy(src + "Greeter.dll", Path.Combine(dir, name + ".dll"));
            File.Copy(src + "callisto.xml", Path.Combine(dir, "callisto.xml"));
            return new PluginListboxItem("", "", "", dir, name, true);
        }

        static object Call(object o, string method, params object[] args)
        {
            // GetMethod returns null for a wrong name or signature, and the Invoke that follows
            // then throws.
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        static T Field<T>(object o, string name)
        {
            // The value is cast to T, so asking for the wrong type throws InvalidCastException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void ExamplePluginAnswersARoomEventThroughTheHostAndForgetsItsUserDataOnUnload()
        {
            using (TestServer room = new TestServer())
            using (AresClient client = ChatTests.Login("alice"))
            {
                PluginListboxItem item = InstallGreeter(room.DataPath, "Greeter");
                Assert.True(ServerEvents.Plugins.LoadPlugin(item));
                // Array.Find returns the first pool entry with logged_in set, which here is the
                // single client logged in above.
                UserObject alice = Array.Find(UserPool.Pool, u => u.logged_in);

                // The after-text event is raised directly instead of through the socket; the
                // answer is a Public packet whose first string is the sender and whose second is
                // the greeting.
                ServerEvents.OnTextAfter(alice, "!hello");
                AresPacketReader answer = client.WaitFor(ProtoMessage.Public);
                Assert.Equal(Settings.BotName, answer.ReadString());
                Assert.Equal("Hello alice, that was line 1", answer.ReadString());

                ServerEvents.Plugins.KillPlugin(item);
                // The unload is announced to the client as a NoSuch packet before the second
                // "!hello" is sent.
                Assert.Equal("Greeter unloaded", client.WaitFor(ProtoMessage.NoSuch).ReadString());
                ServerEvents.OnTextAfter(alice, "!hello");
                // A 500 ms wait with no Public packet is taken as proof that the unloaded plugin
                // no longer answers.
                Assert.Null(client.WaitFor(ProtoMessage.Public, 500));

                // Loaded again, it finds none of the user data it kept before.
                Assert.True(ServerEvents.Plugins.LoadPlugin(item));
                ServerEvents.OnTextAfter(alice, "!hello");
                answer = client.WaitFor(ProtoMessage.Public);
                answer.ReadString();
                Assert.Equal("Hello alice, that was line 1", answer.ReadString());
            }
        }

        [Fact]
        public void PluginsXmlLoadsWhatTheScreenSavedAndForgetsWhatItUnloaded()
        {
            string data = Path.Combine(Path.GetTempPath(), "callisto-" + Guid.NewGuid().ToString("N"));
            // The rest of the code appends file names straight onto Settings.Path, which is why
            // the path ends with a backslash.
            Settings.Path = data + "\\";
            InstallGreeter(data, "Grüße");
            // A new manager means that no plugin loaded by an earlier test is counted by the
            // Single and Empty checks below.
            ServerEvents.Plugins = new CallistoPluginManager();

            // First start: the plugin is loaded and saved as a double-click does.
            PluginsScreen first = new PluginsScreen();
            first.SetValues();
            // Copying the available list into the loaded list is what UpdateAutoLoadList then
            // writes out.
            Field<List<PluginListboxItem>>(first, "loaded_list").AddRange(Field<List<PluginListboxItem>>(first, "available_list"));
            Call(first, "UpdateAutoLoadList");

            // Next start: plugins.xml loads it again, and its GUI is announced.
            string shown = null;
            PluginsScreen next = new PluginsScreen();
            next.OnStallRequired += () => { };
            next.OnPluginLoaded += name => shown = name;
            next.SetValues();
            next.SetAutoLoads();
            Assert.Equal("Grüße", shown);
            // Assert.Single also fails if the same plugin was loaded twice.
            Assert.Equal("Grüße", Assert.Single(ServerEvents.Plugins.GetPlugins).Name);

            // Unloading from the context menu drops it from plugins.xml.
            Field<ListBox>(next, "listBox1").SelectedIndex = 0;
            // The handler acts on the listbox's selected entry, so index 0 is set first; sender
            // and event args are passed as null.
            Call(next, "unloadPluginToolStripMenuItem_Click", null, null);
            Assert.Empty(ServerEvents.Plugins.GetPlugins);
            // A third screen reads plugins.xml afresh, and SetAutoLoads now loads nothing.
            PluginsScreen last = new PluginsScreen();
            last.SetValues();
            last.SetAutoLoads();
            Assert.Empty(ServerEvents.Plugins.GetPlugins);
        }
    }
}
