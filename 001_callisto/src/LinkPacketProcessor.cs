using System;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// Handles every message from the linked room.
    /// </summary>
    static class LinkPacketProcessor
    {
        public static void Eval(ProtoMessage msg, AresPacketReader packet, uint time)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A room asks to link on the chat port (ChatPacketProcessor hands the RequestLink over).
        /// </summary>
        public static void RequestLink(UserObject userobj, AresPacketReader packet, uint time)
        {
            throw new NotImplementedException();
        }
    }
}
