using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace callisto
{
    /// <summary>
    /// The captcha that web users with an untrusted guid must answer.
    /// </summary>
    static class Captcha
    {
        private static List<Guid> trusted = new List<Guid>();
        private static Random rnd = new Random();

        /// <summary>
        /// Replaces the trusted list with the one in captcha.xml; a missing or broken file leaves
        /// the entries read before the error.
        /// </summary>
        public static void LoadGuids()
        {
            trusted.Clear();

            try
            {
                using (XmlReader reader = XmlReader.Create(Settings.Path + "captcha.xml"))
                {
                    while (reader.ReadToFollowing("guid"))
                        trusted.Add(new Guid(Convert.FromBase64String(reader.ReadElementContentAsString())));
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites captcha.xml from scratch; any error is swallowed.
        /// </summary>
        public static void SaveGuids()
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                using (XmlWriter xmlwriter = XmlWriter.Create(Settings.Path + "captcha.xml", settings))
                {
                    xmlwriter.WriteStartDocument();
                    xmlwriter.WriteStartElement("captcha");
                    foreach (Guid guid in trusted.ToArray())
                        xmlwriter.WriteElementString("guid", Convert.ToBase64String(guid.ToByteArray()));
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteEndDocument();
                }
            }
            catch { }
        }

        public static bool IsTrusted(Guid guid)
        {
            return trusted.Contains(guid);
        }

        public static void MakeTrusted(Guid guid)
        {
            if (!trusted.Contains(guid))
                trusted.Add(guid);
        }

        /// <summary>
        /// A sum of two small numbers, asked in the web user's window; the user types the answer
        /// as public text.
        /// </summary>
        public static CaptchaObj Create(WebUser userobj)
        {
            CaptchaObj captcha = new CaptchaObj();
            int a = rnd.Next(1, 10);
            int b = rnd.Next(1, 10);
            captcha.answer = a + b;
            captcha.packets.Add(WebPackets.NoSuchTo(userobj, "Before you can chat, type the answer to this question:"));
            captcha.packets.Add(WebPackets.NoSuchTo(userobj, "What is " + a + " plus " + b + "?"));
            return captcha;
        }
    }

    class CaptchaObj
    {
        public List<byte[]> packets = new List<byte[]>();
        public int answer;
    }
}
