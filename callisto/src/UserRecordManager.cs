using System;
using System.Collections.Generic;
using System.Net;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// Records of recent joins, behind the max-clients and join-flood checks.
    /// </summary>
    static class UserRecordManager
    {
        public static List<UserRecord> items = new List<UserRecord>();

        /// <summary>
        /// True when this address already has max clients in the room, or twice as many joins
        /// within the last minute.
        /// </summary>
        public static bool IsMaxClientsExcess(IUser userobj, int max)
        {
            int clients = UserPool.ClientCountByIP(userobj.ExternalIP);

            foreach (WebUser webuser in WebPool.Pool)
                if (webuser.InUse)
                    if (webuser.LoggedIn)
                        if (webuser.ExternalIP.Equals(userobj.ExternalIP))
                            clients++;

            return clients >= max || Count(userobj, 60) >= max * 2;
        }

        /// <summary>
        /// Four joins from one address within 10 seconds make the next one a flood.
        /// </summary>
        public static bool IsJoinFlooding(IUser userobj)
        {
            return Count(userobj, 10) >= 4;
        }

        public static void AddRecord(IUser userobj)
        {
            uint time = Helpers.UnixTime;
            items.RemoveAll(x => x.time + 60 < time);
            items.Add(new UserRecord { ip = userobj.ExternalIP, time = time });
        }

        private static int Count(IUser userobj, uint seconds)
        {
            uint time = Helpers.UnixTime;
            return items.FindAll(x => x.ip.Equals(userobj.ExternalIP) && x.time + seconds >= time).Count;
        }
    }

    class UserRecord
    {
        public IPAddress ip;
        public uint time;
    }
}
