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

        public static void CreateUserPool() { throw new NotImplementedException(); }
        public static int NextAvailable { get { throw new NotImplementedException(); } }
        public static WebUser FindGhost(WebUser userobj) { throw new NotImplementedException(); }
        public static WebUser FindUserByID(int id) { throw new NotImplementedException(); }
        public static WebUser FindUserByName(string name) { throw new NotImplementedException(); }
        public static WebUser FindUserByNameStartsWith(string name) { throw new NotImplementedException(); }
        public static void SendUserlistToUser(WebUser userobj) { throw new NotImplementedException(); }
        public static void SendFontsToUser(WebUser userobj) { throw new NotImplementedException(); }
        public static void BroadcastAresJoin(IUser userobj) { throw new NotImplementedException(); }
        public static void BroadcastAresPart(IUser userobj) { throw new NotImplementedException(); }
        public static void BroadcastAresUpdate(IUser userobj) { throw new NotImplementedException(); }
        public static void BroadcastPublic(IUser userobj, string text) { throw new NotImplementedException(); }
        public static void BroadcastEmote(IUser userobj, string text) { throw new NotImplementedException(); }
        public static void BroadcastPrint(string text) { throw new NotImplementedException(); }
        public static void BroadcastPrint(ushort vroom, string text) { throw new NotImplementedException(); }
    }
}
