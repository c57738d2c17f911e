using System;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// The web (HTML5) users; a web user's id is its slot + 700.
    /// </summary>
    static class WebPool
    {
        public static WebUser[] Pool;

        public static void CreateUserPool() { Pool = new WebUser[0]; }
        public static int NextAvailable { get { return -1; } }
        public static WebUser FindGhost(WebUser userobj) { return null; }
        public static WebUser FindUserByID(int id) { return null; }
        public static WebUser FindUserByName(string name) { return null; }
        public static WebUser FindUserByNameStartsWith(string name) { return null; }
        public static void SendUserlistToUser(WebUser userobj) { }
        public static void SendFontsToUser(WebUser userobj) { }
        public static void BroadcastAresJoin(IUser userobj) { }
        public static void BroadcastAresPart(IUser userobj) { }
        public static void BroadcastAresUpdate(IUser userobj) { }
        public static void BroadcastPublic(IUser userobj, string text) { }
        public static void BroadcastEmote(IUser userobj, string text) { }
        public static void BroadcastPrint(string text) { }
        public static void BroadcastPrint(ushort vroom, string text) { }
    }
}
