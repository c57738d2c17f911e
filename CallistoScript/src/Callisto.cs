/*
 * Gives the plugin's code one static route to the server: Set stores the IHost, and every property
 * and method afterwards reads or calls through that one reference, so none of them may run before
 * Set.
 */
using System;
using ICallisto;

namespace CallistoScript
{
    /// <summary>
    /// The plugin's reach into the server: forwards to the IHost that Javascript.Host hands in.
    /// </summary>
    static class Callisto
    {
        /// <summary>
        /// Null until Set runs; reading any member before then throws a NullReferenceException on
        /// host.
        /// </summary>
        private static IHost host;

        public static void Set(IHost callback) { host = callback; }

        public static IUser FirstUser { get { return host.FirstUser; } }
        public static IUser FirstLinked { get { return host.FirstLinked; } }
        public static string DataPath { get { return host.DataPath; } }
        public static IScript Script { get { return host.Script; } }
        public static IRoom Room { get { return host.Room; } }
        public static IBan FirstBanned { get { return host.FirstBanned; } }

        public static IUser User(ushort id) { return host.User(id); }
        public static void SendPM(IUser target, string sender, string text) { host.SendPM(target, sender, text); }
        public static void Print(object text) { host.Print(text); }
        public static void Print(IUser user, object text) { host.Print(user, text); }
    }
}
