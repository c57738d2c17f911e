/*
 * Finds plugin folders under the settings path, loads and unloads them through
 * ServerEvents.Plugins, and stores the set to load at startup in plugins.xml. SetValues has to run
 * before SetAutoLoads, because auto-loading accepts only names already in available_list. Each of
 * the two rebuilds its list and list box from scratch. Every load, unload and failed reload
 * updates loaded_list, listBox1 and plugins.xml together, and plugins flagged as GUI also raise
 * the loaded and unloaded events. PMObject wraps message text that plugins can search and edit.
 * CallistoPluginHost is what plugins use to reach users, bans, server nodes and the link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using ICallisto;
using System.Drawing;

namespace callisto
{
    public class PluginsScreen : UserControl
    {
        /// <summary>
        /// One tooltip instance is reused, and ShowToolTip overwrites its text for listBox2 on each
        /// hover or selection change.
        /// </summary>
        private ToolTip tip = new ToolTip();
        /// <summary>
        /// Holds every plugin folder that had a readable manifest. listBox2 shows only the names as
        /// plain strings, so lookups go from name to item through this list.
        /// </summary>
        private List<PluginListboxItem> available_list = new List<PluginListboxItem>();
        /// <summary>
        /// Holds the plugins currently loaded. listBox1 holds these same item objects, which is why
        /// listBox1.Items.Remove can take an element found here.
        /// </summary>
        private List<PluginListboxItem> loaded_list = new List<PluginListboxItem>();

        private IContainer components = null;
        private PictureBox pictureBox1;
        private Label label1;
        private ListBox listBox1;
        private ListBox listBox2;
        private Label label2;
        private Button button1;
        private LinkLabel linkLabel1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem unloadPluginToolStripMenuItem;

        public PluginsScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rescans the Plugins folder. Each subfolder must contain callisto.xml with description,
        /// author, version and gui elements under /plugin.
        /// </summary>
        public void SetValues()
        {
            available_list.Clear();
            listBox2.Items.Clear();

            string[] dirs = Directory.GetDirectories(Settings.Path + "Plugins");
            foreach (string dir in dirs)
            {
                // A missing manifest, unparsable XML or a missing element throws here, usually a
                // NullReferenceException on InnerText, and the empty catch skips just that folder.
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(File.ReadAllText(dir + "\\callisto.xml"));

                    XmlNode root = doc.DocumentElement;
                    string desc = root.SelectSingleNode("/plugin/description").InnerText;
                    string auth = root.SelectSingleNode("/plugin/author").InnerText;
                    string vers = root.SelectSingleNode("/plugin/version").InnerText;

                    bool gui;
                    // Any gui text that bool.TryParse rejects, such as "yes", counts as false, so
                    // the plugin never raises the loaded or unloaded events.
                    if (!bool.TryParse(root.SelectSingleNode("/plugin/gui").InnerText, out gui))
                        gui = false;

                    // The folder name, not the description, becomes the plugin's identity, and
                    // every lookup in this class compares on it.
                    string folder_name = new DirectoryInfo(dir).Name;

                    PluginListboxItem item = new PluginListboxItem(desc, auth, vers, dir, folder_name, gui);

                    // Drops a second entry with the same name so the list box never shows a
                    // duplicate.
                    if (available_list.Find(x => x.plugin_name == item.plugin_name) == null)
                    {
                        available_list.Add(item);
                        listBox2.Items.Add(item.plugin_name);
                    }

                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads plugins.xml and loads each listed plugin that is both available and not yet
        /// loaded. It doesn't write the file back, because the loaded set already matches the file.
        /// </summary>
        public void SetAutoLoads()
        {
            loaded_list.Clear();
            listBox1.Items.Clear();

            FileStream fs = null;
            // Any failure, such as a missing file, bad XML or invalid base64, ends the whole pass.
            // Plugins loaded before the failure stay loaded and listed.
            try
            {
                fs = new FileStream(Settings.Path + "plugins.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));

                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("plugins");

                while (reader.ReadToFollowing("item"))
                {
                    reader.ReadSubtree().ReadToFollowing("name");
                    // Names are stored as base64 of their UTF-8 bytes. For example, the folder
                    // name "chat" is stored as "Y2hhdA==" and decodes back to "chat".
                    String plugin_name = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));

                    PluginListboxItem item;
                    // Names with no matching folder from the last SetValues scan are skipped
                    // silently.
                    if ((item = available_list.Find(x => x.plugin_name == plugin_name)) != null)
                    {
                        if (loaded_list.Find(x => x.plugin_name == item.plugin_name) == null)
                        {
                            // Only a load that returns true is recorded, so a plugin that fails
                            // here stays out of both lists.
                            if (ServerEvents.Plugins.LoadPlugin(item) == true)
                            {
                                // An exception thrown while raising the event, including when no
                                // handler is attached, is swallowed so the plugin is still
                                // recorded as loaded.
                                try { if (item.gui) OnPluginLoaded(item.plugin_name); }
                                catch { }

                                loaded_list.Add(item);
                                listBox1.Items.Add(item);
                            }

                        }
                    }
                }
                reader.Close();

                fs.Flush();
                fs.Close();
            }
            catch
            {
                // fs is still null if the FileStream constructor threw; this inner catch absorbs
                // the resulting exception.
                try { fs.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// Rewrites plugins.xml from loaded_list alone. Each loaded plugin's name is base64 encoded
        /// in list order, so the file always reflects what is loaded now.
        /// </summary>
        private void UpdateAutoLoadList()
        {
            XmlWriter writer = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                writer = XmlWriter.Create(Settings.Path + "plugins.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("plugins");

                foreach (PluginListboxItem item in loaded_list)
                {
                    writer.WriteStartElement("item");
                    writer.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.plugin_name)));
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch
            {
                try { writer.Close(); }
                catch { }
            }
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Opening a directory path through the shell shows it in the system file browser.
                // A failure there is ignored.
                System.Diagnostics.Process.Start(Settings.Path + "Plugins");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wired only to listBox2, whose items are name strings. The (string) cast would throw on
        /// listBox1's PluginListboxItem objects.
        /// </summary>
        private void ShowToolTip(object sender, EventArgs e)
        {
            // Uses the current mouse position instead of the selection, so the tooltip describes
            // the row under the cursor. IndexFromPoint returns -1 off the rows.
            int i = ((ListBox)sender).IndexFromPoint(((ListBox)sender).PointToClient(Control.MousePosition));
            if (i > -1)
            {
                PluginListboxItem item;
                if ((item = available_list.Find(x => x.plugin_name == (string)((ListBox)sender).Items[i])) != null)
                {
                    // Builds four lines: name, description, "by" author, then version.
                    string output = item.plugin_name + "\r\n";
                    output += item.description + "\r\n";
                    output += "by " + item.author + "\r\n";
                    output += item.version;

                    tip.SetToolTip((ListBox)sender, output);
                }
            }
        }

        /// <summary>
        /// Double-clicking an available plugin loads it, or, if it is already loaded, kills it and
        /// loads it again so changes on disk take effect.
        /// </summary>
        private void listBox2_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            int i = ((ListBox)sender).IndexFromPoint(((ListBox)sender).PointToClient(Control.MousePosition));
            if (i > -1)
            {
                // Raised before the name lookup, so it fires even when the clicked name isn't in
                // available_list.
                OnStallRequired();
                PluginListboxItem item;
                if ((item = available_list.Find(x => x.plugin_name == (string)((ListBox)sender).Items[i])) != null)
                {
                    // A successful reload leaves loaded_list and plugins.xml untouched, because the
                    // plugin's entry is unchanged. A failed one drops the killed plugin from both.
                    if (loaded_list.Find(x => x.plugin_name == item.plugin_name) != null)
                    {
                        // The unload event fires between the kill and the new load, so GUI
                        // listeners see an unload followed by a load.
                        ServerEvents.Plugins.KillPlugin(item);

                        try { if (item.gui) OnPluginUnloaded(item.plugin_name); }
                        catch { }

                        if (ServerEvents.Plugins.LoadPlugin(item) == true)
                        {
                            try { if (item.gui) OnPluginLoaded(item.plugin_name); }
                            catch { }
                        }
                        else
                        {
                            // Removes the item by reference, which works because listBox1 and
                            // loaded_list hold the same objects.
                            listBox1.Items.Remove(loaded_list.Find(x => x.plugin_name == item.plugin_name));
                            loaded_list.RemoveAll(x => x.plugin_name == item.plugin_name);
                            UpdateAutoLoadList();
                            MessageBox.Show("Failed in loading plugin!");
                        }
                    }
                    else
                    {
                        if (ServerEvents.Plugins.LoadPlugin(item) == true)
                        {
                            try { if (item.gui) OnPluginLoaded(item.plugin_name); }
                            catch { }

                            loaded_list.Add(item);
                            listBox1.Items.Add(item);
                            UpdateAutoLoadList();
                        }
                        else
                            MessageBox.Show("Failed in loading plugin!");
                    }
                }

            }
        }

        /// <summary>
        /// Refresh rescans the folders only. Loaded plugins keep running, and listBox1 is left as
        /// it is.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            OnStallRequired();
            SetValues();
        }

        /// <summary>
        /// Raised with the plugin name after a GUI plugin loads. Every call site wraps it in
        /// try/catch.
        /// </summary>
        public event PluginLoadedDelegate OnPluginLoaded;
        public delegate void PluginLoadedDelegate(string name);

        public event PluginUnloadedDelegate OnPluginUnloaded;
        public delegate void PluginUnloadedDelegate(string name);

        /// <summary>
        /// Raised before slow operations: loading, reloading, rescanning and unloading.
        /// </summary>
        public event PleaseWaitDelegate OnStallRequired;

        /// <summary>
        /// Runs from listBox1's context menu and acts on the selected row, not the row that was
        /// right-clicked.
        /// </summary>
        private void unloadPluginToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listBox1.SelectedIndex > -1)
            {
                PluginListboxItem item;
                // Looks the selected item up by name so that exactly the recorded entry is killed
                // and removed.
                if ((item = loaded_list.Find(x => x.plugin_name == ((PluginListboxItem)listBox1.Items[listBox1.SelectedIndex]).plugin_name)) != null)
                {
                    OnStallRequired();
                    ServerEvents.Plugins.KillPlugin(item);
                    loaded_list.RemoveAll(x => x.plugin_name == item.plugin_name);
                    // Removes the row by its selected index, after the kill and the removal from
                    // loaded_list. The event then fires, and the file is rewritten last.
                    listBox1.Items.RemoveAt(listBox1.SelectedIndex);

                    try { if (item.gui) OnPluginUnloaded(item.plugin_name); }
                    catch { }

                    UpdateAutoLoadList();
                }

            }
        }

        /// <summary>
        /// Disposes the designer's component container, which owns the context menu, before the
        /// base control cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout. listBox1 carries the unload context menu, listBox2 hooks
        /// double-click and the tooltip handler, and the button and link call Refresh and the
        /// folder opener.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PluginsScreen));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.listBox2 = new System.Windows.Forms.ListBox();
            this.label2 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.unloadPluginToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(141, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(118, 62);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(103, 89);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(97, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Loaded Plugins:";
            // 
            // listBox1
            // 
            this.listBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listBox1.ContextMenuStrip = this.contextMenuStrip1;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(106, 105);
            this.listBox1.Name = "listBox1";
            this.listBox1.ScrollAlwaysVisible = true;
            this.listBox1.Size = new System.Drawing.Size(187, 54);
            this.listBox1.TabIndex = 2;
            // 
            // listBox2
            // 
            this.listBox2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listBox2.FormattingEnabled = true;
            this.listBox2.Location = new System.Drawing.Point(106, 191);
            this.listBox2.Name = "listBox2";
            this.listBox2.ScrollAlwaysVisible = true;
            this.listBox2.Size = new System.Drawing.Size(187, 54);
            this.listBox2.TabIndex = 4;
            this.listBox2.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listBox2_MouseDoubleClick);
            this.listBox2.MouseHover += new System.EventHandler(this.ShowToolTip);
            this.listBox2.SelectedIndexChanged += new System.EventHandler(this.ShowToolTip);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(103, 175);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(108, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Available Plugins:";
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.WhiteSmoke;
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button1.Location = new System.Drawing.Point(218, 251);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 5;
            this.button1.Text = "Refresh";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(22, 287);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(120, 13);
            this.linkLabel1.TabIndex = 6;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Open Plugins Folder";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.unloadPluginToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(150, 26);
            // 
            // unloadPluginToolStripMenuItem
            // 
            this.unloadPluginToolStripMenuItem.Name = "unloadPluginToolStripMenuItem";
            this.unloadPluginToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.unloadPluginToolStripMenuItem.Text = "Unload plugin";
            this.unloadPluginToolStripMenuItem.Click += new System.EventHandler(this.unloadPluginToolStripMenuItem_Click);
            // 
            // PluginsScreen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.listBox2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureBox1);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "PluginsScreen";
            this.Size = new System.Drawing.Size(493, 426);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    /// <summary>
    /// One plugin folder's manifest data plus its path and folder name. ToString returns the name,
    /// which is what listBox1 displays.
    /// </summary>
    internal class PluginListboxItem
    {
        public String description, author, version, path, plugin_name;
        public bool gui;

        public PluginListboxItem(String d, String a, String v, String p, String n, bool g)
        {
            description = d;
            author = a;
            version = v;
            path = p;
            plugin_name = n;
            gui = g;
        }

        public override String ToString()
        {
            return this.plugin_name;
        }

        /// <summary>
        /// Keeps the default hash. Equals isn't overridden either, so two items with the same name
        /// are still different objects, and the code compares plugin_name explicitly.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    // ICallisto
    internal class PMObject : IPMObject
    {
        /// <summary>
        /// The message text. Remove and Replace change it in place, and GetText returns the current
        /// value.
        /// </summary>
        private string text;

        internal PMObject(string text)
        {
            this.text = text;
        }

        internal string GetText()
        {
            return text;
        }

        /// <summary>
        /// Matching ignores case and formatting codes, but only the stored text is stripped. "hi"
        /// matches a stored "H" + bold code + "I", while a search string that contains codes keeps
        /// them.
        /// </summary>
        public bool Contains(string text)
        {
            return this.StripColors(this.text).ToUpper().Contains(text.ToUpper());
        }

        /// <summary>
        /// The argument is a regular expression applied case-insensitively to the raw text, codes
        /// included. Removing "hello" from "Hello hello" leaves " ", and a pattern such as "."
        /// matches every character.
        /// </summary>
        public void Remove(string text)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(this.text, text, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                this.text = System.Text.RegularExpressions.Regex.Replace(this.text, text, String.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// old_text is a regular expression and new_text a Regex replacement string, so "$1" in
        /// new_text inserts a captured group. Matching ignores case.
        /// </summary>
        public void Replace(string old_text, string new_text)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(text, old_text, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                text = System.Text.RegularExpressions.Regex.Replace(text, old_text, new_text, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private string StripColors(string str)
        {
            string output = str;

            // Removes either marker only when exactly two digits follow it, so "\x0304red" becomes
            // "red". A marker with fewer digits stays until the general replacements below, which
            // don't cover it.
            if (System.Text.RegularExpressions.Regex.IsMatch(output, "\x03|\x05", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                output = System.Text.RegularExpressions.Regex.Replace(output, "(\x03|\x05)[0-9]{2}", "");
            output = output.Replace("\x06", ""); //BOLD
            output = output.Replace("\x07", ""); //UNDERLINE
            output = output.Replace("\t", ""); //ITALIC
            output = output.Replace("\x02", ""); //STRIKE
            output = output.Replace("\xAD", ""); //REVERSE

            return output;
        }
    }

    /// <summary>
    /// One host object is given to plugins. Each property returns the same sub-object every time,
    /// created along with the host.
    /// </summary>
    internal class CallistoPluginHost : IHost
    {
        private string datapath;
        private CallistoPluginScript script = new CallistoPluginScript();
        private CallistoPluginRoom room = new CallistoPluginRoom();
        private CallistoPluginLinker linker = new CallistoPluginLinker();
        private CallistoPluginStats stats = new CallistoPluginStats();
        private CallistoPluginHashlink hashlink = new CallistoPluginHashlink();
        private CallistoPluginCompress compress = new CallistoPluginCompress();

        public CallistoPluginHost(string datapath)
        {
            this.datapath = datapath;
        }

        public IScript Script
        {
            get
            {
                return this.script;
            }
        }

        public IRoom Room
        {
            get
            {
                return this.room;
            }
        }

        public ILinker Linker
        {
            get
            {
                return this.linker;
            }
        }

        public IStats Stats
        {
            get
            {
                return this.stats;
            }
        }

        public IHashlink Hashlink
        {
            get
            {
                return this.hashlink;
            }
        }
        public ICompress Zip
        {
            get
            {
                return compress;
            }
        }
        public string DataPath
        {
            get
            {
                return this.datapath;
            }
        }
        /// <summary>
        /// Builds a fresh array from UdpServerPool on every read, so callers get a snapshot that
        /// later pool changes won't affect.
        /// </summary>
        public System.Net.IPEndPoint[] ServerNodes
        {
            get
            {
                List<IPEndPoint> list = new List<IPEndPoint>();

                UdpServerPool.Pool.ForEach(x => list.Add(new IPEndPoint(x.ip, x.port)));

                return list.ToArray();
            }
        }
        /// <summary>
        /// Returns null when the link is down or no linked users are known. Otherwise it returns
        /// the first user in the linker's list.
        /// </summary>
        public IUser FirstLinked
        {
            get
            {
                if (!CallistoServer.Linker.IsLinking)
                    return null;
                else if (CallistoServer.Linker.linked_users.Count == 0)
                    return null;
                else return CallistoServer.Linker.linked_users[0];
            }
        }
        /// <summary>
        /// Looks at connected, logged-in socket users first and falls back to in-use, logged-in web
        /// users. The result is null when there are neither.
        /// </summary>
        public IUser FirstUser
        {
            get
            {
                foreach (UserObject user in UserPool.Pool)
                    if (user.Connected)
                        if (user.logged_in)
                            return user;

                foreach (WebUser user in WebPool.Pool)
                    if (user.InUse)
                        if (user.LoggedIn)
                            return user;

                return null;

            }
        }
        public IBan FirstBanned
        {
            get
            {
                return BanManager.GetFirstBanned;
            }
        }
        public void ClearBans()
        {
            BanManager.Clear();
        }

        /// <summary>
        /// Searches the same two pools in the same order as FirstUser. Linked users are not
        /// searched by id.
        /// </summary>
        public IUser User(ushort id)
        {
            foreach (UserObject user in UserPool.Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.id == id)
                            return user;

            foreach (WebUser user in WebPool.Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Id == id)
                            return user;

            return null;
        }
        /// <summary>
        /// Returns the first name that starts with the argument, case-sensitively. Socket users
        /// come first, then web users, then linked users, so "bo" can return "bobby" before a later
        /// "bo".
        /// </summary>
        public IUser User(string name)
        {
            foreach (UserObject user in UserPool.Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.name.StartsWith(name))
                            return user;

            foreach (WebUser user in WebPool.Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Name.StartsWith(name))
                            return user;

            if (CallistoServer.Linker.IsLinking)
            {
                IUser luser = CallistoServer.Linker.linked_users.Find(l => l.name.StartsWith(name));
                if (luser != null)
                    return luser;
            }

            return null;
        }

        /// <summary>
        /// Goes only to socket users through UserPool; web users and the link are not sent the URL.
        /// </summary>
        public void SendURL(string address, object text)
        {
            if (text != null)
                UserPool.BroadcastToAll(ChatPacketHelpers.Url(address, text.ToString()));
        }
        /// <summary>
        /// Only socket admins receive the message. The overload below can also forward it across
        /// the link.
        /// </summary>
        public void PrintToAdmins(object text)
        {
            if (text != null)
                UserPool.BroadcastToAdmins(ChatPacketHelpers.NoSuch(text.ToString()));
        }
        public void PrintToAdmins(object text, bool link)
        {
            if (text == null)
                return;

            UserPool.BroadcastToAdmins(ChatPacketHelpers.NoSuch(text.ToString()));

            if (link)
                if (CallistoServer.Linker.IsLinking)
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.AdminMessage(text.ToString()));
        }
        /// <summary>
        /// Does nothing when not linked. Local users never receive this text.
        /// </summary>
        public void PrintToLink(object text)
        {
            if (text == null)
                return;

            if (CallistoServer.Linker.IsLinking)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.Broadcast(ChatPacketHelpers.NoSuch(text.ToString())));
        }
        public void PrintCustomNameTextToLink(IUser sender, string custom_name, string text, string custom_client_exclude)
        {
            if (CallistoServer.Linker.IsLinking)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.SendCustomNameText(sender, custom_name, text, custom_client_exclude));
        }
        /// <summary>
        /// Sends to both socket and web users in the given vroom. The link overload adds the text
        /// to every linked server, not only the matching vroom there.
        /// </summary>
        public void Print(ushort vroom, object text)
        {
            if (text == null)
                return;

            UserPool.BroadcastToVroom(vroom, ChatPacketHelpers.NoSuch(text.ToString()));
            WebPool.BroadcastPrint(vroom, text.ToString());
        }
        public void Print(ushort vroom, object text, bool link)
        {
            if (text == null)
                return;

            UserPool.BroadcastToVroom(vroom, ChatPacketHelpers.NoSuch(text.ToString()));
            WebPool.BroadcastPrint(vroom, text.ToString());

            if (link)
                if (CallistoServer.Linker.IsLinking)
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.Broadcast(ChatPacketHelpers.NoSuch(text.ToString())));
        }
        /// <summary>
        /// Leaves delivery to the user object's own SendPrint, so it works for any IUser type.
        /// </summary>
        public void Print(IUser user, object text)
        {
            if (user != null && text != null)
                user.SendPrint(text.ToString());
        }
        /// <summary>
        /// Reaches every socket and web user on this server. The bool overload below can also
        /// forward the text across the link.
        /// </summary>
        public void Print(object text)
        {
            if (text == null)
                return;

            UserPool.BroadcastToAll(ChatPacketHelpers.NoSuch(text.ToString()));
            WebPool.BroadcastPrint(text.ToString());
        }
        public void Print(object text, bool link)
        {
            if (text == null)
                return;

            UserPool.BroadcastToAll(ChatPacketHelpers.NoSuch(text.ToString()));
            WebPool.BroadcastPrint(text.ToString());

            if (link)
                if (CallistoServer.Linker.IsLinking)
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.Broadcast(ChatPacketHelpers.NoSuch(text.ToString())));
        }
        /// <summary>
        /// A socket user receives the PM directly and a linked user receives it over the link. A
        /// target of any other type gets nothing.
        /// </summary>
        public void SendPM(IUser target, string sender, string text)
        {
            if (target == null)
                return;

            if (target is UserObject)
            {
                UserObject user = (UserObject)target;
                user.SendPluginPM(sender, text);
            }
            else if (target is LinkedUserObject)
            {
                if (CallistoServer.Linker.IsLinking)
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.ForcePM(target, sender, text));
            }
        }

        /// <summary>
        /// Routes by target type: a direct packet to a socket user, a queued packet to a web user,
        /// or a relay by name over the link. Other types get nothing.
        /// </summary>
        public void SendText(IUser target, string sender, string text)
        {
            if (target == null)
                return;

            if (target is UserObject)
            {
                UserObject user = (UserObject)target;
                user.SendPacket(ChatPacketHelpers.Public(sender, text));
            }
            else if (target is WebUser)
            {
                WebUser web_user = (WebUser)target;
                web_user.QueuePacket(WebPackets.PublicTo(web_user, sender, text));
            }
            else if (target is LinkedUserObject)
            {
                if (CallistoServer.Linker.IsLinking)
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.RelayToUser(target.Name, ChatPacketHelpers.Public(sender, text)));
            }
        }

        /// <summary>
        /// Routes the same way as SendText, using emote packets instead of public ones.
        /// </summary>
        public void SendEmote(IUser target, string sender, string text)
        {
            if (target == null)
                return;

            if (target is UserObject)
            {
                UserObject user = (UserObject)target;
                user.SendPacket(ChatPacketHelpers.Emote(sender, text));
            }
            else if (target is WebUser)
            {
                WebUser web_user = (WebUser)target;
                web_user.QueuePacket(WebPackets.EmoteTo(web_user, sender, text));
            }
            else if (target is LinkedUserObject)
            {
                if (CallistoServer.Linker.IsLinking)
                    CallistoServer.Linker.SendPacket(LinkPacketHelpers.RelayToUser(target.Name, ChatPacketHelpers.Emote(sender, text)));
            }
        }
    }
}
