using System;
using smnetjs;

namespace CallistoScript.Objects
{
    /// <summary>
    /// A scribble image as scripts see it.
    /// </summary>
    class Scribble
    {
        internal Scribble(byte[] raw, bool ready) { throw new NotImplementedException(); }
    }
}
