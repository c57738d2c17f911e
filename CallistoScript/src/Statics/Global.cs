using System;
using smnetjs;
using ICallisto;
using CallistoScript.Objects;

namespace CallistoScript.Statics
{
    /// <summary>
    /// The global object of every script; its public statics are the script's global functions.
    /// </summary>
    static class Global
    {
        /// <summary>
        /// Prints made in the current callback; the handlers reset it before each call.
        /// </summary>
        internal static int printCount = 0;
        /// <summary>
        /// Prints past this many in one callback are dropped, so a script cannot flood the room.
        /// </summary>
        internal const int PrintLimit = 50;

        // The text is a string, so the binding converts what a script passes as JavaScript
        // would: false and true print as "false" and "true".
        public static void print(string text)
        {
            if (printCount++ < PrintLimit)
                Callisto.Print(text ?? "null");
        }

        public static void print(object userobj, string text)
        {
            if (printCount++ < PrintLimit)
                if (userobj is CallistoUser && ((CallistoUser)userobj).Owner != null)
                    Callisto.Print(((CallistoUser)userobj).Owner, text ?? "null");
        }

        /// <summary>
        /// A user by id (a number) or by exact name (a string); null when no such user is in the
        /// room.
        /// </summary>
        public static CallistoUser user(object arg)
        {
            if (arg is string)
                return JSUserPools.FindUserByName((string)arg);

            if (arg is int || arg is double)
            {
                double id = Convert.ToDouble(arg);
                if (id >= 0 && id <= ushort.MaxValue)
                {
                    IUser userobj = Callisto.User((ushort)id);
                    if (userobj != null)
                        return JSUserPools.GetJSUser(userobj);
                }
            }

            return null;
        }

        public static bool canScript(object userobj)
        {
            if (userobj is CallistoUser && ((CallistoUser)userobj).Owner != null)
                return Javascript.CanScript(((CallistoUser)userobj).Owner);

            return false;
        }

        /// <summary>
        /// The reply comes to onHttpReceived(page, code), with code as the text of the tag given
        /// here.
        /// </summary>
        public static bool getHttp(object url, object code) { return Request(url, JSHttpType.HTML, code); }
        public static bool getAvatar(object url, object code) { return Request(url, JSHttpType.Avatar, code); }
        public static bool getScribble(object url, object code) { return Request(url, JSHttpType.Scribble, code); }

        private static bool Request(object url, JSHttpType type, object code)
        {
            if (!(url is string)) return false;

            JSHttpClient.Request((string)url, type, code == null ? null : code.ToString());
            return true;
        }

        /// <summary>
        /// The code is evaluated in this script after ms milliseconds (once, or every ms for an
        /// interval); the returned id cancels it. Returns -1 when code is not a string.
        /// </summary>
        public static int setTimeout(object code, object ms) { return AddTimer(code, ms, false); }
        public static int setInterval(object code, object ms) { return AddTimer(code, ms, true); }
        public static bool clearTimeout(object id) { return KillTimer(id, false); }
        public static bool clearInterval(object id) { return KillTimer(id, true); }

        private static int AddTimer(object code, object ms, bool repeat)
        {
            if (!(code is string) || !(ms is int || ms is double)) return -1;
            return ScriptPool.AddTimer(Convert.ToInt32(ms), (string)code, repeat);
        }

        private static bool KillTimer(object id, bool repeat)
        {
            if (!(id is int || id is double)) return false;
            return ScriptPool.KillTimer(Convert.ToInt32(id), repeat);
        }

        /// <summary>
        /// The first entry of the ban list, or null; the next ones follow through nextUser.
        /// </summary>
        public static CallistoBannedUser firstBanned
        {
            get
            {
                IBan ban = Callisto.FirstBanned;
                return ban == null ? null : new CallistoBannedUser(ban);
            }
        }
    }
}
