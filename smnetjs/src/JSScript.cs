using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace smnetjs
{
    /// <summary>
    /// One script context of a runtime: its global object of the given prototype and one JSObject
    /// per other embedded prototype. Context stays readable after Dispose.
    /// </summary>
    public class JSScript
    {
        private JSRuntime runtime;
        private JSObject global;
        /// <summary>
        /// Held in a field so the delegate handed to native code stays reachable.
        /// </summary>
        private JSOperationCallback operation;
        private Dictionary<nint, object> locked;

        public string Name { get; private set; }
        public IntPtr Context { get; private set; }
        public IntPtr Global { get; private set; }
        public List<JSObject> Objects { get; private set; }

        internal JSScript(string name, JSRuntime runtime, JSPrototype global)
        {
            this.Name = name;
            this.runtime = runtime;
            this.Objects = new List<JSObject>();
            this.locked = new Dictionary<nint, object>();
            this.Context = JS.JS_NewContext(runtime.rtptr, 8192);
            this.global = new JSObject(this, global, JS.JSCLASS_HAS_PRIVATE, true);
            this.Global = this.global.JSPrototype;
        }

        internal void EmbedObject(JSPrototype proto)
        {
            Objects.Add(new JSObject(this, proto));
        }

        public void SetErrorReporter(JSErrorReporter reporter)
        {
            JS.JS_SetErrorReporter(Context, reporter);
        }

        public void ClearErrorReporter()
        {
            JS.JS_SetErrorReporter(Context, null);
        }

        /// <summary>
        /// Compiles the source and discards it; the empty string is accepted.
        /// </summary>
        public bool Create(string source)
        {
            IntPtr script = JS.JS_CompileScript(Context, Global, source, Encoding.UTF8.GetByteCount(source), Name, 1);
            if (script == IntPtr.Zero)
                return false;
            JS.JS_DestroyScript(Context, script);
            return true;
        }

        /// <summary>
        /// A script call that runs past limit operations is stopped; the runtime stays usable.
        /// </summary>
        public void SetOperationLimit(uint limit)
        {
            operation = (cx) => false;
            JS.JS_SetOperationCallback(Context, operation, limit);
        }

        public T Eval<T>(string code)
        {
            bool success;
            return Eval<T>(code, out success);
        }

        public T Eval<T>(string code, out bool success)
        {
            IntPtr rval = Marshal.AllocHGlobal(4);
            try
            {
                success = JS.JS_EvaluateScript(Context, Global, code, (uint) Encoding.UTF8.GetByteCount(code), Name, 1, rval);
                Rethrow();
                return success ? Result<T>(Marshal.ReadInt32(rval)) : default(T);
            }
            finally
            {
                Marshal.FreeHGlobal(rval);
            }
        }

        /// <summary>
        /// Calls a global function; a failed call gives default(T), T = Action ignores the result.
        /// </summary>
        public T CallFunction<T>(string name, params object[] args)
        {
            int[] argv = new int[args == null ? 0 : args.Length];
            for (int i = 0; i < argv.Length; i++)
                argv[i] = JSConvert.ToJSVal(this, args[i]);
            IntPtr rval = Marshal.AllocHGlobal(4);
            try
            {
                bool success = JS.JS_CallFunctionName(Context, Global, name, (uint) argv.Length, argv, rval);
                Rethrow();
                return success ? Result<T>(Marshal.ReadInt32(rval)) : default(T);
            }
            finally
            {
                Marshal.FreeHGlobal(rval);
            }
        }

        /// <summary>
        /// Binds o in this script with one lasting wrapper, kept until DestroyObject.
        /// </summary>
        public void CreateObject(object o)
        {
            if (o == null || locked.ContainsValue(o))
                return;
            JSObject jsobj = Objects.Find(s => s.EmbeddedType == o.GetType());
            if (jsobj == null)
                return;
            IntPtr obj = jsobj.CreateInstance(o);
            if (obj != IntPtr.Zero && JS.JS_LockGCThing(Context, obj))
                locked.Add(obj, o);
        }

        /// <summary>
        /// Unbinds o; wrappers the script still holds no longer reach it.
        /// </summary>
        public void DestroyObject(object o)
        {
            foreach (KeyValuePair<nint, object> item in locked)
            {
                if (item.Value == o)
                {
                    JS.JS_UnlockGCThing(Context, item.Key);
                    locked.Remove(item.Key);
                    foreach (JSObject jsobj in Objects)
                        jsobj.Instances.Remove(item.Key);
                    return;
                }
            }
        }

        /// <summary>
        /// Instances are unlocked and the context destroyed before the classes are freed, since
        /// the engine may use a class until its context is gone.
        /// </summary>
        public void Dispose()
        {
            foreach (JSObject jsobj in Objects)
                jsobj.UnlockObjects();
            JS.JS_DestroyContext(Context);
            foreach (JSObject jsobj in Objects)
                jsobj.Dispose();
            global.Dispose();
            Objects.Clear();
            locked.Clear();
        }

        private T Result<T>(int v)
        {
            if (typeof(T) == typeof(Action))
                return default(T);
            object o = JSConvert.FromJSVal(this, v);
            if (o == null || !JSConvert.ChangeType(this, ref o, typeof(T)))
                return default(T);
            return (T) o;
        }

        /// <summary>
        /// An exception caught in a callback is thrown again once the native call has returned.
        /// </summary>
        private void Rethrow()
        {
            Exception e = runtime.pending;
            runtime.pending = null;
            if (e != null)
                ExceptionDispatchInfo.Capture(e).Throw();
        }
    }
}
