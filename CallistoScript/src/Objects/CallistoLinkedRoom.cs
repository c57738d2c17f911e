using System;
using smnetjs;
using ICallisto;

namespace CallistoScript.Objects
{
    /// <summary>
    /// A linked room as scripts see it: a copy of the link's data when the event was raised.
    /// </summary>
    class CallistoLinkedRoom
    {
        public string hashlink;
        public int userCount;
        public string name;
        public string externalIp;
        public int port;
        public string mode;

        internal CallistoLinkedRoom(ILink room)
        {
            hashlink = room.Hashlink;
            userCount = room.UserCount;
            name = room.Name;
            externalIp = room.ExternalIP == null ? null : room.ExternalIP.ToString();
            port = room.Port;
            mode = room.Mode.ToString();
        }
    }
}
