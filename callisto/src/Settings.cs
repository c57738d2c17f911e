/*
 * Holds the room's settings as static fields whose initializers are the defaults. Load overlays
 * them from settings.xml, reading strings as Base64 of UTF-8, numbers as decimal text and flags as
 * 1 or 0. Save writes the same elements back in the same encodings under a lock, so a Save
 * followed by a Load gives back what was saved.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// The room's settings, kept in settings.xml in the data folder (Path, the working directory
    /// the program starts in).
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// Taken once, when the class is first used, so later changes of the working directory do
        /// not move it.
        /// </summary>
        public static string Path = Directory.GetCurrentDirectory() + "\\";

        public static int ServerPort = 54321;
        public static IPAddress ServerIP = IPAddress.Loopback;
        public static string ServerName = "My Callisto Room";
        public static string ServerTopic = "Welcome to my room";
        public static string BotName = "Callisto";
        public static byte[] botav = null;
        public static AresFont font = new AresFont(10, "Verdana");
        /// <summary>
        /// A list index, not an Ares language id. The UDP node passes it through
        /// Helpers.ComboBoxLanguageToAresLanguage before sending it.
        /// </summary>
        public static int ServerLanguage = 5;
        /// <summary>
        /// Index 0 is the address and index 1 the text, stored as urladdress and urltext.
        /// </summary>
        public static string[] Url = new string[] { String.Empty, String.Empty };
        public static bool allow_dc = true;
        public static bool allow_silverlight = false;
        public static bool ban_spambots = false;
        public static string ib0t_loc = String.Empty;
        public static bool enable_vc = false;
        public static bool enable_vc_hq = false;
        public static bool RoomLinking = false;
        public static bool AdminLinking = false;
        public static bool ServerRunning = false;
        public static uint StartTime = 0;
        public static bool js_enabled = true;
        public static bool js_infinite_enabled = false;
        public static bool js_inroom_enabled = false;
        public static int script_level = 1;

        /// <summary>
        /// Reads settings.xml. A missing or unreadable file keeps every value as it is, and so does
        /// a missing entry; ServerIP, ServerRunning and StartTime are set by the window on Start.
        /// </summary>
        public static void Load()
        {
            // Entries are applied in order inside one try. A malformed entry stops Load there:
            // earlier entries keep their new values and later ones keep their old values.
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(Path + "settings.xml");
                // Without a settings element, root is null and the first read throws, leaving
                // every value unchanged.
                XmlNode root = xml.SelectSingleNode("settings");

                ServerName = Text(root, "name", ServerName);
                ServerPort = Number(root, "port", ServerPort);
                ServerTopic = Text(root, "topic", ServerTopic);
                BotName = Text(root, "botname", BotName);
                // The avatar is Base64 of its image bytes; empty means no avatar.
                XmlNode av = root.SelectSingleNode("botavatar");
                // An empty element clears the avatar. Invalid Base64 throws and ends Load at this
                // point.
                if (av != null) botav = av.InnerText.Length > 0 ? Convert.FromBase64String(av.InnerText) : null;
                // The font is rebuilt with its old size or name wherever an entry is missing. The
                // size is cast to byte, so 300 becomes 44.
                font = new AresFont((byte)Number(root, "fontsize", font.Size), Text(root, "fontname", font.Name));
                ServerLanguage = Number(root, "language", ServerLanguage);
                Url = new string[] { Text(root, "urladdress", Url[0]), Text(root, "urltext", Url[1]) };
                allow_dc = Flag(root, "allowdc", allow_dc);
                enable_vc = Flag(root, "voice", enable_vc);
                enable_vc_hq = Flag(root, "voicehq", enable_vc_hq);
                RoomLinking = Flag(root, "roomlinking", RoomLinking);
                AdminLinking = Flag(root, "adminlinking", AdminLinking);
                allow_silverlight = Flag(root, "webclients", allow_silverlight);
                ban_spambots = Flag(root, "banspambots", ban_spambots);
                ib0t_loc = Text(root, "ib0tlocation", ib0t_loc);
                js_enabled = Flag(root, "jsenabled", js_enabled);
                js_infinite_enabled = Flag(root, "jsinfinite", js_infinite_enabled);
                js_inroom_enabled = Flag(root, "jsinroom", js_inroom_enabled);
                script_level = Number(root, "scriptlevel", script_level);
            }
            catch { }
        }

        // Strings are stored as Base64 of their UTF-8 bytes, as in the other XML files.
        private static string Text(XmlNode root, string name, string value)
        {
            XmlNode node = root.SelectSingleNode(name);
            // An empty element gives an empty string, since empty Base64 decodes to no bytes.
            return node == null ? value : Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
        }

        private static int Number(XmlNode root, string name, int value)
        {
            XmlNode node = root.SelectSingleNode(name);
            // int.Parse throws on anything but a whole number in int range, which ends Load.
            return node == null ? value : int.Parse(node.InnerText);
        }

        private static bool Flag(XmlNode root, string name, bool value)
        {
            // Only 1 reads as true, so "2" gives false. A missing element falls back to the
            // current value converted to 1 or 0.
            return Number(root, name, value ? 1 : 0) == 1;
        }

        private static object save_lock = new object();

        /// <summary>
        /// Rewrites settings.xml; false when it could not be written. The window and the server
        /// thread (plugins setting the room font) both save, so writes take a lock.
        /// </summary>
        public static bool Save()
        {
            // The lock covers the whole write, so two saves never open the file at the same time.
            lock (save_lock)
            {
                try
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;

                    // XmlWriter.Create replaces any existing file. Disposing the writer at the end
                    // of the using block flushes it before true is returned.
                    using (XmlWriter writer = XmlWriter.Create(Path + "settings.xml", settings))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("settings");
                        WriteText(writer, "name", ServerName);
                        writer.WriteElementString("port", ServerPort.ToString());
                        WriteText(writer, "topic", ServerTopic);
                        WriteText(writer, "botname", BotName);
                        // This goes around WriteText because the value is already Base64 of raw
                        // bytes, which Load decodes with FromBase64String alone. A null avatar
                        // writes an empty element.
                        writer.WriteElementString("botavatar", botav == null ? String.Empty : Convert.ToBase64String(botav));
                        writer.WriteElementString("fontsize", font.Size.ToString());
                        WriteText(writer, "fontname", font.Name);
                        writer.WriteElementString("language", ServerLanguage.ToString());
                        WriteText(writer, "urladdress", Url[0]);
                        WriteText(writer, "urltext", Url[1]);
                        WriteFlag(writer, "allowdc", allow_dc);
                        WriteFlag(writer, "voice", enable_vc);
                        WriteFlag(writer, "voicehq", enable_vc_hq);
                        WriteFlag(writer, "roomlinking", RoomLinking);
                        WriteFlag(writer, "adminlinking", AdminLinking);
                        WriteFlag(writer, "webclients", allow_silverlight);
                        WriteFlag(writer, "banspambots", ban_spambots);
                        WriteText(writer, "ib0tlocation", ib0t_loc);
                        WriteFlag(writer, "jsenabled", js_enabled);
                        WriteFlag(writer, "jsinfinite", js_infinite_enabled);
                        WriteFlag(writer, "jsinroom", js_inroom_enabled);
                        writer.WriteElementString("scriptlevel", script_level.ToString());
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                    return true;
                }
                catch
                {
                    // Any exception, whether from creating the file or from writing it, gives
                    // false, and the lock is released either way.
                    return false;
                }
            }
        }

        private static void WriteText(XmlWriter writer, string name, string value)
        {
            // The inverse of Text, so a saved string reads back unchanged.
            writer.WriteElementString(name, Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
        }

        private static void WriteFlag(XmlWriter writer, string name, bool value)
        {
            // The inverse of Flag: true is written as 1 and false as 0.
            writer.WriteElementString(name, value ? "1" : "0");
        }
    }
}
