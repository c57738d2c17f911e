using System;
using System.IO;
using System.Net;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// The room's settings, kept in settings.xml in the data folder (Path, the working directory
    /// the program starts in).
    /// </summary>
    static class Settings
    {
        public static string Path = Directory.GetCurrentDirectory() + "\\";

        public static int ServerPort = 54321;
        public static IPAddress ServerIP = IPAddress.Loopback;
        public static string ServerName = "My Callisto Room";
        public static string ServerTopic = "Welcome to my room";
        public static string BotName = "Callisto";
        public static byte[] botav = null;
        public static AresFont font = new AresFont(10, "Verdana");
        public static int ServerLanguage = 5;
        public static string[] Url = new string[] { String.Empty, String.Empty };
        public static bool allow_dc = true;
        public static bool allow_silverlight = false;
        public static bool ban_spambots = false;
        public static bool ib0t_listing = false;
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

        public static void Load() { throw new NotImplementedException(); }

        public static bool Save() { throw new NotImplementedException(); }
    }
}
