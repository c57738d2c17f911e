using System;
using smnetjs;
using ICallisto;

namespace CallistoScript.Objects
{
    /// <summary>
    /// One entry of the ban list as scripts see it; scripts start at the global firstBanned and
    /// walk on through nextUser.
    /// </summary>
    class CallistoBannedUser
    {
        private IBan ban;

        internal CallistoBannedUser(IBan ban) { this.ban = ban; }

        public string guid { get { return ban.Guid; } }
        public string externalIp { get { return ban.ExternalIP == null ? null : ban.ExternalIP.ToString(); } }
        public string localIp { get { return ban.LocalIP == null ? null : ban.LocalIP.ToString(); } }
        public string name { get { return ban.Name; } }
        public string version { get { return ban.Version; } }
        public int port { get { return ban.Port; } }

        /// <summary>
        /// Setting it to false lifts the ban.
        /// </summary>
        public bool banned
        {
            get { return ban.Banned; }
            set { ban.Banned = value; }
        }

        public CallistoBannedUser nextUser
        {
            get
            {
                IBan next = ban.NextUser;
                return next == null ? null : new CallistoBannedUser(next);
            }
        }
    }
}
