using System;
using smnetjs;

namespace CallistoScript
{
    /// <summary>
    /// A room font as scripts see it.
    /// </summary>
    class CallistoFont
    {
        public string name;
        public int size;

        public CallistoFont(string name, int size) { throw new NotImplementedException(); }
    }
}
