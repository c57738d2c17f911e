/*
 * Exposes one reflected .NET type to SpiderMonkey by building a native JSClass record and
 * registering it. Depending on the constructor branch, the type becomes the script's global
 * object, a single named object on the global (for a static type), or a class made through
 * JS_InitClass, each using the specs from the JSPrototype. CreateInstance reuses the same class
 * record and prototype to wrap existing .NET objects. The Instances map is what the JSPrototype
 * callbacks search to find a call's .NET target.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace smnetjs
{
    public class JSObject
    {
        private Type type;

        private IntPtr proto;
        private IntPtr clasp;
        private JSScript script;
        private JS.JSClass jsclass;
        private JSPrototype info;
        /// <summary>
        /// Maps each native JS object pointer to its .NET object; CreateInstance and the
        /// constructor callback add entries, and the finalizer callback removes them.
        /// </summary>
        private Dictionary<nint, Object> objects;

        /** The .NET type for the embedded object. */
        public Type EmbeddedType { get { return type; } }
        /** Returns the logical JS prototype object (JSObject) whose 
         * __proto__ may be another logical JS prototype object */
        public nint JSPrototype { get { return proto; } }
        /** Returns a dictionary of JSObjects instances that are bound 
         * to the same JS prototype. */
        public Dictionary<nint, Object> Instances { get { return objects; } }

        internal JSObject(JSScript script, JSPrototype info)
            : this(script, info, JS.JSCLASS_HAS_PRIVATE, false)
        {
        }

        internal JSObject(JSScript script, JSPrototype info, uint flags)
            : this(script, info, flags, false)
        {
        }

        internal JSObject(JSScript script, JSPrototype info, uint flags, bool global)
        {
            this.script = script;
            this.info = info;
            this.type = info.Type;
            objects = new Dictionary<nint, Object>();
            
            if (global)
            {
                jsclass = new JS.JSClass("Global", flags);
                // The engine takes the class as a native pointer, so the struct is copied into
                // unmanaged memory. It must stay allocated until Dispose because CreateInstance
                // passes clasp again for every new instance.
                clasp = Marshal.AllocHGlobal(Marshal.SizeOf(jsclass));
                Marshal.StructureToPtr(jsclass, clasp, false);
                proto = JS.JS_NewObject(script.Context, clasp, IntPtr.Zero, IntPtr.Zero);
                JS.JS_InitStandardClasses(script.Context, proto);
                JS.JS_DefineProperties(script.Context, proto, info.GetPropertySpec(true));
                JS.JS_DefineFunctions(script.Context, proto, info.GetFunctionSpec(true));
            }
            else if (type.IsStatic())
            {
                jsclass = new JS.JSClass(info.Name, flags);
                clasp = Marshal.AllocHGlobal(Marshal.SizeOf(jsclass));
                Marshal.StructureToPtr(jsclass, clasp, false);
                // A static type becomes one object on the global under AccessName, with read-only,
                // permanent and enumerable attributes.
                UInt32 attr = JS.JSPROP_READONLY | JS.JSPROP_PERMANENT | JS.JSPROP_ENUMERATE;
                proto = JS.JS_DefineObject(script.Context, script.Global, info.AccessName, clasp, proto, attr);
                JS.JS_DefineProperties(script.Context, proto, info.GetPropertySpec(true));
                JS.JS_DefineFunctions(script.Context, proto, info.GetFunctionSpec(true));
            }
            else
            {
                if (!info.Indexed)
                {
                    // This branch ignores the flags argument and always uses JSCLASS_HAS_PRIVATE.
                    // For an indexed type, the indexer callbacks take the getProperty and
                    // setProperty slots.
                    jsclass = new JS.JSClass(info.Name, JS.JSCLASS_HAS_PRIVATE,
                        null, null, null, null, null, null, null, info.GetFinalizer());
                }
                else
                {
                    jsclass = new JS.JSClass(info.Name, JS.JSCLASS_HAS_PRIVATE,
                        null, null, info.GetIndexedGetProperty(), info.GetIndexedSetProperty(),
                        null, null, null, info.GetFinalizer());
                }
                clasp = Marshal.AllocHGlobal(Marshal.SizeOf(jsclass));
                Marshal.StructureToPtr(jsclass, clasp, false);
                // JS_InitClass returns the prototype, which gets the instance members, while the
                // static members go on the constructor it defines on the global.
                proto = JS.JS_InitClass(script.Context, script.Global,
                    IntPtr.Zero, clasp, info.GetConstructor(), 0,
                    info.GetPropertySpec(false), info.GetFunctionSpec(false),
                    info.GetPropertySpec(true), info.GetFunctionSpec(true));
            }
        }

        /// <summary>
        /// A .NET object already wrapped (compared by reference) gets its existing pointer back.
        /// Otherwise a new object of this class is created with proto as its prototype and recorded
        /// only when the pointer is non-zero.
        /// </summary>
        internal IntPtr CreateInstance(Object obj)
        {
            foreach (KeyValuePair<nint, Object> kpair in objects)
                if (kpair.Value == obj)
                    return kpair.Key;
            IntPtr iptr = JS.JS_NewObject(script.Context, clasp, proto, IntPtr.Zero);
            if (!iptr.Equals(IntPtr.Zero))
                objects.Add(iptr, obj);
            return iptr;
        }

        internal void UnlockObjects()
        {
            foreach (KeyValuePair<nint, Object> kpair in objects)
                JS.JS_UnlockGCThing(script.Context, kpair.Key);
        }

        internal void Dispose()
        {
            objects.Clear();
            Marshal.FreeHGlobal(clasp);
            jsclass = new JS.JSClass();
        }
    }
}
