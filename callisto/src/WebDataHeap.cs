/*
 * Buffers raw bytes received from a connection and splits CRLF-terminated text lines off the
 * front, leaving bytes after the last CRLF for the next read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace callisto
{
    class WebDataHeap : List<byte>
    {
        public WebDataHeap() : base() { }

        private int NextEndLine
        {
            get
            {
                for (int i = 0; i < this.Count; i++)
                    if (i < (this.Count - 1))
                        if (this[i] == 13)
                            if (this[i + 1] == 10)
                                return i;
                return -1;
            }
        }

        public bool CanTakeLine
        {
            get { return this.NextEndLine > -1; }
        }

        public string TakeLine()
        {
            int iEnd = this.NextEndLine;
            if (iEnd > -1)
            {
                // For "Host: a" followed by CR LF, iEnd is 7: seven bytes decode and nine are
                // removed.
                string s = Encoding.Default.GetString(this.ToArray(), 0, iEnd);
                this.RemoveRange(0, iEnd + 2);
                return s;
            }
            else
                return string.Empty;
        }
    }
}
