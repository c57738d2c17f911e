/*
 * Script-facing wrapper over an IPMObject: each method turns its arguments into strings with
 * ToString and forwards them to the parent, so a null argument throws.
 */
using System;
using ICallisto;

namespace CallistoScript.Objects
{
    class CallistoPM
    {
        private IPMObject parent;
        internal CallistoPM(IPMObject parent) { this.parent = parent; }

        public bool contains(object arg) { return parent.Contains(arg.ToString()); }
        public void replace(object arg1, object arg2) { parent.Replace(arg1.ToString(), arg2.ToString()); }
        public void remove(object arg) { parent.Remove(arg.ToString()); }
    }
}
