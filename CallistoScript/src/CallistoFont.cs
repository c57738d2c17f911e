using System;
using smnetjs;

namespace CallistoScript
{
    /// <summary>
    /// A room font as scripts see it; scripts make one with new CallistoFont(name, size) and
    /// assign it to Room.font.
    /// </summary>
    class CallistoFont
    {
        public string name;
        public int size;

        public CallistoFont(string name, int size)
        {
            this.name = name;
            this.size = size;
        }
    }
}
