/*
 * Wraps a server user for scripts without keeping the live IUser. The constructor copies the name,
 * id and linked flag, and each later member finds the live user again through Owner. Owner prefers
 * RefOwner, then looks the id up among local users, or walks the linked-user list by name. When no
 * live user is found, getters fall back to stored or empty values and setters and actions do
 * nothing, so a script can keep a wrapper after the user has left.
 */
using System;
using smnetjs;
using ICallisto;

namespace CallistoScript.Objects
{
    /// <summary>
    /// One user as scripts see it; one wrapper per user is shared by every script.
    /// </summary>
    class CallistoUser
    {
        /// <summary>
        /// The name at construction; linked users are found by it, so it must equal the linked
        /// user's Name exactly.
        /// </summary>
        internal string _name;
        internal int _id;
        private bool _linked;

        [JSIgnore]
        public IUser RefOwner { get; set; }

        internal CallistoUser(IUser userobj)
        {
            _name = userobj.Name;
            _id = userobj.Id;
            _linked = userobj.IsLinked;
        }

        /// <summary>
        /// The live user: RefOwner while a handler holds it, otherwise the host's local user with
        /// this id or linked user with this name. Null once the user has gone.
        /// </summary>
        internal IUser Owner
        {
            get
            {
                if (RefOwner != null) return RefOwner;
                // Local users are looked up by id; the int from IUser.Id is cast back to the
                // ushort that IHost.User takes.
                if (!_linked) return Callisto.User((ushort)_id);

                IUser user = Callisto.FirstLinked;
                // An ordinal, case-sensitive comparison; the walk stops at the first match, or
                // yields null once NextUser is null.
                while (user != null && user.Name != _name)
                    user = user.NextUser;
                return user;
            }
        }

        // A user who has gone keeps the id and name it joined with; the other members read as
        // empty and writes are ignored.
        public int id { get { return _id; } }
        public string name
        {
            // Each read of Owner repeats the lookup, so for a linked user this getter may walk the
            // list twice.
            get { return Owner != null ? Owner.Name : _name; }
            set { if (Owner != null && value != null) Owner.Name = value; }
        }

        public string orgName { get { return Owner != null ? Owner.OrgName : _name; } }
        public string guid { get { return Owner != null ? Owner.Guid : null; } }
        public string externalIp { get { return Owner != null ? Owner.ExternalIP.ToString() : null; } }
        public string localIp { get { return Owner != null ? Owner.LocalIP.ToString() : null; } }
        public int port { get { return Owner != null ? Owner.Port : 0; } }
        public string version { get { return Owner != null ? Owner.Version : null; } }
        /// <summary>
        /// Comes from the snapshot, so it keeps its value even after the user has gone.
        /// </summary>
        public bool linked { get { return _linked; } }
        public bool localHost { get { return Owner != null && Owner.IsLocalHost; } }
        public int fileCount { get { return Owner != null ? Owner.FileCount : 0; } }
        public bool browsable { get { return Owner != null && Owner.Browsable; } }
        public bool fastPing { get { return Owner != null && Owner.FastPing; } }
        public int country { get { return Owner != null ? Owner.Country : 0; } }
        public string region { get { return Owner != null ? Owner.Region : null; } }

        public int level
        {
            get { return Owner != null ? (int)Owner.Level : 0; }
            // The int is cast straight to the byte enum, so out-of-range numbers are not rejected:
            // in an unchecked context 258 keeps its low byte and becomes 2, Admin.
            set { if (Owner != null) Owner.Level = (AdminLevel)value; }
        }

        public int vroom
        {
            get { return Owner != null ? Owner.Vroom : 0; }
            // The same narrowing as level: 65537 becomes vroom 1.
            set { if (Owner != null) Owner.Vroom = (ushort)value; }
        }

        public bool cloaked
        {
            get { return Owner != null && Owner.Cloaked; }
            set { if (Owner != null) Owner.Cloaked = value; }
        }

        public int age
        {
            get { return Owner != null ? Owner.Age : 0; }
            set { if (Owner != null) Owner.Age = (byte)value; }
        }

        public int sex
        {
            get { return Owner != null ? Owner.Sex : 0; }
            set { if (Owner != null) Owner.Sex = (byte)value; }
        }

        public string personalMessage
        {
            get { return Owner != null ? Owner.PersonalMessage : null; }
            set { if (Owner != null) Owner.PersonalMessage = value; }
        }

        /// <summary>
        /// A new Avatar is built on each read, bound to whichever live user Owner finds at that
        /// moment.
        /// </summary>
        public Avatar avatar { get { return Owner != null ? new Avatar(Owner) : null; } }

        /// <summary>
        /// Only a ready avatar is set; returns whether it was.
        /// </summary>
        public bool setAvatar(object img)
        {
            // The avatar stays unchanged and the method returns false for anything that is not an
            // Avatar, for an Avatar not yet ready, or for a user who has gone.
            if (img is Avatar && ((Avatar)img).ready && Owner != null)
            {
                Owner.Avatar = ((Avatar)img).ImageData;
                return true;
            }
            return false;
        }

        public void restoreAvatar() { if (Owner != null) Owner.RestoreAvatar(); }
        public void sendText(object text) { if (Owner != null && text != null) Owner.SendText(text.ToString()); }
        public void sendEmote(object text) { if (Owner != null && text != null) Owner.SendEmote(text.ToString()); }
        public void sendPM(object sender, object text) { if (Owner != null && sender != null && text != null) Owner.SendPM(sender.ToString(), text.ToString()); }
        public void setTopic(object text) { if (Owner != null && text != null) Owner.SetTopic(text.ToString()); }
        /// <summary>
        /// Unlike sendText, these need real strings; numbers or other objects are ignored rather
        /// than converted.
        /// </summary>
        public void setUrl(object address, object text) { if (Owner != null && address is string && text is string) Owner.UpdateURL((string)address, (string)text); }
        public void redirect(object hashlink) { if (Owner != null && hashlink is string) Owner.Redirect((string)hashlink); }
        public void disconnect() { if (Owner != null) Owner.Disconnect(); }
        public void ban() { if (Owner != null) Owner.Ban(); }
    }
}
