using System;
using smnetjs;
using ICallisto;

namespace CallistoScript.Objects
{
    /// <summary>
    /// A linked room as scripts see it.
    /// </summary>
    class CallistoLinkedRoom
    {
        internal CallistoLinkedRoom(ILink room) { throw new NotImplementedException(); }
    }
}
