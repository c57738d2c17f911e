/*
 * Carries values from whoever raises the event to its handlers: three strings, a byte array, a
 * flag, origin and host strings and an unsigned time. Every property is a plain get and set over
 * its private field with no checks, so unset values read back as null, false or zero.
 */
using System;

namespace callisto
{
    class Html5RequestEventArgs : EventArgs
    {
        private String key = null;
        private String key1 = null;
        private String key2 = null;
        /// <summary>
        /// The getter returns the stored array reference itself, so a handler that changes its
        /// bytes changes them for every other reader.
        /// </summary>
        private byte[] keyData = null;
        private bool oldProto = false;
        private String origin = null;
        private String host = null;
        private uint time = 0;

        public String Key 
        {
            get
            {
                return key;
            }
            set { key = value; }
        }

        public String Key1 
        {
            get
            {
                return key1;
            }
            set { key1 = value; }
        }

        public String Key2
        {
            get
            {
                return key2;
            }
            set { key2 = value; }
        }

        public byte[] KeyData
        {
            get
            {
                return keyData;
            }
            set { keyData = value; }
        }

        public bool OldProto
        {
            get
            {
                return oldProto;
            }
            set { oldProto = value; }
        }

        public String Origin
        {
            get
            {
                return origin;
            }
            set { origin = value; }
        }

        public String Host
        {
            get
            {
                return host;
            }
            set { host = value; }
        }

        public uint Time
        {
            get
            {
                return time;
            }
            set { time = value; }
        }
    }
}
