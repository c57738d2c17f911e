using System;
using smnetjs;

namespace CallistoScript.Objects
{
    /// <summary>
    /// A scribble image as scripts see it: the downloaded bytes, ready when there are any.
    /// </summary>
    class Scribble
    {
        private byte[] _image;
        private bool _ready = false;

        public bool ready
        {
            get { return _ready; }
        }

        internal Scribble(byte[] raw, bool ready) { _image = raw; _ready = ready && (_image != null); }
    }
}
