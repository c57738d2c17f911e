using System;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// Handles every message from a chat client. Any exception disconnects the client.
    /// </summary>
    static class ChatPacketProcessor
    {
        public static void Eval(UserObject userobj, ProtoMessage msg, AresPacketReader packet, uint time)
        {
            throw new NotImplementedException();
        }
    }
}
