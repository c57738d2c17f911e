/*
 * Keeps a fixed array of 300 web-user slots and answers lookups and fan-out sends over it. A slot
 * counts as a live user only when it is both InUse and LoggedIn, and every loop over Pool applies
 * that pair of checks. Most loops also match the room through Vroom. CreateUserPool must run
 * before any other member, since they all read Pool. Ids map to slots through an offset of 700,
 * which FindUserByID takes off again. Each broadcast queues one packet per matching user through
 * QueuePacket.
 */
using System;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// The web (HTML5) users; a web user's id is its slot + 700.
    /// </summary>
    static class WebPool
    {
        /// <summary>
        /// Null until CreateUserPool runs; the slot index is the user's position for id lookups.
        /// </summary>
        public static WebUser[] Pool;

        public static void CreateUserPool()
        {
            // Every slot is filled with an unused user, so later loops never see a null entry.
            Pool = new WebUser[300];

            for (int i = 0; i < Pool.Length; i++)
                Pool[i] = new WebUser();
        }

        /// <summary>
        /// Scans in index order, so a low slot freed earlier is handed out before any higher one.
        /// For example, with slots 0 and 2 in use and 1 free, it returns 1.
        /// </summary>
        public static int NextAvailable
        {
            get
            {
                // First free slot in index order; -1 means the pool is full.
                for (int i = 0; i < Pool.Length; i++)
                    if (!Pool[i].InUse)
                        return i;

                return -1;
            }
        }

        /// <summary>
        /// looks for a ghost web user (same name as userobj but with the same guid or the same ip)
        /// </summary>
        public static WebUser FindGhost(WebUser userobj)
        {
            // The Id check keeps a user from matching itself. A match needs the same name plus
            // either the same Guid or the same external address, so a same-named user with a
            // different Guid and address is not a ghost. The first match in slot order wins.
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Id != userobj.Id)
                            if (user.name == userobj.Name)
                                if (user.Guid == userobj.Guid
                                    || user.ExternalIP.Equals(userobj.ExternalIP))
                                    return user;

            // Null when no other live user qualifies.
            return null;
        }

        public static WebUser FindUserByID(int id)
        {
            // For example, id 705 becomes slot 5, while ids 699 and 1000 become -1 and 300, which
            // fail the range check below and give null without indexing the array.
            id -= 700;

            // A slot in range that is free or not yet logged in also gives null.
            if (id >= 0 && id < Pool.Length)
                if (Pool[id].InUse)
                    if (Pool[id].LoggedIn)
                        return Pool[id];

            return null;
        }

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison, so "Bob" does not find "bob"; the
        /// first match in slot order is returned.
        /// </summary>
        public static WebUser FindUserByName(string name)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.name == name)
                            return user;

            return null;
        }

        /// <summary>
        /// The first live user in slot order whose name has this prefix wins. With "bo", both "bob"
        /// and "bobby" match and the lower slot is returned, and an empty string matches the first
        /// live user.
        /// </summary>
        public static WebUser FindUserByNameStartsWith(string name)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.name.StartsWith(name))
                            return user;

            return null;
        }

        /// <summary>
        /// sends the userlist (bot, chat clients, linked users, web users) to a web user
        /// </summary>
        public static void SendUserlistToUser(WebUser userobj)
        {
            // The bot entry is always queued first and always at Owner level, whatever the room.
            userobj.QueuePacket(WebPackets.UserlistItemTo(userobj, Settings.BotName, AdminLevel.Owner));

            // Chat clients in the same vroom are listed; a cloaked one appears only to a web user
            // whose Level is at least the cloaked user's level.
            foreach (UserObject user in UserPool.Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.Vroom)
                            if (!user.cloaked || userobj.Level >= user.level)
                                userobj.QueuePacket(WebPackets.UserlistItemTo(userobj, user.name, user.level));

            // Linked users appear only in vroom 0 and only while linking is active.
            if (CallistoServer.Linker.IsLinking && userobj.Vroom == 0)
                foreach (LinkedUserObject user in CallistoServer.Linker.linked_users)
                    if (user.visible)
                        userobj.QueuePacket(WebPackets.UserlistItemTo(userobj, user.name, user.level));

            // userobj is not skipped here, so a logged-in web user sees its own name in the list.
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Vroom == userobj.Vroom)
                            userobj.QueuePacket(WebPackets.UserlistItemTo(userobj, user.name, user.Level));

            // The end marker is queued last, after every item above.
            userobj.QueuePacket(WebPackets.UserlistEndTo(userobj));
        }

        /// <summary>
        /// sends the fonts of the chat clients in the web user's room
        /// </summary>
        public static void SendFontsToUser(WebUser userobj)
        {
            // Only chat clients with a font set are sent; web users' fonts are not part of this.
            foreach (UserObject user in UserPool.Pool)
                if (user.Connected)
                    if (user.logged_in)
                        if (user.vroom == userobj.Vroom)
                            if (user.font != null)
                                userobj.QueuePacket(WebPackets.FontTo(userobj, user.name, user.font.NameColor, user.font.TextColor));
        }

        /// <summary>
        /// This and the next four broadcasts share one filter: live web users in the same Vroom as
        /// userobj, which includes userobj itself when it is a live web user in the pool.
        /// </summary>
        public static void BroadcastAresJoin(IUser userobj)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Vroom == userobj.Vroom)
                            user.QueuePacket(WebPackets.JoinTo(user, userobj.Name, userobj.Level));
        }

        public static void BroadcastAresPart(IUser userobj)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Vroom == userobj.Vroom)
                            user.QueuePacket(WebPackets.PartTo(user, userobj.Name));
        }

        public static void BroadcastAresUpdate(IUser userobj)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Vroom == userobj.Vroom)
                            user.QueuePacket(WebPackets.UpdateTo(user, userobj.Name, userobj.Level));
        }

        public static void BroadcastPublic(IUser userobj, string text)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Vroom == userobj.Vroom)
                            user.QueuePacket(WebPackets.PublicTo(user, userobj.Name, text));
        }

        public static void BroadcastEmote(IUser userobj, string text)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Vroom == userobj.Vroom)
                            user.QueuePacket(WebPackets.EmoteTo(user, userobj.Name, text));
        }

        /// <summary>
        /// Text goes out as a NoSuch packet to every live web user in every vroom; the overload
        /// below limits it to one vroom.
        /// </summary>
        public static void BroadcastPrint(string text)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        user.QueuePacket(WebPackets.NoSuchTo(user, text));
        }

        public static void BroadcastPrint(ushort vroom, string text)
        {
            foreach (WebUser user in Pool)
                if (user.InUse)
                    if (user.LoggedIn)
                        if (user.Vroom == vroom)
                            user.QueuePacket(WebPackets.NoSuchTo(user, text));
        }
    }
}
