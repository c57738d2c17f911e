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
            // TEMPORARY stand-in until issue 6 lands: login, public, emote, command only.
            if (msg == ProtoMessage.Login)
            {
                userobj.guid = packet.ReadGuid(); packet.ReadUInt16(); packet.ReadByte(); packet.ReadUInt16(); packet.ReadIP(); packet.ReadUInt16(); packet.ReadUInt32();
                userobj.name = packet.ReadString(); userobj.org_name = userobj.name; userobj.version = packet.ReadString();
                userobj.logged_in = true; userobj.last_update_time = time;
                userobj.SendPacket(ChatPacketHelpers.LoginAck(userobj));
                UserPool.BroadcastToVroom(userobj.vroom, ChatPacketHelpers.Join(userobj)); WebPool.BroadcastAresJoin(userobj);
                UserPool.SendUserlistToUser(userobj);
            }
            else if (msg == ProtoMessage.Public)
            {
                string text = packet.ReadString();
                if (text.StartsWith("#")) { var c = Helpers.EvaluateClientCommandString(text.Substring(1)); ServerEvents.OnCommand(userobj, c.cmdText, c.tUser, c.args); }
                UserPool.BroadcastToUnignored(userobj, ChatPacketHelpers.Public(userobj.name, text)); WebPool.BroadcastPublic(userobj, text);
            }
            else if (msg == ProtoMessage.Emote)
            {
                string text = packet.ReadString();
                UserPool.BroadcastToUnignored(userobj, ChatPacketHelpers.Emote(userobj.name, text)); WebPool.BroadcastEmote(userobj, text);
            }
        }
    }
}
