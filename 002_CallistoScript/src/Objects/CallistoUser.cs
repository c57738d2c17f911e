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
                if (!_linked) return Callisto.User((ushort)_id);

                IUser user = Callisto.FirstLinked;
                while (user != null && user.Name != _name)
                    user = user.NextUser;
                return user;
            }
        }

        // A user who has gone keeps the id and name it joined with; the other members read as
        // empty.
        public int id { get { return _id; } }
        public string name { get { return Owner != null ? Owner.Name : _name; } }
        public int level { get { return Owner != null ? (int)Owner.Level : 0; } }
        public Avatar avatar { get { return Owner != null ? new Avatar(Owner) : null; } }

        /// <summary>
        /// Only a ready avatar is set; returns whether it was.
        /// </summary>
        public bool setAvatar(object img)
        {
            if (img is Avatar && ((Avatar)img).ready && Owner != null)
            {
                Owner.Avatar = ((Avatar)img).ImageData;
                return true;
            }
            return false;
        }
    }
}
