/*
 * Keeps a fixed array of 700 local chat client slots and offers static queries and broadcasts over
 * them. CreateUserPool has to run before any other member, because all of them read Pool and it
 * first clears UserRecordManager.items and then fills every slot with a fresh UserObject. Most
 * loops count a slot only when it is both Connected and logged_in, then narrow it by virtual room
 * (vroom), admin level, feature flags or ignore lists before calling SendPacket. Several members
 * also walk WebPool.Pool and the linker's linked_users, so web and linked users appear in user
 * lists, avatars, counts and name checks. FindUserByID and GetSuperNodes use a user's id directly
 * as its slot index.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace callisto
{
    class UserPool
    {
        /// <summary>
        /// Fixed-size slot array; slots are reused rather than removed, so a slot's state flags
        /// (Connected, logged_in) decide whether it currently represents a user.
        /// </summary>
        public static UserObject[] Pool;

        /// <summary>
        /// Rebuilds the pool from scratch, replacing any existing slots, so calling it again
        /// discards every current UserObject.
        /// </summary>
        public static void CreateUserPool()
        {
            UserRecordManager.items.Clear();

            // The length set here is the only capacity limit: NextAvailable returns -1 once all
            // 700 slots are connected.
            Pool = new UserObject[700];

            for (int i = 0; i < Pool.Length; i++)
                Pool[i] = new UserObject();
        }

        /// <summary>
        /// Scans from slot 0 and returns the lowest index whose slot is not Connected, regardless
        /// of logged_in; returns -1 when every slot is connected.
        /// </summary>
        public static int NextAvailable
        {
            get
            {
                for (int i = 0; i < Pool.Length; i++)
                    if (!Pool[i].Connected)
                        return i;

                return -1;
            }
        }

        /// <summary>
        /// returns number of clients connected and logged in with supplied ip
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static int ClientCountByIP(IPAddress ip)
        {
            // Slots that are connected but not yet logged in are not counted, so a client still in
            // its handshake does not raise the count for its IP.
            int clients = 0;
            
            foreach (UserObject userobj in Pool)
                if (userobj.Connected)
                    if (userobj.logged_in)
                        if (userobj.external_ip.Equals(ip))                        
                            clients++;

            return clients;
        }

        /// <summary>
        /// return true if username in use
        /// </summary>
        /// <param name="userobj"></param>
        /// <returns></returns>
        public static bool NameExists(ICallisto.IUser userobj)
        {
            // The name CALLISTO is reserved in any letter case because of ToUpper; the comparisons
            // further down use string ==, which is case-sensitive, so "Bob" and "bob" count as
            // different names.
            if (userobj.Name.ToUpper() == "CALLISTO")
                return true;

            // The id check skips the caller's own slot, so a logged-in user re-checking its own
            // name is not reported as a clash.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.id != userobj.Id)
                            if (user.name == userobj.Name)
                                return true;

            // Web users are compared by name only, with no id exclusion, since a local IUser and a
            // web user never share a slot.
            foreach (WebUser webuser in WebPool.Pool)
                if (webuser.InUse)
                    if (webuser.LoggedIn)
                        if (webuser.name == userobj.Name)
                            return true;
         
            return false;
        }
        
        /// <summary>
        /// looks for a ghost user (same name as userobj but with the same guid or the same ip)
        /// </summary>
        /// <param name="userobj"></param>
        /// <returns></returns>
        public static UserObject FindGhost(ICallisto.IUser userobj)
        {
            // Returns the first match in slot order: another logged-in slot with the same name
            // whose Guid or external IP matches the caller's, for example a reconnecting client
            // whose old session has not yet been dropped.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.id != userobj.Id)
                            if (user.name == userobj.Name)
                                if (user.Guid.Equals(userobj.Guid)
                                    || user.external_ip.Equals(userobj.ExternalIP))
                                    return user;

            return null;
        }
        
        /// <summary>
        /// sends ping packets to users needing fastpings (fastping == true)
        /// </summary>
        /// <param name="time"></param>
        public static void UpdateFastPingers(uint time)
        {
            // Slots that are connected but not logged in, or that have fastping off, never receive
            // a fast ping.
            foreach (UserObject userobj in Pool)
                if (userobj.Connected)
                {
                    if (userobj.logged_in)
                    {
                        if (userobj.fastping)
                        {
                            // A ping goes out only when more than 10 units have passed since the
                            // last one: with last_fastping 100, time 110 sends nothing (110 < 110
                            // is false), while time 111 sends and stores 111.
                            if ((userobj.last_fastping + 10) < time)
                            {
                                // The timestamp is stored before sending, so the next send is
                                // measured from this call even if SendPacket fails.
                                userobj.last_fastping = time;
                                userobj.SendPacket(ChatPacketHelpers.FastPing());
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// sends custom emote list of all users who support them (to arg user)
        /// </summary>
        /// <param name="userobj"></param>
        public static void SendCustomEmotes(UserObject userobj)
        {
            // The receiver's own slot is included, so a client that supports custom emotes is sent
            // its own emotes back as well.
            foreach (UserObject user in Pool)
            {
                if (!user.Connected) continue;
                if (!user.logged_in) continue;
                if (user.vroom != userobj.vroom) continue;
                if (!user.supports_custom_emotes) continue;

                foreach (CustomEmoteItem emote in user.custom_emotes)
                {
                    // One packet per emote per user, so a room with 3 supporting users holding 4
                    // emotes each yields 12 packets.
                    userobj.SendPacket(ChatPacketHelpers.CustomEmoteItem(user, emote));
                }
            }
        }
        
        /// <summary>
        /// sends avatar+personal message to user
        /// </summary>
        /// <param name="userobj"></param>
        public static void SendAvatars(UserObject userobj)
        {
            // bot's avatar
            if (Settings.botav != null)
                userobj.SendPacket(ChatPacketHelpers.BotAvatar());
            
            // send callisto users
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                        {
                            // The personal message and the avatar are each sent only when set, so
                            // a user with neither adds no packets.
                            if (!string.IsNullOrEmpty(user.personal_message))
                                userobj.SendPacket(ChatPacketHelpers.PersonalMessage(user));

                            if (user.avatar != null)
                                userobj.SendPacket(ChatPacketHelpers.Avatar(user));
                        }

            // send linked users
            if (CallistoServer.Linker.IsLinking
                && userobj.vroom == 0)
            {
                // Linked users are only shown in room 0, so this block is skipped for any other
                // vroom even while linking.
                foreach (LinkedUserObject user in CallistoServer.Linker.linked_users)
                    if (user.visible)
                    {
                        if (!string.IsNullOrEmpty(user.personal_message))
                            userobj.SendPacket(LinkPacketHelpers.PersonalMessage(user));

                        if (user.avatar != null)
                            userobj.SendPacket(LinkPacketHelpers.Avatar(user));
                    }
            }

            // send web users
            foreach (WebUser webuser in WebPool.Pool)
                if (webuser.InUse)
                    if (webuser.LoggedIn)
                        if (webuser.Vroom == userobj.vroom)
                        {
                            // Web users get both packets without a null or empty check, unlike the
                            // local and linked users above.
                            userobj.SendPacket(WebPackets.AresAvatar(webuser));
                            userobj.SendPacket(WebPackets.AresPersonalMessage(webuser));
                        }
        }

        /// <summary>
        /// sends fonts to user
        /// </summary>
        /// <param name="userobj"></param>
        public static void SendCustomFonts(UserObject userobj)
        {
            // Only users with a font set are sent, and the receiver's own font is included when it
            // is in the room.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (user.font != null)
                                userobj.SendPacket(ChatPacketHelpers.CustomFont(user));
        }

        /// <summary>
        /// sends userobjs avatar and personal messages to a linked club
        /// </summary>
        /// <param name="room"></param>
        public static void SendAvatarsToLink(LinkClient room)
        {
            // Only room-0 users are sent to the link, matching the room-0 rule used by the
            // linked-user blocks elsewhere in this class.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == 0)
                        {
                            if (!string.IsNullOrEmpty(user.personal_message))
                                room.SendPacket(ChatPacketHelpers.PersonalMessage(user));

                            if (user.avatar != null)
                                room.SendPacket(ChatPacketHelpers.Avatar(user));
                        }

            // avatars for web users            
            foreach (WebUser webuser in WebPool.Pool)
                if (webuser.InUse)
                    if (webuser.LoggedIn)
                        if (webuser.Vroom == 0)
                        {
                            room.SendPacket(WebPackets.AresAvatar(webuser));
                            room.SendPacket(WebPackets.AresPersonalMessage(webuser));
                        }

        }

        /// <summary>
        /// sends userlist to a normal client
        /// </summary>
        /// <param name="userobj"></param>
        public static void SendUserlistToUser(UserObject userobj)
        {
            // The list is framed by a bot entry first and UserListEnd last, with local, linked and
            // web users in between in that order.
            userobj.SendPacket(ChatPacketHelpers.UserListBotItem());

            // A cloaked user is listed only to viewers of equal or higher level; for example a
            // viewer at AdminLevel.None does not see a cloaked user whose level is above None,
            // while a cloaked user still sees itself.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (!user.cloaked || userobj.level >= user.level)
                                userobj.SendPacket(ChatPacketHelpers.UserListItem(user));

            // send linked userlist
            if (CallistoServer.Linker.IsLinking
                && userobj.vroom == 0)
            {
                foreach (LinkedUserObject user in CallistoServer.Linker.linked_users)
                    if (user.visible)
                        userobj.SendPacket(LinkPacketHelpers.UserListItem(user));
            }

            // send ares web userlist
            foreach (WebUser webuser in WebPool.Pool)
                if (webuser.InUse)
                    if (webuser.LoggedIn)
                        if (webuser.Vroom == userobj.vroom)
                            userobj.SendPacket(WebPackets.AresUserListItem(webuser));

            userobj.SendPacket(ChatPacketHelpers.UserListEnd());
        }

        /// <summary>
        /// sends userlist to a linked club
        /// </summary>
        /// <param name="room"></param>
        public static void SendUserlistToLink(LinkClient room)
        {
            // Every room-0 local user is listed to the link; the second UserListItem argument is
            // true here, unlike the single-argument call used for normal clients.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == 0)
                            room.SendPacket(ChatPacketHelpers.UserListItem(user, true));

            // send ares web userlist
            foreach (WebUser webuser in WebPool.Pool)
                if (webuser.InUse)
                    if (webuser.LoggedIn)
                        if (webuser.Vroom == 0)
                            room.SendPacket(WebPackets.AresUserListItem(webuser, true));
            
            // The end marker closes the list even when no users were sent, so the link still
            // receives a complete empty list.
            room.SendPacket(ChatPacketHelpers.UserListEnd());
        }

        /// <summary>
        /// sends user's custom user tags to a linked room
        /// </summary>
        /// <param name="room"></param>
        public static void SendCustomTagsToLink(LinkClient room)
        {
            // Only room-0 users with at least one custom tag produce a packet, so users without
            // tags add nothing.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == 0)
                            if (user.custom_tags.Count > 0)
                                room.SendPacket(LinkPacketHelpers.SetCustomTags(user));
        }        

        /// <summary>
        /// Goes to logged-in users in every vroom, including the user whose action produced the
        /// packet.
        /// </summary>
        public static void BroadcastToAll(byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        user.SendPacket(packet);
        }

        /// <summary>
        /// Any level above None counts as an admin, and this overload ignores vroom.
        /// </summary>
        public static void BroadcastToAdmins(byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.level > ICallisto.AdminLevel.None)
                            user.SendPacket(packet);
        }

        /// <summary>
        /// Same admin rule as the overload above, limited to a single vroom.
        /// </summary>
        public static void BroadcastToAdmins(ushort vroom, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.level > ICallisto.AdminLevel.None)
                            if (user.vroom == vroom)
                                user.SendPacket(packet);
        }

        /// <summary>
        /// Exactly AdminLevel.None, so this and BroadcastToAdmins for the same vroom together cover
        /// every logged-in user in that room once.
        /// </summary>
        public static void BroadcastToRegs(ushort vroom, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == vroom)
                            if (user.level == ICallisto.AdminLevel.None)
                                user.SendPacket(packet);                
        }

        /// <summary>
        /// The sender passes its own level check, so it receives the packet too; paired with
        /// BroadcastToLower, a room can get one packet for equal-or-higher users and another for
        /// lower ones with no overlap.
        /// </summary>
        public static void BroadcastToEqualOrHigher(UserObject userobj, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if(user.level >= userobj.level)
                                user.SendPacket(packet);
        }

        /// <summary>
        /// Same level split as BroadcastToEqualOrHigher, further limited to clients that support
        /// custom emotes.
        /// </summary>
        public static void BroadcastToEqualOrHigherCustomEmotes(UserObject userobj, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (user.level >= userobj.level)
                                if (user.supports_custom_emotes)
                                    user.SendPacket(packet);
        }

        /// <summary>
        /// Strictly lower level, so the sender itself is never included.
        /// </summary>
        public static void BroadcastToLower(UserObject userobj, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (user.level < userobj.level)
                                user.SendPacket(packet);
        }

        /// <summary>
        /// Same level split as BroadcastToLower, further limited to clients that support custom
        /// emotes.
        /// </summary>
        public static void BroadcastToLowerCustomEmotes(UserObject userobj, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (user.level < userobj.level)
                                if (user.supports_custom_emotes)
                                    user.SendPacket(packet);
        }

        /// <summary>
        /// Matches one level exactly within the sender's vroom; the sender is included only when
        /// its own level equals the given one.
        /// </summary>
        public static void BroadcastToLevel(UserObject userobj, byte[] packet, ICallisto.AdminLevel level)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (user.level == level)
                                user.SendPacket(packet);
        }

        /// <summary>
        /// Same exact-level match as BroadcastToLevel, further limited to clients that support
        /// custom emotes.
        /// </summary>
        public static void BroadcastToLevelCustomEmotes(UserObject userobj, byte[] packet, ICallisto.AdminLevel level)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (user.level == level)
                                if (user.supports_custom_emotes)
                                    user.SendPacket(packet);
        }

        /// <summary>
        /// Reads the cloaked field but clears it through the Cloaked property, so whatever that
        /// property's setter does runs for every cloaked user.
        /// </summary>
        public static void UncloakAll()
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.cloaked)
                            user.Cloaked = false;
        }

        /// <summary>
        /// Reaches every logged-in user in the vroom, without level or feature checks.
        /// </summary>
        public static void BroadcastToVroom(ushort vroom, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == vroom)
                            user.SendPacket(packet);
        }

        /// <summary>
        /// Same vroom filter as BroadcastToVroom, with clients that do not support custom emotes
        /// left out.
        /// </summary>
        public static void BroadcastToVroomCustomEmotes(ushort vroom, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == vroom)
                            if (user.supports_custom_emotes)
                                user.SendPacket(packet);
        }

        /// <summary>
        /// Filters by the sender's vroom and by name in each receiver's ignores; the sender itself
        /// receives the packet unless its own name is in its ignore list.
        /// </summary>
        public static void BroadcastToUnignored(ICallisto.IUser sender, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == sender.Vroom)
                            if (!user.ignores.Contains(sender.Name))
                                user.SendPacket(packet);
        }

        /// <summary>
        /// Linked senders live in room 0, so the vroom is fixed at 0 and the ignore check uses the
        /// linked user's name.
        /// </summary>
        public static void BroadcastToUnignored(LinkedUserObject sender, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == 0)
                            if (!user.ignores.Contains(sender.name))
                                user.SendPacket(packet);
        }

        /// <summary>
        /// No vroom filter: every other logged-in user receives the data, except clients whose
        /// version string starts with "Ares ".
        /// </summary>
        public static void BroadcastCustomData(UserObject sender, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.id != sender.id)
                            if (!user.version.StartsWith("Ares "))
                                user.SendPacket(packet);
        }

        /// <summary>
        /// No vroom filter either; a clip reaches users in any room who have voice_chat on and
        /// whose voice ignore list lacks the sender's name, and never the sender itself.
        /// </summary>
        public static void BroadcastVoiceClip(UserObject sender, byte[] packet)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.id != sender.id)
                            if (user.voice_chat)
                                if (!user.voice_chat_ignores.Contains(sender.name))
                                    user.SendPacket(packet);
        }

        /// <summary>
        /// sends all users that support vc to arg userobj
        /// </summary>
        /// <param name="userobj"></param>
        public static void ShowWhoSupportsVC(UserObject userobj)
        {
            // Users with either public or private voice support are listed, and the receiver
            // itself is included when it qualifies.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.vroom)
                            if (user.voice_chat || user.voice_private_chat)
                                userobj.SendPacket(ChatPacketHelpers.VoiceChatUserSupport(user));
        }

        /// <summary>
        /// returns a user with matching name or null
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static UserObject FindUserByName(string name)
        {
            // Exact, case-sensitive name match; returns the first logged-in slot in slot order.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.name == name)
                            return user;

            return null;
        }

        /// <summary>
        /// Same exact match as FindUserByName, limited to a single vroom.
        /// </summary>
        public static UserObject FindUserByName(string name, ushort vroom)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == vroom)
                            if (user.name == name)
                                return user;
            return null;
        }

        /// <summary>
        /// returns a user whose name starts with string
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static UserObject FindUserByNameStartsWith(string name)
        {
            // Returns the lowest slot whose name begins with the given text, not the closest
            // match, and an empty string matches the first logged-in user.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.name.StartsWith(name))
                            return user;
            return null;
        }

        /// <summary>
        /// Treats the id as a slot index and returns the slot only while it is connected and logged
        /// in.
        /// </summary>
        public static UserObject FindUserByID(ushort id)
        {
            // Ids of 700 and more belong to web users: not found here.
            if (id >= Pool.Length)
                return null;

            if (Pool[id].Connected)
                if (Pool[id].logged_in)
                    return Pool[id];

            return null;
        }
        
        /// <summary>
        /// searches all users to remove ignored user
        /// </summary>
        /// <param name="userobj"></param>
        public static void RemoveIgnoredUser(UserObject userobj)
        {
            // Strips the given user's name from every logged-in user's ignore list.
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.ignores.Contains(userobj.name))
                            user.ignores.Remove(userobj.name);
        }

        /// <summary>
        /// Same as the overload above, for callers that only have a name.
        /// </summary>
        public static void RemoveIgnoredUser(string name)
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.ignores.Contains(name))
                            user.ignores.Remove(name);
        }

        /// <summary>
        /// Calls Destroy on every connected slot, including those not yet logged in; the Pool array
        /// itself is left in place.
        /// </summary>
        public static void KillUserPool()
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    user.Destroy();
        }

        /// <summary>
        /// Builds a byte list of supernode endpoints from qualifying Ares clients, at most 20
        /// entries.
        /// </summary>
        public static byte[] GetSuperNodes()
        {
            List<ushort> node_ids = new List<ushort>();

            foreach (UserObject user in UserPool.Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.version.Length == 15)
                            if (user.version.StartsWith("Ares")
                                && user.version[10].ToString() == ".")
                                if (!user.node_ip.Equals(IPAddress.Parse("0.0.0.0")))
                                    if (user.node_port != 0)
                                        node_ids.Add(user.id);

            // no supernodes available
            if (node_ids.Count == 0)
                return new byte[0];

            //if more than 20 nodes, reduce to 20
            if (node_ids.Count > 20)
            {
                // When the list is trimmed, random indexes from 0 to Count-1 are removed one at a
                // time; for example 25 candidates lose 5 random entries, leaving 20.
                Random rand = new Random(Environment.TickCount);

                while (node_ids.Count > 20)
                    node_ids.RemoveAt((int)Math.Floor(rand.NextDouble() * node_ids.Count));
            }

            // Each entry is the node IP's address bytes (4 for IPv4) followed by node_port's bytes
            // in BitConverter's order, which follows the machine's byte order.
            List<byte> ips_and_ports = new List<byte>();

            foreach (ushort id in node_ids)
            {                
                // Pool[id] relies on each user's id equalling its slot index.
                ips_and_ports.AddRange(Pool[id].node_ip.GetAddressBytes());
                ips_and_ports.AddRange(BitConverter.GetBytes(Pool[id].node_port));
            }

            // Returns an empty array when nothing qualifies, so callers must accept zero length.
            return ips_and_ports.ToArray();
        }

        /// <summary>
        /// count of live clients
        /// </summary>
        public static ushort UserCount
        {
            // Adds logged-in local slots and logged-in web users into a single total.
            get
            {
                ushort count_clients_connected = 0;

                for (int i = 0; i < Pool.Length; i++)
                    if (Pool[i].Connected)
                        if (Pool[i].logged_in)
                            count_clients_connected++;

                foreach (WebUser webuser in WebPool.Pool)
                    if (webuser.InUse)
                        if (webuser.LoggedIn)
                            count_clients_connected++;

                return count_clients_connected;
            }
        }

        public static ushort UserCountForLinking
        {
            get
            {
                // Counts only room-0 users, local and web, since only room 0 is shared with a
                // link.
                ushort count_clients_connected = 0;

                for (int i = 0; i < Pool.Length; i++)
                    if (Pool[i].Connected)
                        if (Pool[i].logged_in)
                            if (Pool[i].vroom == 0)
                                count_clients_connected++;

                foreach (WebUser webuser in WebPool.Pool)
                    if (webuser.InUse)
                        if (webuser.LoggedIn)
                            if (webuser.Vroom == 0)
                                count_clients_connected++;

                return count_clients_connected;
            }
        }

        /// <summary>
        /// For each logged-in user whose external IP is a local-host address, it rewrites the IP to
        /// the server's address, marks the user local_host and raises it to Admin.
        /// </summary>
        public static void UpdateLocalHosts()
        {
            foreach (UserObject user in Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (Helpers.IsLocalHost(user.external_ip))
                        {
                            // The fields are updated before the packets below are built, so the
                            // status and op-change packets carry the new IP and Admin level.
                            user.external_ip = Settings.ServerIP;
                            user.local_host = true;
                            user.level = ICallisto.AdminLevel.Admin;

                            // The room is told about the new status, and the user itself gets an
                            // OpChange packet with its new level.
                            BroadcastToVroom(user.vroom,
                                ChatPacketHelpers.UpdateUserStatus(user));

                            user.SendPacket(ChatPacketHelpers.OpChange(user));

                            // The status update goes to the link only for room 0, the room shared
                            // with linked servers.
                            if (CallistoServer.Linker.IsLinking && user.vroom == 0)
                                CallistoServer.Linker.SendPacket(
                                    ChatPacketHelpers.UpdateUserStatus(user));
                        }
        }
    }
}
