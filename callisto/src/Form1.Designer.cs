using System;
using System.Drawing;
using System.Windows.Forms;

namespace callisto
{
    partial class Form1
    {
        private FlowLayoutPanel sidebar;
        private Button button_start;
        private Panel content;
        private Label label_status;
        private PluginsScreen pluginsScreen;
        private ScriptingScreen scriptingScreen;

        private Panel roomScreen;
        private TextBox textBox_name;
        private NumericUpDown numericUpDown_port;
        private TextBox textBox_topic;
        private TextBox textBox_bot;
        private PictureBox pictureBox_avatar;
        private Button button_avatar;
        private Button button_noavatar;
        private ComboBox comboBox_language;
        private TextBox textBox_fontname;
        private NumericUpDown numericUpDown_fontsize;
        private TextBox textBox_url;
        private TextBox textBox_urltext;
        private TextBox textBox_ib0t;
        private CheckBox checkBox_dc;
        private CheckBox checkBox_vc;
        private CheckBox checkBox_vchq;
        private CheckBox checkBox_linking;
        private CheckBox checkBox_linkadmins;
        private CheckBox checkBox_web;
        private CheckBox checkBox_spambots;
        private Button button_save;

        private Panel adminsScreen;
        private ListView listView_admins;
        private TextBox textBox_adminname;
        private TextBox textBox_adminpass;
        private ComboBox comboBox_level;
        private Button button_addadmin;
        private Button button_removeadmin;

        /// <summary>
        /// Puts a control on a screen; rows of the room screen are 26 px apart.
        /// </summary>
        private static T Place<T>(Control parent, T control, int x, int y, int width) where T : Control
        {
            control.Location = new Point(x, y);
            control.Width = width;
            parent.Controls.Add(control);
            return control;
        }

        private static void Caption(Control parent, string text, int x, int y)
        {
            Label label = Place(parent, new Label(), x, y + 3, 0);
            label.AutoSize = true;
            label.Text = text;
        }

        private static Button FlatButton(Control parent, string text, int x, int y, int width, EventHandler click)
        {
            Button button = Place(parent, new Button(), x, y, width);
            button.BackColor = Color.WhiteSmoke;
            button.FlatStyle = FlatStyle.Flat;
            button.Height = 23;
            button.Text = text;
            button.Click += click;
            return button;
        }

        private static Panel Screen()
        {
            Panel panel = new Panel();
            panel.BackColor = Color.White;
            panel.BorderStyle = BorderStyle.FixedSingle;
            panel.Size = new Size(493, 426);
            return panel;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // roomScreen
            // 
            this.roomScreen = Screen();
            Caption(roomScreen, "Room name:", 14, 14);
            this.textBox_name = Place(roomScreen, new TextBox(), 160, 14, 310);
            Caption(roomScreen, "Port:", 14, 40);
            this.numericUpDown_port = Place(roomScreen, new NumericUpDown(), 160, 40, 80);
            this.numericUpDown_port.Minimum = 1;
            this.numericUpDown_port.Maximum = 65535;
            Caption(roomScreen, "Topic:", 14, 66);
            this.textBox_topic = Place(roomScreen, new TextBox(), 160, 66, 310);
            this.textBox_topic.TextChanged += new EventHandler(this.textBox_topic_TextChanged);
            Caption(roomScreen, "Bot name:", 14, 92);
            this.textBox_bot = Place(roomScreen, new TextBox(), 160, 92, 200);
            Caption(roomScreen, "Bot avatar:", 14, 118);
            this.pictureBox_avatar = Place(roomScreen, new PictureBox(), 160, 118, 48);
            this.pictureBox_avatar.Height = 48;
            this.pictureBox_avatar.BorderStyle = BorderStyle.FixedSingle;
            this.pictureBox_avatar.SizeMode = PictureBoxSizeMode.StretchImage;
            this.button_avatar = FlatButton(roomScreen, "Choose...", 216, 118, 80, new EventHandler(this.button_avatar_Click));
            this.button_noavatar = FlatButton(roomScreen, "None", 216, 144, 80, new EventHandler(this.button_noavatar_Click));
            Caption(roomScreen, "Language:", 14, 172);
            this.comboBox_language = Place(roomScreen, new ComboBox(), 160, 172, 160);
            this.comboBox_language.DropDownStyle = ComboBoxStyle.DropDownList;
            // The items follow Helpers.ComboBoxLanguageToAresLanguage, whose index is saved.
            for (int i = 0; i < 19; i++)
                this.comboBox_language.Items.Add(((LanguageCode)Helpers.ComboBoxLanguageToAresLanguage(i)).ToString());
            Caption(roomScreen, "Room font, size:", 14, 198);
            this.textBox_fontname = Place(roomScreen, new TextBox(), 160, 198, 160);
            this.numericUpDown_fontsize = Place(roomScreen, new NumericUpDown(), 326, 198, 50);
            this.numericUpDown_fontsize.Minimum = 8;
            this.numericUpDown_fontsize.Maximum = 16;
            Caption(roomScreen, "URL address:", 14, 224);
            this.textBox_url = Place(roomScreen, new TextBox(), 160, 224, 310);
            Caption(roomScreen, "URL text:", 14, 250);
            this.textBox_urltext = Place(roomScreen, new TextBox(), 160, 250, 310);
            Caption(roomScreen, "ib0t listing location:", 14, 276);
            this.textBox_ib0t = Place(roomScreen, new TextBox(), 160, 276, 200);
            this.checkBox_dc = Place(roomScreen, new CheckBox(), 14, 310, 220);
            this.checkBox_dc.Text = "Allow direct chat";
            this.checkBox_vc = Place(roomScreen, new CheckBox(), 14, 334, 220);
            this.checkBox_vc.Text = "Enable voice clips";
            this.checkBox_vchq = Place(roomScreen, new CheckBox(), 14, 358, 220);
            this.checkBox_vchq.Text = "Enable HQ voice clips";
            this.checkBox_linking = Place(roomScreen, new CheckBox(), 250, 310, 220);
            this.checkBox_linking.Text = "Allow room linking";
            this.checkBox_linkadmins = Place(roomScreen, new CheckBox(), 250, 334, 220);
            this.checkBox_linkadmins.Text = "Allow linked admins";
            this.checkBox_web = Place(roomScreen, new CheckBox(), 250, 358, 220);
            this.checkBox_web.Text = "Allow web clients";
            this.checkBox_spambots = Place(roomScreen, new CheckBox(), 250, 382, 220);
            this.checkBox_spambots.Text = "Ban spam bots";
            this.button_save = FlatButton(roomScreen, "Save", 14, 386, 80, new EventHandler(this.button_save_Click));
            // 
            // adminsScreen
            // 
            this.adminsScreen = Screen();
            this.listView_admins = Place(adminsScreen, new ListView(), 14, 14, 463);
            this.listView_admins.Height = 300;
            this.listView_admins.View = View.Details;
            this.listView_admins.FullRowSelect = true;
            this.listView_admins.MultiSelect = false;
            this.listView_admins.Columns.Add("Name", 190);
            this.listView_admins.Columns.Add("Password", 160);
            this.listView_admins.Columns.Add("Level", 100);
            Caption(adminsScreen, "Name:", 14, 326);
            this.textBox_adminname = Place(adminsScreen, new TextBox(), 90, 326, 140);
            Caption(adminsScreen, "Password:", 14, 352);
            this.textBox_adminpass = Place(adminsScreen, new TextBox(), 90, 352, 140);
            Caption(adminsScreen, "Level:", 250, 326);
            this.comboBox_level = Place(adminsScreen, new ComboBox(), 300, 326, 120);
            this.comboBox_level.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox_level.Items.AddRange(level_names);
            this.comboBox_level.SelectedIndex = 0;
            this.button_addadmin = FlatButton(adminsScreen, "Add", 300, 352, 56, new EventHandler(this.button_addadmin_Click));
            this.button_removeadmin = FlatButton(adminsScreen, "Remove", 364, 352, 80, new EventHandler(this.button_removeadmin_Click));
            // 
            // pluginsScreen, scriptingScreen
            // 
            this.pluginsScreen = new PluginsScreen();
            this.scriptingScreen = new ScriptingScreen();
            // 
            // content
            // 
            this.content = new Panel();
            this.content.Location = new Point(136, 8);
            this.content.Size = new Size(495, 428);
            this.content.Controls.Add(this.roomScreen);
            this.content.Controls.Add(this.adminsScreen);
            this.content.Controls.Add(this.pluginsScreen);
            this.content.Controls.Add(this.scriptingScreen);
            // 
            // sidebar
            // 
            this.sidebar = new FlowLayoutPanel();
            this.sidebar.FlowDirection = FlowDirection.TopDown;
            this.sidebar.WrapContents = false;
            this.sidebar.Location = new Point(8, 8);
            this.sidebar.Size = new Size(122, 390);
            this.sidebar.Controls.Add(SidebarButton("Room", this.roomScreen));
            this.sidebar.Controls.Add(SidebarButton("Admins", this.adminsScreen));
            this.sidebar.Controls.Add(SidebarButton("Plugins", this.pluginsScreen));
            this.sidebar.Controls.Add(SidebarButton("Scripting", this.scriptingScreen));
            // 
            // button_start
            // 
            this.button_start = FlatButton(this, "Start", 11, 408, 112, (s, e) => StartStop());
            this.button_start.Height = 28;
            // 
            // label_status
            // 
            this.label_status = new Label();
            this.label_status.BorderStyle = BorderStyle.FixedSingle;
            this.label_status.Location = new Point(8, 444);
            this.label_status.Size = new Size(623, 36);
            this.label_status.Text = "Stopped";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(7F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.WhiteSmoke;
            this.ClientSize = new Size(640, 488);
            this.Controls.Add(this.sidebar);
            this.Controls.Add(this.content);
            this.Controls.Add(this.label_status);
            this.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Callisto Server";
            this.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
        }
    }
}
