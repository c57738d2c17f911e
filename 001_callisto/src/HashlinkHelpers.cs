using System;

namespace callisto
{
    /// <summary>
    /// Hashlinks: a room's address and name as one string.
    /// </summary>
    static class HashlinkHelpers
    {
        public static string EncodeHashlink(ICallisto.IChannelObject room) { throw new NotImplementedException(); }
        public static ChannelObject DecodeHashlink(string hashlink) { throw new NotImplementedException(); }
    }
}
