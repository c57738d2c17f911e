/*
 * Implements the host's plugin interface as an example. Every handler that acts reads through
 * Host, so Host must be set before any of them runs. OnTextAfter counts each user's lines and
 * dispatches exact command strings to host services, while several hooks write lines to a ListBox
 * through Log. Most other interface members do nothing, and those that must return something
 * either allow the action or pass the text through unchanged.
 */
using System;
using System.Text;
using System.Windows.Forms;
using ICallisto;

namespace Greeter
{
    /// <summary>
    /// Example plugin: welcomes users, answers a few chat commands through the host, refuses
    /// names that contain "spam", and lists what it saw in its own GUI.
    /// </summary>
    public class Greeter : IPlugin
    {
        /// <summary>
        /// The list fills the user control that GUI hands to the host.
        /// </summary>
        private ListBox log = new ListBox { Dock = DockStyle.Fill };
        private UserControl gui = new UserControl { Size = new System.Drawing.Size(480, 400) };

        public Greeter()
        {
            gui.Controls.Add(log);
        }

        public IHost Host { get; set; }
        public UserControl GUI { get { return gui; } }

        /// <summary>
        /// Once the control has a window handle, the add is queued onto the UI thread with
        /// BeginInvoke, so callers on other threads never touch the ListBox; before that, the item
        /// is added directly.
        /// </summary>
        private void Log(string text)
        {
            if (gui.IsHandleCreated)
                gui.BeginInvoke((MethodInvoker)delegate { log.Items.Add(text); });
            else
                log.Items.Add(text);
        }

        public void OnPluginLoaded() { Log("loaded from " + Host.DataPath); }
        /// <summary>
        /// The unload notice goes to the host's Print rather than to the list.
        /// </summary>
        public void OnPluginKilled() { Host.Print("Greeter unloaded"); }

        /// <summary>
        /// Contains is ordinal and case-sensitive, so "Spam" passes; returning false refuses the
        /// join.
        /// </summary>
        public bool OnJoinCheck(IUser userobj) { return !userobj.Name.Contains("spam"); }

        public void OnJoin(IUser userobj)
        {
            Log("join " + userobj.Name);
            Host.SendPM(userobj, Host.Room.BotName, "Welcome to " + Host.Room.Name);
        }

        public void OnTextAfter(IUser userobj, string text)
        {
            // Each user's line count lives in the user's data for this plugin, dropped on unload.
            object lines;
            // TryGetValue leaves lines null when the key is absent, so the first message stores 1
            // and the third stores 3; the stored value is always the boxed int written on the next
            // line.
            userobj.CustomData.TryGetValue("lines", out lines);
            userobj.CustomData["lines"] = (lines == null ? 0 : (int)lines) + 1;
            Log(userobj.Name + ": " + text);

            // arg is everything after the first space: "!who bob smith" gives "bob smith", while
            // text with no space, or with a space only at index 0, gives an empty string.
            string arg = text.IndexOf(' ') > 0 ? text.Substring(text.IndexOf(' ') + 1) : string.Empty;

            // Commands compare the whole line, so "!hello " with a trailing space matches nothing.
            // The exact "!link" test comes before the "!link " prefix, and linking or unlinking
            // needs a Level above None.
            if (text == "!hello")
                Host.SendText(userobj, Host.Room.BotName, "Hello " + userobj.Name + ", that was line " + userobj.CustomData["lines"]);
            else if (text == "!stats")
                Host.Print(userobj, "users " + Host.Stats.CurrentUserCount + ", peak " + Host.Stats.PeakUserCount + ", public messages " + Host.Stats.PublicMessages);
            else if (text.StartsWith("!who "))
            {
                // A null result means Host.User found no user for arg.
                IUser found = Host.User(arg);
                Host.SendPM(userobj, Host.Room.BotName, found == null ? "no user " + arg : found.Name + " has id " + found.Id);
            }
            else if (text == "!link")
                Host.Print(userobj, Host.Room.Name + " is " + Host.Hashlink.Decode(Host.Room.Hashlink).Name + (Host.Linker.IsLinked ? ", linked to " + Host.Linker.Name : ", not linked"));
            else if (text.StartsWith("!link ") && userobj.Level > AdminLevel.None)
                Host.Linker.Connect(arg);
            else if (text == "!unlink" && userobj.Level > AdminLevel.None)
                Host.Linker.Disconnect();
            else if (text.StartsWith("!zip "))
            {
                // The text round-trips through the host's Zip, UTF-8 both ways, so the reply shows
                // the compressed size followed by the original text.
                byte[] data = Host.Zip.Compress(Encoding.UTF8.GetBytes(arg));
                Host.Print(userobj, data.Length + " bytes zipped, back: " + Encoding.UTF8.GetString(Host.Zip.Decompress(data)));
            }
        }

        public void OnServerStarted() { Log("server started"); }
        public void OnServerStopped() { Log("server stopped"); }
        public void OnPart(IUser userobj) { Log("part " + userobj.Name); }
        public void OnError(string plugin_name, Exception e) { Log(plugin_name + ": " + e.Message); }

        /// <summary>
        /// The remaining hooks are no-ops: the bool ones return true and the Before hooks return
        /// the text unchanged.
        /// </summary>
        public void STT() { }
        public void OnTimer() { }
        public void OnCaptcha(IUser userobj, CaptchaState state) { }
        public void OnRejected(IUser userobj, NativeRejectionType type, ref string msg) { }
        public void OnTextReceived(IUser userobj, string text) { }
        public string OnTextBefore(IUser userobj, string text) { return text; }
        public void OnEmoteReceived(IUser userobj, string text) { }
        public string OnEmoteBefore(IUser userobj, string text) { return text; }
        public void OnEmoteAfter(IUser userobj, string text) { }
        public void OnCommand(IUser userobj, string command_text, IUser target, string args) { }
        public void OnHelp(IUser userobj) { }
        public bool OnVroomJoinCheck(IUser userobj, ushort vroom) { return true; }
        public void OnVroomJoin(IUser userobj) { }
        public void OnVroomPart(IUser userobj) { }
        public bool OnFlood(IUser userobj, ProtoMessage msg) { return true; }
        public void OnFileReceived(IUser userobj, string filename, MimeMessage msg) { }
        public bool OnPM(IUser userobj, IUser target, IPMObject pm) { return true; }
        public void OnLoginRequested(IUser userobj) { }
        public void OnLinkJoin(ILink room) { }
        public void OnLinkPart(ILink room) { }
        public void OnLinkError(ILink room, LinkError code) { }
        public void OnLinkCommand(IUser userobj, string command, IUser target, string args) { }
        public bool OnAvatarReceived(IUser userobj) { return true; }
        public bool OnPersonalReceived(IUser userobj, string msg) { return true; }
        public void OnBotPM(IUser userobj, string text) { }
    }
}
