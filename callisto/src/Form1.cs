using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// The main window: it loads the room, hosts the screens and starts and stops the server.
    /// </summary>
    partial class Form1 : Form
    {
        private CallistoServer server;
        private TopicPreview topic_preview = new TopicPreview();
        private byte[] bot_avatar;
        /// <summary>
        /// The sidebar button of each plugin GUI shown, by plugin name; its Tag is the GUI. The
        /// plugin is already killed when OnPluginUnloaded arrives, so the GUI is found here.
        /// </summary>
        private Dictionary<string, Button> plugin_buttons = new Dictionary<string, Button>();

        public Form1()
        {
            // Mono ends the message loop quietly when an event handler throws; passing the
            // exception on lets Program's guard write dumplog.txt.
            Application.ThreadException += (s, e) => ExceptionDispatchInfo.Capture(e.Exception).Throw();
            InitializeComponent();
            LoadRoom();

            pluginsScreen.OnStallRequired += () => { Cursor.Current = Cursors.WaitCursor; };
            pluginsScreen.OnPluginLoaded += ShowPluginGUI;
            pluginsScreen.OnPluginUnloaded += DropPluginGUI;
            pluginsScreen.SetValues();
            pluginsScreen.SetAutoLoads();
            scriptingScreen.SetValues();

            SetRoomValues();
            SetAdminValues();
            ShowScreen(roomScreen);
        }

        /// <summary>
        /// Everything the room needs before it can start, in the order the parts need it.
        /// </summary>
        internal static void LoadRoom()
        {
            Settings.Load();
            Directory.CreateDirectory(Settings.Path + "Plugins");
            Directory.CreateDirectory(Settings.Path + "Scripts");
            Passwords.Load();
            BanManager.Load();
            Proxies.Load();
            Emoticons.LoadEmoticons(Properties.Resources.emoticons);
            ServerEvents.Plugins = new CallistoPluginManager();
            Scripting.Init();
            // Empty pools and link until the server thread makes its own: KillPlugin walks the
            // pools, and scripts that OnServerStarted loads before that thread runs may print.
            UserPool.CreateUserPool();
            WebPool.CreateUserPool();
            CallistoServer.Linker = new LinkClient();
        }

        /// <summary>
        /// Starts a new server, whose report must be subscribed before it runs, and tells the
        /// plugins and the script engine.
        /// </summary>
        internal static CallistoServer StartServer(CallistoServer.UdpReportDelegate report)
        {
            CallistoServer server = new CallistoServer();
            server.OnUdpReport += report;
            Settings.ServerIP = OwnAddress();
            Settings.StartTime = Helpers.UnixTime;
            Settings.ServerRunning = true;

            // Plugins and scripts start before the server thread, so that no script runs on two
            // threads at once.
            foreach (CallistoPlugin p in ServerEvents.Plugins.GetPlugins)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try { p.Plugin.OnServerStarted(); }
                catch (Exception e) { ServerEvents.OnError(p, e); }
            }

            Scripting.ScriptEngine.OnServerStarted();
            server.Start();
            return server;
        }

        internal static void StopServer(CallistoServer server)
        {
            server.Stop();
            Settings.ServerRunning = false;
            Captcha.SaveGuids();

            foreach (CallistoPlugin p in ServerEvents.Plugins.GetPlugins)
            {
                CallistoPluginManager.CurrentPlugin = p.Name;
                try { p.Plugin.OnServerStopped(); }
                catch (Exception e) { ServerEvents.OnError(p, e); }
            }

            Scripting.ScriptEngine.OnServerStopped();
        }

        /// <summary>
        /// The machine's first IPv4 address that is not a loopback one, else 127.0.0.1.
        /// </summary>
        private static IPAddress OwnAddress()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                            return ip.Address;
            }
            catch { }

            return IPAddress.Loopback;
        }

        internal void StartStop()
        {
            if (server == null)
            {
                server = StartServer(Report);
                button_start.Text = "Stop";
                label_status.Text = "Running";
            }
            else
            {
                StopServer(server);
                server = null;
                button_start.Text = "Start";
                label_status.Text = "Stopped";
            }
        }

        /// <summary>
        /// Runs on the server thread once a second; the figures are read there and shown on the
        /// UI thread. BeginInvoke, so the server thread never waits for the window.
        /// </summary>
        private void Report()
        {
            CallistoPluginStats stats = new CallistoPluginStats();
            string text = "Users: " + stats.CurrentUserCount + "   UDP servers: " + UdpServerPool.Pool.Count +
                "   Peak: " + stats.PeakUserCount + "   Joins: " + stats.JoinCount + "   Parts: " + stats.PartCount +
                "   Rejected: " + stats.RejectionCount + "\r\nFloods: " + stats.FloodCount +
                "   Invalid logins: " + stats.InvalidLoginAttempts + "   Public: " + stats.PublicMessages +
                "   Private: " + stats.PrivateMessages + "   Sent: " + (stats.DataSent / 1024) + " KB   Received: " +
                (stats.DataReceived / 1024) + " KB";

            try
            {
                if (IsHandleCreated)
                    BeginInvoke(new PleaseWaitDelegate(() => { if (Settings.ServerRunning) label_status.Text = text; }));
            }
            catch { }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (server != null)
                StartStop();
        }

        private void ShowScreen(Control screen)
        {
            foreach (Control c in content.Controls)
                c.Visible = c == screen;
        }

        private Button SidebarButton(string text, Control screen)
        {
            Button button = new Button();
            button.BackColor = Color.WhiteSmoke;
            button.FlatStyle = FlatStyle.Flat;
            button.Size = new Size(112, 28);
            button.Text = text;
            button.Tag = screen;
            button.Click += (s, e) => ShowScreen(screen);
            return button;
        }

        private void ShowPluginGUI(string name)
        {
            foreach (CallistoPlugin p in ServerEvents.Plugins.GetPlugins)
                if (p.Name == name && p.Plugin.GUI != null && !plugin_buttons.ContainsKey(name))
                {
                    UserControl gui = p.Plugin.GUI;
                    gui.Location = new Point(0, 0);
                    gui.Visible = false;
                    content.Controls.Add(gui);
                    plugin_buttons[name] = SidebarButton(name, gui);
                    sidebar.Controls.Add(plugin_buttons[name]);
                }
        }

        private void DropPluginGUI(string name)
        {
            Button button;
            if (plugin_buttons.TryGetValue(name, out button))
            {
                Control gui = (Control)button.Tag;
                if (gui.Visible)
                    ShowScreen(pluginsScreen);
                content.Controls.Remove(gui);
                sidebar.Controls.Remove(button);
                plugin_buttons.Remove(name);
            }
        }

        private void SetRoomValues()
        {
            textBox_name.Text = Settings.ServerName;
            numericUpDown_port.Value = Settings.ServerPort;
            textBox_topic.Text = Settings.ServerTopic;
            textBox_bot.Text = Settings.BotName;
            bot_avatar = Settings.botav;
            ShowAvatar();
            comboBox_language.SelectedIndex = Settings.ServerLanguage >= 0 && Settings.ServerLanguage < comboBox_language.Items.Count ? Settings.ServerLanguage : 5;
            textBox_fontname.Text = Settings.font.Name;
            // A plugin or script may have saved a size outside the box's range.
            numericUpDown_fontsize.Value = Math.Min(Math.Max(Settings.font.Size, numericUpDown_fontsize.Minimum), numericUpDown_fontsize.Maximum);
            textBox_url.Text = Settings.Url[0];
            textBox_urltext.Text = Settings.Url[1];
            textBox_ib0t.Text = Settings.ib0t_loc;
            checkBox_dc.Checked = Settings.allow_dc;
            checkBox_vc.Checked = Settings.enable_vc;
            checkBox_vchq.Checked = Settings.enable_vc_hq;
            checkBox_linking.Checked = Settings.RoomLinking;
            checkBox_linkadmins.Checked = Settings.AdminLinking;
            checkBox_web.Checked = Settings.allow_silverlight;
            checkBox_spambots.Checked = Settings.ban_spambots;
            topic_preview.TopicText = Settings.ServerTopic;
            topic_preview.SetToolTip(textBox_topic, "topic");
        }

        /// <summary>
        /// Writes the room screen to the settings and saves them. The port takes effect on the
        /// next Start, the rest for users who join after.
        /// </summary>
        private void button_save_Click(object sender, EventArgs e)
        {
            Settings.ServerName = textBox_name.Text;
            Settings.ServerPort = (int)numericUpDown_port.Value;
            Settings.ServerTopic = textBox_topic.Text;
            Settings.BotName = textBox_bot.Text;
            Settings.botav = bot_avatar;
            Settings.ServerLanguage = comboBox_language.SelectedIndex;
            Settings.font = new AresFont((byte)numericUpDown_fontsize.Value, textBox_fontname.Text);
            Settings.Url = new string[] { textBox_url.Text, textBox_urltext.Text };
            Settings.ib0t_loc = textBox_ib0t.Text;
            Settings.allow_dc = checkBox_dc.Checked;
            Settings.enable_vc = checkBox_vc.Checked;
            Settings.enable_vc_hq = checkBox_vchq.Checked;
            Settings.RoomLinking = checkBox_linking.Checked;
            Settings.AdminLinking = checkBox_linkadmins.Checked;
            Settings.allow_silverlight = checkBox_web.Checked;
            Settings.ban_spambots = checkBox_spambots.Checked;

            if (!Settings.Save())
                MessageBox.Show("The settings could not be saved", "Callisto Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        private void textBox_topic_TextChanged(object sender, EventArgs e)
        {
            topic_preview.TopicText = textBox_topic.Text;
            if (textBox_topic.Focused)
                topic_preview.Show("topic", textBox_topic, 0, textBox_topic.Height + 2, 4000);
        }

        /// <summary>
        /// The bot's avatar is kept as a 48x48 JPEG, the size Ares clients show.
        /// </summary>
        private void button_avatar_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif";
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;

                try
                {
                    using (Image image = Image.FromFile(dialog.FileName))
                    using (Bitmap avatar = new Bitmap(image, 48, 48))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        avatar.Save(ms, ImageFormat.Jpeg);
                        bot_avatar = ms.ToArray();
                    }
                }
                catch
                {
                    MessageBox.Show("This image could not be read", "Callisto Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                ShowAvatar();
            }
        }

        private void button_noavatar_Click(object sender, EventArgs e)
        {
            bot_avatar = null;
            ShowAvatar();
        }

        private void ShowAvatar()
        {
            pictureBox_avatar.Image = bot_avatar == null ? null : Image.FromStream(new MemoryStream(bot_avatar));
        }

        private static string[] level_names = new string[] { "Moderator", "Admin", "Host" };

        private void SetAdminValues()
        {
            listView_admins.Items.Clear();
            foreach (PasswordItem item in Passwords.Items)
                listView_admins.Items.Add(new ListViewItem(new string[] { item.Username, item.Password,
                    item.Level >= AdminLevel.Mod && item.Level <= AdminLevel.Owner ? level_names[(int)item.Level - 1] : item.Level.ToString() }));
        }

        private void button_addadmin_Click(object sender, EventArgs e)
        {
            if (textBox_adminname.Text.Length > 0 && textBox_adminpass.Text.Length > 0)
            {
                AddAdmin(textBox_adminname.Text, textBox_adminpass.Text, (AdminLevel)(comboBox_level.SelectedIndex + 1));
                textBox_adminname.Text = textBox_adminpass.Text = String.Empty;
            }
        }

        private void button_removeadmin_Click(object sender, EventArgs e)
        {
            if (listView_admins.SelectedIndices.Count > 0)
                RemoveAdmin(listView_admins.SelectedIndices[0]);
        }

        /// <summary>
        /// The server thread reads Passwords.Items on #login, so a changed list replaces it whole
        /// rather than being changed in place.
        /// </summary>
        internal void AddAdmin(string name, string password, AdminLevel level)
        {
            List<PasswordItem> items = new List<PasswordItem>(Passwords.Items);
            items.Add(new PasswordItem { Username = name, Password = password, Level = level });
            Passwords.Items = items;
            Passwords.Save();
            SetAdminValues();
        }

        internal void RemoveAdmin(int index)
        {
            List<PasswordItem> items = new List<PasswordItem>(Passwords.Items);
            items.RemoveAt(index);
            Passwords.Items = items;
            Passwords.Save();
            SetAdminValues();
        }
    }
}
