/*
 * Keeps the admin password list in memory as a static List<PasswordItem> and persists it to
 * passwords.xml under Settings.Path. Load replaces Items with a new list and fills it from the
 * file; Save rewrites the whole file from Items. Names and passwords are stored as base64 of their
 * UTF-8 bytes, and levels as integers. Both methods swallow every exception.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace callisto
{
    class Passwords
    {
        public static List<PasswordItem> Items;

        public static void Load()
        {
            // Items is replaced before reading, so a missing or unreadable file leaves an empty
            // list, and a failure partway leaves only the items read so far.
            Items = new List<PasswordItem>();

            FileStream file = null;
            try
            {
                file = new FileStream(Settings.Path + "passwords.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(file), null);
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("passwords");
                // Each item is read as name, password, then level, in that order; a level element
                // holding 2 becomes (AdminLevel)2 through a byte cast.
                while (reader.ReadToFollowing("item"))
                {
                    PasswordItem item = new PasswordItem();
                    reader.ReadSubtree().ReadToFollowing("name");
                    item.Username = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("password");
                    item.Password = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("level");
                    item.Level = (ICallisto.AdminLevel)(byte)reader.ReadElementContentAsInt();
                    Items.Add(item);
                }
                reader.Close();
                file.Flush();
                file.Close();
            }
            catch
            {
                // Close is wrapped in its own try because file is still null if opening failed.
                try { file.Close(); }
                catch { }
            }
        }

        public static void Save()
        {
            XmlWriter writer = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                // Creating the writer overwrites any existing file, and an exception partway
                // through leaves the file incomplete.
                writer = XmlWriter.Create(Settings.Path + "passwords.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("passwords");

                foreach (PasswordItem item in Items)
                {
                    writer.WriteStartElement("item");
                    writer.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Username)));
                    writer.WriteElementString("password", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Password)));
                    writer.WriteElementString("level", ((int)item.Level).ToString());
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
    }
}
