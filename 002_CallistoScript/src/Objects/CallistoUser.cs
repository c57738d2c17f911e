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

        [JSIgnore]
        public IUser RefOwner { get; set; }

        internal CallistoUser(IUser userobj) { throw new NotImplementedException(); }
    }
}
