using System;
using smnetjs;
using ICallisto;

namespace CallistoScript.Objects
{
    /// <summary>
    /// One entry of the ban list as scripts see it.
    /// </summary>
    class CallistoBannedUser
    {
        internal CallistoBannedUser(IBan ban) { throw new NotImplementedException(); }
    }
}
