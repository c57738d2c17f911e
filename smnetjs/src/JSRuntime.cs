/*
 * Owns one native runtime handle together with the managed state that every script created on it
 * shares. Embed turns .NET types into JSPrototype entries, and InitScript builds a JSScript around
 * the prototype of a global type, registers it by its native context pointer, copies every other
 * embedded prototype into it and installs one shared error reporter. Native error callbacks arrive
 * with a context pointer, which is looked up in the scripts map and forwarded to the OnScriptError
 * event. Finish disposes every registered script before releasing the runtime handle.
 */
using System;
using System.Collections.Generic;

namespace smnetjs
{
    public sealed class JSRuntime
    {
        /// <summary>
        /// Native runtime handle returned by JS_Init; Finish sets it back to IntPtr.Zero.
        /// </summary>
        internal IntPtr rtptr;
        /// <summary>
        /// One delegate instance stored in a field, so every script gets the same reporter and it
        /// stays reachable for as long as the runtime does.
        /// </summary>
        internal JSErrorReporter reporter;
        /// <summary>
        /// Prototypes for every type embedded so far, in embedding order; each new script receives
        /// all of them.
        /// </summary>
        internal List<JSPrototype> embedded;
        /// <summary>
        /// Keyed by native context pointer so that callbacks carrying only cx can locate their
        /// JSScript.
        /// </summary>
        internal Dictionary<IntPtr, JSScript> scripts;
        /// <summary>
        /// An exception caught in a callback from native code; JSScript throws it again once the
        /// native call has returned.
        /// </summary>
        internal Exception pending;

        /// <summary>
        /// The default limit is 0x2000000 bytes, that is 32 MiB.
        /// </summary>
        public JSRuntime () : this(0x2000000)
        {
        }

        public JSRuntime (uint maxBytes)
        {
            this.rtptr = JS.JS_Init (maxBytes);
            // The handler catches every exception and parks it in pending instead of letting it
            // propagate out of a native callback.
            this.reporter = (cx, msg, report) => { try { ScriptErrorReport (cx, msg, report); } catch (Exception e) { pending = e; } };
            this.embedded = new List<JSPrototype> ();
            this.scripts = new Dictionary<IntPtr, JSScript> ();
        }

        /// <summary>
        /// Returns true when the type needs no prototype or has one now. Interfaces and handled
        /// types return true without creating a prototype, and pointer or generic types return
        /// false. Arrays and by-ref types recurse on their element type, so int[][] goes to int[],
        /// then to int, and returns true.
        /// </summary>
        public bool Embed (Type type)
        {
            if (type.IsInterface || IsHandledType (type))
                return true;

            JSPrototype proto = this.embedded.Find (s => s.Type == type);
            if (proto != null)
                return true;
            if (type.IsPointer || type.IsGenericType || type.IsGenericParameter)
                return false;
            if (type.IsArray || type.IsByRef) {
                return Embed (type.GetElementType ());
            } else {
                // The new prototype is added to the list before Reflect runs, so an Embed call for
                // the same type made in the meantime returns true at the Find check instead of
                // creating a second prototype.
                proto = new JSPrototype (this, type);
                this.embedded.Add (proto);
                proto.Reflect ();
                return true;
            }
        }

        /// <summary>
        /// Every script is disposed and the map cleared before JS_Finish releases the runtime
        /// handle; the handle is zeroed after that.
        /// </summary>
        public void Finish ()
        {
            foreach (KeyValuePair<IntPtr, JSScript> item in this.scripts)
                item.Value.Dispose ();
            this.scripts.Clear ();

            JS.JS_Finish (this.rtptr);
            this.rtptr = IntPtr.Zero;
        }

        /// <summary>
        /// Returns null when Embed fails or when the global type has no prototype. For example,
        /// typeof(string) is a handled type, so Embed returns true but Find returns null.
        /// Dictionary.Add throws when a script with the same context pointer is already registered.
        /// </summary>
        public JSScript InitScript (string name, Type global)
        {
            if (!Embed (global))
                return null;

            JSPrototype proto = this.embedded.Find (s => s.Type == global);
            if (proto == null)
                return null;

            JSScript script = new JSScript (name, this, proto);
            this.scripts.Add (script.Context, script);
            // The global's own prototype is skipped because the JSScript constructor already
            // received it.
            foreach (JSPrototype item in this.embedded) {
                if (item != proto)
                    script.EmbedObject (item);
            }

            script.SetErrorReporter (this.reporter);
            return script;
        }
        
        public JSScript InitScript (string name, Type global, uint operationLimit)
        {
            if (!Embed (global))
                return null;
            
            JSPrototype proto = this.embedded.Find (s => s.Type == global);
            if (proto == null)
                return null;
            
            JSScript script = new JSScript (name, this, proto);
            this.scripts.Add (script.Context, script);
            foreach (JSPrototype item in this.embedded) {
                if (item != proto)
                    script.EmbedObject (item);
            }
            
            script.SetErrorReporter (this.reporter);
            return script;
        }

        /// <summary>
        /// Linear scan over the map that returns the first script whose Name matches, or null when
        /// none does.
        /// </summary>
        public JSScript FindScript (string name)
        {
            foreach (var item in this.scripts)
                if (item.Value.Name == name)
                    return item.Value;
            return null;
        }

        /// <summary>
        /// Returns null for a context pointer that has no registered script, instead of letting the
        /// indexer throw.
        /// </summary>
        public JSScript FindScript (IntPtr context)
        {
            if (this.scripts.ContainsKey (context) == false)
                return null;
            return this.scripts [context];
        }

        public event JSErrorEventHandler OnScriptError;

        /// <summary>
        /// The script's reporter is removed while OnScriptError handlers run and installed again
        /// afterwards. If a handler throws, that reinstall step is never reached, and the exception
        /// ends up in pending through the lambda built in the constructor.
        /// </summary>
        private void ScriptErrorReport (IntPtr cx, string msg, JS.JSErrorReport report)
        {
            JSScript script = this.scripts [cx];
            if (script == null) 
                return;

            script.ClearErrorReporter ();
            if (this.OnScriptError != null)
                this.OnScriptError (script, msg, report);
            script.SetErrorReporter (this.reporter);
        }

        /// <summary>
        /// The script is disposed before it is removed from the map; the removal relies on Context
        /// to find its key.
        /// </summary>
        public void DestroyScript (JSScript script)
        {
            script.Dispose ();
            this.scripts.Remove (script.Context);
        }

        /// <summary>
        /// True for types converted without a prototype. The check matches on the simple Name, so a
        /// type called "Object" in any namespace passes. For other types the TypeCode decides:
        /// Int32 and Decimal give true, while DateTime, DBNull and plain objects give false. Enums
        /// always return false.
        /// </summary>
        private bool IsHandledType (Type type)
        {
            if (type.Name == "Void" || type.Name == "String" || type.Name == "Array" || type.Name == "Object" || type.Name == "IntPtr" || type.Name == "JSScript")
                return true;
            if (type.IsEnum == false) {
                switch (Type.GetTypeCode (type)) {
                case TypeCode.Object:
                case TypeCode.DBNull:
                case TypeCode.DateTime:
                    return false;
                default:
                    return true;
                }
            }
            return false;
        }
    }
}
